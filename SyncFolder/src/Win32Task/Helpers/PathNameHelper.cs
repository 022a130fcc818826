/*
 * Rewrites location path names: it swaps a path's drive for the location's drive letter, turns
 * local and UNC paths into the \\?\ long-path form on Windows, and extracts the \\server\share
 * part of a UNC path.
 */
using SyncFolder.Model;

namespace SyncFolder.Win32Task.Helpers
{
    internal static class PathNameHelper
    {
        /// <summary>
        /// Assumes the path starts with a two-character drive. With driveLetter E:, C:\Folder
        /// becomes E:\Folder; ?: keeps the path; a null path gives null, and a null or empty drive
        /// letter gives an empty string.
        /// </summary>
        public static string PathNameToStorageDevicePathName(string path, string driveLetter)
        {
            if (path == null)
            {
                return null;
            }
            else if (string.IsNullOrEmpty(driveLetter))
            {
                return "";
            }
            else if (!driveLetter.Equals("?:"))
            {
                //  C:\Folder to drv:\Folder
                return driveLetter + path.Substring(2);
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// On Windows, \\srv\share\x becomes \\?\UNC\srv\share\x, and C:\x becomes \\?\C:\x for
        /// Unspecified or LocalOrNetwork; every other drive type gets the path unchanged.
        /// </summary>
        public static string PathNameToDOSDevicePathName(string pathName, MirrorCopyOptions.LocationDriveType driveType)
        {
            if (pathName.StartsWith(@"\\"))
            {
                // Network UNC path; Mono has no \\?\ namespace and takes the path that
                // MONO_IOMAP makes of it (\\srv\share is /srv/share).
                return System.IO.Path.DirectorySeparatorChar == '\\' ? @"\\?\UNC\" + pathName.Substring(2) : System.IO.Path.GetFullPath(pathName);
            }

            switch (driveType)
            {
                case MirrorCopyOptions.LocationDriveType.Unspecified:
                case MirrorCopyOptions.LocationDriveType.LocalOrNetwork:
                    // Mono has no \\?\ namespace and takes long paths as they are.
                    return System.IO.Path.DirectorySeparatorChar == '\\' ? @"\\?\" + pathName : pathName;

                case MirrorCopyOptions.LocationDriveType.MTPDevice:
                case MirrorCopyOptions.LocationDriveType.OneDrive:
                    return pathName;

                default:
                    return pathName;
            }
        }

        public static string GetNetworkShare(string uncPathName)
        {
            if (uncPathName.Contains(@"\DavWWWRoot\"))
            {
                return uncPathName;
            }

            // With \\srv\share\dir, the search from index 2 finds the slash at 5 and the next
            // search finds the one at 11, giving \\srv\share. With no slash after the share, the
            // whole path comes back; with none after the host, null.
            int pos = uncPathName.IndexOf(@"\", 2);
            if (pos != -1)
            {
                // the host name is between the 2 first slash
                pos = uncPathName.IndexOf(@"\", pos + 1);
                if (pos == -1)
                {
                    return uncPathName;
                }
                return uncPathName.Substring(0, pos);
            }

            return null;
        }
    }
}
