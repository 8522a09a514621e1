namespace Zalbevan.SeldeMex.ForAdvocates
{
    using System;

    /// <summary>
    /// Where the user's plug-in settings files are in the cloud.
    /// </summary>
    internal static class UserDataController
    {
        internal const String obsBaseUrl = "api/1.0/settings/";
    }
}
