/*
 * Runs the helper's SFTP connect, folder listing, disconnect and mirror tasks against a real sshd
 * process on loopback. SshServer is a class fixture shared by these tests. It ensures a system
 * user with a known password exists, makes host and user key pairs and authorized_keys in a temp
 * folder, writes sshd_config from a template, starts sshd through LoopbackServer, and creates a
 * folder under the user's home. The helper rejects the host key until trusted_hosts.json in its
 * local folder lists it, so TrustingSession first connects to learn the key and writes that file.
 * SftpTask puts the server on one side of a task.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>
    /// Debian's OpenSSH server on loopback with a throwaway host key, user, password and key pairs
    /// (made as root, as CI runs).
    /// </summary>
    public sealed class SshServer : IDisposable
    {
        /// <summary>
        /// These are the user sshd signs in, that user's password, and the passphrase of user_rsa.
        /// </summary>
        public const string User = "syncfolder-sftp", Password = "s3cret-pw", Passphrase = "phrase";
        private readonly LoopbackServer _server;

        public SshServer()
        {
            Keys = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syncfolder-ssh-" + Guid.NewGuid().ToString("N"))).FullName;
            // id exits non-zero for an unknown user, so the user is added only once and later runs
            // reuse it. The password is set again every time.
            if (Run("id", User) != 0)
                Run("useradd", $"-m -s /bin/sh {User}");
            // chpasswd reads user:password from standard input, which Run writes; there are no
            // arguments.
            Run("chpasswd", "", $"{User}:{Password}\n");
            // -N "" gives the host key and one user key no passphrase, and -q keeps ssh-keygen
            // quiet.
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f \"{Keys}/host_key\"");
            Run("ssh-keygen", $"-q -t ed25519 -N \"\" -f \"{Keys}/user_key\"");
            // SSH.NET 2020 reads passphrase-protected keys in the PEM form.
            Run("ssh-keygen", $"-q -t rsa -b 2048 -m PEM -N {Passphrase} -f \"{Keys}/user_rsa\"");
            // Each .pub file ends with a newline, so concatenating them puts one public key per
            // line.
            File.WriteAllText(Path.Combine(Keys, "authorized_keys"), File.ReadAllText(Path.Combine(Keys, "user_key.pub")) + File.ReadAllText(Path.Combine(Keys, "user_rsa.pub")));
            // sshd expects this directory to exist before it starts.
            Directory.CreateDirectory("/run/sshd");
            var config = Path.Combine(Keys, "sshd_config");
            // The config is written inside the arguments callback because only there is the chosen
            // port known. The template receives the port, the key folder and the user as {0}, {1}
            // and {2}.
            _server = new LoopbackServer("/usr/sbin/sshd", port =>
            {
                File.WriteAllText(config, string.Format(File.ReadAllText(LoopbackServer.TestData("sshd_config")), port, Keys, User));
                // -D keeps sshd in the foreground so LoopbackServer's process is the server itself
                // and Dispose can kill it. -e sends its log to standard error, which
                // LoopbackServer collects, and -f selects the written config.
                return $"-D -e -f \"{config}\"";
            });
            // The folder is created as root and named by a GUID, so chown hands it to the user to
            // write over SFTP.
            Home = Directory.CreateDirectory($"/home/{User}/test-{Guid.NewGuid():N}").FullName;
            Run("chown", $"-R {User} \"{Home}\"");
        }

        public string Keys { get; }
        public string Home { get; }
        public int Port => _server.Port;

        /// <summary>Makes the folders and files below Home the user's own.</summary>
        public void GiveToUser() => Run("chown", $"-R {User} \"{Home}\"");

        /// <summary>
        /// Runs a command to completion and returns its exit code. Standard input is always closed,
        /// after writing input if any is given, so commands that read it see end of input. Both
        /// outputs are read and discarded before WaitForExit.
        /// </summary>
        private static int Run(string fileName, string arguments, string input = null)
        {
            var process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            if (input != null)
                process.StandardInput.Write(input);
            process.StandardInput.Close();
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // sshd is stopped before the home test folder and the keys are deleted.
            _server.Dispose();
            TestFolder.Delete(Home);
            TestFolder.Delete(Keys);
        }
    }

    /// <summary>
    /// The SFTP device (SSH.NET) against a real SSH server, through the store-app stand-in.
    /// </summary>
    public class SftpTests : IClassFixture<SshServer>
    {
        /// <summary>
        /// SFTPServer is the drive type and SFTP is the device type written into tasks.
        /// </summary>
        private const int SFTPServer = 5, SFTP = 5;
        /// <summary>
        /// The first three are ConnectionState values in SFTPConnectResponse, and Success is a task
        /// status.
        /// </summary>
        private const int Connected = 1, DeviceNotAvailable = 2, UntrustedHostKey = 7, Success = 11;
        private readonly SshServer _server;

        public SftpTests(SshServer server) { _server = server; }

        private object Connect(string password, string keyFile = null, string passphrase = null)
        {
            return new { Request = "SFTPConnectReq", Host = "127.0.0.1", Port = _server.Port, UserName = SshServer.User, Password = password, PrivKeyFilePathName = keyFile, PrivKeyPassphrase = passphrase };
        }

        private static JObject[] Answers(HelperSession helper, string msgType) => helper.Messages().Where(m => (string)m["MsgType"] == msgType).ToArray();

        /// <summary>Trusts the server's host key the way the host does after asking the user.</summary>
        private void TrustHost(HelperSession helper, string hostKey)
        {
            // The entry is keyed by address:port and stores the HostKey string from the helper's
            // rejected response unchanged.
            var trusted = new[] { new { ServerAddressAndPort = "127.0.0.1:" + _server.Port, HostKey = hostKey } };
            File.WriteAllText(Path.Combine(helper.LocalFolder, "trusted_hosts.json"), JsonConvert.SerializeObject(trusted));
        }

        private HelperSession TrustingSession(string dataFolder = null)
        {
            var helper = new HelperSession(dataFolder: dataFolder);
            // This first connect, with any password, only serves to obtain HostKey. Its answer is
            // the first SFTPConnectResponse, which callers skip.
            helper.Send(Connect("any"));
            TrustHost(helper, (string)helper.WaitFor("SFTPConnectResponse")["HostKey"]);
            return helper;
        }

        [Fact]
        public void SFTPConnect_AsksToTrustTheHostKeyThenSignsIn()
        {
            using (var helper = new HelperSession())
            {
                helper.Send(Connect(SshServer.Password));
                var untrusted = helper.WaitFor("SFTPConnectResponse");
                Assert.False((bool)untrusted["Success"]);
                Assert.Equal(UntrustedHostKey, (int)untrusted["ConnectionState"]);
                // The algorithm text includes the key size, 256 for ed25519.
                Assert.Equal("ssh-ed25519 256", (string)untrusted["HostKeyAlgorithm"]);
                var publicKey = File.ReadAllText(Path.Combine(_server.Keys, "host_key.pub")).Split(' ')[1];
                // The expected fingerprint is the Base64 SHA-256 of the decoded key blob, which is
                // the second field of host_key.pub. The helper lists its fingerprints
                // comma-separated.
                var sha256 = Convert.ToBase64String(new System.Security.Cryptography.SHA256Managed().ComputeHash(Convert.FromBase64String(publicKey)));
                Assert.Contains("SHA-256: " + sha256, ((string)untrusted["HostFingerprints"]).Split(','));

                TrustHost(helper, (string)untrusted["HostKey"]);
                helper.Send(Connect(SshServer.Password));
                helper.Finish(new { Request = "Exit" });
                // Index 0 is the rejected answer and index 1 the answer after trusting the host.
                var answer = Answers(helper, "SFTPConnectResponse")[1];
                Assert.True((bool)answer["Success"]);
                Assert.Equal(Connected, (int)answer["ConnectionState"]);
                Assert.Equal("127.0.0.1", (string)answer["DeviceID"]);
                Assert.Equal($"/home/{SshServer.User}", (string)answer["RootDirectory"]);
            }
        }

        [Fact]
        public void SFTPConnect_WithKeysOrAWrongPassword()
        {
            using (var helper = TrustingSession())
            {
                // Key sign-ins send an empty password: first the ed25519 key without a passphrase,
                // then the RSA key with its passphrase, and then the wrong password.
                helper.Send(Connect("", Path.Combine(_server.Keys, "user_key")));
                helper.Send(Connect("", Path.Combine(_server.Keys, "user_rsa"), SshServer.Passphrase));
                helper.Send(Connect("wrong"));
                helper.Finish(new { Request = "Exit" });

                var answers = Answers(helper, "SFTPConnectResponse").Skip(1).ToArray();
                // Skip(1) drops the answer to TrustingSession's connect. The wrong password gives
                // DeviceNotAvailable along with the server's refusal text.
                Assert.Equal(new[] { Connected, Connected, DeviceNotAvailable }, answers.Select(a => (int)a["ConnectionState"]));
                Assert.False((bool)answers[2]["Success"]);
                Assert.Contains("Permission denied", (string)answers[2]["ErrorMessage"]);
            }
        }

        [Fact]
        public void SFTPFolders_ListsTheServersFoldersUntilDisconnected()
        {
            // The folders are created as root, so GiveToUser hands them to the user before
            // listing.
            Directory.CreateDirectory(Path.Combine(_server.Home, "listing", "one", "inner"));
            Directory.CreateDirectory(Path.Combine(_server.Home, "listing", "two"));
            _server.GiveToUser();
            using (var helper = TrustingSession())
            {
                helper.Send(Connect(SshServer.Password));
                // An empty FolderPath lists the root, which must contain the Home folder's name.
                // The listing folder is then asked for twice, with and without the subfolder
                // check, before disconnecting and listing once more.
                helper.Send(new { Request = "SFTPFoldersReq", DeviceID = "127.0.0.1", FolderPath = "", CheckFoldersHaveSubFolders = true });
                helper.Send(new { Request = "SFTPFoldersReq", DeviceID = "127.0.0.1", FolderPath = _server.Home + "/listing", CheckFoldersHaveSubFolders = true });
                helper.Send(new { Request = "SFTPFoldersReq", DeviceID = "127.0.0.1", FolderPath = _server.Home + "/listing", CheckFoldersHaveSubFolders = false });
                helper.Send(new { Request = "SFTPDisconnectReq", DeviceID = "127.0.0.1" });
                helper.Send(new { Request = "SFTPFoldersReq", DeviceID = "127.0.0.1", FolderPath = "", CheckFoldersHaveSubFolders = true });
                helper.Finish(new { Request = "Exit" });

                var answers = Answers(helper, "FoldersResponse");
                Assert.Contains(Path.GetFileName(_server.Home), JArray.Parse((string)answers[0]["Folders"]).Select(f => (string)f["Name"]));
                var listing = JArray.Parse((string)answers[1]["Folders"]);
                Assert.Equal(new[] { "one", "two" }, listing.Select(f => (string)f["Name"]).OrderBy(n => n));
                Assert.True((bool)listing.Single(f => (string)f["Name"] == "one")["HasFolders"]);
                // Without CheckFoldersHaveSubFolders, HasFolders is false for every entry, even
                // for "one", which holds "inner".
                Assert.All(JArray.Parse((string)answers[2]["Folders"]), f => Assert.False((bool)f["HasFolders"]));
                Assert.True((bool)helper.WaitFor("SFTPDisconnectResponse")["Success"]);
                // After the disconnect, the fourth listing fails with this message.
                Assert.Equal("Device has been closed", (string)answers[3]["ErrorMessage"]);
            }
        }

        private object SftpTask(string id, string localPath, string serverPath, bool toServer, object extra = null)
        {
            // Only a download names a private key; an upload signs in with the password set below.
            var device = new { DeviceType = SFTP, Name = "127.0.0.1", Port = _server.Port, PrivKeyFilePathName = toServer ? null : Path.Combine(_server.Keys, "user_rsa") };
            var task = JObject.FromObject(Task(id, toServer ? localPath : serverPath, toServer ? serverPath : localPath, extra: extra));
            var options = (JObject)task["Task"];
            options[toServer ? "DestinationDriveType" : "SourceDriveType"] = SFTPServer;
            options[toServer ? "DestinationDevice" : "SourceDevice"] = JObject.FromObject(device);
            // The account and the secrets sit at the top level of the request, next to Task. A
            // download's passphrase goes under PrivKeyPassphraseA.
            task[toServer ? "DestinationAccountName" : "SourceAccountName"] = SshServer.User;
            if (toServer)
                task["DestinationPassword"] = SshServer.Password;
            else
                task["PrivKeyPassphraseA"] = SshServer.Passphrase;
            return task;
        }

        [Fact]
        public void ExecJob_MirrorsToTheServerWithContentAndTimes()
        {
            using (var tree = new TestFolder())
            {
                var serverFolder = Directory.CreateDirectory(Path.Combine(_server.Home, "upload")).FullName;
                _server.GiveToUser();
                var src = tree.Sub("src");
                TestFolder.Write(src, 180, "old.txt=written three hours ago", "sub/new.txt=new");
                // The extra options are merged into the nested task: an excluded subfolder name
                // and AllwaysScanTarget.
                var task = SftpTask("sftpdst", src, serverFolder, toServer: true, new { ExcludedSubFolderNames = new[] { "Doc" }, AllwaysScanTarget = true });
                // This session trusts the host and leaves trusted_hosts.json in appdata. The
                // second run reuses that folder without connecting first.
                using (var helper = TrustingSession(tree.Sub("appdata")))
                {
                    helper.Finish(ExecJob(task));
                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    Assert.Equal(2, (int)finished["NrOfFilesCopied"]);
                }
                Assert.Equal(new[] { "old.txt=written three hours ago", "sub/new.txt=new" }, TestFolder.Read(serverFolder));
                var age = File.GetLastWriteTimeUtc(Path.Combine(src, "old.txt")) - File.GetLastWriteTimeUtc(Path.Combine(serverFolder, "old.txt"));
                // The modification time reaches the server within two seconds.
                Assert.True(Math.Abs(age.TotalSeconds) < 2);

                // A folder only at the server goes, but not while an excluded subfolder holds files.
                TestFolder.Write(serverFolder, 10, "extra/e.txt=e", "x/Doc/f.txt=kept");
                // These files were written as root, so they are handed to the user again before
                // the task deletes from the folder.
                _server.GiveToUser();
                using (var helper = new HelperSession(dataFolder: tree["appdata"]))
                {
                    helper.Finish(ExecJob(task));
                    Assert.Equal(Success, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                }
                Assert.Equal(new[] { "old.txt=written three hours ago", "sub/new.txt=new", "x/Doc/f.txt=kept" }, TestFolder.Read(serverFolder));
                Assert.False(Directory.Exists(Path.Combine(serverFolder, "extra")));
            }
        }

        [Fact]
        public void ExecJob_MirrorsFromTheServerSignedInWithAKey()
        {
            using (var tree = new TestFolder())
            {
                var serverFolder = Path.Combine(_server.Home, "docs");
                TestFolder.Write(serverFolder, 10, "d1.txt=first", "deep/d2.txt=second");
                _server.GiveToUser();
                var dst = tree.Sub("dst");
                // An older and longer copy at the destination is replaced as a whole.
                TestFolder.Write(dst, 60, "d1.txt=an older and longer text");
                // TrustingSession connects with the password only to learn the host key. The task
                // itself signs in with user_rsa and its passphrase.
                using (var helper = TrustingSession())
                {
                    helper.Finish(ExecJob(SftpTask("sftpsrc", dst, serverFolder, toServer: false)));
                    Assert.Equal(Success, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                }
                // d1.txt ends up with exactly the server's shorter text, with nothing left over
                // from the longer local one.
                Assert.Equal(new[] { "d1.txt=first", "deep/d2.txt=second" }, TestFolder.Read(dst));
            }
        }

        [Fact]
        public void ExecJob_ToAnUntrustedHostEndsWithItsStatus()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                var src = tree.Sub("src");
                TestFolder.Write(src, 10, "a.txt=a");
                // This session has no trusted_hosts.json, so the upload meets an untrusted host
                // key. The test expects status 34 and no folder created on the server.
                helper.Finish(ExecJob(SftpTask("untrusted", src, _server.Home + "/never", toServer: true)));
                Assert.Equal(34, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                Assert.False(Directory.Exists(_server.Home + "/never"));
            }
        }
    }
}
