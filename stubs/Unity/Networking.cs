// Stand-in for UnityEngine.Networking: UnityWebRequest and its handlers, doing real HTTP through
// HttpClient (file:// URLs read the local file). Not Unity's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityStandIn;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient client = new HttpClient();
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        long code;
        internal string method = "GET";

        public UnityWebRequest(string url) { this.url = url; }

        public string url { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public string error { get; private set; }
        public bool isDone { get; private set; }
        public long responseCode => Interlocked.Read(ref code);
        public float downloadProgress => downloadHandler?.progress ?? 0f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerBuffer() };

        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri)
        {
            method = "POST",
            downloadHandler = new DownloadHandlerBuffer(),
            uploadHandler = formData == null ? null : new UploadHandlerRaw(formData.data) { contentType = "application/x-www-form-urlencoded" },
        };

        public static UnityWebRequest Delete(string uri) => new UnityWebRequest(uri) { method = "DELETE" };

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        /// <summary>
        /// Each call sends the request again; Unity throws if a request is sent a second time.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation();
            Task.Run(() => Run(operation));
            return operation;
        }

        /// <summary>Does the request off the main thread; the outcome lands on the main thread, as in Unity.</summary>
        async Task Run(AsyncOperation operation)
        {
            Result outcome;
            string message = null;
            try
            {
                var uri = new Uri(url);
                if (uri.IsFile)
                {
                    using var file = File.OpenRead(uri.LocalPath);
                    Interlocked.Exchange(ref code, 200);
                    await Receive(file, file.Length);
                    outcome = Result.Success;
                }
                else
                {
                    using var request = new HttpRequestMessage(new HttpMethod(method), uri);
                    if (uploadHandler != null)
                    {
                        request.Content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                        if (uploadHandler.contentType != null)
                            request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(uploadHandler.contentType);
                    }
                    foreach (var header in headers)
                    {
                        if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            if (request.Content != null)
                                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(header.Value);
                        }
                        else
                            request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                    using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel.Token);
                    Interlocked.Exchange(ref code, (long)response.StatusCode);
                    using var body = await response.Content.ReadAsStreamAsync(cancel.Token);
                    await Receive(body, response.Content.Headers.ContentLength);
                    outcome = response.IsSuccessStatusCode ? Result.Success : Result.ProtocolError;
                    if (!response.IsSuccessStatusCode)
                        message = $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}";
                }
            }
            catch (Exception)
            {
                // Any failure, including a local file error or a download handler's write error,
                // is reported as a connection error; Unity reports a download handler's failure as
                // DataProcessingError.
                outcome = Result.ConnectionError;
                message = cancel.IsCancellationRequested ? "Request aborted" : "Cannot connect to destination host";
            }
            Engine.Post(() =>
            {
                result = outcome;
                error = message;
                isDone = true;
                if (downloadHandler != null)
                    downloadHandler.isDone = true;
                operation.Complete();
            });
        }

        Task Receive(Stream body, long? length) =>
            downloadHandler != null ? downloadHandler.Receive(body, length, cancel.Token) : body.CopyToAsync(Stream.Null, cancel.Token);

        public void Abort() => cancel.Cancel();

        /// <summary>
        /// Empty here; Unity's Dispose frees the request's native resources and disposes its
        /// handlers.
        /// </summary>
        public void Dispose() { }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri) { downloadHandler = new DownloadHandlerTexture() };
    }

    public class UploadHandler
    {
        internal byte[] data;
        internal string contentType;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        internal volatile float progress;
        internal byte[] data;

        public string text => data == null ? "" : Encoding.UTF8.GetString(data);
        public bool isDone { get; internal set; }

        /// <summary>Progress reaches 1 only once every byte has been taken.</summary>
        internal virtual async Task Receive(Stream body, long? length, CancellationToken token)
        {
            var buffer = new MemoryStream();
            await Copy(body, buffer, length, token);
            data = buffer.ToArray();
            progress = 1f;
        }

        protected async Task Copy(Stream from, Stream to, long? length, CancellationToken token)
        {
            var chunk = new byte[81920];
            long received = 0;
            int n;
            while ((n = await from.ReadAsync(chunk, 0, chunk.Length, token)) > 0)
            {
                await to.WriteAsync(chunk, 0, n, token);
                received += n;
                if (length > 0)
                    progress = Math.Min(0.99f, (float)received / length.Value);
            }
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Writes the body to a file, making its folder.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;

        public DownloadHandlerFile(string path) { this.path = path; }

        internal override async Task Receive(Stream body, long? length, CancellationToken token)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            using (var file = File.Create(path))
                await Copy(body, file, length, token);
            progress = 1f;
        }
    }

    /// <summary>Reads the texture's size from a PNG; other data gives no texture.</summary>
    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        /// <summary>
        /// Only a PNG's width and height are read, from its header; Unity decodes PNG and JPG data
        /// into the texture's pixels.
        /// </summary>
        public Texture2D texture
        {
            get
            {
                if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
                    return null;
                int Read(int at) => (data[at] << 24) | (data[at + 1] << 16) | (data[at + 2] << 8) | data[at + 3];
                return new Texture2D(Read(16), Read(20));
            }
        }
    }
}
