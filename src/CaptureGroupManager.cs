using System;
using System.Collections;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Xml;
using CommonTypesParms;

namespace CaptureGroupManager
{
	/// <summary>
	/// Laser settings for cutting and capturing (defaults in code).
	/// </summary>
	public class CutCaptureSettings
	{
		public IRLaserSettings Setting = IRLaserSettings.irSettingLaser;
		public int IRPower = 50;
		public int IRDuration = 10;
		public int UVCuttingSpeed = 1000;
		public int FirmwareUVPowerScale = 50;
		public float IRSpotSpacing = 100.0f;	// microns between capture spots
	}

	/// <summary>
	/// A drawing item: stage-micron points (PointF). One point is a spot, two a line,
	/// three or more a closed outline.
	/// </summary>
	internal class drawingItem
	{
		public ArrayList Points = new ArrayList();
		public drawingItemStatus Status = drawingItemStatus.drawingItemTodo;
	}

	/// <summary>
	/// Four capture groups (A..D) of drawing items, and the cut and capture points made from them.
	/// </summary>
	public class captureGroupManager
	{
		private const int numberOfGroups = 4;

		public bool CapsEnabled;
		public FileManager.fileManager files;
		public int ActiveCaptureGroupIndex = 0;
		public int AutoScanCaptureGroupIndex = 0;
		public int selectedGroupIndex = 0;
		public CutCaptureSettings cutCaptureSettings = new CutCaptureSettings();

		private ArrayList[] groups;

		// The laser type does not change anything kept here.
		public captureGroupManager(bool uvEnhancedLaser) {
			groups = NewGroups();
		}

		public static string CaptureGroupName(int index) {
			return ((char)('A' + index)).ToString();
		}

		public bool Initialize(out string err) {
			err = "";
			groups = NewGroups();
			return true;
		}

		public bool Shutdown(out string err) {
			err = "";
			return true;
		}

		// A user starts with no items.
		public void UserLogin() {
			groups = NewGroups();
		}

		public void UserLogoff() {
			groups = NewGroups();
		}

		public Color[] GetDrawingItemColors() {
			return new Color[] { Color.Red, Color.Lime, Color.Blue, Color.Yellow };
		}

		/// <summary>
		/// Replaces the items with the file's:
		/// &lt;DrawingItems&gt;&lt;Item Group="0"&gt;&lt;Point X="137000" Y="37500"/&gt;...&lt;/Item&gt;...&lt;/DrawingItems&gt;
		/// False and no change when the file cannot be read or parsed.
		/// </summary>
		public bool DeserializeDrawingItems(string filename) {
			ArrayList[] newGroups = NewGroups();
			try {
				XmlDocument doc = new XmlDocument();
				doc.Load(filename.Replace('\\', Path.DirectorySeparatorChar));
				if (doc.DocumentElement.Name != "DrawingItems")
					return false;
				foreach (XmlNode node in doc.DocumentElement.SelectNodes("Item")) {
					int group = Int32.Parse(node.Attributes["Group"].Value, CultureInfo.InvariantCulture);
					drawingItem item = new drawingItem();
					foreach (XmlNode pt in node.SelectNodes("Point")) {
						item.Points.Add(new PointF(
							Single.Parse(pt.Attributes["X"].Value, CultureInfo.InvariantCulture),
							Single.Parse(pt.Attributes["Y"].Value, CultureInfo.InvariantCulture)));
					}
					if (item.Points.Count > 0)
						newGroups[group].Add(item);
				}
			} catch {
				return false;
			}
			groups = newGroups;
			return true;
		}

		/// <summary>
		/// Points every cutLength + skipLength microns along each Todo item (two points or more)
		/// inside the box, starting at the item's first point. Outlines of three points or more
		/// are closed; the point where the walk comes back to the start is not repeated.
		/// </summary>
		public bool GetCuttingPoints(int group, float upperX, float upperY, float lowerX, float lowerY, float cutLength, float skipLength,
			out ArrayList points, out string err, float scale, float offsetX, float offsetY, lcmCutMode mode) {
			if (mode == lcmCutMode.lcmCutModeSelectedGroup)
				group = selectedGroupIndex;
			points = new ArrayList();
			err = "";
			ArrayList items = groups[group];
			for (int i = 0; i < items.Count; i++) {
				drawingItem item = (drawingItem)items[i];
				if (item.Status != drawingItemStatus.drawingItemTodo || item.Points.Count < 2 ||
					!InBox(item, upperX, upperY, lowerX, lowerY))
					continue;
				ArrayList walk = WalkOutline(item.Points, item.Points.Count > 2, cutLength + skipLength);
				foreach (PointF p in walk)
					points.Add(NewPoint(p.X * scale + offsetX, p.Y * scale + offsetY, i, group, item.Status));
			}
			if (points.Count == 0) {
				err = String.Format("No items to cut in capture group {0}.", CaptureGroupName(group));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Capture spots of each Todo or Cut item inside the box: a spot's point, points every
		/// IRSpotSpacing along a line, and the IRSpotSpacing grid points inside an outline
		/// (at least one).
		/// </summary>
		public bool GetCapturingPoints(int group, float upperX, float upperY, float lowerX, float lowerY,
			out ArrayList points, out string err, lcmCutMode mode) {
			if (mode == lcmCutMode.lcmCutModeSelectedGroup)
				group = selectedGroupIndex;
			points = new ArrayList();
			err = "";
			float sp = cutCaptureSettings.IRSpotSpacing;
			ArrayList items = groups[group];
			for (int i = 0; i < items.Count; i++) {
				drawingItem item = (drawingItem)items[i];
				if ((item.Status != drawingItemStatus.drawingItemTodo && item.Status != drawingItemStatus.drawingItemCut) ||
					!InBox(item, upperX, upperY, lowerX, lowerY))
					continue;
				ArrayList spots;
				if (item.Points.Count == 1)
					spots = item.Points;
				else if (item.Points.Count == 2)
					spots = WalkOutline(item.Points, false, sp);
				else
					spots = GridInside(item.Points, sp);
				foreach (PointF p in spots)
					points.Add(NewPoint(p.X, p.Y, i, group, item.Status));
			}
			if (points.Count == 0) {
				err = String.Format("No items to capture in capture group {0}.", CaptureGroupName(group));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Items that own a point that is not drawingItemUnselected, and whose index is not in
		/// itemsExcluded, get the status.
		/// </summary>
		public void SetCutCapturedStatus1Group(int group, ArrayList points, drawingItemStatus status, drawingPointType pointType,
			ArrayList itemsExcluded) {
			foreach (MicronPoint mp in points) {
				if (mp.Status == drawingItemStatus.drawingItemUnselected || itemsExcluded.Contains(mp.itemsIndex))
					continue;
				((drawingItem)groups[mp.captureGroupIndex][mp.itemsIndex]).Status = status;
			}
		}

		// Group -1 means every group; the items go back to drawingItemTodo.
		public void SetCutCapturedStatusAllGrpsItems(int group, bool reset) {
			for (int g = 0; g < numberOfGroups; g++) {
				if (group != -1 && group != g)
					continue;
				foreach (drawingItem item in groups[g])
					item.Status = drawingItemStatus.drawingItemTodo;
			}
		}

		// Fills each DrawItemInfo's bounds (smallest corner, width, height) from its item.
		public void GetItemsInfo(ArrayList items) {
			foreach (DrawItemInfo info in items) {
				drawingItem item = (drawingItem)groups[info.GroupIndex][info.ItemIndex];
				RectangleF r = Bounds(item.Points);
				info.boundX = r.X;
				info.boundY = r.Y;
				info.boundW = r.Width;
				info.boundH = r.Height;
			}
		}

		// One line per group for the cap report.
		public void GetCaptureGroupsInfo(ArrayList lines) {
			for (int g = 0; g < numberOfGroups; g++)
				lines.Add(String.Format("Capture group {0}: {1} items", CaptureGroupName(g), groups[g].Count));
		}

		// Group -1 means every group; item -1 every item of the group(s).
		public void DeleteItemsInGroup(int group, int item) {
			for (int g = 0; g < numberOfGroups; g++) {
				if (group != -1 && group != g)
					continue;
				if (item == -1)
					groups[g].Clear();
				else if (item >= 0 && item < groups[g].Count)
					groups[g].RemoveAt(item);
			}
		}

		#region Helpers

		private static ArrayList[] NewGroups() {
			ArrayList[] g = new ArrayList[numberOfGroups];
			for (int i = 0; i < numberOfGroups; i++)
				g[i] = new ArrayList();
			return g;
		}

		private static MicronPoint NewPoint(float x, float y, int itemIndex, int group, drawingItemStatus status) {
			MicronPoint mp = new MicronPoint();
			mp.X = x;
			mp.Y = y;
			mp.itemsIndex = itemIndex;
			mp.captureGroupIndex = group;
			mp.Status = status;
			return mp;
		}

		// Every point of the item lies inside the box of the two corners.
		private static bool InBox(drawingItem item, float upperX, float upperY, float lowerX, float lowerY) {
			foreach (PointF p in item.Points) {
				if (p.X < lowerX || p.X > upperX || p.Y < lowerY || p.Y > upperY)
					return false;
			}
			return true;
		}

		private static RectangleF Bounds(ArrayList pts) {
			PointF p0 = (PointF)pts[0];
			float minX = p0.X, minY = p0.Y, maxX = p0.X, maxY = p0.Y;
			foreach (PointF p in pts) {
				minX = Math.Min(minX, p.X);
				minY = Math.Min(minY, p.Y);
				maxX = Math.Max(maxX, p.X);
				maxY = Math.Max(maxY, p.Y);
			}
			return new RectangleF(minX, minY, maxX - minX, maxY - minY);
		}

		/// <summary>
		/// Points at distance 0, step, 2*step... along the outline. An open walk keeps a point
		/// that falls on its end; a closed walk stops before it comes back to the start.
		/// </summary>
		private static ArrayList WalkOutline(ArrayList pts, bool closed, float step) {
			ArrayList path = new ArrayList(pts);
			if (closed)
				path.Add(pts[0]);
			// Cumulative length at each vertex of the path.
			double[] cum = new double[path.Count];
			for (int i = 1; i < path.Count; i++) {
				PointF a = (PointF)path[i - 1];
				PointF b = (PointF)path[i];
				cum[i] = cum[i - 1] + Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
			}
			double total = cum[path.Count - 1];
			int n;
			if (closed)
				n = (int)Math.Ceiling(total / step - 1e-6);
			else
				n = (int)Math.Floor(total / step + 1e-6) + 1;
			if (n < 1)
				n = 1;

			ArrayList result = new ArrayList();
			int seg = 1;
			for (int k = 0; k < n; k++) {
				double d = Math.Min((double)k * step, total);
				while (seg < path.Count - 1 && d > cum[seg])
					seg++;
				PointF a = (PointF)path[seg - 1];
				PointF b = (PointF)path[seg];
				double len = cum[seg] - cum[seg - 1];
				double t = len > 0 ? (d - cum[seg - 1]) / len : 0;
				result.Add(new PointF((float)(a.X + (b.X - a.X) * t), (float)(a.Y + (b.Y - a.Y) * t)));
			}
			return result;
		}

		/// <summary>
		/// Centres of a spacing-sized grid laid centred over the outline's bounds, kept when inside
		/// the outline. None inside: the vertex mean when it is inside, else the first point.
		/// </summary>
		private static ArrayList GridInside(ArrayList pts, float sp) {
			ArrayList result = new ArrayList();
			RectangleF r = Bounds(pts);
			int nx = Math.Max(1, (int)(r.Width / sp));
			int ny = Math.Max(1, (int)(r.Height / sp));
			float x0 = r.X + (r.Width - nx * sp) / 2 + sp / 2;
			float y0 = r.Y + (r.Height - ny * sp) / 2 + sp / 2;
			for (int j = 0; j < ny; j++) {
				for (int i = 0; i < nx; i++) {
					PointF p = new PointF(x0 + i * sp, y0 + j * sp);
					if (PointInPolygon(pts, p))
						result.Add(p);
				}
			}
			if (result.Count == 0) {
				float sx = 0, sy = 0;
				foreach (PointF p in pts) {
					sx += p.X;
					sy += p.Y;
				}
				PointF c = new PointF(sx / pts.Count, sy / pts.Count);
				result.Add(PointInPolygon(pts, c) ? c : (PointF)pts[0]);
			}
			return result;
		}

		// Crossing-number test.
		private static bool PointInPolygon(ArrayList pts, PointF p) {
			bool inside = false;
			for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++) {
				PointF a = (PointF)pts[i];
				PointF b = (PointF)pts[j];
				if ((a.Y > p.Y) != (b.Y > p.Y) &&
					p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
					inside = !inside;
			}
			return inside;
		}

		#endregion
	}
}
