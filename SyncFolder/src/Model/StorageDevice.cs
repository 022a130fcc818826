namespace SyncFolder.Model {
    /// <summary>
    /// A configured storage location: drive, phone, cloud account or FTP/SFTP server.
    /// </summary>
    public class StorageDevice {
        public enum StorageDeviceType {
            NotSet,
            USB,
            MTP,
            OneDrive,
            FTP,
            SFTP,
            GoogleDrive
        }

        public enum TlsProtocol {
            LetOsDecide,
            Tls12,
            Tls13
        }

        /// <summary>
        /// Removes the last five characters of Name, which is taken to end in a drive-letter
        /// suffix. Names of 4 characters or fewer give "". A null Name throws.
        /// </summary>
        public static string NameWithoutDriveLetter(StorageDevice device) {
            if (device.Name.Length > 4) {
                int index = device.Name.Length - 5;
                return device.Name.Substring(0, index);
            }
            return "";
        }

        public StorageDeviceType DeviceType { get; set; }
        public string DeviceId { get; set; }  // may contain a username (e.g. for FTP)
        public string DrivePathName { get; set; }
        public string Name { get; set; }
        public int Port { get; set; }
        public int FTPConnectionMode { get; set; }
        public bool UsePrivKeyAuth { get; set; }
        public string PrivKeyFilePathName { get; set; }
        public TlsProtocol TLSProtocol { get; set; }

        // the user to whom the drive is authorized e.g. the drive is only accessible for this user
        public string AuthorizedUser { get; set; }
    }
}
