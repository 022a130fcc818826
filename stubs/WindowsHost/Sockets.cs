// Stand-in for Windows.Networking.HostName, Windows.Networking.Sockets (StreamSocketListener,
// StreamSocket, SocketError) and the Windows.Storage.Streams DataReader/DataWriter, over
// System.Net.Sockets. As on Windows, DataReader and DataWriter use big-endian byte order and UTF-8.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Networking
{
    public sealed class HostName
    {
        public HostName(string hostName) { CanonicalName = hostName; }

        public string CanonicalName { get; }
    }
}

namespace Windows.Networking.Sockets
{
    public sealed class StreamSocket : IDisposable
    {
        private readonly TcpClient _client;

        internal StreamSocket(TcpClient client)
        {
            _client = client;
            InputStream = new IInputStream(client.GetStream());
            OutputStream = new IOutputStream(client.GetStream());
        }

        public IInputStream InputStream { get; }
        public IOutputStream OutputStream { get; }

        public void Dispose() { _client.Close(); }
    }

    public sealed class StreamSocketListenerInformation
    {
        public string LocalPort { get; internal set; }
    }

    public sealed class StreamSocketListenerConnectionReceivedEventArgs
    {
        public StreamSocket Socket { get; internal set; }
    }

    public sealed class StreamSocketListener : IDisposable
    {
        private TcpListener _listener;

        public StreamSocketListenerInformation Information { get; } = new StreamSocketListenerInformation();

        public event TypedEventHandler<StreamSocketListener, StreamSocketListenerConnectionReceivedEventArgs> ConnectionReceived;

        /// <summary>An empty service name lets the system pick a free port.</summary>
        public Task BindEndpointAsync(HostName localHostName, string localServiceName)
        {
            var address = localHostName.CanonicalName == "localhost" ? IPAddress.Loopback : Dns.GetHostAddresses(localHostName.CanonicalName)[0];
            // Only a port number works here: int.Parse throws on a service name such as "http",
            // which Windows accepts.
            _listener = new TcpListener(address, string.IsNullOrEmpty(localServiceName) ? 0 : int.Parse(localServiceName));
            _listener.Start();
            Information.LocalPort = ((IPEndPoint)_listener.LocalEndpoint).Port.ToString();
            Task.Run(AcceptLoopAsync);
            return Task.CompletedTask;
        }

        private async Task AcceptLoopAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                var socket = new StreamSocket(client);
                _ = Task.Run(() => ConnectionReceived?.Invoke(this, new StreamSocketListenerConnectionReceivedEventArgs { Socket = socket }));
            }
        }

        public void Dispose() { _listener?.Stop(); }
    }
}

namespace Windows.Storage.Streams
{
    /// <summary>
    /// A sealed class wrapping a .NET stream here, where Windows has an interface; IOutputStream
    /// below likewise.
    /// </summary>
    public sealed class IInputStream
    {
        internal IInputStream(Stream stream) { Stream = stream; }

        internal Stream Stream { get; }
    }

    public sealed class IOutputStream
    {
        internal IOutputStream(Stream stream) { Stream = stream; }

        internal Stream Stream { get; }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly Stream _stream;
        private byte[] _loaded = new byte[0];
        private int _position;

        public DataReader(IInputStream inputStream) { _stream = inputStream.Stream; }

        /// <summary>Waits until count more bytes are loaded or the stream ends; gives the number loaded.</summary>
        public async Task<uint> LoadAsync(uint count)
        {
            var buffer = new byte[count];
            int loaded = 0;
            while (loaded < count)
            {
                var read = await _stream.ReadAsync(buffer, loaded, (int)count - loaded);
                if (read == 0)
                    break;
                loaded += read;
            }
            var unread = _loaded.Length - _position;
            var merged = new byte[unread + loaded];
            Array.Copy(_loaded, _position, merged, 0, unread);
            Array.Copy(buffer, 0, merged, unread, loaded);
            _loaded = merged;
            _position = 0;
            return (uint)loaded;
        }

        public uint ReadUInt32()
        {
            var bytes = new byte[4];
            ReadBytes(bytes);
            return (uint)(bytes[0] << 24 | bytes[1] << 16 | bytes[2] << 8 | bytes[3]);
        }

        public void ReadBytes(byte[] value)
        {
            if (_loaded.Length - _position < value.Length)
                throw new InvalidOperationException("Not enough data loaded");
            Array.Copy(_loaded, _position, value, 0, value.Length);
            _position += value.Length;
        }

        /// <summary>
        /// Leaves the stream open, unlike Windows, where disposing a DataReader closes the stream
        /// it reads unless DetachStream was called first.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class DataWriter : IDisposable
    {
        private readonly Stream _stream;
        private readonly MemoryStream _buffer = new MemoryStream();

        public DataWriter(IOutputStream outputStream) { _stream = outputStream.Stream; }

        public void WriteUInt32(uint value)
        {
            _buffer.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        public uint WriteString(string value)
        {
            var bytes = Encoding.UTF8.GetBytes(value);
            _buffer.Write(bytes, 0, bytes.Length);
            return (uint)bytes.Length;
        }

        public async Task<uint> StoreAsync()
        {
            var length = (uint)_buffer.Length;
            await _stream.WriteAsync(_buffer.GetBuffer(), 0, (int)_buffer.Length);
            _buffer.SetLength(0);
            return length;
        }

        public async Task<bool> FlushAsync()
        {
            await _stream.FlushAsync();
            return true;
        }

        /// <summary>
        /// Leaves the stream open, as the reader does, unlike the Windows DataWriter, which closes
        /// its stream on dispose unless it was detached.
        /// </summary>
        public void Dispose() { }
    }
}
