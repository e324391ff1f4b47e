/*
 * Opens Preferences through the launcher and checks its list: row 0 is the title and rows 1 to 4
 * the four switches, read and drawn from the registry. Cancel saves nothing; Save writes the
 * switches, adds or removes the boot shortcut, swaps the Start menu image files with a backup and
 * asks for a restart; the theme takes effect after a restart.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class PreferencesTests
{
    const string Key = @"HKEY_CURRENT_USER\Software\MMAppLauncher";

    /// <summary>
    /// Reads a property of the row's tag by name, whatever the tag's type.
    /// </summary>
    static object Row(ListControl list, int row, string property) => list.GetItems()[row].Tag.GetType().GetProperty(property).GetValue(list.GetItems()[row].Tag);

    // The colour in the middle of the row's check
    static Color Check(ListControl list, int row)
    {
        // The third of the row's private bounds is where the check is drawn.
        var bounds = (List<Rectangle>)typeof(ListItem).GetField("bounds", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(list.GetItems()[row]);
        return list.GetItems()[row].GetBitmap().GetPixel(bounds[2].X + bounds[2].Width / 2, bounds[2].Y + bounds[2].Height / 2);
    }

    static void Tap(ListControl list, params int[] rows)
    {
        foreach (int row in rows)
        {
            list.Refresh();
            // x = 5 and 2 px below the row's top lands inside the row; Refresh keeps the bounds
            // current.
            Point point = new Point(5, list.GetItems()[row].GetBound().Y + 2);
            Device.Mouse(list, "Down", point);
            Device.Mouse(list, "Up", point);
        }
    }

    [Fact]
    public void PreferencesShowTheFourSwitchesWithTheirSavedStates()
    {
        using (Device device = new Device())
        {
            // Saved before Start, so the Hide Menu Bar row must open checked.
            PreferencesForm.SetRegistryValue("HideMenu", 1, RegistryValueKind.DWord);
            device.Start().Preferences((list, form) =>
            {
                Assert.Equal("Preferences", list.GetItems()[0].GetItem());
                Assert.Equal(new[] { "Load On Boot", "Override Start Menu", "Dark Theme", "Hide Menu Bar" }, new[] { 1, 2, 3, 4 }.Select(r => Row(list, r, "Title")));
                Assert.Equal(new object[] { false, false, false, true }, new[] { 1, 2, 3, 4 }.Select(r => Row(list, r, "Checked")));
                Assert.Contains("\n", (string)Row(list, 1, "WrappedDescription"));
                // An unchecked row and a checked row must not have the same colour at the centre
                // of the check.
                Assert.NotEqual(Check(list, 3), Check(list, 4));
                // The form's second menu item is Cancel, the first is Save.
                form.Menu.MenuItems[1].PerformClick();
            });
        }
    }

    [Fact]
    public void TappingARowFlipsItsCheckAndCancelSavesNothing()
    {
        using (Device device = new Device().Start())
        {
            device.Preferences((list, form) =>
            {
                Color before = Check(list, 3);
                Tap(list, 3);
                Assert.Equal(true, Row(list, 3, "Checked"));
                Assert.NotEqual(before, Check(list, 3));
                form.Menu.MenuItems[1].PerformClick();
            });
            // With Cancel nothing was written, so the value is still missing.
            Assert.Null(Registry.GetValue(Key, "IsDarkTheme", null));
        }
    }

    [Fact]
    public void SaveWritesTheSwitchesTheBootShortcutAndTheStartMenuImages()
    {
        using (Device device = new Device().Start())
        {
            // A backup left over from an earlier run is removed first.
            string backup = Path.Combine(Globals.AppFolder(), "backup");
            if (Directory.Exists(backup)) Directory.Delete(backup, true);
            // The image's name carries the screen size, for example StartMenu_Global_480x800.cpr.
            string image = $"StartMenu_Global_{Screen.PrimaryScreen.Bounds.Width}x{Screen.PrimaryScreen.Bounds.Height}.cpr";
            File.WriteAllText(Path.Combine(Globals.WindowsFolder, image), "image");
            device.Answer(() => device.Press("Preferences Saved", "OK"));
            device.Preferences((list, form) => { Tap(list, 1, 2, 3, 4); form.Menu.MenuItems[0].PerformClick(); });
            // All four switches were turned on; Load On Boot shows as the shortcut in Root instead
            // of a value.
            Assert.Equal(new object[] { 1, 1, 1 }, new[] { "OverrideStartMenu", "IsDarkTheme", "HideMenu" }.Select(v => Registry.GetValue(Key, v, null)));
            Assert.EndsWith("MMAppLauncher.exe\" startup", File.ReadAllText(Path.Combine(device.Root, "MMAppLauncher.lnk")));
            Assert.Equal("image", File.ReadAllText(Path.Combine(backup, image)));
            // On save the original moves to the backup and an empty file takes its place.
            Assert.Equal(0, new FileInfo(Path.Combine(Globals.WindowsFolder, image)).Length);
            device.Answer(() => device.Press("Preferences Saved", "OK"));
            // Turning Load On Boot and Override Start Menu off removes the shortcut, restores the
            // image and deletes the backup.
            device.Preferences((list, form) => { Tap(list, 1, 2); form.Menu.MenuItems[0].PerformClick(); });
            Assert.False(File.Exists(Path.Combine(device.Root, "MMAppLauncher.lnk")));
            Assert.Equal("image", File.ReadAllText(Path.Combine(Globals.WindowsFolder, image)));
            Assert.False(Directory.Exists(backup));
            // Message holds the text of the last box pressed.
            Assert.Equal("Please restart your device for some changes to take effect.", device.Message);
        }
    }

    [Fact]
    public void DarkThemeShowsBlackPanelsAfterARestartAndWhiteOnesWithBlackLabelsWhenOff()
    {
        using (Device device = new Device().Start())
        {
            // Each pass flips Dark Theme, so the first pass turns it on and the second turns it
            // off.
            foreach (Color theme in new[] { Color.Black, Color.White })
            {
                device.Answer(() => device.Press("Preferences Saved", "OK"));
                device.Preferences((list, form) => { Tap(list, 3); form.Menu.MenuItems[0].PerformClick(); });
                device.Restart();
                // Block 1 is the first item row under the title.
                Bitmap row = device.Panel.GetItems()[1].GetBitmap();
                Assert.Equal(theme.ToArgb(), row.GetPixel(0, 0).ToArgb());
                if (theme == Color.White)
                    Assert.Contains(Enumerable.Range(0, row.Width * row.Height), i => row.GetPixel(i % row.Width, i / row.Width).R < 100);
            }
        }
    }
}
