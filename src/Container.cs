using System;
using System.Collections;
using CommonTypesParms;

namespace Container
{
	/// <summary>
	/// One entry of Containers.xml (a slide, cap, offload place or instrument region) and the
	/// drawing items (DrawItemInfo) recorded on it.
	/// </summary>
	public class container
	{
		public int ID;
		public containerLocation Location;
		public materialType MaterialType;
		public ArrayList CutItems = new ArrayList();
		public ArrayList CapturedItems = new ArrayList();
	}
}

namespace Containers
{
	public class Cap
	{
		// The caller squares the radius once and passes it in.
		public static bool PointInCircle(float x, float y, float cx, float cy, float radiusSquared) {
			float dx = x - cx;
			float dy = y - cy;
			return dx * dx + dy * dy <= radiusSquared;
		}
	}
}
