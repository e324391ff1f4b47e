using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

// The Recent and Favorites lists, kept in the registry across restarts: one value an item,
// named by its path and arguments, holding the time it was last added or launched
internal static class RecentFavorites
{
	private const String ListsKey = @"Software\MMAppLauncher\";

	// Load a list: "recent" or "favorite"
	public static void LoadList (String list, out List<AppItem> items) {
		items = new List<AppItem> ();
		// CreateSubKey makes the key when it is missing, so a first run reads an empty list
		// instead of failing.
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey (ListsKey + list)) {
			foreach (String name in key.GetValueNames ()) {
				// A value whose file or applet cannot be loaded is skipped, so one broken entry
				// never empties the whole list.
				try {
					// A panel that holds the item already hands it on: a rename or move changes that one
					ShortcutItem item = RecentFavorites.Load (name);
					items.Add (MMAppLauncher<ShortcutItem, FolderItem>.FindItem (item) ?? item);
				} catch {
				}
			}
		}
	}

	// Add an item: "ADD NEW", "MODIFY OLD" (recent, launched again) or "NOT MODIFY" (favorite already there)
	public static Exception Add (String list, ShortcutItem item) {
		try {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey (ListsKey + list)) {
				Boolean exists = key.GetValue (RecentFavorites.Name (item)) != null;
				if (exists && list == "favorite") {
					// Add always returns an Exception, even on success; callers tell the outcome
					// by its Message.
					return new Exception ("NOT MODIFY");
				}
				// Stored as QWord ticks, since LaunchTime only accepts an Int64.
				key.SetValue (RecentFavorites.Name (item), DateTime.Now.Ticks, RegistryValueKind.QWord);
				return new Exception (exists ? "MODIFY OLD" : "ADD NEW");
			}
		} catch (Exception exception) {
			return exception;
		}
	}

	// Remove an item; null when done
	public static Exception Remove (String list, ShortcutItem item) {
		try {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey (ListsKey + list)) {
				// DeleteValue throws when the value is absent, so removing an item that is not
				// listed returns that exception, not null.
				key.DeleteValue (RecentFavorites.Name (item));
			}
			return null;
		} catch (Exception exception) {
			return exception;
		}
	}

	// Replace an item after it was renamed or moved
	public static void Replace (String list, ShortcutItem oldItem, ShortcutItem newItem) {
		try {
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey (ListsKey + list)) {
				Object time = key.GetValue (RecentFavorites.Name (oldItem));
				if (time != null) {
					key.DeleteValue (RecentFavorites.Name (oldItem));
					// The old ticks move with the item, so it keeps its place in Recent.
					key.SetValue (RecentFavorites.Name (newItem), time, RegistryValueKind.QWord);
				}
			}
		} catch {
		}
	}

	// When the item was last launched; 0 when it is not in Recent
	public static Int64 LaunchTime (AppItem item) {
		// Registry.GetValue gives null when the key is missing, which also ends as 0.
		Object time = Registry.GetValue (@"HKEY_CURRENT_USER\" + ListsKey + "recent", RecentFavorites.Name (item), null);
		return (time is Int64) ? (Int64)time : 0;
	}

	private static String Name (AppItem item) {
		// Plain shortcut "\Windows\x.exe" with no arguments gives "\Windows\x.exe|", and Load
		// splits at that '|'.
		return item.GetPath () + "|" + item.GetArguments ();
	}

	private static ShortcutItem Load (String name) {
		String[] parts = name.Split ('|');
		ShortcutItem item = new ShortcutItem ();
		// Empty arguments mean a plain shortcut. Otherwise the arguments name an applet, and the
		// part before the first comma is its .cpl in the Windows folder.
		if (parts [1].Length == 0) {
			item.Initialize (new Object[] {
				parts [0] });
			return item;
		}
		// A control-panel applet tells its name again
		IntPtr library = NativeMethods.MMLoadCplApplet (Path.Combine (Globals.WindowsFolder, parts [1].Split (',') [0]));
		if (library == IntPtr.Zero) {
			throw new FileNotFoundException (parts [1]);
		}
		try {
			NativeMethods.MMGetAppletInfo (library, NativeMethods.Initialize, IntPtr.Zero, IntPtr.Zero);
			item.Initialize (new Object[] {
				parts [1],
				library });
		} finally {
			// Freed even when Initialize throws. The handle is dead once Load returns, so the item
			// must take what it needs during Initialize.
			NativeMethods.FreeLibrary (library);
		}
		return item;
	}
}
