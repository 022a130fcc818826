/*
 * Drives the helper the way a user would, with mouse input on the test display through the tray
 * icon and the shutdown dialog, and checks what it reports. Each test opens a HelperSession, and
 * the tray when needed, acts through Desktop, waits for the helper to end, then asserts on its
 * reported lines, log or standard error.
 */
using System.Linq;
using System.Threading;
using Xunit;
using static SyncFolder.Tests.Requests;

namespace SyncFolder.Tests
{
    /// <summary>
    /// The tray icon's menu and the shutdown dialog, used the way a user does, on the test display.
    /// </summary>
    public class TrayAndDialogTests
    {
        [Fact]
        public void TrayOpenAndDoubleClick_LaunchTheStoreApp()
        {
            using (Desktop.Tray())
            using (var helper = new HelperSession())
            {
                helper.WaitFor("StatusIndication");
                Thread.Sleep(1000);
                // The double-click gives one launch and the first menu item gives a second, so the
                // assertion expects exactly two.
                Desktop.XDoTool($"mousemove {Desktop.IconX} {Desktop.IconY} click --repeat 2 --delay 100 1");
                Desktop.ClickTrayMenu(0);
                Thread.Sleep(2000);
                helper.Finish(new { Request = "Exit" });

                Assert.Equal(2, helper.Lines().Count(l => (string)l["launch"] == "SyncFolder_local!App"));
            }
        }

        [Fact]
        public void TrayExitDuringAJob_CancelsItAndEnds()
        {
            using (var tree = new TestFolder())
            using (Desktop.Tray())
            using (var helper = new HelperSession())
            {
                var src = tree.Sub("src");
                // With 6000 files the copy is still running when the second tray menu item is
                // clicked.
                for (var i = 0; i < 6000; i++)
                    System.IO.File.WriteAllText(System.IO.Path.Combine(src, "f" + i + ".txt"), "file " + i);
                helper.Send(ExecJob(Task("exit", src, tree.Sub("dst"))));
                helper.WaitFor("TaskFileCopyStartedIndication");
                Desktop.ClickTrayMenu(1);
                helper.WaitForExit();

                Assert.Contains("Handle exit by user", helper.Log);
                // The finish indication is still read after the exit and must carry Status 15.
                Assert.Equal(15, (int)helper.WaitFor("TaskFinishedIndication")["Status"]);
            }
        }

        [Fact]
        public void ShutDown_ShowsTheDialogUntilCancel()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                TestFolder.Write(tree.Sub("src"), 10, "a.txt=a");
                helper.Send(ExecJob(true, Task("down", tree["src"], tree.Sub("dst"))));
                // The job must report its end before the shutdown dialog is looked for.
                helper.WaitFor("ExecJobFinished");
                Desktop.WaitForWindow("Shutting down");
                Desktop.WaitForWindow("The task has finished; the computer is about to shut down.");
                Desktop.ClickWindow(Desktop.WaitForWindow("Cancel"));
                // The dialog would close by itself only after 60 seconds.
                helper.WaitForExit(30);
                Assert.Contains("Reason: BackupFinished", helper.Log);
                // No shutdown arguments may have been recorded after a cancel.
                Assert.DoesNotContain("[shutdown]", helper.StandardError.ToString());
            }
        }

        [Fact]
        public void ShutDown_DialogClosingItself_StartsTheShutdown()
        {
            using (var tree = new TestFolder())
            using (var helper = new HelperSession())
            {
                TestFolder.Write(tree.Sub("src"), 10, "a.txt=a");
                helper.Send(ExecJob(true, Task("down", tree["src"], tree.Sub("dst"))));
                Desktop.WaitForWindow("Shutting down");
                // The dialog closes itself after 60 seconds; the shutdown stand-in records its arguments.
                helper.WaitForExit(120);
                // A 20-second delay is expected once the dialog has closed by itself.
                Assert.Contains("[shutdown] /s /t 20", helper.StandardError.ToString());
            }
        }
    }
}
