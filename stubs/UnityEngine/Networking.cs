// Stand-in for the Unity engine: UnityWebRequest doing real HTTP through System.Net.Http.
// Completion and streamed chunks reach the caller on the main thread, during a frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class DownloadHandler : IDisposable
    {
        private readonly MemoryStream buffer = new MemoryStream();
        public string text => Encoding.UTF8.GetString(buffer.ToArray());
        protected virtual bool ReceiveData(byte[] data, int dataLength) { buffer.Write(data, 0, dataLength); return true; }
        protected virtual void CompleteContent() { }
        internal bool Receive(byte[] data, int length) => ReceiveData(data, length);
        internal void Complete() => CompleteContent();
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public abstract class DownloadHandlerScript : DownloadHandler
    {
        protected DownloadHandlerScript() { }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] payload;
        public string contentType { get; set; }
        public void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { payload = data; }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        private static readonly HttpClient Http = new HttpClient(new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(1) }) { Timeout = Timeout.InfiniteTimeSpan };
        private static readonly HashSet<Task> Sending = new HashSet<Task>();
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private UnityWebRequestAsyncOperation operation;
        private bool aborted, disposed;

        public UnityWebRequest(string url, string method) : this(url, method, new DownloadHandlerBuffer(), null) { }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; }
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET");

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // A second call returns the first operation, whereas Unity throws
            // InvalidOperationException when a request is sent again.
            if (operation != null) return operation;
            operation = new UnityWebRequestAsyncOperation();
            if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            var task = Task.Run(Run);
            lock (Sending) Sending.Add(task);
            task.ContinueWith(done => { lock (Sending) Sending.Remove(done); });
            return operation;
        }

        /// <summary>For the host as it ends: lets the requests already sent finish, waiting at most the given time.</summary>
        public static void WaitForSent(TimeSpan limit)
        {
            Task[] sent;
            lock (Sending) sent = Sending.ToArray();
            Task.WaitAll(sent, limit);
        }

        private async Task Run()
        {
            Result outcome;
            long code = 0;
            string message = null;
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler?.payload != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.payload);
                    if (!string.IsNullOrEmpty(uploadHandler.contentType)) request.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var header in headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        request.Content ??= new ByteArrayContent(Array.Empty<byte>());
                        request.Content.Headers.Remove(header.Key);
                        request.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                code = (long)response.StatusCode;
                using var stream = await response.Content.ReadAsStreamAsync(cancel.Token);
                var chunk = new byte[8192];
                int read;
                while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancel.Token)) > 0)
                {
                    var copy = new byte[read];
                    Array.Copy(chunk, copy, read);
                    // The bool from Receive is ignored, so a script handler whose ReceiveData
                    // returns false does not stop the download as it does in Unity.
                    World.Post(() => { if (!aborted && !disposed) downloadHandler?.Receive(copy, copy.Length); });
                }
                outcome = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                if (outcome == Result.ProtocolError) message = $"HTTP/1.1 {code} {response.ReasonPhrase}";
            }
            catch (OperationCanceledException)
            {
                outcome = Result.ConnectionError;
                message = aborted ? "Request aborted" : "Request timeout";
            }
            catch (Exception e) when (e is HttpRequestException || e is IOException)
            {
                outcome = Result.ConnectionError;
                message = "Cannot connect to destination host";
            }
            World.Post(() => Finish(outcome, code, message));
        }

        private void Finish(Result outcome, long code, string message)
        {
            if (isDone) return;
            if (disposed) { isDone = true; return; }
            responseCode = code;
            result = outcome;
            error = message;
            isDone = true;
            if (!aborted && !disposed) downloadHandler?.Complete();
            operation?.Finish();
        }

        public void Abort()
        {
            if (isDone || aborted) return;
            aborted = true;
            cancel.Cancel();
        }

        /// <summary>
        /// Only marks the request as disposed and cancels it if it is still running. The download
        /// and upload handlers are not disposed, unlike Unity, which by default disposes them with
        /// the request.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            if (!isDone) cancel.Cancel();
        }
    }
}
