using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>
    /// A two-way sync that meets a file changed at both locations, then the conflict requests.
    /// </summary>
    public class ConflictTests
    {
        private const int CopyNewerWithRenameOlder = 1, CopyToB = 0, ModifiedInBothLocations = 0;

        /// <summary>Runs a two-way sync of a and b in which "both.txt" was changed at both, B's newer.</summary>
        private static object SyncWithConflict(TestFolder tree, string dataFolder)
        {
            TestFolder.Write(tree.Sub("a"), 60, "both.txt=A's version");
            TestFolder.Write(tree.Sub("b"), 1, "both.txt=B's longer version");
            var task = Task("cf", tree["a"], tree["b"], MirrorBiDirectional, extra: new { FilesModified2WaySyncAction = CopyNewerWithRenameOlder });
            using (var helper = new HelperSession(dataFolder: dataFolder))
                helper.Finish(ExecJob(task));
            return ((JObject)JObject.FromObject(task))["Task"];
        }

        [Fact]
        public void TwoWaySync_CopiesTheNewerVersionAndKeepsTheOlderUnderANewName()
        {
            using (var tree = new TestFolder())
            {
                SyncWithConflict(tree, tree.Sub("appdata"));
                var a = TestFolder.Read(tree["a"]);
                Assert.Equal("both.txt=B's longer version", a[0]);
                Assert.Matches(@"^both\.txt - SFConflict - \d{8}-\d{6}\.txt=A's version$", a[1]);
                Assert.Equal("both.txt=B's longer version", TestFolder.Read(tree["b"])[0]);
            }
        }

        [Fact]
        public void GetConflictFiles_NamesTheFileChangedAtBothLocations()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                var task = SyncWithConflict(tree, dataFolder);
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    var request = new { Task = task, DriveLetterA = "?:", DriveTypeA = LocalOrNetwork, DriveLetterB = "?:", DriveTypeB = LocalOrNetwork };
                    helper.Send(new { Request = "GetConflictFiles", ConflictFilesRequest = JsonConvert.SerializeObject(request) });
                    var answer = helper.WaitFor("GetConflictFilesResponse");
                    helper.Finish(new { Request = "Exit" });

                    Assert.True((bool)answer["Success"]);
                    var item = JObject.Parse((string)answer["ConflictInfo"])["Items"].Single();
                    Assert.Equal("both.txt", (string)item["RelativePathName"]);
                    Assert.Equal(ModifiedInBothLocations, (int)item["Status"]);
                    Assert.Equal("B's longer version".Length, (int)item["LengthB"]);
                }
            }
        }

        [Fact]
        public void GetConflictFiles_WithoutAnyConflictFails()
        {
            using (var helper = new HelperSession())
            {
                var request = new { Task = JObject.FromObject(new { ID = "never-run" }), DriveLetterA = "?:", DriveTypeA = LocalOrNetwork, DriveLetterB = "?:", DriveTypeB = LocalOrNetwork };
                helper.Send(new { Request = "GetConflictFiles", ConflictFilesRequest = JsonConvert.SerializeObject(request) });
                var answer = helper.WaitFor("GetConflictFilesResponse");
                helper.Finish(new { Request = "Exit" });
                Assert.False((bool)answer["Success"]);
                Assert.Null(answer["ConflictInfo"]);
            }
        }

        [Fact]
        public void SyncConflictFiles_CopiesTheChosenVersion()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                SyncWithConflict(tree, dataFolder);
                TestFolder.Write(tree["a"], 0, "both.txt=the user's choice");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    var request = new
                    {
                        TaskId = "cf", DriveLetterA = "?:", PathA = tree["a"], DriveLetterB = "?:", PathB = tree["b"],
                        Items = new[] { new { IsFolder = false, RelativePathName = "both.txt", Direction = CopyToB, Status = ModifiedInBothLocations } }
                    };
                    helper.Finish(new { Request = "SyncConflictFiles", SyncConflictsRequest = JsonConvert.SerializeObject(request) });

                    Assert.Equal(100, (int)helper.WaitFor("SyncConflictFilesCopyProgressIndication")["Progress"]);
                    Assert.Equal(0, (int)helper.WaitFor("SyncConflictFilesJobFinished")["Result"]);
                    Assert.Equal("both.txt=the user's choice", TestFolder.Read(tree["b"])[0]);
                    Assert.Empty(JObject.Parse(File.ReadAllText(Path.Combine(helper.LocalFolder, "cf-conflicts.json")))["ConflictFiles"]);
                }
            }
        }
    }
}
