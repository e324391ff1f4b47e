/*
 * Drives the edit commands (New Folder, Modify Name, Modify Icon, Move Item, Remove Item) through
 * the context menu and the command menu, then checks the device folder and the panel's items. Each
 * answer (text, picture, folder or button) is queued before the action that opens its dialog.
 */
using System.IO;
using System.Drawing;
using System.Linq;
using Xunit;

public class EditTests
{
    [Fact]
    public void NewFolderCreatesItInOrderButNotWithAnEmptyOrTakenName()
    {
        using (Device device = new Device().Start())
        {
            // Both an empty name and the name of the existing Games folder must bring up an Error
            // box; Message is reset each time, so the wait is for this refusal and not the
            // previous one.
            foreach (string name in new[] { "", "Games" })
            {
                device.Message = null;
                device.Answer(() => device.Press("Error", "OK"));
                device.Enter(name);
                device.Command("New Folder");
                Device.Until(() => device.Message != null, "the refusal");
            }
            // Only Games is left, so neither refused name created a folder.
            Assert.Single(Directory.GetDirectories(device.Programs));
            device.Enter("Office");
            device.Command("New Folder");
            Assert.True(Directory.Exists(Path.Combine(device.Programs, "Office")));
            // Names are sorted with folders mixed in among shortcuts: Calculator, Calendar,
            // Contacts, File Explorer, Games, Internet Explorer, Messaging and Notes come first,
            // which puts Office at index 8.
            Assert.Equal("Office", device.Names[8]);
        }
    }

    [Fact]
    public void ModifyNameRenamesShortcutsAndFoldersButNotToAnEmptyOrTheSameName()
    {
        using (Device device = new Device().Start())
        {
            // An empty name is ignored, and "NOTES" differs only in case; Notes.lnk must still
            // exist after both.
            device.Enter("");
            device.Hold("Notes", "Modify Name");
            device.Enter("NOTES");
            device.Hold("Notes", "Modify Name");
            Assert.True(File.Exists(Path.Combine(device.Programs, "Notes.lnk")));
            // Attached before the rename, so the invalidation that draws Memo is seen.
            System.Func<bool> redrawn = device.Redrawn(() => device.Names.Contains("Memo"));
            device.Enter("Memo");
            device.Hold("Notes", "Modify Name");
            Assert.True(File.Exists(Path.Combine(device.Programs, "Memo.lnk")));
            Assert.True(redrawn());
            device.Enter("Arcade");
            device.Hold("Games", "Modify Name");
            device.Enter("Fun");
            device.Hold("Arcade", "Modify Name");
            Assert.True(Directory.Exists(Path.Combine(device.Programs, "Fun")));
            Assert.Contains("Memo", device.Names);
            Device.Pump(300);
            // Opening the renamed folder and launching Solitaire from it shows its contents moved
            // with it.
            device.Tap("Fun");
            device.Launch("Solitaire");
        }
    }

    [Fact]
    public void ModifyIconShowsThePictureAtOnceAndAfterARestart()
    {
        using (Device device = new Device().Start())
        {
            string picture = device.Picture(Color.Blue);
            // Set up before the hold, so the invalidation that follows the icon change is caught.
            System.Func<bool> redrawn = device.Redrawn(() => device.Item("Games").GetIconPath() == picture);
            device.Pick(picture);
            device.Hold("Games", "Modify Icon");
            Assert.True(redrawn());
            Assert.Equal(Color.Blue.ToArgb(), device.Icon("Games").ToArgb());
            // After a restart the icon has to come from saved state.
            device.Restart();
            Assert.Equal(Color.Blue.ToArgb(), device.Icon("Games").ToArgb());
        }
    }

    [Fact]
    public void MoveItemMovesShortcutsAndFoldersIntoTheChosenFolderOnly()
    {
        using (Device device = new Device())
        {
            Directory.CreateDirectory(Path.Combine(device.Programs, "Office"));
            device.Start();
            // Moving Notes to the folder it is already in leaves it listed.
            device.MoveTo("All Programs");
            device.Hold("Notes", "Move Item");
            Assert.Contains("Notes", device.Names);
            device.MoveTo(Path.Combine("All Programs", "Games"));
            device.Hold("Notes", "Move Item");
            device.MoveTo(Path.Combine("All Programs", "Office"));
            // Games, now holding Notes, moves into Office, so Notes ends up two folders down.
            device.Hold("Games", "Move Item");
            Assert.True(File.Exists(Path.Combine(device.Programs, "Office", "Games", "Notes.lnk")));
            Assert.DoesNotContain("Notes", device.Names);
            device.Tap("Office");
            device.Tap("Games");
            Assert.Equal(new[] { "Bubble Breaker", "Notes", "Solitaire" }, device.Names);
            // Back in All Programs the panel opens at Games, the folder last shown there.
            device.Open("Favorites").Command("All Programs");
            device.Shows("Games");
            device.MoveTo("All Programs");
            device.Hold("Notes", "Move Item");
            // Moving Notes up to All Programs takes it out of Games.
            Assert.Equal(new[] { "Bubble Breaker", "Solitaire" }, device.Names);
        }
    }

    [Fact]
    public void RemoveItemAsksFirstAndLeavesAFolderThatIsNotEmpty()
    {
        using (Device device = new Device().Start())
        {
            // A folder that is not empty gets an Error box and stays on disk.
            device.Answer(() => device.Press("Error", "OK"));
            device.Hold("Games", "Remove Item");
            Assert.Equal("The selected folder is not empty.", device.Message);
            Assert.True(Directory.Exists(Path.Combine(device.Programs, "Games")));
            // Cancel on the confirmation leaves the shortcut; OK deletes its .lnk file.
            device.Answer(() => device.Press("Remove Item", "Cancel"));
            device.Hold("Notes", "Remove Item");
            Assert.Equal("Are you sure you want to remove the selected item?", device.Message);
            Assert.Contains("Notes", device.Names);
            device.Answer(() => device.Press("Remove Item", "OK"));
            device.Hold("Notes", "Remove Item");
            Assert.False(File.Exists(Path.Combine(device.Programs, "Notes.lnk")));
            Assert.DoesNotContain("Notes", device.Names);
        }
    }
}
