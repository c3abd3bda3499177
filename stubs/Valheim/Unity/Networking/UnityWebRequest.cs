// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest (UnityWebRequestModule): real HTTP through
// one shared HttpClient on a thread-pool task; the UNITY_WEB_HOST_MAP environment variable
// (host=http://127.0.0.1:port,...) sends a host's requests to another base address.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// Sends each request as real HTTP through one shared HttpClient. SendWebRequest builds the
    /// message, mapping the host through HostMap and adding the upload body and headers, then
    /// starts RunAsync on the thread pool; a URL that cannot be built completes at once as a
    /// ConnectionError. RunAsync reads the whole response, stores its headers, feeds the download
    /// handler and then calls Complete, which sets isDone last so the values behind responseCode,
    /// result, error and GetResponseHeader are filled by then. Those getters give defaults until
    /// isDone. A timeout, or Dispose before completion, cancels the token and ends as a
    /// ConnectionError.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        private static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = true,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(5)
        })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };

        // Host name -> base address ("scheme://host:port") that replaces the request's scheme, host and port.
        public static Dictionary<string, string> HostMap { get; } = ParseHostMap(Environment.GetEnvironmentVariable("UNITY_WEB_HOST_MAP"));

        private readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> m_ResponseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private CancellationTokenSource m_Cancel;
        private volatile bool m_Done;
        private volatile bool m_Aborted;
        private bool m_Started;
        private long m_ResponseCode;
        private Result m_Result = Result.InProgress;
        private string m_Error;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
            : this(url, method)
        {
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }

        public string method { get; set; }

        // Seconds; 0 means no timeout.
        public int timeout { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public bool isDone
        {
            get { return m_Done; }
        }

        public long responseCode
        {
            get { return m_Done ? m_ResponseCode : 0; }
        }

        public Result result
        {
            get { return m_Done ? m_Result : Result.InProgress; }
        }

        public string error
        {
            get { return m_Done ? m_Error : null; }
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, "GET", new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Delete(string uri)
        {
            return new UnityWebRequest(uri, "DELETE");
        }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, "PUT", new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        }

        public static UnityWebRequest Post(string uri, List<IMultipartFormSection> multipartFormSections)
        {
            byte[] boundary = GenerateBoundary();
            byte[] body = SerializeFormSections(multipartFormSections, boundary);
            UploadHandlerRaw upload = new UploadHandlerRaw(body);
            upload.contentType = "multipart/form-data; boundary=" + Encoding.UTF8.GetString(boundary);
            return new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), upload);
        }

        public static UnityWebRequest Post(string uri, WWWForm formData)
        {
            UnityWebRequest request = new UnityWebRequest(uri, "POST", new DownloadHandlerBuffer(), null);
            byte[] data = formData.data;
            if (data.Length > 0)
            {
                UploadHandlerRaw upload = new UploadHandlerRaw(data);
                upload.contentType = formData.headers["Content-Type"];
                request.uploadHandler = upload;
            }
            return request;
        }

        public static byte[] GenerateBoundary()
        {
            const string chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
            byte[] boundary = new byte[40];
            for (int i = 0; i < boundary.Length; i++)
            {
                boundary[i] = (byte)chars[Random.Shared.Next(chars.Length)];
            }
            return boundary;
        }

        // The body of a multipart/form-data request, as Unity builds it.
        public static byte[] SerializeFormSections(List<IMultipartFormSection> multipartFormSections, byte[] boundary)
        {
            string b = Encoding.UTF8.GetString(boundary);
            List<byte> body = new List<byte>();
            foreach (IMultipartFormSection section in multipartFormSections)
            {
                StringBuilder head = new StringBuilder();
                head.Append("\r\n--").Append(b).Append("\r\n");
                head.Append("Content-Disposition: form-data");
                if (!string.IsNullOrEmpty(section.sectionName))
                {
                    head.Append("; name=\"").Append(section.sectionName).Append('"');
                }
                if (!string.IsNullOrEmpty(section.fileName))
                {
                    head.Append("; filename=\"").Append(section.fileName).Append('"');
                }
                head.Append("\r\n");
                if (!string.IsNullOrEmpty(section.contentType))
                {
                    head.Append("Content-Type: ").Append(section.contentType).Append("\r\n");
                }
                head.Append("\r\n");
                body.AddRange(Encoding.UTF8.GetBytes(head.ToString()));
                body.AddRange(section.sectionData ?? Array.Empty<byte>());
            }
            body.AddRange(Encoding.UTF8.GetBytes("\r\n--" + b + "--\r\n"));
            return body.ToArray();
        }

        // Unity's EscapeURL: form URL-encoding (space -> '+', other reserved and non-ASCII bytes -> %xx lowercase).
        public static string EscapeURL(string s)
        {
            if (s == null)
            {
                return null;
            }
            const string forbidden = "@&;:<>=?\"'/\\!#%+$,{}|^[]`";
            StringBuilder sb = new StringBuilder();
            foreach (byte ch in Encoding.UTF8.GetBytes(s))
            {
                if (ch == (byte)' ')
                {
                    sb.Append('+');
                }
                else if (ch < 32 || ch > 126 || forbidden.IndexOf((char)ch) >= 0)
                {
                    sb.Append('%').Append(ch.ToString("x2"));
                }
                else
                {
                    sb.Append((char)ch);
                }
            }
            return sb.ToString();
        }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            }
            m_RequestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            string value;
            return m_Done && m_ResponseHeaders.TryGetValue(name, out value) ? value : null;
        }

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Started)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; it cannot be sent again.");
            }
            m_Started = true;
            UnityWebRequestAsyncOperation op = new UnityWebRequestAsyncOperation(this);
            HttpRequestMessage message;
            try
            {
                message = BuildMessage();
            }
            catch (Exception e)
            {
                Complete(0, Result.ConnectionError, "Cannot resolve destination host: " + e.Message);
                return op;
            }
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0)
            {
                m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            }
            CancellationToken token = m_Cancel.Token;
            Task.Run(() => RunAsync(message, token));
            return op;
        }

        private HttpRequestMessage BuildMessage()
        {
            Uri target = MapUri(new Uri(url));
            HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(method), target);
            if (uploadHandler != null)
            {
                ByteArrayContent content = new ByteArrayContent(uploadHandler.data ?? Array.Empty<byte>());
                string contentType;
                if (!m_RequestHeaders.TryGetValue("Content-Type", out contentType))
                {
                    contentType = uploadHandler.contentType ?? "application/octet-stream";
                }
                content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                message.Content = content;
            }
            foreach (KeyValuePair<string, string> header in m_RequestHeaders)
            {
                if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)
                    || header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    // The content carries its own type and length.
                    continue;
                }
                if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value) && message.Content != null)
                {
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        // Replaces scheme, host and port of a mapped host; path and query are kept.
        public static Uri MapUri(Uri uri)
        {
            string baseAddress;
            if (!HostMap.TryGetValue(uri.Host, out baseAddress))
            {
                return uri;
            }
            return new Uri(baseAddress.TrimEnd('/') + uri.PathAndQuery);
        }

        private async Task RunAsync(HttpRequestMessage message, CancellationToken token)
        {
            try
            {
                using (message)
                using (HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    byte[] body = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers.Concat(response.Content.Headers))
                    {
                        m_ResponseHeaders[h.Key] = string.Join(", ", h.Value);
                    }
                    if (downloadHandler != null)
                    {
                        // The whole body reaches the handler in one call after it is fully read,
                        // whereas Unity can pass a script download handler several chunks as they
                        // arrive.
                        downloadHandler.ReceiveData(body);
                    }
                    int code = (int)response.StatusCode;
                    if (code >= 400)
                    {
                        Complete(code, Result.ProtocolError, "HTTP/1.1 " + code + " " + response.ReasonPhrase);
                    }
                    else
                    {
                        Complete(code, Result.Success, null);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Complete(0, Result.ConnectionError, m_Aborted ? "Request aborted" : "Request timeout");
            }
            catch (HttpRequestException e)
            {
                Complete(0, Result.ConnectionError, "Cannot connect to destination host (" + e.Message + ")");
            }
            catch (Exception e)
            {
                Complete(0, Result.ConnectionError, e.Message);
            }
        }

        private void Complete(long code, Result r, string err)
        {
            m_ResponseCode = code;
            m_Result = r;
            m_Error = err;
            m_Done = true;
        }

        public void Dispose()
        {
            if (m_Cancel != null)
            {
                if (!m_Done)
                {
                    m_Aborted = true;
                    m_Cancel.Cancel();
                }
            }
            if (uploadHandler != null)
            {
                // Both handlers are always disposed here, while Unity lets
                // disposeUploadHandlerOnDispose and disposeDownloadHandlerOnDispose turn this off.
                uploadHandler.Dispose();
            }
            if (downloadHandler != null)
            {
                downloadHandler.Dispose();
            }
        }

        private static Dictionary<string, string> ParseHostMap(string value)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(value))
            {
                return map;
            }
            // Both ',' and ';' separate pairs. An entry with no '=' or starting with '=' is
            // skipped, and a later entry for the same host replaces an earlier one. Unity has no
            // such mapping.
            foreach (string pair in value.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                {
                    map[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1).Trim();
                }
            }
            return map;
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }

        public override bool isDone
        {
            get { return webRequest.isDone; }
        }
    }
}
