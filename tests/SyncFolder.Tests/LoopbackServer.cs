/*
 * Starts a server process on a loopback port picked beforehand, waits until it accepts TCP
 * connections, and kills it on disposal. The constructor reserves a port, hands it to the caller's
 * argument builder, starts the process and then polls by connecting to it. Output from both
 * streams is gathered into one buffer so that a failed start can report it. Test fixtures wrap
 * this class and read Port to point their clients at the server.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SyncFolder.Tests
{
    /// <summary>
    /// A real server from Debian's packages, started for the tests on a free loopback port.
    /// </summary>
    public class LoopbackServer : IDisposable
    {
        private readonly Process _process;

        public LoopbackServer(string fileName, Func<int, string> arguments)
        {
            // The port is picked before the process starts because arguments(Port) puts it into
            // the command line.
            Port = FreePort();
            _process = Process.Start(new ProcessStartInfo(fileName, arguments(Port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            // Standard output and standard error share one buffer, so the exception below shows
            // whatever the server printed before giving up.
            var output = new System.Text.StringBuilder();
            _process.OutputDataReceived += (s, e) => output.AppendLine(e.Data);
            _process.ErrorDataReceived += (s, e) => output.AppendLine(e.Data);
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // The first 100 failed connects each wait 100 ms and retry, about ten seconds in all,
            // unless the process has already exited. Then the next failure throws. A successful
            // connect disposes the probe client and returns.
            for (var tries = 0; ; tries++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port))
                        return;
                }
                catch (SocketException) when (tries < 100 && !_process.HasExited)
                {
                    System.Threading.Thread.Sleep(100);
                }
                catch (SocketException)
                {
                    throw new InvalidOperationException($"{fileName} did not start: {output}");
                }
            }
        }

        public int Port { get; }

        public static string TestData(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Servers", name);

        public static int FreePort()
        {
            // Port 0 lets the OS pick an unused loopback port, and the listener is stopped at once
            // so the server can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            // The process is killed only if it is still running, and WaitForExit makes Dispose
            // return only after it has ended.
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }
}
