/*
 * Declares a P/Invoke binding to kernel32's Unicode CreateSymbolicLinkW, with the result
 * marshalled as a one-byte bool.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace steamcmdplugin {
	internal class NativeMethods {
		[DllImport("kernel32.dll", EntryPoint = "CreateSymbolicLinkW", CharSet = CharSet.Unicode)]
		[return: MarshalAs(UnmanagedType.U1)]
		public static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);
	}
}
