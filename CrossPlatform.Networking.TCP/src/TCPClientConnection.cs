/*
 * Wraps one TCP socket as a connection that either dials out or adopts an already accepted socket,
 * and offers connect, send, file-send and receive requests built on the socket's Begin/End
 * asynchronous pattern. Each request returns a result object whose wait handle is a
 * connection-level ManualResetEvent. Connect, both SendReq overloads and SendFileReq share one
 * event and one stored callback, while both ReceiveReq overloads share a second pair, so a send
 * and a receive can be outstanding together. Completion handlers fill the result, the callback
 * variants then invoke the stored callback, and only after that is the event set. The Connected
 * flag gates the three file senders and is cleared by a zero-byte receive or by Close.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace CrossPlatform.Networking.TCP
{
    /// <summary>
    /// Idle is the default value, so results from the no-callback SendReq and ReceiveReq keep Idle
    /// throughout and report their outcome only through IsCompleted, BytesRead and the error
    /// fields.
    /// </summary>
    public enum RequestStatus
    {
        Idle=0,        
        Pending=1,        
        ConnectSucceeded=2,        
        SendSucceeded=3,        
        ReceiveSucceeded=4,        
        ConnectFailed=5,        
        SendFailed=6,        
        ReceiveFailed=7,        
        Closed=8
    }


    public class TCPClientConnection
    {
        /// <summary>
        /// Implements IAsyncResult with plain settable properties that completion threads write
        /// without locking, so read them after AsyncWaitHandle is signaled. ErrorStatus takes the
        /// caught exception's HResult and ErrorMessage its message; on success both keep their
        /// defaults of 0 and null.
        /// </summary>
        public class AsyncNetworkConnectionRequestResult : IAsyncResult
        {
            
            public RequestStatus RequestStatus { get; set; }
            public int BytesRead { get; set; }
            public int ErrorStatus { get; set; }
            public string ErrorMessage { get; set; }
            public object AsyncState { get; set; }
            /// <summary>
            /// Points at one of the connection's shared events, so the next request that uses the
            /// same event resets it.
            /// </summary>
            public WaitHandle AsyncWaitHandle { get; set; }
            public bool CompletedSynchronously { get; set; }
            public bool IsCompleted { get; set; }
        }

    

        public delegate void AsyncNetworkConnectionRequestCallback(AsyncNetworkConnectionRequestResult r);

        private Socket _socket;

        /// <summary>
        /// Holds the callback of the latest ConnectReq, callback SendReq or SendFileReq; each of
        /// those overwrites it, and their completion handlers invoke whatever is stored when they
        /// run.
        /// </summary>
        private AsyncNetworkConnectionRequestCallback
            _requestCallback;

        /// <summary>
        /// Plays the same role for the callback ReceiveReq and is kept separate so a send request
        /// does not replace a receive callback.
        /// </summary>
        private AsyncNetworkConnectionRequestCallback
            _receiveRequestCallback;

        public IPEndPoint RemoteEndPoint { get; private set; }

        /// <summary>
        /// True after a successful connect or when built from an accepted socket; cleared by a
        /// zero-byte receive or Close. SendFile, SendFile2 and SendFile3 return false while it is
        /// false.
        /// </summary>
        public bool Connected { get; private set; }

        public Socket ClientSocket
        {
            get { return _socket; }
        }

        /// <summary>
        /// Wait handle for connect, both SendReq overloads and SendFileReq; each request resets it
        /// at the start and sets it once the outcome is recorded or the start has failed.
        /// </summary>
        private ManualResetEvent _manualResetEvent =
            new ManualResetEvent(false);


        /// <summary>
        /// Receive counterpart of _manualResetEvent, used by both ReceiveReq overloads.
        /// </summary>
        private ManualResetEvent _receiveManualResetEvent =
            new ManualResetEvent(false);


        /// <summary>
        /// Used only by SendFile2 to block until FileSendCallback has stored _sendFileSucceeded.
        /// </summary>
        private ManualResetEvent _sendFileResetEvent =
            new ManualResetEvent(false);

        /// <summary>
        /// Handoff from FileSendCallback to SendFile2; it is written before _sendFileResetEvent is
        /// set and read after WaitOne returns.
        /// </summary>
        private bool _sendFileSucceeded;


        public TCPClientConnection()
        {
            // The socket starts unconnected, and Connected stays false until OnConnectCallback
            // succeeds.
            _socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        }

        /// <summary>
        /// For sockets that are already connected, such as those TCPServer gets from EndAccept; the
        /// remote endpoint is cached here and Connected starts true without any ConnectReq.
        /// </summary>
        public TCPClientConnection(Socket incomingClientSocket)
        {
            _socket = incomingClientSocket;
            Connected = true;
            RemoteEndPoint = (IPEndPoint) _socket.RemoteEndPoint;
        }

        public void SetReceiveBufferSize(int size)
        {
            _socket.ReceiveBufferSize = size;
        }

        /// <summary>
        /// This size also sets the chunk size of SendFile, which reads the file in blocks of up to
        /// this many bytes.
        /// </summary>
        public void SetSendBufferSize(int size)
        {
            _socket.SendBufferSize = size;
        }


        /// <summary>
        /// OnConnectCallback builds its own result, so the object returned here stays Pending; the
        /// outcome reaches the caller only through the callback, and AsyncWaitHandle signals once
        /// that callback has run. When BeginConnect throws, this returned result carries
        /// ConnectFailed and the callback is not called.
        /// </summary>
        public AsyncNetworkConnectionRequestResult ConnectReq(IPEndPoint remoteEndPoint,
            AsyncNetworkConnectionRequestCallback callback,
            object state)
        {
            _requestCallback = callback;
            _manualResetEvent.Reset();

            AsyncNetworkConnectionRequestResult result =
                new AsyncNetworkConnectionRequestResult()
                {
                    AsyncState = state,
                    AsyncWaitHandle = _manualResetEvent
                };

            // Stored before the attempt, so RemoteEndPoint reports the target even when the
            // connect fails.
            RemoteEndPoint = remoteEndPoint;
            try
            {
                _socket.BeginConnect(RemoteEndPoint,
                    OnConnectCallback, state);
                result.RequestStatus = RequestStatus.Pending;

            }
            catch (Exception ex)
            {
                result.RequestStatus = RequestStatus.ConnectFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
            }

            // Only the exception path leaves the status other than Pending; marking it synchronous
            // and setting the event stops a caller waiting on AsyncWaitHandle from blocking.
            if (result.RequestStatus != RequestStatus.Pending)
            {
                result.CompletedSynchronously = true;
                _manualResetEvent.Set();
            }


            return result;
        }


        private void OnConnectCallback(IAsyncResult ar)
        {

            // A fresh object, not the one ConnectReq returned; it carries AsyncState but no wait
            // handle.
            AsyncNetworkConnectionRequestResult result =
                new AsyncNetworkConnectionRequestResult()
                {
                    AsyncState = ar.AsyncState,

                };


            try
            {
                _socket.EndConnect(ar);
                Connected = true;

                result.RequestStatus = RequestStatus.ConnectSucceeded;
                result.IsCompleted = true;

            }
            catch(Exception ex)
            {
                result.RequestStatus = RequestStatus.ConnectFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
            }
            // The callback runs before the event is set, so a thread waiting on the handle resumes
            // only after the callback has returned.
            _requestCallback?.Invoke(result);

            _manualResetEvent.Set();

        }


        /// <summary>
        /// The result is passed as BeginSend state, so OnSendCallback updates the very object
        /// returned here. RequestStatus stays Idle; a success shows as IsCompleted true with no
        /// ErrorMessage.
        /// </summary>
        public AsyncNetworkConnectionRequestResult SendReq(byte[] data, int offset, int size)
        {
            _manualResetEvent.Reset();
            AsyncNetworkConnectionRequestResult result =
                new AsyncNetworkConnectionRequestResult()
                {
                    AsyncWaitHandle = _manualResetEvent
                };

            try
            {
                IAsyncResult r =
                    _socket.BeginSend(data, offset, size, SocketFlags.None,
                        new AsyncCallback(OnSendCallback), result);

                result.IsCompleted = r.IsCompleted;
                result.CompletedSynchronously = r.CompletedSynchronously;
            }
            catch(Exception ex)
            {
                // A start failure sets the event at once so that waiters on AsyncWaitHandle
                // return.
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
                _manualResetEvent.Set();
            }

            return result;
        }



        private void OnSendCallback(IAsyncResult ar)
        {
            AsyncNetworkConnectionRequestResult result =
                ar.AsyncState as AsyncNetworkConnectionRequestResult;

            try
            {
                _socket.EndSend(ar);

                // Reached only when EndSend did not throw; on failure the handler fills in just
                // the error fields.
                result.IsCompleted = true;
            }
            catch (Exception ex)
            {
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
            }
            // Set after the fields are written, so waiters see the final values.
            _manualResetEvent.Set();
        }


        /// <summary>
        /// Callback variant: the same result object is passed to OnSendRequestCallback, which fills in
        /// the final status.
        /// </summary>
        public AsyncNetworkConnectionRequestResult SendReq(byte[] data, int offset, int size,
            AsyncNetworkConnectionRequestCallback callback, object state)
        {
            // Overwrites the stored callback that ConnectReq and SendFileReq also use.
            _requestCallback = callback;
            _manualResetEvent.Reset();

            AsyncNetworkConnectionRequestResult result =
                new AsyncNetworkConnectionRequestResult()
                {
                    AsyncState = state,
                    AsyncWaitHandle = _manualResetEvent
                };

            try
            {
                // Pending is set before the send starts, so a completion on another thread is
                // not overwritten.
                result.RequestStatus = RequestStatus.Pending;
                IAsyncResult r =
                    _socket.BeginSend(data, offset, size, SocketFlags.None,
                        new AsyncCallback(OnSendRequestCallback), result);

                // Copies the completion flags only when the send had already finished; otherwise
                // OnSendRequestCallback sets them.
                if (r.IsCompleted)
                {
                    result.IsCompleted = true;
                    result.CompletedSynchronously = r.CompletedSynchronously;
                }
            }
            catch (Exception ex)
            {
                result.RequestStatus = RequestStatus.SendFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
                _manualResetEvent.Set();
            }
            return result;
        }


        /// <summary>
        /// Marks SendSucceeded or SendFailed on the caller's own result, invokes the stored
        /// callback and then releases the shared wait handle.
        /// </summary>
        private void OnSendRequestCallback(IAsyncResult ar)
        {
            AsyncNetworkConnectionRequestResult result =
                ar.AsyncState as AsyncNetworkConnectionRequestResult;


            try
            {

                _socket.EndSend(ar);

                result.RequestStatus = RequestStatus.SendSucceeded;
                result.IsCompleted = true;

            }
            catch (Exception ex)
            {
                result.RequestStatus = RequestStatus.SendFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
            }

            _requestCallback?.Invoke(result);
            _manualResetEvent.Set();
        }

        /// <summary>
        /// Reads the file into a buffer of SendBufferSize bytes and finishes each chunk's send
        /// before the next read. Example: with SendBufferSize 8192, a 20000-byte file goes out as
        /// sends of 8192, 8192 and 3616 bytes. It returns false if the file cannot be opened or
        /// read or if any chunk fails; an empty file sends nothing and returns true.
        /// </summary>
        public bool SendFile(string filePathName)
        {
            if (!Connected)
                return false;

            bool success = true;
            try
            {
                using (FileStream s = File.OpenRead(filePathName))
                {
                    byte[] buffer = new byte[_socket.SendBufferSize];
                    int bytesRead = 0;
                    while ((bytesRead = s.Read(buffer, 0, buffer.Length)) != 0)
                    {
                        try
                        {
                            // The one buffer is reused for every chunk, so each send has to end
                            // before the next Read overwrites it.
                            IAsyncResult r =
                                _socket.BeginSend(buffer, 0, bytesRead, SocketFlags.None,
                                    null, bytesRead);

                            // EndSend waits for the chunk here and throws when it failed, which
                            // ends the loop below as a failure.
                            _socket.EndSend(r);
                        }
                        catch (Exception ex)
                        {
                            success = false;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Starts BeginSendFile, blocks on _sendFileResetEvent until FileSendCallback signals and
        /// then returns the flag that callback stored. If BeginSendFile throws, the wait is skipped
        /// and the result is false.
        /// </summary>
        public bool SendFile2(string filePathName)
        {
            if (!Connected)
                return false;
            bool ret = true;

            // Reset before the start so that WaitOne cannot return on a signal left by an earlier
            // call.
            _sendFileResetEvent.Reset();
            try
            {
                _socket.BeginSendFile(filePathName, new AsyncCallback(FileSendCallback), _socket);
                _sendFileResetEvent.WaitOne();
                ret = _sendFileSucceeded;

            }
            catch (Exception ex)
            {
                ret = false;

            }
            return ret;
        }

        /// <summary>
        /// Records whether EndSendFile succeeded and always releases SendFile2.
        /// </summary>
        private void FileSendCallback(IAsyncResult ar)
        {
            try
            {
                ((Socket) ar.AsyncState).EndSendFile(ar);
                _sendFileSucceeded = true;
            }
            catch (Exception)
            {
                _sendFileSucceeded = false;
            }
            _sendFileResetEvent.Set();
        }

        /// <summary>
        /// Fully synchronous variant: Socket.SendFile with no pre- or post-buffers and the
        /// UseKernelApc option; any exception it throws becomes a false return.
        /// </summary>
        public bool SendFile3(string filePathName)
        {
            if (!Connected)
                return false;

            bool ret = true;
            try
            {
                _socket.SendFile(filePathName, null, null,
                    TransmitFileOptions.UseKernelApc);
            }
            catch (Exception ex)
            {
                ret = false;
            }
            return ret;
        }


        /// <summary>
        /// Follows the callback SendReq pattern: status Pending before the start, the result passed
        /// as state, and SendFailed with the event set when the start throws.
        /// </summary>
        public AsyncNetworkConnectionRequestResult SendFileReq(string filePathName,
            AsyncNetworkConnectionRequestCallback callback, object state)
        {
            _requestCallback = callback;
            _manualResetEvent.Reset();


            AsyncNetworkConnectionRequestResult result =
                new AsyncNetworkConnectionRequestResult()
                {
                    AsyncState = state,
                    AsyncWaitHandle = _manualResetEvent
                };

            try
            {
                result.RequestStatus = RequestStatus.Pending;
                IAsyncResult r = _socket.BeginSendFile(filePathName,
                    new AsyncCallback(OnSendFileCallback), result);
                if (r.IsCompleted)
                {
                    result.IsCompleted = true;
                    result.CompletedSynchronously = r.CompletedSynchronously;
                }
            }
            catch(Exception ex)
            {
                result.RequestStatus = RequestStatus.SendFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
                _manualResetEvent.Set();
            }

            return result;
        }

        /// <summary>
        /// EndSendFile decides between SendSucceeded and SendFailed, and the stored callback runs
        /// before the shared event is set.
        /// </summary>
        private void OnSendFileCallback(IAsyncResult ar)
        {

            AsyncNetworkConnectionRequestResult result =
                ar.AsyncState as AsyncNetworkConnectionRequestResult;

            try
            {
                _socket.EndSendFile(ar);
             
                result.RequestStatus = RequestStatus.SendSucceeded;
                result.IsCompleted = true;
            }
            catch (Exception ex)
            {
                result.RequestStatus = RequestStatus.SendFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
            }
            _requestCallback?.Invoke(result);
            _manualResetEvent.Set();
        }

        /// <summary>
        /// Receives into data starting at offset on the receive event, so it can overlap a send.
        /// RequestStatus stays Idle: after the handle is signaled, BytesRead above 0 with
        /// IsCompleted true means data arrived, while BytesRead 0 with no ErrorMessage means the
        /// peer closed.
        /// </summary>
        public AsyncNetworkConnectionRequestResult ReceiveReq(byte[] data,
            int offset, int size)
        {

            _receiveManualResetEvent.Reset();
            AsyncNetworkConnectionRequestResult result =
                new AsyncNetworkConnectionRequestResult()

                {
                    AsyncWaitHandle=_receiveManualResetEvent
                };

            try
            {
                IAsyncResult r = _socket.BeginReceive(data,
                    offset, size, SocketFlags.None,
                    new AsyncCallback(OnReceiveCallback), state: result);


                result.IsCompleted = r.IsCompleted;
                result.CompletedSynchronously =
                    r.CompletedSynchronously;

            }
            catch (Exception ex)
            {
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
                // Set on a start failure so that a waiter on AsyncWaitHandle is released.
                _receiveManualResetEvent.Set();
            }
            return result;
        }

        private void OnReceiveCallback(IAsyncResult ar)
        {
            AsyncNetworkConnectionRequestResult result =
                ar.AsyncState as AsyncNetworkConnectionRequestResult;
            try
            {
                result.BytesRead = _socket.EndReceive(ar);
                // EndReceive returns 0 when the peer has shut down its sending side; a positive
                // count is data placed in the caller's buffer from offset on. Example: a 1024-byte
                // request that gets 300 bytes leaves BytesRead at 300 and fills data[offset]
                // through data[offset+299].
                if (result.BytesRead > 0)
                {
                    result.IsCompleted = true;
                }
                else
                {
                    // The socket is not disposed here, so Close still has to be called after the
                    // peer closes.
                    Connected = false;
                }
            }
            catch (Exception ex)
            {
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
            }
            _receiveManualResetEvent.Set();
        }


        /// <summary>
        /// Stores its callback in _receiveRequestCallback and uses the receive event, so it does
        /// not disturb an outstanding connect or send.
        /// </summary>
        public AsyncNetworkConnectionRequestResult ReceiveReq(byte[] data,
            int offset, int size,
            AsyncNetworkConnectionRequestCallback callback, object state)
        {
            _receiveRequestCallback = callback;
            _receiveManualResetEvent.Reset();


            AsyncNetworkConnectionRequestResult result =
                new AsyncNetworkConnectionRequestResult()
                {
                    AsyncState = state,
                    AsyncWaitHandle = _receiveManualResetEvent
                };

            try
            {
               

                result.RequestStatus = RequestStatus.Pending;
                IAsyncResult r = _socket.BeginReceive(data,
                    offset, size, SocketFlags.None,
                    new AsyncCallback(OnReceiveRequestCallback), result);

                // BytesRead is set on this result by OnReceiveRequestCallback.
                if (r.IsCompleted)
                {
                    result.IsCompleted = true;
                    result.CompletedSynchronously = r.CompletedSynchronously;
                }

            }
            catch (Exception ex)
            {
                result.RequestStatus = RequestStatus.ReceiveFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;
                _receiveManualResetEvent.Set();
            }
            return result;
        }

        /// <summary>
        /// Sets ReceiveSucceeded for a positive count, Closed with Connected cleared for zero, and
        /// ReceiveFailed on an exception.
        /// </summary>
        private void OnReceiveRequestCallback(IAsyncResult ar)
        {
            AsyncNetworkConnectionRequestResult result =
                ar.AsyncState as AsyncNetworkConnectionRequestResult;

            try
            {
                result.BytesRead = _socket.EndReceive(ar);
                if (result.BytesRead > 0)
                {
                    result.RequestStatus = RequestStatus.ReceiveSucceeded;
                    result.IsCompleted = true;
                }
                else
                {
                    Connected = false;
                    result.RequestStatus = RequestStatus.Closed;
                }
            }
            catch(Exception ex)
            {
                result.RequestStatus = RequestStatus.ReceiveFailed;
                result.ErrorStatus = ex.HResult;
                result.ErrorMessage = ex.Message;

            }
            // A waiter on the receive handle resumes only after this callback has returned.
            _receiveRequestCallback?.Invoke(result);
            _receiveManualResetEvent.Set();
        }


        /// <summary>
        /// Disposes the socket once, also after the peer closed or a connect failed; the
        /// connection cannot be reused afterward because _socket becomes null.
        /// </summary>
        public void Close()
        {
            if (_socket != null)
            {
                try
                {
                    Connected = false;
                    _socket.Dispose();
                    _socket = null;

                }
                catch (Exception ex)
                {

                }
            }
        }

        /// <summary>
        /// Reflects only the Connected flag, so a connection that never connected, or whose peer
        /// closed, reports closed while its socket is still open; for example, a new
        /// TCPClientConnection() returns true before ConnectReq.
        /// </summary>
        public bool IsClosed()
        {
            return !Connected;
        }
    }
}
