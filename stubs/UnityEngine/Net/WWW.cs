// Stand-in for the engine's WWW: downloads the URL (http/https over System.Net.Http, file:// from disk) in the background.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient();

        volatile bool done;
        byte[] data;
        string failure;

        public WWW(string url)
        {
            this.url = url;
            Task.Run(async () =>
            {
                try
                {
                    var uri = new Uri(url);
                    if (uri.IsFile)
                        data = File.ReadAllBytes(uri.LocalPath);
                    else
                    {
                        using (HttpResponseMessage reply = await client.GetAsync(uri).ConfigureAwait(false))
                        {
                            data = await reply.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                            if (!reply.IsSuccessStatusCode)
                                failure = (int)reply.StatusCode + " " + reply.ReasonPhrase;
                        }
                    }
                }
                catch (Exception e)
                {
                    failure = (e.InnerException ?? e).Message;
                }
                done = true;
            });
        }

        public string url { get; private set; }
        public bool isDone { get { return done; } }
        public string error { get { return done ? failure : null; } }
        public byte[] bytes { get { return done && data != null ? data : new byte[0]; } }
        public string text { get { return System.Text.Encoding.UTF8.GetString(bytes); } }

        /// <summary>
        /// This does nothing here; Unity's Dispose stops a download that is still running and frees
        /// the request.
        /// </summary>
        public void Dispose() { }
    }
}
