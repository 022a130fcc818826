/*
 * Starts the helper through StoreApp.exe under mono, with its own data folder and extra
 * environment. Requests go to its stdin as compact one-line JSON, and every stdout line that
 * starts with "{" is parsed and kept in a list guarded by a lock. Output arrives on background
 * threads through the async read events, so WaitFor and WaitForLine poll that list every 50 ms
 * until a deadline, while Messages and Lines take locked snapshots. A session ends with Finish, or
 * with Send followed by WaitForExit. Dispose kills the helper and StoreApp if they are still
 * running, and deletes the data folder unless the caller supplied it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace SyncFolder.Tests
{
    /// <summary>
    /// The helper started through the store-app stand-in, as the README's start command does, with
    /// its own package data folder. Requests go in one JSON object a line; every line the helper
    /// sends is kept.
    /// </summary>
    public sealed class HelperSession : IDisposable
    {
        /// <summary>
        /// This is the StoreApp process. The helper's own process id is only learned from the line
        /// StoreApp writes to stderr.
        /// </summary>
        private readonly Process _process;
        /// <summary>
        /// Each parsed line; the helper's payload sits under its "message" key.
        /// </summary>
        private readonly List<JObject> _lines = new List<JObject>();
        /// <summary>
        /// True when the caller supplied the data folder, which then stays after Dispose so that a
        /// later session can reuse it.
        /// </summary>
        private readonly bool _keepDataFolder;

        /// <param name="dataFolder">The package data folder of an earlier session, to go on from its state.</param>
        public HelperSession(string statusReply = null, string mode = "/enableLogging", IDictionary<string, string> environment = null, string dataFolder = null)
        {
            DataFolder = dataFolder ?? Path.Combine(Path.GetTempPath(), "syncfolder-test-" + Guid.NewGuid().ToString("N"));
            _keepDataFolder = dataFolder != null;
            Directory.CreateDirectory(DataFolder);
            var storeApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StoreApp.exe");
            // --status-reply is added only when given, with embedded quotes escaped; it is
            // followed by 7 and the mode as written.
            var arguments = "\"" + storeApp + "\" " + (statusReply == null ? "" : "--status-reply \"" + statusReply.Replace("\"", "\\\"") + "\" ") + "7 " + mode;
            var start = new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            start.EnvironmentVariables["SYNCFOLDER_APPDATA"] = DataFolder;
            // Config written through XDG paths also lands inside the session folder.
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(DataFolder, "config");
            // Makes Mono match paths case-insensitively and accept backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            // The Shutdown folder is put first, joined with the Unix ':' separator, so programs
            // there are found before system ones of the same name.
            start.EnvironmentVariables["PATH"] = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Shutdown") + ":" + start.EnvironmentVariables["PATH"];
            // Caller variables are applied last and override the ones set above.
            foreach (var pair in environment ?? new Dictionary<string, string>())
                start.EnvironmentVariables[pair.Key] = pair.Value;
            _process = Process.Start(start);
            // The handlers are attached before the reads begin, so no early line is lost.
            _process.OutputDataReceived += (s, e) => Collect(e.Data);
            // StandardError shares the _lines lock because the test thread reads it in Dispose and
            // in timeout messages.
            _process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (_lines) StandardError.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        public string DataFolder { get; }

        public string LocalFolder => Path.Combine(DataFolder, "LocalState");

        public StringBuilder StandardError { get; } = new StringBuilder();

        public string Log => File.ReadAllText(Path.Combine(LocalFolder, "SyncFolderWin32.log"));

        public void Send(object request)
        {
            _process.StandardInput.WriteLine(JObject.FromObject(request).ToString(Newtonsoft.Json.Formatting.None));
            _process.StandardInput.Flush();
        }

        /// <summary>The message part of the first line, from the start, whose message has this type.</summary>
        public JObject WaitFor(string msgType, int timeoutSeconds = 60) => WaitForLine(msgType, timeoutSeconds)["message"] as JObject;

        /// <summary>
        /// Each pass searches from the start of the list, so a message of that type that arrived
        /// earlier is returned again. On timeout it throws with every message and all of stderr.
        /// </summary>
        public JObject WaitForLine(string msgType, int timeoutSeconds = 60)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < deadline)
            {
                lock (_lines)
                {
                    // Lines without a message object yield null here and never match.
                    var line = _lines.FirstOrDefault(l => (string)l["message"]?["MsgType"] == msgType);
                    if (line != null)
                        return line;
                }
                Thread.Sleep(50);
            }
            throw new TimeoutException($"No {msgType} came; the helper sent:\n{string.Join("\n", Messages())}\n{StandardError}");
        }

        public List<JObject> Messages()
        {
            lock (_lines)
                return _lines.Select(l => l["message"] as JObject).Where(m => m != null).ToList();
        }

        public List<JObject> Lines()
        {
            lock (_lines)
                return _lines.ToList();
        }

        /// <summary>Sends the request and waits for the helper to end, as the last step of a session.</summary>
        public void Finish(object request, int timeoutSeconds = 120)
        {
            Send(request);
            WaitForExit(timeoutSeconds);
        }

        public int WaitForExit(int timeoutSeconds = 60)
        {
            Assert.True(_process.WaitForExit(timeoutSeconds * 1000), "The helper did not exit");
            // The parameterless wait also lets the async output reads finish, so _lines is
            // complete when callers read it.
            _process.WaitForExit();
            return _process.ExitCode;
        }

        private void Collect(string line)
        {
            // Skips non-JSON output and the null that ends the stream.
            if (string.IsNullOrEmpty(line) || !line.StartsWith("{"))
                return;
            lock (_lines)
                _lines.Add(JObject.Parse(line));
        }

        public void Dispose()
        {
            if (!_process.HasExited)
            {
                // StoreApp reports the helper's pid on stderr. The helper is killed by that id
                // first, then StoreApp itself.
                var helper = Regex.Match(StandardError.ToString(), @"\[storeapp\] helper process (\d+)");
                try
                {
                    if (helper.Success)
                        Process.GetProcessById(int.Parse(helper.Groups[1].Value)).Kill();
                }
                catch (ArgumentException)
                {
                    // It ended meanwhile.
                }
                _process.Kill();
            }
            // A folder the caller supplied is left in place for the caller to reuse or remove.
            if (!_keepDataFolder)
                TestFolder.Delete(DataFolder);
        }
    }
}
