// Stand-in for Windows Mobile's picture picker (Microsoft.WindowsMobile.Forms): it hands on to
// Windows Forms' OpenFileDialog, which starts in the device's root; there is no camera here.
using System;
using System.Windows.Forms;

namespace Microsoft.WindowsMobile.Forms
{
	public sealed class SelectPictureDialog : IDisposable
	{
		private OpenFileDialog dialog = new OpenFileDialog {
			InitialDirectory = Environment.CurrentDirectory,
		};

		public Form Owner { get; set; }

		public Boolean CameraAccess { get; set; }

		public String Filter {
			get {
				return this.dialog.Filter;
			}
			set {
				this.dialog.Filter = value;
			}
		}

		public String Title {
			get {
				return this.dialog.Title;
			}
			set {
				this.dialog.Title = value;
			}
		}

		public String InitialDirectory {
			get {
				return this.dialog.InitialDirectory;
			}
			set {
				this.dialog.InitialDirectory = value;
			}
		}

		public String FileName {
			get {
				return this.dialog.FileName;
			}
		}

		public DialogResult ShowDialog () {
			return this.dialog.ShowDialog (this.Owner);
		}

		public void Dispose () {
			this.dialog.Dispose ();
		}
	}
}
