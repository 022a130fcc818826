/*
 * Drives two-way sync runs of a helper process over folders a and b. Each run gets its own
 * HelperSession, and all sessions share one data folder, so what one run leaves there reaches the
 * next. SyncWithConflict and SyncAfterChangesAtBothSides set up changes at both locations and
 * return the task's inner options object, which GetConflictFiles and ConflictItems send back in a
 * GetConflictFiles request. CopyToBRequest builds the SyncConflictFiles request that resolves one
 * item by copying it from A to B. The tests check files on disk, counters in
 * TaskFinishedIndication and the conflict items the helper reports.
 */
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
        /// <summary>
        /// Numeric values the helper's requests and answers use, grouped by the field they go in:
        /// the two-way sync actions, Direction, an item's Status, a task's Status and ErrorCode.
        /// Equal numbers in different groups (DontCopyAndReport, CopyToB and
        /// ModifiedInBothLocations are all 0) don't clash, since each is only compared within its
        /// own field.
        /// </summary>
        private const int DontCopyAndReport = 0, CopyNewerWithRenameOlder = 1, CopyToB = 0, ModifiedInBothLocations = 0, SingleInA = 1, SingleInB = 2;
        /// <summary>
        /// KeepWhenModifiedAnd* go in FilesFoldersDeleted2WaySyncAction, Success in a
        /// TaskFinishedIndication's Status, and DriveNotAvailable in a failed answer's ErrorCode.
        /// </summary>
        private const int KeepWhenModifiedAndReport = 0, KeepWhenModifiedAndRestore = 1, Success = 11, DriveNotAvailable = 2;

        /// <summary>Runs a two-way sync of a and b in which "both.txt" was changed at both, B's newer.</summary>
        private static object SyncWithConflict(TestFolder tree, string dataFolder)
        {
            // B's copy, written with 1 against A's 60, is the newer one the summary speaks of. The
            // texts differ in length so that LengthB can be checked later.
            TestFolder.Write(tree.Sub("a"), 60, "both.txt=A's version");
            TestFolder.Write(tree.Sub("b"), 1, "both.txt=B's longer version");
            // CopyNewerWithRenameOlder makes the run settle the conflict itself: B's version is
            // copied to A and A's version is kept under a new name, as the first test checks.
            var task = Task("cf", tree["a"], tree["b"], MirrorBiDirectional, extra: new { FilesModified2WaySyncAction = CopyNewerWithRenameOlder });
            using (var helper = new HelperSession(dataFolder: dataFolder))
                helper.Finish(ExecJob(task));
            // Serializing the task and taking its Task property gives the options object that
            // GetConflictFiles puts into its request; callers treat this object as the task.
            return ((JObject)JObject.FromObject(task))["Task"];
        }

        /// <summary>
        /// Syncs a and b both ways, then changes "both.txt" at both (B's newer), changes "delB.txt"
        /// at A and deletes it at B and the other way round for "delA.txt", and syncs again.
        /// </summary>
        private static object SyncAfterChangesAtBothSides(TestFolder tree, string dataFolder, int filesModifiedAction, int filesDeletedAction)
        {
            string a = tree.Sub("a"), b = tree.Sub("b");
            // The first run syncs three unchanged files so both locations share a known state;
            // without it, the second run could not tell a change or a deletion from a new file.
            TestFolder.Write(a, 30, "both.txt=original", "delA.txt=original", "delB.txt=original");
            var task = Task("tw", a, b, MirrorBiDirectional, extra: new { FilesModified2WaySyncAction = filesModifiedAction, FilesFoldersDeleted2WaySyncAction = filesDeletedAction });
            using (var helper = new HelperSession(dataFolder: dataFolder))
                helper.Finish(ExecJob(task));
            // After that run, both.txt changes at both sides with B's change the newer (5 against
            // 10). delB.txt changes at A and is deleted at B, and delA.txt the other way round.
            TestFolder.Write(a, 10, "both.txt=A's change", "delB.txt=changed at A");
            TestFolder.Write(b, 5, "both.txt=B's newer change", "delA.txt=changed at B");
            File.Delete(Path.Combine(b, "delB.txt"));
            File.Delete(Path.Combine(a, "delA.txt"));
            using (var helper = new HelperSession(dataFolder: dataFolder))
            {
                helper.Finish(ExecJob(task));
                // Callers rely on the second run ending with Success even when it leaves conflicts
                // for the user to settle.
                Assert.Equal(Success, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
            }
            return ((JObject)JObject.FromObject(task))["Task"];
        }

        /// <summary>Asks a new helper on dataFolder for the task's conflict files and ends it; gives the answer.</summary>
        private static JObject GetConflictFiles(string dataFolder, object task, string driveLetterA = "?:")
        {
            using (var helper = new HelperSession(dataFolder: dataFolder))
            {
                // Drive letter "?:" with the task's own paths is the normal case; one test passes
                // "" for A to make A's drive unavailable.
                var request = new { Task = task, DriveLetterA = driveLetterA, DriveTypeA = LocalOrNetwork, DriveLetterB = "?:", DriveTypeB = LocalOrNetwork };
                // The request is itself JSON text inside the message's ConflictFilesRequest field,
                // so it is serialized here and again with the message.
                helper.Send(new { Request = "GetConflictFiles", ConflictFilesRequest = JsonConvert.SerializeObject(request) });
                var answer = helper.WaitFor("GetConflictFilesResponse");
                // Exit goes out after the answer is in, so the helper ends before the session is
                // disposed.
                helper.Finish(new { Request = "Exit" });
                return answer;
            }
        }

        private static string[] ConflictItems(string dataFolder, object task)
        {
            var answer = GetConflictFiles(dataFolder, task);
            // ConflictInfo is JSON text. Each item becomes "path=status" and the list is sorted,
            // so a conflict on both.txt with ModifiedInBothLocations gives "both.txt=0", and tests
            // can compare whole arrays whatever order the helper used.
            return JObject.Parse((string)answer["ConflictInfo"])["Items"].Select(i => (string)i["RelativePathName"] + "=" + (int)i["Status"]).OrderBy(i => i).ToArray();
        }

        /// <summary>The SyncConflictFiles request that copies A's file (by default "both.txt") to B.</summary>
        private static object CopyToBRequest(TestFolder tree, string taskId, string relativePathName = "both.txt", int status = ModifiedInBothLocations)
        {
            // One file item going from A to B with the given Status; the paths are the tree's
            // folders and the drive letters the same "?:" that GetConflictFiles uses.
            var request = new
            {
                TaskId = taskId, DriveLetterA = "?:", PathA = tree["a"], DriveLetterB = "?:", PathB = tree["b"],
                Items = new[] { new { IsFolder = false, RelativePathName = relativePathName, Direction = CopyToB, Status = status } }
            };
            return new { Request = "SyncConflictFiles", SyncConflictsRequest = JsonConvert.SerializeObject(request) };
        }

        [Fact]
        public void TwoWaySync_CopiesTheNewerVersionAndKeepsTheOlderUnderANewName()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                SyncWithConflict(tree, dataFolder);
                var a = TestFolder.Read(tree["a"]);
                // The older version from A stays beside the copy as "both - SFConflict - " plus an
                // eight-digit and a six-digit stamp; a[0] is this file and a[1] the new both.txt.
                Assert.Matches(@"^both - SFConflict - \d{8}-\d{6}\.txt=A's version$", a[0]);
                Assert.Equal("both.txt=B's longer version", a[1]);
                Assert.Equal("both.txt=B's longer version", TestFolder.Read(tree["b"])[0]);
                // B's version went to A, and the run report says so.
                var report = File.ReadAllText(Path.Combine(dataFolder, "LocalState", "cf-run.txt"));
                // The report line for the copy names B's folder as source and A's as target,
                // followed by an indented line with the file name.
                Assert.Matches(@"copied from \S+/b to \S+/a\r?\n  both\.txt", report);
                Assert.DoesNotContain("to ?:\\" + tree["b"], report);
            }
        }

        [Fact]
        public void DontCopyAndReport_KeepsBothVersionsAndListsThemUntilTheUserChooses()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                // With KeepWhenModifiedAndRestore the delete cases settle by themselves, so only
                // both.txt should be listed.
                var task = SyncAfterChangesAtBothSides(tree, dataFolder, DontCopyAndReport, KeepWhenModifiedAndRestore);
                Assert.Contains("both.txt=A's change", TestFolder.Read(tree["a"]));
                Assert.Contains("both.txt=B's newer change", TestFolder.Read(tree["b"]));
                Assert.Equal(new[] { "both.txt=" + ModifiedInBothLocations }, ConflictItems(dataFolder, task));

                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    // A separate helper settles the conflict: A's change is copied over B's newer
                    // one.
                    helper.Finish(CopyToBRequest(tree, "tw"));
                }
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    // A third run must find both.txt the same at both sides.
                    helper.Finish(ExecJob(Task("tw", tree["a"], tree["b"], MirrorBiDirectional, extra: new { FilesModified2WaySyncAction = DontCopyAndReport })));
                    var finished = helper.WaitFor("TaskFinishedIndication");
                    Assert.Equal(Success, (int)finished["Status"]);
                    // The copy made by SyncConflictFiles is known at both locations: nothing to copy.
                    Assert.Equal(0, (int)finished["NrOfFilesCopiedLocA"] + (int)finished["NrOfFilesCopiedLocB"]);
                }
                Assert.Equal(TestFolder.Read(tree["a"]), TestFolder.Read(tree["b"]));
                Assert.Contains("both.txt=A's change", TestFolder.Read(tree["b"]));
                // With the copy made, the conflict list is empty.
                Assert.Empty(ConflictItems(dataFolder, task));
            }
        }

        [Theory]
        [InlineData(KeepWhenModifiedAndReport)]
        [InlineData(KeepWhenModifiedAndRestore)]
        public void AFileChangedAtOneLocationAndDeletedAtTheOther_IsKept(int filesDeletedAction)
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                // both.txt and its renamed older copy are handled by CopyNewerWithRenameOlder, so
                // the next two lines drop every name starting with "both".
                var task = SyncAfterChangesAtBothSides(tree, dataFolder, CopyNewerWithRenameOlder, filesDeletedAction);
                var a = TestFolder.Read(tree["a"]).Where(f => !f.StartsWith("both")).ToArray();
                var b = TestFolder.Read(tree["b"]).Where(f => !f.StartsWith("both")).ToArray();
                // KeepWhenModifiedAndReport leaves each changed file only where it was changed and
                // lists it. delA.txt exists only at B (SingleInB) and delB.txt only at A
                // (SingleInA). Sorted, the list reads "both.txt=0", "delA.txt=2", "delB.txt=1", so
                // both.txt is still listed too.
                if (filesDeletedAction == KeepWhenModifiedAndReport)
                {
                    Assert.Equal(new[] { "delB.txt=changed at A" }, a);
                    Assert.Equal(new[] { "delA.txt=changed at B" }, b);
                    Assert.Equal(new[] { "both.txt=" + ModifiedInBothLocations, "delA.txt=" + SingleInB, "delB.txt=" + SingleInA }, ConflictItems(dataFolder, task));
                }
                else
                {
                    // KeepWhenModifiedAndRestore copies each changed file back to the side where
                    // it was deleted, so both sides hold both files.
                    Assert.Equal(new[] { "delA.txt=changed at B", "delB.txt=changed at A" }, a);
                    Assert.Equal(a, b);
                }
            }
        }

        [Fact]
        public void GetConflictFiles_NamesTheFileChangedAtBothLocations()
        {
            using (var tree = new TestFolder())
            {
                var dataFolder = tree.Sub("appdata");
                var task = SyncWithConflict(tree, dataFolder);
                var answer = GetConflictFiles(dataFolder, task);
                Assert.True((bool)answer["Success"]);
                var item = JObject.Parse((string)answer["ConflictInfo"])["Items"].Single();
                Assert.Equal("both.txt", (string)item["RelativePathName"]);
                Assert.Equal(ModifiedInBothLocations, (int)item["Status"]);
                // LengthB is 18, the length of "B's longer version", so the size shown is that of
                // B's copy.
                Assert.Equal("B's longer version".Length, (int)item["LengthB"]);

                // Location A's drive is not available, B is: the answer names A's error.
                answer = GetConflictFiles(dataFolder, task, driveLetterA: "");
                Assert.False((bool)answer["Success"]);
                Assert.Equal(DriveNotAvailable, (int)answer["ErrorCode"]);
            }
        }

        [Fact]
        public void GetConflictFiles_WithoutAnyConflictFails()
        {
            using (var tree = new TestFolder())
            {
                // A task with just an ID that never ran has no conflict data: the answer fails and
                // carries no ConflictInfo.
                var answer = GetConflictFiles(tree.Sub("appdata"), JObject.FromObject(new { ID = "never-run" }));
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
                // d/x.txt is written at A before the conflicting sync, so that run copies it into
                // b/d; the last part of this test needs it there.
                TestFolder.Write(tree.Sub("a"), 60, "d/x.txt=in a folder");
                SyncWithConflict(tree, dataFolder);
                // A's both.txt gets a new text, so the copy to B shows in B's content.
                TestFolder.Write(tree["a"], 0, "both.txt=the user's choice");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(CopyToBRequest(tree, "cf"));

                    // The copy reports progress up to 100, then the job ends with Result 0.
                    Assert.Equal(100, (int)helper.WaitFor("SyncConflictFilesCopyProgressIndication")["Progress"]);
                    Assert.Equal(0, (int)helper.WaitFor("SyncConflictFilesJobFinished")["Result"]);
                    Assert.Equal("both.txt=the user's choice", TestFolder.Read(tree["b"])[0]);
                    // The settled item is removed from cf-conflicts.json in the helper's local
                    // folder.
                    Assert.Empty(JObject.Parse(File.ReadAllText(Path.Combine(helper.LocalFolder, "cf-conflicts.json")))["ConflictFiles"]);
                }

                // A file whose folder is gone at B: the folder is made again.
                Directory.Delete(tree["b/d"], true);
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    // With Status SingleInA, the copy must make b/d again before it writes x.txt.
                    helper.Finish(CopyToBRequest(tree, "cf", "d/x.txt", SingleInA));
                    Assert.Equal(0, (int)helper.WaitFor("SyncConflictFilesJobFinished")["Result"]);
                }
                Assert.Equal(File.ReadAllText(tree["a/d/x.txt"]), File.ReadAllText(tree["b/d/x.txt"]));
            }
        }
    }
}
