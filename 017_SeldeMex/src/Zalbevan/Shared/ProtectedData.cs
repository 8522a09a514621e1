namespace Zalbevan.Shared
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    /// <summary>
    /// The cloud client's store of the signed-in user's secrets (token, credentials, user data,
    /// licence cache): one file per key in Zalbevan/Cloud under the local application data folder,
    /// protected for the current user.
    /// </summary>
    public class ProtectedData
    {
        public static ProtectedData Instance { get; } = new ProtectedData();

        private readonly Object _lock = new Object();

        private static String GetFilePath(String key) => Path.Combine(Helpers.GetZalbevanDataDirectory(), "Cloud", key);

        public void SetData(String key, Byte[] data)
        {
            lock (this._lock)
            {
                IoHelpers.EnsureFileDirectoryExists(GetFilePath(key));
                File.WriteAllBytes(GetFilePath(key), System.Security.Cryptography.ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));
            }
        }

        /// <summary>
        /// Returns null for a key that was never set.
        /// </summary>
        public Byte[] GetData(String key)
        {
            lock (this._lock)
            {
                return File.Exists(GetFilePath(key)) ? System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(GetFilePath(key)), null, DataProtectionScope.CurrentUser) : null;
            }
        }
    }
}
