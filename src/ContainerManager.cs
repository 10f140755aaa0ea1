/*
 * Loads the stage's containers from Containers.xml into an in-memory list and answers lookups on
 * it by ID and type, by name, by position slot and by stage point. Initialize must run first;
 * until then the list is empty and every lookup fails. Lookups hand back copies of a container's
 * containerLocation through Found, which gives a default location with false when nothing matches.
 * The active cap is kept as a 0-based index and turned into cap ID index + 1 on each query.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Xml;
using CommonTypesParms;
using FileManager;
using Container;
using Containers;

namespace ContainerManager
{
	/// <summary>
	/// The containers of the stage (slides, caps, offload places, instrument regions) read from
	/// Containers.xml. Stage microns; a slide or region runs from its reference corner
	/// locationX/Y down by width and height, caps and offload places are circles of radius
	/// around their current location.
	/// </summary>
	public class containerManager
	{
		private fileManager files;
		private ArrayList containers = new ArrayList();
		private int activeCapIndex = 0;

		public containerManager(FileManager.fileManager files) {
			this.files = files;
		}

		/// <summary>
		/// All or nothing: entries go into a separate list that replaces the old one, and resets
		/// the active cap to 0, only when every Container element parsed. A missing numeric
		/// attribute gives an empty string that float.Parse rejects, and enum attributes must spell
		/// a member name exactly; either failure returns the malformed error and keeps the old
		/// list.
		/// </summary>
		public bool Initialize(out string err) {
			err = "";
			string filename = files.GetXMLFilename(XMLFile.CONTAINERS, true);
			if (!File.Exists(filename)) {
				err = String.Format("Container file {0} not found.", filename);
				return false;
			}
			ArrayList list = new ArrayList();
			try {
				XmlDocument doc = new XmlDocument();
				doc.Load(filename);
				foreach (XmlElement e in doc.DocumentElement.GetElementsByTagName("Container")) {
					container c = new container();
					c.ID = int.Parse(e.GetAttribute("id"), CultureInfo.InvariantCulture);
					c.MaterialType = (materialType)Enum.Parse(typeof(materialType), e.GetAttribute("material"));
					containerLocation loc = new containerLocation();
					loc.name = e.GetAttribute("name");
					loc.Annotation = "";
					loc.type = (containerType)Enum.Parse(typeof(containerType), e.GetAttribute("type"));
					loc.position = (containerPosition)Enum.Parse(typeof(containerPosition), e.GetAttribute("position"));
					loc.locationX = Num(e, "locationX");
					loc.locationY = Num(e, "locationY");
					// Every container starts with its current location at its reference corner,
					// and WeightOn stays false.
					loc.currentLocationX = loc.locationX;
					loc.currentLocationY = loc.locationY;
					loc.width = Num(e, "width");
					loc.height = Num(e, "height");
					loc.depth = Num(e, "depth");
					loc.radius = Num(e, "radius");
					loc.slideOffsetLeft = Num(e, "slideOffsetLeft");
					loc.slideOffsetRight = Num(e, "slideOffsetRight");
					loc.slideOffsetTop = Num(e, "slideOffsetTop");
					loc.slideOffsetBottom = Num(e, "slideOffsetBottom");
					c.Location = loc;
					list.Add(c);
				}
			} catch (Exception ex) {
				err = String.Format("Container file {0} is malformed: {1}", filename, ex.Message);
				return false;
			}
			containers = list;
			activeCapIndex = 0;
			return true;
		}

		public bool Shutdown(out string err) {
			err = "";
			return true;
		}

		private static float Num(XmlElement e, string name) {
			return float.Parse(e.GetAttribute(name), CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// ID alone is not unique, since a cap and a slide may both have ID 1, so the type must
		/// match too; the first such entry in file order wins.
		/// </summary>
		private container Find(int id, containerType type) {
			foreach (container c in containers) {
				if (c.ID == id && c.Location.type == type)
					return c;
			}
			return null;
		}

		// Empty or null name: by id; otherwise by name.
		private container Find(string name, int id, containerType type) {
			if (name == null || name == "")
				return Find(id, type);
			foreach (container c in containers) {
				if (c.Location.name == name && c.Location.type == type)
					return c;
			}
			return null;
		}

		private static bool Found(container c, out containerLocation loc) {
			loc = new containerLocation();
			if (c == null)
				return false;
			loc = c.Location;
			return true;
		}

		private static bool IsCircle(containerType t) {
			return t == containerType.containerTypeCap || t == containerType.containerTypeOffload;
		}

		/// <summary>
		/// Edges count as inside. Example: locationX 75000 with width 25000 accepts X from 50000
		/// through 75000.
		/// </summary>
		private static bool InRect(containerLocation l, float x, float y) {
			return x <= l.locationX && x >= l.locationX - l.width && y <= l.locationY && y >= l.locationY - l.height;
		}

		// Circles (caps, offload places) first, then rectangles; allTypes false keeps to caps,
		// slides and offload places.
		private container AtPoint(float x, float y, bool allTypes) {
			// Circles are tested around their current location and rectangles at their fixed
			// corner. A circle hit returns before any rectangle is looked at, so a cap lying on a
			// slide is found instead of the slide. A radius of 4000 compares here against
			// 16000000.
			foreach (container c in containers) {
				containerLocation l = c.Location;
				if (IsCircle(l.type) && Cap.PointInCircle(x, y, l.currentLocationX, l.currentLocationY, l.radius * l.radius))
					return c;
			}
			foreach (container c in containers) {
				containerLocation l = c.Location;
				if (!IsCircle(l.type) && (allTypes || l.type == containerType.containerTypeSlide) && InRect(l, x, y))
					return c;
			}
			return null;
		}

		public bool GetContainer(int id, containerType type, out containerLocation loc) {
			return Found(Find(id, type), out loc);
		}

		public bool GetContainer(string name, int id, containerType type, out containerLocation loc) {
			return Found(Find(name, id, type), out loc);
		}

		public bool SetContainer(string name, int id, containerType type, containerLocation loc) {
			// Replaces the whole stored location with the passed struct; with a non-empty name the
			// entry is found by name and type and the id plays no part.
			container c = Find(name, id, type);
			if (c == null)
				return false;
			c.Location = loc;
			return true;
		}

		public bool GetLocation(containerPosition pos, out containerLocation loc) {
			foreach (container c in containers) {
				if (c.Location.position == pos)
					return Found(c, out loc);
			}
			return Found(null, out loc);
		}

		public bool GetLocation(int id, containerType type, out containerLocation loc) {
			return Found(Find(id, type), out loc);
		}

		public bool GetLocationAtPoint(float x, float y, out containerLocation loc) {
			return Found(AtPoint(x, y, true), out loc);
		}

		public bool GetContainerAtPosition(float x, float y, out containerLocation loc) {
			return Found(AtPoint(x, y, false), out loc);
		}

		/// <summary>
		/// No slide under the point leaves id at 0 and returns false. Circles are not considered,
		/// so a cap over the slide does not hide it.
		/// </summary>
		public bool GetSlideIDAtPosition(float x, float y, out int id) {
			id = 0;
			foreach (container c in containers) {
				if (c.Location.type == containerType.containerTypeSlide && InRect(c.Location, x, y)) {
					id = c.ID;
					return true;
				}
			}
			return false;
		}

		public bool GetLCMContainer(int slideId, out containerLocation loc) {
			return Found(Find(slideId, containerType.containerTypeSlide), out loc);
		}

		public container GetLCMContainer(int slideId) {
			return Find(slideId, containerType.containerTypeSlide);
		}

		public bool GetSlideInfo(int slideId, out float x, out float y, out float width, out float height) {
			containerLocation l;
			bool ret = GetLCMContainer(slideId, out l);
			// The outputs come from the reference corner, not the current location, and are zero
			// for an unknown slide ID because Found hands back a default location.
			x = l.locationX;
			y = l.locationY;
			width = l.width;
			height = l.height;
			return ret;
		}

		public bool GetSlideOffsets(materialType m, out float top, out float bottom, out float left, out float right, bool b) {
			container slide = null;
			// Offsets come from the first slide in file order that has the given material.
			foreach (container c in containers) {
				if (c.Location.type == containerType.containerTypeSlide && c.MaterialType == m) {
					slide = c;
					break;
				}
			}
			return Offsets(slide, out top, out bottom, out left, out right);
		}

		public bool GetLCMOffsets(int slideId, out float top, out float bottom, out float left, out float right, bool b) {
			return Offsets(GetLCMContainer(slideId), out top, out bottom, out left, out right);
		}

		private static bool Offsets(container c, out float top, out float bottom, out float left, out float right) {
			containerLocation l;
			bool ret = Found(c, out l);
			top = l.slideOffsetTop;
			bottom = l.slideOffsetBottom;
			left = l.slideOffsetLeft;
			right = l.slideOffsetRight;
			return ret;
		}

		public bool GetCoordinates(containerType type, int id, out float x, out float y, out float width, out float height, out float diameter) {
			containerLocation l;
			bool ret = GetContainer(id, type, out l);
			x = l.currentLocationX;
			y = l.currentLocationY;
			width = l.width;
			height = l.height;
			diameter = 2 * l.radius;
			return ret;
		}

		public int GetTotalCapLocations() {
			int n = 0;
			foreach (container c in containers) {
				if (c.Location.type == containerType.containerTypeCap)
					n++;
			}
			return n;
		}

		// The active cap index is 0-based; cap IDs are 1-based.
		public int GetActiveCapIndex() {
			return activeCapIndex;
		}

		/// <summary>
		/// No range check: an index with no cap of ID index + 1 is stored as is, and the position
		/// and on-slide queries then return false.
		/// </summary>
		public void SetActiveCapIndex(int index) {
			activeCapIndex = index;
		}

		public bool GetActiveCapPosition(out float x, out float y) {
			containerLocation l;
			bool ret = GetContainer(activeCapIndex + 1, containerType.containerTypeCap, out l);
			x = l.currentLocationX;
			y = l.currentLocationY;
			return ret;
		}

		public bool ActiveCapOnSlide() {
			containerLocation l;
			if (!GetContainer(activeCapIndex + 1, containerType.containerTypeCap, out l))
				return false;
			// Only the three top positions count as on a slide. Position comes from the file or
			// from SetContainer, so changing the current location alone does not change the
			// answer.
			return l.position == containerPosition.containerPosTopBacklit ||
				l.position == containerPosition.containerPosTopFrosted ||
				l.position == containerPosition.containerPosTopSemi;
		}

		public bool GetCapTypeRadius(materialType m, out float radius) {
			radius = 0;
			foreach (container c in containers) {
				// Radius of the first cap in file order with the material; false and 0 when none
				// has it.
				if (c.Location.type == containerType.containerTypeCap && c.MaterialType == m) {
					radius = c.Location.radius;
					return true;
				}
			}
			return false;
		}

		public bool UpdateItemsInContainer(int id, containerType type, ArrayList items, bool cut) {
			container c = Find(id, type);
			if (c == null)
				return false;
			// Appends item references, so repeated calls with the same items record them again.
			if (cut)
				c.CutItems.AddRange(items);
			else
				c.CapturedItems.AddRange(items);
			return true;
		}

		public bool GetContainerReportInfo(int id, containerType type, ContainerReportInfo info) {
			container c = Find(id, type);
			if (c == null)
				return false;
			info.name = c.Location.name;
			info.id = c.ID;
			info.Annotation = c.Location.Annotation;
			info.position = c.Location.position;
			// The report gives the current location, and the item lists are appended to whatever
			// the caller's info already holds.
			info.locationX = c.Location.currentLocationX;
			info.locationY = c.Location.currentLocationY;
			info.CutItems.AddRange(c.CutItems);
			info.CapturedItems.AddRange(c.CapturedItems);
			return true;
		}
	}
}
