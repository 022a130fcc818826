using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace SyncFolder.Tests
{
    /// <summary>
    /// A throwaway self-signed certificate made with openssl (Mono can't make one itself).
    /// </summary>
    public static class TestCertificate
    {
        /// <summary>Writes key.pem and cert.pem into folder (a new temp folder if none) and loads the certificate.</summary>
        public static X509Certificate2 Create(string subject, string folder = null)
        {
            folder = folder ?? Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syncfolder-cert-" + Guid.NewGuid().ToString("N"))).FullName;
            var openssl = Process.Start(new ProcessStartInfo("openssl",
                $"req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/{subject.Replace(", ", "/")}\" -keyout \"{Path.Combine(folder, "key.pem")}\" -out \"{Path.Combine(folder, "cert.pem")}\"")
            { UseShellExecute = false, RedirectStandardError = true });
            openssl.StandardError.ReadToEnd();
            openssl.WaitForExit();
            return new X509Certificate2(Path.Combine(folder, "cert.pem"));
        }
    }
}
