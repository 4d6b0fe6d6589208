/*
 * Tells whether the installed package is newer than the version the backend's app-info route
 * reports as published, by posting the package name and comparing four-part versions. A non-200
 * reply, a missing key, bad version text or any other exception gives false.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using DrariLio;
using Newtonsoft.Json;
using Windows.Web.Http;

namespace WinCoreLib.Core.Store {
	public static class AppVersion {
		/// <summary>True while the running package is newer than the published one (the store is still reviewing it)</summary>
		public static async Task<bool> InAppReview() {
			try {
				var id = Windows.ApplicationModel.Package.Current.Id;
				using (HttpClient client = new HttpClient()) {
					HttpResponseMessage response = await client.PostAsync(new Uri($"{DataAPI.APPInfoApi()}?app_package_name={id.Name}"), null);
					if (response.StatusCode != HttpStatusCode.Ok) {
						return false;
					}
					var info = JsonConvert.DeserializeObject<Dictionary<string, object>>(await response.Content.ReadAsStringAsync());
					Version p = Version.Parse((string)info["apppackageversion"]);
					Version published = new Version(p.Major, p.Minor, Math.Max(p.Build, 0), Math.Max(p.Revision, 0));
					Version running = new Version(id.Version.Major, id.Version.Minor, id.Version.Build, id.Version.Revision);
					return running > published;
				}
			} catch (Exception) {
				return false;
			}
		}
	}
}
