/*
 * Checks the Settings panel, whose applets include those named in a mycpl.cpl written to the
 * Windows folder. It tests tapping, hiding and re-icon actions and that they last across restarts.
 * mycpl.cpl is written before Start so its Wi-Fi applet is present when the panel first opens.
 */
using System.Drawing;
using System.IO;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SettingsListsTheAppletsOfEveryCplAndTapOpensOneInTheControlPanel()
    {
        using (Device device = new Device())
        {
            File.WriteAllText(Path.Combine(Globals.WindowsFolder, "mycpl.cpl"), "Wi-Fi\n");
            device.Start().Open("Settings");
            // Wi-Fi from mycpl.cpl is sorted by name among the three built-in applets.
            Assert.Equal(new[] { "Backlight", "Clock & Alarms", "Sounds & Notifications", "Wi-Fi" }, device.Names);
            device.Tap("Clock & Alarms");
            string log = Path.Combine(Globals.WindowsFolder, "ctlpnl.log");
            Device.Until(() => File.Exists(log), "the control panel");
            // The tap runs the control panel, whose log shows cplmain.cpl with index 1, matching
            // Clock & Alarms as the second applet.
            Assert.Equal("ctlpnl: cplmain.cpl,1\n", File.ReadAllText(log));
        }
    }

    [Fact]
    public void HiddenSettingsStayHiddenAfterARestart()
    {
        using (Device device = new Device())
        {
            File.WriteAllText(Path.Combine(Globals.WindowsFolder, "mycpl.cpl"), "Wi-Fi\n");
            device.Start().Open("Settings").Hold("Backlight", "Hide Setting");
            device.Hold("Wi-Fi", "Hide Setting");
            // Waits until two of the four applets are gone from the panel.
            Device.Until(() => device.Names.Length == 2, "the hiding");
            device.Restart();
            Assert.Equal(new[] { "Clock & Alarms", "Sounds & Notifications" }, device.Open("Settings").Names);
        }
    }

    [Fact]
    public void ModifyIconChangesAnAppletsIcon()
    {
        using (Device device = new Device().Start())
        {
            // Pick supplies the lime picture that Modify Icon applies on the next line.
            device.Open("Settings").Pick(device.Picture(Color.Lime));
            device.Hold("Sounds & Notifications", "Modify Icon");
            Assert.Equal(Color.Lime.ToArgb(), device.Icon("Sounds & Notifications").ToArgb());
            device.Restart();
            Assert.Equal(Color.Lime.ToArgb(), device.Open("Settings").Icon("Sounds & Notifications").ToArgb());
        }
    }
}
