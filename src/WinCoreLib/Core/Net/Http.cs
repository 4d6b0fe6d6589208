/*
 * Sends one HTTP request on a thread-pool task and hands the response body or a wrapped failure to
 * a callback. An Http object holds the method, URL, headers and optional body fixed at
 * construction. AsyncDo runs Send, catches any exception and calls back once with either the body
 * or the error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace WinCoreLib.Core.Net {
	public class HttpException : Exception {
		public HttpException(string message) : base(message) {
		}
	}
	/// <summary>One request; AsyncDo calls back on the caller's context with the body or the failure</summary>
	public class Http {
		private readonly string method;
		private readonly string url;
		private readonly Dictionary<string, string> headers;
		private readonly string content;

		public Http(string method, string url, Dictionary<string, string> headers, string content) {
			this.method = method;
			this.url = url;
			this.headers = headers;
			this.content = content;
		}

		public async void AsyncDo(Action<string, HttpException> callback) {
			string body = null;
			HttpException error = null;
			try {
				body = await Task.Run(() => Send());
			} catch (Exception e) {
				// The message of the inner exception is used when there is one, otherwise the
				// caught exception's own message.
				error = new HttpException((e.InnerException ?? e).Message);
			}
			// the await came back on the caller's context
			callback(body, error);
		}

		private async Task<string> Send() {
			using (HttpClient client = new HttpClient())
			using (HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method), url)) {
				if (headers != null) {
					foreach (var pair in headers) {
						// The returned bool is ignored, so a header the request collection refuses
						// is dropped silently.
						request.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
					}
				}
				if (content != null) {
					// StringContent also sets a text/plain content type with a UTF-8 charset.
					request.Content = new StringContent(content, Encoding.UTF8);
				}
				using (HttpResponseMessage response = await client.SendAsync(request)) {
					// A non-2xx status throws here, and AsyncDo turns that into the error
					// argument.
					response.EnsureSuccessStatusCode();
					return await response.Content.ReadAsStringAsync();
				}
			}
		}
	}
}
