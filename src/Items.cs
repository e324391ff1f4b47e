using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// Base of every item of a panel: a shortcut, a control-panel applet or a folder
internal abstract class AppItem : IDisposable
{
	private const String StartKey = @"HKEY_LOCAL_MACHINE\Security\Shell\StartInfo\Start";

	private String name = String.Empty;

	private String path = String.Empty;

	private String iconPath = String.Empty;

	private String registryKey = String.Empty;

	private ItemIcon icon;

	private List<AppItem> children = new List<AppItem> ();

	protected String arguments = String.Empty;

	protected AppletInfo appletInfo;

	// Release the icon; it loads again when asked for
	public void Dispose () {
		// Setting the same icon path drops the loaded icon, and GetIcon loads it again, so the
		// item stays usable after Dispose.
		this.SetIconPath (this.iconPath);
	}

	// Fill the item from { path } of a shortcut or a folder
	public virtual void Initialize (Object[] values) {
		String path = (String)values [0];
		// Folders keep their whole name, while shortcuts lose the extension, so Notes.lnk shows as
		// Notes. The path must lie under Globals.ProgramsFolder: ...\Programs\Games\Notes.lnk gets
		// the key StartKey + \Games\Notes.lnk.
		this.Locate (
			path,
			this.IsFolder () ? Path.GetFileName (path) : Path.GetFileNameWithoutExtension (path),
			StartKey + path.Substring (Globals.ProgramsFolder.Length));
	}

	// Set where the item is, its name, its registry key and the icon kept under that key
	protected void Locate (String path, String name, String registryKey) {
		this.SetPath (path);
		this.SetName (name);
		this.SetRegistryKey (registryKey);
		// A missing key or value, or one that is not a string, falls back to the item's own path.
		this.SetIconPath ((Registry.GetValue (registryKey, "Icon", null) as String) ?? path);
	}

	// Display name
	public void SetName (String name) {
		this.name = name;
	}

	public String GetName () {
		return this.name;
	}

	// Path of the shortcut file or the folder, without a separator at its end
	public void SetPath (String path) {
		// Trailing separators are dropped so that Games\ and Games compare equal.
		this.path = path.TrimEnd (Path.DirectorySeparatorChar);
	}

	public String GetPath () {
		return this.path;
	}

	// Arguments given with the path
	public String GetArguments () {
		return this.arguments;
	}

	// Icon path
	public void SetIconPath (String iconPath) {
		this.iconPath = iconPath;
		if (this.icon != null) {
			this.icon.Dispose ();
			this.icon = null;
		}
	}

	public String GetIconPath () {
		return this.iconPath;
	}

	// The icon, loaded from the icon path
	public ItemIcon GetIcon () {
		if (this.icon == null) {
			this.icon = new ItemIcon (this.iconPath);
		}
		return this.icon;
	}

	// Registry key
	public void SetRegistryKey (String registryKey) {
		this.registryKey = registryKey;
	}

	public String GetRegistryKey () {
		return this.registryKey;
	}

	// A control-panel applet's information
	public AppletInfo GetAppletInfo () {
		return this.appletInfo;
	}

	// Is a folder
	public virtual Boolean IsFolder () {
		return false;
	}

	// A folder's children
	public List<AppItem> GetChildren () {
		return this.children;
	}

	// Add a child to a folder, in order
	public void AddChild (AppItem child) {
		// The children must already be in ItemComparer order. A negative result is the complement
		// of the insertion point, and an equal name goes beside its match.
		Int32 index = this.children.BinarySearch (child, new ItemComparer ());
		this.children.Insert ((index < 0) ? ~index : index, child);
	}

	// A copy with the values it has now
	public AppItem Copy () {
		// This is a shallow copy that shares the children list. The icon is not shared, so
		// disposing one item never disposes the other's.
		AppItem copy = (AppItem)this.MemberwiseClone ();
		copy.icon = null;
		return copy;
	}

	// The same item
	public Boolean IsSameItem (AppItem other) {
		// Every applet has the same path, so only the arguments tell applets apart.
		return other != null && this.path == other.path && this.arguments == other.arguments;
	}
}

// A shortcut, or a control-panel applet
internal class ShortcutItem : AppItem
{
	// Fill from { path } of a shortcut, or { "file.cpl,N", library } of an applet
	public override void Initialize (Object[] values) {
		if (values.Length < 2) {
			base.Initialize (values);
			return;
		}
		String applet = (String)values [0];
		// values [0] is "file.cpl,N" and values [1] is a boxed IntPtr. N must parse as an Int32.
		String index = applet.Split (',') [1];
		IntPtr buffer = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (AppletInfo)));
		try {
			NativeMethods.MMGetAppletInfo ((IntPtr)values [1], NativeMethods.NewInquire, new IntPtr (Int32.Parse (index)), buffer);
			this.appletInfo = (AppletInfo)Marshal.PtrToStructure (buffer, typeof (AppletInfo));
		} finally {
			Marshal.FreeHGlobal (buffer);
		}
		this.arguments = applet;
		// Applets run through ctlpnl.exe with "file.cpl,N" as arguments. Their key is named by the
		// index for mycpl files and by the applet name for any other.
		this.Locate (
			Path.Combine (Globals.WindowsFolder, "ctlpnl.exe"),
			this.appletInfo.szName,
			String.Format (
				@"HKEY_LOCAL_MACHINE\ControlPanel{0}{1}",
				Path.DirectorySeparatorChar,
				(applet.ToLower ().Contains ("mycpl") ? index : this.appletInfo.szName)));
		// A DWORD Hide of 1 empties the name, but the item is still filled.
		if (Object.Equals (Registry.GetValue (this.GetRegistryKey (), "Hide", 0), 1)) {
			this.SetName (String.Empty);
		}
	}
}

// A folder of All Programs
internal class FolderItem : AppItem
{
	public override Boolean IsFolder () {
		return true;
	}
}

// What a control-panel applet tells of itself when asked
[StructLayout (LayoutKind.Sequential, CharSet = CharSet.Unicode)]
internal struct AppletInfo
{
	// The applet's data
	public IntPtr lData;

	/// <summary>
	/// Marshalled as 32 UTF-16 characters inline, terminator included, so the name holds at most
	/// 31.
	/// </summary>
	[MarshalAs (UnmanagedType.ByValTStr, SizeConst = 32)]
	public String szName;
}

// An item's icon: the image its icon path names, or a blank placeholder
internal sealed class ItemIcon : IDisposable
{
	private Bitmap image;

	public ItemIcon (String path) {
		try {
			// Any failure to load leaves no image, and Draw shows a grey outline instead.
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
	public void Draw (IntPtr hdc, ref Rectangle rect, IntPtr unusedSource) {
		// rect carries right and bottom in Width and Height, so (4, 4, 36, 36) gives a 32-by-32
		// box at (4, 4).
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
internal class ItemRow
{
	private List<AppItem> items = new List<AppItem> ();

	// Add the item; false when the row is full
	public Boolean Add (AppItem item) {
		if (this.items.Count == 4) {
			return false;
		}
		this.items.Add (item);
		return true;
	}

	public List<AppItem> GetItems () {
		return this.items;
	}
}

// A panel's saved state
internal class PanelState
{
	private String name = String.Empty;

	private String folderPath = String.Empty;

	private List<AppItem> items;

	private List<ListItem> blocks;

	public void SetName (String name) {
		this.name = name;
	}

	public String GetName () {
		return this.name;
	}

	public void SetFolderPath (String folderPath) {
		this.folderPath = folderPath;
	}

	public String GetFolderPath () {
		return this.folderPath;
	}

	public void SetItems (List<AppItem> items) {
		this.items = items;
	}

	public List<AppItem> GetItems () {
		return this.items;
	}

	public void SetBlocks (List<ListItem> blocks) {
		this.blocks = blocks;
	}

	public List<ListItem> GetBlocks () {
		return this.blocks;
	}
}

// Order of the items: by name; while RecentFirst is set, most recently launched first
internal class ItemComparer : IComparer<AppItem>
{
	public static Boolean RecentFirst;

	public Int32 Compare (AppItem x, AppItem y) {
		return ItemComparer.CompareItems (x, y);
	}

	public static Int32 CompareItems (AppItem x, AppItem y) {
		if (ItemComparer.RecentFirst) {
			// y is compared before x, so later launch times sort first. Equal times fall back to
			// the name, with case ignored.
			Int32 recent = RecentFavorites.LaunchTime (y).CompareTo (RecentFavorites.LaunchTime (x));
			if (recent != 0) {
				return recent;
			}
		}
		return String.Compare (x.GetName (), y.GetName (), StringComparison.CurrentCultureIgnoreCase);
	}
}
