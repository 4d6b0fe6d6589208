/*
 * Describes VPN nodes that can measure their own round-trip time, posts credentials over HTTP, and
 * works out whether the current connection appears to come from China. IsChinaUse rebuilds a
 * static list of three geolocation endpoints, then queries them in order through WPHttpClient.Get.
 * It stops at the first answer that is not the failure code -2. ChinaIpCheck wraps that call and
 * caches the result in ChinaIP. VPNNodeModel.StartPing runs on its own: it fires an asynchronous
 * ping whose callback writes the measured time back into the node's ping field.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Windows.Data.Json;
using Windows.Storage.Streams;

namespace VPNProxy.Model
{
    /// <summary>
    /// One server entry; ping holds the last measured round trip in milliseconds and is only
    /// changed by PingCompletedCallback.
    /// </summary>
    public class VPNNodeModel
    {
        public string ip { get; set; }
        public string country { get; set; }
        public string city { get; set; }
        public int count { get; set; }
        public string date { get; set; }
        public bool valid { get; set; }
        public bool p2p { get; set; }
        /// <summary>
        /// Starts at the same value as the ping timeout and stays there until a reply succeeds, so
        /// a node that never answers keeps 9999.
        /// </summary>
        public long ping = 9999;
        public string tagname { get; set; }
        public string aname { get; set; }//名字
        public bool free { get; set; }
        public string pass;
        public string username = "myUserName";

        public VPNNodeModel()
        {

        }

        /// <summary>
        /// Returns at once; the result arrives later on PingCompletedCallback, and each call uses a
        /// fresh Ping object, so several nodes can be measured in parallel.
        /// </summary>
        public void StartPing()
        {
            System.Net.NetworkInformation.Ping pingSender = new System.Net.NetworkInformation.Ping();

            // When the PingCompleted event is raised,
            // the PingCompletedCallback method is called.
            pingSender.PingCompleted += PingCompletedCallback;

            // Create a small buffer of data to be transmitted.
            string data = "ping";
            byte[] buffer = System.Text.Encoding.ASCII.GetBytes(data);

            // Wait 9999 milliseconds for a reply.
            int timeout = 9999;

            // Set options for transmission:
            // The data can go through 64 gateways or routers
            // before it is destroyed, and the data packet
            // cannot be fragmented.
            System.Net.NetworkInformation.PingOptions options = new System.Net.NetworkInformation.PingOptions(64, true);

            // Send the ping asynchronously.
            pingSender.SendAsync(aname, timeout, buffer, options, null);
        }

        /// <summary>
        /// Disposes the Ping first so the object is released whatever the outcome of the reply.
        /// </summary>
        private void PingCompletedCallback(object sender, System.Net.NetworkInformation.PingCompletedEventArgs e)
        {
            ((System.Net.NetworkInformation.Ping)sender).Dispose();

            // If the operation was canceled, keep the previous value.
            if (e.Cancelled)
            {
                return;
            }

            // If an error occurred, keep the previous value.
            if (e.Error != null)
            {
                return;
            }

            // A reply that is not a success has no round trip, so it keeps the previous value.
            System.Net.NetworkInformation.PingReply reply = e.Reply;
            if (reply.Status != System.Net.NetworkInformation.IPStatus.Success)
            {
                return;
            }

            // Only a successful reply reaches here, so ping is overwritten only with a real
            // measured time.
            this.ping = reply.RoundtripTime;
        }
    }
}



namespace VPNProxy.Http
{



    public class SharedSecret
    {
        public static readonly string Value = "PLACEHOLDER_SECRET";
    }

}

namespace VPNProxy.Http
{


    public class WPHttpClient
    {
        /// <summary>
        /// Eight random bytes become a 16-character hex string.
        /// </summary>
        public static string GenerateRandomData()
        {
            // Generate 8 random bytes.
            IBuffer buffer = Windows.Security.Cryptography.CryptographicBuffer.GenerateRandom(8);
            return Windows.Security.Cryptography.CryptographicBuffer.EncodeToHexString(buffer);
        }



        /// <summary>
        /// Creates and disposes an HttpClient per call; ret stays "" if the content yields nothing.
        /// </summary>
        public static async Task<string> Get(string url)
        {

            string ret = "";
            using (Windows.Web.Http.HttpClient http = new Windows.Web.Http.HttpClient())
            {
                Windows.Web.Http.HttpResponseMessage response = await http.GetAsync(new Uri(url));
                ret = response.Content.ToString();
            }
            return ret;
        }


        /// <summary>
        /// Only the "username" and "password" entries of m_PostData are sent as a form body; a
        /// missing key throws inside the try and yields "".
        /// </summary>
        public async Task<string> PostString(string url, Dictionary<string, string> m_PostData)
        {
            using (Windows.Web.Http.HttpClient http = new Windows.Web.Http.HttpClient())
            {
                try
                {
                    List<KeyValuePair<string, string>> postData = new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("username", m_PostData["username"]), new KeyValuePair<string, string>("password", m_PostData["password"]), };
                    Windows.Web.Http.HttpResponseMessage response = await http.PostAsync(new Uri(url), new Windows.Web.Http.HttpFormUrlEncodedContent(postData));
                    // EnsureSuccessStatusCode throws on non-2xx codes, so the else branch is
                    // reached only by other success codes, e.g. 201 gives "created", which is not
                    // "ok" and returns "".
                    if (response.EnsureSuccessStatusCode().StatusCode.ToString().ToLower() == "ok")
                    {
                        string ret = await response.Content.ReadAsStringAsync();
                        return ret;
                    }
                    else
                    {
                        return "";
                    }
                }
                catch
                {
                    // Every failure, including network errors and bad status, collapses to "",
                    // which callers cannot tell apart from an empty body.
                    return "";
                }
            }
        }

        public string GetPing(string ip, string port)
        {
            return "";
        }



    }
}

namespace VPNProxy.CheckIp
{
    public class ChinaIpCheck
    {
        /// <summary>
        /// -2 until Checkip finishes, then 1, 0, -1 or -2 as returned by Util.IsChinaUse.
        /// </summary>
        public int ChinaIP = -2;
        public string CurrentLocalIP = "";

        public async Task<int> Checkip()
        {

            ChinaIP = await CheckChinaIP();
            return ChinaIP;

        }

        public async Task<int> CheckChinaIP()
        {
            return await Util.IsChinaUse();
        }
    }


    /// <summary>
    /// Describes one geolocation endpoint: Type is the JSON key to read, Rule the value meaning
    /// China, IPRule the key holding the public address.
    /// </summary>
    public class IPCheck
    {
        private string _Url = "";
        private string _Rule = "";
        private bool _Result = false;
        private string _Type = "";
        private string _IPRule = "";
        private string _ipValue = "";

        public string Url
        {
            get
            {
                return _Url;
            }
            set
            {
                _Url = value;
            }
        }
        public string Rule
        {
            get
            {
                return _Rule;
            }
            set
            {
                _Rule = value;
            }
        }
        public bool Result
        {
            get
            {
                return _Result;
            }
            set
            {
                _Result = value;
            }
        }
        public string Type
        {
            get
            {
                return _Type;
            }
            set
            {
                _Type = value;
            }
        }
        public string IPRule
        {
            get
            {
                return _IPRule;
            }
            set
            {
                _IPRule = value;
            }
        }
        public string IpValue
        {
            get
            {
                return _ipValue;
            }
            set
            {
                _ipValue = value;
            }
        }
    }
    public class Util
    {

        [DllImport("wininet.dll")]
        private extern static bool InternetGetConnectedState(int Description, int ReservedValue);

        /// <summary>
        /// Shared static list, refilled by InitDataUrl on every IsChinaUse call.
        /// </summary>
        private static List<IPCheck> DataUrl = new List<IPCheck>();
        public const string facebookUrl = "https://www.facebook.com/login";
        private static string MachineInfo = "";
        public static void InitDataUrl()
        {


            // Clearing first keeps repeated calls from adding the same three endpoints again.
            DataUrl.Clear();
            IPCheck item1 = new IPCheck();
            IPCheck item2 = new IPCheck();
            IPCheck item3 = new IPCheck();

            item1.Url = "http://ip-api.com/json";
            item1.Rule = "CN";
            item1.Type = "countryCode";
            item1.IPRule = "query";

            item2.Url = "https://ipinfo.io/json";
            item2.Rule = "CN";
            item2.Type = "country";
            item2.IPRule = "ip";

            item3.Url = "https://ipapi.co/json";
            item3.Rule = "CN";
            item3.Type = "country";
            item3.IPRule = "ip";


            DataUrl.Add(item1);
            DataUrl.Add(item2);
            DataUrl.Add(item3);

        }

        /// <summary>
        /// Returns 1 when the Type field equals Rule, 0 when it is present but differs, -1 when the
        /// JSON has no Type key, and -2 when the request or parse fails.
        /// </summary>
        private static async Task<int> isChinaUseinner(string url, string Rule, string Type, string Iprule)
        {

            int ret = -1;
            try
            {
                string ipstr = "";

                ipstr = await VPNProxy.Http.WPHttpClient.Get(url);

                if (ipstr == "")
                {
                    ret = -2;
                    return ret;
                }
                // This reply is treated the same as an empty one, as a failure.
                if (ipstr == "6082")
                {
                    ret = -2;
                    return ret;
                }

                // A body that is not a JSON object throws here and ends as -2 through the catch.
                JsonObject json = Windows.Data.Json.JsonObject.Parse(ipstr);

                foreach (var jstr in json)
                {
                    if (jstr.Key == Type)
                    {
                        // Only the first matching key is examined; a non-string value makes
                        // GetString throw, which becomes -2. Example: with Type "countryCode" and
                        // Rule "CN", {"countryCode":"US"} returns 0.
                        if (jstr.Key == Type && jstr.Value.GetString() == Rule)
                        {
                            ret = 1;
                            return ret;
                        }
                        else
                        {
                            ret = 0;
                            return ret;
                        }

                    }


                }



            }
            catch (Exception ex)
            {
                ex.ToString();
                ret = -2;
            }
            return ret;

        }

        /// <summary>
        /// Returns the string under the first key equal to Iprule, or "" when no key matches.
        /// </summary>
        public static String GetRemoteLocalip(JsonObject json, string Iprule)
        {

            string ret = "";
            foreach (var item in json)
            {

                if (item.Key == Iprule)
                {
                    ret = item.Value.GetString();
                    return ret;
                }


            }
            return ret;
        }

        /// <summary>
        /// Tries the endpoints in list order and returns the first result other than -2. A -1 from
        /// a missing field also stops the loop. For example, if the first endpoint throws and the
        /// second gives 0, the result is 0 without querying the third. If all three fail, the
        /// result is -2.
        /// </summary>
        public static async Task<int> IsChinaUse()
        {

            InitDataUrl();
            int ret = -2;

            try
            {


                foreach (var item in DataUrl)
                {

                    ret = await isChinaUseinner(item.Url, item.Rule, item.Type, item.IPRule);
                    if (ret != -2)
                    {

                        return ret;
                    }

                }


            }
            catch (Exception ex)
            {
                ex.ToString();
                ret = -2;
            }
            return ret;

        }

        public static string GetComputerName()
        {

            return System.Net.Dns.GetHostName();
        }

        /// <summary>
        /// Two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF"; null gives an empty
        /// string.
        /// </summary>
        public static string ToHexString(byte[] bytes)
        {

            string hexString = string.Empty;
            if (bytes != null)
            {
                System.Text.StringBuilder strB = new System.Text.StringBuilder();

                for (int i = 0; i < bytes.Length; i++)
                {
                    strB.Append(bytes[i].ToString("X2"));
                }
                hexString = strB.ToString();
            }
            return hexString;
        }


        /// <summary>
        /// Returns the native wininet result directly.
        /// </summary>
        public static bool IsConnectInternet()
        {
            return InternetGetConnectedState(0, 0);
        }



    }
}

namespace DrariLio.Managers
{
    /// <summary>
    /// Values are fixed explicitly, so code that stores or compares them as integers keeps working
    /// if members are reordered.
    /// </summary>
    public enum VPNConnectStatus
    {
        Disconnected = 0,//已中断
        Connected = 1,//已连接
        Connecting = 2,//连接中
        Disconnecting = 3,//断开中
    }
}
