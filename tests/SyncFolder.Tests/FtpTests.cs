/*
 * Runs the helper's FTP requests and FTP sync tasks against three loopback servers started from
 * one Python script: plain FTP, FTPS, and FTPS limited to TLS 1.3. FtpServers makes a temporary
 * home folder and a certificate for "CN=localhost" and starts the servers on them. As an xUnit
 * class fixture, it is built once, shared by every test in FtpTests, then disposed. Each test
 * opens a HelperSession and sends requests, then reads the answers by message type. Sync tests
 * build a task whose source or destination is the FTP device and check the files that end up on
 * the server or in the local tree.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>A plain FTP and two FTPS (explicit TLS) servers, one taking TLS 1.3 only, on loopback, sharing one home folder.</summary>
    public sealed class FtpServers : IDisposable
    {
        /// <summary>
        /// The only account the servers know; it goes into each server's command line and into the
        /// connect requests and tasks.
        /// </summary>
        public const string User = "syncuser", Password = "secret";

        public FtpServers()
        {
            // A GUID in the name keeps this home folder apart from those of other runs.
            Home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syncfolder-ftp-" + Guid.NewGuid().ToString("N"))).FullName;
            // The certificate folder is a sibling of Home, named after it with "-cert", so the key
            // is outside the tree the servers serve and never shows up in listings.
            var certFolder = Directory.CreateDirectory(Path.Combine(Home, "..", Path.GetFileName(Home) + "-cert")).FullName;
            // Create leaves key.pem and cert.pem in the folder, which the next lines read; the
            // certificate's thumbprint is later compared with the fingerprint the helper reports.
            Certificate = TestCertificate.Create("CN=localhost", certFolder);
            var pem = Path.Combine(certFolder, "server.pem");
            // The script takes one file holding the key followed by the certificate.
            File.WriteAllText(pem, File.ReadAllText(Path.Combine(certFolder, "key.pem")) + File.ReadAllText(Path.Combine(certFolder, "cert.pem")));
            var script = LoopbackServer.TestData("ftp_server.py");
            // LoopbackServer hands each function the port it uses and runs python3 with the
            // resulting arguments. The plain server gets no PEM file, the TLS servers get it, and
            // the last one also gets "tls1.3".
            Plain = new LoopbackServer("/usr/bin/python3", port => $"\"{script}\" {port} \"{Home}\" {User} {Password}");
            Tls = new LoopbackServer("/usr/bin/python3", port => $"\"{script}\" {port} \"{Home}\" {User} {Password} \"{pem}\"");
            Tls13Only = new LoopbackServer("/usr/bin/python3", port => $"\"{script}\" {port} \"{Home}\" {User} {Password} \"{pem}\" tls1.3");
        }

        public string Home { get; }
        public X509Certificate2 Certificate { get; }
        public LoopbackServer Plain { get; }
        public LoopbackServer Tls { get; }
        public LoopbackServer Tls13Only { get; }

        public void Dispose()
        {
            // The servers are stopped before Home is deleted.
            Plain.Dispose();
            Tls.Dispose();
            Tls13Only.Dispose();
            TestFolder.Delete(Home);
        }
    }

    /// <summary>
    /// The FTP device (FluentFTP) against real FTP and FTPS servers, through the store-app stand-in.
    /// </summary>
    public class FtpTests : IClassFixture<FtpServers>
    {
        /// <summary>
        /// Values the helper's requests and answers use. PlainFtp and ExplicitTls go in a
        /// connection mode, FTPServer in a drive type and FTP in a device type, so sharing the
        /// number 4 doesn't clash. The next line lists connection states and task statuses.
        /// </summary>
        private const int PlainFtp = 2, ExplicitTls = 0, FTPServer = 4, FTP = 4;
        private const int Connected = 1, AuthenticationError = 3, UntrustedCertificate = 6, Success = 11, CouldNotAuthenticate = 36;
        private readonly FtpServers _servers;

        public FtpTests(FtpServers servers) { _servers = servers; }

        private object Connect(int port, int mode, string password = FtpServers.Password)
        {
            // Every connect request leaves TLSProtocol at 0; only the mode chooses plain FTP or
            // explicit TLS.
            return new { Request = "FTPConnectReq", Host = "127.0.0.1", Port = port, UserName = FtpServers.User, Password = password, ConnectionMode = mode, TLSProtocol = 0 };
        }

        private static object Folders(string deviceId, string path, bool checkSubFolders)
        {
            return new { Request = "FTPFoldersReq", DeviceID = deviceId, FolderPath = path, CheckFoldersHaveSubFolders = checkSubFolders };
        }

        /// <summary>
        /// Returns every collected message of one type, including any WaitFor already returned.
        /// Tests index the result, so they rely on the answers arriving in the order the requests
        /// were sent.
        /// </summary>
        private static JObject[] Answers(HelperSession helper, string msgType) => helper.Messages().Where(m => (string)m["MsgType"] == msgType).ToArray();

        /// <summary>
        /// Folders is JSON text; the names are sorted so a listing compares as a whole.
        /// </summary>
        private static string[] FolderNames(JObject answer) => JArray.Parse((string)answer["Folders"]).Select(f => (string)f["Name"]).OrderBy(n => n).ToArray();

        /// <summary>A local folder and a folder on the servers, with the task between them in either direction.</summary>
        private object FtpTask(string id, string localPath, string serverPath, bool toServer, string password = FtpServers.Password)
        {
            var device = new { DeviceType = FTP, Name = "127.0.0.1", Port = _servers.Plain.Port, FTPConnectionMode = PlainFtp, TLSProtocol = 0 };
            var task = JObject.FromObject(Task(id, toServer ? localPath : serverPath, toServer ? serverPath : localPath));
            var options = (JObject)task["Task"];
            options[toServer ? "DestinationDriveType" : "SourceDriveType"] = FTPServer;
            options[toServer ? "DestinationDevice" : "SourceDevice"] = JObject.FromObject(device);
            task[toServer ? "DestinationAccountName" : "SourceAccountName"] = FtpServers.User;
            task[toServer ? "DestinationPassword" : "SourcePassword"] = password;
            return task;
        }

        [Fact]
        public void FTPConnect_SignsInOrSaysWhyNot()
        {
            using (var helper = new HelperSession())
            {
                helper.Send(Connect(_servers.Plain.Port, PlainFtp));
                helper.Send(Connect(_servers.Plain.Port, PlainFtp, "wrong"));
                helper.Finish(new { Request = "Exit" });

                // answers[0] answers the right password and answers[1] the wrong one; a refused
                // sign-in is reported as AuthenticationError with a message.
                var answers = Answers(helper, "FTPConnectResponse");
                Assert.True((bool)answers[0]["Success"]);
                Assert.Equal("127.0.0.1", (string)answers[0]["DeviceID"]);
                Assert.Equal("/", (string)answers[0]["RootDirectory"]);
                Assert.Equal(Connected, (int)answers[0]["ConnectionState"]);
                Assert.False((bool)answers[1]["Success"]);
                Assert.Equal(AuthenticationError, (int)answers[1]["ConnectionState"]);
                Assert.NotEmpty((string)answers[1]["ErrorMessage"]);
            }
        }

        [Fact]
        public void FTPSConnect_AsksToTrustTheCertificateThenConnects()
        {
            using (var helper = new HelperSession())
            {
                helper.Send(Connect(_servers.Tls.Port, ExplicitTls));
                // The first connect to the TLS server stops at UntrustedCertificate and carries
                // the certificate's details as JSON text.
                var untrusted = helper.WaitFor("FTPConnectResponse");
                Assert.Equal(UntrustedCertificate, (int)untrusted["ConnectionState"]);
                var details = JObject.Parse((string)untrusted["CertDetails"]);
                Assert.Equal(_servers.Certificate.Thumbprint, (string)details["Fingerprint"]);
                Assert.Equal("CN=localhost", (string)details["Subject"]);

                // The host keeps the certificates the user trusts in the local folder.
                var trusted = new[] { new { ServerAddressAndPort = "127.0.0.1:" + _servers.Tls.Port, Fingerprint = (string)details["Fingerprint"] } };
                // The entry is keyed by the same address and port the next request uses, and it is
                // written before that request.
                File.WriteAllText(Path.Combine(helper.LocalFolder, "trusted_certs.json"), JsonConvert.SerializeObject(trusted));
                helper.Send(Connect(_servers.Tls.Port, ExplicitTls));
                helper.Finish(new { Request = "Exit" });
                // Index 1, because Answers also returns the untrusted answer that WaitFor already
                // took.
                var answer = Answers(helper, "FTPConnectResponse")[1];
                Assert.True((bool)answer["Success"]);
                Assert.Equal(Connected, (int)answer["ConnectionState"]);
            }
        }

        [Fact]
        public void FTPFolders_ListsTheServersFoldersUntilDisconnected()
        {
            Directory.CreateDirectory(Path.Combine(_servers.Home, "listing", "one", "inner"));
            Directory.CreateDirectory(Path.Combine(_servers.Home, "listing", "two"));
            using (var helper = new HelperSession())
            {
                helper.Send(Connect(_servers.Plain.Port, PlainFtp));
                // The DeviceID from the connect answer names the connection in the folder
                // requests.
                var device = (string)helper.WaitFor("FTPConnectResponse")["DeviceID"];
                // Five folder requests and a disconnect are sent: the root, /listing with and
                // without the subfolder check, /listing for an unknown device, then a disconnect
                // and /listing again.
                helper.Send(Folders(device, "", true));
                helper.Send(Folders(device, "/listing", true));
                helper.Send(Folders(device, "/listing", false));
                helper.Send(Folders("other", "/listing", true));
                helper.Send(new { Request = "FTPDisconnectReq", DeviceID = device });
                helper.Send(Folders(device, "/listing", true));
                helper.Finish(new { Request = "Exit" });

                var answers = Answers(helper, "FoldersResponse");
                Assert.Contains("listing", FolderNames(answers[0]));
                Assert.Equal(new[] { "one", "two" }, FolderNames(answers[1]));
                var one = JArray.Parse((string)answers[1]["Folders"]).Single(f => (string)f["Name"] == "one");
                // With the check on, "one" reports its inner folder; with it off, every folder
                // reports none.
                Assert.True((bool)one["HasFolders"]);
                Assert.Equal(new[] { "one", "two" }, FolderNames(answers[2]));
                Assert.All(JArray.Parse((string)answers[2]["Folders"]), f => Assert.False((bool)f["HasFolders"]));
                Assert.True((bool)helper.WaitFor("FTPDisconnectResponse")["Success"]);
                // The unknown device and the closed one get the same failure text.
                foreach (var closed in new[] { answers[3], answers[4] })
                {
                    Assert.False((bool)closed["Success"]);
                    Assert.Equal("Device has been closed", (string)closed["ErrorMessage"]);
                }
            }
        }

        [Fact]
        public void GetTLSVersions_NamesWhatTheServerAccepts()
        {
            using (var helper = new HelperSession())
            {
                // The answer lists the accepted versions as comma-separated names; TLS 1.2 must be
                // among them for this server.
                helper.Send(new { Request = "GetTLSVersionsReq", Host = "127.0.0.1", Port = _servers.Tls.Port, ConnectionMode = ExplicitTls });
                var versions = (string)helper.WaitFor("GetTLSVersionsResponse")["Versions"];
                // No Exit: the probes that failed at the login leave connections that hold up the
                // helper's end until FluentFTP gives up (see README).
                Assert.Contains("Tls12", versions.Split(','));
            }
            using (var helper = new HelperSession())
            {
                helper.Send(new { Request = "GetTLSVersionsReq", Host = "127.0.0.1", Port = _servers.Tls13Only.Port, ConnectionMode = ExplicitTls });
                var versions = (string)helper.WaitFor("GetTLSVersionsResponse")["Versions"];
                helper.Finish(new { Request = "Exit" });
                // A failed handshake does not name the version (Mono can't make TLS 1.3 either).
                Assert.DoesNotContain("Tls12", versions.Split(','));
            }
        }

        [Fact]
        public void ExecJob_MirrorsToTheServerAndKeepsItInStep()
        {
            using (var tree = new TestFolder())
            {
                // The folder name carries a fresh GUID because Home is shared by all tests in the
                // class; the task reaches it on the server as "/" plus its name.
                var serverFolder = Directory.CreateDirectory(Path.Combine(_servers.Home, "backup-" + Guid.NewGuid().ToString("N"))).FullName;
                var src = tree.Sub("src");
                TestFolder.Write(src, 10, "a.txt=alpha", "sub/b.txt=beta");
                var dataFolder = tree.Sub("appdata");
                var task = FtpTask("ftpdst", src, "/" + Path.GetFileName(serverFolder), toServer: true);
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(ExecJob(task));
                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    // Both files are copied, the one in sub/ included.
                    Assert.Equal(2, (int)finished["NrOfFilesCopied"]);
                    Assert.Equal(new[] { "a.txt=alpha", "sub/b.txt=beta" }, TestFolder.Read(serverFolder));
                }

                // A renamed file is renamed in its folder on the server, a deleted one deleted.
                File.Move(Path.Combine(src, "a.txt"), Path.Combine(src, "A.txt"));
                File.Delete(Path.Combine(src, "sub", "b.txt"));
                // The same data folder lets the second run compare against the first, so it sees
                // the rename and the deletion and counts one deletion.
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(ExecJob(task));
                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    Assert.Equal(1, (int)finished["NrOfFilesDeleted"]);
                    Assert.Equal(new[] { "A.txt=alpha" }, TestFolder.Read(serverFolder));
                }
            }
        }

        [Fact]
        public void ExecJob_MirrorsFromTheServer()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                var serverFolder = Directory.CreateDirectory(Path.Combine(_servers.Home, "docs-" + Guid.NewGuid().ToString("N"))).FullName;
                // Files written straight into the server's folder are the source; the local dst
                // folder is filled from them.
                TestFolder.Write(serverFolder, 10, "d1.txt=first", "deep/d2.txt=second");
                var dst = tree.Sub("dst");
                helper.Finish(ExecJob(FtpTask("ftpsrc", dst, "/" + Path.GetFileName(serverFolder), toServer: false)));

                var finished = helper.WaitFor("TaskFinishedIndication");
                Assert.Equal(Success, (int)finished["Status"]);
                // NrOfFilesAtSource counts the two files on the server, including the one in
                // deep/.
                Assert.Equal(2, (int)finished["NrOfFilesAtSource"]);
                Assert.Equal(new[] { "d1.txt=first", "deep/d2.txt=second" }, TestFolder.Read(dst));
            }
        }

        [Fact]
        public void ExecJob_WithAWrongPasswordEndsWithoutTouchingAnything()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                var src = tree.Sub("src");
                TestFolder.Write(src, 10, "a.txt=alpha");
                // The task targets the server's root with a wrong password.
                helper.Finish(ExecJob(FtpTask("badpw", src, "/", toServer: true, password: "wrong")));

                // The run ends with CouldNotAuthenticate, no a.txt reaches Home, and the task's
                // log names the refused sign-in.
                Assert.Equal(CouldNotAuthenticate, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                Assert.False(File.Exists(Path.Combine(_servers.Home, "a.txt")));
                Assert.Contains("the server did not accept the sign-in", File.ReadAllText(Path.Combine(helper.LocalFolder, "badpw.log")));
            }
        }
    }
}
