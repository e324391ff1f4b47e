using System;
using System.Drawing;
using System.Windows.Forms;

// The launcher's main window: the panel and its soft keys
internal class MainForm : Form
{
	private const string LeftKeyBackText = "Back";

	// Set while a dialog of the launcher is open
	public Boolean IsDialogOpen;

	private MainMenu mainMenu;

	private MMAppLauncher<ShortcutItem, FolderItem> launcher;

	private Boolean hideMenu;

	[STAThread]
	public static void Main (String[] args) {
		Application.Run (new MainForm ());
	}

	public MainForm () {
		this.Text = "MMAppLauncher";
		// 120 by 160 padding units gives 240 by 320 pixels, or 480 by 640 on a high-DPI screen.
		this.Size = new Size (ListControl.PaddingUnit * 120, ListControl.PaddingUnit * 160);
		Globals.ThemeBackColor = PreferencesForm.IsDarkTheme () ? Color.Black : Color.White;
		this.BackColor = Globals.ThemeBackColor;

		// Left soft key: Lock at a panel's top, Back inside a folder
		MenuItem leftKey = new MenuItem {
			Text = "Lock",
		};
		leftKey.Click += new EventHandler (this.OnLeftKeyClick);
		MenuItem menu = new MenuItem {
			Text = "Menu",
		};
		foreach (String panelName in new String [] { "All Programs", "Favorites", "Recent", "Settings", "Run" }) {
			// Each delegate captures its own copy of the name.
			String name = panelName;
			menu.MenuItems.Add (name, delegate { this.launcher.SwitchPanel (name); });
		}
		menu.MenuItems.Add ("-");
		menu.MenuItems.Add ("New Folder", delegate { this.launcher.NewFolder (); });
		menu.MenuItems.Add ("Refresh", delegate { this.launcher.RefreshHome (); });
		menu.MenuItems.Add ("Preferences", new EventHandler (this.OnPreferencesClick));
		this.mainMenu = new MainMenu ();
		this.mainMenu.MenuItems.Add (leftKey);
		this.mainMenu.MenuItems.Add (menu);
		base.Menu = this.mainMenu;

		// The menu bar's height is known once the window exists
		this.CreateHandle ();
		Globals.FrameHeight = this.Height - this.ClientSize.Height;

		// A hidden menu bar comes back with the Alt key
		this.hideMenu = PreferencesForm.IsHideMenu ();
		if (this.hideMenu) {
			base.Menu = null;
		}
		this.KeyPreview = true;

		this.launcher = new MMAppLauncher<ShortcutItem, FolderItem> (this, Globals.ThemeBackColor);
		this.Controls.Add (this.launcher);
	}

	// The soft keys, whether the menu bar is shown or hidden
	public new MainMenu Menu {
		// Returns the soft keys even while base.Menu is null, so their texts can still be read and
		// changed.
		get {
			return this.mainMenu;
		}
	}

	protected override void OnKeyDown (KeyEventArgs e) {
		base.OnKeyDown (e);
		// Keys.Menu is the Alt key. It toggles the menu bar only when hiding is chosen.
		if (this.hideMenu && e.KeyCode == Keys.Menu) {
			base.Menu = (base.Menu == null) ? this.mainMenu : null;
		}
	}

	private void OnLeftKeyClick (object sender, EventArgs e) {
		// The left key's text tells where the panel is: Back means inside a folder, and any other
		// text locks the device.
		if (this.mainMenu.MenuItems [0].Text == LeftKeyBackText) {
			this.launcher.GoBack ();
		} else {
			NativeMethods.SHDeviceLockAndPrompt ();
		}
	}

	private void OnPreferencesClick (object sender, EventArgs e) {
		// Cleared again only after the dialog is closed and disposed.
		this.IsDialogOpen = true;
		using (PreferencesForm preferences = new PreferencesForm (this)) {
			// Full screen over the launcher, as on the device
			preferences.FormBorderStyle = FormBorderStyle.None;
			preferences.StartPosition = FormStartPosition.Manual;
			preferences.Bounds = this.Bounds;
			preferences.ShowDialog ();
		}
		this.IsDialogOpen = false;
	}
}
