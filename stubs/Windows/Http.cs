// Stand-in for Windows.Web.Http (Windows SDK contracts, not served here): hands each request on to System.Net.Http.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using NetHttp = System.Net.Http;

namespace Windows.Web.Http
{
    public enum HttpStatusCode
    {
        /// <summary>
        /// Only Ok is named here, unlike the Windows enum, which names the common statuses; other
        /// codes still pass through the cast as bare numbers.
        /// </summary>
        Ok = 200
    }

    public interface IHttpContent
    {
        /// <summary>
        /// This returns a Task here, while the Windows interface returns an asynchronous operation
        /// with progress.
        /// </summary>
        Task<string> ReadAsStringAsync();
    }

    public class HttpStringContent : IHttpContent
    {
        private readonly string body;
        internal readonly string MediaType;

        public HttpStringContent(string content) : this(content, "text/plain")
        {
        }

        internal HttpStringContent(string content, string mediaType)
        {
            body = content;
            MediaType = mediaType;
        }

        public Task<string> ReadAsStringAsync()
        {
            return Task.FromResult(body);
        }

        public override string ToString()
        {
            return body;
        }
    }

    public class HttpFormUrlEncodedContent : HttpStringContent
    {
        public HttpFormUrlEncodedContent(IEnumerable<KeyValuePair<string, string>> content)
            : base(string.Join("&", content.Select(p => WebUtility.UrlEncode(p.Key) + "=" + WebUtility.UrlEncode(p.Value))), "application/x-www-form-urlencoded")
        {
        }
    }

    public class HttpMethod
    {
        public static HttpMethod Get { get; } = new HttpMethod("GET");
        public static HttpMethod Post { get; } = new HttpMethod("POST");

        public HttpMethod(string method)
        {
            Method = method;
        }

        public string Method { get; private set; }
    }

    public class HttpRequestMessage
    {
        public HttpRequestMessage(HttpMethod method, Uri uri)
        {
            Method = method;
            RequestUri = uri;
        }

        public HttpMethod Method { get; set; }
        public Uri RequestUri { get; set; }
        public IHttpContent Content { get; set; }
    }

    public class HttpResponseMessage : IDisposable
    {
        public HttpStatusCode StatusCode { get; internal set; }
        public IHttpContent Content { get; internal set; }

        public HttpResponseMessage EnsureSuccessStatusCode()
        {
            if ((int)StatusCode < 200 || (int)StatusCode > 299)
            {
                throw new Exception("Response status code does not indicate success: " + (int)StatusCode + ".");
            }
            return this;
        }

        // The body is read in full when the response arrives, so nothing stays open.
        public void Dispose()
        {
        }
    }

    public sealed class HttpClient : IDisposable
    {
        private readonly NetHttp.HttpClient client = new NetHttp.HttpClient();

        public Task<HttpResponseMessage> GetAsync(Uri uri)
        {
            return SendRequestAsync(new HttpRequestMessage(HttpMethod.Get, uri));
        }

        public Task<HttpResponseMessage> PostAsync(Uri uri, IHttpContent content)
        {
            return SendRequestAsync(new HttpRequestMessage(HttpMethod.Post, uri) { Content = content });
        }

        public async Task<HttpResponseMessage> SendRequestAsync(HttpRequestMessage request)
        {
            var message = new NetHttp.HttpRequestMessage(new NetHttp.HttpMethod(request.Method.Method), request.RequestUri);
            if (request.Content != null)
            {
                string mediaType = (request.Content as HttpStringContent)?.MediaType ?? "text/plain";
                message.Content = new NetHttp.StringContent(await request.Content.ReadAsStringAsync(), Encoding.UTF8, mediaType);
            }
            using (NetHttp.HttpResponseMessage response = await client.SendAsync(message))
            {
                string body = await response.Content.ReadAsStringAsync();
                return new HttpResponseMessage { StatusCode = (HttpStatusCode)(int)response.StatusCode, Content = new HttpStringContent(body) };
            }
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
