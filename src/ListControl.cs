using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

// The list control: stacks ListItems vertically, draws their bitmaps, scrolls by dragging
// and turns a tap, or a tap and hold, into a call
internal class ListControl : Control
{
	// Time in milliseconds a press must last to be a tap and hold
	private const Int32 HoldTime = 800;

	// Padding unit in pixels
	public static readonly Int32 PaddingUnit;

	// True on a high-DPI screen
	public static readonly Boolean IsHighDpi;

	private List<ListItem> items;

	private Action<ListItem, ActionArea> areaClick;

	private Action<ListItem> itemHold;

	private Action<ListItem> itemClick;

	private System.Windows.Forms.Timer holdTimer;

	private Boolean pressing;

	private Boolean dragging;

	private Point pressPoint;

	private Int32 pressScrollY;

	private ListItem pressedItem;

	private ActionArea pressedArea;

	/// <summary>
	/// DpiX of 192 or more counts as high DPI and doubles the padding unit, from 2 pixels to 4.
	/// </summary>
	static ListControl () {
		using (Control control = new Control ()) {
			using (Graphics graphics = control.CreateGraphics ()) {
				ListControl.IsHighDpi = graphics.DpiX >= 192;
			}
		}
		ListControl.PaddingUnit = ListControl.IsHighDpi ? 4 : 2;
	}

	public ListControl (Color backColor) {
		this.BackColor = backColor;
		this.items = new List<ListItem> ();
		this.holdTimer = new System.Windows.Forms.Timer ();
		this.holdTimer.Interval = HoldTime;
		this.holdTimer.Tick += new EventHandler (this.OnHoldTimerTick);
		this.SetStyle (ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint, true);

		// Worker threads call Invoke as soon as the owner starts them
		this.CreateHandle ();
	}

	protected override void Dispose (Boolean disposing) {
		if (disposing) {
			this.holdTimer.Dispose ();
		}
		base.Dispose (disposing);
	}

	// The ListItems shown now
	public List<ListItem> GetItems () {
		return this.items;
	}

	// Append the item to the list under the last one and render it at the control's width
	public void AddItem (
		ListItem item
		, List<ListItem> list
		, Boolean draw
		, Boolean selected) {
		list.Add (item);
		// isResize is true, so the item measures itself for this width before it is stacked.
		item.Render (this.Width, selected, draw, true);
	}

	// Append the item to the shown list
	public void AddItem (ListItem item) {
		this.AddItem (item, this.items, true, false);
	}

	// Show a new empty list
	public void ShowNewList (Boolean refresh) {
		this.ShowList (new List<ListItem> (), refresh);
	}

	// Show a saved list, drawn again: its items may have been renamed or given an icon meanwhile
	public void ShowList (List<ListItem> list, Boolean refresh) {
		this.items = list;
		// Loops run over a copy, so the list may change while items are rendered or drawn.
		foreach (ListItem item in list.ToArray ()) {
			item.Render (this.Width, item.IsSelected, true, true);
		}
		if (refresh) {
			this.Invalidate ();
		}
	}

	// Tap on an item's area
	public void AddAreaClickHandler (Action<ListItem, ActionArea> handler) {
		this.areaClick += handler;
	}

	// Tap and hold on an item
	public void AddItemHoldHandler (Action<ListItem> handler) {
		this.itemHold += handler;
	}

	// Add a tap on an item
	public void AddItemClickHandler (Action<ListItem> handler) {
		this.itemClick += handler;
	}

	// Remove a tap on an item
	public void RemoveItemClickHandler (Action<ListItem> handler) {
		this.itemClick -= handler;
	}

	// Host a control on the list
	public void AddControl (Control control) {
		this.Controls.Add (control);
	}

	// Stack the items under the first one, whose Y is the scroll offset
	private Int32 Stack () {
		// The first item's Y is the scroll offset, and the rest follow it without gaps. Returns
		// the total height.
		Int32 y = (this.items.Count > 0) ? this.items [0].GetBound ().Y : 0;
		Int32 height = 0;
		foreach (ListItem item in this.items.ToArray ()) {
			item.SetY (y + height);
			height += item.GetBound ().Height;
		}
		return height;
	}

	protected override void OnPaint (PaintEventArgs e) {
		this.Stack ();
		foreach (ListItem item in this.items.ToArray ()) {
			// Worker threads replace an item's bitmap while holding the item
			lock (item) {
				Bitmap bitmap = item.GetBitmap ();
				if (bitmap != null && e.ClipRectangle.IntersectsWith (item.GetBound ())) {
					e.Graphics.DrawImage (bitmap, item.GetBound ().X, item.GetBound ().Y);
				}
			}
		}
		base.OnPaint (e);
	}

	protected override void OnResize (EventArgs e) {
		base.OnResize (e);
		if (this.items.Count > 0 && this.items [0].GetBound ().Width != this.Width) {
			foreach (ListItem item in this.items.ToArray ()) {
				item.Render (this.Width, item.IsSelected, true, true);
			}
			this.Invalidate ();
		}
	}

	protected override void OnMouseDown (MouseEventArgs e) {
		base.OnMouseDown (e);
		// Restacked first so the hit test uses current bounds.
		this.Stack ();
		this.pressing = true;
		this.dragging = false;
		this.pressPoint = e.Location;
		this.pressScrollY = (this.items.Count > 0) ? this.items [0].GetBound ().Y : 0;
		this.pressedArea = null;
		this.pressedItem = this.items.Find (i => i.Contains (e.Location));
		// A pressed action area is drawn pressed at once.
		if (this.pressedItem != null && this.pressedItem.HitTest (e.Location, true, ref this.pressedArea)) {
			this.pressedItem.Render (this.Width, this.pressedItem.IsSelected, true, false);
			this.Invalidate ();
		}
		// Started for every press; the tick ignores a press on no item.
		this.holdTimer.Start ();
	}

	protected override void OnMouseMove (MouseEventArgs e) {
		base.OnMouseMove (e);
		if (! this.pressing || this.items.Count == 0) {
			return;
		}
		if (! this.dragging) {
			// A move of up to 4 padding units, 8 or 16 pixels, still counts as a tap.
			if (Math.Abs (e.Y - this.pressPoint.Y) <= ListControl.PaddingUnit * 4) {
				return;
			}
			// A drag is no tap
			this.dragging = true;
			this.holdTimer.Stop ();
			this.Release (true);
		}
		// The offset stays between 0 and the control's height less the content's. A 300-pixel
		// control with 500 pixels of items ranges from -200 to 0, and shorter content cannot
		// scroll.
		Int32 lowest = Math.Min (this.Height - this.Stack (), 0);
		this.items [0].SetY (Math.Max (Math.Min (this.pressScrollY + e.Y - this.pressPoint.Y, 0), lowest));
		this.Invalidate ();
	}

	protected override void OnMouseUp (MouseEventArgs e) {
		base.OnMouseUp (e);
		this.holdTimer.Stop ();
		if (! this.pressing || this.dragging) {
			this.pressing = false;
			return;
		}
		this.pressing = false;
		// Kept before Release clears them.
		ListItem item = this.pressedItem;
		ActionArea area = this.pressedArea;
		this.Release (true);
		if (item == null) {
			return;
		}
		// A tap on an area raises both the area handler and the item handler.
		if (area != null && this.areaClick != null) {
			this.areaClick (item, area);
		}
		if (this.itemClick != null) {
			this.itemClick (item);
			this.Invalidate ();
		}
	}

	private void OnHoldTimerTick (object sender, EventArgs e) {
		this.holdTimer.Stop ();
		if (! this.pressing || this.pressedItem == null) {
			return;
		}
		// Ending the press makes the coming mouse up do nothing.
		this.pressing = false;
		// The area is drawn released, but the item is kept for the hold handler and forgotten
		// after it.
		this.Release (false);
		if (this.itemHold != null) {
			this.itemHold (this.pressedItem);
		}
		this.Release (true);
	}

	// Draw the pressed area released; forget it once no handler reads it
	private void Release (Boolean forget) {
		if (this.pressedArea != null && this.pressedArea.IsPressed) {
			this.pressedArea.IsPressed = false;
			this.pressedItem.Render (this.Width, this.pressedItem.IsSelected, true, false);
			this.Invalidate ();
		}
		if (forget) {
			if (this.pressedArea != null) {
				// This clears the area's active and pressed flags.
				this.pressedItem.SetActiveArea (null);
			}
			this.pressedItem = null;
			this.pressedArea = null;
		}
	}
}
