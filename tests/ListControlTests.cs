/*
 * Drives the panel with raw mouse events: a pressed folder is drawn as held, a tap opens it, the
 * Back key goes up one level, holding an item opens its context menu, and dragging scrolls within
 * bounds that each panel keeps.
 */
using System.Drawing;
using System.Linq;
using Xunit;

public class ListControlTests
{
    [Fact]
    public void TapOnAFolderDrawsItPressedWhileHeldAndOpensItBackGoesUp()
    {
        using (Device device = new Device())
        {
            // Cards inside Games makes a second folder level for Back to climb out of.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(device.Programs, "Games", "Cards"));
            device.Start();
            Point games = device.At("Games");
            Device.Mouse(device.Panel, "Down", games);
            // Between Down and Up the folder's area is marked pressed.
            Assert.True(device.Panel.GetItems().SelectMany(Device.Areas).Single(a => ((AppItem)a.Tag).GetName() == "Games").IsPressed);
            Device.Mouse(device.Panel, "Up", games);
            Assert.Equal(("Games", "Back"), (device.Title, device.LeftKey));
            Assert.Equal(new[] { "Bubble Breaker", "Cards", "Solitaire" }, device.Names);
            device.Tap("Cards");
            Assert.Equal("Cards", device.Title);
            device.Form.Menu.MenuItems[0].PerformClick();
            Assert.Equal(("Games", "Back"), (device.Title, device.LeftKey));
            device.Form.Menu.MenuItems[0].PerformClick();
            Assert.Equal(("All Programs", "Lock"), (device.Title, device.LeftKey));
        }
    }

    [Fact]
    public void HoldOpensTheContextMenuOfTheItemHeldAndNoneOnTheTitle()
    {
        using (Device device = new Device().Start())
        {
            // A folder's menu lacks "Add to favorite", and a hold on the title row opens no menu.
            Assert.Equal(new[] { "Add to favorite", "Modify Name", "Modify Icon", "Move Item", "Remove Item" }, device.Hold("Calculator", null));
            Assert.Equal(new[] { "Modify Name", "Modify Icon", "Move Item", "Remove Item" }, device.Hold("Games", null));
            Assert.Null(device.Hold(new Point(5, 5), null));
        }
    }

    [Fact]
    public void DragScrollsWithinTheContentAndEachPanelKeepsItsPlace()
    {
        using (Device device = new Device())
        {
            // Twenty extra shortcuts make the content taller than the panel, so there is room to
            // scroll.
            for (int i = 0; i < 20; i++) device.Shortcut($"Tool {i:00}.lnk");
            device.Start();
            var panel = device.Panel;
            // Sums the heights of all blocks.
            int content = panel.GetItems().Sum(b => b.GetBound().Height);
            Drag(panel, 200, -5000);
            // Dragging far up clamps so that the content's bottom meets the panel's bottom: a 300
            // px panel with 900 px of content puts the first block at -600.
            Assert.Equal(panel.Height - content, panel.GetItems()[0].GetBound().Y);
            Assert.Equal("All Programs", device.Title);
            device.Open("Recent").Open("All Programs");
            // Switching to Recent and back restores the scroll position.
            Assert.Equal(panel.Height - content, panel.GetItems()[0].GetBound().Y);
            Drag(panel, 100, 5000);
            // Dragging far down clamps the first block to the top.
            Assert.Equal(0, panel.GetItems()[0].GetBound().Y);
        }
    }

    static void Drag(ListControl panel, int from, int to)
    {
        Device.Mouse(panel, "Down", new Point(50, from));
        // Goes to the end in two moves, through the halfway point.
        Device.Mouse(panel, "Move", new Point(50, from + (to - from) / 2));
        Device.Mouse(panel, "Move", new Point(50, to));
        Device.Mouse(panel, "Up", new Point(50, to));
    }
}
