/*
 * Bundles the task options with the details needed to reach both sides of a sync task. For
 * location A and location B separately, these are the drive letter, account and password, drive
 * type, device id, server name and port, private key file and passphrase, FTP connection mode, TLS
 * protocol and a removable flag.
 */
namespace SyncFolder.Model {

    public class ConflictFilesRequest {
        public MirrorCopyOptions Task { get; set; }

        public string DriveLetterA { get; set; }
        public string AccountNameA { get; set; }
        public string PasswordA { get; set; }
        public MirrorCopyOptions.LocationDriveType DriveTypeA { get; set; }
        public string DeviceIdA { get; set; }

        public string ServerNameA { get; set; }
        public int ServerPortA { get; set; }
        public string PrivKeyFilePathNameA { get; set; }
        public string PrivKeyPassphraseA { get; set; }
        public int FTPConnectionModeA { get; set; }
        public StorageDevice.TlsProtocol TLSProtocolA { get; set; }
        public bool IsRemovableA { get; set; }

        /// <summary>
        /// The location B fields repeat the A fields one for one, so any field added for A needs
        /// its B twin here as well.
        /// </summary>
        public string DriveLetterB { get; set; }
        public string AccountNameB { get; set; }
        public string PasswordB { get; set; }
        public MirrorCopyOptions.LocationDriveType DriveTypeB { get; set; }
        public string DeviceIdB { get; set; }

        public string ServerNameB { get; set; }
        public int ServerPortB { get; set; }
        public string PrivKeyFilePathNameB { get; set; }
        public string PrivKeyPassphraseB { get; set; }
        public int FTPConnectionModeB { get; set; }
        public StorageDevice.TlsProtocol TLSProtocolB { get; set; }
        public bool IsRemovableB { get; set; }



    }
}
