namespace Zalbevan.SeldeMex.Local
{
    using System;

    /// <summary>
    /// The keys of the user's data in the protected store and the cloud paths of the profiles.
    /// </summary>
    internal static class Statics
    {
        public const String UserInfoFileName = "UserInfo";

        public const String OfflineUserIdFileName = "OfflineUserId";

        public const String ZalbevanUserProfileObjectsMidUrl = "profiles/";

        public const String ZalbevanUserProfileObjectsUrlDateParams = "?timestamp=";
    }
}
