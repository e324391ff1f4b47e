/*
 * Checks the Run panel, which lists programs, matches typed text, fills the box from the list and
 * runs the chosen program. Start prepares two programs, opens Run and hands back the panel's text
 * box and program list. Echo.exe is a shell script, so a successful run can be seen in the file it
 * writes. The empty Broken.exe is used to produce an error.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class RunTests
{
    static Device Start(out TextBox box, out ListBox list)
    {
        Device device = new Device();
        Directory.CreateDirectory(Path.Combine(device.Root, "Program Files"));
        string echo = Path.Combine(device.Root, "Program Files", "Echo.exe");
        // The script writes its arguments to a file named after itself with .txt appended, which
        // the second test reads.
        File.WriteAllText(echo, "#!/bin/sh\necho \"$@\" > \"$0.txt\"\n");
        // chmod makes the script executable, which needs a Unix-like host with sh.
        Process.Start("chmod", $"+x \"{echo}\"").WaitForExit();
        File.WriteAllText(Path.Combine(Globals.WindowsFolder, "Broken.exe"), "");
        device.Start().Command("Run");
        Device.Until(() => device.Panel.Controls.OfType<ListBox>().Any(), "the Run panel");
        // The list is assigned through a local because a C# lambda cannot capture an out
        // parameter, and the wait below needs it.
        ListBox programs = list = device.Panel.Controls.OfType<ListBox>().Single();
        box = device.Panel.Controls.OfType<TextBox>().Single();
        // Three programs are expected: the two written here plus ctlpnl.exe.
        Device.Until(() => programs.Items.Count == 3, "the programs");
        return device;
    }

    [Fact]
    public void RunListsEveryProgramOnceAndTypingSelectsChoosingFills()
    {
        using (Device device = Start(out TextBox box, out ListBox list))
        {
            device.Open("Recent");
            device.Command("Run");
            Device.Until(() => list.Visible, "the Run panel");
            Device.Pump(300);
            // Each program is listed once in case-insensitive name order, even after Run is
            // reopened.
            Assert.Equal(new[] { "Broken.exe", "ctlpnl.exe", "Echo.exe" }, list.Items.Cast<FileInfo>().Select(f => f.Name));
            box.Focus();
            // Typing the prefix "ec" selects Echo.exe in the list.
            box.Text = "ec";
            Assert.Equal("Echo.exe", ((FileInfo)list.SelectedItem).Name);
            list.Focus();
            // Choosing index 1 in the list writes ctlpnl.exe into the box.
            list.SelectedIndex = 1;
            Assert.Equal("ctlpnl.exe", box.Text);
        }
    }

    [Fact]
    public void RunStartsTheSelectedProgramWithItsArgumentsOrShowsTheError()
    {
        using (Device device = Start(out TextBox box, out ListBox list))
        {
            box.Focus();
            box.Text = "Echo.exe one two";
            // Index 2 is Echo.exe, and the words after the name are passed as arguments, so the
            // script writes "one two" and a newline.
            list.SelectedIndex = 2;
            device.Panel.Controls.OfType<Button>().Single().PerformClick();
            string output = Path.Combine(device.Root, "Program Files", "Echo.exe.txt");
            Device.Until(() => File.Exists(output), "the program");
            Assert.Equal("one two\n", File.ReadAllText(output));
            list.SelectedIndex = 0;
            // Answer sets up the OK press on the error dialog before the click that runs
            // Broken.exe (index 0).
            device.Answer(() => device.Press("Error", "OK"));
            device.Panel.Controls.OfType<Button>().Single().PerformClick();
            Assert.Equal("Access denied", device.Message);
        }
    }
}
