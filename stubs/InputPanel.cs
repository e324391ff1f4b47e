// Stand-in for Windows Mobile's soft keyboard (Microsoft.WindowsCE.Forms.InputPanel): no keyboard
// is drawn here; it keeps its state and tells the part of the screen it would leave free.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Microsoft.WindowsCE.Forms
{
	public class InputPanel : IDisposable
	{
		private const Int32 KeyboardHeight = 80;

		private Boolean enabled;

		public event EventHandler EnabledChanged;

		public Boolean Enabled {
			get {
				return this.enabled;
			}
			set {
				if (this.enabled != value) {
					this.enabled = value;
					if (this.EnabledChanged != null) {
						this.EnabledChanged (this, EventArgs.Empty);
					}
				}
			}
		}

		public Rectangle VisibleDesktop {
			get {
				Rectangle desktop = Screen.PrimaryScreen.WorkingArea;
				if (this.enabled) {
					desktop.Height -= KeyboardHeight;
				}
				return desktop;
			}
		}

		public void Dispose () {
		}
	}
}
