using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using CommonTypesParms;
using P3API;

namespace P3Example
{
	/// <summary>
	/// The host's part: puts the control on itself, starts and stops the instrument, runs a script,
	/// and answers the control's calls by name.
	/// </summary>
	public class HostForm : Form
	{
		public P3api p3api;
		public Camera camera;

		private Label statusLabel;
		private string scriptFile = null;
		private bool started = false;

		// Tiles of the slide overview: one tile per camera frame at the lowest objective.
		private const int OverviewTileWidth = 32;
		private const int OverviewTileHeight = 24;

		public HostForm() {
			Text = "P3 example";
			ClientSize = new Size(320, 200);

			statusLabel = new Label();
			statusLabel.Dock = DockStyle.Bottom;
			Controls.Add(statusLabel);

			p3api = new P3api(this);
			p3api.Location = new Point(40, 20);
			Controls.Add(p3api);
			camera = new Camera(p3api);

			FormClosing += new FormClosingEventHandler(HostForm_FormClosing);
		}

		// Runs scriptFile once shown ("": the control's file dialog asks) and, with a file named, closes after it.
		public HostForm(string scriptFile) : this() {
			this.scriptFile = scriptFile;
			Shown += new EventHandler(HostForm_Shown);
		}

		// Initialize and UserLogin, no script.
		public bool StartInstrument(out string err) {
			if (!p3api.Initialize(false, out err))
				return false;
			p3api.UserLogin();
			started = true;
			return true;
		}

		private void HostForm_Shown(object sender, EventArgs e) {
			string err;
			if (!StartInstrument(out err)) {
				Console.WriteLine(err);
				Environment.ExitCode = 1;
				Close();
				return;
			}
			p3api.RunScriptFile(scriptFile);
			if (scriptFile != "")
				Close();
		}

		private void HostForm_FormClosing(object sender, FormClosingEventArgs e) {
			if (!started)
				return;
			started = false;
			p3api.UserLogoff();
			string err;
			if (!p3api.Shutdown(out err))
				Console.WriteLine(err);
		}

		#region Called by the control by name

		public bool UpdateStatusBar(string text1, string text2, string text3, string text4) {
			if (text1 != null) {
				Console.WriteLine(text1);
				statusLabel.Text = text1;
			}
			return true;
		}

		public void GetVideoDimensions(out int top, out int left, out int width, out int height) {
			top = 0;
			left = 0;
			width = Camera.FrameWidth;
			height = Camera.FrameHeight;
		}

		public bool SaveImageToFile(string filename, int width, int height) {
			try {
				string name = filename.Replace('\\', Path.DirectorySeparatorChar);
				Bitmap bmp = SaveImage(width, height);
				bmp.Save(name, FormatOf(name));
				bmp.Dispose();
				return true;
			} catch (Exception) {
				return false;
			}
		}

		// A camera frame; the control asks for 0 x 0, the camera's own size.
		public Bitmap SaveImage(int width, int height) {
			return camera.GetFrame();
		}

		private static ImageFormat FormatOf(string filename) {
			string ext = Path.GetExtension(filename).ToLower();
			if (ext == ".tif" || ext == ".tiff")
				return ImageFormat.Tiff;
			if (ext == ".jpg" || ext == ".jpeg")
				return ImageFormat.Jpeg;
			if (ext == ".png")
				return ImageFormat.Png;
			return ImageFormat.Bmp;
		}

		public bool GetFocusBrightness(out float focusValue, out float brightnessValue) {
			focusValue = camera.GetFocusValue();
			brightnessValue = camera.GetBrightnessIndex();
			return true;
		}

		public void GetBrightnessRange(out float min, out float max, out float currentvalue,
						out bool linearIncrements, out float delta) {
			min = Camera.MinBrightness;
			max = Camera.MaxBrightness;
			currentvalue = camera.Brightness;
			linearIncrements = true;
			delta = 1;
		}

		public void SetBrightness(float brightnessValue) {
			camera.SetBrightness(brightnessValue);
		}

		public void GetGainRange(out int min, out int max, out int curgain, out int delta) {
			min = Camera.MinGain;
			max = Camera.MaxGain;
			curgain = camera.Gain;
			delta = 1;
		}

		public void SetGain(int gainValue) {
			camera.SetGain(gainValue);
		}

		// Steps the brightness toward the target brightness index, at most BSteps steps.
		public bool SetAutoBrightness(float tgtBIndex, out float curBIndex, out float brightnessValue, int BSteps) {
			for (int i = 0; i < BSteps; i++) {
				if (!camera.AutoBrightnessStep(tgtBIndex))
					break;
			}
			curBIndex = camera.GetBrightnessIndex();
			brightnessValue = camera.Brightness;
			return true;
		}

		public void GetCapSlideInfo(out int activeCapID, out int activeSlideID, out int xpos, out int ypos, out int width, out int height) {
			xpos = ypos = width = height = 0;
			GetActiveCapAndSlide(out activeCapID, out activeSlideID);
		}

		public void GetCapSlideInfoMicron(out int activeCapID, out int activeSlideID,
										  out float xom, out float yom, out int width, out int height) {
			xom = yom = 0;
			width = height = 0;
			GetActiveCapAndSlide(out activeCapID, out activeSlideID);
		}

		// The active cap's ID when it is on a slide and the slide under the stage; -1 for none.
		private void GetActiveCapAndSlide(out int capID, out int slideID) {
			capID = -1;
			if (p3api.container.ActiveCapOnSlide())
				capID = p3api.container.GetActiveCapIndex() + 1;
			float x, y;
			p3api.hardware.GetCurrentStagePositionFw(out x, out y, false);
			p3api.container.GetSlideIDAtPosition(x, y, out slideID);
			if (slideID <= 0)
				slideID = -1;
		}

		// Places the active cap on the slide under the stage, at the current view.
		public bool PlaceCap() {
			int capID = p3api.container.GetActiveCapIndex() + 1;
			float x, y;
			p3api.hardware.GetCurrentStagePositionFw(out x, out y, false);
			int slideID;
			p3api.container.GetSlideIDAtPosition(x, y, out slideID);

			// MoveContainer takes the place as an offset from the slide's usable origin.
			float micronx = 0, microny = 0;
			containerLocation slide;
			if (p3api.container.GetLCMContainer(slideID, out slide)) {
				micronx = x - (slide.locationX - slide.width + slide.slideOffsetLeft);
				microny = y - (slide.locationY - slide.height + slide.slideOffsetTop);
			}

			string err;
			bool ret = p3api.MoveContainer(capID, slideID, containerType.containerTypeSlide, micronx, microny, out err);
			if (!ret)
				Console.WriteLine(err);
			return ret;
		}

		// Cap i goes to offload place i.
		public void OffloadCap() {
			int capID = p3api.container.GetActiveCapIndex() + 1;
			string err;
			if (!p3api.MoveContainer(capID, capID, containerType.containerTypeOffload, 0, 0, out err))
				Console.WriteLine(err);
		}

		// Cuts the active group over the whole stage.
		public void CutItems() {
			CaptureGroupManager.captureGroupManager cg = p3api.captureGroup;
			int n;
			string err;
			if (!p3api.CutItems(cg.ActiveCaptureGroupIndex, 160000, 90000, 0, 0, 20, 0,
					cg.cutCaptureSettings.UVCuttingSpeed, cg.cutCaptureSettings.FirmwareUVPowerScale,
					1, 0, 0, true, out n, out err))
				Console.WriteLine(err);
		}

		// Captures the active group over the whole stage.
		public void CaptureItems() {
			int n;
			string err;
			if (!p3api.CaptureItems(p3api.captureGroup.ActiveCaptureGroupIndex, false, 160000, 90000, 0, 0, true, out n, out err))
				Console.WriteLine(err);
		}

		public void GotoSlide(int islide) {
			p3api.MoveToCenterOfSlide(islide);
		}

		public bool SetActiveCapIndex(int index) {
			p3api.container.SetActiveCapIndex(index);
			return true;
		}

		public void DeleteItemsInGroup(int group, int item) {
			p3api.captureGroup.DeleteItemsInGroup(group, item);
		}

		/// <summary>
		/// Sizes of the slide overview as the control's tiled image stitches it: one tile per frame
		/// at the lowest objective over slide 1's usable area.
		/// </summary>
		public bool GetSlideOverviewInfo(out int imageW, out int imageH, out int tileW, out int tileH) {
			float x, y, width, height;
			p3api.container.GetSlideInfo(1, out x, out y, out width, out height);
			float top, bottom, left, right;
			p3api.container.GetSlideOffsets(materialType.materialTypeRed, out top, out bottom, out left, out right, true);
			width = width - left - right;
			height = height - top - bottom;

			float ppm = (float)p3api.hardware.PixelsPerMicron[(int)objectiveID.obj2X, 0];
			float cellx = Camera.FrameWidth / ppm;
			float celly = Camera.FrameHeight / ppm;
			tileW = OverviewTileWidth;
			tileH = OverviewTileHeight;
			imageW = (int)Math.Ceiling(width / cellx) * tileW;
			imageH = (int)Math.Ceiling(height / celly) * tileH;
			return true;
		}

		public bool AddImageOverlayAndMeta(string filenameIn, string filenameOut,
							float xs, float ys, float micronW, float micronH, float pixelpermicron) {
			try {
				string nameIn = File.Exists(filenameIn) ? filenameIn : filenameIn.Replace('\\', Path.DirectorySeparatorChar);
				string nameOut = filenameOut.Replace('\\', Path.DirectorySeparatorChar);
				Bitmap bmp = new Bitmap(nameIn);
				bmp.Save(nameOut, FormatOf(nameOut));
				bmp.Dispose();
				return true;
			} catch (Exception) {
				return false;
			}
		}

		#endregion
	}
}
