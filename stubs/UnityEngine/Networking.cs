// Stand-in for the Unity engine: UnityWebRequest on System.Net.Http, real requests with status, headers, timeout and bodies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler
    {
        internal byte[] bytes = new byte[0];
        public byte[] data => bytes;
        public string text => Encoding.UTF8.GetString(bytes);
    }
    public sealed class DownloadHandlerBuffer : DownloadHandler { public DownloadHandlerBuffer() { } }
    public class UploadHandler { internal byte[] payload; }
    public sealed class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { payload = data; } }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequest webRequest;
        internal override bool Poll() { if (webRequest.task == null || !webRequest.task.IsCompleted) return false; webRequest.Finish(); return true; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress = 0, Success = 1, ConnectionError = 2, ProtocolError = 3, DataProcessingError = 4 }
        static readonly HttpClient follow = new(new SocketsHttpHandler { AllowAutoRedirect = true }) { Timeout = Timeout.InfiniteTimeSpan };
        static readonly HttpClient noRedirect = new(new SocketsHttpHandler { AllowAutoRedirect = false }) { Timeout = Timeout.InfiniteTimeSpan };
        readonly Dictionary<string, string> requestHeaders = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> responseHeaders = new(StringComparer.OrdinalIgnoreCase);
        readonly CancellationTokenSource cancel = new();
        internal Task<(long code, byte[] body, Dictionary<string, string> headers, string error)> task;
        bool finished;
        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public int redirectLimit { get; set; } = 32;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        /// <summary>
        /// isDone, result, responseCode and the response body stay unset until the async operation
        /// is polled and calls Finish, even once the request's task has completed; Unity updates
        /// them without that polling.
        /// </summary>
        public bool isDone => finished;
        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string uri) => new(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };
        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;
        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out var v) ? v : null;
        /// <summary>The engine's URL escaping: UTF-8 percent escapes, with spaces as '+'.</summary>
        public static string EscapeURL(string s) => s == null ? null : Uri.EscapeDataString(s).Replace("%20", "+");

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            // Any nonzero redirectLimit follows redirects up to the HTTP handler's own limit,
            // unlike Unity, which stops after redirectLimit redirects.
            var client = redirectLimit == 0 ? noRedirect : follow;
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (uploadHandler?.payload != null) message.Content = new ByteArrayContent(uploadHandler.payload);
            foreach (var h in requestHeaders)
                if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value)) { message.Content ??= new ByteArrayContent(new byte[0]); message.Content.Headers.Remove(h.Key); message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value); }
            task = Task.Run(async () =>
            {
                try
                {
                    using var reply = await client.SendAsync(message, cancel.Token);
                    var body = await reply.Content.ReadAsByteArrayAsync(cancel.Token);
                    var headers = reply.Headers.Concat(reply.Content.Headers).ToDictionary(h => h.Key, h => string.Join(", ", h.Value), StringComparer.OrdinalIgnoreCase);
                    return ((long)reply.StatusCode, body, headers, (string)null);
                }
                catch (OperationCanceledException) { return (0L, new byte[0], new Dictionary<string, string>(), cancel.IsCancellationRequested && !aborted ? "Request timeout" : "Request aborted"); }
                catch (Exception e) { return (0L, new byte[0], new Dictionary<string, string>(), "Cannot connect to destination host (" + e.GetBaseException().Message + ")"); }
            });
            return op;
        }
        bool aborted;
        internal void Finish()
        {
            if (finished) return;
            finished = true;
            var (code, body, headers, failure) = task.Result;
            responseCode = code; responseHeaders = headers; error = failure;
            if (downloadHandler != null) downloadHandler.bytes = body;
            result = failure != null ? Result.ConnectionError : code >= 400 ? Result.ProtocolError : Result.Success;
            // The error text here holds only the status code, as in "HTTP/1.1 404", where Unity
            // also appends the reason phrase; DataProcessingError is never set by this stub.
            if (result == Result.ProtocolError) error = "HTTP/1.1 " + code;
        }
        public void Abort() { if (finished) return; aborted = true; cancel.Cancel(); }
        public void Dispose() { Abort(); }
    }
}
