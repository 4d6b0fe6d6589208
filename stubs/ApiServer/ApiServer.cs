// Stand-in for the VPN backend (the product's own server, not to be had here). It serves the routes that
// DataAPI builds, with the program's own WinAes: the node list, the app info and the feedback.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using DrariLio;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WinCoreLib.Core.Tool;

namespace ApiServer
{
    public class BackendServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string dataFolder = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// The feedback texts received, in order.
        /// </summary>
        public List<string> Feedback { get; } = new List<string>();

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var server = new BackendServer();
            server.Start(port);
            Console.WriteLine($"Serving the VPN backend on http://127.0.0.1:{port}; Ctrl+C stops it.");
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Start(int port)
        {
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            listener.BeginGetContext(OnRequest, null);
        }

        private void OnRequest(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(OnRequest, null);
            }
            catch (Exception)
            {
                return;
            }
            int status = 200;
            string reply;
            try
            {
                reply = Answer(context.Request);
                if (reply == null)
                {
                    status = 404;
                    reply = "not found";
                }
            }
            catch (Exception e)
            {
                status = 400;
                reply = e.Message;
            }
            Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url.AbsolutePath} -> {status}");
            byte[] body = Encoding.UTF8.GetBytes(reply);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private string Answer(HttpListenerRequest request)
        {
            string path = request.Url.AbsolutePath;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = reader.ReadToEnd();
            }
            if (request.HttpMethod != "POST")
            {
                return null;
            }
            if (path == new Uri(DataAPI.VPNListApi()).AbsolutePath)
            {
                // The request is the client's tag and user, encrypted.
                JObject query = JObject.Parse(WinAes.WinAESDecrypt(body));
                if (query["tagname"] == null)
                {
                    throw new ArgumentException("tagname is missing");
                }
                string nodes = File.ReadAllText(Path.Combine(dataFolder, "nodes.json"));
                return JsonConvert.SerializeObject(new Dictionary<string, string> { ["data"] = WinAes.WinAESCrypt(nodes) });
            }
            if (path == new Uri(DataAPI.APPInfoApi()).AbsolutePath)
            {
                // The published version is the program's own.
                JObject info = JObject.Parse(File.ReadAllText(Path.Combine(dataFolder, "appinfo.json")));
                info["apppackageversion"] = typeof(DataAPI).Assembly.GetName().Version.ToString();
                return info.ToString(Formatting.None);
            }
            if (path == new Uri(DataAPI.FeedbackApi()).AbsolutePath)
            {
                lock (Feedback)
                {
                    Feedback.Add(body);
                }
                Console.WriteLine("feedback: " + body);
                return "{\"code\":0}";
            }
            return null;
        }
    }
}
