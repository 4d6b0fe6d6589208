/*
 * Builds endpoint URLs by encrypting each endpoint name and the API version with WinAes under the
 * KEY constant. Each encrypted segment is joined under the configured host as host/version/name,
 * and the three builders differ only in the name string they encrypt.
 */
using System.Runtime.CompilerServices;
using WinCoreLib.Core.Tool;
using static WinCoreLib.Core.Tool.Log;

namespace DrariLio {
	public class DataAPI {
		private const string KEY = "YOUR_API_KEY";

		/// <summary>
		/// Read from application settings on every access, so a changed host applies to the next
		/// URL built.
		/// </summary>
		private static string HOST => VPNProxy.Properties.Settings.Default.ApiHost;
		private const string APIVersion = "v1";
		public static string VPNListApi() {
			string ename = WinAes.Encrypt("vpnlist", KEY);
			string eapiversion = WinAes.Encrypt(APIVersion, KEY);
			return $"{HOST}/{eapiversion}/{ename}";
		}
		public static string APPInfoApi() {
			string ename = WinAes.Encrypt("appinfo", KEY);
			string eapiversion = WinAes.Encrypt(APIVersion, KEY);
			return $"{HOST}/{eapiversion}/{ename}";
		}
		public static string FeedbackApi() {
			string ename = WinAes.Encrypt("feedback", KEY);
			string eapiversion = WinAes.Encrypt(APIVersion, KEY);
			return $"{HOST}/{eapiversion}/{ename}";
		}

	}
}
