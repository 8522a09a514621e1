/*
 * Adds device details to telemetry events before they are sent through
 * ZalbevanTelemetry.TrackEvent. Each TrackDeviceEvent overload does nothing while telemetry is
 * disabled. When it is enabled, the overload copies the caller's properties, adds shared device
 * fields through CreateDevicePropeties, and then adds fields for its own device kind. The serial
 * number and the MCU ID pass through a consent check and are replaced by a salted hash unless
 * personal-data consent is given. Exceptions while building or sending an event are logged and
 * never reach the caller.
 */
namespace Zalbevan
{
	using System;
	using System.Collections.Generic;

	using EvteFen;
	using EvteFen.Devices.Zalbevan1Devices;
	using EvteFen.Devices.RalvivioDevices;

	public static class ZalbevanTelemetryExtensions
	{
		/// <summary>
		/// Overload for Zalbevan1 devices, which adds only the subtype to the shared fields.
		/// </summary>
		public static void TrackDeviceEvent(
			this ZalbevanTelemetry zalbevanTelemetry,
			ZalbevanTelemetryEventType telemetryEventType,
			Zalbevan1Device device,
			IDictionary<string, string> properties = null,
			IDictionary<string, double> metrics = null)
		{
			try
			{
				// Returning here means no device property is read or built while telemetry is off.
				if (!zalbevanTelemetry.IsEnabled)
				{
					return;
				}

				var deviceProperties = CreateDevicePropeties(zalbevanTelemetry, device, properties);

				deviceProperties[ZalbevanTelemetry.PropertyKey.DeviceSubtype] = device.SubType.ToString();

				zalbevanTelemetry.TrackEvent(telemetryEventType, deviceProperties, metrics);
			}
			catch (Exception exception)
			{
				Tracer.Error(exception, "Failed to track device event.");
			}
		}

		/// <summary>
		/// Overload for Ralvivio devices, which adds connection, hardware and feature flags to the
		/// shared fields.
		/// </summary>
		public static void TrackDeviceEvent(
			this ZalbevanTelemetry zalbevanTelemetry,
			ZalbevanTelemetryEventType telemetryEventType,
			RalvivioDevice device,
			IDictionary<string, string> properties = null,
			IDictionary<string, double> metrics = null)
		{
			try
			{
				if (!zalbevanTelemetry.IsEnabled)
				{
					return;
				}

				var deviceProperties = CreateDevicePropeties(zalbevanTelemetry, device, properties);

				deviceProperties[ZalbevanTelemetry.PropertyKey.DeviceSubtype] = device.SubType.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.DeviceMediaType] = device.MediaType.ToString();
				// A missing adapter or hardware info stores a null value under the key, not
				// skipping it.
				deviceProperties[ZalbevanTelemetry.PropertyKey.DeviceAdapter] = device.Adapter?.Name;
				deviceProperties[ZalbevanTelemetry.PropertyKey.CpuId] = device.HardwareInfo?.CpuId.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.CpuIdString] = device.HardwareInfo?.CpuIdString;
				deviceProperties[ZalbevanTelemetry.PropertyKey.DbgMcuRegister] = device.HardwareInfo?.DbgMcuRegister.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.DbgMcuRegisterString] = device.HardwareInfo?.DbgMcuRegisterString;
				// The MCU ID goes through the same consent rule as the serial number.
				deviceProperties[ZalbevanTelemetry.PropertyKey.McuIdString] = zalbevanTelemetry.GetMcuIdString(device);
				deviceProperties[ZalbevanTelemetry.PropertyKey.HasKiss] = device.HasWheel.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsBluetoothAvailable] = device.IsBluetoothAvailable.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsBluetoothConnection] = device.IsBluetoothConnection.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsBluetoothEnabled] = device.IsBluetoothEnabled().ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsDirectDraw] = device.IsDirectDraw.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsFlashDriveAvailable] = device.IsFlashDriveAvailable.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsFlashDriveEnabled] = device.IsFlashDriveEnabled().ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsMidiAvailable] = device.IsMidiAvailable.ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsMidiEnabled] = device.IsMidiEnabled().ToString();
				deviceProperties[ZalbevanTelemetry.PropertyKey.IsUsbConnection] = device.IsUsbConnection.ToString();

				zalbevanTelemetry.TrackEvent(telemetryEventType, deviceProperties, metrics);
			}
			catch (Exception exception)
			{
				Tracer.Error(exception, "Failed to track device event.");
			}
		}

		private static Dictionary<string, string> CreateDevicePropeties(
			ZalbevanTelemetry zalbevanTelemetry,
			DeviceInfo device,
			IDictionary<string, string> properties)
		{
			// Copying keeps the caller's dictionary unchanged; any caller key that matches a
			// device key is overwritten by the device value.
			var deviceProperties = properties == null
				? new Dictionary<string, string>()
				: new Dictionary<string, string>(properties);

			deviceProperties[ZalbevanTelemetry.PropertyKey.DeviceType] = device.Type.ToString();
			deviceProperties[ZalbevanTelemetry.PropertyKey.DeviceId] = device.DeviceId;
			deviceProperties[ZalbevanTelemetry.PropertyKey.FirmwareVersion] = device.FirmwareVersionString;
			deviceProperties[ZalbevanTelemetry.PropertyKey.SerialNumber] = zalbevanTelemetry.GetSerialNumberString(device);

			return deviceProperties;
		}

		/// <summary>
		/// A serial number is considered personal data. It has to be hashed unless Zalbevan customer has explicitly 
		/// given us the permission to collect it.
		/// </summary>
		public static string GetSerialNumberString(this ZalbevanTelemetry zalbevanTelemetry, DeviceInfo device)
		{
			// Without consent, there are three outcomes: an all-zero serial is returned unchanged,
			// a 24-character serial starting with "00010000" is rewritten, and any other serial is
			// hashed.
			if (!zalbevanTelemetry.PersonalDataConsent)
			{
				// Determine whether the serial number consists of zeros only
				var identical = true;
				var serial = device.SerialNumberString;

				// For example, "000000" never hits a non-'0' character, so identical stays true.
				for (var i = 0; i < serial.Length; i += 1)
				{
					if (serial[i] != '0')
					{
						identical = false;
						break;
					}
				}

				if (identical)
				{
					return device.SerialNumberString;
				}

				if (device.SerialNumberString?.Length == 24 && device.SerialNumberString.StartsWithNoCase("00010000"))
				{
					var str = new System.Text.StringBuilder(device.SerialNumberString);

					// Removes five characters at index 8 and inserts eight, so a 24-character
					// input becomes 27 characters with its first eight characters and its last
					// eleven kept.
					str.Remove(8, 5);
					str.Insert(8, "00000002");

					return str.ToString();
				}
				else
				{
					// Uses the salted hash from InstanceUniqueId instead of the raw serial.
					return InstanceUniqueId.Instance.GetSaltedHash(device.SerialNumberString);
				}
			}
			else
			{
				return device.SerialNumberString;
			}
		}

		/// <summary>
		/// A Zalbevan 2 micro-controller ID. It is considered personal data. It has to be hashed unless
		/// Zalbevan customer has explicitly given us the permission to collect it.
		/// </summary>
		public static string GetMcuIdString(this ZalbevanTelemetry zalbevanTelemetry, RalvivioDevice device)
		{
			// Returns the raw MCU ID only when consent is given, and the salted hash otherwise.
			if (!zalbevanTelemetry.PersonalDataConsent)
			{
				return InstanceUniqueId.Instance.GetSaltedHash(device.McuIdString);
			}
			else
			{
				return device.McuIdString;
			}
		}
	}
}
