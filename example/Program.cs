using System;
using System.Windows.Forms;

namespace P3Example
{
	public class Program
	{
		// P3Example [script file]: without one, the control's file dialog asks for it.
		[STAThread]
		public static void Main(string[] args) {
			string script = args.Length > 0 ? args[0] : "";
			Application.Run(new HostForm(script));
		}
	}
}
