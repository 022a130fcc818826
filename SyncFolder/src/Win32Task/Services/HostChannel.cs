/*
 * Turns one connected StreamSocket into a two-way message channel. Each message is framed as a
 * 32-bit byte count followed by that many UTF-8 bytes. The constructor starts two background
 * tasks. The sender drains a locked queue whenever SendMessage signals it, or every 5 seconds. The
 * receiver reads frames and raises OnChannelMessageReceived for each one. Close, or a task
 * stopping on its own, runs SetIdle, which clears the queue, cancels both loops and disposes the
 * socket. OnChannelDisconnected fires only from a task that ends while the state is still Active.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using SyncFolder.Win32Task.Helpers;


namespace SyncFolder.Win32Task.Services
{
    public class HostChannel
    {
        /// <summary>
        /// Active from construction until SetIdle runs. The tasks read it to decide whether to
        /// raise OnChannelDisconnected, and SendMessage reads it to decide whether to wake the
        /// sender.
        /// </summary>
        public enum ChannelState
        {
            Idle,
            Active
        }

        public event EventHandler<MessageReceivedEventArgs> OnChannelMessageReceived;
        /// <summary>
        /// Raised with null args by a task that ends while State is still Active, so a Close, which
        /// sets Idle first, normally raises none.
        /// </summary>
        public event EventHandler<EventArgs> OnChannelDisconnected;

        private Windows.Networking.Sockets.StreamSocket _clientSocket;
        private byte[] _clientData = new byte[cReceiveBufferSize];
        /// <summary>
        /// Upper bound on each LoadAsync call when ReadMessageBytesAsync reads a message body.
        /// </summary>
        private const int cReceiveBufferSize = 16000;

        /// <summary>
        /// Shared by SendMessage, SetIdle and the sender task; every access locks the queue object
        /// itself.
        /// </summary>
        private Queue<string> _messageQueue = new Queue<string>();
        /// <summary>
        /// Auto-reset, so each Set releases one WaitOne in the sender.
        /// </summary>
        private AutoResetEvent _messageQueueEvent = new AutoResetEvent(false);

        private CancellationTokenSource _socketReceiveCancelTokenSource;
        private CancellationTokenSource _socketSendCancelTokenSource;

        public ChannelState State { get; private set; }

        public class MessageReceivedEventArgs : EventArgs
        {
            public string Message { get; set; }
        }

        /// <summary>
        /// Takes over the connected socket and starts both tasks immediately, so handlers should be
        /// attached right after construction; messages can be raised as soon as the receiver runs.
        /// </summary>
        public HostChannel(StreamSocket clientSocket)
        {
            State = ChannelState.Active;
            _clientSocket = clientSocket;
            StartClientSocketTasks();
        }

        /// <summary>
        /// Shuts down through SetIdle and may be called more than once; queued messages are
        /// discarded, not flushed.
        /// </summary>
        public void Close()
        {
            SetIdle();
        }

        /// <summary>
        /// Queues the message for the sender task and returns without waiting. While Idle the
        /// message is still queued, but the sender is not woken.
        /// </summary>
        public void SendMessage(string message)
        {
            lock (_messageQueue)
            {
                _messageQueue?.Enqueue(message);
                ConditionalFileLogger.Log($"HostChannel - Outgoing message request queued");
                if (State == ChannelState.Active)
                    _messageQueueEvent.Set(); // wake up outgoing task
            }
        }

        /// <summary>
        /// The order matters. State becomes Idle first so that exiting tasks skip
        /// OnChannelDisconnected; then the queue is emptied, both tokens are cancelled, and the
        /// socket is disposed and nulled. The cancellation and null checks let a repeated call skip
        /// work already done.
        /// </summary>
        private void SetIdle()
        {
            ConditionalFileLogger.Log("HostChannel.SetIdle called");
            State = ChannelState.Idle;

            lock (_messageQueue)
                _messageQueue.Clear();

            if (_socketSendCancelTokenSource != null && !_socketSendCancelTokenSource.IsCancellationRequested)
            {
                ConditionalFileLogger.Log($"HostChannel - Cancel socket sender task");
                _socketSendCancelTokenSource.Cancel();
                // Without this Set, the sender would only see the cancellation after its WaitOne
                // times out, up to 5 s later.
                _messageQueueEvent.Set(); // wake up outgoing task
            }
      
            if (_socketReceiveCancelTokenSource != null && !_socketReceiveCancelTokenSource.IsCancellationRequested)
            {
                ConditionalFileLogger.Log($"HostChannel - Cancel socket receiver task");
                // The receiver checks this token only between messages; a read already waiting in
                // LoadAsync is not given the token.
                _socketReceiveCancelTokenSource.Cancel();
            }

            if (_clientSocket != null)
            {
                _clientSocket.Dispose();
                _clientSocket = null;
            }
            ConditionalFileLogger.Log("HostChannel.SetIdle exit");
        }

        /// <summary>
        /// Starts both loops as tasks that are never awaited; StartNew with an async lambda yields
        /// a Task&lt;Task&gt;. The token passed to StartNew only prevents a start that is already
        /// cancelled, so each loop checks its token itself.
        /// </summary>
        private void StartClientSocketTasks()
        {
            // Async, non-blocking outgoing task
            _socketSendCancelTokenSource = new CancellationTokenSource();
            // Captured by the sender lambda. True means the stop came from SetIdle, so the task
            // must not call SetIdle again.
            bool wasCancelled = false;

            Task.Factory.StartNew<Task>(async () =>
            {
                ConditionalFileLogger.Log($"HostChannel - Socket sender task started");

                using (DataWriter dataWriter = new DataWriter(_clientSocket.OutputStream))
                {

                    // Clears a Set left over from before the task ran. No message is lost, because
                    // the loop drains the queue before its first wait.
                    _messageQueueEvent.Reset();

                    while (true)
                    {
                        if (_socketSendCancelTokenSource.Token.IsCancellationRequested)
                        {
                            wasCancelled = true;
                            break;
                        }

                        // Messages are copied out under the lock and written outside it, so
                        // SendMessage is not held up by socket writes.
                        var queuedMessages = new List<string>();

                        lock (_messageQueue)
                        {
                            while (_messageQueue.Count > 0)
                            {
                                queuedMessages.Add(_messageQueue.Dequeue());
                            }
                        }

                        if (queuedMessages.Count > 0)
                        {
                            ConditionalFileLogger.Log($"HostChannel - Send {queuedMessages.Count} outgoing message(s)");
                            try
                            {
                                foreach (var message in queuedMessages)
                                {
                                    // The prefix is the UTF-8 byte count, not the character count;
                                    // for "hé" it is 3, because é takes two bytes. The receiver
                                    // reads it with DataReader's matching default encoding and
                                    // byte order.
                                    uint messageSize = (uint)Encoding.UTF8.GetByteCount(message);
                                    dataWriter.WriteUInt32(messageSize);
                                    dataWriter.WriteString(message);
                                    // Each message is stored and flushed on its own before the
                                    // next one is written.
                                    await dataWriter.StoreAsync();
                                    await dataWriter.FlushAsync();
                                }
                            }
                            catch (Exception sendEx)
                            {
                                ConditionalFileLogger.Log($"HostChannel - Exception when sending message, Exception: {sendEx.Message}. Force socket connection to close");
                                // A send failure closes the channel. Cancelling the receiver makes
                                // its loop stop at the next check. After an explicit Close the
                                // channel is idle and no disconnect is raised.
                                if (State == ChannelState.Active)
                                    OnChannelDisconnected?.Invoke(this, null);
                                // Leaves State and the socket alone here; SetIdle runs after the
                                // loop because wasCancelled stays false.
                                _socketReceiveCancelTokenSource.Cancel();
                                break;
                            }
                        }

                        // Sleeps until SendMessage or SetIdle sets the event, or until 5 s pass,
                        // then loops to recheck cancellation and the queue.
                        _messageQueueEvent.WaitOne(5000);
                    }
                }
   
                if (!wasCancelled)
                    SetIdle();

                ConditionalFileLogger.Log($"HostChannel - Socket sender task stopped");
            }, _socketSendCancelTokenSource.Token);


            // Async, non-blocking incoming task
            _socketReceiveCancelTokenSource = new CancellationTokenSource();
            Task.Factory.StartNew<Task>(async () =>
            {
                ConditionalFileLogger.Log($"HostChannel - Socket receiver task started");
                bool receiverWasCancelled = false;
                using (DataReader dataReader = new DataReader(_clientSocket.InputStream))
                {
                    try
                    {
                        bool socketWasClosed = false;
                        while (true)
                        {
                            if (_socketReceiveCancelTokenSource.Token.IsCancellationRequested)
                            {
                                ConditionalFileLogger.Log($"HostChannel - Got cancel request in incoming socket task");
                                receiverWasCancelled = true;
                                break;
                            }

                            // Reads the 4-byte length header; fewer bytes means the stream ended,
                            // for example when the peer closes between messages.
                            uint headerLength = await dataReader.LoadAsync(sizeof(uint));
                            if (headerLength != sizeof(uint))
                            {
                                   // The underlying socket was closed before we were able to read the whole data.
                                   socketWasClosed = true;
                                break;
                            }

                            // The length comes from the peer and is read with DataReader's default
                            // byte order, mirroring WriteUInt32 in the sender.
                            uint messageLength = dataReader.ReadUInt32();

                            byte[] messageBytes = await ReadMessageBytesAsync(dataReader, messageLength);
                            if (messageBytes == null)
                            {
                                   // The underlying socket was closed before we were able to read the whole data.
                                   socketWasClosed = true;
                                break;
                            }

                            string message = Encoding.UTF8.GetString(messageBytes);
                            // A zero-length frame decodes to an empty string and is treated as a
                            // closed socket, so it ends the receiver instead of raising an event.
                            if (message == null || message.Length == 0)
                            {
                                // The underlying socket was closed before we were able to read the whole data.
                                socketWasClosed = true;
                                break;
                            }
                            else
                            {
                                // Invoked on the receiver task, once per frame in arrival order;
                                // the next frame is not read until the handlers return.
                                OnChannelMessageReceived?.Invoke(this, new MessageReceivedEventArgs { Message = message });
                            }
                        }

                        if (socketWasClosed)
                            ConditionalFileLogger.Log($"HostChannel - Socket has been closed");
                    }
                    catch (Exception ex)
                    {
                        // Catches exceptions from the reads and also from OnChannelMessageReceived
                        // handlers, so a throwing handler ends the receiver as well.
                        ConditionalFileLogger.Log($"HostChannel - Exception in incoming socket task, Exception: {ex.Message}");
                    }

                    if (State == ChannelState.Active)
                        OnChannelDisconnected?.Invoke(this, null);
                }

                // Only a stop not caused by the cancel token shuts the channel down from here.
                if (!receiverWasCancelled)
                    SetIdle();

                ConditionalFileLogger.Log($"HostChannel - Socket receiver task stopped");
            }, _socketReceiveCancelTokenSource.Token);
        }

        /// <summary>
        /// Reads exactly messageLength bytes in chunks of at most cReceiveBufferSize and returns
        /// them joined, or null if the stream ends early. For example, 40000 bytes load as 16000,
        /// 16000 and 8000. A length of 0 skips the loop and returns an empty array.
        /// </summary>
        private static async Task<byte[]> ReadMessageBytesAsync(DataReader dataReader, uint messageLength)
        {
            using (var buffer = new System.IO.MemoryStream())
            {
                uint remaining = messageLength;
                while (remaining > 0)
                {
                    uint chunkLength = Math.Min(remaining, (uint)cReceiveBufferSize);
                    uint loadedLength = await dataReader.LoadAsync(chunkLength);
                    if (loadedLength != chunkLength)
                        return null;

                    byte[] chunk = new byte[chunkLength];
                    dataReader.ReadBytes(chunk);
                    buffer.Write(chunk, 0, chunk.Length);
                    remaining -= chunkLength;
                }
                return buffer.ToArray();
            }
        }

    }
}
