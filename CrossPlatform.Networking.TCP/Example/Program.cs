using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CrossPlatform.Networking.TCP;

namespace CrossPlatform.Networking.TCP.Example
{
    /// <summary>
    /// A TCPServer on 127.0.0.1 accepts a TCPClientConnection; the two exchange a message each way
    /// (the wait-handle forms one way, the callback forms the other), the client sends a file that
    /// the server reads until the client closes, and a connect to a port where nothing listens
    /// fails. Usage: TcpExample.exe [&lt;file to send&gt;] (default: 1 MiB of generated data).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : Path.GetTempFileName();
            if (args.Length == 0)
            {
                var data = new byte[1024 * 1024];
                new Random(1).NextBytes(data);
                File.WriteAllBytes(file, data);
            }

            // Accept
            TCPClientConnection serverSide = null;
            var accepted = new ManualResetEvent(false);
            var server = new TCPServer();
            server.Start(new IPEndPoint(IPAddress.Loopback, 0), c => { serverSide = c; accepted.Set(); });
            Console.WriteLine($"server listening on {server.LocalEndPoint}");

            // Connect
            var client = new TCPClientConnection();
            var connect = client.ConnectReq(server.LocalEndPoint, r => Console.WriteLine($"client connect: {r.RequestStatus}"), null);
            connect.AsyncWaitHandle.WaitOne();
            accepted.WaitOne();
            Console.WriteLine($"server accepted {serverSide.RemoteEndPoint}");

            // Client to server, wait-handle forms
            var buffer = new byte[64 * 1024];
            var hello = Encoding.UTF8.GetBytes("hello from the client");
            client.SendReq(hello, 0, hello.Length).AsyncWaitHandle.WaitOne();
            var received = serverSide.ReceiveReq(buffer, 0, buffer.Length);
            received.AsyncWaitHandle.WaitOne();
            Console.WriteLine($"server received: \"{Encoding.UTF8.GetString(buffer, 0, received.BytesRead)}\"");

            // Server to client, callback forms
            var answer = Encoding.UTF8.GetBytes("hello from the server");
            serverSide.SendReq(answer, 0, answer.Length, r => Console.WriteLine($"server send: {r.RequestStatus}"), null).AsyncWaitHandle.WaitOne();
            var clientBuffer = new byte[1024];
            client.ReceiveReq(clientBuffer, 0, clientBuffer.Length,
                r => Console.WriteLine($"client received: \"{Encoding.UTF8.GetString(clientBuffer, 0, r.BytesRead)}\" ({r.RequestStatus})"), null).AsyncWaitHandle.WaitOne();

            // A file, read by the server until the client closes
            var fileSent = client.SendFileReq(file, r => Console.WriteLine($"client sent file: {r.RequestStatus}"), null);
            fileSent.AsyncWaitHandle.WaitOne();
            client.Close();
            using (var fileReceived = new MemoryStream())
            {
                while (true)
                {
                    var chunk = serverSide.ReceiveReq(buffer, 0, buffer.Length);
                    chunk.AsyncWaitHandle.WaitOne();
                    if (chunk.BytesRead == 0)
                        break;
                    fileReceived.Write(buffer, 0, chunk.BytesRead);
                }
                Console.WriteLine($"file sent:     {new FileInfo(file).Length} bytes, SHA-256 {Checksum(File.ReadAllBytes(file))}");
                Console.WriteLine($"file received: {fileReceived.Length} bytes, SHA-256 {Checksum(fileReceived.ToArray())}");
            }
            var stopped = server.LocalEndPoint;
            serverSide.Close();
            server.Stop();

            // A connect to a port where nothing listens (any more)
            var failed = new TCPClientConnection();
            failed.ConnectReq(stopped, r => Console.WriteLine($"connect to {stopped} where nothing listens: {r.RequestStatus}"), null).AsyncWaitHandle.WaitOne();

            if (args.Length == 0)
                File.Delete(file);
            return 0;
        }

        private static string Checksum(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }
}
