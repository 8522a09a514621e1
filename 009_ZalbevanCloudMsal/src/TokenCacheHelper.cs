/*
 * Keeps the MSAL token cache in a file under the user's local application data folder. Before each
 * cache access it reads the file and decrypts it with DPAPI for the current user. After an access
 * that changed the cache, it encrypts and rewrites the file. Bind connects these two callbacks to
 * a token cache.
 */
namespace Zalbevan.Cloud.Msal
{
    #region

    using System.IO;
    using System.Security.Cryptography;

    using Zalbevan.Cloud.Msal;

    using Microsoft.Identity.Client;

    #endregion

    internal static class TokenCacheHelper
    {
        public static readonly string CacheFilePath = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "Zalbevan", "Temp", "msal", "msalcache.bin");

        /// <summary>
        /// One lock guards the cache file's reads and writes within this process, so a read never
        /// sees a half-written file.
        /// </summary>
        private static readonly object FileLock = new object();

        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                // When no file exists, null is passed instead of data; otherwise bytes that fail
                // to decrypt for this user raise an exception.
                args.TokenCache.DeserializeMsalV3(
                    File.Exists(CacheFilePath)
                        ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser)
                        : null);
            }
        }

        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // Runs on every access, even when nothing is written, so the folder is ready before
            // the first save.
            Zalbevan.IoHelpers.EnsureFileDirectoryExists(CacheFilePath);

            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changes in the persistent store
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }

        internal static void Bind(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }
    }
}
