using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class StartTests
{
    [Fact]
    public void OpensOnAllProgramsWithTheDeviceShortcutsAndFoldersInRowsOfFour()
    {
        using (Device device = new Device().Start())
        {
            Assert.Equal(new[] { "Calculator", "Calendar", "Contacts", "File Explorer", "Games", "Internet Explorer", "Messaging", "Notes" }, device.Names);
            Assert.Equal(new[] { 4, 4 }, device.Panel.บ().Skip(1).Select(b => ((ก)b.Tag).ข().Count));
            Assert.Equal("Lock", device.LeftKey);
        }
    }
}
