/*
 * Shows a scrollable launcher of icon rows for several named panels: the shortcut folder tree
 * under the programs folder, control panel applets, recent and favorite lists, and a Run screen
 * with a command box and a program list. From these panels the user can open folders, start
 * programs, and rename, move, re-icon, delete or hide entries. Each panel's item list and rendered
 * blocks are cached in a static PanelState list shared by every instance with the same type
 * arguments, so switching back to a panel reuses them. FindItem searches that whole cache to
 * decide whether an item dropped from one list may be disposed. Loading, refreshing and
 * recent/favorite updates run on background threads under string locks and reach the UI through
 * Invoke, while folder navigation is tracked in folderPath relative to the programs folder. After
 * a list change, ClearBlocks then BuildBlocks rebuild the rows, and most callers put the first
 * block's Y back so the scroll position is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using Microsoft.WindowsMobile.Forms;
using Microsoft.WindowsCE.Forms;

/// <summary>
/// TItem is constructed for shortcuts and applets, TFolder for folders; both need a parameterless
/// constructor because every item is created empty and then filled by Initialize with an object
/// array holding a path or an applet spec.
/// </summary>
internal class MMAppLauncher<TItem, TFolder> : ListControl
	where TItem : AppItem, new ()
	where TFolder : AppItem, new ()
{
	// Menu and dialog texts
	private const string AddToFavoriteText = "Add to favorite";
	private const string ModifyNameText = "Modify Name";
	private const string EnterNewNameText = "Please enter a new name";
	private const string ModifyIconText = "Modify Icon";
	private const string RemoveFromFavoriteText = "Remove from favorite";
	private const string HideSettingText = "Hide Setting";
	private const string RunText = "Run";
	private const string SelectIconTitle = "Select a new icon";
	private const string BackText = "Back";
	private const string LockText = "Lock";
	private const string RemoveItemText = "Remove Item";
	private const string ConfirmRemoveText = "Are you sure you want to remove the selected item?";
	private const string ErrorTitle = "Error";
	private const string FolderNotEmptyText = "The selected folder is not empty.";
	private const string NewFolderText = "New Folder";
	private const string EnterFolderNameText = "Please enter a new folder name";
	private const string MoveItemText = "Move Item";

	//--------------------

	private static List<PanelState> panels;

	private MainForm mainForm;

	private AppItem selectedItem;

	private ListItem selectedBlock;

	private List<AppItem> rootItems;

	private List<AppItem> currentItems;

	private PanelState currentPanel;

	private TextBox commandTextBox;

	private ListBox programListBox;

	private Button runButton;

	private InputPanel inputPanel;

	private String currentPanelName;

	private String lastIconDirectory;

	private StringBuilder folderPath;

	protected override void Dispose (
		Boolean disposing)
	{
		// The panel cache is static, so disposing one instance also disposes and empties the
		// cached items and blocks that every other instance with the same type arguments would
		// see.
		if (disposing) {

			// Make sure that the input panel is not enabled and dispose of it
			this.inputPanel.EnabledChanged -= new EventHandler (this.OnInputPanelEnabledChanged);
			// The handler is detached before Enabled is set to false, so turning the keyboard off
			// here does not call OnInputPanelEnabledChanged on a control that is being torn down.
			this.inputPanel.Enabled = false;
			this.inputPanel.Dispose ();

			// Dispose of the items
			foreach (PanelState panel in MMAppLauncher<TItem, TFolder>.panels) {
				// Blocks are disposed before items, for every cached panel, and then both lists
				// are emptied.
				foreach (ListItem block in panel.GetBlocks ()) {
					block.Dispose ();
				}
				foreach (AppItem item in panel.GetItems ()) {
					item.Dispose ();
				}
				panel.GetBlocks ().Clear ();
				panel.GetItems ().Clear ();
			}
			// Empties the shared list so a later FindItem call sees no panels.
			MMAppLauncher<TItem, TFolder>.panels.Clear ();

			// Dispose of the TextBox
			if (this.commandTextBox != null) {
				this.commandTextBox.Dispose ();
			}

			// Dispose of the ListBox
			if (this.programListBox != null) {
				this.programListBox.Dispose ();
			}

			// Dispose of the Button
			if (this.runButton != null) {
				this.runButton.Dispose ();
			}

		}
		base.Dispose (disposing);
	}

	// Construct all objects and variables
	public MMAppLauncher (
		MainForm mainForm
		, Color backColor)
		: base (backColor)
	{
		// Object to main program
		this.mainForm = mainForm;

		// The panel size
		base.Size = new Size (mainForm.Width, mainForm.Height - Globals.FrameHeight);

		// Initialized the first panel's name
		this.currentPanelName = "All Programs";

		// Temporary variables
		this.folderPath = new StringBuilder ();

		// All Panels
		MMAppLauncher<TItem, TFolder>.panels = new List<PanelState> ();

		// Software keyboard
		this.inputPanel = new InputPanel ();
		// Showing or hiding the soft keyboard resizes the Run panel's program list to the free
		// screen height.
		this.inputPanel.EnabledChanged += new EventHandler (this.OnInputPanelEnabledChanged);

		// A tap on an icon area goes to OnItemClick, and a hold on a row goes to
		// OnItemContextMenu.
		this.AddAreaClickHandler (new System.Action<ListItem, ActionArea>(this.OnItemClick));
		this.AddItemHoldHandler (new System.Action<ListItem>(this.OnItemContextMenu));
		// The first panel, All Programs, is loaded on a background thread, so the constructor
		// returns before any items or blocks exist.
		this.StartDisplayApps ();
	}

	// 更新除了設定以外的項目
	public void RefreshHome () {
		( new Thread(new ThreadStart(this.RefreshHomeWork)) {
			IsBackground = true,
		} ).Start ();
	}

	// 新增資料夾
	public void NewFolder () {
		// Any rejected input below is turned into an exception, so the catch shows an error box
		// and the finally always clears IsDialogOpen.
		try {
			// New folders can only be made while the All Programs panel is showing; any other
			// panel returns at once.
			if (this.currentPanelName != "All Programs") {
				return;
			}
			// The flag stays set while the modal dialog is open and is cleared in the finally.
			this.mainForm.IsDialogOpen = true;
			using (InputDialog dialog = new InputDialog (
				NewFolderText
				, EnterFolderNameText
				, string.Empty
				, false
				, this.mainForm)) {
				// Cancel, a blank name and an existing directory all throw a bare exception, so
				// each one ends in the error box with the default exception message.
				if (dialog.ShowDialog () == DialogResult.Cancel) {
					throw new System.Exception ();
				}
				String folderName = dialog.GetText ().Trim ();
				if (string.IsNullOrEmpty (folderName)) {
					throw new System.Exception ();
				}
				// folderPath is empty at the root or ends in a separator, so with folderPath
				// "Games\" and name "Cards" the new directory is ProgramsFolder\Games\Cards.
				String path = Path.Combine (Path.Combine (Globals.ProgramsFolder, this.folderPath.ToString ()), folderName);
				if (Directory.Exists (path)) {
					throw new System.Exception ();
				}
				DirectoryInfo directory = Directory.CreateDirectory (path);
				TFolder folder = new TFolder ();
				folder.Initialize (new Object[] {
					directory.FullName });
				// BinarySearch returns the bitwise complement of the insertion point when no equal
				// item exists; for example -3 becomes slot 2, which keeps currentItems in
				// ItemComparer order.
				Int32 index = this.currentItems.BinarySearch (folder, new ItemComparer ());
				if (index < 0) {
					this.currentItems.Insert (~index, folder);
					// Block 0 is always the title block that BuildBlocks adds first, and its Y is
					// saved so the rebuilt list stays at the same scroll offset.
					Int32 scrollY = base.GetItems () [0].GetBound ().Y;
					this.ClearBlocks (base.GetItems ());
					this.BuildBlocks (base.GetItems (), this.currentItems, this.currentPanelName);
					base.GetItems () [0].SetY (scrollY);
					this.Invalidate ();
				}
			}
		} catch (System.Exception exception) {
			Globals.ShowMessage (ErrorTitle, exception.Message, true, this.mainForm);
		} finally {
			this.mainForm.IsDialogOpen = false;
			// Collection is forced after each dialog and rebuild, as in the other handlers.
			System.GC.Collect ();
		}
	}

	// 切換畫面
	public void SwitchPanel (String panelName) {
		// Asking for the panel that is already current does nothing, so no reload happens.
		if (this.currentPanelName != panelName) {
			this.currentPanelName = panelName;

			// Remove the items if they already exist.
			if (this.runButton != null) {
				// The Run controls are only hidden, disabled and detached when leaving a panel,
				// not disposed, so ShowRunPanel can show them again without rebuilding the program
				// list.
				this.runButton.Enabled = false;
				this.runButton.Hide ();
				this.Controls.Remove (this.runButton);
			}
			if (this.commandTextBox != null) {
				this.commandTextBox.Enabled = false;
				this.commandTextBox.Hide ();
				this.Controls.Remove (this.commandTextBox);
			}
			if (this.programListBox != null) {
				this.programListBox.Enabled = false;
				this.programListBox.Hide ();
				this.Controls.Remove (this.programListBox);
			}

			// The panel is loaded or taken from the cache on a background thread.
			this.StartDisplayApps ();
		}
	}

	// Get the target panel item list
	private void StartDisplayApps () {
		( new Thread(new ThreadStart(this.DisplayAppsWork)) {
			IsBackground = true,
		} ).Start ();
	}

	// Get the target panel item list
	private void DisplayAppsWork () {
		try {
			// A string literal is interned, so every DisplayAppsWork call, from any instance,
			// waits on the same lock and panel switches are processed one at a time.
			lock ("MMDisplayAppsWork()") {
				// The requested name is read once into a local, and the cache search and the
				// switch below use that value.
				String panelName = (String)this.currentPanelName.Clone ();

				// Save the folder path of the previous panel
				if (this.currentPanel != null) {
					// The outgoing panel keeps its folder depth, and folderPath is emptied so the
					// incoming panel starts from its own saved path.
					this.currentPanel.SetFolderPath (this.folderPath.ToString ());
					this.folderPath.Remove (0, this.folderPath.Length);
				}

				// Search panel
				PanelState panel = MMAppLauncher<TItem, TFolder>.panels.Find (p => p.GetName () == panelName);
				if (panel != null) {
					this.rootItems = panel.GetItems ();
					// FindFolderItems walks the saved path down the item tree; an empty path gives
					// the root list, and a path that no longer matches gives null, which falls
					// back to the root list.
					this.currentItems = this.FindFolderItems (Path.Combine (Globals.ProgramsFolder, panel.GetFolderPath ())) ?? this.rootItems;
					// Cached blocks are shown as they are, without calling BuildBlocks.
					this.ShowList (panel.GetBlocks (), false);
					this.folderPath.Append (panel.GetFolderPath ());
					this.currentPanel = panel;
					base.Invoke (new Action (this.Invalidate));
					// Returning to Run only shows the controls again; reload is false, so the
					// program list is not scanned a second time.
					if (panelName == "Run") {
						this.ShowRunPanel (false);
					}
				} else {
					// Create new panel
					this.rootItems = new List<AppItem> ();
					this.currentItems = this.rootItems;

					// Hide box
					if (this.currentPanel != null) {
						this.ShowNewList (false);
					}

					// An unknown name, or "Run", leaves rootItems empty; Run shows its controls
					// instead of icon rows.
					switch (panelName) {
					case "All Programs":
						this.LoadAllPrograms (new DirectoryInfo (Globals.ProgramsFolder), new TFolder ());
						break;
					case "Settings":
						this.LoadSettings (@"Security\Shell\StartInfo\Start\Settings");
						break;
					case "Recent":
						// LoadList assigns a new list through the out parameter, which replaces
						// the empty list created above.
						RecentFavorites.LoadList ("recent", out this.rootItems);
						break;
					case "Favorites":
						RecentFavorites.LoadList ("favorite", out this.rootItems);
						break;
					case "Run":
						this.ShowRunPanel (false);
						break;
					}

					// Sort

					ItemComparer.RecentFirst = (this.currentPanelName == "Recent");
					this.rootItems.Sort (new Comparison<AppItem> (ItemComparer.CompareItems));
					ItemComparer.RecentFirst = false;

					// Delete any additional items

					if (panelName == "Recent" && this.rootItems.Count > 20) {
						while (this.rootItems.Count > 20) {
							AppItem item = this.rootItems [20];
							this.rootItems.Remove (item);
							RecentFavorites.Remove ("recent", item as ShortcutItem);
							// An item is disposed only when no cached panel still holds a matching
							// item.
							if (MMAppLauncher<TItem, TFolder>.FindItem (item) == null) {
								item.Dispose ();
							}
						}
					}

					if (panelName != "Run") {
						// The Run panel has no icon rows, so its block list stays empty.
						this.BuildBlocks (base.GetItems (), this.rootItems, this.currentPanelName);
					}

					// The new panel stores the items and the blocks just built in the control's
					// list, so the next switch to this name takes the cached branch above.
					panel = new PanelState ();
					panel.SetName (panelName);
					panel.SetItems (this.rootItems);
					panel.SetBlocks (base.GetItems ());
					MMAppLauncher<TItem, TFolder>.panels.Add (panel);
					this.currentPanel = panel;
					base.Invoke (new Action (this.Invalidate));
				}

				// The first menu entry is set to Lock or Back to match folderPath, on the UI
				// thread.
				base.Invoke (new Action (this.UpdateMenuText));
			}
		} catch (System.Exception exception) {
			// Errors are shown on the main form, and the GC.Collect in the finally still runs.
			Globals.ShowMessage (ErrorTitle, exception.Message, MessageBoxButtons.OK, true, this.mainForm);
		} finally {
			System.GC.Collect ();
		}
	}

	// Display all items
	private void LoadAllPrograms (
		DirectoryInfo directory
		, TFolder parent) {
		// Only .lnk shortcuts in the directory are loaded, and a file named icon.lnk is skipped in
		// every folder.
		FileInfo[] files = directory.GetFiles ("*" + ".lnk");
		DirectoryInfo[] subDirectories = directory.GetDirectories ();

		foreach (FileInfo file in files) {
			if (! file.Name.Equals ("icon.lnk")) {
				try {
					TItem item = new TItem ();
					item.Initialize (new Object[] {
						file.FullName });
					// A parent with an empty name stands for the root: its entries go straight
					// into rootItems, otherwise they become children of that folder item.
					if (String.IsNullOrEmpty (parent.GetName ())) {
						this.rootItems.Add (item);
					} else {
						parent.AddChild (item);
					}
				} catch {
				}
			}
		}

		foreach (DirectoryInfo subDirectory in subDirectories) {
			TFolder folder = new TFolder ();
			try {

				folder.Initialize (new Object[] {
					subDirectory.FullName });
				// Subfolders use the same root-or-child rule as shortcuts.
				if (String.IsNullOrEmpty (parent.GetName ())) {
					this.rootItems.Add (folder);
				} else {
					parent.AddChild (folder);
				}
			} catch {
			}
			// Recursion is depth first and outside the try, so each subdirectory's contents are
			// loaded into the folder object made for it.
			this.LoadAllPrograms (subDirectory, folder);
		}
	}

	// Display the control panel applets
	private void LoadSettings (String registryPath) {
		// Applets are read from .cpl files in the Windows folder; if the folder cannot be listed
		// the loop runs over an empty array.
		DirectoryInfo windowsDirectory = new DirectoryInfo (Globals.WindowsFolder);
		FileInfo[] applets = null;
		try {
			applets = windowsDirectory.GetFiles ("*" + ".cpl");
		} catch (System.Exception) {
			applets = new FileInfo [] {
			};
		}
		foreach (FileInfo applet in applets) {
			IntPtr library = IntPtr.Zero;
			try {
				// Display the item as an icon
				library = NativeMethods.MMLoadCplApplet (applet.FullName);
				if (library == IntPtr.Zero) {
					continue;
				}
				// A zero result from the initialize message counts as a failure, and the throw
				// leads to the finally that frees the library.
				if (NativeMethods.MMGetAppletInfo (library, NativeMethods.Initialize, IntPtr.Zero, IntPtr.Zero) == IntPtr.Zero) {
					throw new System.Exception ();
				}

				// The GetCount message gives how many applets this file holds, and each index
				// becomes its own item.
				Int32 count = NativeMethods.MMGetAppletInfo (library, NativeMethods.GetCount, IntPtr.Zero, IntPtr.Zero).ToInt32 ();
				for (Int32 index = 0; index < count; index ++) {
					TItem item = new TItem ();
					try {
						// The item spec is "file name,index", so the second applet in a.cpl is
						// initialized from "a.cpl,1" together with the loaded library handle.
						item.Initialize (new Object[] {
							String.Format ("{0},{1}", applet.Name, index),
							library });
						// Must release this variable's resources if it shouldn't be displayed
						if (String.IsNullOrEmpty (item.GetName ())) {
							item.Dispose ();
						} else {
							this.rootItems.Add (item);
						}
						NativeMethods.MMGetAppletInfo (library, 6, new IntPtr (index), item.GetAppletInfo ().lData);
					} catch {
					}
				}
			} catch {
			} finally {
				// The library is released after all of its applets have been read; the finally
				// also runs after the continue above.
				NativeMethods.FreeLibrary (library);
			}
		}
	}

	// Runs once to get a new list of items
	private void RefreshHomeWork () {
		try {
			// Refreshes run one at a time under this lock, apart from the DisplayAppsWork lock.
			lock ("MMRefreshHomeWork()") {
				// Nothing is refreshed until the All Programs panel has been loaded and cached.
				PanelState panel = MMAppLauncher<TItem, TFolder>.panels.Find (p => "All Programs" == p.GetName ());
				if (panel != null) {
					// SyncFolder returns true only when a change touched the folder now displayed,
					// so most refreshes skip the rebuild.
					if (this.SyncFolder (new DirectoryInfo (Globals.ProgramsFolder), panel.GetItems ())) {
						// The title block's data is its title string, which is reused so an open
						// subfolder keeps its caption.
						Int32 scrollY = panel.GetBlocks () [0].GetBound ().Y;
						String title = (String)panel.GetBlocks () [0].GetItem ();
						this.ClearBlocks (panel.GetBlocks ());
						// While All Programs is showing, currentItems is rebuilt so the user stays
						// in the open subfolder; otherwise the panel's root items are rebuilt into
						// its cached blocks.
						this.BuildBlocks (panel.GetBlocks (), ("All Programs" == this.currentPanelName) ? this.currentItems : panel.GetItems (), title);
						panel.GetBlocks () [0].SetY (scrollY);
						if ("All Programs" == this.currentPanelName) {
							// The control is repainted only when the refreshed panel is the
							// visible one.
							base.Invoke (new Action (this.Invalidate));
						}
					}
				}
			}
		} catch {
		} finally {
			System.GC.Collect ();
		}
	}

	// Add the items that have not been added yet and remove the missing ones
	private Boolean SyncFolder (
		DirectoryInfo directory
		, List<AppItem> items) {
		// Shortcuts are matched to items by full path and folders by directory name, in both
		// directions, and each subfolder is then checked recursively.
		Boolean changed = false;
		List<FileInfo> files = null;
		try {
			// A directory whose files cannot be listed is treated as holding no shortcuts, so its
			// shortcut items are all seen as removed.
			files = directory.GetFiles ("*" + ".lnk").ToList ();
		} catch (System.Exception) {
			files = new List<FileInfo> ();
		}
		List<DirectoryInfo> directories = directory.GetDirectories ().ToList ();
		// icon.lnk is dropped here as it is in LoadAllPrograms, so it never shows up as an added
		// file.
		files.RemoveAll (f => f.Name.Equals ("icon.lnk"));

		// Process the appended files and folders
		List<FileInfo> addedFiles = files.FindAll (f =>
			items.Find (i => {
				return ! i.IsFolder () && i.GetPath () == f.FullName;
			}) == null);
		List<AppItem> removedFiles = items.FindAll (i => {
			if (i.IsFolder ()) {
				return false;
			}
			return files.Find (f => {
				return i.GetPath () == f.FullName;
			}) == null;
		});
		// Folders are compared only by name within this level.
		List<DirectoryInfo> addedFolders = directories.FindAll (d =>
			items.Find (i => {
				return i.IsFolder () && i.GetName () == d.Name;
			}) == null);
		List<AppItem> removedFolders = items.FindAll (i => {
			if (! i.IsFolder ()) {
				return false;
			}
			return directories.Find (d => {
				return i.IsFolder () && i.GetName () == d.Name;
			}) == null;
		});
		// The trailing separator is cut so the path can equal DirectoryInfo.FullName; folderPath
		// "Games\" gives "...\Games\" and then "...\Games".
		String currentPath = Path.Combine (Globals.ProgramsFolder, this.folderPath.ToString ());
		if (currentPath [currentPath.Length - 1] == Path.DirectorySeparatorChar) {
			currentPath = currentPath.Substring (0, currentPath.Length - 1);
		}
		ItemComparer comparer = new ItemComparer ();

		// Process the appended files
		foreach (FileInfo file in addedFiles) {
			TItem item = new TItem ();
			item.Initialize (new Object[] {
				file.FullName });
			// An equal item already in the list means the new one is not needed, so it is
			// disposed.
			Int32 index = items.BinarySearch (item, comparer);
			if (index < 0) {
				items.Insert (~index, item);
				// Every assignment in this call gives the same value, so changed means something
				// changed and this directory is the one on screen.
				changed = currentPath == directory.FullName;
			} else {
				item.Dispose ();
			}
		}

		// Process the removed files
		foreach (AppItem removed in removedFiles) {
			items.Remove (removed);
			// A removed item may still sit in Recent or Favorites, so it is disposed only if
			// FindItem finds no match in any cached panel.
			if (MMAppLauncher<TItem, TFolder>.FindItem (removed) == null) {
				removed.Dispose ();
			}
			changed = currentPath == directory.FullName;
		}

		// Process the new appended folders
		foreach (DirectoryInfo addedDirectory in addedFolders) {
			TFolder folder = new TFolder ();
			folder.Initialize (new Object[] {
				addedDirectory.FullName });
			Int32 index = items.BinarySearch (folder, comparer);
			if (index < 0) {
				items.Insert (~index, folder);
				changed = currentPath == directory.FullName;
			} else {
				folder.Dispose ();
			}
		}

		// Process the removed folders
		foreach (AppItem removedFolder in removedFolders) {
			items.Remove (removedFolder);
			if (MMAppLauncher<TItem, TFolder>.FindItem (removedFolder) == null) {
				removedFolder.Dispose ();
			}
			// The direct children of a removed folder are disposed under the same rule.
			foreach (AppItem child in removedFolder.GetChildren ()) {
				if (MMAppLauncher<TItem, TFolder>.FindItem (child) == null) {
					child.Dispose ();
				}
			}
			changed = currentPath == directory.FullName;
		}

		// Only subfolders that exist both on disk and in the list are synced, and a change found
		// at any depth makes the result true.
		foreach (DirectoryInfo subDirectory in directories) {
			AppItem folderItem = items.Find (i =>
				i.IsFolder () && i.GetName () == subDirectory.Name);
			if (folderItem != null) {
				Boolean subChanged = this.SyncFolder (subDirectory, folderItem.GetChildren ());
				changed = changed || subChanged;
			}
		}

		return changed;
	}

	// Go back to the parent folder
	public void GoBack () {
		try {
			// folderPath "Games\Cards\" splits into "Games", "Cards" and an empty entry; empties
			// are dropped and the last name removed, leaving "Games".
			String [] parts = this.folderPath.ToString ().Split (Path.DirectorySeparatorChar);
			List<String> folders = parts.Where (p => ! string.IsNullOrEmpty (p)).ToList ();
			// At the root the list is empty, RemoveAt(-1) throws and the catch ignores it, so
			// GoBack does nothing there.
			folders.RemoveAt (folders.Count - 1);
			// The path is cleared and rebuilt below only from the names that are found again.
			this.folderPath.Remove (0, this.folderPath.Length);
			this.ClearBlocks (base.GetItems ());
			// Leaving the last folder returns to the root list, and the first menu entry goes back
			// to Lock.
			if (folders.Count == 0) {
				this.currentItems = this.rootItems;
				this.BuildBlocks (base.GetItems (), this.currentItems, this.currentPanelName);
				this.mainForm.Menu.MenuItems [0].Text = LockText;
				base.Invalidate ();
				return;
			}
			List<AppItem> items = this.rootItems;
			AppItem folderItem = null;
			for (Int32 index = 0; index < folders.Count; index ++) {
				String folder = folders [index];
				// Each name is looked up among folder items of the level above, following the path
				// from the root.
				folderItem = items.Find (i => i.IsFolder () ? i.GetName () == folder : false);
				if (folderItem == null) {
					items = null;
					break;
				}
				items = folderItem.GetChildren ();
			}

			// If a folder on the path no longer exists, the view falls back to the root and
			// folderPath stays empty.
			if (items == null) {
				this.currentItems = this.rootItems;
				this.BuildBlocks (base.GetItems (), this.currentItems, this.currentPanelName);
				this.mainForm.Menu.MenuItems [0].Text = LockText;
				base.Invalidate ();
				return;
			}
			this.currentItems = items;
			// The title becomes the name of the innermost folder reached.
			this.BuildBlocks (base.GetItems (), this.currentItems, folderItem.GetName ());
			foreach (String name in folders) {
				// Each name is written back with a trailing separator, the same form OnItemClick
				// appends.
				this.folderPath.AppendFormat ("{0}{1}", new Object [] { name, Path.DirectorySeparatorChar });
			}
			base.Invalidate ();
		} catch {
		}
	}

	// Open the folder or run the application
	private void OnItemClick (
		ListItem block
		, ActionArea cell) {
		// If the underlying object is null or it's not an AppItem object, do nothing
		if (cell.Tag == null || ! (cell.Tag is AppItem)) {
			// Title blocks carry no AppItem, so taps on them are ignored.
			return;
		}
		AppItem item = (AppItem)cell.Tag;
		if (item.IsFolder ()) {
			// Opening a folder appends its name and a separator, so "" becomes "Games\" and then
			// "Games\Cards\".
			this.folderPath.AppendFormat ("{0}{1}", new Object [] { item.GetName (), Path.DirectorySeparatorChar });
			this.ClearBlocks (base.GetItems ());
			this.currentItems = item.GetChildren ();
			this.BuildBlocks (base.GetItems (), this.currentItems, item.GetName ());
			// Inside a folder the first menu entry becomes Back, which GoBack reverses.
			this.mainForm.Menu.MenuItems [0].Text = BackText;
			base.Invalidate ();
		} else {
			// The program starts with its stored arguments, and the UI thread then sleeps one
			// second before the launch is recorded.
			Process.Start (item.GetPath (), item.GetArguments ());
			Thread.Sleep (1000);
			// The item is passed to AddRecentAppWork through the shared selectedItem field, which
			// that worker clears when it is done.
			this.selectedItem = item;
			( new Thread(new ThreadStart(this.AddRecentAppWork)) {
				IsBackground = true,
				Priority = ThreadPriority.BelowNormal,
			} ).Start ();
		}
	}

	// Context Menu
	private void OnItemContextMenu (
		ListItem block) {
		// If the underlying object is null or it's not an ItemRow object, do nothing
		if (block.Tag == null || ! (block.Tag is ItemRow)) {
			// Only icon rows carry an ItemRow tag; the title block's tag is not one, so holding it
			// opens no menu.
			return;
		}

		// The active area is the icon under the hold; a hold between icons gives null and no menu.
		ActionArea cell = block.GetActiveArea ();
		if (cell == null) {
			return;
		}
		this.selectedBlock = block;
		this.selectedItem = (AppItem)cell.Tag;
		ContextMenu menu = new ContextMenu ();
		// The entries depend on the panel; Recent and Run get no entries, though the empty menu is
		// still shown.
		switch (this.currentPanelName) {
		case "All Programs":
			// Only shortcuts can become favorites here, so folders get no such entry.
			if (this.selectedItem is ShortcutItem) {
				MenuItem addToFavorite = new MenuItem {
					Text = AddToFavoriteText,
				};
				addToFavorite.Click += delegate {
					( new Thread(new ThreadStart(this.AddToFavoriteWork)) {
						IsBackground = true,
					} ).Start ();
				};
				menu.MenuItems.Add (addToFavorite);
			}
			MenuItem modifyName = new MenuItem {
				Text = ModifyNameText,
			};
			modifyName.Click += this.OnModifyName;
			MenuItem modifyIcon = new MenuItem {
				Text = ModifyIconText,
			};
			modifyIcon.Click += this.OnModifyIcon;
			MenuItem removeItem = new MenuItem {
				Text = RemoveItemText,
			};
			removeItem.Click += this.OnRemoveItem;
			MenuItem moveItem = new MenuItem {
				Text = MoveItemText,
			};
			moveItem.Click += this.OnMoveItem;
			menu.MenuItems.Add (modifyName);
			menu.MenuItems.Add (modifyIcon);
			menu.MenuItems.Add (moveItem);
			menu.MenuItems.Add (removeItem);
			break;
		case "Favorites":
			MenuItem removeFromFavorite = new MenuItem {
				Text = RemoveFromFavoriteText,
			};
			removeFromFavorite.Click += delegate {
				( new Thread(new ThreadStart(this.RemoveFromFavoriteWork)) {
					IsBackground = true,
				} ).Start ();
			};
			menu.MenuItems.Add (removeFromFavorite);
			break;
		case "Settings":
			MenuItem hideSetting = new MenuItem {
				Text = HideSettingText,
			};
			hideSetting.Click += delegate {
				( new Thread(new ThreadStart(this.HideSettingWork)) {
					IsBackground = true,
				} ).Start ();
			};
			MenuItem addSettingToFavorite = new MenuItem {
				Text = AddToFavoriteText,
			};
			addSettingToFavorite.Click += delegate {
				( new Thread(new ThreadStart(this.AddToFavoriteWork)) {
					IsBackground = true,
				} ).Start ();
			};
			MenuItem modifySettingIcon = new MenuItem {
				Text = ModifyIconText,
			};
			modifySettingIcon.Click += this.OnModifyIcon;
			menu.MenuItems.Add (hideSetting);
			menu.MenuItems.Add (addSettingToFavorite);
			menu.MenuItems.Add (modifySettingIcon);
			break;
		}
		// The menu opens at the row's top-left corner, not at the touched icon.
		menu.Show (this.mainForm, new Point (block.GetBound ().X, block.GetBound ().Y));
		menu.Dispose ();
		System.GC.Collect ();
	}

	// 尋找現在路徑的清單
	private List<AppItem> FindFolderItems (String path) {
		// The path must start with ProgramsFolder; ProgramsFolder\Games\Cards gives the names
		// "Games" and "Cards", matched without regard to case.
		List<AppItem> items = this.rootItems;
		try {
			String[] parts = path.Substring (Globals.ProgramsFolder.Length).Split (Path.DirectorySeparatorChar);
			List<String> folders = parts.Where (p => ! string.IsNullOrEmpty (p)).ToList ();
			AppItem folderItem = null;
			for (Int32 index = 0; index < folders.Count; index ++) {
				String currentFolderName = folders [index];
				folderItem = items.Find (p => p.IsFolder () ? p.GetName ().ToLower () == currentFolderName.ToLower () : false);
				if (folderItem == null) {
					// A missing folder throws, and the catch turns the whole result into null.
					throw new System.Exception ();
				}
				items = folderItem.GetChildren ();
			}
		} catch {
			items = null;
		}
		// A path equal to ProgramsFolder has no names left and returns rootItems.
		return items;
	}

	// 將程式或資料夾移動到其他位置
	private void OnMoveItem (object sender, EventArgs e) {
		// Both fields are set by the context menu; without them there is nothing to move.
		if (this.selectedItem == null || this.selectedBlock == null) {
			return;
		}
		try {
			this.mainForm.IsDialogOpen = true;
			String path = Path.Combine (Globals.ProgramsFolder, this.folderPath.ToString ());
			// The picker starts in the folder now displayed.
			using (SelectFolderDialog dialog = new SelectFolderDialog (this.mainForm, path)) {
				if (dialog.ShowDialog () == DialogResult.Cancel) {
					throw new System.Exception ();
				}
				DirectoryInfo target = new DirectoryInfo (dialog.GetSelectedPath ()); // selected folder
				FileInfo source = new FileInfo (this.selectedItem.GetPath ());
				// A shortcut cannot move into the folder it is already in, and a folder cannot
				// move onto its own path.
				if (
					(! this.selectedItem.IsFolder () && target.FullName == source.DirectoryName)
					||
					(this.selectedItem.IsFolder () && target.FullName == source.ToString ()))
				{
					throw new System.Exception ();
				}
				// The target must be in the loaded tree, so its item list can receive the moved
				// entry.
				List<AppItem> targetItems = this.FindFolderItems (target.FullName);
				if (targetItems == null) {
					throw new System.Exception ();
				}
				String title = String.Empty;
				if (this.selectedItem is ShortcutItem) {
					// The shortcut keeps its file name and only changes directory.
					this.RenameShortcut (this.selectedItem, target.FullName, Path.GetFileNameWithoutExtension (this.selectedItem.GetPath ()));
					// The title for the rebuilt view is "All Programs" at the root, otherwise the
					// name of the folder the item came from.
					if (source.DirectoryName == Globals.ProgramsFolder) {
						title = "All Programs";
					} else {
						title = source.Directory.Name;
					}
				} else {
					// A folder is moved into the target under the same name.
					this.MoveFolder (
						this.selectedItem,
						source.ToString (),
						Path.Combine (target.FullName, source.Name),
						source.Name);
					if (source.DirectoryName == Globals.ProgramsFolder) {
						title = "All Programs";
					} else {
						title = source.Directory.Name;
					}
				}
				// The item leaves the displayed list and goes into the target list at its sorted
				// slot, unless an equal item is already there.
				Int32 index = targetItems.BinarySearch (this.selectedItem, new ItemComparer ());
				if (index < 0) {
					this.currentItems.Remove (this.selectedItem);
					targetItems.Insert (~index, this.selectedItem);
					Int32 scrollY = base.GetItems () [0].GetBound ().Y;
					this.ClearBlocks (base.GetItems ());
					this.BuildBlocks (base.GetItems (), this.currentItems, title);
					base.GetItems () [0].SetY (scrollY);
					base.Invalidate ();
				}
				System.GC.Collect ();
			}
		} catch {
		} finally {
			// The selection is cleared however the move ends, so a later handler cannot act on a
			// stale item.
			this.selectedItem = null;
			this.selectedBlock = null;
			this.mainForm.IsDialogOpen = false;
		}
	}

	// Modify File Name or Folder Name
	private void OnModifyName (object sender, EventArgs e) {
		if (this.selectedItem == null || this.selectedBlock == null) {
			return;
		}
		try {
			this.mainForm.IsDialogOpen = true;
			using (InputDialog dialog = new InputDialog (
				ModifyNameText
				, EnterNewNameText
				, this.selectedItem.GetName ()
				, false
				, this.mainForm)) {
				if (dialog.ShowDialog () == DialogResult.Cancel) {
					throw new System.Exception ();
				}
				String name = dialog.GetText ().Trim ();
				// An empty name, or one that differs only in case, is rejected.
				if (String.IsNullOrEmpty (name) || this.selectedItem.GetName ().ToLower () == name.ToLower ()) {
					throw new System.Exception ();
				}

				if (this.selectedItem is ShortcutItem) {
					// A shortcut is renamed in its own directory; a folder is moved to a sibling
					// path with the new name.
					this.RenameShortcut (this.selectedItem, Path.GetDirectoryName (this.selectedItem.GetPath ()), name);
				} else {
					this.MoveFolder (
						this.selectedItem,
						this.selectedItem.GetPath (),
						Path.Combine (Path.GetDirectoryName (this.selectedItem.GetPath ()), name),
						name);
				}
				// The row is re-rendered with relayout so the new name is wrapped and measured
				// again.
				this.selectedBlock.Render (this.selectedBlock.GetBound ().Width, this.selectedBlock.IsSelected, true, true);
				base.Invalidate ();
			}
		} catch {
		} finally {
			this.selectedItem = null;
			this.selectedBlock = null;
			this.mainForm.IsDialogOpen = false;
		}
	}

	// Move or rename a shortcut file
	private void RenameShortcut (AppItem srcItem, String directory, String name) {
		FileInfo oldFile = new FileInfo (srcItem.GetPath ());
		// The new file is directory\name.lnk; MoveTo throws if that file already exists, and that
		// exception reaches the caller's catch.
		FileInfo newFile = new FileInfo (Path.Combine (directory, String.Format ("{0}.lnk", name)));
		oldFile.MoveTo (newFile.FullName);
		// A copy is taken before the item changes, so the recent and favorite entries can be found
		// by their old identity and replaced.
		AppItem oldItem = srcItem.Copy ();
		srcItem.SetName (name);
		srcItem.SetPath (newFile.FullName);
		// The key is the Start key plus the path below ProgramsFolder; the +1 skips the separator,
		// so ProgramsFolder\Games\Cards.lnk gives ...\Start\Games\Cards.lnk.
		srcItem.SetRegistryKey (
			String.Format (
				@"{0}{1}{2}",
				@"HKEY_LOCAL_MACHINE\Security\Shell\StartInfo\Start",
				Path.DirectorySeparatorChar,
				newFile.FullName.Substring (Globals.ProgramsFolder.Length + 1)));
		// The icon path follows the file only when it pointed at the shortcut itself; a custom
		// icon is kept.
		if (oldItem.GetIconPath () == oldFile.ToString ()) {
			srcItem.SetIconPath (newFile.FullName);
		}
		// Update the recent and favorite lists and the registry value
		( new Thread(new ThreadStart(() => {
			RecentFavorites.Replace ("recent", oldItem as ShortcutItem, srcItem as ShortcutItem);
			RecentFavorites.Replace ("favorite", oldItem as ShortcutItem, srcItem as ShortcutItem);
			try {
				Registry.SetValue (srcItem.GetRegistryKey (), "Icon", srcItem.GetIconPath ());
			} catch {
			}
		})) {
			IsBackground = true,
		} ).Start ();
	}

	// Move or rename a folder
	private void MoveFolder (
		AppItem srcItem
		, String sourcePath
		, String destinationPath
		, String name) {
		DirectoryInfo oldDirectory = new DirectoryInfo (sourcePath);
		// After MoveTo, oldDirectory refers to the new location, so its FullName is the
		// destination path used below.
		oldDirectory.MoveTo (destinationPath);
		srcItem.SetName (name);
		srcItem.SetPath (oldDirectory.FullName);
		// Substring keeps the leading separator here, so ProgramsFolder\Games gives
		// ...\Start\Games.
		srcItem.SetRegistryKey (
			String.Format (
				@"{0}{1}",
				@"HKEY_LOCAL_MACHINE\Security\Shell\StartInfo\Start",
				oldDirectory.FullName.Substring (Globals.ProgramsFolder.Length)));
		FileInfo fileInfoIconPath = new FileInfo (srcItem.GetIconPath ());
		// An icon path with no extension is taken as the folder itself and follows the move; an
		// icon file keeps its path and is written to the new key below.
		if (String.IsNullOrEmpty (fileInfoIconPath.Extension)) {
			srcItem.SetIconPath (oldDirectory.FullName);
		}
		// If the icon is a file, update the registry value
		// Modify the paths of its child items
		( new Thread(new ThreadStart(() => {
			try {
				if (! String.IsNullOrEmpty (fileInfoIconPath.Extension)) {
					Registry.SetValue (srcItem.GetRegistryKey (), "Icon", srcItem.GetIconPath ());
				}
			} catch {
			}
			// The children's paths and keys are rewritten on the same background thread, after the
			// registry write.
			this.UpdateChildPaths (oldDirectory, srcItem.GetChildren ());
		})) {
			IsBackground = true,
		} ).Start ();
	}

	// Modify the paths of its child items
	private void UpdateChildPaths (
		DirectoryInfo directory
		, List<AppItem> items) {
		foreach (AppItem item in items) {
			// Subfolders are walked by name under the new directory, so nested shortcuts get new
			// paths too.
			if (item is FolderItem) {
				this.UpdateChildPaths (new DirectoryInfo (Path.Combine (directory.FullName, item.GetName ())), item.GetChildren ());
			} else {
				FileInfo file = new FileInfo (item.GetPath ());
				AppItem oldItem = item.Copy ();
				item.SetPath (Path.Combine (directory.FullName, file.Name));
				// Child keys are built like MoveFolder's key plus the file name, for example
				// ...\Start\Games\Cards.lnk.
				item.SetRegistryKey (
					Path.Combine (
						String.Format (@"{0}{1}",
							@"HKEY_LOCAL_MACHINE\Security\Shell\StartInfo\Start",
							directory.FullName.Substring (Globals.ProgramsFolder.Length)),
						file.Name));
				// The icon path follows the shortcut only when it still named the old file.
				if (item.GetIconPath () == file.FullName) {
					item.SetIconPath (Path.Combine (directory.FullName, file.Name));
				}
				// Change the registry value
				RecentFavorites.Replace ("recent", oldItem as ShortcutItem, item as ShortcutItem);
				RecentFavorites.Replace ("favorite", oldItem as ShortcutItem, item as ShortcutItem);
				try {
					Registry.SetValue (item.GetRegistryKey (), "Icon", item.GetIconPath ());
				} catch {
				}
			}
		}
	}

	// Delete file/folder
	private void OnRemoveItem (object sender, EventArgs e) {
		if (this.selectedItem == null || this.selectedBlock == null) {
			return;
		}
		try {
			this.mainForm.IsDialogOpen = true;
			// A folder with children is refused with a message, and the throw skips straight to
			// the finally.
			if (this.selectedItem.IsFolder () && this.selectedItem.GetChildren ().Count != 0) {
				Globals.ShowMessage (ErrorTitle, FolderNotEmptyText, MessageBoxButtons.OK, true, this.mainForm);
				throw new System.Exception ();
			}
			// The user must confirm with OK; Cancel ends the removal.
			DialogResult result = Globals.ShowMessage (RemoveItemText, ConfirmRemoveText, MessageBoxButtons.OKCancel, false, this.mainForm);
			if (result == DialogResult.Cancel) {
				throw new System.Exception ();
			}
			// Clear the read-only attribute so that the item can be deleted
			if (this.selectedItem.IsFolder ()) {
				DirectoryInfo directory = new DirectoryInfo (this.selectedItem.GetPath ());
				// A read-only attribute is replaced with Normal before deleting, so read-only
				// entries can be removed as well.
				if ((directory.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
					directory.Attributes = FileAttributes.Normal;
				}
				// The directory is deleted without recursion, so it must also be empty on disk.
				directory.Delete ();
			} else {
				FileInfo file = new FileInfo (this.selectedItem.GetPath ());
				if ((file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
					file.Attributes = FileAttributes.Normal;
				}
				file.Delete ();
			}
			// The item leaves the displayed list and is disposed only if no cached panel still
			// holds a match.
			this.currentItems.Remove (this.selectedItem);
			if (MMAppLauncher<TItem, TFolder>.FindItem (this.selectedItem) == null) {
				this.selectedItem.Dispose ();
			}
			// The scroll offset is kept across the rebuild by restoring the title block's Y.
			Int32 scrollY = base.GetItems () [0].GetBound ().Y;
			this.ClearBlocks (base.GetItems ());
			this.BuildBlocks (base.GetItems (), this.currentItems, this.currentPanelName);
			base.GetItems () [0].SetY (scrollY);
			base.Invalidate ();
			System.GC.Collect ();
		} catch {
		} finally {
			this.selectedItem = null;
			this.selectedBlock = null;
			this.mainForm.IsDialogOpen = false;
		}
	}

	// Modify the icon's path
	private void OnModifyIcon (object sender, EventArgs e) {
		if (this.selectedItem == null || this.selectedBlock == null) {
			return;
		}
		try {
			this.mainForm.IsDialogOpen = true;
			// The row is re-rendered only when a new icon was picked.
			if (this.SelectIcon (this.selectedItem)) {
				this.selectedBlock.Render (this.selectedBlock.GetBound ().Width, this.selectedBlock.IsSelected, true, true);
				base.Invalidate ();
			}
		} catch {
		} finally {
			this.selectedItem = null;
			this.selectedBlock = null;
			this.mainForm.IsDialogOpen = false;
		}
	}

	// Modify the icon
	private Boolean SelectIcon (AppItem item) {
		using (SelectPictureDialog dialog = new SelectPictureDialog ()) {
			dialog.Owner = this.mainForm;
			dialog.CameraAccess = false;
			// Only bitmap, JPEG and PNG files can be picked.
			dialog.Filter = "Image Files(*.bmp;*.jpg;*.png)|*.bmp;*.jpg;*.png";
			dialog.Title = SelectIconTitle;
			if (! string.IsNullOrEmpty (this.lastIconDirectory)) {
				dialog.InitialDirectory = this.lastIconDirectory;
			}
			if (dialog.ShowDialog () == DialogResult.Cancel) {
				// Cancel clears IsDialogOpen here as well, and the caller's finally clears it
				// again.
				this.mainForm.IsDialogOpen = false;
				return false;
			}
			item.SetIconPath (dialog.FileName);
			try {
				// The in-memory icon changes even if writing the registry value fails.
				Registry.SetValue (item.GetRegistryKey (), "Icon", dialog.FileName);
			} catch {
			}
			FileInfo iconFile = new FileInfo (dialog.FileName);
			// The picker opens in this directory next time.
			this.lastIconDirectory = iconFile.DirectoryName;
		}
		return true;
	}

	// Update files or folders
	private void BuildBlocks (
		List<ListItem> blocks
		, List<AppItem> items
		, String title) {
		// The wait cursor is shown while rows are built and restored in the finally.
		Cursor.Current = Cursors.WaitCursor;
		try {
			// The title block always comes first and carries its title string, which is why other
			// code reads block 0 for the caption and the scroll Y.
			ListItem titleBlock = new ListItem (title, null);
			titleBlock.DrawItem += new ListItem.DrawItemHandler(this.DrawTitleBlock);
			this.AddItem (titleBlock, blocks, true, false);
			Int32 index = 0;
			ItemRow group = null;
			Boolean added = false;
			ListItem itemBlock = null;

			if (items.Count > 0) {
				// Each ItemRow is filled until Add returns false; that row is rendered and a new
				// row starts with the same item, since index is not advanced. With rows that take
				// four, ten items give rows of 4, 4 and 2.
				do {
					AppItem item = items [index];
					if (! added) {
						group = new ItemRow ();
						itemBlock = new ListItem (group, group);
						itemBlock.DrawItem += new ListItem.DrawItemHandler(this.DrawItemBlock);
						this.AddItem (itemBlock, blocks, false, false);
					}
					added = group.Add (item);
					if (added) {
						index ++;
					} else {
						itemBlock.Render (itemBlock.GetBound ().Width, itemBlock.IsSelected, true, true);
					}
				} while (index < items.Count);
				// The last row is rendered after the loop; an empty item list yields only the
				// title block.
				itemBlock.Render (itemBlock.GetBound ().Width, itemBlock.IsSelected, true, true);
			}
		} catch {
		} finally {
			Cursor.Current = Cursors.Default;
		}
	}

	// Add the recent run application item
	private void AddRecentAppWork () {
		// Recent updates run one at a time, and the item to record is read from selectedItem.
		lock ("MMAddRecentAppWork()") {
			if (this.selectedItem == null) {
				return;
			}
			try {
				// Returns the message "ADD NEW" or "MODIFY OLD"
				Exception result = RecentFavorites.Add ("recent", this.selectedItem as ShortcutItem);
				PanelState panel = MMAppLauncher<TItem, TFolder>.panels.Find (p => p.GetName () == "Recent");
				if (panel == null) {
					return;
				}
				this.ClearBlocks (panel.GetBlocks ());
				// A new entry is inserted at its slot in recent-first order; an existing one moved
				// in that order, so the whole list is sorted again.
				if (result.Message == "ADD NEW") {
					ItemComparer.RecentFirst = true;
					Int32 index = panel.GetItems ().BinarySearch (
						this.selectedItem,
						new ItemComparer ());
					ItemComparer.RecentFirst = false;
					if (index < 0) {
						panel.GetItems ().Insert (~index, this.selectedItem);
					}
				} else if (result.Message == "MODIFY OLD") {
					ItemComparer.RecentFirst = true;
					panel.GetItems ().Sort (new Comparison<AppItem> (ItemComparer.CompareItems));
					ItemComparer.RecentFirst = false;
				}

				// Delete any additional items
				if (panel.GetItems ().Count > 20) {
					while (panel.GetItems ().Count > 20) {
						AppItem item = panel.GetItems () [20];
						panel.GetItems ().Remove (item);
						RecentFavorites.Remove ("recent", item as ShortcutItem);
						if (MMAppLauncher<TItem, TFolder>.FindItem (item) == null) {
							item.Dispose ();
						}
					}
				}

				// The Recent panel's cached blocks are rebuilt even when another panel is visible.
				this.BuildBlocks (panel.GetBlocks (), panel.GetItems (), panel.GetName ());
				base.Invoke (new Action (this.Invalidate));
				GC.Collect ();
			} catch {
			} finally {
				// selectedItem is cleared so a later menu or launch starts fresh.
				this.selectedItem = null;
			}
		}
	}

	// Add the favorite application item
	private void AddToFavoriteWork () {
		lock ("MMAddToFavoriteWork()") {
			if (this.selectedItem == null) {
				return;
			}
			try {
				// Returns the message "NOT MODIFY" if the item is already a favorite
				Exception result = RecentFavorites.Add ("favorite", this.selectedItem as ShortcutItem);
				// An item that is already a favorite changes nothing.
				if (result != null && result.Message == "NOT MODIFY") {
					return;
				}
				// If the Favorites panel is not cached yet, only the stored list changes, and the
				// item shows up when that panel first loads.
				PanelState panel = MMAppLauncher<TItem, TFolder>.panels.Find (p => p.GetName () == "Favorites");
				if (panel == null) {
					return;
				}
				this.ClearBlocks (panel.GetBlocks ());
				// Favorites use the default comparer order, not recent-first.
				Int32 index = panel.GetItems ().BinarySearch (this.selectedItem, new ItemComparer ());
				if (index < 0) {
					panel.GetItems ().Insert (~index, this.selectedItem);
					this.BuildBlocks (panel.GetBlocks (), panel.GetItems (), panel.GetName ());
				}
				GC.Collect ();
			} catch {
			} finally {
				this.selectedItem = null;
				this.selectedBlock = null;
			}
		}
	}

	// Remove the favorite application item
	private void RemoveFromFavoriteWork () {
		lock ("MMRemoveFromFavoriteWork()") {
			if (this.selectedItem == null) {
				return;
			}
			try {
				// A non-null result means the stored list was not changed, so the panel is left as
				// it is.
				Exception result = RecentFavorites.Remove ("favorite", this.selectedItem as ShortcutItem);
				if (result != null) {
					return;
				}
				// This entry is only offered on the Favorites panel, so rootItems is that panel's
				// list.
				this.rootItems.Remove (this.selectedItem);
				Int32 scrollY = base.GetItems () [0].GetBound ().Y;
				this.ClearBlocks (base.GetItems ());
				this.BuildBlocks (base.GetItems (), this.rootItems, "Favorites");
				base.GetItems () [0].SetY (scrollY);
				base.Invoke (new Action (this.Invalidate));
				// The item is disposed only if no cached panel still holds a match.
				if (MMAppLauncher<TItem, TFolder>.FindItem (this.selectedItem) == null) {
					this.selectedItem.Dispose ();
				}
			} catch {
			} finally {
				this.selectedItem = null;
				this.selectedBlock = null;
			}
		}
	}

	// Hide setting controls
	private void HideSettingWork () {
		lock ("MMHideSettingWork()") {
			if (this.selectedItem == null) {
				return;
			}
			try {
				this.rootItems.Remove (this.selectedItem);
				// Hide is written as DWORD 1 under HKLM\ControlPanel\<name>; when the arguments
				// contain "mycpl", the part after the first comma is used instead, so "x,y" gives
				// ControlPanel\y.
				Registry.SetValue (
					String.Format (
						@"HKEY_LOCAL_MACHINE\ControlPanel{0}{1}",
						Path.DirectorySeparatorChar,
						(this.selectedItem.GetArguments ().ToLower ().Contains ("mycpl") ?
							this.selectedItem.GetArguments ().Split (new Char [] { ',' }) [1] :
							this.selectedItem.GetName ())),
					"Hide",
					1,
					RegistryValueKind.DWord);
				// The Settings rows are rebuilt at the same scroll offset.
				Int32 scrollY = base.GetItems () [0].GetBound ().Y;
				this.ClearBlocks (base.GetItems ());
				this.BuildBlocks (base.GetItems (), this.rootItems, this.currentPanelName);
				base.GetItems () [0].SetY (scrollY);
				if (MMAppLauncher<TItem, TFolder>.FindItem (this.selectedItem) == null) {
					this.selectedItem.Dispose ();
				}
				base.Invoke (new Action (this.Invalidate));
			} catch {
			} finally {
				this.selectedItem = null;
				this.selectedBlock = null;
			}
		}
	}

	// Run 的畫面
	private void ShowRunPanel (Boolean reload) {
		// The program list is scanned only when reload is true or when the text box is created for
		// the first time.
		Boolean loadPrograms = reload;

		if (this.commandTextBox == null) {
			// This runs on a background thread, so controls are created and shown through Invoke
			// on the UI thread.
			base.Invoke (new Action (this.CreateCommandTextBox));
			loadPrograms = true;
		} else {
			base.Invoke (new Action (this.ShowCommandTextBox));
		}

		if (this.runButton == null) {
			// The button and list box are sized from the text box, so the text box must be created
			// first.
			base.Invoke (new Action (this.CreateRunButton));
		} else {
			base.Invoke (new Action (this.ShowRunButton));
		}

		if (this.programListBox == null) {
			base.Invoke (new Action (this.CreateProgramListBox));
		} else {
			base.Invoke (new Action (this.ShowProgramListBox));
		}

		// The three controls are added back, since SwitchPanel removed them when leaving Run.
		base.Invoke (new Action<Control>(this.AddControl), new Object [] { this.commandTextBox });
		base.Invoke (new Action<Control>(this.AddControl), new Object [] { this.runButton });
		base.Invoke (new Action<Control>(this.AddControl), new Object [] { this.programListBox });

		base.Invoke (new Action (this.FocusCommandTextBox));

		if (loadPrograms) {
			List<FileInfo> files = new List<FileInfo> ();
			// Every .exe under DeviceRoot is collected recursively and then ordered by file name.
			this.CollectExecutables (new DirectoryInfo (Globals.DeviceRoot), files);
			IOrderedEnumerable<FileInfo> sortedFiles = files.OrderBy (file => file.Name);
			// Programs already listed are skipped by full path, so repeat scans add only new ones.
			List<FileInfo> listedFiles = this.programListBox.Items.Cast<FileInfo> ().ToList ();
			foreach (FileInfo program in sortedFiles) {
				try {
					FileInfo existing = listedFiles.Find (file => file.FullName.Equals (program.FullName));
					if (existing != null) {
						continue;
					}
					// Each entry is added to the list box on the UI thread, one Invoke per
					// program.
					base.Invoke (new Action (() => {
						this.programListBox.Items.Add (program);
					}));
				} catch {
				}
			}
		}
	}

	// Recursively fetches all executable files and adds them to the List
	private void CollectExecutables (DirectoryInfo directory, List<FileInfo> files) {
		FileInfo[] executables = null;
		try {
			// A directory whose files cannot be listed is skipped along with all of its
			// subdirectories.
			executables = directory.GetFiles ("*" + ".exe");
		} catch (System.Exception) {
			return;
		}
		foreach (FileInfo executable in executables) {
			files.Add (executable);
		}
		DirectoryInfo[] subDirectories = directory.GetDirectories ();
		foreach (DirectoryInfo subDirectory in subDirectories) {
			this.CollectExecutables (subDirectory, files);
		}
	}

	// Keyboard text box's text changed
	private void OnCommandTextChanged (object sender, EventArgs e) {
		try {
			// Only typing by the user updates the selection; when the list writes the text the box
			// is not focused, so the two handlers do not trigger each other.
			if (! this.commandTextBox.Focused) {
				return;
			}
			String text = this.commandTextBox.Text.ToLower ();
			// Clearing the text clears the selection.
			if (String.IsNullOrEmpty (text)) {
				this.programListBox.SelectedItem = null;
				return;
			}
			// After the first space the rest is taken as arguments, so the selection no longer
			// follows the text.
			if (text.Contains (" ")) {
				return;
			}
			List<FileInfo> programs = this.programListBox.Items.Cast<FileInfo> ().ToList ();
			// The first listed program whose name starts with the typed text, ignoring case, is
			// selected; with no match the selection is cleared.
			FileInfo match = programs.Find (f => f.Name.ToLower ().StartsWith (text));
			this.programListBox.SelectedItem = match;
		} catch {
		}
	}

	// Run program list selected index changed
	private void OnProgramListSelectedIndexChanged (object sender, EventArgs e) {
		// Only a pick made in the focused list copies its file name into the text box.
		if (! this.programListBox.Focused) {
			return;
		}
		this.commandTextBox.Text = ((FileInfo)this.programListBox.SelectedItem).Name;
	}

	// IME panel state changed
	private void OnInputPanelEnabledChanged (object sender, EventArgs e) {
		try {
			if (this.currentPanelName != "Run") {
				return;
			}
			// The list fills the height left under the text box: with a visible desktop of 188 and
			// a box of 24 it becomes 164; errors, such as controls not yet made, are ignored.
			this.programListBox.Size = new Size (
				this.programListBox.Width,
				(this.inputPanel.Enabled ? this.inputPanel.VisibleDesktop.Height : this.Height)
					- this.commandTextBox.Height);
		} catch {
		}
	}

	// Program run button
	private void OnRunButtonClick (object sender, EventArgs e) {
		// The selected program is what runs; typed text alone starts nothing.
		if (this.programListBox.SelectedItem == null) {
			return;
		}
		try {
			// The soft keyboard is hidden before launching.
			this.inputPanel.Enabled = false;
			String command = this.commandTextBox.Text;
			String arguments = String.Empty;
			// Text after the first space becomes the arguments, so "notes.exe -x a" passes "-x a";
			// a leading space at index 0 gives no arguments.
			Int32 spaceIndex = command.IndexOf (' ');
			if (spaceIndex > 0) {
				arguments = command.Substring (spaceIndex + 1);
			}
			Process.Start (((FileInfo)this.programListBox.SelectedItem).FullName, arguments);
			Thread.Sleep (1000);
		} catch (System.Exception exception) {
			// A launch failure is reported on the main form.
			Globals.ShowMessage (ErrorTitle, exception.Message, MessageBoxButtons.OK, true, this.mainForm);
		}
	}

	// Util ===============================

	private void ClearBlocks (List<ListItem> blocks) {
		foreach (ListItem block in blocks) {
			// Each block's bitmap is released and the list emptied, ready for BuildBlocks.
			block.SetBitmap (null);
		}
		blocks.Clear ();
	}

	private void DrawItemBlock (
		Int32 width
		, Boolean redraw
		, Boolean relayout
		, Boolean selected
		, List<ActionArea> cells
		, List<Rectangle> labelBounds
		, ref Bitmap image
		, Object data
		, Boolean selectionChanged
		, ref Rectangle bounds
		, ref Control owner) {
		Bitmap measureBitmap = null;
		Graphics graphics = null;
		Font font = null;
		SolidBrush textBrush = null;
		SolidBrush backBrush = null;
		// One padding unit sets the spacing for labels, pressed insets and block height.
		Int32 spacing = ListControl.PaddingUnit;
		try {
			if (relayout || redraw) {
				// A 1x1 bitmap gives a Graphics object for measuring text before the block's real
				// size is known.
				measureBitmap = new Bitmap (1, 1);
				graphics = Graphics.FromImage (measureBitmap);
				font = new Font ("Tahoma", 7f, FontStyle.Regular);
				List<AppItem> items = ((ItemRow)data).GetItems ();

				// Set panel's item position

				Int32 textHeight = (Int32)Math.Ceiling ((Double)(graphics.MeasureString ("GETHEIGHT", font).Height * 2f));

				// Set a new position for each item in the panel
				if (relayout) {
					labelBounds.Clear ();
					cells.Clear ();
					// Five equal gaps surround four icons: width 240 and IconSize 48 give gap 9,
					// step 57 and icons at x 9, 66, 123 and 180, with y 4.
					Int32 gap = (width - Globals.IconSize * 4) / 5;
					Int32 x = gap;
					Int32 y = x / 2;
					// Labels are a little wider than the icon and are wrapped to that width.
					Int32 labelWidth = Globals.IconSize + spacing * 4;
					Int32 step = Globals.IconSize + gap;
					foreach (AppItem item in items) {
						ActionArea cell = new ActionArea ();
						cell.Tag = item;
						cell.Name = Globals.WrapText (item.GetName (), font, labelWidth);
						cell.AreaSize = graphics.MeasureString (cell.Name, font).ToSize ();
						cell.Bound = new Rectangle (
							x,
							y,
							Globals.IconSize,
							Globals.IconSize);
						cells.Add (cell);
						// Each label is centred under its icon by its measured width and starts
						// one spacing below the icon.
						Rectangle labelRect = new Rectangle (
							((Globals.IconSize - cell.AreaSize.Width) / 2) + cell.Bound.X,
							cell.Bound.Y + cell.Bound.Height + spacing,
							labelWidth,
							textHeight);
						labelBounds.Add (labelRect);
						x += step;
					}
					// Block height is icon plus label height plus one gap and one spacing.
					bounds = new Rectangle (
						bounds.X,
						bounds.Y,
						width,
						Globals.IconSize + textHeight + gap + spacing);
				}

				// Draw
				if (redraw) {
					textBrush = new SolidBrush (Globals.ThemeBackColor == Color.White ? Color.Black : Color.WhiteSmoke);
					backBrush = new SolidBrush (Globals.ThemeBackColor);
					Boolean newImage = false;
					// A new bitmap is made on relayout or when none exists, and only then are
					// labels drawn; otherwise only active cells repaint their icons.
					if (relayout || image == null) {
						if (image != null) {
							image.Dispose ();
						}
						image = new Bitmap (bounds.Width, bounds.Height);
						newImage = true;
					}
					graphics.Dispose ();
					graphics = Graphics.FromImage (image);
					if (newImage) {
						graphics.Clear (Globals.ThemeBackColor);
					}
					for (Int32 index = 0; index < cells.Count; index ++) {
						ActionArea cell = cells [index];
						Rectangle labelRect = labelBounds [index];
						AppItem item = (AppItem)cell.Tag;
						if (newImage || cell.IsActive) {
							Rectangle cellRect = cell.Bound;
							// The third and fourth values are the right and bottom edges, not
							// width and height: bound (9,4,48,48) gives 9,4,57,52.
							Rectangle iconRect = new Rectangle (
								cellRect.X,
								cell.Bound.Y,
								cell.Bound.X + cell.Bound.Width,
								cell.Bound.Y + cell.Bound.Height);

							if (cell.IsPressed) {
								Rectangle pressedRect = cell.Bound;
								// A pressed icon is inset; with spacing 2 that bound gives
								// 11,6,53,48.
								iconRect = new Rectangle (
									pressedRect.X + spacing,
									cell.Bound.Y + spacing,
									cell.Bound.X + cell.Bound.Width - spacing * 2,
									cell.Bound.Y + cell.Bound.Height - spacing * 2);
							}

							// The cell background is filled first, so a pressed icon does not
							// leave the larger one showing.
							graphics.FillRectangle (backBrush, cell.Bound);
							// The native icon draw needs a device context, which is released right
							// after; a failed draw leaves the cell blank.
							IntPtr hdc = graphics.GetHdc ();
							try {
								item.GetIcon ().Draw (
									hdc,
									ref iconRect,
									IntPtr.Zero);
							} catch {
							}
							graphics.ReleaseHdc (hdc);
							if (newImage) {
								graphics.DrawString (cell.Name, font, textBrush, labelRect);
							}
						}
					}
				}

			} else if (image != null) {
				// With neither flag set, the bitmap is released and set to null.
				image.Dispose ();
				image = null;
			}
		} catch {
		} finally {
			if (measureBitmap != null) {
				measureBitmap.Dispose ();
			}
			if (graphics != null) {
				graphics.Dispose ();
			}
			if (font != null) {
				font.Dispose ();
			}
			if (textBrush != null) {
				textBrush.Dispose ();
			}
			if (backBrush != null) {
				backBrush.Dispose ();
			}
		}
	}

	private void DrawTitleBlock (
		Int32 width
		, Boolean redraw
		, Boolean relayout
		, Boolean selected
		, List<ActionArea> cells
		, List<Rectangle> labelBounds
		, ref Bitmap image
		, Object data
		, Boolean selectionChanged
		, ref Rectangle bounds
		, ref Control owner) {
		Bitmap measureBitmap = null;
		Graphics graphics = null;
		Font font = null;
		SolidBrush textBrush = null;
		Int32 spacing = ListControl.PaddingUnit;
		try {
			if (relayout || redraw) {
				measureBitmap = new Bitmap (1, 1);
				graphics = Graphics.FromImage (measureBitmap);
				font = new Font ("Tahoma", 9f, FontStyle.Bold);

				String title = (String)data;
				Size textSize = graphics.MeasureString (title, font).ToSize ();
				// The title block's height is the text height plus four spacings.
				Int32 height = (Int32)Math.Ceiling ((Double)(textSize.Height + (spacing * 4)));

				if (relayout) {
					bounds = new Rectangle (
						bounds.X,
						bounds.Y,
						width,
						height);
				}

				if (redraw) {
					textBrush = new SolidBrush (Color.White);
					Boolean newImage = false;
					if (relayout || image == null) {
						if (image != null) {
							image.Dispose ();
						}
						image = new Bitmap (bounds.Width, bounds.Height);
						newImage = true;
					}
					if (newImage) {
						graphics.Dispose ();
						graphics = Graphics.FromImage (image);
						// Title blocks are black with a light-gray-to-black gradient over the top
						// half and white text centred on both axes.
						graphics.Clear (Color.Black);
						DrawingHelper.FillGradient (
							graphics,
							new Rectangle (0, 0, width, height / 2),
							Color.LightGray,
							Color.Black,
							LinearGradientMode.Vertical);
						graphics.DrawString (title, font, textBrush, (Single)((width - textSize.Width) / 2), (Single)((height - textSize.Height) / 2));
					}
				}
			} else if (image != null) {
				image.Dispose ();
				image = null;
			}
		} catch {
		} finally {
			if (measureBitmap != null) {
				measureBitmap.Dispose ();
			}
			if (graphics != null) {
				graphics.Dispose ();
			}
			if (font != null) {
				font.Dispose ();
			}
			if (textBrush != null) {
				textBrush.Dispose ();
			}
		}
	}

	public static AppItem FindItem (AppItem item) {
		// Every cached panel is searched, and the first item that IsSameItem matches is returned;
		// callers use null to mean an item may be disposed.
		AppItem found = null;
		foreach (PanelState panel in MMAppLauncher<TItem, TFolder>.panels) {
			found = MMAppLauncher<TItem, TFolder>.FindItemInList (panel.GetItems (), item);
			if (found != null) {
				break;
			}
		}
		return found;
	}

	private static AppItem FindItemInList (List<AppItem> items, AppItem target) {
		AppItem found = null;
		foreach (AppItem item in items) {
			// Folder entries are never matched themselves; only their children are searched, at
			// every depth.
			if (item is FolderItem) {
				found = MMAppLauncher<TItem, TFolder>.FindItemInList ((item as FolderItem).GetChildren (), target);
				if (found != null) {
					break;
				}
				continue;
			}
			if (item.IsSameItem (target)) {
				found = item;
				break;
			}
		}
		return found;
	}

	private void UpdateMenuText () {
		// An empty folderPath means the root, so the first menu entry reads Lock; inside a folder
		// it reads Back.
		if (String.IsNullOrEmpty (this.folderPath.ToString ())) {
			this.mainForm.Menu.MenuItems [0].Text = LockText;
			return;
		}
		this.mainForm.Menu.MenuItems [0].Text = BackText;
	}

	private void CreateCommandTextBox () {
		this.commandTextBox = new TextBox ();
		this.commandTextBox.Font = new Font ("Tahoma", 10f, FontStyle.Regular);
		this.commandTextBox.Location = new Point (0, 0);
		// The command box takes 70 percent of the width, for example 168 of 240.
		this.commandTextBox.Size = new Size (
			(Int32)(this.Width * 0.7),
			this.commandTextBox.Height);
		this.commandTextBox.TextChanged += new EventHandler (this.OnCommandTextChanged);
	}

	private void ShowCommandTextBox () {
		this.commandTextBox.Enabled = true;
		this.commandTextBox.Show ();
	}

	private void CreateRunButton () {
		this.runButton = new Button {
			Text = RunText,
		};
		// The Run button fills the rest of the row, 72 of 240 in that case, at the box's height.
		this.runButton.Size = new Size (
			this.Width - this.commandTextBox.Width,
			this.commandTextBox.Height);
		this.runButton.Location = new Point (this.commandTextBox.Width, 0);
		this.runButton.Click += new EventHandler (this.OnRunButtonClick);
	}

	private void ShowRunButton () {
		this.runButton.Enabled = true;
		this.runButton.Show ();
	}

	private void CreateProgramListBox () {
		this.programListBox = new ListBox ();
		this.programListBox.Font = new Font ("Tahoma", 9f, FontStyle.Regular);
		// The program list sits under the text box and fills the remaining height.
		this.programListBox.Location = new Point (0, this.commandTextBox.Height);
		this.programListBox.Size = new Size (
			this.Width,
			this.Height - this.commandTextBox.Height);
		this.programListBox.SelectedIndexChanged += new EventHandler (this.OnProgramListSelectedIndexChanged);
	}

	private void ShowProgramListBox () {
		this.programListBox.Enabled = true;
		this.programListBox.Show ();
	}

	private void FocusCommandTextBox () {
		// Focus goes to the command box so typing starts there and drives the list selection.
		this.commandTextBox.Focus ();
	}
}
