using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace SyncFolder.Tests
{
    /// <summary>
    /// The X display the tests run on (xvfb-run): a system tray to show the helper's icon in
    /// (trayer, a 200x32 panel at the top left, icons from its left end) and xdotool to click.
    /// </summary>
    public static class Desktop
    {
        /// <summary>Where the first tray icon sits on the screen.</summary>
        public const int IconX = 13, IconY = 15;

        public static IDisposable Tray()
        {
            var tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 200 --heighttype pixel --height 32")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true });
            Thread.Sleep(1000);
            return new Stopper(tray);
        }

        public static string XDoTool(string arguments)
        {
            var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var output = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return output;
        }

        /// <summary>Waits for a window whose name (a label or button text) is exactly name; gives its id.</summary>
        public static string WaitForWindow(string name, int timeoutSeconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < deadline)
            {
                var id = XDoTool($"search --name \"^{name}$\"").Split('\n').FirstOrDefault(l => l.Length != 0);
                if (id != null)
                    return id;
                Thread.Sleep(200);
            }
            throw new TimeoutException("No window " + name);
        }

        public static void ClickWindow(string id) => XDoTool($"mousemove --window {id} 10 10 click 1");

        /// <summary>Opens the tray icon's menu and clicks its item at index (0 Open, 1 Exit).</summary>
        public static void ClickTrayMenu(int index)
        {
            XDoTool($"mousemove {IconX} {IconY} click 3");
            var geometry = XDoTool($"search --sync --name \"^Menu PopUp$\" getwindowgeometry --shell").Split('\n')
                .Where(l => l.Contains('=')).ToDictionary(l => l.Split('=')[0], l => int.Parse(l.Split('=')[1]));
            XDoTool($"mousemove {geometry["X"] + 30} {geometry["Y"] + 12 + 19 * index} click 1");
        }

        private sealed class Stopper : IDisposable
        {
            private readonly Process _process;

            public Stopper(Process process) { _process = process; }

            public void Dispose()
            {
                _process.Kill();
                _process.WaitForExit();
            }
        }
    }
}
