/*
 * Asks a remote service for the newest release of a given software type on this platform, "mac" or
 * "win". It then compares that release with the running version. The reply is expected as
 * "version|download url"; both parts are kept in Version and DownloadUrl.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Zalbevan
{
	public class SoftwareUpdateChecker
	{
		public SoftwareUpdateChecker()
		{
			_platform = Helpers.IsMacintosh() ? "mac" : "win";
		}

		public string Version { get; private set; }

		public string DownloadUrl { get; private set; }

		public SoftwareUpdateCheckResult IsUpdateAvailable(ZalbevanSoftwareType softwareType, string currentSoftwareVersion)
		{
			try
			{
				var latestVersion = GetLatestVersion(softwareType);
				// A failed request gives null and so Error, while an empty reply means nothing
				// newer is offered.
				if (latestVersion == null)
					return SoftwareUpdateCheckResult.Error;
				if (latestVersion == "")
					return SoftwareUpdateCheckResult.NotAvailable;

				var pair = latestVersion.Split('|');
				Version = pair[0];
				DownloadUrl = pair[1];

				var currentSoftware = VersionToIntArray(currentSoftwareVersion);
				var update          = VersionToIntArray(Version);

				// Both arrays are padded to at least four parts, and the first part that differs
				// decides. For example, "1.2" against "1.3" gives [1,2,0,0] and [1,3,0,0], and 3 >
				// 2 means Available. Equal versions end the loop and give NotAvailable.
				for (var index = 0; index < currentSoftware.Length; index++)
				{
					if (update[index] > currentSoftware[index])
						return SoftwareUpdateCheckResult.Available;
					if (update[index] < currentSoftware[index])
						return SoftwareUpdateCheckResult.NotAvailable;
				}

				return SoftwareUpdateCheckResult.NotAvailable;
			}
			catch (Exception exc)
			{
				Tracer.Warning("Cannot compare latest version", exc);
				return SoftwareUpdateCheckResult.Error;
			}

		}

		private string GetLatestVersion(ZalbevanSoftwareType softwareType)
		{
			string versionResponse = "";
			try
			{
				Tracer.Trace("Get latest version");
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				var encrypted = "EAAAAMqrYSabrT4qmQQYC8utw0D5npoVQsFdYKLfGsPh8JtJCvez0x3m3eP98Ni6lC6BcTmgC60xr5Z9iL4vyvW3Lz9126QFreSjq9nlk/u2UAXdohWFrGtKLrIdcQ2m4uqLcHpPeDTLb95GlVfocagNY7AbmVeBr9ZsT4FLrx5xVAPHRNM3W0OlN2cNe0czuDCq90tQbsRRrxyU8GchRDHlwUk=";
				// The service address is decrypted, and its {type} placeholder is filled with the
				// software type's number and {platform} with the platform string.
				var url = AesString.Decrypt(encrypted, "YOUR_UPDATE_URL_KEY").Replace("{type}", ((int)softwareType).ToString()).Replace("{platform}", _platform);
				var request = WebRequest.Create(url) as HttpWebRequest;
				request.Method = "GET";
				var response = request.GetResponse() as HttpWebResponse;
				Tracer.Trace($"Status code {response.StatusCode}");
				using (var sr = new StreamReader(response.GetResponseStream()))
				{
					versionResponse = sr.ReadToEnd();
				}
				Tracer.Trace("Version response: '" + versionResponse + "'");
				return versionResponse;
			}
			catch (Exception exc)
			{
				Tracer.Warning("Cannot get latest version", exc);
				return null;
			}
		}

		private readonly string _platform;

		internal static int[] VersionToIntArray(string versionString)
		{
			var list = new List<int>();

			foreach (var s in versionString.SplitCsv('.'))
			{
				int value;
				// Any part that is not an integer throws, which IsUpdateAvailable turns into
				// Error.
				if (!int.TryParse(s, out value))
					throw new FormatException("Invalid version '" + versionString + "'");
				list.Add(value);
			}

			while (list.Count < 4)
				list.Add(0);

			return list.ToArray();
		}
	}
}
