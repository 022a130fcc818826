// Stand-in for Windows.ApplicationModel.AppService, the Windows Runtime channel between the helper
// and the store app. Here the channel is JSON lines on the helper's standard input and output:
//   helper -> host message:  {"id":N,"message":{...}}   the host answers {"replyTo":N,"message":{...}}
//   host -> helper request:  {"id":N,"message":{...}}   the helper answers {"replyTo":N,"message":{...}}
// ValueSet values travel as JSON strings, booleans, numbers (whole numbers as Int32 when they fit,
// else Int64) and null. The end of standard input closes the service. Requests and the close are
// raised in the order they came, on the synchronization context that opened the connection (the
// helper's UI thread), where Mono's WinForms lets the helper end its message loop.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus { Success, AppNotInstalled, AppUnavailable, AppServiceUnavailable, Unknown }

    public enum AppServiceResponseStatus { Success, Failure, ResourceLimitsExceeded, Unknown }

    public sealed class AppServiceClosedEventArgs { }

    public sealed class AppServiceDeferral
    {
        /// <summary>
        /// Does nothing in this stub; on Windows, completing the deferral tells the system that the
        /// request handler has finished its asynchronous work.
        /// </summary>
        public void Complete() { }
    }

    public sealed class AppServiceResponse
    {
        public AppServiceResponseStatus Status { get; internal set; }
        public ValueSet Message { get; internal set; }
    }

    public sealed class AppServiceRequest
    {
        private readonly long _id;

        internal AppServiceRequest(long id, ValueSet message)
        {
            _id = id;
            Message = message;
        }

        public ValueSet Message { get; }

        public Task<AppServiceResponseStatus> SendResponseAsync(ValueSet message)
        {
            return Task.FromResult(HostWire.Write(new JObject { ["replyTo"] = _id, ["message"] = HostWire.ToJson(message) })
                ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure);
        }
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request) { Request = request; }

        public AppServiceRequest Request { get; }

        /// <summary>
        /// Each call gives a fresh deferral that holds nothing back, so in this stub
        /// SendResponseAsync works whenever it is called, whether or not a deferral was taken.
        /// </summary>
        public AppServiceDeferral GetDeferral() { return new AppServiceDeferral(); }
    }

    public sealed class AppServiceConnection : IDisposable
    {
        private bool _disposed;

        public string PackageFamilyName { get; set; }
        public string AppServiceName { get; set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;
        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// Always reports Success and ignores PackageFamilyName and AppServiceName in this stub,
        /// unlike Windows, which gives a failing status when the named service cannot be reached.
        /// </summary>
        public Task<AppServiceConnectionStatus> OpenAsync()
        {
            HostWire.Open(this);
            return Task.FromResult(AppServiceConnectionStatus.Success);
        }

        public Task<AppServiceResponse> SendMessageAsync(ValueSet message)
        {
            return HostWire.SendAsync(message);
        }

        /// <summary>
        /// Only stops this connection raising its events, and the wire stays open, unlike Windows,
        /// where disposing closes the connection.
        /// </summary>
        public void Dispose() { _disposed = true; }

        internal void OnRequest(AppServiceRequest request)
        {
            if (!_disposed)
                RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(request));
        }

        internal void OnClosed()
        {
            if (!_disposed)
                ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
        }
    }

    /// <summary>
    /// The JSON-lines wire on standard input and output, shared by the connection and the package
    /// stand-in (which announces app launches on it).
    /// </summary>
    public static class HostWire
    {
        private static readonly object sWriteLock = new object();
        private static readonly ConcurrentDictionary<long, TaskCompletionSource<AppServiceResponse>> sPending =
            new ConcurrentDictionary<long, TaskCompletionSource<AppServiceResponse>>();
        private static TextWriter sOut;
        private static long sNextId;
        private static bool sClosed;
        private static Thread sReader;
        private static SynchronizationContext sContext;

        internal static void Open(AppServiceConnection connection)
        {
            // Only the first opened connection is tied to the wire; a later one in this stub
            // reports Success but never receives requests or the close, unlike Windows, where each
            // connection has its own channel.
            if (sReader != null)
                return;
            sContext = SynchronizationContext.Current;
            sReader = new Thread(() => ReadLoop(connection)) { IsBackground = true, Name = "HostWire reader" };
            sReader.Start();
        }

        public static bool Write(JObject line)
        {
            try
            {
                lock (sWriteLock)
                {
                    if (sOut == null)
                        sOut = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
                    sOut.WriteLine(line.ToString(Formatting.None));
                }
                return true;
            }
            catch (IOException)
            {
                return false;
            }
        }

        internal static Task<AppServiceResponse> SendAsync(ValueSet message)
        {
            var id = Interlocked.Increment(ref sNextId);
            var pending = new TaskCompletionSource<AppServiceResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            sPending[id] = pending;
            if (sClosed || !Write(new JObject { ["id"] = id, ["message"] = ToJson(message) }))
            {
                sPending.TryRemove(id, out _);
                pending.TrySetResult(new AppServiceResponse { Status = AppServiceResponseStatus.Failure, Message = new ValueSet() });
            }
            return pending.Task;
        }

        private static void ReadLoop(AppServiceConnection connection)
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            string line;
            while ((line = input.ReadLine()) != null)
            {
                JObject obj;
                try
                {
                    obj = JObject.Parse(line);
                }
                catch (JsonException)
                {
                    continue;
                }
                var message = FromJson(obj["message"] as JObject);
                if (obj["replyTo"] != null)
                {
                    if (sPending.TryRemove((long)obj["replyTo"], out var pending))
                        pending.TrySetResult(new AppServiceResponse { Status = AppServiceResponseStatus.Success, Message = message });
                }
                else if (obj["id"] != null)
                {
                    var request = new AppServiceRequest((long)obj["id"], message);
                    Raise(() => connection.OnRequest(request));
                }
            }
            sClosed = true;
            foreach (var id in sPending.Keys.ToList())
            {
                if (sPending.TryRemove(id, out var pending))
                    pending.TrySetResult(new AppServiceResponse { Status = AppServiceResponseStatus.Failure, Message = new ValueSet() });
            }
            Raise(connection.OnClosed);
        }

        private static void Raise(Action action)
        {
            if (sContext != null)
                sContext.Post(_ => action(), null);
            else
                action();
        }

        public static JObject ToJson(ValueSet message)
        {
            var obj = new JObject();
            foreach (var pair in message)
                obj[pair.Key] = pair.Value == null ? JValue.CreateNull() : JToken.FromObject(pair.Value);
            return obj;
        }

        public static ValueSet FromJson(JObject obj)
        {
            var message = new ValueSet();
            if (obj == null)
                return message;
            foreach (var property in obj.Properties())
            {
                var value = property.Value;
                switch (value.Type)
                {
                    case JTokenType.Integer:
                        var number = (long)value;
                        message[property.Name] = number >= int.MinValue && number <= int.MaxValue ? (object)(int)number : number;
                        break;
                    case JTokenType.Float: message[property.Name] = (double)value; break;
                    case JTokenType.Boolean: message[property.Name] = (bool)value; break;
                    case JTokenType.Null: message[property.Name] = null; break;
                    default: message[property.Name] = (string)value; break;
                }
            }
            return message;
        }
    }
}

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);
}

namespace Windows.Foundation.Collections
{
    /// <summary>Stand-in for the Windows Runtime property bag sent over app services.</summary>
    public sealed class ValueSet : System.Collections.Generic.Dictionary<string, object> { }
}
