using System;
using System.Security.Cryptography;
using System.Text;
using VPNProxy.CheckIp;
using VPNProxy.Http;

namespace WinCoreLib.Core.Tool {
	/// <summary>AES-CBC with key and IV derived from the secret: same input, same output</summary>
	public static class WinAes {
		/// <summary>For URL path segments: hex text</summary>
		public static string Encrypt(string text, string key) {
			return Util.ToHexString(Crypt(Encoding.UTF8.GetBytes(text), key, true));
		}
		/// <summary>Base64 text with the shared secret</summary>
		public static string WinAESCrypt(string text) {
			return Convert.ToBase64String(Crypt(Encoding.UTF8.GetBytes(text), SharedSecret.Value, true));
		}
		public static string WinAESDecrypt(string text) {
			return Encoding.UTF8.GetString(Crypt(Convert.FromBase64String(text), SharedSecret.Value, false));
		}
		private static byte[] Crypt(byte[] data, string key, bool encrypt) {
			byte[] secret = Encoding.UTF8.GetBytes(key);
			using (Aes aes = Aes.Create())
			using (SHA256 sha = SHA256.Create())
			using (MD5 md5 = MD5.Create()) {
				aes.Key = sha.ComputeHash(secret);
				aes.IV = md5.ComputeHash(secret);
				using (ICryptoTransform t = encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()) {
					return t.TransformFinalBlock(data, 0, data.Length);
				}
			}
		}
	}
}
