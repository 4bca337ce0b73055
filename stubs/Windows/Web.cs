// Stand-in for the Windows Runtime: Windows.Web, Windows.Web.Http, Windows.Web.Http.Headers and
// Windows.Web.Http.Filters, over System.Net.Http with one cookie store for every filter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;

namespace Windows.Web
{
    public enum WebErrorStatus { Unknown = 0 }
}

namespace Windows.Web.Http
{
    public enum HttpStatusCode
    {
        None = 0,
        Continue = 100, SwitchingProtocols = 101, Processing = 102,
        Ok = 200, Created = 201, Accepted = 202, NonAuthoritativeInformation = 203, NoContent = 204, ResetContent = 205,
        PartialContent = 206, MultiStatus = 207, AlreadyReported = 208, IMUsed = 226,
        MultipleChoices = 300, MovedPermanently = 301, Found = 302, SeeOther = 303, NotModified = 304, UseProxy = 305,
        TemporaryRedirect = 307, PermanentRedirect = 308,
        BadRequest = 400, Unauthorized = 401, PaymentRequired = 402, Forbidden = 403, NotFound = 404, MethodNotAllowed = 405,
        NotAcceptable = 406, ProxyAuthenticationRequired = 407, RequestTimeout = 408, Conflict = 409, Gone = 410,
        LengthRequired = 411, PreconditionFailed = 412, RequestEntityTooLarge = 413, RequestUriTooLong = 414,
        UnsupportedMediaType = 415, RequestedRangeNotSatisfiable = 416, ExpectationFailed = 417, UnprocessableEntity = 422,
        Locked = 423, FailedDependency = 424, UpgradeRequired = 426, PreconditionRequired = 428, TooManyRequests = 429,
        RequestHeaderFieldsTooLarge = 431,
        InternalServerError = 500, NotImplemented = 501, BadGateway = 502, ServiceUnavailable = 503, GatewayTimeout = 504,
        HttpVersionNotSupported = 505, VariantAlsoNegotiates = 506, InsufficientStorage = 507, LoopDetected = 508,
        NotExtended = 510, NetworkAuthenticationRequired = 511,
    }

    public struct HttpProgress { }

    public sealed class HttpMethod
    {
        HttpMethod(string method) { Method = method; }

        public static HttpMethod Get { get; } = new HttpMethod("GET");
        public static HttpMethod Post { get; } = new HttpMethod("POST");
        public static HttpMethod Put { get; } = new HttpMethod("PUT");
        public static HttpMethod Patch { get; } = new HttpMethod("PATCH");
        public static HttpMethod Delete { get; } = new HttpMethod("DELETE");

        public string Method { get; }

        public override string ToString() { return Method; }
        public override bool Equals(object obj) { return obj is HttpMethod other && string.Equals(Method, other.Method, StringComparison.OrdinalIgnoreCase); }
        public override int GetHashCode() { return StringComparer.OrdinalIgnoreCase.GetHashCode(Method); }
        public static bool operator ==(HttpMethod left, HttpMethod right) { return left is null ? right is null : left.Equals(right); }
        public static bool operator !=(HttpMethod left, HttpMethod right) { return !(left == right); }
    }

    public interface IHttpContent
    {
        IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync();
    }

    // What a content sends on the wire.
    internal interface IHttpBody
    {
        byte[] Bytes { get; }
        string ContentType { get; }
    }

    public sealed class HttpStringContent : IHttpContent, IHttpBody
    {
        readonly string _content;
        readonly byte[] _bytes;
        readonly string _contentType;

        public HttpStringContent(string content, Windows.Storage.Streams.UnicodeEncoding encoding, string mediaType)
        {
            _content = content ?? "";
            var (enc, charset) = encoding == Windows.Storage.Streams.UnicodeEncoding.Utf16LE ? (Encoding.Unicode, "UTF-16LE")
                : encoding == Windows.Storage.Streams.UnicodeEncoding.Utf16BE ? (Encoding.BigEndianUnicode, "UTF-16BE")
                : ((Encoding)new UTF8Encoding(false), "UTF-8");
            _bytes = enc.GetBytes(_content);
            _contentType = (mediaType ?? "text/plain") + "; charset=" + charset;
        }

        byte[] IHttpBody.Bytes { get { return _bytes; } }
        string IHttpBody.ContentType { get { return _contentType; } }

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() { return HttpContents.Read(_content); }
        public override string ToString() { return _content; }
    }

    public sealed class HttpFormUrlEncodedContent : IHttpContent, IHttpBody
    {
        readonly string _content;

        public HttpFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> content)
        {
            _content = string.Join("&", content.Select(p => Encode(p.Key) + "=" + Encode(p.Value)));
        }

        static string Encode(string text) { return Uri.EscapeDataString(text ?? "").Replace("%20", "+"); }

        byte[] IHttpBody.Bytes { get { return Encoding.ASCII.GetBytes(_content); } }
        string IHttpBody.ContentType { get { return "application/x-www-form-urlencoded"; } }

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() { return HttpContents.Read(_content); }
        public override string ToString() { return _content; }
    }

    // A response body, read in full when the response arrived.
    internal sealed class HttpReceivedContent : IHttpContent, IHttpBody
    {
        readonly string _content;

        internal HttpReceivedContent(byte[] bytes, string content, string contentType)
        {
            Bytes = bytes;
            _content = content;
            ContentType = contentType;
        }

        public byte[] Bytes { get; }
        public string ContentType { get; }

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync() { return HttpContents.Read(_content); }
        public override string ToString() { return _content; }
    }

    internal static class HttpContents
    {
        internal static IAsyncOperationWithProgress<string, ulong> Read(string content)
        {
            return AsyncInfo.RunWithProgress<string, ulong>(token => Task.FromResult(content));
        }
    }

    public sealed class HttpRequestMessage
    {
        public HttpRequestMessage(HttpMethod method, Uri uri)
        {
            Method = method;
            RequestUri = uri;
        }

        public HttpMethod Method { get; set; }
        public Uri RequestUri { get; set; }
        public HttpRequestHeaderCollection Headers { get; } = new HttpRequestHeaderCollection();
        public IHttpContent Content { get; set; }
    }

    public sealed class HttpResponseMessage
    {
        internal HttpResponseMessage(HttpStatusCode statusCode, HttpResponseHeaderCollection headers, IHttpContent content, HttpRequestMessage requestMessage)
        {
            StatusCode = statusCode;
            Headers = headers;
            Content = content;
            RequestMessage = requestMessage;
        }

        public HttpStatusCode StatusCode { get; }
        public bool IsSuccessStatusCode { get { return (int)StatusCode >= 200 && (int)StatusCode <= 299; } }
        public HttpResponseHeaderCollection Headers { get; }
        public IHttpContent Content { get; }
        public HttpRequestMessage RequestMessage { get; }
    }

    public sealed class HttpCookie
    {
        internal HttpCookie(Cookie cookie)
        {
            Name = cookie.Name;
            Value = cookie.Value;
            Domain = cookie.Domain;
            Path = cookie.Path;
        }

        public string Name { get; }
        public string Value { get; }
        public string Domain { get; }
        public string Path { get; }
    }

    public sealed class HttpCookieCollection : IReadOnlyList<HttpCookie>
    {
        readonly List<HttpCookie> _cookies;

        internal HttpCookieCollection(IEnumerable<HttpCookie> cookies) { _cookies = cookies.ToList(); }

        public HttpCookie this[int index] { get { return _cookies[index]; } }
        public int Count { get { return _cookies.Count; } }
        public IEnumerator<HttpCookie> GetEnumerator() { return _cookies.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class HttpCookieManager
    {
        readonly CookieContainer _store;

        internal HttpCookieManager(CookieContainer store) { _store = store; }

        public HttpCookieCollection GetCookies(Uri uri)
        {
            return new HttpCookieCollection(_store.GetCookies(uri).Select(c => new HttpCookie(c)));
        }

        public void DeleteCookie(HttpCookie cookie)
        {
            foreach (var stored in _store.GetAllCookies().Where(c => c.Name == cookie.Name && c.Path == cookie.Path
                && string.Equals(c.Domain.TrimStart('.'), cookie.Domain.TrimStart('.'), StringComparison.OrdinalIgnoreCase)))
            {
                stored.Expired = true;
            }
        }
    }

    public sealed class HttpClient : IDisposable
    {
        readonly IHttpFilter _filter;

        public HttpClient(IHttpFilter filter) { _filter = filter; }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            return _filter.SendRequestAsync(request);
        }

        public void Dispose() { }
    }
}

namespace Windows.Web.Http.Headers
{
    public sealed class HttpRequestHeaderCollection : IEnumerable<KeyValuePair<string, string>>
    {
        readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        internal HttpRequestHeaderCollection() { }

        public string this[string name] { get { return _headers[name]; } set { _headers[name] = value; } }
        public bool ContainsKey(string key) { return _headers.ContainsKey(key); }
        public IEnumerator<KeyValuePair<string, string>> GetEnumerator() { return _headers.GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class HttpResponseHeaderCollection
    {
        readonly Dictionary<string, string> _headers;

        internal HttpResponseHeaderCollection(IEnumerable<KeyValuePair<string, string>> headers)
        {
            _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var header in headers)
                _headers[header.Key] = _headers.TryGetValue(header.Key, out var earlier) ? earlier + ", " + header.Value : header.Value;
        }

        public string this[string name] { get { return _headers[name]; } }
        public bool ContainsKey(string key) { return _headers.ContainsKey(key); }
    }
}

namespace Windows.Web.Http.Filters
{
    public interface IHttpFilter : IDisposable
    {
        IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request);
    }

    public sealed class HttpBaseProtocolFilter : IHttpFilter
    {
        // One cookie store and one connection pool for every filter, as the app's one WinINet session.
        static readonly CookieContainer Cookies = new CookieContainer();
        static readonly global::System.Net.Http.HttpClient Client = new global::System.Net.Http.HttpClient(new global::System.Net.Http.SocketsHttpHandler
        {
            CookieContainer = Cookies,
            UseCookies = true,
            AllowAutoRedirect = true,
            AutomaticDecompression = DecompressionMethods.All,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        public HttpCookieManager CookieManager { get; } = new HttpCookieManager(Cookies);

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            return AsyncInfo.RunWithProgress<HttpResponseMessage, HttpProgress>(token => Run(request, token));
        }

        public void Dispose() { }

        // Counted in Host.Pending while in flight; the count drops back on the caller's context, so the
        // host never sees an idle moment between the response and the caller's continuation.
        static async Task<HttpResponseMessage> Run(HttpRequestMessage request, CancellationToken token)
        {
            Interlocked.Increment(ref Windows.UI.Xaml.Host.Pending);
            try
            {
                return await Send(request, token);
            }
            finally
            {
                Interlocked.Decrement(ref Windows.UI.Xaml.Host.Pending);
            }
        }

        static async Task<HttpResponseMessage> Send(HttpRequestMessage request, CancellationToken token)
        {
            using (var message = new global::System.Net.Http.HttpRequestMessage(new global::System.Net.Http.HttpMethod(request.Method.Method), request.RequestUri))
            {
                if (request.Content is IHttpBody body)
                {
                    message.Content = new global::System.Net.Http.ByteArrayContent(body.Bytes);
                    if (body.ContentType != null) message.Content.Headers.TryAddWithoutValidation("Content-Type", body.ContentType);
                }
                foreach (var header in request.Headers)
                {
                    if (message.Headers.TryAddWithoutValidation(header.Key, header.Value) || message.Content == null) continue;
                    message.Content.Headers.Remove(header.Key);
                    message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using (var response = await Client.SendAsync(message, global::System.Net.Http.HttpCompletionOption.ResponseContentRead, token).ConfigureAwait(false))
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                    string text;
                    try { text = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false); }
                    catch (InvalidOperationException) { text = Encoding.UTF8.GetString(bytes); }
                    var headers = response.Headers.Concat(response.Content.Headers)
                        .SelectMany(h => h.Value.Select(v => new KeyValuePair<string, string>(h.Key, v)));
                    var content = new HttpReceivedContent(bytes, text, response.Content.Headers.ContentType?.ToString());
                    return new HttpResponseMessage((HttpStatusCode)(int)response.StatusCode, new HttpResponseHeaderCollection(headers), content, request);
                }
            }
        }
    }
}
