using System;
using System.Collections;
using System.Drawing;
using CommonTypesParms;
using FileManager;
using ImageProcessing;
using Xunit;

namespace P3API.Tests
{
	/// <summary>
	/// The rules the jobs rest on.
	/// </summary>
	public class RuleTests
	{
		// Square A0 under the cap, a spot A1, square B0, and A2 outside the bounds used below.
		private const string Square = "0:137000,37500 138000,37500 138000,38500 137000,38500";

		[Fact]
		public void CutPointsFollowSpacingGroupAndBounds() {
			using (Host h = new Host()) {
				Assert.True(h.OpenMarkup(h.Markup(Square, "0:137500,38000", "1:137000,37000 137500,37000 137500,37500",
					"0:120000,30000 121000,30000 121000,31000")));
				CaptureGroupManager.captureGroupManager cg = h.Api.captureGroup;
				ArrayList points;
				string err;
				Assert.True(cg.GetCuttingPoints(0, 140000, 40000, 130000, 35000, 100, 0, out points, out err, 1, 0, 0, lcmCutMode.lcmCutModeCommon));
				// Only the square: the spot is not cut and A2 lies outside the bounds.
				Assert.Equal(40, points.Count);
				for (int i = 0; i < points.Count; i++) {
					MicronPoint a = (MicronPoint)points[i];
					MicronPoint b = (MicronPoint)points[(i + 1) % points.Count];
					Assert.Equal(0, a.itemsIndex);
					Assert.Equal(100.0, Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y)), 3);
				}
				// Cut length plus skip length, scale and offset.
				Assert.True(cg.GetCuttingPoints(0, 140000, 40000, 130000, 35000, 150, 50, out points, out err, 2, 10, 20, lcmCutMode.lcmCutModeCommon));
				Assert.Equal(20, points.Count);
				Assert.Equal(new PointF(274010, 75020), new PointF(((MicronPoint)points[0]).X, ((MicronPoint)points[0]).Y));

				// In selected-group mode the selected group is cut, not the one passed.
				cg.selectedGroupIndex = 1;
				Assert.True(cg.GetCuttingPoints(0, 140000, 40000, 130000, 35000, 100, 0, out points, out err, 1, 0, 0, lcmCutMode.lcmCutModeSelectedGroup));
				Assert.Equal(1, ((MicronPoint)points[0]).captureGroupIndex);

				// Once cut, nothing is left to cut.
				Assert.True(cg.GetCuttingPoints(0, 140000, 40000, 130000, 35000, 100, 0, out points, out err, 1, 0, 0, lcmCutMode.lcmCutModeCommon));
				cg.SetCutCapturedStatus1Group(0, points, drawingItemStatus.drawingItemCut, drawingPointType.drawingCutPoint, new ArrayList());
				Assert.False(cg.GetCuttingPoints(0, 140000, 40000, 130000, 35000, 100, 0, out points, out err, 1, 0, 0, lcmCutMode.lcmCutModeCommon));
				Assert.Empty(points);
				Assert.NotEqual("", err);
			}
		}

		[Fact]
		public void CapturePointsAreTheSpotAndTheGridInsideTheOutline() {
			using (Host h = new Host()) {
				Assert.True(h.OpenMarkup(h.Markup("0:137000,37500 138000,37500 137000,38400", "0:137900,38400")));
				ArrayList points;
				string err;
				Assert.True(h.Api.captureGroup.GetCapturingPoints(0, 140000, 40000, 130000, 35000, out points, out err, lcmCutMode.lcmCutModeCommon));
				int spots = 0;
				foreach (MicronPoint p in points) {
					if (p.itemsIndex == 1) {
						spots++;
						Assert.Equal(new PointF(137900, 38400), new PointF(p.X, p.Y));
					} else
						// Inside the triangle.
						Assert.True(9 * (p.X - 137000) + 10 * (p.Y - 37500) < 9000);
				}
				Assert.Equal(1, spots);
				// The spot and the points of the 10 x 9 grid (100 microns) that lie inside the triangle.
				Assert.Equal(1 + 45, points.Count);
				Assert.False(h.Api.captureGroup.GetCapturingPoints(0, 130000, 30000, 120000, 20000, out points, out err, lcmCutMode.lcmCutModeCommon));
			}
		}

		[Fact]
		public void CapDropIsClampedToTheSlidesLCMArea() {
			using (Host h = new Host()) {
				string err;
				// The usable origin of slide 1 is (126000, 11000): the cap (radius 3000) stops 3000 inside it.
				Assert.True(h.Api.MoveContainer(1, 1, containerType.containerTypeSlide, 0, 0, out err), err);
				containerLocation cap = h.Cap(1);
				Assert.Equal(new PointF(129000, 14000), new PointF(cap.currentLocationX, cap.currentLocationY));
				float x, y;
				h.Stage(out x, out y);
				Assert.Equal(new PointF(126000, 11000), new PointF(x, y));
			}
		}

		[Fact]
		public void ObjectiveChangedForADeepContainerIsRestoredOnTheSlide() {
			RecordingHost form = new RecordingHost();
			using (Host h = new Host(form)) {
				string err;
				Assert.True(h.Api.MoveToCenterOfSlide(1));
				Assert.True(h.Api.ChangeLensExt(3, out err));
				form.Calls.Clear();
				Assert.True(form.PlaceCap());
				// 20X does not clear the cap (8000 microns): 10X for the pick-up, 20X back on the slide.
				ArrayList lenses = new ArrayList();
				foreach (string call in form.Calls) {
					if (call.StartsWith("ChangeLensExt"))
						lenses.Add(call);
				}
				Assert.Equal(new object[] { "ChangeLensExt 2", "ChangeLensExt 3" }, lenses.ToArray());
				Assert.Equal(objectiveID.obj20X, h.Api.hardware.CurrentObjective);
			}
		}

		[Fact]
		public void LocateIRLaserCases() {
			AutoLocateIR locate = new AutoLocateIR();
			Point center;
			double radius;
			using (Bitmap bmp = new Bitmap(640, 480)) {
				using (Graphics g = Graphics.FromImage(bmp)) {
					g.Clear(Color.Black);
					g.FillEllipse(Brushes.White, 347, 223, 11, 11);
				}
				int n = locate.LocateIRLaser(bmp, 3, 100, out center, out radius);
				Assert.InRange(n, 1, 300);
				Assert.InRange(center.X, 351, 353);
				Assert.InRange(center.Y, 227, 229);

				using (Graphics g = Graphics.FromImage(bmp))
					g.Clear(Color.FromArgb(200, 200, 200));
				Assert.True(locate.LocateIRLaser(bmp, 3, 100, out center, out radius) > 300);
				Assert.Equal(200.0, radius, 3);

				using (Graphics g = Graphics.FromImage(bmp))
					g.Clear(Color.Black);
				Assert.Equal(0, locate.LocateIRLaser(bmp, 3, 100, out center, out radius));
			}
		}

		[Fact]
		public void HighestLoggedError() {
			using (Host h = new Host()) {
				ErrorLogger log = h.Api.files.errorLogger;
				Assert.Equal(msgID.infoIDNone, log.GetHighestErrorID());
				Assert.Equal("", log.GetHighestErrorMessage());
				h.Api.WriteToLog(msgID.errIDLaserCommError);
				h.Api.WriteToLog(msgID.errIDHWError);
				Assert.Equal(msgID.errIDLaserCommError, log.GetHighestErrorID());
				Assert.Equal(h.Api.GetMessage(msgID.errIDLaserCommError), log.GetHighestErrorMessage());
			}
		}
	}
}
