/*
 * Starts the Win32 background process: it reads up to three command-line arguments, waits a minute
 * unless launched by the "/InvokerPRAID:" invoker, and opens a log in the package's local folder.
 * It then runs a Windows Forms message loop around a Win32ApplicationContext. The context's
 * asynchronous initialization starts from the first Application.Idle event, so it runs only once
 * the loop is pumping messages. An exception during setup or the loop is logged, and Main then
 * returns.
 */
using SyncFolder.Win32Task.Helpers;
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Windows.Storage;

namespace SyncFolder.Win32Task
{
    internal static class Program
    {
        /// <summary>
        /// Set from the package's local folder before the log is opened, and empty until then.
        /// </summary>
        public static string LocalFolderPath = "";
        /// <summary>
        /// True only when the third argument is "/busyCheck"; it is reset at startup and passed to
        /// the context.
        /// </summary>
        public static bool sBusyCheck = false;

        /// <summary>
        /// Carries the context and the startup flag into the Idle event handler, which starts
        /// initialization.
        /// </summary>
        private sealed class IdleHandler
        {
            public Win32ApplicationContext context;
            public bool isTriggeredFromStartup;

            internal async void OnApplicationIdle(object sender, EventArgs e)
            {
                ConditionalFileLogger.Log("Context task is running");
                // Unsubscribing before the await keeps later idle events from calling
                // InitializeAsync again.
                Application.Idle -= OnApplicationIdle;

                await context.InitializeAsync(isTriggeredFromStartup);
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            var caller = new IdleHandler();

            // Counts processes with this executable name, this one included, so a count of 1 means
            // no other instance is running.
            var procCount = Process.GetProcessesByName("SyncFolder.Win32Task").Length;
            var firstAppInstance = procCount == 1;

            sBusyCheck = false;

            var invokerParam = "";
            var uniqueTaskID = "";
            var actionParam = "";

            if (args != null)
            {
                // Arguments are used only when at least three are given; with fewer, all three
                // stay empty and the launch counts as a startup launch.
                if(args.Length > 2)
                {
                    invokerParam = args[0];
                    uniqueTaskID = args[1];
                    actionParam = args[2];

                    if (args[2] == "/enableLogging")
                    {
                        ConditionalFileLogger.EnableLogging(firstAppInstance);
                    }
                    else if (args[2] == "/busyCheck")
                    {
                        sBusyCheck = true;
                    }
                }
            }

            // Any first argument other than "/InvokerPRAID:" is treated as a startup launch.
            caller.isTriggeredFromStartup = invokerParam != "/InvokerPRAID:";

            // Blocks the main thread for 60000 ms, one minute, before any setup.
            if(caller.isTriggeredFromStartup)
                Thread.Sleep(60000);

            try
            {
                var pathName = Process.GetCurrentProcess().MainModule.FileName;

                LocalFolderPath = ApplicationData.Current.LocalFolder.Path;
                var version = Windows.ApplicationModel.Package.Current.Id.Version;

                // Conditional logging is enabled with /enableLogging startup param
                ConditionalFileLogger.Open(LocalFolderPath + @"\SyncFolderWin32.log", 500000, 3);

                ConditionalFileLogger.Log(string.Format("Main - Started, version: {0}.{1}.{2}.{3}, args: {4}|{5}|{6}, path: {7}",
                                                                   version.Major, version.Minor, version.Build, version.Revision, invokerParam, uniqueTaskID, actionParam, pathName));

                Application.SetCompatibleTextRenderingDefault(false);
                Application.EnableVisualStyles();

                caller.context = new Win32ApplicationContext(sBusyCheck);

                ConditionalFileLogger.Log("Context created");

                // Application.Run installs this context on .NET Framework but not on Mono; with
                // it, the awaits of the context resume on the UI thread, where ExitThread works.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());

                // Registered just before Run, so the first idle tick of the loop starts
                // InitializeAsync on the UI thread.
                Application.Idle += caller.OnApplicationIdle;
                Application.Run(caller.context);
            }
            catch (Exception ex)
            {
                // Only the message is logged; Main then writes the stop line and returns.
                ConditionalFileLogger.Log("Main - Exception: " + ex.Message);
            }

            ConditionalFileLogger.Log("Main - Stopped\n");
        }
    }
}
