/*
 * Sends HTTP requests through three different client stacks and returns the response body as a
 * string. Post hands off to CommonHttpRequest, the only method that uses the base address from the
 * constructor. It sends the payload as a single "info" form field with fixed app headers.
 * SendPostRequest, PostCommonHTTP and Get each take a full URL. They differ in failure handling: a
 * null result, an uncaught exception, or a fixed marker string.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Windows.Web.Http;
using HttpClient = System.Net.Http.HttpClient;
using HttpMethod = System.Net.Http.HttpMethod;
using HttpRequestMessage = System.Net.Http.HttpRequestMessage;
using HttpResponseMessage = System.Net.Http.HttpResponseMessage;

namespace VPNProxy.Tool
{
    public class BaseHttpService
    {
        /// <summary>
        /// Set once by the constructor and read only by CommonHttpRequest.
        /// </summary>
        private string BaseUri;

        public const string DomainList = "https://downloads.example/vpn/VpnTorrentDetail.dat";


        public BaseHttpService(string baseUri)
        {
            BaseUri = baseUri;
        }
        /// <summary>
        /// The payload reaches the server as the "info" form field under BaseUri, not as a raw
        /// body.
        /// </summary>
        public async Task<string> Post(string data, string uri)
        {
           
            return await CommonHttpRequest(data, uri, HttpMethod.Post.Method);
        }
        /// <summary>
        /// A bad URL, a network error or a non-2xx status all end in the catch, so callers must
        /// treat null as failure.
        /// </summary>
        public async Task<string> SendPostRequest(string url, string body)
        {
            try
            {
                Windows.Web.Http.HttpRequestMessage request = new Windows.Web.Http.HttpRequestMessage(Windows.Web.Http.HttpMethod.Post, new Uri(url));
                request.Content = new Windows.Web.Http.HttpStringContent(body);
                using (Windows.Web.Http.HttpClient client = new Windows.Web.Http.HttpClient())
                using (Windows.Web.Http.HttpResponseMessage response = await client.SendRequestAsync(request))
                {
                    response.EnsureSuccessStatusCode();
                    string responseBody = await response.Content.ReadAsStringAsync();
                    return responseBody;
                }
            }
            catch
            {
                return null;
            }
        }
    


        /// <summary>
        /// Blocks the calling thread, and nothing here catches exceptions. For example,
        /// {"a":"1","b":"x y"} is sent as "a=1&amp;b=x+y", because WebUtility.UrlEncode turns a
        /// space into '+'.
        /// </summary>
        public string PostCommonHTTP(string url, Dictionary<string, string> dic)
        {
            string result = "";
            HttpWebRequest http_Req = (HttpWebRequest)WebRequest.Create(url);
            http_Req.Method = HttpMethod.Post.Method;

            StringBuilder builder = new StringBuilder();
            // Counts the pairs already written, so '&' goes before every pair except the first.
            int i = 0;
            foreach (var item in dic)
            {
                if (i > 0)
                    builder.Append("&");
                // Keys and values are URL-encoded, so an '&' or '=' inside them stays in its field.
                builder.AppendFormat("{0}={1}", WebUtility.UrlEncode(item.Key), WebUtility.UrlEncode(item.Value));
                i++;
            }

            // ContentLength is the byte count of the UTF-8 body, and it is set before the request
            // stream is opened.
            byte[] data = Encoding.UTF8.GetBytes(builder.ToString());
            http_Req.ContentLength = data.Length;

            using (Stream reqStream = http_Req.GetRequestStream())
            {
                reqStream.Write(data, 0, data.Length);
                reqStream.Close();
            }

            // An error status throws a WebException here, and this method lets it propagate.
            HttpWebResponse http_Resp = (HttpWebResponse)http_Req.GetResponse();
            using (StreamReader sr = new StreamReader(http_Resp.GetResponseStream(), Encoding.UTF8))
            {
                result = sr.ReadToEnd();
            }
            return result;
        }
        /// <summary>
        /// With BaseUri "B" and uri "u" the request goes to "B/u", so a trailing slash on BaseUri
        /// gives a double slash. The type argument is not read.
        /// </summary>
        public async Task<string> CommonHttpRequest(string data, string uri, string type)
        {
            string requestUri = string.Format("{0}/{1}", BaseUri, uri);
            string result = "";

            using (HttpClient client = new HttpClient())
            {

                // requestUri is already absolute, so PostAsync uses it as given rather than
                // resolving it against this address.
                client.BaseAddress = new Uri(BaseUri);


                // The server receives "info=" followed by the URL-encoded data.
                HttpContent content = new FormUrlEncodedContent(new Dictionary<string, string>()
                   {
                       {"info", data}
                   });

                // A new client is made for each call, so these headers are never added twice to
                // one client.
                client.DefaultRequestHeaders.Add("App-id", "MicroVpn");
                client.DefaultRequestHeaders.Add("App-version", "ConversionApp1.0");
                client.DefaultRequestHeaders.Add("App-device", "windows");
                client.DefaultRequestHeaders.Add("App-os", "windows");
                HttpResponseMessage response = await client.PostAsync(requestUri, content);

                // The body is read whatever the status code, so an error page comes back as an
                // ordinary result.
                result = await response.Content.ReadAsStringAsync();



            }
            return result;
        }
        /// <summary>
        /// Blocks the calling thread. On any exception it returns the fixed string below instead of
        /// throwing, so callers must compare against that string.
        /// </summary>
        public string Get(string uri)
        {
            string html = "";
            try
            {
                HttpWebRequest webReq = (HttpWebRequest)WebRequest.Create(uri);
                // 读取网页HTML代码
                using (HttpWebResponse webResp = (HttpWebResponse)webReq.GetResponse())
                using (StreamReader reader = new StreamReader(webResp.GetResponseStream(), Encoding.UTF8))
                {
                    html = reader.ReadToEnd();
                    reader.Close();
                    webResp.Close();
                }
            }
            catch (Exception e)
            {
                e.ToString();
                html = "6082";
            }
            return html;

        }

     
    }
}
