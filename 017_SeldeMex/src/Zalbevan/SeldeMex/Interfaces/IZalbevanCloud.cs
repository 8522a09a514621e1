/*
 * Declares the contract for the cloud service: sign-in and sign-out, update lookup and statistics,
 * user profile and plugin-settings transfer, linked accounts and plugin licensing. Data comes back
 * through out parameters or through MemoryStream arguments the caller creates and the
 * implementation reads or writes. The interface holds no state and fixes no call order.
 */
namespace Zalbevan.SeldeMex.Interfaces
{
    using System.Collections.Generic;
    using System.IO;

    using Zalbevan.SeldeMex.Responses;

    /// <summary>
    /// Cloud account operations for the controller; every call reports its outcome as an
    /// ZalbevanErrorCodes value rather than by return data.
    /// </summary>
    public interface IZalbevanCloud
    {
        ZalbevanErrorCodes SignIn(string email, string password);

        ZalbevanErrorCodes SignOut();

        /// <summary>
        /// C# requires implementations to assign every out parameter before returning normally, so
        /// check the returned code before trusting the out value.
        /// </summary>
        ZalbevanErrorCodes GetLatestUpdate(string packageType, out UpdateResponse updateResponse);

        ZalbevanErrorCodes SendFirmwareUpdateStatistics(Zalbevan.SeldeMex.POCOs.UpdateStatisticsRequest updateStatisticsRequest);

        ZalbevanErrorCodes GetUserData(out UserDataResult userDataResult);

        /// <summary>
        /// The caller fills the stream before the call, and the out value receives a timestamp for
        /// the saved copy.
        /// </summary>
        ZalbevanErrorCodes UploadUserProfile(string userEmail, string userProfileName, MemoryStream uploadUserProfileStream, out long savedTimestamp);

        /// <summary>
        /// The caller owns the stream that receives the profile; omitting the last argument passes
        /// 0.
        /// </summary>
        ZalbevanErrorCodes DownloadUserProfile(string userEmail, string userProfile, MemoryStream downloadUserProfileStream, long savedTameTicks = 0);

        ZalbevanErrorCodes DeleteUserProfile(string userEmail, string userProfile);

        ZalbevanErrorCodes GetSavedUserProfileNames(string userEmail, out Dictionary<string, long> savedUserProfileNames);

        ZalbevanErrorCodes GetUserPluginLicenses(string userEmail, out UserPluginLicensesResponse userPluginLicensesResponse);

        ZalbevanErrorCodes DownloadPluginSettings(string settingsFileName, MemoryStream memoryStream);

        ZalbevanErrorCodes UploadUserPluginSettings(string userEmail, string settingsFileName, MemoryStream memoryStream);

        ZalbevanErrorCodes DownloadUserPluginSettings(string userEmail, string settingsFileName, MemoryStream memoryStream);

        /// <summary>
        /// Linked accounts travel as a raw JSON string, scoped by account type and timestamp.
        /// </summary>
        ZalbevanErrorCodes DownloadLinkedAccounts(string userEmail, out string linkedAccountsJson, string accountType, System.DateTime timestamp);

        ZalbevanErrorCodes UploadLinkedAccounts(string userEmail, string linkedAccountsJson, string accountType, System.DateTime timestamp);

        ZalbevanErrorCodes DownloadLinkedAccountSettings(string accountType, out string settings);

        ZalbevanErrorCodes GetNumberOfUnclaimedPluginLicenses(List<string> serialNumbers, out Dictionary<string, int> unclaimedLicensesPerSerialNumber);

        ZalbevanErrorCodes ClaimPluginLicenses(DeviceType deviceType, string serialNumber, string mcuId);

        ZalbevanErrorCodes GetLicensedPluginsForDevice(DeviceType deviceType, out Dictionary<string, bool> licensedPlugins);

        /// <summary>
        /// Because the parameter is typed as object, any value compiles here; the implementation
        /// decides what it accepts.
        /// </summary>
        ZalbevanErrorCodes ReportDevicesInUse(object devices);
    }
}
