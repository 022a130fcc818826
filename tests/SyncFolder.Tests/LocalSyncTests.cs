/*
 * Runs whole jobs between local temp folders through HelperSession, then checks the
 * TaskFinishedIndication status and counters, the destination contents as TestFolder.Read lists
 * them, and the files the helper leaves in its LocalState. Tests that need a second run reuse the
 * same data folder in a fresh session, so the helper compares against the previous run's state;
 * changes, deletions and renames are tested this way. Tests that depend on timing make the work
 * large (a 64 MiB file, 6000 files, 20000 folders) so that a request sent mid-run arrives while
 * the task is still copying or scanning.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>
    /// ExecJob and the requests around it between local folders, through the store-app stand-in.
    /// </summary>
    public class LocalSyncTests
    {
        /// <summary>
        /// Expected values of the numeric Status field in TaskFinishedIndication.
        /// </summary>
        private const int Success = 11, DeleteItemsConfirmationRequired = 13, BackupOperationCanceled = 15, SourceFolderDoesNotExist = 21;

        private static JObject Finished(HelperSession helper, string taskId)
        {
            // Single fails the test if the task has no finished indication or more than one.
            return helper.Messages().Single(m => (string)m["MsgType"] == "TaskFinishedIndication" && (string)m["TaskId"] == taskId);
        }

        [Fact]
        public void QueueJob_TheQueuedTaskRunsAfterTheJobsTasksBeforeExecJobFinished()
        {
            using (var tree = new TestFolder())
            {
                string src = tree.Sub("src"), dst = tree.Sub("dst"), queuedSrc = tree.Sub("qsrc"), queuedDst = tree.Sub("qdst");
                // 64 << 20 is 67,108,864 zero bytes, so j1 is still copying when QueueJob arrives.
                File.WriteAllBytes(Path.Combine(src, "big.bin"), new byte[64 << 20]);
                TestFolder.Write(queuedSrc, 10, "q.txt=queued", "sub/r.txt=too");
                using (var helper = new HelperSession())
                {
                    helper.Send(ExecJob(Task("j1", src, dst)));
                    // Waiting for the response makes the queue request arrive after the job was
                    // accepted.
                    helper.WaitFor("ExecJobResponse");
                    // QueueJob carries its task serialized as a string, not as a nested object.
                    helper.Send(new { Request = "QueueJob", Task = Newtonsoft.Json.JsonConvert.SerializeObject(Task("j2", queuedSrc, queuedDst)) });
                    helper.WaitFor("ExecJobFinished");
                    // After ExecJobFinished the helper exits by itself, without an Exit request.
                    helper.WaitForExit();

                    // Maps each finished indication to its task id and keeps ExecJobFinished by
                    // type, which gives the order in which things ended.
                    var ends = helper.Messages().Select(m => (string)m["MsgType"] == "TaskFinishedIndication" ? (string)m["TaskId"] : (string)m["MsgType"])
                        .Where(t => t == "j1" || t == "j2" || t == "ExecJobFinished");
                    Assert.Equal(new[] { "j1", "j2", "ExecJobFinished" }, ends);
                    Assert.Equal(Success, (int)Finished(helper, "j2")["Status"]);
                    Assert.Equal(new[] { "q.txt=queued", "sub/r.txt=too" }, TestFolder.Read(queuedDst));
                }
            }
        }

        [Fact]
        public void OneWayMirror_CopiesAndOnTheNextRunDeletesWhatTheSourceLost()
        {
            using (var tree = new TestFolder())
            {
                string src = tree.Sub("src"), dst = tree.Sub("dst");
                TestFolder.Write(src, 10, "a.txt=one", "sub/b.txt=two");
                var dataFolder = tree.Sub("appdata");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Send(ExecJob(Task("m1", src, dst)));
                    Assert.True((bool)helper.WaitFor("ExecJobResponse")["Success"]);
                    helper.WaitFor("ExecJobFinished");
                    helper.WaitForExit();

                    var types = helper.Messages().Select(m => (string)m["MsgType"]).ToList();
                    Assert.Contains("TaskStatusIndication", types);
                    Assert.Contains("TaskFileCopyStartedIndication", types);
                    Assert.Contains("TaskCopyProgressIndication", types);
                    // IndexOf finds the first occurrence, so the task's end must come before the
                    // job's end.
                    Assert.True(types.IndexOf("TaskFinishedIndication") < types.IndexOf("ExecJobFinished"));
                    var finished = Finished(helper, "m1");
                    Assert.Equal(Success, (int)finished["Status"]);
                    Assert.Equal(2, (int)finished["NrOfFilesCopied"]);
                    Assert.Equal(new[] { "a.txt=one", "sub/b.txt=two" }, TestFolder.Read(dst));
                    // The run report is named after the task id.
                    Assert.True(File.Exists(Path.Combine(helper.LocalFolder, "m1-run.txt")));
                }

                Directory.Delete(Path.Combine(src, "sub"), true);
                // The second run loses sub/b.txt, changes a.txt and adds c.txt.
                TestFolder.Write(src, 0, "a.txt=one changed", "c.txt=three");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(ExecJob(Task("m1", src, dst)));
                    var finished = Finished(helper, "m1");
                    Assert.Equal(Success, (int)finished["Status"]);
                    // Two copies (changed a.txt and new c.txt) and one deletion (sub/b.txt, which
                    // the source lost).
                    Assert.Equal(2, (int)finished["NrOfFilesCopied"]);
                    Assert.Equal(1, (int)finished["NrOfFilesDeleted"]);
                    Assert.Equal(new[] { "a.txt=one changed", "c.txt=three" }, TestFolder.Read(dst));
                    Assert.False(Directory.Exists(Path.Combine(dst, "sub")));
                }
            }
        }

        [Fact]
        public void OneWayMirror_ExclusionsKeepOnlyTheirOwnFolders()
        {
            using (var tree = new TestFolder())
            {
                string src = tree.Sub("src"), dst = tree.Sub("dst");
                TestFolder.Write(src, 10, "Doc/private.txt=excluded", "Docs/d.txt=d", "abc/f.txt=f");
                var task = Task("ex", src, dst, extra: new { ExcludedSubFolderNames = new[] { "Doc" }, ExcludedFileTypes = new[] { ".tmp" }, AllwaysScanTarget = true });
                var dataFolder = tree.Sub("appdata");
                // The first run only copies and records state; nothing is checked yet.
                using (var helper = new HelperSession(dataFolder: dataFolder))
                    helper.Finish(ExecJob(task));
                // Extra at the destination: a file beside the excluded folder "Doc", an excluded file,
                // and folders whose names begin another folder's name.
                TestFolder.Write(dst, 10, "Docs/old.txt=old", "abc/k.tmp=excluded", "ab/old.txt=old", "x/1.txt=1", "xy/2.txt=2", "rs/3.txt=3", "r/4.txt=4");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(ExecJob(task));
                    Assert.Equal(Success, (int)Finished(helper, "ex")["Status"]);
                }
                // Docs/old.txt, ab, x, xy, rs and r are removed. abc/k.tmp stays because excluded
                // .tmp files are never deleted, and Doc/private.txt was never copied.
                Assert.Equal(new[] { "Docs/d.txt=d", "abc/f.txt=f", "abc/k.tmp=excluded" }, TestFolder.Read(dst));
                // Ordinal comparison keeps the expected order independent of culture.
                Assert.Equal(new[] { "Docs", "abc" }, Directory.GetDirectories(dst).Select(Path.GetFileName).OrderBy(d => d, System.StringComparer.Ordinal));
            }
        }

        [Fact]
        public void OneWayMirror_FirstRunAsksBeforeDeleting()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                string src = tree.Sub("src"), dst = tree.Sub("dst");
                TestFolder.Write(src, 10, "a.txt=one");
                TestFolder.Write(dst, 10, "extra.txt=keep me");
                // First run with no recorded state and an extra file at the destination.
                helper.Finish(ExecJob(Task("m2", src, dst)));

                // The run stops for confirmation, and extra.txt is still there and is listed in
                // the run report.
                Assert.Equal(DeleteItemsConfirmationRequired, (int)Finished(helper, "m2")["Status"]);
                Assert.Equal(new[] { "a.txt=one", "extra.txt=keep me" }, TestFolder.Read(dst));
                Assert.Contains("extra.txt", File.ReadAllText(Path.Combine(helper.LocalFolder, "m2-run.txt")));
            }
        }

        [Fact]
        public void OneWayCopy_DeletesNothing()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                string src = tree.Sub("src"), dst = tree.Sub("dst");
                TestFolder.Write(src, 10, "a.txt=one");
                TestFolder.Write(dst, 10, "extra.txt=stays");
                // With BlindCopy, extra files at the destination are left alone.
                helper.Finish(ExecJob(Task("c1", src, dst, BlindCopy)));

                Assert.Equal(Success, (int)Finished(helper, "c1")["Status"]);
                Assert.Equal(new[] { "a.txt=one", "extra.txt=stays" }, TestFolder.Read(dst));
            }
        }

        [Fact]
        public void TwoWaySync_BringsBothSidesTogether()
        {
            using (var tree = new TestFolder())
            {
                string a = tree.Sub("a"), b = tree.Sub("b");
                TestFolder.Write(a, 10, "fromA.txt=A", "sub/deep.txt=deep");
                TestFolder.Write(b, 10, "fromB.txt=B", "gone.txt=delete me later");
                var dataFolder = tree.Sub("appdata");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(ExecJob(Task("s1", a, b, MirrorBiDirectional)));
                    var finished = Finished(helper, "s1");
                    Assert.Equal(Success, (int)finished["Status"]);
                    // Each side received the other's two files: A got fromB.txt and gone.txt, and
                    // B got fromA.txt and sub/deep.txt.
                    Assert.Equal(2, (int)finished["NrOfFilesCopiedLocA"]);
                    Assert.Equal(2, (int)finished["NrOfFilesCopiedLocB"]);
                    Assert.Equal(TestFolder.Read(a), TestFolder.Read(b));
                }

                // Next run: a change at A, a deletion at B and a new file at B travel across.
                TestFolder.Write(a, 0, "fromA.txt=A changed");
                // Deleting gone.txt at B must also delete it at A; the expected list no longer has
                // it.
                File.Delete(Path.Combine(b, "gone.txt"));
                TestFolder.Write(b, 0, "new/n.txt=new at B");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(ExecJob(Task("s1", a, b, MirrorBiDirectional)));
                    Assert.Equal(Success, (int)Finished(helper, "s1")["Status"]);
                    var expected = new[] { "fromA.txt=A changed", "fromB.txt=B", "new/n.txt=new at B", "sub/deep.txt=deep" };
                    Assert.Equal(expected, TestFolder.Read(a));
                    Assert.Equal(expected, TestFolder.Read(b));
                }
            }
        }

        [Fact]
        public void Simulate_ChangesNothingButCountsScansAndReports()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                string src = tree.Sub("src"), dst = tree.Sub("dst");
                TestFolder.Write(src, 10, "a.txt=one", "b.txt=two");
                // Enough folders for the scan to outlast the one-second progress timer.
                for (var i = 0; i < 20000; i++)
                    Directory.CreateDirectory(Path.Combine(src, "d" + i / 100, "e" + i % 100));
                helper.Finish(ExecJob(Task("sim", src, dst, simulate: true)));

                Assert.Contains(helper.Messages(), m => (string)m["MsgType"] == "TaskScanProgressIndication");
                var finished = Finished(helper, "sim");
                Assert.Equal(Success, (int)finished["Status"]);
                // Two files are counted as to be copied even though the destination stays empty.
                Assert.Equal(2, (int)finished["NrOfFilesToCopy"]);
                Assert.Empty(Directory.GetFileSystemEntries(dst));
                Assert.StartsWith("Simulation", File.ReadAllText(Path.Combine(helper.LocalFolder, "sim-run.txt")));
            }
        }

        [Fact]
        public void TwoTasksRunOneAfterTheOther()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                TestFolder.Write(tree.Sub("src1"), 10, "one.txt=1");
                TestFolder.Write(tree.Sub("src2"), 10, "two.txt=2");
                // Both tasks go in one ExecJob and must finish in the order given.
                helper.Finish(ExecJob(Task("first", tree["src1"], tree.Sub("dst1")), Task("second", tree["src2"], tree.Sub("dst2"))));

                var finished = helper.Messages().Where(m => (string)m["MsgType"] == "TaskFinishedIndication").Select(m => (string)m["TaskId"]);
                Assert.Equal(new[] { "first", "second" }, finished);
                Assert.Equal(new[] { "one.txt=1" }, TestFolder.Read(tree["dst1"]));
                Assert.Equal(new[] { "two.txt=2" }, TestFolder.Read(tree["dst2"]));
            }
        }

        [Fact]
        public void MissingSourceFolder_EndsTheTaskWithItsStatusAndAToast()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                string dst = tree.Sub("dst");
                TestFolder.Write(dst, 10, "kept.txt=kept");
                // The source folder is never created.
                helper.Finish(ExecJob(Task("miss", tree["nothing-here"], dst)));

                Assert.Equal(SourceFolderDoesNotExist, (int)Finished(helper, "miss")["Status"]);
                Assert.Equal(new[] { "kept.txt=kept" }, TestFolder.Read(dst));
                Assert.Contains("Source folder not available", File.ReadAllText(Path.Combine(helper.LocalFolder, "miss.log")));
                // The toast is written to StoreApp's stderr.
                Assert.Contains("[toast] Task 'Task miss' failed", helper.StandardError.ToString());
            }
        }

        /// <summary>Enough files for the copy to last a while.</summary>
        private static void WriteManyFiles(string folder)
        {
            for (var i = 0; i < 6000; i++)
                File.WriteAllText(Path.Combine(folder, "f" + i + ".txt"), "file " + i);
        }

        [Fact]
        public void SecondExecJobWhileOneRuns_IsRefused()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                WriteManyFiles(tree.Sub("src"));
                helper.Send(ExecJob(Task("busy", tree["src"], tree.Sub("dst"))));
                // Waiting until copying has started makes the second ExecJob arrive mid-run.
                helper.WaitFor("TaskFileCopyStartedIndication");
                helper.Send(ExecJob(Task("other", tree["src"], tree.Sub("dst2"))));
                // No Exit is sent; the helper ends after the running job.
                helper.WaitForExit(120);

                var answers = helper.Messages().Where(m => (string)m["MsgType"] == "ExecJobResponse").Select(m => (bool)m["Success"]);
                // The first job is accepted and the second refused, and the refused task never
                // reports or writes anything.
                Assert.Equal(new[] { true, false }, answers);
                Assert.DoesNotContain(helper.Messages(), m => (string)m["TaskId"] == "other");
                Assert.Empty(Directory.GetFileSystemEntries(tree["dst2"]));
            }
        }

        [Fact]
        public void StopJob_CancelsTheCopyingJob()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                WriteManyFiles(tree.Sub("src"));
                helper.Send(ExecJob(Task("stop", tree["src"], tree.Sub("dst"))));
                helper.WaitFor("TaskFileCopyStartedIndication");
                helper.Send(new { Request = "StopJob", TaskId = "stop" });
                Assert.True((bool)helper.WaitFor("StopJobResponse")["IsStopped"]);
                helper.WaitForExit(120);

                var finished = Finished(helper, "stop");
                Assert.Equal(BackupOperationCanceled, (int)finished["Status"]);
                // Fewer than all 6000 files were copied before the cancel took effect.
                Assert.True((int)finished["NrOfFilesCopied"] < 6000);
            }
        }

        [Fact]
        public void StopJobWithoutAJob_EndsTheHelper()
        {
            using (var helper = new HelperSession())
            {
                // StopJob with nothing running makes the helper exit, and the log records why.
                helper.Finish(new { Request = "StopJob", TaskId = "none" });
                Assert.False((bool)helper.WaitFor("StopJobResponse")["IsStopped"]);
                Assert.Contains("Reason: JobFinished", helper.Log);
            }
        }

        [Fact]
        public void QueueJob_IsAnswered()
        {
            using (var helper = new HelperSession())
            {
                // Only the answer is checked; the task's paths are never used.
                helper.Send(new { Request = "QueueJob", Task = Newtonsoft.Json.JsonConvert.SerializeObject(Task("later", "/tmp/a", "/tmp/b")) });
                helper.WaitFor("QueueJobResponse");
                helper.Finish(new { Request = "Exit" });
            }
        }
    }
}
