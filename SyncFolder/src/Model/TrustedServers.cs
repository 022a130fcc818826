namespace SyncFolder.Model {
    /// <summary>
    /// An FTPS server certificate the user chose to trust; the host keeps the list in
    /// trusted_certs.json in the local folder.
    /// </summary>
    public class TrustedCert {
        public string ServerAddressAndPort { get; set; }
        public string Fingerprint { get; set; }
    }

    /// <summary>
    /// An SFTP host key the user chose to trust; the host keeps the list in trusted_hosts.json in
    /// the local folder.
    /// </summary>
    public class TrustedHost {
        public string ServerAddressAndPort { get; set; }
        public string HostKey { get; set; }
    }
}
