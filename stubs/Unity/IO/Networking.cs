// Stand-in for UnityEngine.Networking.UnityWebRequest (Unity engine): real HTTP through HttpClient, finished on the player loop.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler { internal byte[] data; }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] data) { this.data = data; } }

    public class DownloadHandler
    {
        internal byte[] data;
        public string text => data == null ? "" : System.Text.Encoding.UTF8.GetString(data);   // "" with no answer, as Unity
    }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly string url, method;
        readonly List<KeyValuePair<string, string>> headers = new List<KeyValuePair<string, string>>();

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; private set; }   // 0 when no answer came (connection error)

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            var loop = SynchronizationContext.Current;
            Task.Run(async () =>
            {
                // Any failure, from a bad address to a lost connection, leaves code 0 and a null
                // body with no error text, while Unity also fills in error and result.
                long code = 0; byte[] body = null;
                try
                {
                    var msg = new HttpRequestMessage(new HttpMethod(method), url);
                    if (uploadHandler?.data != null) msg.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (var h in headers)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value))
                            (msg.Content ??= new ByteArrayContent(new byte[0])).Headers.TryAddWithoutValidation(h.Key, h.Value);
                    using var resp = await client.SendAsync(msg);
                    code = (long)resp.StatusCode;
                    body = await resp.Content.ReadAsByteArrayAsync();
                }
                catch (Exception) { }
                // Results land on the loop thread, so the game never sees a half-finished request.
                void Finish() { responseCode = code; if (downloadHandler != null) downloadHandler.data = body; op.isDone = true; }
                if (loop != null) loop.Post(_ => Finish(), null); else Finish();
            });
            return op;
        }

        /// <summary>
        /// Does nothing in this stub, whereas Unity's Dispose frees the request's native resources.
        /// </summary>
        public void Dispose() { }
    }
}
