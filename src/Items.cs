using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// Base of every item of a panel: a shortcut, a control-panel applet or a folder
internal abstract class ณ : IDisposable
{
	private const String StartKey = @"HKEY_LOCAL_MACHINE\Security\Shell\StartInfo\Start";

	private String name = String.Empty;

	private String path = String.Empty;

	private String iconPath = String.Empty;

	private String registryKey = String.Empty;

	private ItemIcon icon;

	private List<ณ> children = new List<ณ> ();

	protected String arguments = String.Empty;

	protected AppletInfo appletInfo;

	// Release the icon; it loads again when asked for
	public void Dispose () {
		this.จ (this.iconPath);
	}

	// Fill the item from { path } of a shortcut or a folder
	public virtual void ก (Object[] values) {
		String path = (String)values [0];
		this.Locate (
			path,
			this.ฐ () ? Path.GetFileName (path) : Path.GetFileNameWithoutExtension (path),
			StartKey + path.Substring (global::Globals.ProgramsFolder.Length));
	}

	// Set where the item is, its name, its registry key and the icon kept under that key
	protected void Locate (String path, String name, String registryKey) {
		this.ค (path);
		this.ข (name);
		this.ญ (registryKey);
		this.จ ((Registry.GetValue (registryKey, "Icon", null) as String) ?? path);
	}

	// Display name
	public void ข (String name) {
		this.name = name;
	}

	public String ฃ () {
		return this.name;
	}

	// Path of the shortcut file or the folder, without a separator at its end
	public void ค (String path) {
		this.path = path.TrimEnd (Path.DirectorySeparatorChar);
	}

	public String ฅ () {
		return this.path;
	}

	// Arguments given with the path
	public String ง () {
		return this.arguments;
	}

	// Icon path
	public void จ (String iconPath) {
		this.iconPath = iconPath;
		if (this.icon != null) {
			this.icon.Dispose ();
			this.icon = null;
		}
	}

	public String ฉ () {
		return this.iconPath;
	}

	// The icon, loaded from the icon path
	public ItemIcon ช () {
		if (this.icon == null) {
			this.icon = new ItemIcon (this.iconPath);
		}
		return this.icon;
	}

	// Registry key
	public void ญ (String registryKey) {
		this.registryKey = registryKey;
	}

	public String ฎ () {
		return this.registryKey;
	}

	// A control-panel applet's information
	public AppletInfo ฏ () {
		return this.appletInfo;
	}

	// Is a folder
	public virtual Boolean ฐ () {
		return false;
	}

	// A folder's children
	public List<ณ> ฒ () {
		return this.children;
	}

	// A copy with the values it has now
	public ณ ต () {
		ณ copy = (ณ)this.MemberwiseClone ();
		copy.icon = null;
		return copy;
	}

	// The same item
	public Boolean ถ (ณ other) {
		return other != null && this.path == other.path && this.arguments == other.arguments;
	}
}

// C# names no member after its class: a folder adds a child, in order, through this extension
internal static class FolderExtensions
{
	public static void ณ (this ณ folder, ณ child) {
		Int32 index = folder.ฒ ().BinarySearch (child, new ขค ());
		folder.ฒ ().Insert ((index < 0) ? ~index : index, child);
	}
}

// A shortcut, or a control-panel applet
internal class ขฑ : ณ
{
	private const Int32 NewInquire = 8;

	// Fill from { path } of a shortcut, or { "file.cpl,N", library } of an applet
	public override void ก (Object[] values) {
		if (values.Length < 2) {
			base.ก (values);
			return;
		}
		String applet = (String)values [0];
		String index = applet.Split (',') [1];
		IntPtr buffer = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (AppletInfo)));
		try {
			global::ขญ.MMGetAppletInfo ((IntPtr)values [1], NewInquire, new IntPtr (Int32.Parse (index)), buffer);
			this.appletInfo = (AppletInfo)Marshal.PtrToStructure (buffer, typeof (AppletInfo));
		} finally {
			Marshal.FreeHGlobal (buffer);
		}
		this.arguments = applet;
		this.Locate (
			Path.Combine (global::Globals.WindowsFolder, "ctlpnl.exe"),
			this.appletInfo.szName,
			String.Format (
				@"HKEY_LOCAL_MACHINE\ControlPanel{0}{1}",
				Path.DirectorySeparatorChar,
				(applet.ToLower ().Contains ("mycpl") ? index : this.appletInfo.szName)));
		if (Object.Equals (Registry.GetValue (this.ฎ (), "Hide", 0), 1)) {
			this.ข (String.Empty);
		}
	}
}

// A folder of All Programs
internal class ขฃ : ณ
{
	public override Boolean ฐ () {
		return true;
	}
}

// What a control-panel applet tells of itself when asked
[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct AppletInfo
{
	// The applet's data
	public IntPtr ค;

	[MarshalAs (UnmanagedType.ByValTStr, SizeConst = 32)]
	public String szName;
}

// An item's icon: the image its icon path names, or a blank placeholder
internal sealed class ItemIcon : IDisposable
{
	private Bitmap image;

	public ItemIcon (String path) {
		try {
			this.image = new Bitmap (path);
		} catch {
			this.image = null;
		}
	}

	public void Dispose () {
		if (this.image != null) {
			this.image.Dispose ();
		}
	}

	// Draw into rect, given as left, top, right, bottom
	public void บ (IntPtr hdc, ref Rectangle rect, IntPtr unusedSource) {
		Rectangle bounds = Rectangle.FromLTRB (rect.X, rect.Y, rect.Width, rect.Height);
		using (Graphics graphics = Graphics.FromHdc (hdc)) {
			if (this.image != null) {
				graphics.DrawImage (this.image, bounds);
			} else {
				using (Pen pen = new Pen (Color.Gray)) {
					graphics.DrawRectangle (pen, bounds.X, bounds.Y, bounds.Width - 1, bounds.Height - 1);
				}
			}
		}
	}
}

// A row of up to four items
internal class ก
{
	private List<ณ> items = new List<ณ> ();

	// Add the item; false when the row is full
	public Boolean af (ณ item) {
		if (this.items.Count == 4) {
			return false;
		}
		this.items.Add (item);
		return true;
	}

	public List<ณ> ข () {
		return this.items;
	}
}

// A panel's saved state
internal class ด
{
	private String name = String.Empty;

	private String folderPath = String.Empty;

	private List<ณ> items;

	private List<ListItem> blocks;

	public void ก (String name) {
		this.name = name;
	}

	public String ข () {
		return this.name;
	}

	public void ฃ (String folderPath) {
		this.folderPath = folderPath;
	}

	public String ค () {
		return this.folderPath;
	}

	public void ฅ (List<ณ> items) {
		this.items = items;
	}

	public List<ณ> ฆ () {
		return this.items;
	}

	public void ง (List<ListItem> blocks) {
		this.blocks = blocks;
	}

	public List<ListItem> จ () {
		return this.blocks;
	}
}

// Order of the items: by name; while ha is set, most recently launched first
internal class ขค : IComparer<ณ>
{
	public static Boolean ha;

	public Int32 Compare (ณ x, ณ y) {
		return ขค.ก (x, y);
	}

	public static Int32 ก (ณ x, ณ y) {
		if (ขค.ha) {
			Int32 recent = global::RecentFavorites.LaunchTime (y).CompareTo (global::RecentFavorites.LaunchTime (x));
			if (recent != 0) {
				return recent;
			}
		}
		return String.Compare (x.ฃ (), y.ฃ (), StringComparison.CurrentCultureIgnoreCase);
	}
}
