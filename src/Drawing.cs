using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// The check images of the Preferences rows: an empty square and a filled one, new each time
internal static class Resources
{
	private const Int32 CheckSize = 32;

	/// <summary>
	/// Each getter draws a new bitmap, which the caller owns and disposes.
	/// </summary>
	public static Bitmap check {
		get {
			return Resources.Square (true);
		}
	}

	public static Bitmap uncheck {
		get {
			return Resources.Square (false);
		}
	}

	private static Bitmap Square (Boolean filled) {
		Bitmap bitmap = new Bitmap (CheckSize, CheckSize);
		using (Graphics graphics = Graphics.FromImage (bitmap)) {
			using (Pen pen = new Pen (Color.Gray, 2)) {
				// The 2-pixel pen is centred on the outline, so starting at 1 with size 29 keeps
				// the stroke inside the 32-pixel bitmap.
				graphics.DrawRectangle (pen, 1, 1, CheckSize - 3, CheckSize - 3);
			}
			if (filled) {
				using (SolidBrush brush = new SolidBrush (Color.Gray)) {
					// Inset by 6 on each side, giving a 20-by-20 fill.
					graphics.FillRectangle (brush, 6, 6, CheckSize - 12, CheckSize - 12);
				}
			}
		}
		return bitmap;
	}
}

// Drawing helpers
internal static class DrawingHelper
{
	// Fill rect with a gradient from one colour to another
	public static void FillGradient (
		Graphics graphics
		, Rectangle rect
		, Color from
		, Color to
		, LinearGradientMode mode) {
		using (LinearGradientBrush brush = new LinearGradientBrush (
			rect,
			from,
			to,
			mode)) {
			graphics.FillRectangle (brush, rect);
		}
	}

	// Draw an image into rect
	public static void DrawImage (Graphics graphics, Image image, Rectangle rect) {
		graphics.DrawImage (image, rect);
	}
}
