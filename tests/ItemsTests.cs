/*
 * Checks which items the panels show and in what order: icon.lnk is hidden, an icon path saved in
 * the registry replaces a shortcut's image, a launch goes to the top of Recent, Refresh picks up
 * changes on disk, and the item comparer sorts by name or by launch order.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

public class ItemsTests
{
    [Fact]
    public void AllProgramsLeavesOutIconLnkAndShowsASavedIconAsItsImage()
    {
        using (Device device = new Device())
        {
            // Set up before Start, so the first listing already has to leave icon.lnk out.
            device.Shortcut("icon.lnk");
            // A saved icon path lives under the shortcut's file name in this registry key.
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\Security\Shell\StartInfo\Start\Notes.lnk", "Icon", device.Picture(Color.Red));
            device.Start();
            Assert.DoesNotContain("icon", device.Names);
            Assert.Equal(Color.Red.ToArgb(), device.Icon("Notes").ToArgb());
            // Calendar keeps its own image, so the saved icon applies only to Notes.
            Assert.NotEqual(Color.Red.ToArgb(), device.Icon("Calendar").ToArgb());
        }
    }

    [Fact]
    public void ALaunchedShortcutShowsFirstInRecent()
    {
        using (Device device = new Device().Start())
        {
            device.Launch("Notes");
            device.Launch("Calendar");
            device.Open("Recent");
            // The later launch comes first.
            Assert.Equal(new[] { "Calendar", "Notes" }, device.Names);
        }
    }

    [Fact]
    public void RefreshShowsShortcutsAndFoldersAddedAndDeletedOnDisk()
    {
        using (Device device = new Device().Start())
        {
            File.Delete(Path.Combine(device.Programs, "Notes.lnk"));
            device.Shortcut("Alarms.lnk");
            Directory.CreateDirectory(Path.Combine(device.Programs, "Office"));
            device.Command("Refresh");
            // The new folder appearing means the refresh has finished.
            Device.Until(() => device.Names.Contains("Office"), "the refresh");
            Assert.Equal(new[] { "Alarms", "Calculator", "Calendar", "Contacts", "File Explorer", "Games", "Internet Explorer", "Messaging", "Office" }, device.Names);
            device.Tap("Games");
            device.Shortcut(Path.Combine("Games", "Chess.lnk"));
            File.Delete(Path.Combine(device.Programs, "Games", "Solitaire.lnk"));
            device.Command("Refresh");
            Device.Until(() => device.Names.Contains("Chess"), "the refresh");
            // A refresh inside a folder keeps that folder open.
            Assert.Equal("Games", device.Title);
            Assert.Equal(new[] { "Bubble Breaker", "Chess" }, device.Names);
        }
    }

    [Fact]
    public void OrderIsByNameAndWhileRecentFirstMostRecentlyLaunchedFirst()
    {
        using (Device device = new Device())
        {
            // The Device is never started; it only provides the Programs path for items built
            // outside the panel.
            List<AppItem> items = new[] { "beta", "Alpha", "gamma" }.Select(name =>
            {
                ShortcutItem item = new ShortcutItem();
                item.Initialize(new object[] { Path.Combine(device.Programs, name + ".lnk") });
                return (AppItem)item;
            }).ToList();
            items.Sort(ItemComparer.CompareItems);
            // Name order ignores case: "Alpha" sorts before "beta".
            Assert.Equal(new[] { "Alpha", "beta", "gamma" }, items.Select(i => i.GetName()));
            RecentFavorites.Add("recent", (ShortcutItem)items[2]);
            RecentFavorites.Add("recent", (ShortcutItem)items[1]);
            // Recent items come first, the most recently added first; items not in Recent follow,
            // so beta, gamma, then Alpha.
            ItemComparer.RecentFirst = true;
            items.Sort(new ItemComparer());
            // Cleared before the assert so that a failure cannot leave the static set for later
            // tests.
            ItemComparer.RecentFirst = false;
            Assert.Equal(new[] { "beta", "gamma", "Alpha" }, items.Select(i => i.GetName()));
        }
    }
}
