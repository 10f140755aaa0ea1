/*
 * Exercises jobs of the P3api control against the example host form, building a new Host for each
 * test so the form is shown, the control is started and logged in, and everything is closed again
 * in Dispose. The instrument and camera underneath keep their state in memory, so the expected
 * stage points, objectives, spot pixels and focus ranges follow from their fixed tables. Tests
 * that read the shared log, the reports folder or the autodoc folder first take a baseline (log
 * length, file count, emptied folder), so output from earlier runs cannot satisfy an assertion.
 * RecordingHost is used wherever a test checks the calls the control makes back into the host.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using CommonTypesParms;
using FileManager;
using Xunit;

namespace P3API.Tests
{
	/// <summary>
	/// One test a job, through the example host and its initialized control.
	/// </summary>
	public class JobTests
	{
		[Fact]
		public void ConstructReadsTheSimulateFlag() {
			using (Host h = new Host()) {
				// A host built with default settings reports Simulate as false.
				Assert.False(h.Api.Simulate());
			}
		}

		[Fact]
		public void StartLoginLogoffAndShutdown() {
			using (Host h = new Host()) {
				string userSettings = Path.Combine(h.Api.files.applicationFolder, "Users", Environment.UserName, "InstrumentSettings.xml");
				// The per-user settings file must exist once the Host constructor has run
				// StartInstrument.
				Assert.True(File.Exists(userSettings));

				// Logging off with a cap on the slide offloads it.
				h.PlaceCap1();
				Assert.True(h.Api.UserLogoff());
				Assert.False(h.Api.ActiveCapOnSlide());
				// Logoff puts the cap on offload place 1.
				Assert.Equal(containerPosition.containerPosOffload_1, h.Cap(1).position);

				string err;
				Assert.True(h.Api.Shutdown(out err), err);
				float x, y;
				h.Stage(out x, out y);
				// Shutdown leaves the stage at 80050, 5050, which is 50 microns past the
				// instrument's load place of 80000, 5000 on each axis; MoveStageToLoadPosition in
				// StageMoves ends at the same point.
				Assert.Equal(80050f, x);
				Assert.Equal(5050f, y);
				// ReadLog gives an empty string when the log file is missing, so a missing log
				// fails this check instead of throwing.
				Assert.Contains("System shutdown completed.", h.ReadLog());
			}
		}

		[Fact]
		public void StatusAndLog() {
			using (Host h = new Host()) {
				// A fresh GUID makes the mark unique, because the whole log file is read,
				// including lines from earlier runs.
				string mark = "status " + Guid.NewGuid();
				h.Api.UpdateStatusBarLog(mark, null, null, null);
				h.Api.WriteToLog(msgID.errIDHWError);
				string log = h.ReadLog();
				Assert.Contains(mark, log);
				Assert.Contains(h.Api.GetLogMessage(msgID.errIDHWError), log);
				Assert.Contains("errIDHWError", h.Api.GetLogMessage(msgID.errIDHWError));
				Assert.Equal("Container not found: slide.", String.Format(h.Api.GetMessage(msgID.errIDContainerNotFound), "slide"));
				// Every msgID except infoIDNone needs message text, so an enum value added without
				// text fails this loop.
				foreach (msgID id in Enum.GetValues(typeof(msgID))) {
					if (id != msgID.infoIDNone)
						Assert.NotEqual("", h.Api.GetMessage(id));
				}
			}
		}

		[Fact]
		public void HeartbeatHandsTheFocusToTheHost() {
			RecordingHost form = new RecordingHost();
			using (Host h = new Host(form)) {
				// The focus is set directly on the instrument and the heartbeat callback is called
				// by hand, so no running heartbeat is needed; the host must receive the
				// instrument's current z of 1234.
				h.Api.hardware.SetFocusEx(1234, true, false);
				h.Api.ccuHeartbeatCallback(callbackAction.heartBeatFocusUpdate, new laserStatus());
				Assert.Contains("SetFocus 1234", form.Calls.ToArray());
			}
		}

		[Fact]
		public void StageMoves() {
			using (Host h = new Host()) {
				float x, y;
				Assert.True(h.Api.MoveToCenterOfSlide(1));
				h.Stage(out x, out y);
				Assert.Equal(new PointF(137500, 38000), new PointF(x, y));
				Assert.Equal(containerPosition.containerPosTopBacklit, h.Api.GetCurrentStagePosition());
				Assert.Equal((int)containerType.containerTypeSlide, h.Api.GetCurrentStageRegionType());

				Assert.True(h.Api.MoveToSlidePosition(1, 5000, 6000));
				h.Stage(out x, out y);
				Assert.Equal(new PointF(131000, 17000), new PointF(x, y));

				// A point inside the 160000 x 90000 micron stage travel is reached exactly.
				Assert.True(h.Api.MoveStage(stageMoveType.stageMoveTypeToPoint, 100000, 40000, true, true));
				h.Stage(out x, out y);
				Assert.Equal(new PointF(100000, 40000), new PointF(x, y));

				Assert.True(h.Api.MoveToOffloadPosition(2));
				h.Stage(out x, out y);
				Assert.Equal(new PointF(50000, 70000), new PointF(x, y));
				Assert.Equal(containerPosition.containerPosOffload_2, h.Api.GetCurrentStagePosition());

				string err;
				Assert.True(h.Api.MoveStageToLoadPosition(out err));
				h.Stage(out x, out y);
				Assert.Equal(new PointF(80050, 5050), new PointF(x, y));
			}
		}

		[Fact]
		public void CapsArePlacedOffloadedAndReplaced() {
			RecordingHost form = new RecordingHost();
			using (Host h = new Host(form)) {
				string reports = Path.Combine(h.Api.files.applicationFolder, "Users", Environment.UserName, "Reports");
				// The report files are counted first, so the test can require exactly one new
				// report.
				int before = Directory.GetFiles(reports).Length;
				string err;

				h.PlaceCap1();
				// The move calls the host on the UI thread.
				Assert.Contains("StopVideo", form.Calls.ToArray());
				Assert.DoesNotContain("StopVideo off the UI thread", form.Calls.ToArray());
				containerLocation cap = h.Cap(1);
				Assert.Equal(new PointF(137500, 38000), new PointF(cap.currentLocationX, cap.currentLocationY));
				Assert.True(h.Api.ActiveCapOnSlide());

				Assert.True(h.Api.MoveContainer(1, 1, containerType.containerTypeOffload, 0, 0, out err), err);
				cap = h.Cap(1);
				Assert.Equal(new PointF(50000, 80000), new PointF(cap.currentLocationX, cap.currentLocationY));
				Assert.False(h.Api.ActiveCapOnSlide());
				string[] files = Directory.GetFiles(reports);
				Assert.Equal(before + 1, files.Length);
				// The name that sorts last is taken as the new report.
				Array.Sort(files);
				Assert.Contains("Cap 1", File.ReadAllText(files[files.Length - 1]));

				// Cap 2 is not on an offload place; cap 1 is, and goes back to the slide under the stage.
				Assert.False(h.Api.MoveOffloadCapToSlide(2, out err));
				Assert.Equal(h.Api.GetMessage(msgID.errIDNoActiveCap), err);
				Assert.True(h.Api.MoveToCenterOfSlide(2));
				Assert.True(h.Api.MoveOffloadCapToSlide(1, out err));
				cap = h.Cap(1);
				Assert.Equal(containerPosition.containerPosTopFrosted, cap.position);
				// The cap lands at the centre of slide 2, 107500, 38000, which is 30000 microns
				// left of slide 1's centre, in the frosted position rather than the backlit one.
				Assert.Equal(new PointF(107500, 38000), new PointF(cap.currentLocationX, cap.currentLocationY));

				Assert.True(h.Api.MoveCapWeight(true, out err));
				float x, y;
				h.Stage(out x, out y);
				// MoveCapWeight(true) leaves the stage at 10000, 10000.
				Assert.Equal(new PointF(10000, 10000), new PointF(x, y));
			}
		}

		[Fact]
		public void Objectives() {
			using (Host h = new Host()) {
				string err;
				Assert.True(h.Api.ChangeLensExt(3, out err));
				// Index 3 is 20X in the instrument's order 2X, 4X, 10X, 20X, 40X, 60X, 100X.
				Assert.Equal(objectiveID.obj20X, h.Api.hardware.CurrentObjective);

				// An offload place is 10000 microns deep: 4X is the highest objective that clears it.
				Assert.True(h.Api.CheckDestination(1, containerType.containerTypeOffload, true));
				// GetNextHighestMag scans from 100X downward for a clearance that is not below
				// 10000. The first one it finds is 4X's 10000, because 10X clears only 9000.
				Assert.Equal(objectiveID.obj4X, h.Api.hardware.CurrentObjective);
				Assert.True(h.Api.CheckDestination(10000f, false));
				Assert.True(h.Api.ChangeLensExt(3, out err));
				// Back at 20X, which clears 6000, a 10000 deep destination fails when no lens
				// change is allowed.
				Assert.False(h.Api.CheckDestination(10000f, false));

				// Cap 1 (8000 deep) at 20X: the lens goes to 10X.
				Assert.True(h.Api.CheckCurrentLensOKAtPoint(30000, 80000, true));
				Assert.Equal(objectiveID.obj10X, h.Api.hardware.CurrentObjective);

				Assert.True(h.Api.MoveToOffloadPosition(1));
				Assert.True(h.Api.ChangeLensOKAtPoint(1));
				// At the offload place, which is 10000 deep, lens 1 (4X, clears 10000) is allowed
				// and lens 2 (10X, clears 9000) is not.
				Assert.False(h.Api.ChangeLensOKAtPoint(2));

				Assert.Equal(objectiveID.obj40X, h.Api.objStrToID("40x"));
				// The string "5x" gives obj2X, which is index 0.
				Assert.Equal(objectiveID.obj2X, h.Api.objStrToID("5x"));
			}
		}

		[Fact]
		public void UVCutting() {
			using (Host h = new Host()) {
				h.PlaceCap1();
				int n;
				string err;

				// Every point outside the cap: aborted.
				Assert.True(h.OpenMarkup(h.Markup("0:145000,70000 146000,70000 146000,71000 145000,71000")));
				// OpenMarkup loads the test file written by Markup into captureGroup; this cut
				// must fail with the exact message.
				Assert.False(h.Api.CutItems(0, 160000, 90000, 0, 0, 100, 0, 1000, 50, 1, 0, 0, true, out n, out err));
				Assert.Equal("All points are outside the cap. Cut operation aborted.", err);

				// markup.xml is not written by the test and must already be in the application
				// folder.
				Assert.True(h.OpenMarkup("markup.xml"));
				Assert.True(h.Api.CutItems(0, 160000, 90000, 0, 0, 100, 0, 1000, 50, 1, 0, 0, true, out n, out err), err);
				// The instrument's CutPoints reports as done each point whose status is not
				// drawingItemUnselected.
				Assert.Equal(40, n);
				ContainerReportInfo info = new ContainerReportInfo();
				Assert.True(h.Api.container.GetContainerReportInfo(1, containerType.containerTypeCap, info));
				Assert.Single(info.CutItems);

				// Cut by points: the UV offset is taken off each point, in the caller's list.
				ArrayList points = new ArrayList();
				MicronPoint p = new MicronPoint();
				p.X = 137500;
				p.Y = 38000;
				points.Add(p);
				Assert.True(h.Api.CutItems(points, true, out n, out err, true, false));
				Assert.Equal(1, n);
				float ox, oy;
				h.Api.hardware.GetStageMembers(hardwareMember.stageUVOffset, out ox, out oy, out err);
				// With the fixed UV offset of 10, -10, the point becomes 137490, 38010. The
				// assertion reads p itself, so it holds only if the list keeps that same
				// MicronPoint object rather than a copy.
				Assert.Equal(new PointF(137500 - ox, 38000 - oy), new PointF(p.X, p.Y));

				h.Api.SetCutCaptureMode(lcmCutMode.lcmCutModeSelectedGroup, 2);
				// The selected-group mode stores its group index in captureGroup.
				Assert.Equal(2, h.Api.captureGroup.selectedGroupIndex);
			}
		}

		[Fact]
		public void CuttingRefusedAt2X() {
			using (Host h = new Host()) {
				h.PlaceCap1();
				string err;
				int n;
				Assert.True(h.Api.ChangeLensExt(0, out err));
				// At 2X the instrument's CheckLaserStatus answers false, and CutItems must fail
				// with the invalid-objective message.
				Assert.False(h.Api.CutItems(0, 160000, 90000, 0, 0, 100, 0, 1000, 50, 1, 0, 0, true, out n, out err));
				Assert.Equal(h.Api.GetMessage(msgID.errIDInvalidObjective), err);
			}
		}

		[Fact]
		public void IRCapture() {
			using (Host h = new Host()) {
				h.PlaceCap1();
				Assert.True(h.OpenMarkup("markup.xml"));
				int n;
				string err;
				Assert.True(h.Api.CaptureItems(0, false, 160000, 90000, 0, 0, true, out n, out err), err);
				// The spot and the square's 10 x 10 grid.
				Assert.Equal(101, n);
				ContainerReportInfo info = new ContainerReportInfo();
				h.Api.container.GetContainerReportInfo(1, containerType.containerTypeCap, info);
				// Both the spot and the grid are recorded as captured items on cap 1.
				Assert.Equal(2, info.CapturedItems.Count);
			}
		}

		[Fact]
		public void IRSpotAndSavedDefaults() {
			RecordingHost form = new RecordingHost();
			using (Host h = new Host(form)) {
				string msg;
				Assert.False(h.Api.AutoLocateIRSpot(0, true, out msg));
				// Without a cap on the slide, locating fails with the no-cap message.
				Assert.Equal(h.Api.GetMessage(msgID.errIDNoCapOnSlide), msg);

				h.PlaceCap1();
				Assert.True(h.Api.AutoLocateIRSpot(0, true, out msg), msg);
				Assert.True(h.Api.IRLocated);
				int px, py;
				Assert.True(h.Api.GetPixelPosition(hardwareMember.stageIROffset, out px, out py));
				// The camera paints a radius-5 disc at pixel 352, 228 while the IR bias is above
				// 0. The range of one pixel either way allows for rounding through the stored
				// offset.
				Assert.InRange(px, 351, 353);
				Assert.InRange(py, 227, 229);

				// A failed frame grab: the frame left by the run above is not analysed.
				form.FailFrames = true;
				Assert.False(h.Api.AutoLocateIRSpot(0, true, out msg));
				// A failed run clears IRLocated even though the previous run succeeded.
				Assert.False(h.Api.IRLocated);
				form.FailFrames = false;

				string file = h.Api.files.GetXMLFilename(XMLFile.INSTRSETTINGS, false);
				Assert.True(h.Api.SaveDefaultsForIRLocate(55));
				// The value is read back through a new InstrumentSettings on the file, so this
				// checks what was written to disk, not what is held in memory.
				Assert.Equal(55, new InstrumentSettings(file).Values.IRLocateDefaults.IRBias);
				int old;
				Assert.True(h.Api.MoveLampDiffuser(2, out old, false));
				Assert.True(h.Api.SaveDefaultsForOverview());
				Assert.Equal(2, new InstrumentSettings(file).Values.OverviewDefaults.DiffuserPosition);
			}
		}

		[Fact]
		public void FocusAndBrightness() {
			using (Host h = new Host()) {
				float z, afNew, afZ;
				h.Api.hardware.SetFocusEx(1300, true, false);
				Assert.True(h.Api.Autofocus());
				h.Api.hardware.GetCurrentFocusPositionEx(out z, false);
				// The camera's focus value peaks at z = 1000. The range is 1000 plus or minus 8,
				// which is one depth of field at 10X. From 1300 the start value is 100 / (1 + (300
				// / 24)^2), about 0.64.
				Assert.InRange(z, 992, 1008);

				h.Api.hardware.SetFocusEx(1010, true, false);
				float start = h.Form.camera.GetFocusValue();
				Assert.True(h.Api.AutofocusFine(100, out afNew, out afZ));
				Assert.InRange(afZ, 992, 1008);
				// At z = 1010 the start value is 100 / (1 + (10 / 24)^2), about 85.2, so fine
				// focus must improve on that.
				Assert.True(afNew > start);
				// Focus not below the last value: no search, and the trackball is on again.
				bool wasOn;
				// Turning the trackball on and reading its old state around the call shows whether
				// AutofocusFine left it on.
				h.Api.hardware.SetTrackball(true, out wasOn);
				Assert.True(h.Api.AutofocusFine(0, out afNew, out afZ));
				h.Api.hardware.SetTrackball(true, out wasOn);
				Assert.True(wasOn);

				Assert.True(h.Api.AutoBrightness(80, 5));
				// Target 80 plus or minus 4. The brightness index is the mean grey of the frame,
				// where lamp power 50 halves the brightness setting and grid lines are darker.
				Assert.InRange(h.Form.camera.GetBrightnessIndex(), 76, 84);
			}
		}

		[Fact]
		public void TiledImages() {
			using (Host h = new Host()) {
				string err;
				string file = Path.Combine(h.Api.files.applicationFolder, "overview-test.tif");
				Assert.True(h.Api.TakeTiledImage(1, file, 0, 0, out err, false), err);
				int w, hh, tw, th;
				h.Form.GetSlideOverviewInfo(out w, out hh, out tw, out th);
				using (Bitmap bmp = new Bitmap(file)) {
					Assert.Equal(new Size(w, hh), bmp.Size);
				}
				// Integer division: the count of whole tiles across the overview width.
				Assert.Equal(w / tw, h.Api.image.numberTiledXImages);
				// The objective is back at 10X after the overview.
				Assert.Equal(objectiveID.obj10X, h.Api.hardware.CurrentObjective);

				// At 10X a frame is 640 x 480 microns.
				int nx, ny;
				// At one pixel per micron, 2000 / 640 = 3.1 and 1000 / 480 = 2.1, which rounded up
				// match the 4 x 3 tiles asserted below.
				Image img;
				Graphics g;
				Assert.True(h.Api.TakeTiledImageOfArea("area.tif", 0, 0, 130000, 30000, 2000, 1000,
					stageMoveType.stageMoveTypeToFOV, out err, out nx, out ny, 200, 100, 0, 0, out img, out g));
				Assert.Equal(4, nx);
				Assert.Equal(3, ny);
				// The image and graphics come back to the caller, who must dispose them.
				g.Dispose();
				img.Dispose();

				Assert.True(h.Api.CheckMemoryForImage(1000, 1000, false));
				Assert.False(h.Api.CheckMemoryForImage(100000, 100000, true));
			}
		}

		[Fact]
		public void AutoDocumentFiles() {
			using (Host h = new Host()) {
				// The autodoc folder is emptied so the existence checks cannot pass on files from
				// an earlier run.
				foreach (string old in Directory.GetFiles(h.Api.files.AutodocFilePath))
					File.Delete(old);
				h.PlaceCap1();
				h.Api.image.AutoDoc = true;
				Assert.True(h.OpenMarkup("markup.xml"));
				int n;
				string err;
				Assert.True(h.Api.CaptureItems(0, false, 160000, 90000, 0, 0, true, out n, out err), err);
				h.Form.OffloadCap();
				// The names follow imageManager's defaults: prefix AutoDoc, SuffixNumber 1 (reset
				// at login), the three labels and the TIFF extension.
				foreach (string label in new string[] { "SpecimenBefore", "SpecimenAfter", "CapAfter" })
					Assert.True(File.Exists(Path.Combine(h.Api.files.AutodocFilePath, "AutoDoc1_" + label + ".tif")), label);
			}
		}

		[Fact]
		public void ScriptFile() {
			using (Host h = new Host()) {
				string script = Path.Combine(h.Api.files.applicationFolder, "test.scp");
				File.WriteAllText(script, "repeat:2\nslidemove:1\nendrepeat:\nstagemove: x=130000 y=050000\nobjective:20x\nexit:\nobjective:40x\n");
				// Only log text written after this length is counted.
				int before = h.ReadLog().Length;
				h.Api.RunScriptFile(script);
				// The script repeats slidemove twice, moves the stage, selects 20X and exits, so
				// objective:40x after exit: must not run.
				string log = h.ReadLog().Substring(before);
				// The block runs once while it is recorded and then twice more.
				Assert.Equal(3, log.Split(new string[] { "Moving to center of slide 1" }, StringSplitOptions.None).Length - 1);
				float x, y;
				h.Stage(out x, out y);
				// The y value written as 050000 is read as 50000.
				Assert.Equal(new PointF(130000, 50000), new PointF(x, y));
				Assert.Equal(objectiveID.obj20X, h.Api.hardware.CurrentObjective);
			}
		}

		[Fact]
		public void ProgressDisplay() {
			using (Host h = new Host()) {
				Label label = null;
				foreach (Control c in h.Api.Controls) {
					// The last Label among the control's direct children is taken as the progress
					// text.
					if (c is Label)
						label = (Label)c;
				}
				h.Api.StartDisplayProgressBar("tile {0}/{1}", 1, 10, false);
				Assert.True(h.Api.Visible);
				// The format gets the current step and the total: 1 of 10, then 2 of 10 after one
				// step.
				Assert.Equal("tile 1/10", label.Text);
				h.Api.StepDisplayProgressBar();
				Assert.Equal("tile 2/10", label.Text);
				h.Api.StopDisplayProgressBar();
				// Stopping the progress display hides the control.
				Assert.False(h.Api.Visible);
			}
		}

		[Fact]
		public void MessageDialogs() {
			using (Host h = new Host()) {
				Assert.True(h.Api.ShowNonFadingDialog("t", "", new Point(10, 10), new Size(100, 40), null, new Point(0, 0), h.Form));
				// A non-fading dialog with an empty message reports success, but no P3FadingDialog
				// becomes visible.
				Assert.Null(VisibleDialog());

				Assert.True(h.Api.ShowFadingDialog("t", "fading", null, 1, 0.5f, true));
				Assert.NotNull(VisibleDialog());
				DateTime end = DateTime.Now.AddSeconds(5);
				// The loop pumps messages for up to 5 seconds so the dialog's own events can run
				// on this thread until it hides.
				while (VisibleDialog() != null && DateTime.Now < end) {
					Application.DoEvents();
					System.Threading.Thread.Sleep(20);
				}
				Assert.Null(VisibleDialog());
			}

			// Disposing the dialog releases its window.
			P3FadingDialog dialog = new P3FadingDialog();
			// The dialog is disposed straight after ShowMessage, while it is still counting down.
			dialog.ShowMessage("t", "counting down", null, 1, 1, true);
			dialog.Dispose();
			Assert.True(dialog.IsDisposed);
		}

		/// <summary>
		/// Returns the first visible P3FadingDialog among the open forms, or null.
		/// </summary>
		private static Form VisibleDialog() {
			foreach (Form f in Application.OpenForms) {
				if (f is P3FadingDialog && f.Visible)
					return f;
			}
			return null;
		}

		[Fact]
		public void LicenceIsRefused() {
			using (Host h = new Host()) {
				Assert.False(h.Api.CheckLicense(FeatureID.AutoScan, false));
				// Both features are refused.
				Assert.False(h.Api.CheckLicense(FeatureID.mosaic, false));
			}
		}

		[Fact]
		public void ImageRecords() {
			using (Host h = new Host()) {
				// Before any image is added, the active slide type is none.
				Assert.Equal(materialType.materialTypeNone, h.Api.GetActiveSlidesType());
				h.PlaceCap1();
				ImagePropValues v = h.Api.GetImagePropValues();
				Assert.Equal(1, v.slideId);
				Assert.Equal("Slide 1", v.slname);
				Assert.Equal(1, v.capId);
				// The view position that follows is 137500 − 320 and 38000 − 240, which is half of
				// 640 x 480 microns at 10X's one pixel per micron.
				Assert.Equal("obj10X", v.obj);
				// The top-left corner of the 640 x 480 micron view centred on the stage.
				Assert.Equal(new PointF(137180, 37760), new PointF(v.stagex, v.stagey));
				Assert.Equal(4, v.cgcolors.Length);

				string err;
				Assert.True(h.Api.AddImage(imageTypes.imageTypeSnapshot, "snap.tif", 640, 480, out err));
				// The log must name the file; imageManager.CreateImageEntry writes such a line.
				Assert.Contains("snap.tif", h.ReadLog());
				// After an image is added, the active slide type reads as red.
				Assert.Equal(materialType.materialTypeRed, h.Api.GetActiveSlidesType());
			}
		}

		[Fact]
		public void OverviewCoordinates() {
			using (Host h = new Host()) {
				int xop, yop;
				float xom, yom, xm, ym;
				Assert.True(h.Api.ScalePointsFromStageToOverview(1, out xop, out yop, 0, 0, 137500, 38000, out xom, out yom, 10, 10));
				Assert.Equal(1150, xop);
				Assert.Equal(2700, yop);
				h.Api.ScalePointsFromOverviewToSlide(xop, yop, 0, 0, out xm, out ym, 10, 10);
				// Scaling the overview pixel back to the slide gives the same micron point as the
				// forward call.
				Assert.Equal(new PointF(xom, yom), new PointF(xm, ym));
				// A stage x of 100000 lies off slide 1, so scaling is refused.
				Assert.False(h.Api.ScalePointsFromStageToOverview(1, out xop, out yop, 0, 0, 100000, 38000, out xom, out yom, 10, 10));

				float mh, mw;
				h.Api.GetVideoDimensions(objectiveID.obj4X, out mh, out mw);
				// The magnitudes are 640 / 0.4 and 480 / 0.4 from the 4X scale of 0.4 pixels per
				// micron. Both come back negative, and the height is the first out argument.
				Assert.Equal(-1600f, mw);
				Assert.Equal(-1200f, mh);
			}
		}

		[Fact]
		public void LampAndLasers() {
			using (Host h = new Host()) {
				int old, p1, p2, pos;
				Assert.True(h.Api.MoveLampDiffuser(2, out old, false));
				h.Api.hardware.GetLampPwrOnDiff(out p1, out p2, out pos);
				// The diffuser starts at 0.
				Assert.Equal(0, old);
				Assert.Equal(2, pos);

				// False: the laser was off before this call.
				Assert.False(h.Api.SetUVLaser(true, 40));
				bool on;
				h.Api.hardware.GetUVSettings(out p1, out p2, false, out on);
				Assert.True(on);
				// SetUVSettings stores the power and switches the laser on.
				Assert.Equal(40, p1);

				string err;
				Assert.True(h.Api.CheckFluorInitialized(out err));
			}
		}

		[Fact]
		public void HostCalls() {
			RecordingHost form = new RecordingHost();
			using (Host h = new Host(form)) {
				h.Api.SetFocus(12.5f);
				Assert.Contains("SetFocus 12.5", form.Calls.ToArray());
				int top, left, width, height;
				h.Api.GetVideoDimensions(out top, out left, out width, out height);
				Assert.Equal(640, width);
				// The size matches the camera's 640 x 480 frame.
				Assert.Equal(480, height);

				// The host has no such method: the defaults come back.
				bool auto;
				// Without a host method, white balance answers false and draw scale answers true.
				Assert.False(h.Api.GetWhiteBalance(out auto));
				Assert.True(h.Api.GetDrawScale());

				h.Api.UpdateSnapOverlay += new UpdateOverlayEventHandler(SnapOverlay);
				overlays = 0;
				h.Api.UpdateOverlayOnStaticImages();
				// Before a static image is opened, the snap-overlay event does not fire.
				Assert.Equal(0, overlays);
				h.Api.OpenStaticImage();
				h.Api.UpdateOverlayOnStaticImages();
				Assert.Equal(1, overlays);
			}
		}

		/// <summary>
		/// xUnit creates a new instance for each test; the count is still reset before use.
		/// </summary>
		private int overlays;

		private void SnapOverlay(object sender, EventArgs e) {
			overlays++;
		}

		[Fact]
		public void StyledControls() {
			Color panel = Color.FromArgb(180, 191, 193);
			using (Form f = new Form()) {
				P3CheckBox box = new P3CheckBox();
				P3PropertyGrid grid = new P3PropertyGrid();
				box.BackColor = Color.Red;
				f.Controls.Add(box);
				f.Controls.Add(grid);
				f.Show();
				// The red set before Show is replaced by the panel colour 180, 191, 193 once the
				// box is on a shown form.
				Assert.Equal(panel, box.BackColor);
				Assert.Equal(FlatStyle.System, box.FlatStyle);
				Assert.Equal(panel, grid.ViewBackColor);
				Assert.Equal(panel, grid.LineColor);
			}
		}
	}
}
