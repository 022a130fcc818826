/*
 * Tests the TCP library's server and client on loopback and the helper's HostServer and
 * HostChannel framing. Connect starts a server on a port the system picks, connects a client and
 * waits until the server's accept callback has handed over its side. Requests return results whose
 * AsyncWaitHandle each test waits on, bounded by Timeout, and callbacks set the RequestStatus the
 * test then checks. The HostServer test speaks the channel's frame format by hand: a 4-byte
 * big-endian length, then that many UTF-8 bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using CrossPlatform.Networking.TCP;
using SyncFolder.Win32Task.Services;
using Xunit;

namespace SyncFolder.Tests
{
    /// <summary>
    /// The TCP library (TCPServer, TCPClientConnection) on 127.0.0.1, and the helper's
    /// HostServer/HostChannel with the library's client as the host.
    /// </summary>
    public class TcpTests
    {
        /// <summary>
        /// Bound on every wait, so a hung connection fails the test instead of blocking it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        /// <summary>A started server and a client connected to it, with the server's side of the connection.</summary>
        private static (TCPServer server, TCPClientConnection client, TCPClientConnection serverSide) Connect()
        {
            TCPClientConnection serverSide = null;
            var accepted = new ManualResetEvent(false);
            var server = new TCPServer();
            // Port 0 lets the system pick a free port, which LocalEndPoint then reports to the
            // client.
            server.Start(new IPEndPoint(IPAddress.Loopback, 0), c => { serverSide = c; accepted.Set(); });
            var client = new TCPClientConnection();
            var status = RequestStatus.Idle;
            // The wait only shows the request finished. The callback's status shows whether the
            // connection actually succeeded.
            Assert.True(client.ConnectReq(server.LocalEndPoint, r => status = r.RequestStatus, null).AsyncWaitHandle.WaitOne(Timeout));
            Assert.Equal(RequestStatus.ConnectSucceeded, status);
            // The client can finish connecting before the server's callback runs, so the server
            // side is waited for separately.
            Assert.True(accepted.WaitOne(Timeout));
            return (server, client, serverSide);
        }

        /// <summary>Reads exactly count bytes with the wait-handle form of ReceiveReq.</summary>
        private static byte[] Receive(TCPClientConnection connection, int count)
        {
            var data = new byte[count];
            for (var read = 0; read < count;)
            {
                // A receive may return fewer bytes than asked, so the loop keeps asking for the
                // rest at the current offset.
                var r = connection.ReceiveReq(data, read, count - read);
                Assert.True(r.AsyncWaitHandle.WaitOne(Timeout));
                // Zero bytes read means the peer closed the connection before count bytes arrived.
                Assert.True(r.BytesRead > 0, "The connection closed early");
                read += r.BytesRead;
            }
            return data;
        }

        [Fact]
        public void Example_ExchangesDataAndAFileAndSeesAFailedConnect()
        {
            var example = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TcpExample.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // The example runs under mono, and its output is split into trimmed lines that are
            // matched in full.
            var output = example.StandardOutput.ReadToEnd().Split('\n').Select(l => l.Trim()).ToArray();
            Assert.True(example.WaitForExit(30000));
            Assert.Equal(0, example.ExitCode);

            Assert.Contains("client connect: ConnectSucceeded", output);
            Assert.Contains("server received: \"hello from the client\"", output);
            Assert.Contains("server send: SendSucceeded", output);
            Assert.Contains("client received: \"hello from the server\" (ReceiveSucceeded)", output);
            Assert.Contains("client sent file: SendSucceeded", output);
            var sent = output.Single(l => l.StartsWith("file sent:")).Substring("file sent:".Length).Trim();
            var received = output.Single(l => l.StartsWith("file received:")).Substring("file received:".Length).Trim();
            // 1048576 bytes is 1 MiB. Equal size and SHA-256 lines on both ends show the file
            // arrived intact.
            Assert.StartsWith("1048576 bytes, SHA-256 ", sent);
            Assert.Equal(sent, received);
            // The last non-empty line reports the connect attempt to a port with no listener.
            Assert.EndsWith("where nothing listens: ConnectFailed", output.Last(l => l.Length > 0));
        }

        [Fact]
        public void FailedAndClosedConnections_ReportTheirRequestsAsFailedOrClosed()
        {
            var unconnected = new TCPClientConnection();
            TCPClientConnection.AsyncNetworkConnectionRequestResult result = null;
            // The test expects nothing to listen on this port, so the connect fails. The "state"
            // object comes back unchanged as AsyncState.
            var request = unconnected.ConnectReq(new IPEndPoint(IPAddress.Loopback, LoopbackServer.FreePort()), r => result = r, "state");
            Assert.True(request.AsyncWaitHandle.WaitOne(Timeout));
            Assert.Equal(RequestStatus.ConnectFailed, result.RequestStatus);
            Assert.Equal("state", result.AsyncState);
            Assert.NotEmpty(result.ErrorMessage);
            Assert.False(unconnected.Connected);
            // SendFile returns false on a connection that never connected.
            Assert.False(unconnected.SendFile(Path.GetTempFileName()));

            // The peer closes: a pending receive ends as Closed.
            var (server, client, serverSide) = Connect();
            var buffer = new byte[100];
            client.Close();
            Assert.True(client.IsClosed());
            // After the client closes, a receive pending on the server side ends as Closed, and
            // that side then reports itself not connected.
            Assert.True(serverSide.ReceiveReq(buffer, 0, buffer.Length, r => result = r, null).AsyncWaitHandle.WaitOne(Timeout));
            Assert.Equal(RequestStatus.Closed, result.RequestStatus);
            Assert.False(serverSide.Connected);

            // Requests on a connection closed here fail at once.
            var receive = client.ReceiveReq(buffer, 0, buffer.Length, r => result = r, null);
            Assert.True(receive.AsyncWaitHandle.WaitOne(Timeout));
            Assert.Equal(RequestStatus.ReceiveFailed, receive.RequestStatus);
            var send = client.SendReq(buffer, 0, 10);
            Assert.True(send.AsyncWaitHandle.WaitOne(Timeout));
            Assert.False(send.IsCompleted);
            Assert.NotEmpty(send.ErrorMessage);
            // Closed by the peer, the connection still releases its socket.
            serverSide.Close();
            // Close sets ClientSocket to null even though the peer had already closed the
            // connection.
            Assert.Null(serverSide.ClientSocket);
            server.Stop();
        }

        [Fact]
        public void Server_StartFailsOnAPortInUseAndAThrowingCallbackCostsOnlyItsClient()
        {
            var calls = 0;
            var accepted = new ManualResetEvent(false);
            var server = new TCPServer();
            server.Start(new IPEndPoint(IPAddress.Loopback, 0), c =>
            {
                // The first accepted client's callback throws. The second client must still reach
                // the callback, which shows the server keeps accepting.
                if (Interlocked.Increment(ref calls) == 1)
                    throw new InvalidOperationException("the first client is refused");
                accepted.Set();
            });
            // A second server on the same endpoint cannot bind and throws a SocketException.
            Assert.ThrowsAny<System.Net.Sockets.SocketException>(() => new TCPServer().Start(server.LocalEndPoint, c => { }));

            for (var i = 0; i < 2; i++)
                Assert.True(new TCPClientConnection().ConnectReq(server.LocalEndPoint, null, null).AsyncWaitHandle.WaitOne(Timeout));
            Assert.True(accepted.WaitOne(Timeout));
            Assert.Equal(2, calls);
            server.Stop();
        }

        [Fact]
        public void HostServer_HandsAConnectedHostAChannelForFramesBothWays()
        {
            // InitializeAsync yields the listening port as a string, which is parsed for the
            // connect.
            var port = HostServer.Instance.InitializeAsync().Result;
            Assert.NotNull(port);
            HostChannel channel = null;
            var connected = new ManualResetEvent(false);
            var disconnected = new ManualResetEvent(false);
            var received = new System.Collections.Concurrent.BlockingCollection<string>();
            // The handler subscribes to the channel's message and disconnect events the moment the
            // channel is handed over, so no frame can arrive unobserved.
            EventHandler<HostServer.HostServerChannelConnectedEventArgs> onConnected = (s, e) =>
            {
                channel = e.Channel;
                channel.OnChannelMessageReceived += (c, m) => received.Add(m.Message);
                channel.OnChannelDisconnected += (c, a) => disconnected.Set();
                connected.Set();
            };
            HostServer.Instance.OnChannelConnected += onConnected;
            try
            {
                var host = new TCPClientConnection();
                Assert.True(host.ConnectReq(new IPEndPoint(IPAddress.Loopback, int.Parse(port)), null, null).AsyncWaitHandle.WaitOne(Timeout));
                Assert.True(connected.WaitOne(Timeout));

                // The second message is not JSON and holds non-ASCII characters, which checks that
                // the channel passes raw text through unchanged.
                foreach (var message in new[] { "{\"Request\":\"first\"}", "zweite Nachricht – ü" })
                {
                    var body = Encoding.UTF8.GetBytes(message);
                    // BitConverter gives little-endian bytes on common hardware. Reversing them
                    // yields the big-endian prefix. The length counts UTF-8 bytes, not characters.
                    var frame = Enumerable.Reverse(BitConverter.GetBytes(body.Length)).Concat(body).ToArray();
                    Assert.True(host.SendReq(frame, 0, frame.Length).AsyncWaitHandle.WaitOne(Timeout));
                }
                Assert.True(received.TryTake(out var first, Timeout));
                Assert.True(received.TryTake(out var second, Timeout));
                Assert.Equal(new[] { "{\"Request\":\"first\"}", "zweite Nachricht – ü" }, new[] { first, second });

                channel.SendMessage("one");
                // "twö" has 3 characters but 4 UTF-8 bytes, so its prefix must say 4.
                channel.SendMessage("twö");
                foreach (var expected in new[] { "one", "twö" })
                {
                    var length = Receive(host, 4);
                    // The prefix arrives big-endian and is reversed back before BitConverter reads
                    // it.
                    Array.Reverse(length);
                    Assert.Equal(expected, Encoding.UTF8.GetString(Receive(host, BitConverter.ToInt32(length, 0))));
                }

                // Closing the host's end raises the channel's disconnected event.
                host.Close();
                Assert.True(disconnected.WaitOne(Timeout));
            }
            finally
            {
                // HostServer.Instance is shared, so the handler is removed so it does not react to
                // channels opened by other tests.
                HostServer.Instance.OnChannelConnected -= onConnected;
            }
        }
    }
}
