using Microsoft.Identity.Client;

namespace SyncFolder.StorageDevices.OneDrive
{
    /// <summary>
    /// Handles caching of the access token to the OneDrive. It satisfies requirement
    /// so that user doesn't have to sign in every time it opens the app.
    /// https://github.com/AzureAD/microsoft-authentication-library-for-dotnet/wiki/Token-cache-serialization
    /// </summary>
    internal static class TokenCacheHelper
    {
        /// <summary>
        /// Serialises file reads and writes across threads sharing this cache; it does not guard
        /// against other processes.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Set by EnableSerialization, which must run before any cache access, or the file calls
        /// get a null path.
        /// </summary>
        private static string sCacheFilePathName = null;

        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                try
                {
                    // The file is DPAPI-encrypted for the current Windows user, so only that user
                    // can decrypt it. When no file exists, null loads an empty cache.
                    args.TokenCache.DeserializeMsalV3(System.IO.File.Exists(sCacheFilePathName)
                            ? System.Security.Cryptography.ProtectedData.Unprotect(System.IO.File.ReadAllBytes(sCacheFilePathName), null, System.Security.Cryptography.DataProtectionScope.CurrentUser)
                            : null,
                        false);
                }
                catch (System.Exception)
                {
                    // A file that cannot be decrypted or parsed is truncated, so the user has to
                    // sign in again instead of getting repeated failures.
                    System.IO.File.WriteAllText(sCacheFilePathName, string.Empty);
                }
            }
        }

        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // Send the updated token cache to storage    
                    System.IO.File.WriteAllBytes(sCacheFilePathName, System.Security.Cryptography.ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, System.Security.Cryptography.DataProtectionScope.CurrentUser));
                }
            }
        }

        internal static void EnableSerialization(ITokenCache tokenCache, string cacheFilePathName)
        {
            sCacheFilePathName = cacheFilePathName;
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }
    }
}
