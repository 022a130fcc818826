/*
 * Starts the helper process through HelperSession, sends it JSON requests and checks the messages
 * it writes back and the reasons it logs on exit. Each test opens a session, talks to it with
 * Send, WaitFor and WaitForLine, and ends it, mostly with an Exit request. Answers that arrive
 * after the last wait are read from Messages() once the helper has exited, so every answer is
 * present by then. The session's DataFolder holds the test's files and, for certificates, the
 * store the helper writes to.
 */
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyncFolder.Tests
{
    /// <summary>
    /// The start of the helper and the requests it answers at once, through the store-app stand-in.
    /// </summary>
    public class StartAndRequestTests
    {
        [Fact]
        public void Start_SendsStatusAndHandlesTheRequestInTheHostsReply()
        {
            // The host's reply to the startup status carries a RunReq, so the helper must handle a
            // request that comes inside a reply rather than as a message of its own.
            using (var helper = new HelperSession(statusReply: "{\"Request\":\"RunReq\"}"))
            {
                // On a plain start both flags are false: no task is running and the start was not
                // from startup.
                var status = helper.WaitFor("StatusIndication");
                Assert.False((bool)status["IsTaskRunning"]);
                Assert.False((bool)status["IsTriggeredFromStartup"]);
                // The answer to a request from the startup reply is a new message, not a reply.
                Assert.NotNull(helper.WaitForLine("RunResp")["id"]);

                // An Exit request ends the helper with exit code 0 and logs the host's request as
                // the reason.
                helper.Send(new { Request = "Exit" });
                Assert.Equal(0, helper.WaitForExit());
                Assert.Contains("Reason: HostRequestsExit", helper.Log);
            }
        }

        [Fact]
        public void RunReqAnswersAndAckDoesNot()
        {
            using (var helper = new HelperSession())
            {
                // Ack is the first message sent and RunReq the second, so a replyTo of 2 ties the
                // answer to RunReq.
                helper.Send(new { Request = "Ack" });
                helper.Send(new { Request = "RunReq" });
                var answer = helper.WaitForLine("RunResp");
                Assert.Equal(2, (int)answer["replyTo"]);
                // No line answers message 1, because Ack gets no reply.
                Assert.DoesNotContain(helper.Lines(), l => (int?)l["replyTo"] == 1);
                helper.Send(new { Request = "Exit" });
                helper.WaitForExit();
            }
        }

        [Fact]
        public void UnknownRequestEndsTheHelper()
        {
            using (var helper = new HelperSession())
            {
                // The unknown request goes out only after the startup status has been seen.
                helper.WaitFor("StatusIndication");
                helper.Send(new { Request = "NoSuchRequest" });
                helper.WaitForExit();
                Assert.Contains("Reason: UnexpectedRequest", helper.Log);
            }
        }

        [Fact]
        public void GetUNCPathReadsTheMappedDrive()
        {
            // Maps drive Q under HKCU\Network with a RemotePath value, which the helper is
            // expected to return as the UNC path.
            using (var key = Registry.CurrentUser.CreateSubKey(@"Network\Q"))
                key.SetValue("RemotePath", @"\\server\share");
            try
            {
                using (var helper = new HelperSession())
                {
                    helper.Send(new { Request = "GetUNCPath", DrivePath = @"Q:\" });
                    Assert.Equal(@"\\server\share", (string)helper.WaitFor("UNCPathResponse")["UNCPath"]);
                    // J: has no key under Network, so its answer carries an empty UNCPath.
                    helper.Send(new { Request = "GetUNCPath", DrivePath = @"J:\" });
                    helper.Send(new { Request = "Exit" });
                    helper.WaitForExit();
                    // The last UNCPathResponse is J:'s answer. It is read after exit so it is sure
                    // to have arrived.
                    Assert.Equal("", (string)helper.Messages().Last(m => (string)m["MsgType"] == "UNCPathResponse")["UNCPath"]);
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the fake mapping does not outlive the
                // test.
                Registry.CurrentUser.DeleteSubKeyTree(@"Network\Q");
            }
        }

        [Fact]
        public void CheckMSCFolderExistsAndEmpty_TellsEmptyFullAndMissingApart()
        {
            using (var helper = new HelperSession())
            {
                var empty = Directory.CreateDirectory(Path.Combine(helper.DataFolder, "empty")).FullName;
                var full = Directory.CreateDirectory(Path.Combine(helper.DataFolder, "full")).FullName;
                File.WriteAllText(Path.Combine(full, "a.txt"), "a");
                // The answers come back in send order: empty gives (true, true), full gives (true,
                // false), and missing gives (false, true). A missing folder reports IsEmpty as
                // true.
                foreach (var folder in new[] { empty, full, Path.Combine(helper.DataFolder, "missing") })
                    helper.Send(new { Request = "CheckMSCFolderExistsAndEmpty", FolderPath = folder });
                helper.Send(new { Request = "Exit" });
                helper.WaitForExit();

                var answers = helper.Messages().Where(m => (string)m["MsgType"] == "CheckMSCFolderExistsAndEmptyResponse")
                    .Select(m => ((bool)m["Exists"], (bool)m["IsEmpty"])).ToList();
                Assert.Equal(new[] { (true, true), (true, false), (false, true) }, answers);
            }
        }

        [Fact]
        public void GetMSCFolders_ListsSubfoldersOrFailsForAMissingFolder()
        {
            using (var helper = new HelperSession())
            {
                var parent = Path.Combine(helper.DataFolder, "parent");
                Directory.CreateDirectory(Path.Combine(parent, "one"));
                Directory.CreateDirectory(Path.Combine(parent, "two"));
                // A plain file in the parent must not show up among the folders.
                File.WriteAllText(Path.Combine(parent, "file.txt"), "not a folder");
                helper.Send(new { Request = "GetMSCFolders", FolderPath = parent });
                var answer = helper.WaitFor("GetMSCFoldersResponse");
                Assert.True((bool)answer["Success"]);
                Assert.Equal(0, (int)answer["ErrorCode"]);
                // Folders is a JSON array sent as a string inside the message, so it is parsed a
                // second time.
                var folders = JArray.Parse((string)answer["Folders"]);
                // Sorted first, because the test does not fix the order of the listing.
                Assert.Equal(new[] { "one", "two" }, folders.Select(f => (string)f["Name"]).OrderBy(n => n));
                Assert.All(folders, f => Assert.Equal(parent, (string)f["ParentPathName"]));

                helper.Send(new { Request = "GetMSCFolders", FolderPath = Path.Combine(helper.DataFolder, "missing") });
                helper.Send(new { Request = "Exit" });
                helper.WaitForExit();
                var missing = helper.Messages().Last(m => (string)m["MsgType"] == "GetMSCFoldersResponse");
                Assert.False((bool)missing["Success"]);
                Assert.NotEqual(0, (int)missing["ErrorCode"]);
            }
        }

        [Fact]
        public void StoreCertificate_AddsACertificateAndRefusesOtherData()
        {
            using (var helper = new HelperSession())
            {
                var certificate = TestCertificate.Create("CN=SyncFolder test");
                // The certificate's raw DER bytes are sent as lowercase hex, two digits per byte.
                helper.Send(new { Request = "StoreCertificate", Data = string.Concat(certificate.RawData.Select(b => b.ToString("x2"))) });
                Assert.True((bool)helper.WaitFor("StoreCertificateResponse")["Success"]);
                // These two bytes are not a certificate, so the helper refuses them with Success
                // false and an error message.
                helper.Send(new { Request = "StoreCertificate", Data = "00ff" });
                helper.Send(new { Request = "Exit" });
                helper.WaitForExit();

                var refused = helper.Messages().Last(m => (string)m["MsgType"] == "StoreCertificateResponse");
                Assert.False((bool)refused["Success"]);
                Assert.NotEmpty((string)refused["ErrMessage"]);
                // The helper keeps certificates under DataFolder/config/.mono/certs. A single
                // store holding a single .cer shows that the refused data added nothing.
                var store = Directory.GetDirectories(Path.Combine(helper.DataFolder, "config", ".mono", "certs")).Single();
                Assert.Single(Directory.GetFiles(store, "*.cer"));
            }
        }

        [Fact]
        public void VolumeProtectionStatus_IsNotEncryptedWithoutBitLocker()
        {
            using (var helper = new HelperSession())
            {
                // Without BitLocker, C:\ is reported as not encrypted with ProtectionStatus 0.
                helper.Send(new { Request = "VolumeProtectionStatusReq", Volume = @"C:\" });
                var answer = helper.WaitFor("VolumeProtectionStatusResp");
                Assert.False((bool)answer["IsEncrypted"]);
                Assert.Equal(0, (int)answer["ProtectionStatus"]);
                helper.Send(new { Request = "Exit" });
                helper.WaitForExit();
            }
        }
    }
}
