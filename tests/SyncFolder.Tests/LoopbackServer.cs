using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace SyncFolder.Tests
{
    /// <summary>
    /// A real server from Debian's packages, started for the tests on a free loopback port; it
    /// prints "ready" once it listens.
    /// </summary>
    public class LoopbackServer : IDisposable
    {
        private readonly Process _process;

        public LoopbackServer(string fileName, Func<int, string> arguments)
        {
            Port = FreePort();
            _process = Process.Start(new ProcessStartInfo(fileName, arguments(Port))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            });
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginErrorReadLine();
            var line = _process.StandardOutput.ReadLine();
            if (line != "ready")
                throw new InvalidOperationException($"{fileName} did not start: {line}");
        }

        public int Port { get; }

        public static string TestData(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Servers", name);

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public virtual void Dispose()
        {
            if (!_process.HasExited)
                _process.Kill();
            _process.WaitForExit();
        }
    }
}
