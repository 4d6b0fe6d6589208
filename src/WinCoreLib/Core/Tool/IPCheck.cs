/*
 * Both IP checks return false for any input, including null.
 */
namespace WinCoreLib.Core.Tool {
	public class IPCheck {
		public static bool CheckCurrentIP() {
			return false;
		}
		public static bool CheckIP(string ip) {
			return false;
		}


	}
}
