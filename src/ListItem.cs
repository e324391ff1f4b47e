/*
 * ActionArea is a tappable region of a list row, and ListItem is one row of the list. A row owns
 * its bitmap, an optional hosted control, its areas and a list of bounds, but draws nothing
 * itself. Render hands all of these to the DrawItem handlers, passing the bitmap, bound and
 * control by ref so a handler can replace them. The list control moves rows with SetY, finds the
 * row under a tap with Contains, then the area with HitTest. Render and SetBitmap lock the row
 * itself, the same lock the list takes while painting its bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Its Bound has Y measured from the top of its row, because HitTest subtracts the row's Y before
/// testing.
/// </summary>
internal sealed class ActionArea : IDisposable
{
    #region Private Fields

    private string name;
    private Rectangle bound;
    private bool isPressed;
    private bool isActive;
    private Size areaSize;
    private object tag;

    #endregion

    #region Public Properties

    public string Name
    {
        get
        {
            return this.name;
        }
        set
        {
            this.name = value;
        }
    }

    public Rectangle Bound
    {
        get
        {
            return this.bound;
        }
        set
        {
            this.bound = value;
        }
    }

    public bool IsPressed
    {
        get
        {
            return this.isPressed;
        }
        set
        {
            this.isPressed = value;
        }
    }

    public bool IsActive
    {
        get
        {
            return this.isActive;
        }
        set
        {
            this.isActive = value;
        }
    }

    public Size AreaSize
    {
        get
        {
            return this.areaSize;
        }
        set
        {
            this.areaSize = value;
        }
    }

    public object Tag
    {
        get
        {
            return this.tag;
        }
        set
        {
            this.tag = value;
        }
    }

    #endregion

    #region Constructors + Destructor

    public ActionArea()
    {
        this.Name = string.Empty;
        this.Bound = Rectangle.Empty;
        this.IsPressed = false;
        this.IsActive = false;
        this.AreaSize = Size.Empty;
        this.Tag = null;
    }

    #endregion

    #region IDisposable Methods

    public void Dispose()
    {
        // Only the tag can hold resources, and it is disposed only when it implements IDisposable.
        if (this.Tag is IDisposable)
        {
            ((IDisposable)this.Tag).Dispose();
        }
    }

    #endregion
}

internal sealed class ListItem : IDisposable
{
    #region Public Deletates

    /// <summary>
    /// The handler receives the row's own area and bounds lists to fill, and may set a new bitmap,
    /// size the bound or create a control through the ref parameters.
    /// </summary>
    public delegate void DrawItemHandler(int width, bool isDraw, bool isResize, bool isSelected, List<ActionArea> listActionArea, List<Rectangle> listBound, ref Bitmap bitmap, object objectItem, bool isSelectChange, ref Rectangle boundItem, ref Control control);

    #endregion

    private DrawItemHandler drawItem;
    private Rectangle bound;
    private Bitmap bitmap;
    private object item;
    private Control control;
    private List<ActionArea> actionAreas;
    private List<Rectangle> bounds;
    private ActionArea activeArea;
    private object tag;
    private bool isMarked;
    private bool isSelected;

    public event DrawItemHandler DrawItem
    {
        add
        {
            this.drawItem += value;
        }
        remove
        {
            this.drawItem -= value;
        }
    }

    public object Tag
    {
        get
        {
            return this.tag;
        }
        set
        {
            this.tag = value;
        }
    }

    public bool IsMarked
    {
        get
        {
            return this.isMarked;
        }
        set
        {
            this.isMarked = value;
        }
    }

    public bool IsSelected
    {
        get
        {
            return this.isSelected;
        }
        set
        {
            this.isSelected = value;
        }
    }

    /// <summary>
    /// An AppItem held as the item only releases its icon here, which loads again on the next
    /// GetIcon, so the item itself stays usable.
    /// </summary>
    public void Dispose()
    {
        if (this.bitmap != null)
        {
            this.bitmap.Dispose();
        }

        if (this.control != null)
        {
            this.control.Dispose();
        }

        if (this.Tag != null)
        {
            if (this.Tag is IDisposable)
            {
                ((IDisposable)this.Tag).Dispose();
            }
        }

        if (this.item != null)
        {
            if (this.item is IDisposable)
            {
                ((IDisposable)this.item).Dispose();
            }
        }

        if (this.actionAreas != null)
        {
            foreach (ActionArea area in this.actionAreas)
            {
                area.Dispose();
            }
        }
        this.actionAreas.Clear();

        if (this.bounds != null)
        {
            this.bounds.Clear();
        }
    }

    public ListItem(object item, object tag)
    {
        this.Tag = tag;
        this.item = item;
        this.actionAreas = new List<ActionArea>();
        this.bounds = new List<Rectangle>();
        this.bound = Rectangle.Empty;
    }

    public ActionArea GetActiveArea()
    {
        return this.activeArea;
    }

    public void SetActiveArea(ActionArea area)
    {
        // Clears the old area's flags first, so it is no longer drawn pressed or active; passing
        // null just does this.
        if (this.activeArea != null)
        {
            this.activeArea.IsActive = false;
            this.activeArea.IsPressed = false;
        }

        this.activeArea = area;
    }

    public void SetItem(object item)
    {
        // The old item is disposed before it is replaced; for an AppItem that only drops its
        // cached icon.
        if ((this.item != null) && (this.item is IDisposable))
        {
            ((IDisposable)this.item).Dispose();
        }

        this.item = item;
    }

    public object GetItem()
    {
        return this.item;
    }

    public bool Contains(Point point)
    {
        return this.bound.Contains(point);
    }

    public Control GetControl()
    {
        return this.control;
    }

    public bool HitTest(Point point, bool isPressed, ref ActionArea area)
    {
        bool result = false;
        // Only Y is made relative to the row, so an area's X stays in control coordinates: a row
        // at Y 120 tapped at (30, 150) tests (30, 30).
        Point pointArea = new Point(point.X, point.Y - this.bound.Y);

        this.activeArea = this.actionAreas.Find((ActionArea a) => a.Bound.Contains(pointArea));

        // On a miss the active area becomes null, the area argument keeps its value and the result
        // is false.
        if (this.activeArea != null)
        {
            area = this.activeArea;
            area.IsActive = true;
            area.IsPressed = isPressed;

            result = true;
        }

        return result;
    }

    public Bitmap GetBitmap()
    {
        return this.bitmap;
    }

    // Painting on the UI thread waits while a worker thread replaces the bitmap
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void SetBitmap(Bitmap bitmap)
    {
        // The previous bitmap is disposed, so no caller may keep drawing the one it got before.
        if (this.bitmap != null)
        {
            this.bitmap.Dispose();
        }

        this.bitmap = bitmap;
    }

    public Rectangle GetBound()
    {
        return this.bound;
    }

    public void OffsetX(int offset)
    {
        this.bound.X += offset;

        if (this.control != null)
        {
            this.control.Location = new Point(this.control.Location.X + offset, this.control.Location.Y);
        }
    }

    public void SetX(int x)
    {
        // The hosted control moves by the same change to stay on the row, e.g. X from 10 to 4
        // moves it 6 pixels left.
        int i = x - this.bound.X;
        this.bound.X = x;

        if (this.control != null)
        {
            this.control.Location = new Point(this.control.Location.X + i, this.control.Location.Y);
        }
    }

    public void OffsetY(int offset)
    {
        this.bound.Y += offset;

        if (this.control != null)
        {
            this.control.Location = new Point(this.control.Location.X, this.control.Location.Y + offset);
        }
    }

    public void SetY(int y)
    {
        // The list control scrolls by this: it sets the first row's Y and stacks the others under
        // it, and each hosted control follows.
        int i = y - this.bound.Y;
        this.bound.Y = y;

        if (this.control != null)
        {
            this.control.Location = new Point(this.control.Location.X, this.control.Location.Y + i);
        }
    }

    // Painting on the UI thread waits while a worker thread replaces the bitmap
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void Render(int width, bool isSelected, bool isDraw, bool isResize)
    {
        // Taken before the flag is overwritten, so the handler can tell a change of selection from
        // a plain redraw.
        bool selectChange = this.IsSelected != isSelected;

        this.IsSelected = isSelected;

        // Without a handler Render only records the selection; the bitmap stays null and painting
        // skips the row.
        if (this.drawItem != null)
        {
            this.drawItem(width, isDraw, isResize, this.IsSelected, this.actionAreas, this.bounds, ref this.bitmap, this.item, selectChange, ref this.bound, ref this.control);
        }
    }
}
