// Stand-in for the device's native calls (the launcher's native helper, coredll and aygshell):
// control-panel applets, shortcuts and the device lock. On this machine a .cpl is a text file
// naming its applets, one a line; a library handle stands for a .cpl read by MMLoadCplApplet.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

internal static class NativeMethods
{
	// The CPlApplet messages answered here
	public const Int32 Initialize = 1;
	public const Int32 GetCount = 2;
	public const Int32 NewInquire = 8;

	private static Dictionary<IntPtr, String[]> libraries = new Dictionary<IntPtr, String[]> ();

	private static Int32 lastLibrary;

	// Load a .cpl; IntPtr.Zero when it cannot be read
	public static IntPtr MMLoadCplApplet (String path) {
		String[] applets;
		try {
			applets = File.ReadAllLines (path).Where (line => line.Trim ().Length > 0).ToArray ();
		} catch {
			return IntPtr.Zero;
		}
		lock (NativeMethods.libraries) {
			IntPtr library = new IntPtr (++ NativeMethods.lastLibrary);
			NativeMethods.libraries [library] = applets;
			return library;
		}
	}

	// Send a CPlApplet message to a loaded .cpl
	public static IntPtr MMGetAppletInfo (
		IntPtr library
		, Int32 message
		, IntPtr param1
		, IntPtr param2) {
		String[] applets;
		lock (NativeMethods.libraries) {
			if (! NativeMethods.libraries.TryGetValue (library, out applets)) {
				return IntPtr.Zero;
			}
		}
		switch (message) {
		case Initialize:
			return new IntPtr (1);
		case GetCount:
			return new IntPtr (applets.Length);
		case NewInquire:
			AppletInfo info = new AppletInfo ();
			info.lData = param1;
			info.szName = applets [param1.ToInt32 ()].Trim ();
			Marshal.StructureToPtr (info, param2, false);
			return IntPtr.Zero;
		}
		return IntPtr.Zero;
	}

	public static Boolean FreeLibrary (IntPtr library) {
		lock (NativeMethods.libraries) {
			return NativeMethods.libraries.Remove (library);
		}
	}

	// Write a device shortcut: the target's length, '#', the target
	public static Boolean SHCreateShortcut (StringBuilder shortcut, StringBuilder target) {
		try {
			File.WriteAllText (shortcut.ToString (), String.Format ("{0}#{1}", target.Length, target));
			return true;
		} catch {
			return false;
		}
	}

	// Lock the device: there is no device here, so it says so
	public static Int32 SHDeviceLockAndPrompt () {
		Console.WriteLine ("Device locked");
		return 0;
	}
}
