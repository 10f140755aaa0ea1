/*
 * A Button subclass whose constructor calls CustomInit, which is empty, so it behaves as a plain
 * Button.
 */
using System.Windows.Forms;

namespace P3API
{
	/// <summary>
	/// Summary description for P3Button.
	/// </summary>

	public class P3Button : System.Windows.Forms.Button
	{
		public P3Button()
		{
			CustomInit();
		}
	
		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		private void CustomInit()
		{
		}
	}
}
