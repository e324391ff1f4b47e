/*
 * Two modal dialogs share one pair of soft keys: SoftKeys builds a menu whose OK and Cancel items
 * set the dialog's DialogResult, which ends a modal ShowDialog. InputDialog shows a prompt above a
 * text box filled with the given text, and the caller reads GetText after it closes.
 * SelectFolderDialog lists the programs folder and every sub-folder, depth first and sorted by
 * name. It keeps a list of full paths parallel to the list box, so the selected row's index also
 * indexes its path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// A dialog asking for one line of text; OK and Cancel on the soft keys
internal class InputDialog : Form
{
	private TextBox textBox;

	public InputDialog (
		String title
		, String prompt
		, String text
		, Boolean unusedOption
		, Form owner) {
		// Twice the padding unit, so 4 pixels on a normal screen and 8 on a high-DPI one.
		Int32 padding = ListControl.PaddingUnit * 2;
		this.Text = title;
		this.Owner = owner;
		this.ControlBox = false;
		Label promptLabel = new Label {
			Text = prompt,
			Location = new Point (padding, padding),
			AutoSize = true,
		};
		this.textBox = new TextBox {
			Text = text,
			Location = new Point (padding, promptLabel.Bottom + padding),
			Width = this.ClientSize.Width - padding * 2,
		};
		this.Controls.Add (promptLabel);
		this.Controls.Add (this.textBox);
		this.Menu = InputDialog.SoftKeys (this);
	}

	// The text entered
	public String GetText () {
		return this.textBox.Text;
	}

	// OK and Cancel soft keys closing the dialog
	public static MainMenu SoftKeys (Form dialog) {
		MainMenu menu = new MainMenu ();
		menu.MenuItems.Add ("OK", delegate { dialog.DialogResult = DialogResult.OK; });
		menu.MenuItems.Add ("Cancel", delegate { dialog.DialogResult = DialogResult.Cancel; });
		return menu;
	}
}

// A dialog choosing a folder among All Programs and its sub-folders
internal class SelectFolderDialog : Form
{
	private ListBox folderList;

	private List<String> folderPaths;

	public SelectFolderDialog (Form owner, String currentPath) {
		this.Text = "Select a folder";
		this.Owner = owner;
		this.ControlBox = false;
		this.folderList = new ListBox {
			Dock = DockStyle.Fill,
		};
		this.folderPaths = new List<String> ();
		this.AddFolder (new DirectoryInfo (Globals.ProgramsFolder), "All Programs");
		// The separator at the end is trimmed to match the stored FullName form; with no match
		// IndexOf gives -1, which leaves no row selected.
		this.folderList.SelectedIndex = this.folderPaths.IndexOf (currentPath.TrimEnd (Path.DirectorySeparatorChar));
		this.Controls.Add (this.folderList);
		this.Menu = InputDialog.SoftKeys (this);
	}

	// The chosen folder's full path
	public String GetSelectedPath () {
		// Rows and paths line up because AddFolder always adds a path and its label together.
		return this.folderPaths [this.folderList.SelectedIndex];
	}

	private void AddFolder (DirectoryInfo directory, String label) {
		this.folderPaths.Add (directory.FullName);
		this.folderList.Items.Add (label);
		foreach (DirectoryInfo subDirectory in directory.GetDirectories ().OrderBy (d => d.Name)) {
			// The label grows with each level, e.g. "All Programs" then "All Programs\Games",
			// while the stored path stays the full one.
			this.AddFolder (subDirectory, Path.Combine (label, subDirectory.Name));
		}
	}
}
