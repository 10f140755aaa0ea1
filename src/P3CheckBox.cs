/*
 * A CheckBox that applies system flat style and one fixed RGB background color each time its
 * control is created.
 */
using System.Drawing;
using System.Windows.Forms;

namespace P3API
{
	/// <summary>
	/// Summary description for P3CheckBox.
	/// </summary>

	public class P3CheckBox : CheckBox
	{
		public P3CheckBox()
		{
		}
	
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// Styling runs at creation, not in the constructor, so it replaces FlatStyle or BackColor
		/// values set between construction and creation.
		/// </summary>
		protected override void OnCreateControl()
		{
			CustomInit();
			base.OnCreateControl();
		}

		private void CustomInit()
		{
			this.FlatStyle = FlatStyle.System;
			this.BackColor = Color.FromArgb(180, 191, 193);
		}

	}
}
