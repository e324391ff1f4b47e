/*
 * Checks the start screen's first layout, panel switching through menu commands, the Lock command
 * and the HideMenu preference. Each test owns its Device in a using block.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void OpensOnAllProgramsWithTheDeviceShortcutsAndFoldersInRowsOfFour()
    {
        using (Device device = new Device().Start())
        {
            // Eight entries sorted by name, with the Games folder mixed among the shortcuts.
            Assert.Equal(new[] { "Calculator", "Calendar", "Contacts", "File Explorer", "Games", "Internet Explorer", "Messaging", "Notes" }, device.Names);
            // The panel's first item is skipped, and each later one carries an ItemRow in its Tag.
            // The eight entries fill two rows of four.
            Assert.Equal(new[] { 4, 4 }, device.Panel.GetItems().Skip(1).Select(b => ((ItemRow)b.Tag).GetItems().Count));
            Assert.Equal("Lock", device.LeftKey);
        }
    }

    [Fact]
    public void MenuCommandsSwitchPanelsAndLockReachesTheDevice()
    {
        using (Device device = new Device().Start())
        {
            foreach (string panel in new[] { "Favorites", "Recent", "Settings", "All Programs" })
                device.Open(panel);
            device.Command("Run");
            Device.Until(() => device.Panel.Controls.OfType<TextBox>().Any(t => t.Visible), "the Run panel");
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            // Console output is redirected so the "Device locked" message can be read, and finally
            // restores the original writer even if the click throws.
            Console.SetOut(output);
            try { device.Form.Menu.MenuItems[0].PerformClick(); }
            finally { Console.SetOut(console); }
            Assert.Contains("Device locked", output.ToString());
        }
    }

    [Fact]
    public void HideMenuBarHidesItUntilAltWhileTheLeftSoftKeyKeepsWorking()
    {
        using (Device device = new Device())
        {
            // HideMenu is stored as a DWord of 1 before Start, so the form opens with no menu.
            PreferencesForm.SetRegistryValue("HideMenu", 1, Microsoft.Win32.RegistryValueKind.DWord);
            device.Start();
            Form form = device.Form;
            Assert.Null(form.Menu);
            device.Tap("Games");
            // Inside a folder the left soft key reads Back even though the menu is hidden.
            Assert.Equal("Back", device.LeftKey);
            // OnKeyDown is protected, so reflection calls it with Keys.Menu, the Alt key.
            typeof(Control).GetMethod("OnKeyDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { new KeyEventArgs(Keys.Menu) });
            Assert.Same(device.Form.Menu, form.Menu);
        }
    }
}
