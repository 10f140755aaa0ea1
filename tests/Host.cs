using System;
using System.Collections;
using System.IO;
using System.Text;
using CommonTypesParms;
using P3Example;
using Xunit;

namespace P3API.Tests
{
	/// <summary>
	/// The example host form, shown, with its control initialized and logged in as the program
	/// joins them; closing it logs off and shuts down.
	/// </summary>
	public class Host : IDisposable
	{
		public HostForm Form;
		public P3api Api;

		public Host() : this(new HostForm()) {
		}

		public Host(HostForm form) {
			Form = form;
			Form.Show();
			string err;
			Assert.True(Form.StartInstrument(out err), err);
			Api = Form.p3api;
		}

		public void Dispose() {
			Form.Close();
			Form.Dispose();
		}

		public void Stage(out float x, out float y) {
			Api.hardware.GetCurrentStagePositionFw(out x, out y, false);
		}

		public containerLocation Cap(int id) {
			containerLocation loc;
			Assert.True(Api.container.GetContainer(id, containerType.containerTypeCap, out loc));
			return loc;
		}

		// Cap 1 onto the centre of slide 1 (137500, 38000), as the host's PlaceCap does it.
		public void PlaceCap1() {
			Assert.True(Api.MoveToCenterOfSlide(1));
			Assert.True(Form.PlaceCap());
		}

		public string LogFile {
			get {
				return Path.Combine(Api.files.applicationFolder, "Logs", "P3API.log");
			}
		}

		public string ReadLog() {
			return File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";
		}

		// A markup file of items "group:x,y x,y ..." in the application folder; returns its name.
		public string Markup(params string[] items) {
			StringBuilder sb = new StringBuilder("<DrawingItems>");
			foreach (string item in items) {
				string[] parts = item.Split(':');
				sb.Append(String.Format("<Item Group=\"{0}\">", parts[0]));
				foreach (string p in parts[1].Split(' ')) {
					string[] xy = p.Split(',');
					sb.Append(String.Format("<Point X=\"{0}\" Y=\"{1}\"/>", xy[0], xy[1]));
				}
				sb.Append("</Item>");
			}
			sb.Append("</DrawingItems>");
			File.WriteAllText(Path.Combine(Api.files.applicationFolder, "test-markup.xml"), sb.ToString());
			return "test-markup.xml";
		}

		public bool OpenMarkup(string name) {
			return Api.captureGroup.DeserializeDrawingItems(Path.Combine(Api.files.applicationFolder, name));
		}
	}

	/// <summary>
	/// A host that also answers the control's SetFocus, ChangeLensExt and StopVideo calls, and
	/// records them; its frame grabs fail while FailFrames is set.
	/// </summary>
	public class RecordingHost : HostForm
	{
		public ArrayList Calls = new ArrayList();
		public bool FailFrames = false;

		public new bool SaveImageToFile(string filename, int width, int height) {
			return !FailFrames && base.SaveImageToFile(filename, width, height);
		}

		public void StopVideo() {
			Calls.Add(InvokeRequired ? "StopVideo off the UI thread" : "StopVideo");
		}

		public void SetFocus(float focusValue) {
			Calls.Add("SetFocus " + focusValue);
		}

		public void ChangeLensExt(int newlens) {
			Calls.Add("ChangeLensExt " + newlens);
		}
	}
}
