/*
 * Declares the static Log class of the tool namespace, which has no members.
 */
namespace WinCoreLib.Core.Tool {
	public static class Log {
	}
}
