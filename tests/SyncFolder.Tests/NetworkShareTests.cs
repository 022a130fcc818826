/*
 * Runs the helper against share connection functions that take their accepted shares, accounts and
 * passwords from environment variables and log each call on standard error with an "[mpr]" prefix.
 * One test mirrors to two UNC destinations on the same share, one with the right password and one
 * with a wrong one. It checks the copied files, each task's status, the logged connect and
 * disconnect sequence and the failing task's log. The other test sends five TestNetwShareAccess
 * requests and checks each answer's Success and ErrorCode.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>
    /// TestNetwShareAccess and tasks on a share through the mpr.dll stand-in, whose shares and
    /// mapped drives come from SYNCFOLDER_SHARES and SYNCFOLDER_MAPPED.
    /// </summary>
    public class NetworkShareTests
    {
        /// <summary>
        /// These numbers are compared with what the helper reports: LogonFailure and BadNetPath
        /// come back as connection or ErrorCode results, and the other two as task Status.
        /// </summary>
        private const int LogonFailure = 1326, BadNetPath = 53, Success = 11, DestinationAccessNotAllowed = 24;

        [Fact]
        public void MirrorToAShare_LogsOnCopiesAndLogsOff_AndAWrongPasswordStopsTheTask()
        {
            using (var tree = new TestFolder())
            {
                string src = tree.Sub("src"), dst = tree.Sub("dst"), dst2 = tree.Sub("dst2");
                TestFolder.Write(src, 10, "a.txt=one", "b.txt=two", "sub/c.txt=three");
                // The folder behind \\tmp\x is /tmp/x (MONO_IOMAP).
                string uncDst = "\\" + dst.Replace('/', '\\'), share = string.Join("\\", uncDst.Split('\\').Take(4));
                var good = JObject.FromObject(Task("n1", src, uncDst));
                // Merge puts the credentials at the top level of the request, next to Task, not
                // inside the task options.
                good.Merge(JObject.FromObject(new { DestinationAccountName = "bob", DestinationPassword = "secret" }));
                var wrong = JObject.FromObject(Task("n2", src, "\\" + dst2.Replace('/', '\\')));
                wrong.Merge(JObject.FromObject(new { DestinationAccountName = "bob", DestinationPassword = "wrong" }));
                // Only share|account|password is registered, so the second task's wrong password
                // on the same share fails logon.
                using (var helper = new HelperSession(environment: new Dictionary<string, string> { ["SYNCFOLDER_SHARES"] = share + "|bob|secret" }))
                {
                    helper.Send(ExecJob(good, wrong));
                    helper.WaitFor("ExecJobFinished");
                    helper.WaitForExit();

                    var finished = helper.Messages().Where(m => (string)m["MsgType"] == "TaskFinishedIndication").ToArray();
                    // The first task succeeds, and the second ends with
                    // DestinationAccessNotAllowed and leaves dst2 empty.
                    Assert.Equal(new[] { Success, DestinationAccessNotAllowed }, finished.Select(f => (int)f["Status"]));
                    Assert.Equal(new[] { "a.txt=one", "b.txt=two", "sub/c.txt=three" }, TestFolder.Read(dst));
                    Assert.Empty(TestFolder.Read(dst2));
                    var shareCalls = helper.StandardError.ToString().Split('\n').Select(l => l.TrimEnd()).Where(l => l.StartsWith("[mpr]"));
                    // In the expected order, the first task's connection is cancelled before the
                    // second task connects. Each line ends with that call's result code.
                    Assert.Equal(new[] { $"[mpr] WNetAddConnection2 {share} bob: 0", $"[mpr] WNetCancelConnection2 {share}: 0", $"[mpr] WNetAddConnection2 {share} bob: {LogonFailure}" }, shareCalls);
                    // The failing task's log file is named after its ID and holds the logon
                    // failure code in parentheses.
                    Assert.Contains($"({LogonFailure})", File.ReadAllText(Path.Combine(helper.LocalFolder, "n2.log")));
                }
            }
        }

        [Fact]
        public void TestNetwShareAccess_ConnectsWithTheRightAccountOnlyAndLogsOutAgain()
        {
            var environment = new Dictionary<string, string>
            {
                ["SYNCFOLDER_SHARES"] = @"\\srv\share|bob|secret",
                ["SYNCFOLDER_MAPPED"] = @"Z:=\\nas\music"
            };
            using (var helper = new HelperSession(environment: environment))
            {
                // The five checks are: the right password twice, a wrong password, an unregistered
                // share on the known server, and a share on the mapped drive's server that is not
                // the mapped share.
                foreach (var (share, password) in new[] { (@"\\srv\share", "secret"), (@"\\srv\share", "secret"), (@"\\srv\share", "wrong"), (@"\\srv\none", "secret"), (@"\\nas\photos", "secret") })
                    helper.Send(new { Request = "TestNetwShareAccess", NetwShare = share, Account = "bob", Password = password });
                helper.Finish(new { Request = "Exit" });

                var answers = helper.Messages().Where(m => (string)m["MsgType"] == "TestNetwShareAccessResponse").ToArray();
                // The second test only connects again because the first logged out.
                Assert.Equal(new[] { true, true, false, false, false }, answers.Select(a => (bool)a["Success"]));
                // The last check fails with ErrorCode 0, while the unknown share on the registered
                // server gives BadNetPath.
                Assert.Equal(new[] { 0, 0, LogonFailure, BadNetPath, 0 }, answers.Select(a => (int)a["ErrorCode"]));
            }
        }
    }
}
