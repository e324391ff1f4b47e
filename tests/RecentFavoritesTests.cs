/*
 * Drives a started Device through launches, holds and restarts to check that the Recent and
 * Favorites lists are ordered, hold each entry once and keep their contents across restarts. Each
 * test owns its Device in a using block, so it is disposed even when an assertion fails. Most
 * checks come after device.Restart(), so they read the lists as they stand after a restart.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

public class RecentFavoritesTests
{
    [Fact]
    public void RecentKeepsTheTwentyNewestNewestFirstAcrossRestarts()
    {
        using (Device device = new Device().Start())
        {
            device.Launch("Notes");
            device.Launch("Calendar");
            device.Restart();
            // After the restart, the program launched last is listed first.
            Assert.Equal(new[] { "Calendar", "Notes" }, device.Open("Recent").Names);
            // Launching Notes again moves it to the front instead of adding a second entry.
            device.Open("All Programs").Launch("Notes");
            Assert.Equal(new[] { "Notes", "Calendar" }, device.Open("Recent").Names);
            // Nineteen more items plus Notes and Calendar make 21 entries, one more than the limit
            // of 20 asserted below.
            for (int i = 0; i < 19; i++)
            {
                ShortcutItem item = new ShortcutItem();
                // Each ShortcutItem is built from a shortcut file and added through
                // RecentFavorites.Add under "recent", without launching anything.
                item.Initialize(new object[] { device.Shortcut($"Tool {i:00}.lnk") });
                RecentFavorites.Add("recent", item);
            }
            device.Restart();
            Assert.Equal(20, device.Open("Recent").Names.Length);
            // The loop leaves the order Tool 18 … Tool 00, Notes, Calendar. That is 21 entries, so
            // Calendar, the oldest, is dropped and Notes becomes last.
            Assert.Equal(("Tool 18", "Notes"), (device.Names.First(), device.Names.Last()));
            device.Restart();
            // A second restart checks that the trimmed list stays at 20.
            Assert.Equal(20, device.Open("Recent").Names.Length);
        }
    }

    [Fact]
    public void FavoritesAddOnceInOrderRemoveAndSurviveRestarts()
    {
        using (Device device = new Device().Start())
        {
            device.Open("Favorites").Open("All Programs");
            device.Hold("Notes", "Add to favorite");
            // Holding Notes twice checks that a repeated add leaves a single entry.
            device.Hold("Notes", "Add to favorite");
            device.Hold("Calendar", "Add to favorite");
            device.Open("Settings").Hold("Backlight", "Add to favorite");
            // The three favorites appear once each, in the reverse of the order they were added.
            string[] favorites = { "Backlight", "Calendar", "Notes" };
            // Waits until Device.Idle reports MMAddToFavoriteWork() idle, so every add has
            // finished before the list is read.
            Device.Until(() => Device.Idle("MMAddToFavoriteWork()"), "the favorite");
            Assert.Equal(favorites, device.Open("Favorites").Names);
            device.Restart();
            Assert.Equal(favorites, device.Open("Favorites").Names);
            device.Hold("Notes", "Remove from favorite");
            // The removal is awaited by polling the panel's name count rather than being read at
            // once.
            Device.Until(() => device.Names.Length == 2, "the removal");
            device.Restart();
            Assert.Equal(new[] { "Backlight", "Calendar" }, device.Open("Favorites").Names);
        }
    }

    [Fact]
    public void RenamedOrMovedShortcutsStayInRecentAndFavorites()
    {
        using (Device device = new Device().Start())
        {
            device.Launch("Notes");
            device.Launch("Calendar");
            device.Hold("Notes", "Add to favorite");
            device.Restart();
            device.Open("Recent").Open("Favorites").Open("All Programs");
            // The name given to Enter is the one that Modify Name applies to Notes on the next
            // line.
            device.Enter("Memo");
            device.Hold("Notes", "Modify Name");
            // Pick supplies the blue picture that Modify Icon then applies to Memo.
            device.Pick(device.Picture(Color.Blue));
            device.Hold("Memo", "Modify Icon");
            // MoveTo sets All Programs\Games as the destination before Move Item moves Calendar.
            device.MoveTo(Path.Combine("All Programs", "Games"));
            device.Hold("Calendar", "Move Item");
            // Lets 500 ms of pending work run before Recent is checked.
            Device.Pump(500);
            // The renamed entry stays in Recent under its new name, and the moved one keeps its
            // place.
            Assert.Equal(new[] { "Calendar", "Memo" }, device.Open("Recent").Names);
            Assert.Equal(Color.Blue.ToArgb(), device.Icon("Memo").ToArgb());
            device.Launch("Calendar");
            // Launching Calendar does not touch Favorites, which still holds only Memo, the
            // renamed Notes.
            Assert.Equal(new[] { "Memo" }, device.Open("Favorites").Names);
            device.Launch("Memo");
            device.Restart();
            // Launching Memo last puts it ahead of Calendar after the restart.
            Assert.Equal(new[] { "Memo", "Calendar" }, device.Open("Recent").Names);
            // The Calendar item now resolves to its new path under Programs\Games.
            Assert.Equal(Path.Combine(device.Programs, "Games", "Calendar.lnk"), device.Item("Calendar").GetPath());
            Assert.Equal(new[] { "Memo" }, device.Open("Favorites").Names);
        }
    }
}
