/*
 * Holds the image-naming and save settings that callers read and write directly, plus a
 * per-session list of recorded images. UserLogin and UserLogoff both set SuffixNumber back to 1
 * and empty the list. CreateImageEntry appends a record and logs it through files.errorLogger, so
 * files must be assigned before the first entry is created.
 */
using System;
using System.Collections;
using CommonTypesParms;

namespace ImageManager
{
	// Image settings of the current user and the list of images recorded in this session.
	public class imageManager
	{
		public FileManager.fileManager files;
		public bool AutoDoc = false;
		public string AutoDocPrefix = "AutoDoc";
		public string LabelSpecimenBefore = "SpecimenBefore";
		public string LabelSpecimenAfter = "SpecimenAfter";
		public string LabelCapAfter = "CapAfter";
		public imageFileExtensions ImageFileExtension = imageFileExtensions.TIFF;
		public bool SaveImageWithOverlay = true;
		public int SuffixNumber = 1;
		public int numberTiledXImages = 0;
		public int numberTiledYImages = 0;

		private ArrayList entries = new ArrayList();

		private class ImageEntry
		{
			public imageTypes Type;
			public int Position;
			public containerType ContainerType;
			public string Filename;
			public int Width;
			public int Height;
		}

		/// <summary>
		/// Initialize and Shutdown do no work and report success with an empty error.
		/// </summary>
		public bool Initialize(out string err) {
			err = "";
			return true;
		}

		public bool Shutdown(out string err) {
			err = "";
			return true;
		}

		// A user starts numbering from 1 with no images.
		public void UserLogin() {
			SuffixNumber = 1;
			entries.Clear();
		}

		public void UserLogoff() {
			SuffixNumber = 1;
			entries.Clear();
		}

		public void CreateImageEntry(imageTypes type, int position, containerType ctype, string filename, int width, int height) {
			ImageEntry e = new ImageEntry();
			e.Type = type;
			e.Position = position;
			e.ContainerType = ctype;
			e.Filename = filename;
			e.Width = width;
			e.Height = height;
			entries.Add(e);
			// The count is read after the Add, so the first entry of a session is logged as entry
			// 1.
			files.errorLogger.WriteToLog(String.Format("Image entry {0}: {1}, position {2}, {3}, {4} ({5} x {6})",
				entries.Count, type, position, ctype, filename, width, height));
		}
	}
}
