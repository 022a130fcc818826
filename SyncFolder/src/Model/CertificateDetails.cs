/*
 * Holds the displayable fields of a certificate: subject, issuer, serial number, key algorithm,
 * fingerprint, and its validity window from FromDate to ToDate.
 */
namespace SyncFolder.Model {
    using System;

    public class CertificateDetails {
        public string Subject { get; set; }
        public string Issuer { get; set; }
        public string SerialNumber { get; set; }
        public string PubKeyAlgorithm { get; set; }
        public string Fingerprint { get; set; }

        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}
