/*
 * Persists an MSAL token cache in one file, encrypted with DPAPI for the current Windows user.
 * EnableSerialization records the path and hooks both callbacks, so it must run before the cache
 * is used. MSAL then calls BeforeAccess to load the file and AfterAccess to save changes. A static
 * lock keeps reads and writes in this process from overlapping.
 */
using Microsoft.Identity.Client;
using System.IO;
using System.Security.Cryptography;

namespace SyncFolder.Win32Task.Helpers
{
    static class TokenCacheHelper
    {
        private static readonly object FileLock = new object();
        /// <summary>
        /// Both callbacks share this path, and only EnableSerialization sets it.
        /// </summary>
        private static string sCacheFilePathName;

        public static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                // When no file exists yet, null is passed in place of the decrypted bytes.
                args.TokenCache.DeserializeMsalV3(File.Exists(sCacheFilePathName)
                    ? ProtectedData.Unprotect(File.ReadAllBytes(sCacheFilePathName),
                                              null,
                                              DataProtectionScope.CurrentUser)
                    : null);
            }
        }

        public static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            // if the access operation resulted in a cache update
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changes in the persistent store
                    File.WriteAllBytes(sCacheFilePathName,
                                       ProtectedData.Protect(args.TokenCache.SerializeMsalV3(),
                                                             null,
                                                             DataProtectionScope.CurrentUser)
                                      );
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
