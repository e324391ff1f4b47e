using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

// The launcher's globals: the device's folders, the theme, sizes, text and messages
internal static class Globals
{
	// The device's root: the folder the program is started in
	public static String DeviceRoot = Directory.GetCurrentDirectory ();

	// The device's Windows folder
	public static String WindowsFolder = Path.Combine (Globals.DeviceRoot, "Windows");

	// The device's Start Menu\Programs folder
	public static String ProgramsFolder = Path.Combine (Path.Combine (Globals.WindowsFolder, "Start Menu"), "Programs");

	// The theme's back colour, set by the main form at start
	public static Color ThemeBackColor = Color.Black;

	// The icon size in pixels
	public static Int32 IconSize = ListControl.PaddingUnit * 16;

	// The height of the main form not given to the panel, set by the main form
	public static Int32 FrameHeight;

	// The program's own folder
	public static String AppFolder () {
		return Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
	}

	// The text wrapped into lines that fit the width
	public static String WrapText (String text, Font font, Int32 width) {
		// Measuring needs a Graphics, and a 1-by-1 bitmap supplies one.
		StringBuilder lines = new StringBuilder ();
		using (Bitmap bitmap = new Bitmap (1, 1)) {
			using (Graphics graphics = Graphics.FromImage (bitmap)) {
				String line = String.Empty;
				foreach (String word in text.Split (' ')) {
					String longer = line.Length == 0 ? word : line + " " + word;
					// The first word of a line is never moved, so a word wider than the width
					// stays alone on its line. Lines are joined with \n, with none after the last.
					if (line.Length > 0 && graphics.MeasureString (longer, font).Width > width) {
						lines.Append (line).Append ('\n');
						line = word;
					} else {
						line = longer;
					}
				}
				lines.Append (line);
			}
		}
		return lines.ToString ();
	}

	// Show a message on the owner's thread and return the button chosen
	public static DialogResult ShowMessage (
		String title
		, String text
		, MessageBoxButtons buttons
		, Boolean error
		, Form owner) {
		// Called from a worker thread, the call runs again on the owner's thread through Invoke,
		// which waits and hands back the boxed result.
		if (owner.InvokeRequired) {
			return (DialogResult)owner.Invoke (
				new Func<String, String, MessageBoxButtons, Boolean, Form, DialogResult> (Globals.ShowMessage),
				new Object [] { title, text, buttons, error, owner });
		}
		return MessageBox.Show (
			owner,
			text,
			title,
			buttons,
			error ? MessageBoxIcon.Hand : MessageBoxIcon.Asterisk,
			MessageBoxDefaultButton.Button1);
	}

	// Show a message with OK alone
	public static void ShowMessage (
		String title
		, String text
		, Boolean error
		, Form owner) {
		Globals.ShowMessage (title, text, MessageBoxButtons.OK, error, owner);
	}
}
