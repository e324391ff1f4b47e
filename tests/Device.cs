/*
 * Each test gets its own copy of the stubs/device folder under the temp directory, with Globals
 * and the working directory pointed at it and the launcher's registry keys cleared; Start then
 * opens MainForm and finds its launcher panel. Input reaches the panel by calling Windows Forms'
 * protected mouse handlers and private fields through reflection, not by real clicks. Dialogs and
 * context menus are answered by callbacks that Answer queues from a background thread onto the
 * form's message loop, so they run inside whatever modal loop is open. Waits go through Until,
 * which pumps messages and fails the test after 20 seconds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// A device folder of its own (a copy of stubs/device) with the launcher started in it,
// driven the way a user drives it: taps, holds, drags, menus and dialogs
internal sealed class Device : IDisposable
{
    /// <summary>
    /// Flags for the protected and private instance members that the helpers below reach by
    /// reflection.
    /// </summary>
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// A fresh GUID for each Device, so no two tests share a device folder.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "mmapplauncher-tests", Guid.NewGuid().ToString("N"));
    public string Programs => Globals.ProgramsFolder;
    public MainForm Form;
    public MMAppLauncher<ShortcutItem, FolderItem> Panel;

    /// <summary>
    /// Makes exceptions thrown in event handlers propagate to the test instead of being caught by
    /// the Windows Forms exception dialog.
    /// </summary>
    static Device() => Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);

    public Device()
    {
        // Climbs from the test binaries' folder to the first ancestor that holds stubs/device.
        string source = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(source, "stubs", "device"))) source = Path.GetDirectoryName(source);
        Directory.CreateDirectory(Path.GetDirectoryName(Root));
        // Root's parent exists and Root does not, so cp -a creates Root as a copy of the folder,
        // keeping modes such as the executable bits.
        Process.Start("cp", $"-a \"{Path.Combine(source, "stubs", "device")}\" \"{Root}\"").WaitForExit();
        // The working directory matters too: the picture dialog's file dialog starts in it.
        Globals.DeviceRoot = Environment.CurrentDirectory = Root;
        Globals.WindowsFolder = Path.Combine(Root, "Windows");
        Globals.ProgramsFolder = Path.Combine(Globals.WindowsFolder, "Start Menu", "Programs");
        // The assembly attribute makes tests run one at a time, because each Device rewrites these
        // process-wide Globals, the working directory and these registry keys; passing false lets
        // a missing key pass without an error.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\MMAppLauncher", false);
        Registry.LocalMachine.DeleteSubKeyTree("Security", false);
        Registry.LocalMachine.DeleteSubKeyTree("ControlPanel", false);
    }

    public Device Start()
    {
        // Show creates the window handle that BeginInvoke in Answer needs.
        Form = new MainForm();
        Form.Show();
        Panel = Form.Controls.OfType<MMAppLauncher<ShortcutItem, FolderItem>>().Single();
        return Shows("All Programs");
    }

    public void Restart()
    {
        // Only what the launcher saved to disk or the registry carries over into the new form.
        Form.Dispose();
        Start();
    }

    public void Dispose()
    {
        // Lets queued callbacks and background work settle before the form is disposed; a failed
        // delete is ignored.
        Pump(200);
        Form?.Dispose();
        try { Directory.Delete(Root, true); } catch { }
    }

    public static void Until(Func<bool> done, string what)
    {
        // The deadline is checked only between polls, and each poll pumps messages, so timers and
        // BeginInvoke calls keep running while the test waits.
        DateTime end = DateTime.Now.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "waited in vain for " + what);
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    public static void Pump(int milliseconds)
    {
        DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
        // Waits a fixed time while still pumping, for example 1200 ms while Hold keeps the pointer
        // down.
        Until(() => DateTime.Now > end, "time");
    }

    // Waits until the panel shows the title and the work that builds it is done
    public Device Shows(string title)
    {
        // All three must hold together: rows drawn, the expected title in the first row, and no
        // thread inside the named lock.
        Until(() => Panel.GetItems().Count > 0 && Title == title && Idle("MMDisplayAppsWork()"), title);
        return this;
    }

    public static bool Idle(string work)
    {
        // TryEnter succeeds only when no other thread holds that string's lock; string literals
        // are interned, so an equal literal used as a lock anywhere in the process is this same
        // object.
        if (!Monitor.TryEnter(work)) return false;
        Monitor.Exit(work);
        return true;
    }

    /// <summary>
    /// The first block of the panel carries the title text.
    /// </summary>
    public string Title => Panel.GetItems()[0].GetItem() as string;
    /// <summary>
    /// Only blocks tagged with an ItemRow hold items; their items are flattened in display order.
    /// </summary>
    public List<AppItem> Items => Panel.GetItems().Where(b => b.Tag is ItemRow).SelectMany(b => ((ItemRow)b.Tag).GetItems()).ToList();
    public string[] Names => Items.Select(i => i.GetName()).ToArray();
    /// <summary>
    /// The left soft key: the tests expect "Lock" at the top level and "Back" inside a folder.
    /// </summary>
    public string LeftKey => Form.Menu.MenuItems[0].Text;
    public AppItem Item(string name) => Items.Single(i => i.GetName() == name);

    /// <summary>
    /// The commands are the items under the second top-level menu.
    /// </summary>
    public void Command(string text) =>
        Form.Menu.MenuItems[1].MenuItems.Cast<MenuItem>().Single(m => m.Text == text).PerformClick();

    public Device Open(string panel)
    {
        Command(panel);
        return Shows(panel);
    }

    /// <summary>
    /// The private per-block list of tappable areas, each tagged with its AppItem.
    /// </summary>
    public static List<ActionArea> Areas(ListItem block) => (List<ActionArea>)typeof(ListItem).GetField("actionAreas", Hidden).GetValue(block);

    public Point At(string name)
    {
        // Refresh lays the blocks out first so that their bounds are current.
        Panel.Refresh();
        foreach (ListItem block in Panel.GetItems())
            foreach (ActionArea area in Areas(block).Where(a => ((AppItem)a.Tag).GetName() == name))
                return new Point(block.GetBound().X + area.Bound.X + 2, block.GetBound().Y + area.Bound.Y + 2);
        throw new ArgumentException(name);
    }

    public static void Mouse(Control control, string what, Point point) =>
        typeof(Control).GetMethod("OnMouse" + what, Hidden).Invoke(control, new object[] { new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0) });

    public void Tap(Point point, Control control = null)
    {
        Mouse(control ?? Panel, "Down", point);
        Mouse(control ?? Panel, "Up", point);
    }

    public void Tap(string name) => Tap(At(name));

    // Tap and hold on the point; the context menu that opens, if any, is answered by choose
    public string[] Hold(Point point, string choose)
    {
        // The answer is queued before the press, so it is already waiting when the menu opens.
        // shown stays null if no menu opens, and a null choose only closes the menu.
        string[] shown = null;
        Answer(() => (shown = ChooseMenu(choose)) != null);
        Mouse(Panel, "Down", point);
        // The pointer stays down for 1200 ms between Down and Up; the tests rely on this as tap
        // and hold.
        Pump(1200);
        Mouse(Panel, "Up", point);
        return shown;
    }

    public string[] Hold(string name, string choose) => Hold(At(name), choose);

    // Acts, from the loop that shows it, on what opens next: act returns true once it has acted
    public void Answer(Func<bool> act)
    {
        // The flags are touched only on the UI thread through BeginInvoke, so no lock is needed;
        // acting stops a nested message loop that act opens from running act a second time.
        bool done = false, acting = false;
        // The form is captured now, so a later Restart does not redirect callbacks already queued.
        Form form = Form;
        Action once = () =>
        {
            if (done || acting) return;
            acting = true;
            try { done = act(); } finally { acting = false; }
        };
        new Thread(() =>
        {
            // Tries at most 200 times at 100 ms intervals (about 20 s) and stops once act succeeds
            // or the form is disposed; BeginInvoke failing on a closed handle is ignored.
            for (int tries = 0; !done && tries < 200 && !form.IsDisposed; tries++)
            {
                Thread.Sleep(100);
                try { form.BeginInvoke(once); } catch { }
            }
        }) { IsBackground = true }.Start();
    }

    // Chooses the item of the open context menu and returns the texts it offered
    public static string[] ChooseMenu(string text)
    {
        Assembly forms = typeof(Control).Assembly;
        // A private static table in Windows Forms holding every native window it has created; the
        // open context menu is one of them.
        var windows = (Hashtable)forms.GetType("System.Windows.Forms.Hwnd").GetField("windows", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        foreach (object window in windows.Values.Cast<object>().ToList())
        {
            Control popup = Control.FromHandle((IntPtr)window.GetType().GetProperty("Handle").GetValue(window));
            // Only a visible popup window holds a menu that is open now.
            if (popup == null || !popup.Visible || popup.GetType().Name != "PopUpWindow") continue;
            var menu = (Menu)popup.GetType().GetField("menu", Hidden).GetValue(popup);
            object tracker = typeof(Menu).GetField("tracker", Hidden).GetValue(menu);
            MenuItem item = menu.MenuItems.Cast<MenuItem>().FirstOrDefault(i => i.Text == text);
            // With no matching item the menu's tracker closes it; otherwise the tracker runs the
            // item as a user choice would.
            if (item == null) tracker.GetType().GetMethod("Deactivate", Hidden).Invoke(tracker, null);
            else tracker.GetType().GetMethod("ExecFocusedItem", Hidden).Invoke(tracker, new object[] { menu, item });
            // Returns the texts of the first visible popup found, or null when no menu is open.
            return menu.MenuItems.Cast<MenuItem>().Select(i => i.Text).ToArray();
        }
        return null;
    }

    public static T Open<T>() where T : Form => Application.OpenForms.OfType<T>().FirstOrDefault();

    // Presses a button of the message box with the title; Message keeps its text
    public string Message;
    /// <summary>
    /// Returns false until the box is open, so it can serve as an Answer callback. Message is read
    /// before the click closes the box.
    /// </summary>
    public bool Press(string title, string button)
    {
        Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm" && f.Text == title);
        if (box == null) return false;
        Message = (string)box.GetType().GetField("msgbox_text", Hidden).GetValue(box);
        box.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
        return true;
    }

    // Answers the one-line text dialog
    public void Enter(string text) => Answer(() =>
    {
        InputDialog dialog = Open<InputDialog>();
        if (dialog == null) return false;
        dialog.Controls.OfType<TextBox>().Single().Text = text;
        // The dialog's first menu item confirms the text.
        dialog.Menu.MenuItems[0].PerformClick();
        return true;
    });

    // Answers the picture dialog with the file
    public void Pick(string file) => Answer(() =>
    {
        Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm");
        if (dialog == null) return false;
        // Only exact ComboBox instances are taken, and the topmost of them is treated as the file
        // name box.
        dialog.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).OrderBy(c => c.Top).First().Text = file;
        dialog.Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick();
        return true;
    });

    // Taps the shortcut and waits until Recent holds the launch
    public void Launch(string name)
    {
        // The launch counts once the item's recorded launch time passes this value and the
        // recent-list work has released its lock.
        long before = RecentFavorites.LaunchTime(Item(name));
        Tap(name);
        Until(() => RecentFavorites.LaunchTime(Item(name)) > before && Idle("MMAddRecentAppWork()"), "the launch of " + name);
    }

    // Answers the folder dialog with the folder labelled so
    public void MoveTo(string folder) => Answer(() =>
    {
        SelectFolderDialog dialog = Open<SelectFolderDialog>();
        if (dialog == null) return false;
        // Selected by its label, for example "All Programs" or a path joined under it.
        dialog.Controls.OfType<ListBox>().Single().SelectedItem = folder;
        dialog.Menu.MenuItems[0].PerformClick();
        return true;
    });

    // True once the panel is invalidated while seen holds: the change is drawn on the screen
    public Func<bool> Redrawn(Func<bool> seen)
    {
        bool redrawn = false;
        // The handler stays attached for the life of the panel, and |= keeps the flag true once
        // any invalidation happens while seen holds.
        Panel.Invalidated += (s, e) => redrawn |= seen();
        return () => redrawn;
    }

    // The colour in the middle of the item's icon
    public Color Icon(string name)
    {
        ListItem block = Panel.GetItems().First(b => Areas(b).Any(a => ((AppItem)a.Tag).GetName() == name));
        // The area's bounds are relative to the block, so its centre indexes the block's own
        // bitmap directly.
        Rectangle icon = Areas(block).Single(a => ((AppItem)a.Tag).GetName() == name).Bound;
        return block.GetBitmap().GetPixel(icon.X + icon.Width / 2, icon.Y + icon.Height / 2);
    }

    public string Picture(Color color)
    {
        // A solid 8×8 PNG named after the colour, for example Blue.png in Root.
        string path = Path.Combine(Root, color.Name + ".png");
        using (Bitmap bitmap = new Bitmap(8, 8))
        {
            using (Graphics graphics = Graphics.FromImage(bitmap)) graphics.Clear(color);
            bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        }
        return path;
    }

    // Opens Preferences and acts on its list and form
    public void Preferences(Action<ListControl, Form> act)
    {
        // Queued before Command: if the form is shown modally, Command does not return until the
        // form closes. act runs on the UI thread through Invoke.
        Answer(() =>
        {
            PreferencesForm form = Open<PreferencesForm>();
            form?.Invoke(act, form.Controls.OfType<ListControl>().Single(), form);
            return form != null;
        });
        Command("Preferences");
    }

    public string Shortcut(string path, string target = "\"\\Windows\\x.exe\"")
    {
        path = Path.Combine(Programs, path);
        // Uses the same format as SHCreateShortcut: the default target is 16 characters, so the
        // file holds 16# followed by the target; chmod then marks it executable.
        File.WriteAllText(path, target.Length + "#" + target);
        Process.Start("chmod", $"+x \"{path}\"").WaitForExit();
        return path;
    }
}
