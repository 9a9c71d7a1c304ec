// Stand-in for the BestHTTP plug-in: HTTPRequest/HTTPResponse doing the real request over System.Net.Http; callbacks come on the main thread.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace BestHTTP
{
    public enum HTTPMethods { Get, Head, Post, Put, Delete, Patch }

    /// <summary>
    /// This stub never sets Queued or ConnectionTimedOut, so a request goes straight from Initial
    /// to Processing; BestHTTP uses those states for a request waiting for a connection and for a
    /// connect that runs out of time.
    /// </summary>
    public enum HTTPRequestStates { Initial, Queued, Processing, Finished, Error, Aborted, ConnectionTimedOut, TimedOut }

    public delegate void OnRequestFinishedDelegate(HTTPRequest originalRequest, HTTPResponse response);
    public delegate void OnDownloadProgressDelegate(HTTPRequest originalRequest, int downloaded, int downloadLength);

    public class HTTPRequest
    {
        static readonly Dictionary<TimeSpan, HttpClient> clients = new Dictionary<TimeSpan, HttpClient>();   // one per connect timeout

        public Uri Uri { get; private set; }
        public HTTPMethods MethodType { get; private set; }
        public OnRequestFinishedDelegate Callback { get; set; }
        public OnDownloadProgressDelegate OnProgress { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(60);
        public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(20);
        public bool DisableCache { get; set; }
        public HTTPRequestStates State { get; private set; }
        public HTTPResponse Response { get; private set; }   // null when the request failed with an exception
        public Exception Exception { get; private set; }

        CancellationTokenSource cancel;

        public HTTPRequest(Uri uri) : this(uri, HTTPMethods.Get, null) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType) : this(uri, methodType, null) { }
        public HTTPRequest(Uri uri, OnRequestFinishedDelegate callback) : this(uri, HTTPMethods.Get, callback) { }
        public HTTPRequest(Uri uri, HTTPMethods methodType, OnRequestFinishedDelegate callback)
        {
            Uri = uri;
            MethodType = methodType;
            Callback = callback;
        }

        // No response cache is kept by the stand-in; the flag is held only.
        public void SetDisableCache(bool disable) { DisableCache = disable; }

        // Starts the request; Callback (and OnProgress) are called later on the main thread.
        public HTTPRequest Send()
        {
            PluginRunner.Ensure();
            State = HTTPRequestStates.Processing;
            cancel = new CancellationTokenSource();
            Task.Run(() => Run(cancel.Token));
            return this;
        }

        public void Abort()
        {
            if (cancel != null && State == HTTPRequestStates.Processing)
                cancel.Cancel();
        }

        static HttpClient ClientFor(TimeSpan connectTimeout)
        {
            lock (clients)
            {
                HttpClient c;
                if (!clients.TryGetValue(connectTimeout, out c))
                    clients[connectTimeout] = c = new HttpClient(new SocketsHttpHandler { ConnectTimeout = connectTimeout }) { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
                return c;
            }
        }

        async Task Run(CancellationToken token)
        {
            HTTPRequestStates state;
            HTTPResponse response = null;
            Exception error = null;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeout.CancelAfter(Timeout);
                try
                {
                    var method = new HttpMethod(MethodType.ToString().ToUpperInvariant());
                    using (var message = new HttpRequestMessage(method, Uri))
                    using (HttpResponseMessage reply = await ClientFor(ConnectTimeout).SendAsync(message, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        var headers = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
                        foreach (var h in reply.Headers.Concat(reply.Content.Headers))
                            headers[h.Key] = h.Value.ToList();
                        int length = (int)(reply.Content.Headers.ContentLength ?? -1);
                        var data = new MemoryStream();
                        using (Stream body = await reply.Content.ReadAsStreamAsync(timeout.Token).ConfigureAwait(false))
                        {
                            var buf = new byte[16384];
                            int n;
                            while ((n = await body.ReadAsync(buf, 0, buf.Length, timeout.Token).ConfigureAwait(false)) > 0)
                            {
                                data.Write(buf, 0, n);
                                int got = (int)data.Length;
                                if (OnProgress != null)
                                    PluginRunner.Post(() => { if (OnProgress != null) OnProgress(this, got, length); });
                            }
                        }
                        response = new HTTPResponse((int)reply.StatusCode, reply.ReasonPhrase, headers, data.ToArray());
                        state = HTTPRequestStates.Finished;
                    }
                }
                catch (OperationCanceledException e) when (token.IsCancellationRequested)
                {
                    error = e;
                    state = HTTPRequestStates.Aborted;
                }
                catch (OperationCanceledException e)
                {
                    error = new TimeoutException("request timed out", e);
                    state = HTTPRequestStates.TimedOut;
                }
                catch (Exception e)
                {
                    error = e;
                    state = HTTPRequestStates.Error;
                }
            }
            PluginRunner.Post(() =>
            {
                Response = response;
                Exception = error;
                State = state;
                if (Callback != null)
                    Callback(this, response);
            });
        }
    }

    public class HTTPResponse
    {
        public int StatusCode { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// Only 200 to 299 count as success in this stub, while BestHTTP's IsSuccess also counts
        /// 304 (Not Modified).
        /// </summary>
        public bool IsSuccess { get { return StatusCode >= 200 && StatusCode < 300; } }
        public Dictionary<string, List<string>> Headers { get; private set; }
        public byte[] Data { get; private set; }
        public string DataAsText { get { return Data == null ? null : System.Text.Encoding.UTF8.GetString(Data); } }

        internal HTTPResponse(int statusCode, string message, Dictionary<string, List<string>> headers, byte[] data)
        {
            StatusCode = statusCode;
            Message = message;
            Headers = headers;
            Data = data;
        }

        public List<string> GetHeaderValues(string name)
        {
            List<string> values;
            return Headers.TryGetValue(name, out values) ? values : null;
        }

        public string GetFirstHeaderValue(string name)
        {
            var values = GetHeaderValues(name);
            return values != null && values.Count > 0 ? values[0] : null;
        }
    }
}
