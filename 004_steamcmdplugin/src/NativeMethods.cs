using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace steamcmdplugin {
	/// <summary>
	/// P/Invoke declarations for Win32 calls; the Unicode charset binds the wide-character entry
	/// point.
	/// </summary>
	internal class NativeMethods {
		[DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", CharSet = CharSet.Unicode)]
		public static extern int CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);
	}
}
