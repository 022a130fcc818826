/*
 * Runs the helper's Google Drive device against a local Drive v3 server process that serves a
 * temporary folder, so a test can create files in that folder and see them through the helper, and
 * the other way round. DriveServer is an xUnit class fixture, so one server and one folder are
 * shared by all tests in GoogleDriveTests, and folders one test creates stay there for the tests
 * that follow. Each test starts a HelperSession with the fixture's Environment, writes a user's
 * token with SignIn into that session's LocalState before the helper needs it, sends JSON
 * requests, and then asserts on the collected answers and on the served folder's contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>The Drive v3 replacement server (stubs/GoogleDriveServer) serving a temp folder.</summary>
    public sealed class DriveServer : IDisposable
    {
        /// <summary>
        /// The server child process. LoopbackServer gets a function from port to command line, so
        /// the port is known before the command is built, and Port is then read for every URL made
        /// here.
        /// </summary>
        private readonly LoopbackServer _server;

        public DriveServer()
        {
            // A GUID in "N" form (32 hex digits, no dashes) gives each fixture its own folder
            // under the temp path.
            Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "syncfolder-drive-" + Guid.NewGuid().ToString("N"))).FullName;
            // The exe path and the folder are quoted so spaces in either survive; the server takes
            // the port first and the served folder second.
            _server = new LoopbackServer("mono", port => $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GoogleDriveServer.exe")}\" {port} \"{Folder}\"");
        }

        public string Folder { get; }

        /// <summary>
        /// A new dictionary is built on each read, and HelperSession copies its pairs into the
        /// helper's environment after its own variables, so this URI wins over any earlier value.
        /// </summary>
        public Dictionary<string, string> Environment => new Dictionary<string, string> { ["SYNCFOLDER_GOOGLEDRIVE_URI"] = $"http://127.0.0.1:{_server.Port}/drive/v3/" };

        /// <summary>Leaves in the helper's token store what a finished Google sign-in of user leaves there.</summary>
        public void SignIn(string localFolder, string user, string token = null)
        {
            using (var client = new HttpClient())
            {
                token = token ?? client.PostAsync($"http://127.0.0.1:{_server.Port}/token?user={user}&email={user}@example.com", new StringContent("")).Result.Content.ReadAsStringAsync().Result;
            }
            // googledrivetoken.json is created as a directory, not a file, because the store
            // inside it keeps one file per user.
            var store = Directory.CreateDirectory(Path.Combine(localFolder, "googledrivetoken.json")).FullName;
            // Google's file data store names each entry after the stored type's full name, a dash
            // and the key, here the user. Writing again for the same user overwrites that user's
            // earlier token.
            File.WriteAllText(Path.Combine(store, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-" + user), token);
        }

        public void Dispose()
        {
            // The server is stopped before its folder is deleted, so it is no longer serving or
            // writing there during the delete.
            _server.Dispose();
            TestFolder.Delete(Folder);
        }
    }

    /// <summary>
    /// The Google Drive device with the real Drive v3 client against the replacement server.
    /// </summary>
    public class GoogleDriveTests : IClassFixture<DriveServer>
    {
        /// <summary>
        /// Numeric values as they appear in the helper's JSON. GoogleDrive is the drive and device
        /// type, Connected and AuthenticationError are ConnectionState values, and Success is a
        /// task Status.
        /// </summary>
        private const int GoogleDrive = 6, Connected = 1, AuthenticationError = 3, Success = 11;
        private readonly DriveServer _drive;

        public GoogleDriveTests(DriveServer drive) { _drive = drive; }

        /// <summary>
        /// Passing an earlier session's dataFolder makes the new helper continue from that run's
        /// saved state and token store.
        /// </summary>
        private HelperSession Session(string dataFolder = null) => new HelperSession(environment: _drive.Environment, dataFolder: dataFolder);

        private static object Folders(string path, bool checkSubFolders, string deviceId = "Google Drive")
        {
            // An empty path asks for the drive's root. With CheckFoldersHaveSubFolders false,
            // every returned entry reports HasFolders false.
            return new { Request = "GoogleDriveFoldersReq", DeviceID = deviceId, FolderPath = path, CheckFoldersHaveSubFolders = checkSubFolders };
        }

        /// <summary>
        /// Keeps the order in which the helper sent the messages, so answers[i] belongs to the i-th
        /// request of that kind.
        /// </summary>
        private static JObject[] Answers(HelperSession helper, string msgType) => helper.Messages().Where(m => (string)m["MsgType"] == msgType).ToArray();

        [Fact]
        public void GoogleDriveConnect_WithTheSignedInUsersTokenOnly()
        {
            using (var helper = Session())
            {
                _drive.SignIn(helper.LocalFolder, "alice");
                // "eve" gets a hand-written token that the server never issued. Its Issued times
                // are now, so it is still within its 3600-second lifetime and the refusal has to
                // come from the server. "bob" gets no token at all.
                _drive.SignIn(helper.LocalFolder, "eve", "{\"access_token\":\"not-issued-by-google\",\"token_type\":\"Bearer\",\"expires_in\":3600,\"Issued\":\"" + DateTime.Now.ToString("o") + "\",\"IssuedUtc\":\"" + DateTime.UtcNow.ToString("o") + "\"}");
                foreach (var user in new[] { "alice", "bob", "eve" })
                    helper.Send(new { Request = "GoogleDriveConnectReq", AuthenticatedUser = user });
                helper.Finish(new { Request = "Exit" });

                var answers = Answers(helper, "GoogleDriveConnectResponse");
                Assert.True((bool)answers[0]["Success"]);
                Assert.Equal("alice@example.com", (string)answers[0]["AccountEmailAddress"]);
                // The drive root is reported as a single backslash.
                Assert.Equal(@"\", (string)answers[0]["RootDirectory"]);
                Assert.Equal(Connected, (int)answers[0]["ConnectionState"]);
                // The answers after the first are for "bob" (no token) and "eve" (foreign token),
                // in the order the requests were sent.
                foreach (var refused in answers.Skip(1))
                {
                    Assert.False((bool)refused["Success"]);
                    Assert.Equal(AuthenticationError, (int)refused["ConnectionState"]);
                    Assert.NotEmpty((string)refused["ErrorMessage"]);
                }
            }
        }

        [Fact]
        public void GoogleDriveFolders_ListsTheDrivesFoldersUntilDisconnected()
        {
            // Photos/2024 has a subfolder and Photos/2025 has none, which gives one HasFolders
            // true and one false.
            Directory.CreateDirectory(Path.Combine(_drive.Folder, "Photos", "2024", "Summer"));
            Directory.CreateDirectory(Path.Combine(_drive.Folder, "Photos", "2025"));
            using (var helper = Session())
            {
                _drive.SignIn(helper.LocalFolder, "alice");
                helper.Send(new { Request = "GoogleDriveConnectReq", AuthenticatedUser = "alice" });
                helper.Send(Folders("", true));
                helper.Send(Folders("Photos", true));
                helper.Send(Folders("Photos", false));
                // A path that does not exist on the drive; its answer, answers[3], must report
                // failure.
                helper.Send(Folders("Nothing/Here", true));
                helper.Send(new { Request = "GoogleDriveDisconnectReq" });
                // Sent after the disconnect, so answers[4] must say that the device is closed.
                helper.Send(Folders("Photos", true));
                helper.Finish(new { Request = "Exit" });

                var answers = Answers(helper, "FoldersResponse");
                // Folders arrives as a JSON string inside the message, so it is parsed a second
                // time.
                Assert.Contains("Photos", JArray.Parse((string)answers[0]["Folders"]).Select(f => (string)f["Name"]));
                var photos = JArray.Parse((string)answers[1]["Folders"]);
                Assert.Equal(new[] { "2024", "2025" }, photos.Select(f => (string)f["Name"]).OrderBy(n => n));
                Assert.True((bool)photos.Single(f => (string)f["Name"] == "2024")["HasFolders"]);
                Assert.False((bool)photos.Single(f => (string)f["Name"] == "2025")["HasFolders"]);
                // With the check off, even 2024 reports HasFolders false.
                Assert.All(JArray.Parse((string)answers[2]["Folders"]), f => Assert.False((bool)f["HasFolders"]));
                Assert.False((bool)answers[3]["Success"]);
                Assert.True((bool)helper.WaitFor("GoogleDriveDisconnectResponse")["Success"]);
                Assert.Equal("Device has been closed", (string)answers[4]["ErrorMessage"]);
            }
        }

        /// <summary>
        /// Builds a local task with Task, then moves the Google Drive side onto one end. With
        /// toDrive the local path is the source and the drive path the destination; otherwise the
        /// two are swapped. The drive end gets drive type 6 and a device record whose
        /// AuthorizedUser is "alice", so the run needs that user's token in the store.
        /// </summary>
        private static object DriveTask(string id, string localPath, string drivePath, bool toDrive)
        {
            // Task's result becomes a JObject so that its nested Task options can be edited in
            // place.
            var task = JObject.FromObject(Task(id, toDrive ? localPath : drivePath, toDrive ? drivePath : localPath));
            var options = (JObject)task["Task"];
            options[toDrive ? "DestinationDriveType" : "SourceDriveType"] = GoogleDrive;
            options[toDrive ? "DestinationDevice" : "SourceDevice"] = JObject.FromObject(new { DeviceType = GoogleDrive, Name = "Google Drive", AuthorizedUser = "alice" });
            return task;
        }

        [Fact]
        public void ExecJob_MirrorsToTheDriveAndKeepsItInStep()
        {
            using (var tree = new TestFolder())
            {
                var driveFolder = Directory.CreateDirectory(Path.Combine(_drive.Folder, "Backup")).FullName;
                var src = tree.Sub("src");
                TestFolder.Write(src, 120, "a.txt=alpha", "sub/b.txt=beta", "c.txt=gamma");
                // This data folder outlives both sessions, so the second run sees what the first
                // run recorded.
                var dataFolder = tree.Sub("appdata");
                var task = DriveTask("gd", src, "Backup", toDrive: true);
                using (var helper = Session(dataFolder))
                {
                    _drive.SignIn(helper.LocalFolder, "alice");
                    helper.Finish(ExecJob(task));
                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    Assert.Equal(3, (int)finished["NrOfFilesCopied"]);
                }
                // The expected order puts "C.txt" before "a.txt" because uppercase letters sort
                // before lowercase letters in ordinal order.
                Assert.Equal(new[] { "a.txt=alpha", "c.txt=gamma", "sub/b.txt=beta" }, TestFolder.Read(driveFolder));
                // The drive copy must carry the source's modification time to within two seconds,
                // not the time of the upload.
                Assert.True(Math.Abs((File.GetLastWriteTimeUtc(Path.Combine(src, "a.txt")) - File.GetLastWriteTimeUtc(Path.Combine(driveFolder, "a.txt"))).TotalSeconds) < 2);

                // A changed file is updated, a deleted folder removed, a renamed file renamed.
                TestFolder.Write(src, 0, "a.txt=alpha changed");
                Directory.Delete(Path.Combine(src, "sub"), true);
                // A rename that changes only case: c.txt becomes C.txt, and the drive must show
                // the new name with the same content.
                File.Move(Path.Combine(src, "c.txt"), Path.Combine(src, "C.txt"));
                // There is no SignIn here. This session uses the same dataFolder, so its
                // LocalState still holds the token for "alice" from the first run.
                using (var helper = Session(dataFolder))
                {
                    helper.Finish(ExecJob(task));
                    Assert.Equal(Success, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                }
                Assert.Equal(new[] { "C.txt=gamma", "a.txt=alpha changed" }, TestFolder.Read(driveFolder));
                Assert.False(Directory.Exists(Path.Combine(driveFolder, "sub")));
            }
        }

        [Fact]
        public void ExecJob_MirrorsFromTheDrive()
        {
            using (var tree = new TestFolder())
            using (var helper = Session())
            {
                // Files written straight into the served folder are what the helper sees on the
                // drive.
                TestFolder.Write(Path.Combine(_drive.Folder, "Pictures"), 30, "p1.jpg=one", "2024/p2.jpg=two");
                _drive.SignIn(helper.LocalFolder, "alice");
                var dst = tree.Sub("dst");
                helper.Finish(ExecJob(DriveTask("gs", dst, "Pictures", toDrive: false)));

                Assert.Equal(Success, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
                Assert.Equal(new[] { "2024/p2.jpg=two", "p1.jpg=one" }, TestFolder.Read(dst));
            }
        }

        [Fact]
        public void ExecJob_WithoutASignInEndsWithCouldNotAuthenticate()
        {
            using (var tree = new TestFolder())
            using (var helper = Session())
            {
                var src = tree.Sub("src");
                TestFolder.Write(src, 10, "a.txt=a");
                helper.Finish(ExecJob(DriveTask("nosignin", src, "Backup", toDrive: true)));
                // With no SignIn the token store is empty, and the task must end with status 36
                // instead of Success.
                Assert.Equal(36, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
            }
        }
    }
}
