using System;
using System.Net;
using System.Net.Sockets;



namespace CrossPlatform.Networking.TCP
{
 
    /// <summary>
    /// Called once per accepted client, on the accept completion thread.
    /// </summary>
    public delegate void TCPClientIncomingConnectionCallback(TCPClientConnection connection);

    public class TCPServer
    {
        private TCPClientIncomingConnectionCallback _clientConnectedCallback;


        private Socket _socket;


        private bool _isActive;

        public IPEndPoint LocalEndPoint
        {
            get
            {
                if (_socket == null)
                    return null;
                else
                    return (IPEndPoint) _socket.LocalEndPoint;
            }
        }

        /// <summary>
        /// Binds, listens with a backlog of 100 and posts the first accept. A failure, such as a
        /// port in use, closes the socket and is thrown to the caller.
        /// </summary>
        public void Start(IPEndPoint localEndPoint,
            TCPClientIncomingConnectionCallback callback)
        {
            try
            {
                _clientConnectedCallback = callback;
                _socket = new Socket(localEndPoint.Address.AddressFamily,
                    SocketType.Stream, ProtocolType.Tcp);
                _socket.Bind(localEndPoint);
                _socket.Listen(100);
                _isActive = true;
                _socket.BeginAccept(new AsyncCallback(OnAcceptCallback),
                    _socket);
            }
            catch (Exception)
            {
                _socket?.Close();
                throw;
            }
        }


        public void Stop()
        {
            _isActive = false;
            _socket.Close();
            _socket.Dispose();
        }


        /// <summary>
        /// Each accepted client re-arms BeginAccept, keeping exactly one accept pending. After Stop
        /// the flag halts the loop instead of calling EndAccept on a closed socket.
        /// </summary>
        private void OnAcceptCallback(IAsyncResult ar)
        {
            if (_isActive)
            {
                try
                {
                    TCPClientConnection connection =
                        new TCPClientConnection(((Socket) ar.AsyncState)
                            .EndAccept(ar));
                    _clientConnectedCallback.Invoke(connection);
                }
                catch (Exception)
                {
                    // A client that failed during the accept, or a callback that threw, costs
                    // only that client; the next accept is posted all the same.
                }
                _socket.BeginAccept(new AsyncCallback(OnAcceptCallback),
                    _socket);

            }
        }


    }
}
