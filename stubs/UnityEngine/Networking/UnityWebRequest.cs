// Stand-in for UnityEngine.Networking.UnityWebRequest and UnityWebRequestAsyncOperation: real HTTP(S) through HttpClient on a background task, file:// read from disk at send; TUM_URL_REDIRECT="PREFIX=>REPLACEMENT[;...]" rewrites URLs, never the licence address.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { this.request = request; }
        public override bool isDone => request.isDone;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        const string LicenceAddress = "https://utility-menu.example/";
        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url, method;
        readonly Dictionary<string, string> headers = new Dictionary<string, string>();
        readonly CancellationTokenSource cancel = new CancellationTokenSource();
        volatile bool done;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int timeout { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => done;

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation(this);
            // A file URL is read at once, so isDone is already true when SendWebRequest returns;
            // in Unity the request completes on a later frame.
            if (!Uri.TryCreate(Redirect(url), UriKind.Absolute, out var uri)) Finish(Result.ConnectionError, 0, "Malformed URL", null);
            else if (uri.IsFile) ReadFile(uri.LocalPath);
            else Task.Run(() => Http(uri));
            return op;
        }

        internal static string Redirect(string url)
        {
            var rules = Environment.GetEnvironmentVariable("TUM_URL_REDIRECT");
            if (string.IsNullOrEmpty(rules) || url.StartsWith(LicenceAddress, StringComparison.OrdinalIgnoreCase)
                || Uri.TryCreate(url, UriKind.Absolute, out var u) && string.Equals(u.Host, new Uri(LicenceAddress).Host, StringComparison.OrdinalIgnoreCase)) return url;
            foreach (var rule in rules.Split(';'))
            {
                int i = rule.IndexOf("=>", StringComparison.Ordinal);
                if (i > 0 && url.StartsWith(rule.Substring(0, i), StringComparison.OrdinalIgnoreCase))
                    return rule.Substring(i + 2) + url.Substring(i);
            }
            return url;
        }

        void ReadFile(string path)
        {
            byte[] body;
            try { body = File.ReadAllBytes(path); }
            catch (Exception e) { Finish(Result.ConnectionError, 0, "Cannot connect to destination host (" + e.Message + ")", null); return; }
            Finish(Result.Success, 200, null, body);
        }

        async Task Http(Uri uri)
        {
            try
            {
                using (var msg = new HttpRequestMessage(new HttpMethod(method), uri))
                {
                    if (uploadHandler != null) msg.Content = new ByteArrayContent(uploadHandler.data);
                    foreach (var h in headers)
                        if (!msg.Headers.TryAddWithoutValidation(h.Key, h.Value)) msg.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    if (timeout > 0) cancel.CancelAfter(timeout * 1000);
                    using (var resp = await client.SendAsync(msg, cancel.Token))
                    {
                        var body = await resp.Content.ReadAsByteArrayAsync();
                        long code = (long)resp.StatusCode;
                        if (code >= 400) Finish(Result.ProtocolError, code, "HTTP/1.1 " + code + " " + resp.ReasonPhrase, body);
                        else Finish(Result.Success, code, null, body);
                    }
                }
            }
            catch (OperationCanceledException) { Finish(Result.ConnectionError, 0, timeout > 0 ? "Request timeout" : "Request aborted", null); }
            catch (Exception e) { Finish(Result.ConnectionError, 0, (e.InnerException ?? e).Message, null); }
        }

        void Finish(Result r, long code, string err, byte[] body)
        {
            result = r; responseCode = code; error = err;
            if (body != null && downloadHandler != null)
            {
                var fail = downloadHandler.Receive(body);
                if (fail != null && r == Result.Success) { result = Result.DataProcessingError; error = fail; }
            }
            done = true;
        }

        public void Dispose() => cancel.Cancel();
    }

    public class UploadHandler
    {
        /// <summary>
        /// Internal here, so code outside cannot read the upload body; in Unity UploadHandler.data
        /// is a public read-only property.
        /// </summary>
        internal byte[] data;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data; }
    }

    public class DownloadHandler
    {
        public byte[] data { get; private set; }
        /// <summary>
        /// Always decoded as UTF-8 here, ignoring any charset named in the response's Content-Type,
        /// which Unity's DownloadHandler honours.
        /// </summary>
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);

        // Takes the body; returns an error text when it cannot be used.
        internal virtual string Receive(byte[] body) { data = body; return null; }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string uri;
        readonly AudioType type;
        DecodedAudio decoded;
        AudioClip clip;

        public DownloadHandlerAudioClip(string uri, AudioType audioType) { this.uri = uri; type = audioType; }

        public bool streamAudio { get; set; }

        internal override string Receive(byte[] body)
        {
            base.Receive(body);
            try { decoded = AudioDecode.Decode(body, type); return null; }
            catch (Exception e) { return "Error: Cannot create FMOD::Sound instance for clip \"" + uri + "\" (" + e.Message + ")"; }
        }

        // The clip is made on the main thread, on first request.
        public static AudioClip GetContent(UnityWebRequest www)
        {
            var h = (DownloadHandlerAudioClip)www.downloadHandler;
            if (h.clip == null && h.decoded != null)
            {
                var d = h.decoded;
                h.clip = AudioClip.Create(Path.GetFileNameWithoutExtension(Uri.UnescapeDataString(new Uri(h.uri).AbsolutePath)), d.Data.Length / d.Channels, d.Channels, d.Frequency, h.streamAudio);
                h.clip.SetData(d.Data, 0);
            }
            return h.clip;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }
}
