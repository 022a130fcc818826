using Microsoft.WindowsAPICodePack.Shell;
using Microsoft.WindowsAPICodePack.Shell.PropertySystem;
using System;

namespace SyncFolder.Win32Task.Helpers
{
    /// <summary>
    /// Operations for BitLocker drives
    /// </summary>
    internal static class BitLockerHelper
    {
        /// <summary>
        /// Returns true only for the locked states. protectionStatus is 1 when locked, 2 when
        /// unlocked, and 0 when the state is unknown or the property cannot be read.
        /// </summary>
        public static bool IsDeviceEncrypted(string volume, out int protectionStatus)
        {
            protectionStatus = 0;
            bool bitLocker = false;
            try
            {
                // If the property is missing or not an int?, protectionProperty is null and the
                // exception is caught below, leaving status 0.
                var protectionProperty = ShellObject.FromParsingName(volume).Properties.GetProperty("System.Volume.BitLockerProtection") as ShellProperty<int?>;
                
                int? protection = protectionProperty.Value;
                // HasValue alone already covers the null case.
                if (protection != null && protection.HasValue)
                {
                    switch (protection.Value)
                    {
                        // BLProtection_Locked
                        case 1:
                        case 3:
                        case 5:
                            protectionStatus = 1;
                            bitLocker = true;
                            break;
                        // BLProtection_Unlocked
                        case 6:
                            protectionStatus = 2;
                            break;
                        // BLProtection_Unknown: this could probably happen
                        // when there is no BitLocker drive on the machine
                        case 0:
                        default:
                            protectionStatus = 0;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                protectionStatus = 0;
            }
            return bitLocker;
        }
    }
}
