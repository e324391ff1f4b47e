/*
 * Shows a preferences dialog with four on/off settings drawn as custom rows in a ListControl, and
 * applies them when Save is pressed. The constructor builds the Save and Cancel menu and the list.
 * InitializeItems reads the current state from the startup shortcut and the registry. Tapping a
 * row flips only the in-memory PreferenceItem. SaveMenuItem_Click then writes registry values,
 * swaps or restores the start menu images under the Windows folder, and creates or deletes the
 * startup shortcut. The static registry readers are public, so the stored values can also be read
 * without opening the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;


/// <summary>
/// Application Launcher Preferences.
/// </summary>
internal class PreferencesForm : Form
{
    #region Constant Fields

    /// <summary>
    /// Text of the non-clickable header row, drawn by DrawHeaderItem.
    /// </summary>
    private const string PreferencesTitle = "Preferences";

    private const string SaveText = "Save";
    private const string CancelText = "Cancel";

    private const string LoadOnBootTitle = "Load On Boot";
    private const string LoadOnBootDescription = "Enable to load the app on device start up, disable to load manually.";

    private const string OverrideStartMenuTitle = "Override Start Menu";
    private const string OverrideStartMenuDescription = "Enable to override Windows original Start Menu. (Required Restart)";

    private const string DarkThemeTitle = "Dark Theme";
    private const string DarkThemeDescription = "Enable to turn on Dark Theme, disable for White Theme.";

    private const string HideMenuBarTitle = "Hide Menu Bar";
    private const string HideMenuBarDescription = "Enable to auto hide the bottom menu bar. (Required Restart)";


    #endregion

    #region Private Fields

    /// <summary>
    /// Owner of this dialog, also passed to the confirmation message shown after saving.
    /// </summary>
    private MainForm mainForm;
    private MainMenu mainMenu;
    private MenuItem saveMenuItem, cancelMenuItem;
    /// <summary>
    /// Full path of the shortcut in the Startup folder. InitializeItems sets it, and both the
    /// initial Load On Boot state and the save logic depend on it.
    /// </summary>
    private string startupShortcutPath;
    private ListControl listView;
    /// <summary>
    /// Last size pushed to the list by the resize handler. It starts as an empty Size, so the first
    /// real resize always applies.
    /// </summary>
    private Size lastSize;
    /// <summary>
    /// One model per setting row. SaveMenuItem_Click reads their Checked flags directly, so they
    /// must stay the same instances that were attached to the list rows.
    /// </summary>
    private PreferenceItem overrideStartMenuItem, darkThemeItem, loadOnBootItem, hideMenuItem;

    #endregion


    #region Private Classes

    /// <summary>
    /// Model behind one setting row. Title and Description are fixed text. WrappedDescription is
    /// recomputed by DrawPreferenceItem on every resize pass. Checked is the state that is toggled
    /// on tap and persisted on save.
    /// </summary>
    private class PreferenceItem
    {
        #region Private Fields

        private string title, description, wrappedDescription;
        private bool isChecked;

        #endregion

        #region Public Properties

        public string Title
        {
            get
            {
                return this.title;
            }
            set
            {
                this.title = value;
            }
        }

        public string Description
        {
            get
            {
                return this.description;
            }
            set
            {
                this.description = value;
            }
        }

        public string WrappedDescription
        {
            get
            {
                return this.wrappedDescription;
            }
            set
            {
                this.wrappedDescription = value;
            }
        }

        public bool Checked
        {
            get
            {
                return this.isChecked;
            }
            set
            {
                this.isChecked = value;
            }
        }

        #endregion

        #region Constructors + Destructor

        public PreferenceItem()
        {
            // Start with empty strings rather than null, so measuring and drawing a row never
            // receives null text before the real values are assigned.
            this.title = this.description = this.wrappedDescription = string.Empty;
            this.isChecked = false;
        }

        #endregion
    }

    #endregion


    #region Destructor

    /// <summary>
    /// Unhooks the resize and item-click handlers before disposing the list and menu objects they
    /// point to. RemoveItemClickHandler gets a new delegate, which matches the registered one
    /// because delegates compare equal by target and method.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.Resize -= new EventHandler(PreferencesForm_Resize);

            this.listView.RemoveItemClickHandler(new Action<ListItem>(ToggleItem));
            this.listView.Dispose();

            this.cancelMenuItem.Dispose();
            this.saveMenuItem.Dispose();
            this.mainMenu.Dispose();
        }
        base.Dispose(disposing);
    }

    #endregion


    #region Constructors + Destructor

    public PreferencesForm(MainForm mainForm)
    {
        this.mainForm = mainForm;
        // No control box, so the dialog is closed only through the Save or Cancel menu items,
        // which set DialogResult.
        this.ControlBox = false;
        this.Owner = mainForm;

        this.mainMenu = new MainMenu();
        this.saveMenuItem = new MenuItem() { Text = SaveText };
        this.saveMenuItem.Click += SaveMenuItem_Click;
        this.cancelMenuItem = new MenuItem() { Text = CancelText };
        this.cancelMenuItem.Click += CancelMenuItem_Click;

        this.mainMenu.MenuItems.Add(this.saveMenuItem);
        this.mainMenu.MenuItems.Add(this.cancelMenuItem);
        this.Menu = this.mainMenu;

        // The list takes the current theme back color. The form's size is copied now, and
        // afterwards PreferencesForm_Resize keeps the list matching the form.
        this.listView = new ListControl(Globals.ThemeBackColor);
        this.listView.Size = this.Size;
        this.Controls.Add(this.listView);
        this.listView.AddItemClickHandler(this.ToggleItem);
        this.Resize += PreferencesForm_Resize;

        // Rows are added last, after the click handler is attached, so every row is clickable from
        // the start.
        this.InitializeItems();
    }

    #endregion


    #region Private Method

    /// <summary>
    /// Adds the header row, then one row per setting, in display order. Each setting row passes its
    /// PreferenceItem both as the object handed to DrawPreferenceItem and as the tag read by
    /// ToggleItem. The header passes a string and null instead, so it draws through DrawHeaderItem
    /// and is ignored by ToggleItem.
    /// </summary>
    private void InitializeItems()
    {
        ListItem initializeAppArea;
        ListItem bootAppArea;
        ListItem overrideAreaa;
        ListItem themeAreaa;
        ListItem hideMenuAreaa;

        initializeAppArea = new ListItem(PreferencesTitle, null);
        initializeAppArea.DrawItem += this.DrawHeaderItem;
        this.listView.AddItem(initializeAppArea);

        // The Load On Boot state is not stored in the registry. It is whether this shortcut file
        // exists, and saving creates or deletes the file.
        this.startupShortcutPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Startup)
            , "MMAppLauncher.lnk");

        this.loadOnBootItem = new PreferenceItem()
        {
            Title = LoadOnBootTitle
            ,
            Description = LoadOnBootDescription
            ,
            Checked = File.Exists(this.startupShortcutPath)
        };

        bootAppArea = new ListItem(this.loadOnBootItem, this.loadOnBootItem);
        bootAppArea.DrawItem += this.DrawPreferenceItem;
        this.listView.AddItem(bootAppArea);

        // The other three settings start from the registry through the static readers below, which
        // fall back to a default when the value cannot be read.
        this.overrideStartMenuItem = new PreferenceItem()
        {
            Title = OverrideStartMenuTitle
            ,
            Description = OverrideStartMenuDescription
            ,
            Checked = IsOverrideStartMenu()
        };

        overrideAreaa = new ListItem(this.overrideStartMenuItem, this.overrideStartMenuItem);
        overrideAreaa.DrawItem += this.DrawPreferenceItem;
        this.listView.AddItem(overrideAreaa);

        this.darkThemeItem = new PreferenceItem()
        {
            Title = DarkThemeTitle
            ,
            Description = DarkThemeDescription
            ,
            Checked = IsDarkTheme()
        };

        themeAreaa = new ListItem(this.darkThemeItem, this.darkThemeItem);
        themeAreaa.DrawItem += this.DrawPreferenceItem;
        this.listView.AddItem(themeAreaa);

        this.hideMenuItem = new PreferenceItem()
        {
            Title = HideMenuBarTitle
            ,
            Description = HideMenuBarDescription
            ,
            Checked = IsHideMenu()
        };

        hideMenuAreaa = new ListItem(this.hideMenuItem, this.hideMenuItem);
        hideMenuAreaa.DrawItem += this.DrawPreferenceItem;
        this.listView.AddItem(hideMenuAreaa);
    }


    /// <summary>
    /// Click handler for every list row. Rows whose tag is not a PreferenceItem, such as the
    /// header, are left alone. The flip is kept only in memory until Save, so Cancel discards it.
    /// </summary>
    private void ToggleItem(ListItem item)
    {
        PreferenceItem sectionItem;

        if ((item.Tag == null) || !(item.Tag is PreferenceItem))
        {
            return;
        }

        sectionItem = (PreferenceItem)item.Tag;
        sectionItem.Checked = !sectionItem.Checked;

        // Re-renders just this row at its current width and selection, so the check image matches
        // the new state without rebuilding the list.
        item.Render(item.GetBound().Width, item.IsSelected, true, false);
    }

    #endregion


    #region EventHandling Methods


    private void CancelMenuItem_Click(object sender, EventArgs e)
    {
        // Nothing was written yet, so cancelling leaves the registry, the image files and the
        // shortcut unchanged.
        this.DialogResult = DialogResult.Cancel;
    }


    /// <summary>
    /// Applies every setting in a fixed order: the registry values, then the start menu images,
    /// then the startup shortcut. It then shows a restart notice and closes with OK. Each step
    /// swallows its own failures, so one failing step does not stop the later ones.
    /// </summary>
    private void SaveMenuItem_Click(object sender, EventArgs e)
    {
        try
        {
            // Stored as DWORD 1 or 0. The Is... readers treat any value above zero as enabled.
            SetRegistryValue("OverrideStartMenu", this.overrideStartMenuItem.Checked ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }

        try
        {
            SetRegistryValue("IsDarkTheme", this.darkThemeItem.Checked ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }
        
        try
        {
            SetRegistryValue("HideMenu", this.hideMenuItem.Checked ? 1 : 0, RegistryValueKind.DWord);
        }
        catch
        {
        }

        DirectoryInfo dirBackup;
        DirectoryInfo dirEmpty;
        FileInfo[] files;
        Exception exception;

        // The backup folder holds the original start menu images while the override is on, so its
        // existence marks the override as applied. The empty folder is only scratch space for
        // ReplaceImage.
        dirBackup = new DirectoryInfo(Path.Combine(Globals.AppFolder(), "backup"));
        dirEmpty = new DirectoryInfo(Path.Combine(Globals.AppFolder(), "empty"));

        if (this.overrideStartMenuItem.Checked)
        {
            // The images are replaced only when no backup exists yet. Saving again with the
            // override still on therefore leaves the files as they are and never overwrites the
            // saved originals with already-emptied copies.
            if (!dirBackup.Exists)
            {
                string lowImageName;
                string highImageName;

                dirBackup.Create();
                dirEmpty.Create();

                // Both orientations are covered. For example, a 480x800 screen gives "480x800.cpr"
                // and "800x480.cpr", so files such as StartMenu_Global_480x800.cpr and
                // StartMenu_Global_800x480.cpr are each handled.
                lowImageName = string.Format(
                    "{0}x{1}.cpr"
                    , Screen.PrimaryScreen.Bounds.Width
                    , Screen.PrimaryScreen.Bounds.Height);
                highImageName = string.Format(
                    "{0}x{1}.cpr"
                    , Screen.PrimaryScreen.Bounds.Height
                    , Screen.PrimaryScreen.Bounds.Width);

                ReplaceImage(dirBackup, dirEmpty, lowImageName, "StartMenu_Global_");
                ReplaceImage(dirBackup, dirEmpty, highImageName, "StartMenu_Global_");
                ReplaceImage(dirBackup, dirEmpty, lowImageName, "StartMenu_GridScene_");
                ReplaceImage(dirBackup, dirEmpty, highImageName, "StartMenu_GridScene_");
                ReplaceImage(dirBackup, dirEmpty, lowImageName, "StartMenuCust_");
                ReplaceImage(dirBackup, dirEmpty, highImageName, "StartMenuCust_");

                // The empty files were only copy sources, so the scratch folder is removed with
                // its contents once all six replacements are done.
                dirEmpty.Delete(true);
            }
        }
        else
        {
            // Override turned off: restores each backed-up image into the Windows folder under its
            // own name. With no backup folder, there is nothing to restore.
            if (dirBackup.Exists)
            {
                files = dirBackup.GetFiles();
                exception = null;

                foreach (FileInfo file in files)
                {
                    try
                    {
                        FileInfo destination = new FileInfo(Path.Combine(Globals.WindowsFolder, file.Name));

                        // A destination flagged as a device is copied to without the overwrite
                        // flag, while any other destination is overwritten.
                        if ((destination.Attributes & FileAttributes.Device) == FileAttributes.Device)
                        {
                            file.CopyTo(destination.FullName);
                        }
                        else
                        {
                            file.CopyTo(Path.Combine(Globals.WindowsFolder, file.Name), true);
                        }

                        // Clears attributes on the backup copy after a successful copy, so the
                        // later recursive delete of the backup folder is not blocked by read-only
                        // files.
                        file.Attributes = FileAttributes.Normal;
                    }
                    catch (Exception ex)
                    {
                        // Only the last failure is kept. Its presence alone decides whether the
                        // backup survives.
                        exception = ex;
                    }
                }

                try
                {
                    // The backup is deleted only if every file was restored. Otherwise it stays,
                    // and the next save with the override off tries the restore again.
                    if (exception == null)
                    {
                        dirBackup.Delete(true);
                    }
                }
                catch
                {
                }
            }
        }

        if (this.loadOnBootItem.Checked)
        {
            // An existing shortcut is left as it is, so saving repeatedly creates it at most once.
            if (!File.Exists(this.startupShortcutPath))
            {
                System.Text.StringBuilder shorcutLocation;
                System.Text.StringBuilder shortcutTarget;

                shorcutLocation = new System.Text.StringBuilder(this.startupShortcutPath);
                // The shortcut command line is the quoted path of this executable inside the app
                // folder, followed by the argument "startup". For example, it becomes "\"<app
                // folder>\\<exe name>\" startup".
                shortcutTarget = new System.Text.StringBuilder(
                    string.Format("\"{0}\" startup", Path.Combine(Globals.AppFolder(), Path.GetFileName(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.FullyQualifiedName))));

                NativeMethods.SHCreateShortcut(shorcutLocation, shortcutTarget);
            }
        }
        else
        {
            try
            {
                // File.Delete does not throw for a missing file, and any other error is swallowed,
                // so unchecking works whether or not the shortcut exists.
                File.Delete(this.startupShortcutPath);
            }
            catch
            {
            }
        }

        Globals.ShowMessage("Preferences Saved", "Please restart your device for some changes to take effect.", MessageBoxButtons.OK, false, this.mainForm);
        this.DialogResult = DialogResult.OK;
    }


    /// <summary>
    /// Empties one start menu image in place. It copies the original into the backup folder,
    /// creates a zero-length file with the same name in the scratch folder, and copies that over
    /// the original. A missing or already zero-length source is skipped, which keeps an earlier
    /// emptied file from being backed up as if it were the original.
    /// </summary>
    private void ReplaceImage(DirectoryInfo backupDirectory, DirectoryInfo emptyDirectory, string imageName, string prefix)
    {
        FileInfo imgSource;
        FileInfo imgDestination;

        imgSource = new FileInfo(Path.Combine(Globals.WindowsFolder, string.Format("{0}{1}", prefix, imageName)));
        imgDestination = new FileInfo(Path.Combine(emptyDirectory.FullName, string.Format("{0}{1}", prefix, imageName)));

        if (imgSource.Exists && (imgSource.Length > 0))
        {
            // The backup copy is made before the overwrite and outside the try, so an original is
            // never emptied unless its backup exists.
            imgSource.CopyTo(Path.Combine(backupDirectory.FullName, imgSource.Name), true);

            try
            {
                // Creates or truncates the scratch file to zero length and closes the handle at
                // once, so it can be used as a copy source.
                using (imgDestination.Create())
                {
                }

                if ((imgSource.Attributes & FileAttributes.Device) == FileAttributes.Device)
                {
                    imgDestination.CopyTo(imgSource.FullName);
                }
                else
                {
                    // Attributes are reset before the overwriting copy so that a read-only
                    // original can be replaced.
                    imgSource.Attributes = FileAttributes.Normal;
                    imgDestination.CopyTo(imgSource.FullName, true);
                }
            }
            catch
            {
            }
        }
    }


    /// <summary>
    /// Layout and paint callback for one setting row. A resize pass fills listBound with three
    /// rectangles in a fixed order (title, description, check box) and sets the row height. A draw
    /// pass paints into the cached bitmap using those rectangles, so a resize pass must have run
    /// first. When neither flag is set, the cached bitmap is released.
    /// </summary>
    private void DrawPreferenceItem(int width, bool isDraw, bool isResize, bool isSelected, List<ActionArea> listActionArea, List<Rectangle> listBound, ref Bitmap bitmap, object objectItem, bool isSelectChange, ref Rectangle boundItem, ref Control control)
    {
        Bitmap temp = null;
        Bitmap imageSource = null;
        Graphics g = null;
        Font font = null;
        Font fontDescription = null;
        SolidBrush brushFore = null;
        SolidBrush brushDesc = null;
        Pen penLine = null;
        int padding = ListControl.PaddingUnit;

        try
        {
            if (isDraw || isResize)
            {
                // A 1x1 bitmap gives a Graphics object for measuring text before the row bitmap
                // exists or has its final size.
                temp = new Bitmap(1, 1);
                g = Graphics.FromImage(temp);
                font = new Font("Tahoma", 9, FontStyle.Bold);
                fontDescription = new Font("Tahoma", 8, FontStyle.Regular);

                PreferenceItem sectionItem = (PreferenceItem)objectItem;

                if (sectionItem.Checked)
                {
                    imageSource = Resources.check;
                }
                else
                {
                    imageSource = Resources.uncheck;
                }
                if (isResize)
                {
                    listBound.Clear();

                    Size imageSize = new Size(imageSource.Width, imageSource.Height);

                    // The check image is shown at half size on screens that are not high DPI, and
                    // the layout below uses that halved size.
                    if (!ListControl.IsHighDpi)
                    {
                        imageSize = new Size(imageSize.Width / 2, imageSize.Height / 2);
                    }

                    // Worked example: with a width of 240, a padding of 4 and a halved image of
                    // 16, the description wraps at 240 - 16 - 32 = 192 pixels, leaving room for
                    // the check box and the margins.
                    int temporaryMaxWidth = (width - imageSize.Width - (padding * 8));
                    sectionItem.WrappedDescription = Globals.WrapText(sectionItem.Description, fontDescription, temporaryMaxWidth);

                    Size sizeString = g.MeasureString(sectionItem.Title, font).ToSize();
                    Rectangle areaTitle = new Rectangle(padding * 3, padding * 3, sizeString.Width, sizeString.Height);
                    listBound.Add(areaTitle);

                    sizeString = g.MeasureString(sectionItem.WrappedDescription, fontDescription).ToSize();
                    Rectangle areaDescription = new Rectangle(padding * 3, areaTitle.Y + areaTitle.Height + padding, sizeString.Width, sizeString.Height);
                    listBound.Add(areaDescription);

                    // Row height is the title plus the description plus eight padding units. The
                    // check box is then placed three units from the right edge and centred
                    // vertically. With the numbers above, that gives x = 240 - 16 - 12 = 212.
                    boundItem = new Rectangle(boundItem.X, boundItem.Y, width, areaTitle.Height + areaDescription.Height + (padding * 8));

                    Rectangle areaCheckBox = new Rectangle(width - imageSize.Width - (padding * 3), (boundItem.Height - imageSize.Height) / 2, imageSize.Width, imageSize.Height);
                    listBound.Add(areaCheckBox);
                }

                if (isDraw)
                {
                    // Only a back color exactly equal to Color.White gets the light palette. Any
                    // other theme color is drawn with the dark-theme colors.
                    bool isWhiteTheme = Globals.ThemeBackColor == Color.White;

                    brushFore = new SolidBrush(isWhiteTheme ? Color.Black : Color.White);
                    brushDesc = new SolidBrush(isWhiteTheme ? Color.Gray : Color.LightGray);
                    penLine = new Pen(isWhiteTheme ? Color.LightGray : Color.WhiteSmoke);

                    // The bitmap is rebuilt only when missing or after a resize, because a resize
                    // may have changed the row height. A plain redraw, such as after a toggle,
                    // reuses the existing bitmap.
                    if (bitmap == null || isResize)
                    {
                        if (bitmap != null)
                        {
                            bitmap.Dispose();
                        }

                        bitmap = new Bitmap(boundItem.Width, boundItem.Height);
                    }

                    // The measuring Graphics is released before drawing on the row bitmap. The
                    // finally block then disposes whichever Graphics is current.
                    g.Dispose();

                    g = Graphics.FromImage(bitmap);
                    g.Clear(Globals.ThemeBackColor);
                    // A one-pixel separator along the bottom edge divides consecutive rows.
                    g.DrawLine(penLine, 0, boundItem.Height - 1, boundItem.Width, boundItem.Height - 1);
                    g.DrawString(sectionItem.Title, font, brushFore, listBound[0]);
                    g.DrawString(sectionItem.WrappedDescription, fontDescription, brushDesc, listBound[1]);

                    DrawingHelper.DrawImage(g, imageSource, listBound[2]);
                }
            }
            else
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                    bitmap = null;
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            if (g != null)
            {
                g.Dispose();
            }
            if (temp != null)
            {
                temp.Dispose();
            }
            if (imageSource != null)
            {
                imageSource.Dispose();
            }
            if (font != null)
            {
                font.Dispose();
            }
            if (fontDescription != null)
            {
                fontDescription.Dispose();
            }
            if (brushFore != null)
            {
                brushFore.Dispose();
            }
            if (brushDesc != null)
            {
                brushDesc.Dispose();
            }
            if (penLine != null)
            {
                penLine.Dispose();
            }
        }
    }


    /// <summary>
    /// Layout and paint callback for the header row. Its object is the header text. The height is
    /// the text height plus four padding units. The bitmap is painted only when it is newly
    /// created, so draw passes without a resize reuse the cached image unchanged.
    /// </summary>
    private void DrawHeaderItem(int width, bool isDraw, bool isResize, bool isSelected, List<ActionArea> listActionArea, List<Rectangle> listBound, ref Bitmap bitmap, object objectItem, bool isSelectChange, ref Rectangle boundItem, ref Control control)
    {
        Bitmap temp = null;
        Graphics g = null;
        Font font = null;
        SolidBrush solidBrush = null;
        int padding = ListControl.PaddingUnit;

        try
        {
            if (isResize || isDraw)
            {
                temp = new Bitmap(1, 1);
                g = Graphics.FromImage(temp);
                font = new Font("Tahoma", 9, FontStyle.Bold);

                string buttonText;

                buttonText = (string)objectItem;

                Size sizeString = g.MeasureString(
                    buttonText
                    , font).ToSize();
                int height = (int)Math.Ceiling((double)(sizeString.Height + (padding * 4)));

                if (isResize)
                {
                    boundItem = new Rectangle(boundItem.X, boundItem.Y, width, height);
                }

                if (isDraw)
                {
                    solidBrush = new SolidBrush(Color.White);
                    bool check = false;

                    if (isResize || bitmap == null)
                    {
                        if (bitmap != null)
                        {
                            bitmap.Dispose();
                        }

                        bitmap = new Bitmap(boundItem.Width, boundItem.Height);
                        check = true;
                    }

                    if (check)
                    {
                        g.Dispose();
                        g = Graphics.FromImage(bitmap);
                        g.Clear(Color.Black);

                        // A light-gray-to-black gradient over the top half of the header, with
                        // white text centred over the whole height. For example, text 60 pixels
                        // wide in a 240-pixel row starts at x = 90.
                        DrawingHelper.FillGradient(g, new Rectangle(0, 0, width, height / 2), Color.LightGray, Color.Black, LinearGradientMode.Vertical);

                        g.DrawString(
                            buttonText
                            , font
                            , solidBrush
                            , (width - sizeString.Width) / 2
                            , (height - sizeString.Height) / 2);
                    }
                }
            }
            else
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                    bitmap = null;
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            if (temp != null)
            {
                temp.Dispose();
            }
            if (g != null)
            {
                g.Dispose();
            }
            if (font != null)
            {
                font.Dispose();
            }
            if (solidBrush != null)
            {
                solidBrush.Dispose();
            }
        }
    }


    /// <summary>
    /// Reads the HideMenu flag. A missing value reads as the default 0 and gives false. If the read
    /// or the cast to int throws, for example because the key is absent, the result stays false.
    /// </summary>
    public static bool IsHideMenu()
    {
        bool result = false;

        try
        {
            result = ((int)Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\MMAppLauncher"
                , "HideMenu"
                , 0) > 0);
        }
        catch
        {
        }

        return result;
    }


    public static bool IsOverrideStartMenu()
    {
        bool result = false;

        try
        {
            result = ((int)Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\MMAppLauncher"
                , "OverrideStartMenu"
                , 0) > 0);
        }
        catch
        {
        }

        return result;
    }


    /// <summary>
    /// Unlike the other readers, this one starts from true, so dark theme is reported if the read
    /// or cast throws. A missing value under an existing key still gives false through the default
    /// 0.
    /// </summary>
    public static bool IsDarkTheme()
    {
        bool result = true;

        try
        {
            result = ((int)Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\MMAppLauncher"
                , "IsDarkTheme"
                , 0) > 0);
        }
        catch
        {
        }

        return result;
    }

    /// <summary>
    /// Writes one value under the launcher's key in the current user's hive. Registry.SetValue
    /// creates the key if needed. Errors are swallowed, so callers cannot tell whether the write
    /// succeeded.
    /// </summary>
    public static void SetRegistryValue(string name, int value, RegistryValueKind valueKind)
    {
        try
        {
            Registry.SetValue(
                @"HKEY_CURRENT_USER\Software\MMAppLauncher"
                , name
                , value
                , valueKind);
        }
        catch
        {
        }
    }


    /// <summary>
    /// Pushes the form's new size to the list only when it actually changed, which avoids relaying
    /// out every row on repeated Resize events of the same size.
    /// </summary>
    private void PreferencesForm_Resize(object sender, EventArgs e)
    {
        Size currentSize = ((PreferencesForm)sender).Size;

        if (!lastSize.Equals(currentSize))
        {
            if (this.listView != null)
            {
                this.listView.Size = currentSize;
            }

            lastSize = currentSize;
        }
    }

    #endregion
}
