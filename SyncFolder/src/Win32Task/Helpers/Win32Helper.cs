/*
 * Maps Windows error values onto the storage layer's error codes and picks out the error codes
 * that count as transient.
 */
using SyncFolder.Win32Task.Services;

namespace SyncFolder.Win32Task.Helpers
{
    internal static class Win32Helper
    {
        /// <summary>
        /// Works on an HRESULT or a plain Win32 code alike: the low 16 bits pick the case, so
        /// 0x80070005 and 5 both give AccessDenied. A value matching no case is masked to 20 bits,
        /// so 0x80070057 becomes 0x70057 and gives FolderContainsInvalidItems; anything else is
        /// UnhandledException.
        /// </summary>
        public static StorageDeviceErrorCode HResultToErrorCode(this int hResult)
        {
            switch (hResult & 0xffff)
            {
                case 0x0002:
                case 0x0003:    //ERROR_PATH_NOT_FOUND
                    return StorageDeviceErrorCode.ItemNotFound;

                case 0x0005:	//ERROR_ACCESS_DENIED
                    return StorageDeviceErrorCode.AccessDenied;

                case 0x0020:	//ERROR_SHARING_VIOLATION
                    return StorageDeviceErrorCode.SharingViolation;

                case 0x0021:    //ERROR_LOCK_VIOLATION
                    return StorageDeviceErrorCode.SharingViolation;

                case 0x0027:    //ERROR_HANDLE_DISK_FULL
                case 0x0070:
                    return StorageDeviceErrorCode.DeviceIsFull;

                case 0x1b1:    //ERROR_NO_SUCH_DEVICE
                    return StorageDeviceErrorCode.DeviceNotExist;

                default:
                    switch (hResult & 0xfffff)
                    {
                        case 0x70057:
                            return StorageDeviceErrorCode.FolderContainsInvalidItems;
                        default:
                            return StorageDeviceErrorCode.UnhandledException;
                    }
            }
        }

        /// <summary>
        /// Compares the whole value without masking, so only a plain Win32 code matches; an HRESULT
        /// wrapping the same code returns false.
        /// </summary>
        public static bool IsTransientError(int errCode)
        {
            switch(errCode)
            {
                // ERROR_NETNAME_DELETED
                case 0x00000040: return true;

                // ERROR_GEN_FAILURE
                case 0x0000001f: return true;

                // ERROR_UNEXP_NET_ERR
                case 0x0000003b: return true;

                default:
                    return false;
            }
        }

    }
}
