// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity engine): real HTTP through HttpClient
// on a background task; the request completes on the main thread during a frame (MediaRunner), so
// isDone, result and the operation's completion show up in frames as in Unity. Failures are
// reported with Unity's results and messages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    /// <summary>
    /// Unity's DownloadHandler also exposes data and isDone, and DownloadHandlerScript lets scripts
    /// write their own handler. Here the constructor is internal, so only the two handlers below
    /// can be made.
    /// </summary>
    public class DownloadHandler : IDisposable
    {
        internal long received, expected = -1;
        internal DownloadHandler() { }

        public string text => TextOf();
        internal virtual string TextOf() => throw new NotSupportedException("Raw data access is not supported");

        // Called from the request's background task.
        internal virtual void Begin() { }
        internal virtual void Receive(byte[] buffer, int count) { }
        internal virtual void End(bool aborted) { }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream stream = new MemoryStream();
        public DownloadHandlerBuffer() { }
        internal override void Receive(byte[] buffer, int count) { lock (stream) stream.Write(buffer, 0, count); }
        internal override string TextOf() { lock (stream) return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length); }
    }

    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        FileStream file;
        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path)
        {
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));
            this.path = path;
        }
        internal override void Begin()
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            file = new FileStream(path, FileMode.Create, FileAccess.Write);
        }
        internal override void Receive(byte[] buffer, int count) => file.Write(buffer, 0, count);
        internal override void End(bool aborted)
        {
            file?.Dispose();
            file = null;
            if (aborted && removeFileOnAbort) try { File.Delete(path); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Unity's UnityWebRequest also takes an uploadHandler, request headers through
    /// SetRequestHeader, gives response headers and can be stopped with Abort. None of these exist
    /// here, so a request goes out with no body and no headers of the script's own.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = true, MaxAutomaticRedirections = 32 })
        { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
        static readonly List<UnityWebRequest> inFlight = new List<UnityWebRequest>();

        // What the background task found; applied on the main thread.
        sealed class Outcome { public Result result; public string error; public long code; }

        readonly string url, method;
        UnityWebRequestAsyncOperation op;
        Task<Outcome> task;
        CancellationTokenSource cancel;
        float startedAt;
        bool sent, done, disposed;
        Result state = Result.InProgress;
        /// <summary>
        /// Internal here. In Unity, error and responseCode are public, so scripts read them after
        /// the request ends; a script using this stub cannot.
        /// </summary>
        internal string error;
        internal long responseCode;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        // Seconds; 0 waits for ever.
        public int timeout { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result => state;

        public float downloadProgress
        {
            get
            {
                if (done && state != Result.ConnectionError) return 1f;
                var h = downloadHandler;
                if (!sent || h == null) return 0f;
                long exp = Interlocked.Read(ref h.expected), got = Interlocked.Read(ref h.received);
                return exp > 0 ? Mathf.Clamp01(got / (float)exp) : 0f;
            }
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (disposed) throw new ArgumentNullException("self", "This web request was disposed, so it cannot be sent.");
            if (sent) throw new InvalidOperationException("This web request was sent already; a request is sent only once.");
            sent = true;
            op = new UnityWebRequestAsyncOperation();
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                task = Task.FromResult(new Outcome { result = Result.ConnectionError, error = "The address is not a whole URL." });
            else if (uri.Scheme != "http" && uri.Scheme != "https")
                task = Task.FromResult(new Outcome { result = Result.ConnectionError, error = "Only http and https addresses can be fetched." });
            else
            {
                cancel = new CancellationTokenSource();
                if (timeout > 0) cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
                var handler = downloadHandler;
                var token = cancel.Token;
                task = Task.Run(() => Run(uri, method, handler, token));
            }
            startedAt = Time.realtimeSinceStartup;
            inFlight.Add(this);
            return op;
        }

        static async Task<Outcome> Run(Uri uri, string method, DownloadHandler handler, CancellationToken token)
        {
            bool began = false, aborted = true;
            try
            {
                using var msg = new HttpRequestMessage(new HttpMethod(method), uri);
                using var resp = await client.SendAsync(msg, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                long code = (int)resp.StatusCode;
                if (handler != null)
                {
                    Interlocked.Exchange(ref handler.expected, resp.Content.Headers.ContentLength ?? -1);
                    try { handler.Begin(); began = true; }
                    catch (Exception) { return new Outcome { result = Result.DataProcessingError, error = "The download handler could not take the data.", code = code }; }
                    using var body = await resp.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    var buf = new byte[81920];
                    int n;
                    while ((n = await body.ReadAsync(buf, 0, buf.Length, token).ConfigureAwait(false)) > 0)
                    {
                        try { handler.Receive(buf, n); }
                        catch (Exception) { return new Outcome { result = Result.DataProcessingError, error = "The download handler could not take the data.", code = code }; }
                        Interlocked.Add(ref handler.received, n);
                    }
                }
                aborted = false;
                if (code >= 400)
                    return new Outcome { result = Result.ProtocolError, code = code, error = $"HTTP/{resp.Version.Major}.{resp.Version.Minor} {code} {resp.ReasonPhrase}" };
                return new Outcome { result = Result.Success, code = code };
            }
            catch (OperationCanceledException)
            {
                return new Outcome { result = Result.ConnectionError, error = "No answer came before the request's timeout." };
            }
            catch (HttpRequestException e)
            {
                string why = e.HttpRequestError switch
                {
                    HttpRequestError.NameResolutionError => "The server's host name could not be looked up.",
                    HttpRequestError.SecureConnectionError => "The secure connection to the server could not be set up.",
                    HttpRequestError.ConnectionError when e.InnerException is SocketException se && (se.SocketErrorCode == SocketError.HostNotFound || se.SocketErrorCode == SocketError.TryAgain || se.SocketErrorCode == SocketError.NoData) => "The server's host name could not be looked up.",
                    HttpRequestError.ResponseEnded or HttpRequestError.InvalidResponse => "The server closed the connection without an answer.",
                    _ => "No connection could be made to the server.",
                };
                return new Outcome { result = Result.ConnectionError, error = why };
            }
            catch (Exception)
            {
                return new Outcome { result = Result.ConnectionError, error = "No connection could be made to the server." };
            }
            finally
            {
                if (handler != null && began) try { handler.End(aborted); } catch (Exception) { }
            }
        }

        // Each frame, on the main thread: requests whose task ended, or whose timeout passed on the
        // game's clock, complete.
        internal static void Tick()
        {
            foreach (var r in inFlight.ToArray())
            {
                if (r.task.IsCompleted) r.Finish(r.task.Result);
                else if (r.timeout > 0 && Time.realtimeSinceStartup - r.startedAt >= r.timeout)
                {
                    r.cancel?.Cancel();
                    r.Finish(new Outcome { result = Result.ConnectionError, error = "No answer came before the request's timeout." });
                }
            }
        }

        void Finish(Outcome o)
        {
            inFlight.Remove(this);
            if (done) return;
            done = true;
            state = o.result;
            error = o.error;
            responseCode = o.code;
            op.Complete();
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            // Disposing a request in flight aborts it: it is done, failed.
            if (sent && !done)
            {
                cancel?.Cancel();
                Finish(new Outcome { result = Result.ConnectionError, error = "The request was disposed before it ended." });
            }
            downloadHandler?.Dispose();
        }
    }
}
