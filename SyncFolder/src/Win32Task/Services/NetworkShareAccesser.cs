/*
 * Connects to Windows network shares and lists remembered disk connections through the WNet
 * functions in mpr.dll. LoginToNetworkShare first collects remembered connections with
 * GetNetworkDrives. If one of them already points at the same server, or the path is a WSL share,
 * it reports the remembered resource and makes no connection. Otherwise it adds a temporary
 * connection with the given credentials. GetNetworkDrives walks the enumeration in batches through
 * one unmanaged buffer and recurses into container entries, and LogoutFromNetworkSharePath cancels
 * a connection by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SyncFolder.Win32Task.Services
{
    public class NetworkShareAccesser
    {
        private const int CONNECT_TEMPORARY = 0x00000004;
        private const int CONNECT_INTERACTIVE = 0x00000008;
        private const int CONNECT_PROMPT = 0x00000010;
        private const int CONNECT_REDIRECT = 0x00000080;
        private const int CONNECT_UPDATE_PROFILE = 0x00000001;
        private const int CONNECT_COMMANDLINE = 0x00000800;
        private const int CONNECT_CMD_SAVECRED = 0x00001000;
        private const int CONNECT_LOCALDRIVE = 0x00000100;

        /// <summary>
        /// Outcome of LoginToNetworkShare. ErrorCode holds the WNetAddConnection2 return value, 0
        /// on success, and stays 0 when no connection was attempted.
        /// </summary>
        public class LoginNetworkShareResult
        {
            public enum NetworkResourceUsage
            {
                UseRememberedResource = 0,
                UseTemporaryResource = 1,
                ErrorObtainingResource = 2
            }
            public NetworkResourceUsage ResourceUsage { get; set; }
            public int ErrorCode { get; set; }
        }

        /// <summary>
        /// One remembered connection: DriveName is the local device name, which can be null, and
        /// UNCPath is the remote name.
        /// </summary>
        public class NetworkDriveInfo
        {
            public string DriveName { get; set; }
            public string UNCPath { get; set; }
        }

        /// <summary>
        /// A class rather than a struct, so the marshaler passes WNetAddConnection2 a pointer to
        /// this sequential layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private class NETRESOURCE
        {
            public RESOURCE_SCOPE dwScope;
            public RESOURCE_TYPE dwType;
            public RESOURCE_DISPLAYTYPE dwDisplayType;
            public RESOURCE_USAGE dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// Layout used to read entries out of the enumeration buffer with Marshal.PtrToStructure,
        /// and also passed as the starting container when recursing. Its LPTStr strings match the
        /// CharSet.Auto of the enumeration functions, and its marshaled size is the step between
        /// entries.
        /// </summary>
        private struct NETRESOURCEStruct
        {
            public RESOURCE_SCOPE dwScope;
            public RESOURCE_TYPE dwType;
            public RESOURCE_DISPLAYTYPE dwDisplayType;
            public RESOURCE_USAGE dwUsage;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpLocalName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpRemoteName;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpComment;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpProvider;
        }

        private enum RESOURCE_DISPLAYTYPE
        {
            RESOURCEDISPLAYTYPE_GENERIC = 0,
            RESOURCEDISPLAYTYPE_DOMAIN = 1,
            RESOURCEDISPLAYTYPE_SERVER = 2,
            RESOURCEDISPLAYTYPE_SHARE = 3,
            RESOURCEDISPLAYTYPE_FILE = 4,
            RESOURCEDISPLAYTYPE_GROUP = 5,
            RESOURCEDISPLAYTYPE_NETWORK = 6,
            RESOURCEDISPLAYTYPE_ROOT = 7,
            RESOURCEDISPLAYTYPE_SHAREADMIN = 8,
            RESOURCEDISPLAYTYPE_DIRECTORY = 9,
            RESOURCEDISPLAYTYPE_TREE = 10,
            RESOURCEDISPLAYTYPE_NDSCONTAINER = 11
        }

        private enum RESOURCE_SCOPE
        {
            RESOURCE_CONNECTED = 1,
            RESOURCE_GLOBALNET = 2,
            RESOURCE_REMEMBERED = 3,
            RESOURCE_RECENT = 4,
            RESOURCE_CONTEXT = 5
        }

        private enum RESOURCE_TYPE
        {
            RESOURCETYPE_ANY = 0,
            RESOURCETYPE_DISK = 1,
            RESOURCETYPE_PRINT = 2,
            RESOURCETYPE_RESERVED = 8
        }

        private enum RESOURCE_USAGE
        {
            RESOURCEUSAGE_CONNECTABLE = 1,
            RESOURCEUSAGE_CONTAINER = 2,
            RESOURCEUSAGE_NOLOCALDEVICE = 4,
            RESOURCEUSAGE_SIBLING = 8,
            RESOURCEUSAGE_ATTACHED = 16,
            /// <summary>
            /// Combines the CONNECTABLE, CONTAINER and ATTACHED flags: 1 + 2 + 16 = 19.
            /// </summary>
            RESOURCEUSAGE_ALL = 19
        }

        [DllImport("Mpr.dll", EntryPoint = "WNetUseConnection")]
        private static extern int WNetUseConnection(
                    nint hwndOwner,
                    NETRESOURCE lpNetResource,
                    string lpPassword,
                    string lpUserID,
                    int dwFlags,
                    string lpAccessName,
                    string lpBufferSize,
                    string lpResult);

        [DllImport("Mpr.dll", EntryPoint = "WNetCancelConnection2")]
        private static extern int WNetCancelConnection2(
                    string lpName,
                    int dwFlags,
                    bool fForce);

        [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2")]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string username, uint flags);

        /// <summary>
        /// AsAny lets the caller pass either null, which starts at the root, or a NETRESOURCEStruct
        /// container.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        private static extern int WNetOpenEnum(
            RESOURCE_SCOPE dwScope,
            RESOURCE_TYPE dwType,
            RESOURCE_USAGE dwUsage,
            [In][MarshalAs(UnmanagedType.AsAny)] object lpNetResource,
            out nint lphEnum);

        /// <summary>
        /// lpcCount is in/out: -1 asks for as many entries as fit, and on return it holds the
        /// number written. lpBufferSize is also in/out.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        static extern int WNetEnumResource(nint hEnum, ref int lpcCount, nint lpBuffer, ref int lpBufferSize);

        [DllImport("mpr.dll", CharSet = CharSet.Auto)]
        static extern int WNetCloseEnum(nint hEnum);

        /// <summary>
        /// The result starts as ErrorObtainingResource and keeps that value unless a branch below
        /// replaces it. A path without a backslash after the server part, such as "\\server", stays
        /// in the error state with ErrorCode 0.
        /// </summary>
        public static LoginNetworkShareResult LoginToNetworkShare(string netwShare, string userName, string password)
        {
            LoginNetworkShareResult result = new LoginNetworkShareResult { ResourceUsage = LoginNetworkShareResult.NetworkResourceUsage.ErrorObtainingResource };
            List<NetworkDriveInfo> drives = GetNetworkDrives();
            if (drives != null)
            {
                // The search starts at index 2 to skip the leading "\\". For "\\server\share",
                // serverEnd is 8 and serverName is "\\server\".
                int serverEnd = netwShare.IndexOf("\\", 2);
                if (serverEnd != -1)
                {
                    // The trailing backslash is kept so a server named "server2" does not
                    // prefix-match "\\server\".
                    string serverName = netwShare.Substring(0, serverEnd + 1);

                    // Check if a network resource on the same server is already remembered
                    bool isNetworkResourceMapped = drives.Any(d => !string.IsNullOrEmpty(d.UNCPath) && d.UNCPath.StartsWith(serverName, StringComparison.OrdinalIgnoreCase));

                    // Check if the network resource is a WSL share
                    bool isWSLNetwk = netwShare.StartsWith("\\\\wsl.localhost", StringComparison.OrdinalIgnoreCase) ||
	                    netwShare.StartsWith("\\\\wsl$", StringComparison.OrdinalIgnoreCase);                

                    if (isNetworkResourceMapped || isWSLNetwk)
                    {
                        // The supplied credentials are not used in this branch, and ErrorCode
                        // stays 0.
                        result.ResourceUsage = LoginNetworkShareResult.NetworkResourceUsage.UseRememberedResource;
                    }
                    else
                    {
                        // No local name is set, so the share is connected without a drive letter.
                        NETRESOURCE netResource = new NETRESOURCE
                        {
                            dwScope = RESOURCE_SCOPE.RESOURCE_GLOBALNET,
                            dwType = RESOURCE_TYPE.RESOURCETYPE_DISK,
                            dwDisplayType = RESOURCE_DISPLAYTYPE.RESOURCEDISPLAYTYPE_GENERIC,
                            dwUsage = RESOURCE_USAGE.RESOURCEUSAGE_CONNECTABLE,
                            lpLocalName = null,
                            lpProvider = null,
                            lpRemoteName = netwShare,
                            lpComment = null
                        };
                        // CONNECT_TEMPORARY keeps the connection out of the user profile, so later
                        // remembered-scope enumerations will not list it. The password comes
                        // before the user name, matching the native parameter order.
                        int ret = WNetAddConnection2(netResource, password, userName, (uint)CONNECT_TEMPORARY);
                        if (ret == 0)
                        {
                            result.ResourceUsage = LoginNetworkShareResult.NetworkResourceUsage.UseTemporaryResource;
                        }
                        // This is set on success and failure alike, so a caller can read the Win32
                        // error when ResourceUsage is still ErrorObtainingResource.
                        result.ErrorCode = ret;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// CONNECT_UPDATE_PROFILE also removes the connection from the remembered profile, and
        /// fForce true closes it even while files are open. The return value is the raw WNet code,
        /// 0 on success.
        /// </summary>
        public static int LogoutFromNetworkSharePath(string sharePath)
        {
            int ret = WNetCancelConnection2(
                    sharePath,    // resource name to cancel
                    CONNECT_UPDATE_PROFILE,    // connection type to cancel
                    true     // force the update
                );
            return ret;
        }

        /// <summary>
        /// The enumeration starts at the root (null container). Its bool result is discarded, so on
        /// failure the caller gets an empty or partly filled list, never null.
        /// </summary>
        public static List<NetworkDriveInfo> GetNetworkDrives()
        {
            List<NetworkDriveInfo> drives = new List<NetworkDriveInfo>();
            GetNetworkDrives(null, ref drives);
            return drives;
        }

        /// <summary>
        /// Opens a remembered-scope disk enumeration below nrToOpen and appends every entry to
        /// drives. Container entries are recursed into first, so their children are added before
        /// them. Returns false if the enumeration cannot be opened or an exception occurs; entries
        /// added before an exception remain in the list.
        /// </summary>
        private static bool GetNetworkDrives(object nrToOpen, ref List<NetworkDriveInfo> drives)
        {
            try
            {
                nint enumHandle;
                enumHandle = new IntPtr(0);

                int ret = WNetOpenEnum(RESOURCE_SCOPE.RESOURCE_REMEMBERED,
                                        RESOURCE_TYPE.RESOURCETYPE_DISK,
                                        RESOURCE_USAGE.RESOURCEUSAGE_ATTACHED,
                                        nrToOpen,
                                        out enumHandle);

                if (ret != 0)
                {
                    return false;
                }

                int count;
                // The 16 KB buffer is allocated once and reused for every batch of this
                // enumeration level; each recursive call allocates its own buffer.
                int bufferSize = 16384;
                nint buffer = Marshal.AllocHGlobal(bufferSize);

                for (; ; )
                {
                    count = -1;
                    // Both values are reset each pass because WNetEnumResource overwrites them
                    // through ref.
                    bufferSize = 16384;

                    ret = WNetEnumResource(enumHandle, ref count, buffer, ref bufferSize);
                    // Any non-zero return ends the loop, whether it means no more items or a real
                    // error, as does an empty batch.
                    if (ret != 0 || count < 1)
                    {
                        //we're done, so no worries
                        break;
                    }

                    // Entries lie back to back from the start of the buffer. PtrToStructure copies
                    // their strings into managed strings, so the results stay valid after the
                    // buffer is reused.
                    IntPtr enumResPtr = buffer;
                    for (int i = 0; i < count; i++)
                    {
                        // get the next resource
                        NETRESOURCEStruct nrStruct = (NETRESOURCEStruct)Marshal.PtrToStructure(enumResPtr, typeof(NETRESOURCEStruct));

                        // is the resource a container?
                        if ((nrStruct.dwUsage & RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER) == RESOURCE_USAGE.RESOURCEUSAGE_CONTAINER)
                        {
                            //get next containers resources ...recurse
                            GetNetworkDrives(nrStruct, ref drives);
                        }

                        enumResPtr += Marshal.SizeOf(nrStruct);

                        drives.Add(new NetworkDriveInfo { DriveName = nrStruct.lpLocalName, UNCPath = nrStruct.lpRemoteName });

                    } //for
                } //for

                Marshal.FreeHGlobal(buffer);

                WNetCloseEnum(enumHandle);

                return true; //ok
            }
            catch (Exception)
            {
            } //try-catch

            return false; //error
        }
    }
}
