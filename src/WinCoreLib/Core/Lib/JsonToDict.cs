/*
 * Wraps Json.NET: Encode turns any object into JSON text, and Decode parses text into the runtime
 * type it is given.
 */
using System;
using Newtonsoft.Json;

namespace WinCoreLib.Core.Lib {
	public static class JsonToDict {
		public static string Encode(object dict) {
			return JsonConvert.SerializeObject(dict);
		}
		public static object Decode(string text, Type type) {
			return JsonConvert.DeserializeObject(text, type);
		}
	}
}
