using System;
using System.Collections;
using System.IO;
using System.Xml.Serialization;
using CommonTypesParms;

namespace FileManager
{
	/// <summary>
	/// GetXMLFilename maps CONTAINERS, and any value it does not name, to Containers.xml.
	/// </summary>
	public enum XMLFile { P3COMMSETTINGS, INSTRSETTINGS, CONTAINERS };
	public enum FeatureID { AutoScan, mosaic };
	public enum KeyResult { keyValid, keyInvalid, keyExpired };

	// Message IDs: the "none" value, then infos, then errors, then the critical ones
	// (heartbeat, laser, fluorescence). The highest ID logged is the worst one.
	public enum msgID
	{
		/// <summary>
		/// WriteToLog(msgID) ranks IDs by these numeric values, so where a new ID is inserted
		/// decides whether it can become the highest error.
		/// </summary>
		infoIDNone = 0,
		infoIDUsingSaveIRLocate,
		infoIDNoOfSpotsDetected2,
		infoIDNoOfSpotsDetected3,
		errID100XWarnMsg,
		errIDCapLocationInfo,
		errIDCapNotLoaded,
		errIDCapOnWeight,
		errIDCapturePoints3,
		errIDContainerMalformed,
		errIDContainerNotFound,
		errIDContainerOverlap,
		errIDCutCapIdInvalid,
		errIDCutSlideIdInvalid,
		errIDHWError,
		errIDInvalidCaptureObjective,
		errIDInvalidObjective,
		errIDMoveTo,
		errIDNoActiveCap,
		errIDNoCapOnSlide,
		errIDNoCutableItems,
		errIDNoIRLaserLocate,
		errIDOperationAborted,
		errIDSlideWithCap,
		errIDTiledImages,
		errIDTrackball,
		errIDUnselectedGroup,
		errIDWeightAdjust,
		errIDHeartBeatCCUBlockShutter,
		errIDHeartBeatCCUCOMMDown,
		errIDHeartBeatCapError,
		errIDHeartBeatPumpBubble,
		errIDHeartBeatUnknown,
		errIDLaserReadyTimeout,
		errIDLaserCommError,
		errIDCriticalFluorNotAvail
	};

	// Files of the application and of the current user, the log and the cap reports.
	public class fileManager
	{
		public string applicationFolder = AppDomain.CurrentDomain.BaseDirectory;
		public ErrorLogger errorLogger;

		// applicationFolder before UserLogin, applicationFolder/Users/<login name> after it.
		private string userFolder;

		/// <summary>
		/// userFolder starts at applicationFolder, so paths work before UserLogin. The Logs folder
		/// is made by the first log write, not here.
		/// </summary>
		public fileManager() {
			userFolder = applicationFolder;
			errorLogger = new ErrorLogger(Path.Combine(applicationFolder, "Logs"));
		}

		public string AutodocFilePath {
			get {
				return Path.Combine(userFolder, "AutoDoc");
			}
		}

		private string ReportFolder {
			get {
				return Path.Combine(userFolder, "Reports");
			}
		}

		/// <summary>
		/// With common set, this gives the application's file with no existence check. Otherwise it
		/// gives the user's copy, made from the application's file on first use.
		/// </summary>
		public string GetXMLFilename(XMLFile f, bool common) {
			string name;
			switch (f) {
				case XMLFile.P3COMMSETTINGS:
					name = "P3CommSettings.xml";
					break;
				case XMLFile.INSTRSETTINGS:
					name = "InstrumentSettings.xml";
					break;
				default:
					name = "Containers.xml";
					break;
			}
			string appFile = Path.Combine(applicationFolder, name);
			if (common)
				return appFile;

			// The user's own copy starts as the application's file.
			string userFile = Path.Combine(userFolder, name);
			// Before UserLogin userFile is appFile, so nothing is copied. File.Copy never
			// overwrites, so an edited user copy is kept, and it throws when the application's
			// file is missing.
			if (!File.Exists(userFile))
				File.Copy(appFile, userFile);
			return userFile;
		}

		public void UserLogin() {
			// userFolder must change before CheckFolders, which reads it through AutodocFilePath
			// and ReportFolder. CreateDirectory also makes the Users folder.
			userFolder = Path.Combine(applicationFolder, "Users", Environment.UserName);
			CheckFolders();
		}

		public void UserLogoff() {
			userFolder = applicationFolder;
		}

		/// <summary>
		/// CreateDirectory does nothing for a folder that exists, so this can run any number of
		/// times.
		/// </summary>
		public void CheckFolders() {
			Directory.CreateDirectory(Path.Combine(applicationFolder, "Logs"));
			Directory.CreateDirectory(AutodocFilePath);
			Directory.CreateDirectory(ReportFolder);
		}

		public void SetApplicationFolder() {
			Directory.SetCurrentDirectory(applicationFolder);
		}

		// The log keeps no file open (each line is appended on its own), so nothing is left to close.
		public void Shutdown() {
		}

		// A new file name in the user's report folder.
		public string GetCapReportFilename() {
			string stamp = "CapReport_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
			string filename = Path.Combine(ReportFolder, stamp + ".txt");
			// This only tests names: CapReport_<stamp>.txt, then CapReport_<stamp>_1.txt, _2 and
			// so on. No file is created here.
			int n = 1;
			while (File.Exists(filename)) {
				filename = Path.Combine(ReportFolder, String.Format("{0}_{1}.txt", stamp, n));
				n++;
			}
			return filename;
		}

		/// <summary>
		/// Overwrites filename. Any exception, including a null info or an item that is not
		/// DrawItemInfo, is logged and gives false.
		/// </summary>
		public bool WriteCapReport(string filename, ContainerReportInfo info) {
			try {
				using (StreamWriter w = new StreamWriter(filename, false)) {
					w.WriteLine("Cap report " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
					w.WriteLine(String.Format("Cap: {0} (ID {1})", info.name, info.id));
					w.WriteLine("Annotation: " + info.Annotation);
					w.WriteLine(String.Format("Position: {0}  X: {1}  Y: {2}", info.position, info.locationX, info.locationY));
					WriteItems(w, "Cut items", info.CutItems);
					WriteItems(w, "Captured items", info.CapturedItems);
					w.WriteLine("Capture groups:");
					foreach (string line in info.CaptureGroups)
						w.WriteLine("  " + line);
				}
				return true;
			} catch (Exception e) {
				errorLogger.WriteToLog("Cap report not written: " + e.Message);
				return false;
			}
		}

		private void WriteItems(StreamWriter w, string title, ArrayList items) {
			w.WriteLine(String.Format("{0}: {1}", title, items.Count));
			foreach (DrawItemInfo d in items) {
				w.WriteLine(String.Format("  Group {0}, item {1}, bounds X {2} Y {3} W {4} H {5}",
					(char)('A' + d.GroupIndex), d.ItemIndex, d.boundX, d.boundY, d.boundW, d.boundH));
			}
		}

		// No key ships and none is made; the key store is not part of this code, so every
		// feature is refused.
		public bool ValidateLicense(FeatureID id, out KeyResult result) {
			result = KeyResult.keyInvalid;
			return false;
		}
	}

	// The message table and the log file (applicationFolder/Logs/P3API.log); writing is locked.
	public class ErrorLogger
	{
		private string logFolder;
		private object logLock = new object();
		/// <summary>
		/// Raised only by WriteToLog(msgID) and never lowered. The string overload leaves it alone.
		/// </summary>
		private msgID highestID = msgID.infoIDNone;
		private Hashtable messages = new Hashtable();

		public ErrorLogger(string logFolder) {
			this.logFolder = logFolder;
			messages[msgID.infoIDUsingSaveIRLocate] = "Capturing {0} points at the saved IR laser location.";
			messages[msgID.infoIDNoOfSpotsDetected2] = "{0} bright spots detected; retrying with threshold {1}.";
			messages[msgID.infoIDNoOfSpotsDetected3] = "{0} bright spots detected; IR laser spot at {1}, radius {2} pixels.";
			messages[msgID.errID100XWarnMsg] = "The 100X objective works very close to the slide. Make sure nothing on the slide can touch the lens.";
			messages[msgID.errIDCapLocationInfo] = "The cap weight location could not be read.";
			messages[msgID.errIDCapNotLoaded] = "No cap is loaded.";
			messages[msgID.errIDCapOnWeight] = "A cap is on the slide. Offload it before picking up the cap weight.";
			messages[msgID.errIDCapturePoints3] = "The cap and slide under the objective could not be determined.";
			messages[msgID.errIDContainerMalformed] = "The container information is missing or malformed.";
			messages[msgID.errIDContainerNotFound] = "Container not found: {0}.";
			messages[msgID.errIDContainerOverlap] = "No container was found at the image position.";
			messages[msgID.errIDCutCapIdInvalid] = "No cap is on the slide under the objective.";
			messages[msgID.errIDCutSlideIdInvalid] = "No slide is under the objective.";
			messages[msgID.errIDHWError] = "The instrument reported a hardware error.";
			messages[msgID.errIDInvalidCaptureObjective] = "The current objective is not valid for capturing (the IR laser is not used at 2X).";
			messages[msgID.errIDInvalidObjective] = "The current objective is not valid for cutting (the laser is not used at 2X).";
			messages[msgID.errIDMoveTo] = "Could not move the stage to the {0} position.";
			messages[msgID.errIDNoActiveCap] = "The cap is not at its offload place and cannot be made active.";
			messages[msgID.errIDNoCapOnSlide] = "No cap is on the slide.";
			messages[msgID.errIDNoCutableItems] = "There are no items to cut.";
			messages[msgID.errIDNoIRLaserLocate] = "The IR laser spot could not be located.";
			messages[msgID.errIDOperationAborted] = "The operation was aborted.";
			messages[msgID.errIDSlideWithCap] = "A cap is on the slide. Offload it before taking a tiled image.";
			messages[msgID.errIDTiledImages] = "A tiled image cannot be taken now (no file name, or the instrument is busy).";
			messages[msgID.errIDTrackball] = "The trackball could not be switched off.";
			messages[msgID.errIDUnselectedGroup] = "There are no items to capture.";
			messages[msgID.errIDWeightAdjust] = "The stage will move to pick up the cap weight. Continue?";
			messages[msgID.errIDHeartBeatCCUBlockShutter] = "The UV laser shutter is blocked.";
			messages[msgID.errIDHeartBeatCCUCOMMDown] = "Communication with the instrument controller is down.";
			messages[msgID.errIDHeartBeatCapError] = "The instrument reported a cap error.";
			messages[msgID.errIDHeartBeatPumpBubble] = "The instrument reported a pump error.";
			messages[msgID.errIDHeartBeatUnknown] = "The instrument reported an unknown error.";
			messages[msgID.errIDLaserReadyTimeout] = "The laser did not become ready in time.";
			messages[msgID.errIDLaserCommError] = "Communication with the laser failed.";
			messages[msgID.errIDCriticalFluorNotAvail] = "The fluorescence device was not detected.";
		}

		public string GetMessage(msgID id) {
			if (messages.ContainsKey(id))
				return (string)messages[id];
			return "";
		}

		/// <summary>
		/// Placeholders are not filled: errIDMoveTo logs as "errIDMoveTo: Could not move the stage
		/// to the {0} position."
		/// </summary>
		public string GetLogMessage(msgID id) {
			return id.ToString() + ": " + GetMessage(id);
		}

		// Each line is appended and the file closed at once, so no writer stays open.
		public void WriteToLog(string s) {
			lock (logLock) {
				// The folder is made on each write so logging works before CheckFolders runs. The
				// lock covers this process only.
				Directory.CreateDirectory(logFolder);
				File.AppendAllText(Path.Combine(logFolder, "P3API.log"),
					DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + s + Environment.NewLine);
			}
		}

		public void WriteToLog(msgID id) {
			lock (logLock) {
				// The nested WriteToLog(string) takes logLock again. Monitor locks are reentrant,
				// so the same thread does not block, and the compare and the write stay under one
				// lock.
				if (id > highestID)
					highestID = id;
				WriteToLog(GetLogMessage(id));
			}
		}

		public msgID GetHighestErrorID() {
			return highestID;
		}

		/// <summary>
		/// Empty until a message ID is logged, because infoIDNone has no text.
		/// </summary>
		public string GetHighestErrorMessage() {
			return GetMessage(highestID);
		}
	}

	// Stored camera and lamp defaults for the IR laser locate and for the slide overview.
	public class InstrumentSettings
	{
		public InstrumentValues Values = new InstrumentValues();
		private string filename;

		public InstrumentSettings(string filename) {
			ReadXMLFile(filename);
		}

		/// <summary>
		/// filename is kept before reading, so Write targets this file even when the read throws. A
		/// missing file, or XML not matching InstrumentValues, throws to the caller.
		/// </summary>
		public void ReadXMLFile(string filename) {
			this.filename = filename;
			XmlSerializer ser = new XmlSerializer(typeof(InstrumentValues));
			using (FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read)) {
				Values = (InstrumentValues)ser.Deserialize(fs);
			}
		}

		public bool Write() {
			try {
				XmlSerializer ser = new XmlSerializer(typeof(InstrumentValues));
				// FileMode.Create truncates an existing file before writing. Any failure gives
				// false.
				using (FileStream fs = new FileStream(filename, FileMode.Create)) {
					ser.Serialize(fs, Values);
				}
				return true;
			} catch {
				return false;
			}
		}
	}

	// Root of InstrumentSettings.xml.
	[XmlRoot("InstrumentSettings")]
	public class InstrumentValues
	{
		/// <summary>
		/// An element missing from the file leaves these new objects in place, with all fields
		/// zero.
		/// </summary>
		public IRLocateSettings IRLocateDefaults = new IRLocateSettings();
		public OverviewSettings OverviewDefaults = new OverviewSettings();
	}

	public class IRLocateSettings
	{
		public int IRBias;
		public float BrightnessForObj2X;
		public int CameraGain;

		/// <summary>
		/// The argument order (gain, brightness, bias) differs from the field order. Callers pass
		/// by position.
		/// </summary>
		public void Set(int gain, float brightness, int irBias) {
			CameraGain = gain;
			BrightnessForObj2X = brightness;
			IRBias = irBias;
		}
	}

	public class OverviewSettings
	{
		public float BrightnessForObj2X;
		public int CameraGain;
		public int DiffuserPosition;

		public void Set(int gain, float brightness, int diffuserPosition) {
			CameraGain = gain;
			BrightnessForObj2X = brightness;
			DiffuserPosition = diffuserPosition;
		}
	}
}
