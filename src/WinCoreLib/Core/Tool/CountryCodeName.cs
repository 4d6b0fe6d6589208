/*
 * Maps country codes to display names from an embedded JSON resource; its "data" array is indexed
 * by countryCode once, when the singleton is first used. A load failure is shown in a message box.
 * CountryNameForCode looks up the exact-case code and returns it upper-cased when unknown, so "zz"
 * gives "ZZ".
 */
using System;
using System.Collections.Generic;
using VPNProxy.Properties;
using Newtonsoft.Json;

namespace WinCoreLib.Core.Tool {
	public class CountryCodeName {
		private static CountryCodeName _instance = null;
		private static readonly object SynObject = new object();
		public static CountryCodeName Instance {
			get {
				if (_instance == null) {
					lock (SynObject) {
						if (_instance == null) {
							_instance = new CountryCodeName();
						}
					}
				}
				return _instance;
			}
		}
		private Dictionary<string, CountryCodeNameModel> countryList;
		private CountryCodeName () {
			try {
				string jsonstr = Resources.encountryjson;
				Dictionary<string, List<CountryCodeNameModel>> json = JsonConvert.DeserializeObject<Dictionary<string, List<CountryCodeNameModel>>>(jsonstr);
				List<CountryCodeNameModel> data=json["data"];
				this.countryList = new Dictionary<string, CountryCodeNameModel>();
				foreach (var item in data) {
					// A later item with the same code replaces the earlier one.
					this.countryList[item.countryCode] = item;
				}
			} catch (Exception e) {
				System.Windows.MessageBox.Show(e.Message);
			}
		}
		public static string CountryNameForCode(string code) {
			if (!Instance.countryList.ContainsKey(code)) {
				return code.ToUpper();
			}
			return Instance.countryList[code].countryName;
		}
	}
	public class CountryCodeNameModel {
		public string countryName { get; set; }
		public string countryCode { get; set; }
	}
}
