// Stand-in for the Windows Runtime: Windows.Web, Windows.Web.Http, Windows.Web.Http.Headers and
// Windows.Web.Http.Filters, over System.Net.Http with one cookie store for every filter;
// certificates are checked as the system checks them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;

namespace Windows.Web
{
    public enum WebErrorStatus { Unknown = 0 }
}

namespace Windows.Web.Http
{
    public enum HttpStatusCode { Ok = 200, BadRequest = 400, Unauthorized = 401, NotFound = 404, Gone = 410 }

    public struct HttpProgress { }

    public sealed class HttpMethod
    {
        HttpMethod(string method) { Method = method; }

        public static HttpMethod Get { get; } = new HttpMethod("GET");
        public static HttpMethod Post { get; } = new HttpMethod("POST");
        public static HttpMethod Put { get; } = new HttpMethod("PUT");
        public static HttpMethod Patch { get; } = new HttpMethod("PATCH");

        public string Method { get; }

        public override string ToString() { return Method; }
    }

    public interface IHttpContent
    {
        IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync();
    }

    // A text body; ToString() gives it, as the program's callers expect.
    public sealed class HttpStringContent : IHttpContent
    {
        readonly string _content;
        internal readonly string MediaType;

        public HttpStringContent(string content, Windows.Storage.Streams.UnicodeEncoding encoding, string mediaType)
        {
            _content = content;
            MediaType = mediaType;
        }

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync()
        {
            return AsyncInfo.RunWithProgress<string, ulong>(token => Task.FromResult(_content));
        }

        public override string ToString() { return _content; }
    }

    public sealed class HttpFormUrlEncodedContent : IHttpContent
    {
        readonly string _content;

        public HttpFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> content)
        {
            _content = string.Join("&", content.Select(p => Encode(p.Key) + "=" + Encode(p.Value)));
        }

        static string Encode(string text) { return Uri.EscapeDataString(text ?? "").Replace("%20", "+"); }

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync()
        {
            return AsyncInfo.RunWithProgress<string, ulong>(token => Task.FromResult(_content));
        }

        public override string ToString() { return _content; }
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
        public HttpStatusCode StatusCode { get; internal set; }
        public bool IsSuccessStatusCode { get { return (int)StatusCode >= 200 && (int)StatusCode <= 299; } }
        public HttpResponseHeaderCollection Headers { get; } = new HttpResponseHeaderCollection();
        public IHttpContent Content { get; internal set; }
        public HttpRequestMessage RequestMessage { get; internal set; }
    }

    public sealed class HttpCookie
    {
        internal Cookie Stored;
        public string Name { get { return Stored.Name; } }
        public string Value { get { return Stored.Value; } }
    }

    public sealed class HttpCookieCollection : ReadOnlyCollection<HttpCookie>
    {
        internal HttpCookieCollection(IList<HttpCookie> cookies) : base(cookies) { }
    }

    public sealed class HttpCookieManager
    {
        public HttpCookieCollection GetCookies(Uri uri)
        {
            return new HttpCookieCollection(HttpBaseProtocolFilter.Cookies.GetCookies(uri).Select(c => new HttpCookie { Stored = c }).ToList());
        }

        public void DeleteCookie(HttpCookie cookie)
        {
            foreach (var stored in HttpBaseProtocolFilter.Cookies.GetAllCookies().Where(c => c.Name == cookie.Name && c.Domain == cookie.Stored.Domain && c.Path == cookie.Stored.Path))
                stored.Expired = true;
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
    public sealed class HttpRequestHeaderCollection : Dictionary<string, string>
    {
        internal HttpRequestHeaderCollection() : base(StringComparer.OrdinalIgnoreCase) { }
    }

    public sealed class HttpResponseHeaderCollection : Dictionary<string, string>
    {
        internal HttpResponseHeaderCollection() : base(StringComparer.OrdinalIgnoreCase) { }
    }
}

namespace Windows.Web.Http.Filters
{
    public interface IHttpFilter
    {
        IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request);
    }

    public sealed class HttpBaseProtocolFilter : IHttpFilter
    {
        internal static readonly CookieContainer Cookies = new CookieContainer();
        static readonly global::System.Net.Http.HttpClient Client = new global::System.Net.Http.HttpClient(new global::System.Net.Http.HttpClientHandler { CookieContainer = Cookies });

        public HttpCookieManager CookieManager { get; } = new HttpCookieManager();

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> SendRequestAsync(HttpRequestMessage request)
        {
            return AsyncInfo.RunWithProgress<HttpResponseMessage, HttpProgress>(async token =>
            {
                // Counted as work in flight, so the host is not idle while the request runs.
                Interlocked.Increment(ref Windows.UI.Xaml.Host.Pending);
                try
                {
                    var message = new global::System.Net.Http.HttpRequestMessage(new global::System.Net.Http.HttpMethod(request.Method.Method), request.RequestUri);
                    if (request.Content != null)
                        message.Content = new global::System.Net.Http.StringContent(request.Content.ToString(), global::System.Text.Encoding.UTF8, (request.Content as HttpStringContent)?.MediaType ?? "application/x-www-form-urlencoded");
                    foreach (var header in request.Headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);

                    using (var answer = await Client.SendAsync(message, token))
                    {
                        var response = new HttpResponseMessage
                        {
                            StatusCode = (HttpStatusCode)answer.StatusCode,
                            Content = new HttpStringContent(await answer.Content.ReadAsStringAsync(token), Windows.Storage.Streams.UnicodeEncoding.Utf8, null),
                            RequestMessage = request
                        };
                        // Content headers are merged into the response headers here, where Windows
                        // keeps them on the content. Repeated values are joined with ", ".
                        foreach (var header in answer.Headers.Concat(answer.Content.Headers)) response.Headers[header.Key] = string.Join(", ", header.Value);
                        return response;
                    }
                }
                finally
                {
                    Interlocked.Decrement(ref Windows.UI.Xaml.Host.Pending);
                }
            });
        }
    }
}
