// Stand-in for the store app (not part of this repository) that launches the helper and drives
// it over the app service. It does the host's part and no more:
// - starts the helper beside it as the store app does: /InvokerPRAID: <task id> [<mode>];
// - prints every line the helper writes on the wire (see stubs/WindowsHost/AppService.cs);
// - answers each message of the helper with an empty reply, except the reply to the first
//   StatusIndication, which is the request given with --status-reply (if any);
// - sends each line of its own standard input (one ValueSet JSON object) to the helper as a
//   request, and prints the helper's answer when it comes;
// - says on standard error which process it started ("[storeapp] helper process <id>");
// - ends with the helper and gives its exit code.
// Usage: StoreApp.exe [--status-reply <json>] [<task id> [/enableLogging|/busyCheck]]
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace StoreApp
{
    internal static class Program
    {
        private static readonly object sLock = new object();

        private static int Main(string[] args)
        {
            var statusReply = new JObject();
            if (args.Length >= 2 && args[0] == "--status-reply")
            {
                statusReply = JObject.Parse(args[1]);
                args = args.Skip(2).ToArray();
            }

            var helper = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SyncFolder.Win32Task.exe");
            var helperArgs = "/InvokerPRAID: " + string.Join(" ", args.DefaultIfEmpty("1"));
            var onMono = Type.GetType("Mono.Runtime") != null;
            var start = new ProcessStartInfo(onMono ? "mono" : helper, (onMono ? "\"" + helper + "\" " : "") + helperArgs)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = new UTF8Encoding(false)
            };
            var process = Process.Start(start);
            Console.Error.WriteLine("[storeapp] helper process " + process.Id);
            var toHelper = new StreamWriter(process.StandardInput.BaseStream, new UTF8Encoding(false)) { AutoFlush = true };
            var statusAnswered = false;

            var reader = new Thread(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                    JObject obj;
                    try
                    {
                        obj = JObject.Parse(line);
                    }
                    catch (JsonException)
                    {
                        continue;
                    }
                    if (obj["id"] == null)
                        continue;
                    var reply = new JObject();
                    if (!statusAnswered && (string)obj["message"]?["MsgType"] == "StatusIndication")
                    {
                        statusAnswered = true;
                        reply = statusReply;
                    }
                    Send(toHelper, new JObject { ["replyTo"] = obj["id"], ["message"] = reply });
                }
            });
            reader.Start();

            var input = new Thread(() =>
            {
                long id = 0;
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    if (line.Trim().Length != 0)
                        Send(toHelper, new JObject { ["id"] = ++id, ["message"] = JObject.Parse(line) });
                }
            }) { IsBackground = true };
            input.Start();

            process.WaitForExit();
            reader.Join();
            return process.ExitCode;
        }

        private static void Send(StreamWriter toHelper, JObject line)
        {
            lock (sLock)
            {
                try
                {
                    toHelper.WriteLine(line.ToString(Formatting.None));
                }
                catch (IOException)
                {
                    // The helper has gone.
                }
            }
        }
    }
}
