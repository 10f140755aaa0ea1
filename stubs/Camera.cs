// Stand-in for the camera: no camera is attached here; frames are drawn from the instrument stand-in's state.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using CommonTypesParms;

namespace P3Example
{
	/// <summary>
	/// A 640 x 480 grey camera looking at the stage: grey from the brightness setting and the lamp,
	/// darker grid lines every 500 microns of stage position, and the IR laser's spot while it fires.
	/// </summary>
	public class Camera
	{
		public const int FrameWidth = 640;
		public const int FrameHeight = 480;
		public const float MinBrightness = 0;
		public const float MaxBrightness = 255;
		public const int MinGain = 0;
		public const int MaxGain = 63;
		public const float GridMicrons = 500;
		public const int SpotX = 352;
		public const int SpotY = 228;
		public const int SpotRadius = 5;

		private P3API.P3api p3;
		private float brightness = 100;
		private int gain = 0;

		public Camera(P3API.P3api control) {
			p3 = control;
		}

		public float Brightness {
			get {
				return brightness;
			}
		}

		public int Gain {
			get {
				return gain;
			}
		}

		public void SetBrightness(float value) {
			brightness = value < MinBrightness ? MinBrightness : value > MaxBrightness ? MaxBrightness : value;
		}

		public void SetGain(int value) {
			gain = value < MinGain ? MinGain : value > MaxGain ? MaxGain : value;
		}

		// Grey level of every pixel, row by row.
		private byte[] GetGreyFrame() {
			HardwareManager.hardwareManager hw = p3.hardware;
			byte[] grey = new byte[FrameWidth * FrameHeight];

			int power, on, diffuser;
			hw.GetLampPwrOnDiff(out power, out on, out diffuser);
			float level = 0;
			if (on != 0)
				level = brightness * power / 100f;
			if (level > 255)
				level = 255;
			byte plain = (byte)level;
			byte line = (byte)(level / 2);

			// A pixel lies on a grid line when a multiple of 500 microns falls between it and the next one.
			float stageX, stageY;
			hw.GetCurrentStagePositionFw(out stageX, out stageY, false);
			bool[] lineColumn = new bool[FrameWidth];
			bool[] lineRow = new bool[FrameHeight];
			for (int px = 0; px < FrameWidth; px++)
				lineColumn[px] = OnGridLine(stageX + hw.PixelToMicron(px - FrameWidth / 2), stageX + hw.PixelToMicron(px + 1 - FrameWidth / 2));
			for (int py = 0; py < FrameHeight; py++)
				lineRow[py] = OnGridLine(stageY + hw.PixelToMicron(py - FrameHeight / 2), stageY + hw.PixelToMicron(py + 1 - FrameHeight / 2));

			for (int py = 0; py < FrameHeight; py++) {
				int row = py * FrameWidth;
				for (int px = 0; px < FrameWidth; px++)
					grey[row + px] = (lineRow[py] || lineColumn[px]) ? line : plain;
			}

			int irPower, bias, duration;
			hw.GetIRSettings(IRLaserSettings.irSettingLaser, out irPower, out bias, out duration);
			if (bias > 0) {
				for (int dy = -SpotRadius; dy <= SpotRadius; dy++)
					for (int dx = -SpotRadius; dx <= SpotRadius; dx++)
						if (dx * dx + dy * dy <= SpotRadius * SpotRadius)
							grey[(SpotY + dy) * FrameWidth + SpotX + dx] = 255;
			}
			return grey;
		}

		private static bool OnGridLine(float m1, float m2) {
			return Math.Floor(m1 / GridMicrons) != Math.Floor(m2 / GridMicrons);
		}

		public Bitmap GetFrame() {
			byte[] grey = GetGreyFrame();
			Bitmap bmp = new Bitmap(FrameWidth, FrameHeight, PixelFormat.Format24bppRgb);
			BitmapData data = bmp.LockBits(new Rectangle(0, 0, FrameWidth, FrameHeight), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
			byte[] row = new byte[data.Stride];
			for (int py = 0; py < FrameHeight; py++) {
				for (int px = 0; px < FrameWidth; px++) {
					byte g = grey[py * FrameWidth + px];
					row[3 * px] = g;
					row[3 * px + 1] = g;
					row[3 * px + 2] = g;
				}
				Marshal.Copy(row, 0, new IntPtr(data.Scan0.ToInt64() + (long)py * data.Stride), data.Stride);
			}
			bmp.UnlockBits(data);
			return bmp;
		}

		// Mean grey of the frame.
		public float GetBrightnessIndex() {
			byte[] grey = GetGreyFrame();
			long sum = 0;
			for (int i = 0; i < grey.Length; i++)
				sum += grey[i];
			return (float)sum / grey.Length;
		}

		// F(z) = 100 / (1 + ((z - 1000) / (3 * DoF))^2): highest at z = 1000.
		public float GetFocusValue() {
			HardwareManager.hardwareManager hw = p3.hardware;
			float z;
			hw.GetCurrentFocusPositionEx(out z, false);
			float[] dof;
			hw.GetFocusDoF(out dof);
			float u = (z - 1000) / (3 * dof[(int)hw.CurrentObjective]);
			return 100 / (1 + u * u);
		}

		/// <summary>
		/// One auto-brightness step: scales the brightness by target / current brightness index
		/// (the maximum when the frame is black). False when there is nothing to change: already
		/// within half a grey level of the target, or the brightness is at its limit.
		/// </summary>
		public bool AutoBrightnessStep(float targetIndex) {
			float index = GetBrightnessIndex();
			if (Math.Abs(index - targetIndex) < 0.5f)
				return false;
			float old = brightness;
			if (index > 0)
				SetBrightness(brightness * targetIndex / index);
			else
				SetBrightness(MaxBrightness);
			return brightness != old;
		}
	}
}
