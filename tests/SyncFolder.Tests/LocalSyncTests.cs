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
        private const int Success = 11, DeleteItemsConfirmationRequired = 13, BackupOperationCanceled = 15, SourceFolderDoesNotExist = 21;

        private static JObject Finished(HelperSession helper, string taskId)
        {
            return helper.Messages().Single(m => (string)m["MsgType"] == "TaskFinishedIndication" && (string)m["TaskId"] == taskId);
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
                    Assert.True(types.IndexOf("TaskFinishedIndication") < types.IndexOf("ExecJobFinished"));
                    var finished = Finished(helper, "m1");
                    Assert.Equal(Success, (int)finished["Status"]);
                    Assert.Equal(2, (int)finished["NrOfFilesCopied"]);
                    Assert.Equal(new[] { "a.txt=one", "sub/b.txt=two" }, TestFolder.Read(dst));
                    Assert.True(File.Exists(Path.Combine(helper.LocalFolder, "m1-run.txt")));
                }

                Directory.Delete(Path.Combine(src, "sub"), true);
                TestFolder.Write(src, 0, "a.txt=one changed", "c.txt=three");
                using (var helper = new HelperSession(dataFolder: dataFolder))
                {
                    helper.Finish(ExecJob(Task("m1", src, dst)));
                    var finished = Finished(helper, "m1");
                    Assert.Equal(Success, (int)finished["Status"]);
                    Assert.Equal(2, (int)finished["NrOfFilesCopied"]);
                    Assert.Equal(1, (int)finished["NrOfFilesDeleted"]);
                    Assert.Equal(new[] { "a.txt=one changed", "c.txt=three" }, TestFolder.Read(dst));
                    Assert.False(Directory.Exists(Path.Combine(dst, "sub")));
                }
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
                helper.Finish(ExecJob(Task("m2", src, dst)));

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
                    Assert.Equal(2, (int)finished["NrOfFilesCopiedLocA"]);
                    Assert.Equal(2, (int)finished["NrOfFilesCopiedLocB"]);
                    Assert.Equal(TestFolder.Read(a), TestFolder.Read(b));
                }

                // Next run: a change at A, a deletion at B and a new file at B travel across.
                TestFolder.Write(a, 0, "fromA.txt=A changed");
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
    }
}
