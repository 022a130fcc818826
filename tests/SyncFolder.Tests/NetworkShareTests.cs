using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SyncFolder.Tests
{
    /// <summary>
    /// TestNetwShareAccess through the mpr.dll stand-in, whose shares and mapped drives come from
    /// SYNCFOLDER_SHARES and SYNCFOLDER_MAPPED.
    /// </summary>
    public class NetworkShareTests
    {
        private const int LogonFailure = 1326, BadNetPath = 53;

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
                foreach (var (share, password) in new[] { (@"\\srv\share", "secret"), (@"\\srv\share", "secret"), (@"\\srv\share", "wrong"), (@"\\srv\none", "secret"), (@"\\nas\photos", "secret") })
                    helper.Send(new { Request = "TestNetwShareAccess", NetwShare = share, Account = "bob", Password = password });
                helper.Finish(new { Request = "Exit" });

                var answers = helper.Messages().Where(m => (string)m["MsgType"] == "TestNetwShareAccessResponse").ToArray();
                // The second test only connects again because the first logged out.
                Assert.Equal(new[] { true, true, false, false, false }, answers.Select(a => (bool)a["Success"]));
                Assert.Equal(new[] { 0, 0, LogonFailure, BadNetPath, 0 }, answers.Select(a => (int)a["ErrorCode"]));
            }
        }
    }
}
