/*
 * Accepts TCP connections on localhost at a port the system picks, and wraps each accepted socket
 * in a new HostChannel that is announced through OnChannelConnected. Callers reach the single
 * listener through Instance, subscribe to the event, and then call InitializeAsync to bind the
 * listener and learn its port.
 */
using System;
using System.Threading.Tasks;
using Windows.Networking;
using Windows.Networking.Sockets;
using SyncFolder.Win32Task.Helpers;

namespace SyncFolder.Win32Task.Services
{
    //
    // https://docs.microsoft.com/en-us/windows/uwp/networking/sockets
    // https://docs.microsoft.com/en-us/uwp/api/windows.networking.sockets.streamsocketlistener
    // https://docs.microsoft.com/en-us/uwp/api/windows.networking.sockets.streamsocket
    //

    public class HostServer
    {

        private static HostServer sInstance;
        /// <summary>
        /// Created on first access and reused on every later access.
        /// </summary>
        public static HostServer Instance
        {
            get
            {
                if (sInstance == null)
                {
                    sInstance = new HostServer();
                }
                return sInstance;
            }
        }

        public class HostServerChannelConnectedEventArgs : EventArgs
        {
            public HostChannel Channel { get; set; }
        }
        /// <summary>
        /// Subscribe before InitializeAsync. A connection accepted with no handler still gets a
        /// HostChannel whose tasks run, but nobody receives that channel.
        /// </summary>
        public event EventHandler<HostServerChannelConnectedEventArgs> OnChannelConnected;

        private StreamSocketListener _streamSocketListener;

        /// <summary>
        /// Binds to localhost with an empty service name, which lets the system choose a free port,
        /// and returns that port as a string. Any exception is logged and the method returns null
        /// instead of throwing.
        /// </summary>
        public async Task<string> InitializeAsync()
        {
            String port = null;

            try
            {
                ConditionalFileLogger.Log($"HostServer - Got request to start server");

                _streamSocketListener = new StreamSocketListener();
                _streamSocketListener.ConnectionReceived += StreamSocketListener_ConnectionReceived;
                var hostName = new HostName("localhost");

                await _streamSocketListener.BindEndpointAsync(hostName, "");

                port = _streamSocketListener.Information.LocalPort;
                ConditionalFileLogger.Log($"HostServer - Started server on port {port}");
            }
            catch (Exception exception)
            {
                ConditionalFileLogger.Log($"HostServer - Got exception when starting server, exception: {exception.Message}");
            }

            return port;
        }

        private void StreamSocketListener_ConnectionReceived(StreamSocketListener sender, StreamSocketListenerConnectionReceivedEventArgs args)
        {
            ConditionalFileLogger.Log($"HostServer - Got incoming host connection");

            // The channel's send and receive tasks are already running by the time subscribers are
            // handed the channel.
            HostChannel channel = new HostChannel(args.Socket);
            OnChannelConnected?.Invoke(this, new HostServerChannelConnectedEventArgs() { Channel = channel });
        }
    }
}
