// An example caller of the cloud client SeldeMex (017) through IZalbevanCloud, on the cloud that the
// setting Cloud/BaseUrl names. It reads one command per line and runs one job for each, printing the
// result code and what came back:
//   signin EMAIL PASSWORD | signout | userdata
//   upload NAME FILE | profiles | download NAME FILE [TICKS] | delete NAME
//   uploadsettings NAME FILE | downloadsettings NAME FILE | pluginsettings NAME FILE
//   uploadaccounts TYPE JSON | downloadaccounts TYPE | accountsettings TYPE
//   update PACKAGETYPE | statistics PACKAGETYPE OLDVERSION NEWVERSION | usage JSON
//   licenses | licensed DEVICETYPE | unclaimed SERIAL... | claim DEVICETYPE SERIAL MCUID
// The jobs that take the user's e-mail use the one of the last signin.
namespace Zalbevan.Examples
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    using Zalbevan.SeldeMex;
    using Zalbevan.SeldeMex.Interfaces;
    using Zalbevan.SeldeMex.POCOs;

    public static class CloudClientExample
    {
        public static void Main()
        {
            using (var client = new ZalbevanCloudClient())
            {
                IZalbevanCloud cloud = client;
                var email = "";
                for (var line = Console.ReadLine(); line != null; line = Console.ReadLine())
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length > 0)
                    {
                        Console.WriteLine("> " + line);
                        try
                        {
                            Console.WriteLine(Run(cloud, words, ref email));
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine($"{exception.GetType().FullName}: {exception.Message}");
                        }
                    }
                }
            }
        }

        private static String Run(IZalbevanCloud cloud, String[] words, ref String email)
        {
            String Word(Int32 index) => words.ElementAtOrDefault(index) ?? "";
            var rest = String.Join(" ", words.Skip(2));
            ZalbevanErrorCodes result;
            switch (words[0])
            {
                case "signin":
                    email = Word(1);
                    return cloud.SignIn(Word(1), Word(2)).ToString();
                case "signout":
                    return cloud.SignOut().ToString();
                case "userdata":
                    result = cloud.GetUserData(out var userData);
                    return $"{result} {JsonConvert.SerializeObject(userData)}";
                case "upload":
                    result = cloud.UploadUserProfile(email, Word(1), new MemoryStream(File.ReadAllBytes(Word(2))), out var savedTimestamp);
                    return $"{result} saved at {savedTimestamp}";
                case "profiles":
                    result = cloud.GetSavedUserProfileNames(email, out var profiles);
                    return $"{result} {JsonConvert.SerializeObject(profiles)}";
                case "download":
                    using (var stream = new MemoryStream())
                    {
                        result = cloud.DownloadUserProfile(email, Word(1), stream, Int64.TryParse(Word(3), out var ticks) ? ticks : 0);
                        File.WriteAllBytes(Word(2), stream.ToArray());
                        return $"{result} {stream.Length} bytes";
                    }
                case "delete":
                    return cloud.DeleteUserProfile(email, Word(1)).ToString();
                case "uploadsettings":
                    return cloud.UploadUserPluginSettings(email, Word(1), new MemoryStream(File.ReadAllBytes(Word(2)))).ToString();
                case "downloadsettings":
                case "pluginsettings":
                    using (var stream = new MemoryStream())
                    {
                        result = words[0] == "pluginsettings" ? cloud.DownloadPluginSettings(Word(1), stream) : cloud.DownloadUserPluginSettings(email, Word(1), stream);
                        File.WriteAllBytes(Word(2), stream.ToArray());
                        return $"{result} {stream.Length} bytes";
                    }
                case "uploadaccounts":
                    return cloud.UploadLinkedAccounts(email, rest, Word(1), DateTime.UtcNow).ToString();
                case "downloadaccounts":
                    result = cloud.DownloadLinkedAccounts(email, out var linkedAccounts, Word(1), DateTime.UtcNow);
                    return $"{result} {linkedAccounts}";
                case "accountsettings":
                    result = cloud.DownloadLinkedAccountSettings(Word(1), out var settings);
                    return $"{result} {settings}";
                case "update":
                    result = cloud.GetLatestUpdate(Word(1), out var update);
                    return $"{result} {JsonConvert.SerializeObject(update)}";
                case "statistics":
                    return cloud.SendFirmwareUpdateStatistics(new UpdateStatisticsRequest { PackageType = Word(1), OldVersion = Word(2), NewVersion = Word(3), ZalbevanType = Helpers.ZalbevanSoftwareType, ZalbevanVersion = Helpers.ZalbevanSoftwareVersion.ToString() }).ToString();
                case "usage":
                    return cloud.ReportDevicesInUse(JToken.Parse(String.Join(" ", words.Skip(1)))).ToString();
                case "licenses":
                    result = cloud.GetUserPluginLicenses(email, out var userPluginLicenses);
                    return $"{result} {JsonConvert.SerializeObject(userPluginLicenses)}";
                case "licensed":
                    result = cloud.GetLicensedPluginsForDevice((DeviceType)Enum.Parse(typeof(DeviceType), Word(1)), out var licensedPlugins);
                    return $"{result} {JsonConvert.SerializeObject(licensedPlugins)}";
                case "unclaimed":
                    result = cloud.GetNumberOfUnclaimedPluginLicenses(words.Skip(1).ToList(), out var unclaimed);
                    return $"{result} {JsonConvert.SerializeObject(unclaimed)}";
                case "claim":
                    return cloud.ClaimPluginLicenses((DeviceType)Enum.Parse(typeof(DeviceType), Word(1)), Word(2), Word(3)).ToString();
                default:
                    return "Unknown command " + words[0];
            }
        }
    }
}
