/*
 * Supplies the VPN node list and the app tuning values. At construction it rebuilds the list from
 * JSON cached in LocalStore. startLoadData posts a request whose callback caches the response,
 * regroups the nodes by country into vpnList and republishes them through dataList; after the
 * first success, a 25-minute timer repeats the load. A second request fetches app info, which
 * fills appNodeChooseInfo and is also cached. The review-prompt helpers compare stored counters
 * and whole hours since the Unix epoch against those settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WinCoreLib.Core.Lib;
using WinCoreLib.Core.Store;
using WinCoreLib.Core.Tool;
using VPNProxy.Model;
using System.Collections.ObjectModel;
using WinCoreLib.Core.Net;
using Windows.Web.Http;
using System.Net;
using System.Windows.Threading;
using DrariLio;
using Newtonsoft.Json;

namespace DrariLio.Managers {
	/// <summary>
	/// Built-in defaults, overwritten from the cached or downloaded app info.
	/// </summary>
	public class AppNodeChooseInfo {
        public long pingWeight=10;
        public long countWeight=30;
        public long reviewAfterStartTimes = 5;
        public long showReviewAfter=7;
        public long disablelaterbuttonafter =-1;//在启动后 x天后就不再显示 Later 按钮
		public AppNodeChooseInfo() {
			this.pingWeight = 10;
			this.countWeight = 30;
			this.reviewAfterStartTimes = 5;
			this.showReviewAfter = 7;
			this.disablelaterbuttonafter = -1;
		}
	}
	public class VPNDataManager {
		private static VPNDataManager _instance = null;
		private static readonly object SynObject = new object();
		public static VPNDataManager Instance {
			get {
				if (_instance == null) {
					lock (SynObject) {
						if (_instance == null) {
							_instance = new VPNDataManager();
						}
					}
				}
				return _instance;
			}
		}
		

		private DispatcherTimer reloadServerDataCheckTimer = new DispatcherTimer();
		/// <summary>
		/// Maps a country code to its nodes. ParseData rebuilds it wholesale rather than merging.
		/// </summary>
		private Dictionary<string, List<VPNNodeModel>> vpnList = new Dictionary<string, List<VPNNodeModel>>();
		/// <summary>
		/// Bound view of vpnList with one VPNCountryModel per country, cleared and refilled after
		/// each successful parse.
		/// </summary>
		public ObservableCollection<VPNCountryModel> dataList = new ObservableCollection<VPNCountryModel>();
		public AppNodeChooseInfo appNodeChooseInfo = new AppNodeChooseInfo();

		private VPNDataManager() {
			loadLocalData();

			// The timer is not started here; HttpRequestComplete starts it after the first
			// successful server load.
			reloadServerDataCheckTimer.Interval = TimeSpan.FromMinutes(25);
			reloadServerDataCheckTimer.Tick += new EventHandler(reloadServerDataCheckHandler);
        }
        public void startLoadData() {
			loadServerData();
		}
		private bool serverDataLoaded = false;
		~VPNDataManager() {
			if (reloadServerDataCheckTimer.IsEnabled) {
				reloadServerDataCheckTimer.Stop();
			}
		}

        /// <summary>
        /// Returns the index of the first country whose code is "us" in any letter case, or -1 when
        /// the list is empty or has no such country.
        /// </summary>
        public int IndexOfUS() {
            if (dataList.Count <= 0) return -1;
            for (int i = 0; i < dataList.Count; i++) {
                if (dataList[i].CountryCode.ToLower() == "us") return i;
            }
            return -1;
        }

        private void reloadServerDataCheckHandler(object sender, EventArgs e) {
			loadServerData();
		}
		public event EventHandler<VPNDataManagerEventArgs> Tick;

        public void setUserReviewed() {
            LocalStore.Instance.SetObject("app_is_user_reviewed", 1);
            LocalStore.Instance.AsyncFile();
        }
        /// <summary>
        /// Stores whole hours elapsed since the Unix epoch; the cast truncates partial hours.
        /// appNeedShowReview compares against this value.
        /// </summary>
        public void setReviewLastShow() {
            DateTime start = new DateTime(1970,1,1).ToLocalTime();
            long hours = (long) (System.DateTime.Now.ToLocalTime() - start).TotalHours;
            LocalStore.Instance.SetObject("app_review_last_show", hours);
            LocalStore.Instance.AsyncFile();
        }

        /// <summary>
        /// A missing counter starts at 0, so the first call stores 1. Any error is swallowed.
        /// </summary>
        public void appStartTimesAdd() {
            try {
                object v = LocalStore.Instance.GetObject("app_start_time");
                long times = 0;
                if (v != null) times = Convert.ToInt64(v);
                times = times + 1;
                LocalStore.Instance.SetObject("app_start_time", times);
                LocalStore.Instance.AsyncFile();
            } catch (Exception e) {
                e.ToString();
            }
        }
        /// <summary>
        /// Records the first-launch hour only once; later calls return early because the key
        /// already exists.
        /// </summary>
        public void appFirstStart() {
            try {
                object v = LocalStore.Instance.GetObject("app_first_start_time");
                if (v != null) return;
                DateTime start = new DateTime(1970, 1, 1).ToLocalTime();
                long hours = (long)(System.DateTime.Now.ToLocalTime() - start).TotalHours;
                LocalStore.Instance.SetObject("app_first_start_time", hours);
                LocalStore.Instance.AsyncFile();
            } catch (Exception e) {
                e.ToString();
            }
        }

        /// <summary>
        /// Returns true once disablelaterbuttonafter days have passed since the first launch; -1
        /// turns this off. A missing record or any error gives false. Example: a setting of 3 means
        /// 72 hours, so a first launch at hour 480000 hides the button from hour 480072.
        /// </summary>
        public bool appNeedHideLaterButton() {
            try {
                if(appNodeChooseInfo.disablelaterbuttonafter == -1) {
                    return false;
                }
                object v= LocalStore.Instance.GetObject("app_first_start_time");
                if (v == null) return false;
                long fv = Convert.ToInt64(v);
                DateTime start = new DateTime(1970, 1, 1).ToLocalTime();
                long hours = (long)(System.DateTime.Now.ToLocalTime() - start).TotalHours;
                if(hours-fv >= appNodeChooseInfo.disablelaterbuttonafter*24) {
                    return true;
                } else {
                    return false;
                }
            } catch (Exception e) {
                return false;
            }
        }
        /// <summary>
        /// Returns true only when launches have reached reviewAfterStartTimes, the user has not
        /// reviewed, and showReviewAfter days have passed since the last prompt. With the defaults
        /// 5 and 7, a fifth launch with no prompt yet (treated as hour 0) gives true; after
        /// setReviewLastShow at hour H, it stays false until hour H+168.
        /// </summary>
        public bool appNeedShowReview() {
            try {
                object sv=LocalStore.Instance.GetObject("app_start_time");
                if (sv == null) return false;
                if (Convert.ToInt64(sv) < appNodeChooseInfo.reviewAfterStartTimes) return false;
                object urv = LocalStore.Instance.GetObject("app_is_user_reviewed");
                if (urv != null) return false;
                object rlts= LocalStore.Instance.GetObject("app_review_last_show");
                if (rlts == null) {
                    rlts = 0L;
                }
                DateTime start = new DateTime(1970, 1, 1).ToLocalTime();
                long hours = (long)(System.DateTime.Now.ToLocalTime() - start).TotalHours;
                if (hours - Convert.ToInt64(rlts) >= appNodeChooseInfo.showReviewAfter*24) {
                    return true;
                } else {
                    return false;
                }
            } catch (Exception e) {
                e.ToString();
                return false;
            }
        }

        /// <summary>
        /// Restores state from the cache before any network call. The two blocks fail
        /// independently, so a bad app-info cache keeps the restored node list, and a missing node
        /// cache leaves the lists empty.
        /// </summary>
        private void loadLocalData() {

            try {
                string s = (string)LocalStore.Instance.GetObject("vpn_list_data");
                Dictionary<string, string> resData = JsonConvert.DeserializeObject<Dictionary<string, string>>(s);
                ParseData(resData["data"]);
                this.dataList.Clear();
                foreach (var pair2 in vpnList) {
                    VPNCountryModel cd = new VPNCountryModel(pair2.Key, pair2.Value);
                    this.dataList.Add(cd);
                }
            } catch (Exception e) {
                e.ToString();
            }

            try {
                Dictionary<string, dynamic> resData2 = JsonConvert.DeserializeObject<Dictionary<string, dynamic>>((string)LocalStore.Instance.GetObject("app_node_choose_info"));
                this.appNodeChooseInfo.pingWeight = (int)resData2["pingweight"];
                this.appNodeChooseInfo.countWeight = (int)resData2["countweight"];
                this.appNodeChooseInfo.reviewAfterStartTimes = (int)resData2["reviewafter"];
                this.appNodeChooseInfo.disablelaterbuttonafter = (int)resData2["disablelaterbuttonafter"];
                
            } catch (Exception e) {
                e.ToString();
            }
        }

		/// <summary>
		/// Being async void, this cannot be awaited and handles its own exceptions. Failures while
		/// starting the node request reach Tick as a message, and the app-info request still runs
		/// afterwards.
		/// </summary>
		private async void loadServerData() {
			try { 

				//获得节点数据
				string url = DataAPI.VPNListApi();
				// The request body is the JSON of these fields passed through WinAes.WinAESCrypt.
				string content = WinAes.WinAESCrypt(JsonToDict.Encode(new Dictionary<string, string> {
					["tagname"] = "vpnhost-windows-welledor",
					["username"]= "MyUserName",
				}));
				Http h = new Http("POST", url, null, content);
				h.AsyncDo(HttpRequestComplete);

			} catch (Exception e) {
				if (Tick != null) {
					Tick(this, new VPNDataManagerEventArgs( e.Message));
				}
			}

			// The package identity name is sent as app_package_name in the query string.
			string pn = Windows.ApplicationModel.Package.Current.Id.Name;
			using (HttpClient client = new HttpClient()) {
				try {
					string url = DataAPI.APPInfoApi();
					Uri uri = new Uri($"{url}?app_package_name={pn}");
					HttpResponseMessage response = await client.PostAsync(uri, null);
					if (response.StatusCode == Windows.Web.Http.HttpStatusCode.Ok)
					{
						string res = await response.Content.ReadAsStringAsync();
						// The raw response is cached before parsing, so loadLocalData can reuse it
						// on the next start.
						LocalStore.Instance.SetObject("app_node_choose_info", res);
						LocalStore.Instance.AsyncFile();
						// The settings are applied only when apppackageversion is present.
						// Json.NET boxes JSON integers as Int64, which is what the unboxing casts
						// to long rely on.
						Dictionary<string, object> o = JsonConvert.DeserializeObject<Dictionary<string,object>>(res);
						if (o.ContainsKey("apppackageversion"))
						{
							string packageVersion = (string)o["apppackageversion"];
							object pingWeight = o["pingweight"];
							object countWeight = o["countweight"];
							object reviewAfter = o["reviewafter"];
							object disablelaterbuttonafter = o["disablelaterbuttonafter"];
							this.appNodeChooseInfo.pingWeight = (long)pingWeight;
							this.appNodeChooseInfo.countWeight = (long)countWeight;
							this.appNodeChooseInfo.reviewAfterStartTimes = (long)reviewAfter;
							this.appNodeChooseInfo.disablelaterbuttonafter = (long)disablelaterbuttonafter;
	                    }

					}
					
				} catch (Exception e) {
					Console.WriteLine(e.ToString());
				}
			}
		}

		

		/// <summary>
		/// A transport error or parse failure is passed to Tick as a message. On success this
		/// caches the response, rebuilds dataList, starts the reload timer once and raises Tick
		/// with null args, which subscribers must treat as success. A null response with no error
		/// does nothing.
		/// </summary>
		private void HttpRequestComplete(string res, HttpException e) {
			if (e != null) {
				if (Tick != null) {
					Tick(this, new VPNDataManagerEventArgs( e.Message));
				}
				return;
			}

			if (res != null) {
				try {
					//缓存资源
					LocalStore.Instance.SetObject("vpn_list_data", res);
					LocalStore.Instance.AsyncFile();
					// The response's "data" field holds the payload that ParseData decodes.
					Dictionary<string, string> resData = (Dictionary<string, string>)JsonToDict.Decode(res, typeof(Dictionary<string, string>));
					string originData = resData["data"];

					ParseData(originData);

					this.dataList.Clear();
					foreach(var pair2 in vpnList) {
						VPNCountryModel cd = new VPNCountryModel(pair2.Key, pair2.Value);
						this.dataList.Add(cd);
					}

					serverDataLoaded = true;
					if (!reloadServerDataCheckTimer.IsEnabled) {
						reloadServerDataCheckTimer.Start();
					}

					if (Tick != null) {
						Tick(this, null);
					}
				} catch (Exception exc) {
					if (Tick != null) {
						Tick(this, new VPNDataManagerEventArgs(exc.Message));
					}
				}
			}
		}
		/// <summary>
		/// Decodes the payload with WinAes.WinAESDecrypt before calling Clear, so a payload that
		/// fails to decode leaves the previous vpnList intact. Paid nodes are grouped first and
		/// free ones after, so within a country paid nodes come first. Each node gets its free flag
		/// and password here and starts pinging.
		/// </summary>
		private void ParseData(string originData) {
			VPNListModel lm = JsonConvert.DeserializeObject<VPNListModel>(WinAes.WinAESDecrypt(originData));
			this.vpnList.Clear();
			foreach (VPNNodeModel n in lm.vpn_list) {
				n.free = false;
				n.pass = "YOUR_VPN_PASSWORD";
				n.StartPing();
				List<VPNNodeModel> cnl;
				if (!vpnList.ContainsKey(n.country)) {
					cnl = new List<VPNNodeModel>();
					vpnList[n.country] = cnl;
				}
				else {
					cnl = vpnList[n.country];
				}
				cnl.Add(n);
			}
			foreach (VPNNodeModel n in lm.vpn_list_free) {
				n.free = true;
				n.pass = "YOUR_VPN_PASSWORD";
				n.StartPing();
				List<VPNNodeModel> cnl;
				if (!vpnList.ContainsKey(n.country)) {
					cnl = new List<VPNNodeModel>();
					vpnList[n.country] = cnl;
				}
				else {
					cnl = vpnList[n.country];
				}
				cnl.Add(n);
			}
		}
	}

	/// <summary>
	/// Carries an error message; successful loads raise Tick with null instead.
	/// </summary>
	public class VPNDataManagerEventArgs :EventArgs {
		public string Msg { get; set; }

		public VPNDataManagerEventArgs(string msg) {
			this.Msg = msg;
		}
	}
}
