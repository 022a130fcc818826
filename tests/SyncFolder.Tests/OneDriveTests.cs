/*
 * Runs OneDrive sign-in, account removal and mirror tasks in the helper against a local Graph
 * server process that serves a temp folder as the drive. GraphDrive is a class fixture shared by
 * the tests here. It starts the server once and builds the environment that points the helper at
 * the server and sets the account the sign-in reports. Tests that need an account signed in first
 * call SignIn in a separate session on a data folder. The token cache left in that folder carries
 * the sign-in into the next session. The task helper turns a local task from Requests into one
 * with OneDrive on one side.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>The Graph replacement server (stubs/GraphServer) serving a temp folder, slow on upload slices.</summary>
    public sealed class GraphDrive : IDisposable
    {
        /// <summary>
        /// The same key reaches the server process through this process's environment and reaches
        /// the helper through Environment(), so the helper's tokens pass the server's check.
        /// </summary>
        private const string TokenKey = "test-token-key";
        private readonly LoopbackServer _server;

        public GraphDrive()
        {
            // Each fixture gets a fresh temp folder named by a GUID as the drive's contents.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syncfolder-onedrive-" + Guid.NewGuid().ToString("N"))).FullName;
            // The server takes the key that checks the sign-in stand-in's tokens from the environment.
            System.Environment.SetEnvironmentVariable("SYNCFOLDER_MSAL_TOKEN_KEY", TokenKey);
            // The server runs under mono and gets the port, the served folder and 600. The upload
            // test's six slices at 600 ms each match that value.
            _server = new LoopbackServer("mono", port => $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GraphServer.exe")}\" {port} \"{Folder}\" 600");
        }

        public string Folder { get; }

        /// <summary>
        /// A null account is passed as an empty string; the cancel test passes null.
        /// </summary>
        public Dictionary<string, string> Environment(string account = "alice@example.com") => new Dictionary<string, string>
        {
            ["SYNCFOLDER_MSGRAPH_URL"] = $"http://127.0.0.1:{_server.Port}/v1.0",
            ["SYNCFOLDER_MSAL_TOKEN_KEY"] = TokenKey,
            ["SYNCFOLDER_MSAL_ACCOUNT"] = account ?? ""
        };

        public void Dispose()
        {
            // The server is stopped before the folder it serves is deleted.
            _server.Dispose();
            TestFolder.Delete(Folder);
        }
    }

    /// <summary>
    /// OneDrive sign-in through MSAL's stand-in and the OneDrive device with the real Graph client
    /// against the replacement server.
    /// </summary>
    public class OneDriveTests : IClassFixture<GraphDrive>
    {
        /// <summary>
        /// Drive type, task statuses and AuthState values, as the numbers the helper sends.
        /// </summary>
        private const int OneDrive = 3, Success = 11, SourceFolderDoesNotExist = 21, DestinationDriveNotAvailable = 23;
        private const int SignedIn = 0, Canceled = 1, AccountNotRegistered = 2, AuthenticationRequired = 3, AuthenticationOngoing = 4, Error = 10;
        private readonly GraphDrive _drive;

        public OneDriveTests(GraphDrive drive) { _drive = drive; }

        /// <summary>
        /// Each session gets the drive's environment. When two sessions share a dataFolder, the
        /// second finds the first's token cache.
        /// </summary>
        private HelperSession Session(string dataFolder = null, string account = "alice@example.com") => new HelperSession(environment: _drive.Environment(account), dataFolder: dataFolder);

        private static object Authenticate(string account, bool silent, bool interactive) => new { Request = "OneDriveAuthenticateReq", AccountName = account, AllowSilent = silent, AllowInteractive = interactive };

        private static JObject[] Answers(HelperSession helper, string msgType) => helper.Messages().Where(m => (string)m["MsgType"] == msgType).ToArray();

        /// <summary>Asks for an interactive sign-in and ends the session once its final answer came; gives both answers.</summary>
        private static JObject[] SignInInteractively(HelperSession helper)
        {
            // This asks for an interactive sign-in with no account name. The helper first answers
            // AuthenticationOngoing and later sends the final state, so the loop polls for up to
            // 30 seconds until two responses have arrived, and only then sends Exit.
            helper.Send(Authenticate("", false, true));
            var deadline = DateTime.Now.AddSeconds(30);
            while (Answers(helper, "OneDriveAuthenticateResp").Length < 2 && DateTime.Now < deadline)
                System.Threading.Thread.Sleep(50);
            helper.Finish(new { Request = "Exit" });
            return Answers(helper, "OneDriveAuthenticateResp");
        }

        /// <summary>Signs alice in in a session of its own, leaving her in the data folder's token cache.</summary>
        private void SignIn(string dataFolder)
        {
            using (var helper = Session(dataFolder))
                Assert.Equal(SignedIn, (int)SignInInteractively(helper)[1]["AuthState"]);
        }

        private static object OneDriveTask(string id, string localPath, string drivePath, bool toDrive)
        {
            // Task takes the source first, so the local and drive paths swap with direction. For
            // an upload, localPath is the source and a drive path such as "Backup" is the
            // destination. The drive type goes into the nested task options, while the account
            // name sits at the top level of the request.
            var task = JObject.FromObject(Task(id, toDrive ? localPath : drivePath, toDrive ? drivePath : localPath));
            ((JObject)task["Task"])[toDrive ? "DestinationDriveType" : "SourceDriveType"] = OneDrive;
            task[toDrive ? "DestinationAccountName" : "SourceAccountName"] = "alice@example.com";
            return task;
        }

        [Fact]
        public void OneDriveAuthenticate_InteractiveSignInIsFoundSilentlyAfterARestart()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                using (var helper = Session(dataFolder))
                {
                    var answers = SignInInteractively(helper);
                    Assert.Equal(AuthenticationOngoing, (int)answers[0]["AuthState"]);
                    var final = answers[1];
                    Assert.Equal(SignedIn, (int)final["AuthState"]);
                    Assert.Equal("alice@example.com", (string)final["AccountName"]);
                    Assert.NotEmpty((string)final["AccessToken"]);
                }
                // The sign-in is stored in LocalState/msalcache.bin3 under the data folder, and
                // the second session depends on that file.
                Assert.True(File.Exists(Path.Combine(dataFolder, "LocalState", "msalcache.bin3")));

                using (var helper = Session(dataFolder))
                {
                    // Four requests follow: a silent sign-in for the cached account, one for an
                    // unknown account, one with no account name, and one allowing neither silent
                    // nor interactive, which is answered with Error.
                    helper.Send(Authenticate("alice@example.com", true, false));
                    helper.Send(Authenticate("bob@example.com", true, false));
                    helper.Send(Authenticate("", true, false));
                    helper.Send(Authenticate("alice@example.com", false, false));
                    helper.Finish(new { Request = "Exit" });

                    var answers = Answers(helper, "OneDriveAuthenticateResp");
                    Assert.Equal(new[] { SignedIn, AccountNotRegistered, AuthenticationRequired, Error }, answers.Select(a => (int)a["AuthState"]));
                    Assert.Equal("alice@example.com", (string)answers[0]["AccountName"]);
                    Assert.Equal("Request not correctly formatted", (string)answers[3]["ErrorMessage"]);
                }
            }
        }

        [Fact]
        public void OneDriveAuthenticate_InteractiveSignInThatNobodyCompletesIsCanceled()
        {
            // No account is configured for the sign-in to report, so the interactive attempt ends
            // Canceled.
            using (var helper = Session(account: null))
                Assert.Equal(Canceled, (int)SignInInteractively(helper)[1]["AuthState"]);
        }

        [Fact]
        public void OneDriveRemoveAccount_ForgetsOnlyASignedInAccount()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                SignIn(dataFolder);
                using (var helper = Session(dataFolder))
                {
                    // Removing an account that never signed in answers false and removing the
                    // cached one answers true. After that, a silent sign-in no longer finds the
                    // removed account.
                    helper.Send(new { Request = "OneDriveRemoveAccountReq", AccountName = "bob@example.com" });
                    helper.Send(new { Request = "OneDriveRemoveAccountReq", AccountName = "alice@example.com" });
                    helper.Send(Authenticate("alice@example.com", true, false));
                    helper.Finish(new { Request = "Exit" });

                    Assert.Equal(new[] { false, true }, Answers(helper, "OneDriveRemoveAccountResp").Select(a => (bool)a["Success"]));
                    Assert.Equal(AccountNotRegistered, (int)helper.WaitFor("OneDriveAuthenticateResp")["AuthState"]);
                }
            }
        }

        [Fact]
        public void ExecJob_MirrorsToOneDriveWithAnUploadSessionForABigFile()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                SignIn(dataFolder);
                var src = tree.Sub("src");
                TestFolder.Write(src, 60, "a.txt=alpha", "sub/b.txt=beta");
                // Above 30 units of 320 KiB, so uploaded in six slices that the server takes 600 ms each.
                var big = new byte[10 * 1000 * 1000];
                // The fixed seed gives the same 10,000,000 bytes on every run. That exceeds 30 ×
                // 327,680 = 9,830,400, the threshold the comment above gives.
                new Random(7).NextBytes(big);
                File.WriteAllBytes(Path.Combine(src, "big.bin"), big);
                // The destination folder is created under the served folder beforehand, and the
                // task names it by the relative path "Backup".
                var driveFolder = Directory.CreateDirectory(Path.Combine(_drive.Folder, "Backup")).FullName;
                using (var helper = Session(dataFolder))
                {
                    helper.Finish(ExecJob(OneDriveTask("od", src, "Backup", toDrive: true)));

                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    // All three files are copied, but progress indications come only for big.bin.
                    Assert.Equal(3, (int)finished["NrOfFilesCopied"]);
                    var progress = Answers(helper, "TaskFileCopyProgressIndication");
                    Assert.NotEmpty(progress);
                    Assert.All(progress, p => Assert.Equal(Path.Combine(src, "big.bin"), (string)p["FilePathName"]));
                }
                // The upload is compared byte for byte and then removed, so that TestFolder.Read
                // compares only the text files.
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(driveFolder, "big.bin")));
                File.Delete(Path.Combine(driveFolder, "big.bin"));
                Assert.Equal(new[] { "a.txt=alpha", "sub/b.txt=beta" }, TestFolder.Read(driveFolder));
                // The modification time reaches the drive within two seconds.
                Assert.True(Math.Abs((File.GetLastWriteTimeUtc(Path.Combine(src, "a.txt")) - File.GetLastWriteTimeUtc(Path.Combine(driveFolder, "a.txt"))).TotalSeconds) < 2);
            }
        }

        [Fact]
        public void ExecJob_MirrorsFromOneDrive()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                SignIn(dataFolder);
                // Writing into the served folder is enough to put files on the drive.
                TestFolder.Write(Path.Combine(_drive.Folder, "Documents"), 30, "d1.txt=one", "2024/d2.txt=two");
                var dst = tree.Sub("dst");
                using (var helper = Session(dataFolder))
                {
                    helper.Finish(ExecJob(OneDriveTask("ods", dst, "Documents", toDrive: false)));
                    Assert.Equal(Success, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                }
                Assert.Equal(new[] { "2024/d2.txt=two", "d1.txt=one" }, TestFolder.Read(dst));
            }
        }

        [Fact]
        public void ExecJob_EndsEarlyWithoutASignInOrWithoutTheFolderOnOneDrive()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                var local = tree.Sub("local");
                using (var helper = Session(dataFolder))
                {
                    // Without a sign-in in this data folder, the upload ends with
                    // DestinationDriveNotAvailable.
                    helper.Finish(ExecJob(OneDriveTask("nosignin", local, "Backup", toDrive: true)));
                    Assert.Equal(DestinationDriveNotAvailable, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                }
                SignIn(dataFolder);
                using (var helper = Session(dataFolder))
                {
                    // After signing in, a download from a drive folder that doesn't exist ends
                    // with SourceFolderDoesNotExist.
                    helper.Finish(ExecJob(OneDriveTask("nofolder", local, "Nowhere", toDrive: false)));
                    Assert.Equal(SourceFolderDoesNotExist, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                }
            }
        }
    }
}
