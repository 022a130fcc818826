/*
 * Carries the connection details of locations A and B (drive letter, path, server name and port,
 * account, password, private key file and passphrase, FTP mode and TLS protocol) plus the per-item
 * copy directions in Items. It also declares the SyncResult codes used for the outcome.
 */
namespace SyncFolder.Model {
    using System.Collections.Generic;

    // when synchronizing after conflicts this object is passed to the sync operation module from the help window
    public class SyncConflictsRequest {

        /// <summary>
        /// SyncResult separates success from these outcomes: an unspecified or unavailable drive,
        /// an inaccessible share, an account no longer registered, too little space on the target,
        /// user cancellation, copy errors and a missing conflicts file.
        /// </summary>
        public enum SyncResult {
            Success,
            DriveNotSpecified,
            DriveNotAvailable,
            NetworkShareNotAccessible,
            AccountNotRegisteredAnymore,
            NotEnoughSpaceOnTarget,
            CancelledByUser,
            OneOrMoreCopyErrors,
            ConfictsFileMissing
        }

        public string TaskId { get; set; }
        public string DriveLetterA { get; set; }
        public string PathA { get; set; }

        public string ServerNameA { get; set; }

        public int ServerPortA { get; set; }

        public string AccountNameA { get; set; }
        public string PasswordA { get; set; }
        public string PrivKeyFilePathNameA { get; set; }
        public string PrivKeyPassphraseA { get; set; }
        public int FTPConnectionModeA { get; set; }
        public StorageDevice.TlsProtocol TLSProtocolA { get; set; }

        public string DriveLetterB { get; set; }
        public string PathB { get; set; }

        public string ServerNameB { get; set; }

        public int ServerPortB { get; set; }

        public string AccountNameB { get; set; }
        public string PasswordB { get; set; }
        public string PrivKeyFilePathNameB { get; set; }
        public string PrivKeyPassphraseB { get; set; }
        public int FTPConnectionModeB { get; set; }
        public StorageDevice.TlsProtocol TLSProtocolB { get; set; }


        /// <summary>
        /// Holds one SyncConflictItem per conflicting entry; its Direction names the side that
        /// receives the copy.
        /// </summary>
        public List<SyncConflictItem> Items { get; set; }
    }
}
