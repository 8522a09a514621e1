/*
 * Sets or steps monitor brightness through the WMI root\WMI namespace. Each method enumerates
 * WmiMonitorBrightnessMethods instances and skips inactive ones, then calls WmiSetBrightness on
 * each. ChangeBrightness reads each monitor's current level through GetBrightness, which queries
 * WmiMonitorBrightness and matches the instance name.
 */
using System;
using System.Management;

namespace Zalnenor
{
	public static class MonitorBrightness
	{
		public static void SetBrightness(Int32 brightness)
		{
			var scope = new ManagementScope(@"root\WMI");
			var query = new ObjectQuery("SELECT * FROM WmiMonitorBrightnessMethods");
			using (var searcher = new ManagementObjectSearcher(scope, query))
			{
				using (var objectCollection = searcher.Get())
				{
					foreach (ManagementObject mObj in objectCollection)
					{
						if (!(bool)mObj.GetPropertyValue("Active"))
							continue;

						mObj.InvokeMethod("WmiSetBrightness", new Object[] { UInt32.MaxValue, brightness });
					}
				}
			}
		}

		/// <summary>
		/// For each active monitor the value is re-read. Monitors that report no level (-1) are
		/// skipped, and the result is clamped: 95 with a delta of +10 gives 105, which is cut to
		/// 100.
		/// </summary>
		public static void ChangeBrightness(Int32 brightnessDelta)
		{
			var scope = new ManagementScope(@"root\WMI");
			var query = new ObjectQuery("SELECT * FROM WmiMonitorBrightnessMethods");
			using (var searcher = new ManagementObjectSearcher(scope, query))
			{
				using (var objectCollection = searcher.Get())
				{
					foreach (ManagementObject mObj in objectCollection)
					{
						if (!(bool)mObj.GetPropertyValue("Active"))
							continue;

						var brightness = GetBrightness(mObj.GetPropertyValue("InstanceName") as string);

						if (brightness < 0)
							continue;

						brightness += brightnessDelta;

						brightness = Math.Min(brightness, 100);
						brightness = Math.Max(brightness, 0);

						mObj.InvokeMethod("WmiSetBrightness", new Object[] { UInt32.MaxValue, brightness });
					}
				}
			}
		}

		/// <summary>
		/// Returns the CurrentBrightness of the first instance whose name matches by ordinal
		/// comparison, or -1 when none matches.
		/// </summary>
		public static Int32 GetBrightness(String instanceName)
		{
			var scope = new ManagementScope(@"root\WMI");
			var query = new ObjectQuery("SELECT * FROM WmiMonitorBrightness");
			using (var searcher = new ManagementObjectSearcher(scope, query))
			{
				using (var objectCollection = searcher.Get())
				{
					foreach (ManagementObject mObj in objectCollection)
					{
						if (!instanceName.Equals(mObj.GetPropertyValue("InstanceName") as String, StringComparison.Ordinal))
							continue;

						return (byte)mObj.GetPropertyValue("CurrentBrightness");
					}
				}
			}

			return -1;
		}
	}
}
