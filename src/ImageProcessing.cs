using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ImageProcessing
{
	// Finds the IR laser spot in a frame grabbed with the lamp off.
	public class AutoLocateIR
	{
		// Returns the number of pixels whose (2w+1)x(2w+1) window mean brightness ((R+G+B)/3)
		// reaches threshold; center is their centroid. radius is the spot radius in pixels,
		// or the brightest window mean when more than 300 pixels pass (the caller retries
		// with radius - 50 as the threshold).
		public int LocateIRLaser(Bitmap bmp, int windowHalfWidth, float threshold, out Point center, out double radius) {
			center = new Point(0, 0);
			radius = 0;
			int w = bmp.Width;
			int h = bmp.Height;

			// Lock 24/32 bpp frames directly; anything else is drawn into a 24 bpp copy.
			Bitmap src = bmp;
			PixelFormat pf = bmp.PixelFormat;
			if (pf != PixelFormat.Format24bppRgb && pf != PixelFormat.Format32bppRgb && pf != PixelFormat.Format32bppArgb) {
				pf = PixelFormat.Format24bppRgb;
				src = new Bitmap(w, h, pf);
				using (Graphics g = Graphics.FromImage(src)) {
					g.DrawImage(bmp, new Rectangle(0, 0, w, h));
				}
			}
			int bpp = pf == PixelFormat.Format24bppRgb ? 3 : 4;
			BitmapData data = src.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, pf);
			int stride = data.Stride;
			byte[] bytes = new byte[stride * h];
			Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);
			src.UnlockBits(data);
			if (src != bmp)
				src.Dispose();

			// Summed-area table of R+G+B, one row and column of zeros in front.
			int iw = w + 1;
			long[] sat = new long[iw * (h + 1)];
			for (int y = 0; y < h; y++) {
				long rowSum = 0;
				int p = y * stride;
				for (int x = 0; x < w; x++) {
					rowSum += bytes[p] + bytes[p + 1] + bytes[p + 2];
					p += bpp;
					sat[(y + 1) * iw + x + 1] = sat[y * iw + x + 1] + rowSum;
				}
			}

			int r = windowHalfWidth;
			int side = 2 * r + 1;
			double divisor = 3.0 * side * side;
			int count = 0;
			long sumX = 0;
			long sumY = 0;
			double maxMean = 0;
			for (int y = r; y < h - r; y++) {
				int top = (y - r) * iw;
				int bottom = (y + r + 1) * iw;
				for (int x = r; x < w - r; x++) {
					long s = sat[bottom + x + r + 1] - sat[bottom + x - r] - sat[top + x + r + 1] + sat[top + x - r];
					double mean = s / divisor;
					if (mean > maxMean)
						maxMean = mean;
					if (mean >= threshold) {
						count++;
						sumX += x;
						sumY += y;
					}
				}
			}

			if (count == 0)
				return 0;
			center = new Point((int)Math.Round((double)sumX / count), (int)Math.Round((double)sumY / count));
			if (count > 300)
				radius = maxMean;
			else
				radius = Math.Sqrt(count / Math.PI);
			return count;
		}
	}
}
