/*
 * A PropertyGrid that paints its background, commands area, help area, grid lines and view
 * background in the one fixed RGB color.
 */
using System.Drawing;
using System.Windows.Forms;

namespace P3API
{
	/// <summary>
	/// Summary description for P3PropertyGrid.
	/// </summary>

	public class P3PropertyGrid : PropertyGrid
	{
		public P3PropertyGrid()
		{
		}
	
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// The colors are set when the control is created, after construction, so they replace any
		/// of those colors assigned before then.
		/// </summary>
		protected override void OnCreateControl()
		{
			CustomInit();
			base.OnCreateControl();
		}

		private void CustomInit()
		{
			this.BackColor = Color.FromArgb(180, 191, 193);
			this.CommandsBackColor = Color.FromArgb(180, 191, 193);
			this.HelpBackColor = Color.FromArgb(180, 191, 193);
			this.LineColor = Color.FromArgb(180, 191, 193);
			this.ViewBackColor = Color.FromArgb(180, 191, 193);
		}
	}
}
