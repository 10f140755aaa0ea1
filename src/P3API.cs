/*
 * A Windows Forms user control that sits between the instrument managers and the main form. It
 * owns the hardware, file, image, container and capture-group managers and uses them for cap
 * pick-up and drop, laser cutting and capture, autofocus, tiled slide imaging, auto-document shots
 * and a small line-based script language. Anything the user sees is reached by looking up a public
 * method of the same name on the parent form through reflection and calling it. Long hardware jobs
 * start with a completion delegate that sets a flag field such as stageMoveDone or lensChangeDone.
 * The caller then polls that flag on the UI thread, pumping messages with Application.DoEvents.
 * Initialize must run before most calls, since it creates the container and capture-group managers
 * and the instrument settings; the stop flag, the auto-document snapshot list and the script
 * repeat buffer are shared fields used by these operations.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Threading;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CommonTypesParms;
using System.IO;
using System.Xml.Serialization;
using FileManager;
using ImageManager;
using HardwareManager;
using ContainerManager;
using CaptureGroupManager;
using System.Drawing.Imaging;

using ImageProcessing;

using Containers;

namespace P3API {
	/// <summary>
	/// The control's own label and progress bar form the progress panel that
	/// StartDisplayProgressBar shows in front of its siblings and StopDisplayProgressBar hides
	/// again.
	/// </summary>
	public class P3api : System.Windows.Forms.UserControl
	{
		//status and progress bar controls on P3api User Control
		private System.Windows.Forms.Label label1;
		/// <summary>
		/// Progress bar of the panel; each operation sets its Maximum, Minimum and Value in
		/// StartDisplayProgressBar, and it advances by its Step of 1.
		/// </summary>
		private System.Windows.Forms.ProgressBar progressBar1;
		/// <summary>
		/// Ticks every 200 ms and steps the bar once per tick; it runs only when
		/// StartDisplayProgressBar was given useTimer, and is stopped by StopDisplayProgressBar and
		/// FinishTiledImage.
		/// </summary>
		private System.Windows.Forms.Timer timer1;

		private System.ComponentModel.IContainer components;

	    /// <summary>
	    /// Autofocus parameters read from the hardware in Initialize. Autofocus, AutofocusFine and
	    /// FindFocus read indexes 0 to 9, so the array must hold at least ten values before any of
	    /// them runs.
	    /// </summary>
	    private float [] afParam;
		/// <summary>
		/// IR bias used by AutoLocateIRSpot when neither the caller nor the stored IR-locate
		/// defaults give a non-zero value.
		/// </summary>
		private const int  defaultBiasSetting = 30;
		/// <summary>
		/// Focus depth-of-field values filled by hardware.GetFocusDoF during Initialize.
		/// </summary>
		private float []  zDoF;

		/// <summary>
		/// Text of the progress panel. When it contains {0}, it is used as a format string with the
		/// bar's current value as {0} and its maximum as {1}.
		/// </summary>
		private string progressbarMessage = "";
		/// <summary>
		/// True when progressbarMessage contains {0}; each step then reformats the label with the
		/// new value.
		/// </summary>
		private bool displayProgressNumbers = false;

		/// <summary>
		/// A single dialog instance reused for every fading and non-fading message; Dispose
		/// releases it together with the control.
		/// </summary>
		private P3FadingDialog p3MsgDialog = new P3FadingDialog();

        /// <summary>
        /// Win32 GlobalMemoryStatus fills a MEMORYSTATUS structure with the machine's memory
        /// figures; CheckMemoryForImage reads its available physical memory.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GlobalMemoryStatus", SetLastError = true)]
        public static extern void GlobalMemoryStatus (ref MEMORYSTATUS lpBuffer);
		/// <summary>
		/// Form given to the constructor. The reflection wrappers below call ParentForm instead,
		/// which WinForms sets only once the control has been placed on a form.
		/// </summary>
		public System.Windows.Forms.Form mainFrame = null;

		/// <summary>
		/// Instrument settings, created in Initialize and reread in UserLogin. SetToDefaults,
		/// SaveDefaults and AutoLocateIRSpot read the IR-locate and overview defaults from it, so
		/// Initialize must run first.
		/// </summary>
		private FileManager.InstrumentSettings _instrSettings;
		/// <summary>
		/// Bytes per pixel that CheckMemoryForImage assumes when it estimates the memory an image
		/// needs.
		/// </summary>
		private int BytesPerPixel = 4;
		/// <summary>
		/// Selects which capture groups cutting and capturing act on. SetCutCaptureMode sets it,
		/// and it is passed on to the capture group when points are gathered.
		/// </summary>
		private lcmCutMode cutcaptureMode = lcmCutMode.lcmCutModeCommon;

		/// <summary>
		/// Stop flag. StopOperationNow sets it; MoveContainerThread clears it when it starts and
		/// checks it before the pick-up, before the drop and at the end.
		/// </summary>
		private bool stopHardwareOps = true;
		/// <summary>
		/// Set once the user has accepted the warning that some points lie outside the cap. If
		/// suppress2ndWarnDlg is passed, later cut or capture calls skip that dialog. Nothing in
		/// this class clears it.
		/// </summary>
		private bool _had1Warning = false;

		public bool IRSpotSizesOptionOpen = false;
		public UserControl userControlSelectROI1 = null;

		private bool DicEnabled = false;

		//stage motion done state checking
		private bool stageMoveDone = false;
		/// <summary>
		/// Set by ChangeLensDone when the hardware reports the lens change finished. Callers clear
		/// it before ChangeLens and then poll it with no timeout.
		/// </summary>
		private bool lensChangeDone = false;
		/// <summary>
		/// Whether an auto-scan window is open; it gates the auto-scan overlay and overview events
		/// and CheckAutoScanOpened.
		/// </summary>
		private bool _AutoScanOpened = false;
		private bool _LcmOnly = false;
		/// <summary>
		/// True after AutoLocateIRSpot finds the spot or SetStageOffsets stores the IR-locate
		/// offset. AutoLocateIRSpot resets it at start, and CaptureItems runs auto-location while
		/// it is false.
		/// </summary>
		private bool _irLocated = false;
		/// <summary>
		/// When true, TakeTiledImage moves to the slide centre and autofocuses once before
		/// scanning.
		/// </summary>
		private bool _afTracking = false;
		/// <summary>
		/// Demo mode, read from the comm settings file in the constructor. When true, most waits
		/// for stage and lens completion are skipped, and MoveContainerThread updates records
		/// without moving hardware.
		/// </summary>
		private bool simulate = false;

		public bool snapShooting = false;
		public bool usingTiledImageTempFile = false;

        //integrated hardware object that encapsulates the instrument
        public HardwareManager.hardwareManager hardware = new HardwareManager.hardwareManager();
		public FileManager.fileManager files = new FileManager.fileManager();
        /// <summary>
        /// Created in Initialize from the file manager and null until then. ActiveCapOnSlide checks
        /// for null; the other users expect Initialize to have run.
        /// </summary>
        public ContainerManager.containerManager container = null;
        public ImageManager.imageManager image = new ImageManager.imageManager();
        /// <summary>
        /// Created in Initialize with the hardware's UV enhanced-laser setting. UserLogin and
        /// UserLogoff call into it, so they need Initialize first.
        /// </summary>
        public CaptureGroupManager.captureGroupManager captureGroup = null;

		/// <summary>
		/// Number of open static image windows, kept by OpenStaticImage and ClosedStaticImage. The
		/// snapshot overlay event is raised only while it is above zero.
		/// </summary>
		private int StaticImagesOpened = 0;
		/// <summary>
		/// Last saved-focus slot moved to, -1 at start. Both SetSavedFocus overloads return early
		/// when asked for the same slot, so repeated moves within one area do not reload the focus.
		/// </summary>
		private int SavedFocusIndex = -1;

		//parameters and results of the container move
		private int _fromID;
		/// <summary>
		/// Inputs and results of MoveContainerThread. MoveContainer writes the inputs before the
		/// call and reads _errorstr and _moveContainerSuccess after it.
		/// </summary>
		private int _toID;
		private containerType _toType;
		private float _micronx;
		private float _microny;
		private string _errorstr;
		private bool _moveContainerSuccess;

		//helper class to keep track of snapshot locations between stage moves for auto-document feature
		private class SnapshotInfo {
			public float StageX;
			public float StageY;
			public float AreaWidth = 0;
			public float AreaHeight = 0;
			/// <summary>
			/// Offset of the shot from the cap centre (stage x minus cap x). AutoCapAfter adds it
			/// to the point where the cap was dropped to find the same spot on the cap.
			/// </summary>
			public float deltaX = 0;
			public float deltaY = 0;
			public objectiveID obj;
			/// <summary>
			/// Set once the "after" specimen shot for this location is taken, so a later pick-up
			/// does not take it again.
			/// </summary>
			public bool snapped = false;
			/// <summary>
			/// Sequence number used in the file names, taken from image.SuffixNumber when the entry
			/// is created.
			/// </summary>
			public int seq = 1;

			public SnapshotInfo(float curX, float curY, float dx, float dy, objectiveID oID, int seqnum) {
				StageX = curX;
				StageY = curY;
				deltaX = dx;
				deltaY = dy;
				obj = oID;
				seq = seqnum;
			}
		}


		/// <summary>
		/// SnapshotInfo entries for auto-document. CaptureItems adds them, AutoSpeAfter and
		/// AutoCapAfter read them, and AutoDocClear empties the list after an offload.
		/// </summary>
		private ArrayList		aSnapInfo = new ArrayList();

		/// <summary>
		/// ReadFile runs lines from the script file; RepeatSave runs them and also stores each one;
		/// RepeatRun replays the stored lines instead of reading the file.
		/// </summary>
		private enum RepeatMode { ReadFile, RepeatSave, RepeatRun };
		private enum SnapshotType { SpecBefore, SpecAfter, CapAfter};

		private RepeatMode		ScriptMode = RepeatMode.ReadFile;
		/// <summary>
		/// Number of replays still to run in RepeatRun mode.
		/// </summary>
		private int				RepeatLoops = 0;
		/// <summary>
		/// Index of the next stored line to replay. It starts at 1 because element 0 of
		/// RepeatCommands is the "repeat" line itself, stored in the same pass that switched to
		/// RepeatSave.
		/// </summary>
		private int				CurrentRepeatCommand = 1;
		private ArrayList		RepeatCommands = new ArrayList();

		/// <summary>
		/// Only the simulate flag is read from the comm settings file. A file that fails to
		/// deserialize leaves simulate false, but the FileStream opens before the try, so a missing
		/// file throws out of the constructor.
		/// </summary>
		public P3api(Form ownerFrame)
		{
			InitializeComponent();
			mainFrame = ownerFrame;

			//read comm port settings
			string p3commfile = files.GetXMLFilename(XMLFile.P3COMMSETTINGS, true);
			FileStream xmlFile = new FileStream( p3commfile, FileMode.Open);
			try
			{
				XmlSerializer ser;
				ser = new XmlSerializer(typeof(commPortSerializer));
				commPortSerializer val = (commPortSerializer)ser.Deserialize(xmlFile);
				xmlFile.Close();
				// Any non-zero value turns on demo mode.
				simulate = (val.simulate != 0);
			}
			catch
			{
				xmlFile.Close();
			}
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
					components.Dispose();
				// The message dialog is a plain field and not one of components, so it is disposed
				// by hand.
				p3MsgDialog.Dispose();
			}
			base.Dispose( disposing );
		}

		public bool AutoScanOpened {
			get {
				return _AutoScanOpened;
			}
			set {
				_AutoScanOpened = value;
			}
		}

		#region Control Initialization
		public bool IsDicEnabled() {
			return DicEnabled;
		}

		public void SetDicEnabled(bool enabled) {
			DicEnabled = enabled;
		}

		public bool LcmOnly {
			get {
				return _LcmOnly;
			}
			set {
				_LcmOnly = value;
			}
		}

		public bool IRLocated {
			get {
				return _irLocated;
			}
			set {
				_irLocated = value;
			}
		}
		public bool AFTracking {
			get {
				return _afTracking;
			}
			set {
				_afTracking =value;
			}
		}
		public InstrumentSettings StoredSettings {
			get {
				return _instrSettings;
			}
		}

		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(P3api));
			this.label1 = new System.Windows.Forms.Label();
			this.progressBar1 = new System.Windows.Forms.ProgressBar();
			this.timer1 = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.BackColor = System.Drawing.Color.FromArgb(((System.Byte)(224)), ((System.Byte)(224)), ((System.Byte)(224)));
			this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75F, ((System.Drawing.FontStyle)((System.Drawing.FontStyle.Bold | System.Drawing.FontStyle.Italic))), System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.label1.ForeColor = System.Drawing.SystemColors.ControlText;
			this.label1.Image = ((System.Drawing.Image)(resources.GetObject("label1.Image")));
			this.label1.Location = new System.Drawing.Point(20, 60);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(192, 45);
			this.label1.TabIndex = 0;
			this.label1.Text = "p3api";
			// 
			// progressBar1
			// 
			this.progressBar1.Location = new System.Drawing.Point(20, 24);
			this.progressBar1.Maximum = 20;
			this.progressBar1.Name = "progressBar1";
			this.progressBar1.Size = new System.Drawing.Size(192, 32);
			this.progressBar1.Step = 1;
			this.progressBar1.TabIndex = 1;
			// 
			// timer1
			// 
			this.timer1.Interval = 200;
			this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
			// 
			// P3api
			// 
			this.BackColor = System.Drawing.SystemColors.Control;
			this.BackgroundImage = ((System.Drawing.Image)(resources.GetObject("$this.BackgroundImage")));
			this.Controls.Add(this.progressBar1);
			this.Controls.Add(this.label1);
			this.Name = "P3api";
			this.Size = new System.Drawing.Size(232, 128);
			this.ResumeLayout(false);

		}

		#endregion

		/// <summary>
		/// Finds a method on the parent form for the reflection wrappers. With no parent form it
		/// returns null and Default flags, which every wrapper treats as "method not available".
		/// GetMethod with only a name finds public methods, instance or static, and throws if the
		/// name is overloaded, so each forwarded name must be unique on the form. The flags
		/// returned are passed on to Invoke by the callers.
		/// </summary>
		private System.Reflection.MethodInfo GetMethodInfoFromParentForm(string methodName, out System.Reflection.BindingFlags bf) {
			bf = System.Reflection.BindingFlags.Default;
			if (this.ParentForm == null)
				return null;
			Type objType = this.ParentForm.GetType();
			bf = System.Reflection.BindingFlags.DeclaredOnly | System.Reflection.BindingFlags.Static |
				  System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
			System.Reflection.MethodInfo mInfo = objType.GetMethod(methodName);
			return mInfo;
		}
		#region hardware CallBack functions

		/// <summary>
		/// Completion delegate for stage moves and cap pick-ups and drops. It only raises the flag,
		/// so the caller must clear stageMoveDone before it starts the move, or an old value ends
		/// the wait at once.
		/// </summary>
		private void MoveStageDone(hardwareState state) {
			stageMoveDone = true;
		}

		/// <summary>
		/// Completion delegate for cut and capture runs. It raises the same stageMoveDone flag, so
		/// the cut and capture wait loops reuse it, and then redraws the overlay.
		/// </summary>
		private void uvLcmDone(hardwareState state) {
			stageMoveDone = true;
			UpdateOverlay();
		}

		#endregion

		#region Slide Previous operation completed


		/// <summary>
		/// Hides the panel, logs s and deletes the temporary tile file. Opening the file for
		/// read-write with sharing first makes a file that is still locked throw before the delete;
		/// any error is swallowed and the file stays.
		/// </summary>
		private void FinishTiledImage(string s, string filename) {

			this.Visible = false;
			timer1.Stop();
			UpdateStatusBarLog(s, null, null, null);
			try {
				FileStream fs = File.Open(filename, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
				fs.Close();
				File.Delete(filename);
			} catch {
			}

		}

		#endregion

		#region Event Handlers

		private void timer1_Tick(object sender, System.EventArgs e) {
			progressBar1.PerformStep();
		}

		#endregion

		#region Delegate events for checking UpdateOverlay on static image

		public event UpdateOverlayEventHandler UpdateSnapOverlay;
		public event UpdateOverlayEventHandler UpdateAutoScanOverlay;
		public event UpdateOverlayEventHandler UpdateAutoScanOverview;

		#endregion

		#region User Control APIs

		// User login to P3api
		public bool UserLogin() {
			// Passes the login on to the file, capture-group and image managers, then rereads the
			// instrument settings from the per-user file. Always returns true.
			files.UserLogin();
			captureGroup.UserLogin();
			image.UserLogin();
			string filename = files.GetXMLFilename(XMLFile.INSTRSETTINGS, false);
			_instrSettings.ReadXMLFile(filename);

			return true;
		}

		// User logoff from P3api
		public bool UserLogoff() {
			// if there is an active cap before exit, offload it
			if (ActiveCapOnSlide() && hardware.CriticalState == hardwareCriticalState.hardwareCriticalStateNone)
				OffloadCap();

			files.UserLogoff();
			captureGroup.UserLogoff();
			image.UserLogoff();
			
			return true;
		}

		// Check if the software is in demo mode
		public bool Simulate() {
			return simulate;
		}

		// force app to stop current operation
		public void StopOperationNow() {
			// Only raises the flag; MoveContainerThread reads it, while the other operations stop
			// on the Esc key through DidUserAbortOperation.
			stopHardwareOps = true;
		}

		#endregion

		#region Overridden user control callbacks from instrument and others

		// update the status bar text in parent form
		public void UpdateStatusBarLog(string text1, string text2,
						string text3, string text4) {

			// Only the first non-null text is written to the log; for example (null, "b", "c",
			// null) logs "b". All four still go to the parent's status bar.
			if (text1 != null && files != null)
				files.errorLogger.WriteToLog(text1);
			else if (text2 != null)
				files.errorLogger.WriteToLog(text2);
			else if (text3 != null)
				files.errorLogger.WriteToLog(text3);
			else if (text4 != null)
				files.errorLogger.WriteToLog(text4);
			UpdateStatusBar(text1, text2, text3, text4);
		}

		/// <summary>
		/// Handles one heartbeat report on the UI thread. Focus updates, laser bypass checks and
		/// UV-cut completion are forwarded and return at once. Every other action is treated as an
		/// error: it is mapped to a message, the heartbeat is stopped, and then either the system
		/// is told to stop or the heartbeat is restarted.
		/// </summary>
		private void CheckHeartBeat(callbackAction action, laserStatus status) {
			float z;
			if (action == callbackAction.heartBeatFocusUpdate) {
				// The focus position is read from memory and passed on to the parent's focus
				// display.
				hardware.GetCurrentFocusPositionMem(out z, false);
				this.SetFocus(z);
				return;
			} else if (action == callbackAction.heartBeatLaserCheck) {
				CheckLaserBypassState(status);
				return;
			} else if (action == callbackAction.heartBeatCompleteUVCut) {
				SetCurrentCapInView(status.capInView);
				return;
			} else {
				string msg = "";
				bool fatalError = false;
				// A pump error shows its message but is not fatal. A laser comm error is fatal
				// only when the logger's highest error is a laser-ready timeout or a laser comm
				// error; otherwise no message is shown and the heartbeat restarts.
				switch (action) {
					case (callbackAction.heartBeatCCuDown):
						msg = GetMessage(msgID.errIDHeartBeatCCUCOMMDown);
						files.errorLogger.WriteToLog(msgID.errIDHeartBeatCCUCOMMDown);
						hardware.StopCCUHeartBeat();
						fatalError = true;
						break;
					case (callbackAction.heartBeatBlockUvShutter):
						msg = GetMessage(msgID.errIDHeartBeatCCUBlockShutter);
						files.errorLogger.WriteToLog(msgID.errIDHeartBeatCCUBlockShutter);
						hardware.StopCCUHeartBeat();
						fatalError = true;
						break;
					case (callbackAction.heartBeatCapError):
						msg = GetMessage(msgID.errIDHeartBeatCapError);
						files.errorLogger.WriteToLog(msgID.errIDHeartBeatCapError);
						hardware.StopCCUHeartBeat();
						fatalError = true;
						break;
					case (callbackAction.heartBeatPumpError):
						msg = GetMessage(msgID.errIDHeartBeatPumpBubble);
						files.errorLogger.WriteToLog(msgID.errIDHeartBeatPumpBubble);
						hardware.StopCCUHeartBeat();
						break;
					case (callbackAction.heartBeatLaserCommError):
						if (files.errorLogger.GetHighestErrorID() == msgID.errIDLaserReadyTimeout
							|| files.errorLogger.GetHighestErrorID() == msgID.errIDLaserCommError) {
							msg = files.errorLogger.GetHighestErrorMessage();
							hardware.StopCCUHeartBeat();
							fatalError = true;
						}
						break;
					default:
						msg = GetMessage(msgID.errIDHeartBeatUnknown);
						files.errorLogger.WriteToLog(msgID.errIDHeartBeatUnknown);
						hardware.StopCCUHeartBeat();
						fatalError = true;
						break;
				}

				// An empty message means the action produced nothing to show.
				if (msg != "") {
					MessageBox.Show(msg, "Instrument Error...", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}

				// Fatal path: raise the stop flag, kill the running hardware operation, log a
				// shutdown request and notify the parent with the capCenterview click. What the
				// parent does with that click is up to its UserControlClicks method.
				if (fatalError) {
					StopOperationNow();
					hardware.KillCurrentOperation();
					UpdateStatusBarLog("API:Heartbeat requesting system shutdown...", null, null, null);
					NotifyParentForm(userControlClicks.capCenterview, userControlTypes.buttonClick, 0);					
				} else
					hardware.RestartCCUHeartBeat();
			}
		}

		/// <summary>
		/// Delegate given to StartCCUHeartBeat. When called off the UI thread it marshals with
		/// Invoke, which blocks until CheckHeartBeat has finished, because the handler calls the
		/// form and shows message boxes. Reports are dropped while the control has no parent form.
		/// </summary>
		public void ccuHeartbeatCallback(callbackAction action, laserStatus status){
			if (this.ParentForm == null)
				return;

			if (this.ParentForm.InvokeRequired) {
				object [] args = new object [] {action, status};
				base.Invoke(new CommonTypesParms.heartbeatDelegate(this.CheckHeartBeat), args);
				return;
			}
			CheckHeartBeat(action, status);
		}

      public string GetMessage(msgID errID) {
         return files.errorLogger.GetMessage(errID);
      }

      public string GetLogMessage(msgID errID) {
         return files.errorLogger.GetLogMessage(errID);
      }

		public void WriteToLog(FileManager.msgID errID) {
			files.errorLogger.WriteToLog(errID);
		}

		public void WriteToLog(string s) {
			files.errorLogger.WriteToLog(s);
		}

		/// <summary>
		/// Converts a pixel on the video into a micron offset from the video centre and stores it
		/// as the given stage member. Example: with a 640 x 480 video, pixel (400, 240) gives
		/// offsets PixelToMicron(80) and PixelToMicron(0). Storing the IR-locate offset also marks
		/// the IR spot as located.
		/// </summary>
		public bool SetStageOffsets(hardwareMember offsetType, int pixelX, int pixelY) {

            int left, width, height, top;
            GetVideoDimensions(out top, out left, out width, out height);

            float micronX = hardware.PixelToMicron(pixelX - (width / 2));
            float micronY = hardware.PixelToMicron(pixelY - (height / 2));

			bool ret = hardware.SetStageMembers(offsetType, micronX, micronY, false);
			if (ret && offsetType == hardwareMember.stageIRLocateOffset)
				_irLocated = true;
			return ret;
		}

		/// <summary>
		/// Inverse of SetStageOffsets for the UV and IR offsets only; any other member gives false
		/// and (0, 0). The UV spot is the UV offset plus the cap offset. For UV the returned flag
		/// is that of the cap-offset read.
		/// </summary>
		public bool GetPixelPosition(hardwareMember offsetType, out int pixelX, out int pixelY) {
			pixelX = pixelY = 0;
			if (offsetType != hardwareMember.stageUVOffset &&
				offsetType != hardwareMember.stageIROffset) {
				return false;
			}

            int left, width, height, top;
            GetVideoDimensions(out top, out left, out width, out height);

			float micronX, micronY;
			string errstr;
			bool ret = hardware.GetStageMembers(offsetType, out micronX, out micronY, out errstr);

			if (offsetType == hardwareMember.stageUVOffset) {
				float xx, yy;
				ret = hardware.GetStageMembers(hardwareMember.stageCapOffset, out xx, out yy, out errstr);
				micronX += xx;
				micronY += yy;
			}
			// Microns back to pixels, shifted from centre-based to the video's top-left origin.
			pixelX = (int)hardware.MicronToPixel(micronX) + (width / 2);
			pixelY = (int)hardware.MicronToPixel(micronY) + (height / 2);

			return ret;

		}

		public void OpenStaticImage() {
			StaticImagesOpened++;
		}

		public void ClosedStaticImage() {
			StaticImagesOpened--;
		}

		/// <summary>
		/// Raises UpdateSnapOverlay while a static image window is open. With no subscriber the
		/// event is null and the call throws; the catch swallows that and any handler exception.
		/// </summary>
		public void UpdateOverlayOnStaticImages() {
			try {
				if (StaticImagesOpened > 0)
					UpdateSnapOverlay(this, null);
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Same pattern for the auto-scan overlay. Handlers receive null for both sender and
		/// arguments.
		/// </summary>
		public void UpdateOverlayOnAutoScan() {
			try {
				if (AutoScanOpened) {
					UpdateAutoScanOverlay(null, null);
				}
			} catch (Exception) {
			}
		}

		public void UpdateOverviewOnAutoScan() {
			try {
				if (AutoScanOpened) {
					UpdateAutoScanOverview(null, null);
				}
			} catch (Exception) {
			}
		}

		/// <summary>
		/// Optionally warns the user, and returns whether an auto-scan window is already open.
		/// </summary>
		public bool CheckAutoScanOpened(bool bDisplayMsg) {
			if (AutoScanOpened) {
				if (bDisplayMsg) {
					string rstring = "An AutoScanXT window is already opened, you cannot open another.";
					System.Windows.Forms.MessageBox.Show(rstring, "Open DrasazoXT AutoScanXT", MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}

			return AutoScanOpened;
		}

		#region Image Manager Functions
		#region Auto Document Functions

		/// <summary>
		/// The auto-document commands are carried out by parent methods of the same name; the
		/// result follows CallForm1Method's rules.
		/// </summary>
		public bool AutoScanOpenSavedImage() {
			return CallForm1Method("AutoScanOpenSavedImage", null);
		}
		public bool AutoScanSnapshotImage() {
			return CallForm1Method("AutoScanSnapshotImage", null);
		}
		public bool AutoScanTiledImage() {
			return CallForm1Method("AutoScanTiledImage", null);
		}
		#endregion Auto Document Functions

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public void UpdateStatusBar(string text1, string text2,
                     string text3, string text4)
        {
            // Packs the four texts for the parent's UpdateStatusBar; no logging happens on this
            // path.
            object[] objs = new object[4];
            objs[0] = text1;
            objs[1] = text2;
            objs[2] = text3;
            objs[3] = text4;
            CallForm1Method("UpdateStatusBar", objs);
        }

		/// <summary>
		/// Hands a key this control received to the parent's ProcessKeydata; nothing happens if the
		/// form has no such method.
		/// </summary>
		public void GiveKeyToMainform(System.Windows.Forms.Keys keydata) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("ProcessKeydata", out bind);
			object[] objs = new object[1];
			objs[0] = keydata;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		/// <summary>
		/// Asks the parent for the current video frame as a Bitmap of the given size;
		/// TakeTiledImageOfArea passes 0, 0. Returns null when the parent lacks the method, and
		/// logs and returns null when the call throws.
		/// </summary>
		public Bitmap SaveImage(int width, int height) {
			object[] objs = new object [2];
			objs[0] = width;
		    objs[1] = height;


		    try {
				System.Reflection.BindingFlags bind;
				System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("SaveImage", out bind);
				if (methInfo != null) {
					Bitmap bmap = (Bitmap)methInfo.Invoke(this.ParentForm, bind, null, objs, null);
					return bmap;
				}
				return null;
			}
			catch {
				UpdateStatusBarLog("Exception thrown by SaveImage", null, null, null);
				return null;
			}
		}

		/// <summary>
		/// Returns false when the parent lacks SaveImageToFile. Exceptions from the call are not
		/// caught here.
		/// </summary>
		public bool SaveImageToFile(string filename, int width, int height) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("SaveImageToFile", out bind);
			object[] objs = new object [3];
			objs[0] = filename;
			objs[1] = width;
			objs[2] = height;
			if (methInfo != null) {
				bool ret = (bool)methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				return ret;
			}
			return false;
		}

		/// <summary>
		/// Collects metadata for a saved image: slide and cap names and notes, scale, the stage
		/// point of the video's top-left corner, objective, overlay colours when the overlay is
		/// saved, and laser powers.
		/// </summary>
		public ImagePropValues GetImagePropValues() {
			float x, y;
            hardware.GetCurrentStagePositionFw(out x, out y, true);
			int slideId;
			container.GetSlideIDAtPosition(x, y, out slideId);

			ImagePropValues imProp = new ImagePropValues();
			imProp.slideId = slideId;
			containerLocation capLoc;
			if (slideId > 0 &&
				container.GetLCMContainer(slideId, out capLoc)) {
				imProp.slname = capLoc.name;
				imProp.slnotes = capLoc.Annotation;
			}

			if (container.ActiveCapOnSlide()) {
				// The container's active cap index is zero-based; image properties use a one-based
				// cap ID, with 0 meaning no active cap.
				imProp.capId = container.GetActiveCapIndex() + 1;
				if (container.GetContainer(imProp.capId,  containerType.containerTypeCap, out capLoc)) {
					imProp.capname = capLoc.name;
					imProp.capnotes = capLoc.Annotation;
				}
			} else
				imProp.capId = 0;

			int top, left, width, height;
			GetVideoDimensions(out top, out left, out width, out height);

			// Microns per pixel, taken from the conversion of one pixel.
			imProp.scale = hardware.PixelToMicron(1);

			// Moves from the stage centre to the corner by half the video size in microns. For
			// example, a 640-pixel-wide frame at 0.5 microns per pixel subtracts 160 from x.
			imProp.stagex = x - width * 0.5f * imProp.scale;
			imProp.stagey = y - height * 0.5f * imProp.scale;
			imProp.obj = hardware.CurrentObjective.ToString();
			if (image.SaveImageWithOverlay)
				imProp.cgcolors = captureGroup.GetDrawingItemColors();
			else
				imProp.cgcolors = null;

			int p1, p2, p3, duration;
			bool onoff;
			IRLaserSettings setting = IRLaserSettings.irSettingLaser;

			// Only the IR laser-setting preset is read. Both calls write duration, and only the
			// powers go into the string.
			hardware.GetIRSettings(setting, out p1, out p2, out duration);
			hardware.GetUVSettings(out p3, out duration, false, out onoff);
			string strfmt = "IR=[{0},{1}], UV=[{2}]";

			imProp.laserSets = String.Format(strfmt, p1, p2, p3);
            
			return imProp;
		}

		/// <summary>
		/// Reflection calls write ref and out results back into the argument array, so the two
		/// values are read from objs after Invoke. Without the method both stay 0 and false is
		/// returned. The first value is the focus measure that autofocus compares; the second is
		/// the brightness value.
		/// </summary>
		public bool GetFocusBrightness(out float focusValue, out float brightnessValue) {
			bool ret = false;
			focusValue = brightnessValue = 0;

			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetFocusBrightness", out bind);
			object[] objs = new object[2];
			objs[0] = focusValue;
			objs[1] = brightnessValue;
			if (methInfo != null) {
				ret = (bool)methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				focusValue = (float)objs[0];
				brightnessValue = (float)objs[1];
				return ret;
			}
			else
				return ret;
		}

		public void SetBrightness(float brightnessValue) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("SetBrightness", out bind);
			object[] objs = new object[1];
			objs[0] = brightnessValue;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		public void SetFocus(float focusValue) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("SetFocus", out bind);
			object[] objs = new object[1];
			objs[0] = focusValue;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		/// <summary>
		/// Polled by every wait loop. It returns true while the parent has recorded an Esc press.
		/// Callers call ClearEscapeKey after acting on it, and cut, capture and tiling clear it so
		/// that an earlier press does not stop them.
		/// </summary>
		public bool DidUserAbortOperation() {
			bool ret = false;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetEscapeKey", out bind);
			if (methInfo != null) {
				ret = (bool)methInfo.Invoke(this.ParentForm, bind, null, null, null);
				return ret;
			}
			else
				return ret;
		}

		public void ClearEscapeKey() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("ClearEscapeKey", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
		}

		/// <summary>
		/// Same out-parameter pattern; all four values stay 0 when the parent lacks the method.
		/// </summary>
		public void GetVideoSelectionPoints(out int startx, out int starty, out int endx, out int endy) {
			startx = starty = endx = endy = 0;

			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetVideoSelectionPoints", out bind);
			object[] objs = new object[4];
			objs[0] = startx;
			objs[1] = starty;
			objs[2] = endx;
			objs[3] = endy;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				startx = (int)objs[0];
				starty = (int)objs[1];
				endx = (int)objs[2];
				endy = (int)objs[3];
			}
		}

		/// <summary>
		/// A factor of 1 and zero offsets remain when the parent lacks GetZoomFactor.
		/// </summary>
		public void GetZoomFactor(out float factor, out float offsetx, out float offsety,
			out float videoOffsetx, out float videoOffsety) {
			factor = 1.0f;
			offsetx = offsety = videoOffsetx = videoOffsety = 0;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetZoomFactor", out bind);
			object[] objs = new object[5];
			objs[0] = factor;
			objs[1] = offsetx;
			objs[2] = offsety;
			objs[3] = videoOffsetx;
			objs[4] = videoOffsety;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				factor = (float)objs[0];
				offsetx = (float)objs[1];
				offsety = (float)objs[2];
				videoOffsetx = (float)objs[3];
				videoOffsety = (float)objs[4];
			}
		}

		/// <summary>
		/// Sends a click-style notification to the parent's UserControlClicks with a null fourth
		/// argument; the string the parent returns is dropped.
		/// </summary>
		public void NotifyParentForm(userControlClicks click, userControlTypes ut, object dvalue) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("UserControlClicks", out bind);
			object[] objs = new object[4];
			objs[0] = click;
			objs[1] = ut;
			objs[2] = dvalue;
			objs[3] = null;
			if (methInfo != null) {
				string ret = (string)methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		/// <summary>
		/// Same as above but passes a text parameter as the fourth argument.
		/// </summary>
		public void NotifyParentForm(userControlClicks click, userControlTypes ut, object dvalue, string param) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("UserControlClicks", out bind);
			object[] objs = new object[4];
			objs[0] = click;
			objs[1] = ut;
			objs[2] = dvalue;
			objs[3] = param;
			if (methInfo != null) {
				string ret = (string)methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		/// <summary>
		/// Looks the container up by name or by fromID, as the container manager decides.
		/// </summary>
		public bool GetCapLocationInfo(string name, int fromID, containerType type, out containerLocation capInfo) {
			return container.GetContainer(name, fromID, type, out capInfo);
		}

		/// <summary>
		/// Overload for callers that need only the cap and slide IDs.
		/// </summary>
		public bool GetCapSlideInfo(out int activeCapID, out int activeSlideID) {
			int xpos, ypos, width, height;
			return GetCapSlideInfo(out activeCapID, out activeSlideID, out xpos, out ypos, out width, out height);
		}

		/// <summary>
		/// The active cap and slide come from the parent form, not from the container manager. It
		/// returns false only when the parent lacks the method; callers treat an ID of -1 as
		/// "none".
		/// </summary>
		public bool GetCapSlideInfo(out int activeCapID, out int activeSlideID, out int xpos, out int ypos, out int width, out int height) {
			activeCapID = activeSlideID = xpos = ypos = width = height = 0;

			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetCapSlideInfo", out bind);
			object[] objs = new object[6];
			objs[0] = activeCapID;
			objs[1] = activeSlideID;
			objs[2] = xpos;
			objs[3] = ypos;
			objs[4] = width;
			objs[5] = height;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				activeCapID = (int)objs[0];
				activeSlideID = (int)objs[1];
				xpos = (int)objs[2];
				ypos = (int)objs[3];
				width = (int)objs[4];
				height= (int)objs[5];
			} else
				return false;
			return true;
		}

		public bool GetCapSlideInfoMicron(out int activeCapID, out int activeSlideID) {
			float xom, yom;
			int width, height;
			return GetCapSlideInfoMicron(out activeCapID, out activeSlideID, out xom, out yom, out width, out height);
		}

		/// <summary>
		/// Same as GetCapSlideInfo, but the position comes back in microns from the parent's
		/// GetCapSlideInfoMicron.
		/// </summary>
		public bool GetCapSlideInfoMicron(out int activeCapID, out int activeSlideID,
										  out float xom, out float yom, out int width, out int height) {
			activeCapID = activeSlideID = width = height = 0;
			xom = yom = 0;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetCapSlideInfoMicron", out bind);
			object[] objs = new object[6];
			objs[0] = activeCapID;
			objs[1] = activeSlideID;
			objs[2] = xom;
			objs[3] = yom;
			objs[4] = width;
			objs[5] = height;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				activeCapID = (int)objs[0];
				activeSlideID = (int)objs[1];
				xom = (float)objs[2];
				yom = (float)objs[3];
				width = (int)objs[4];
				height= (int)objs[5];
			} else
				return false;
			return true;
		}

		/// <summary>
		/// linearIncrements stays true and the numbers stay 0 when the parent lacks the method.
		/// </summary>
		public void GetBrightnessRange(out float min, out float max, out float currentvalue,
						out bool linearIncrements, out float delta) {
			min = max = currentvalue = delta = 0;
			linearIncrements = true;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetBrightnessRange", out bind);
			object[] objs = new object [5];
			objs[0] = min;
			objs[1] = max;
			objs[2] = currentvalue;
			objs[3] = linearIncrements;
			objs[4] = delta;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				min = (float)objs[0];
				max = (float)objs[1];
				currentvalue = (float)objs[2];
				linearIncrements = (bool)objs[3];
				delta = (float)objs[4];
			}
		}

		/// <summary>
		/// All four values stay 0 when the parent lacks GetGainRange.
		/// </summary>
		public void GetGainRange(out int min, out int max, out int curgain, out int delta) {
			min = max = curgain = delta = 0;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetGainRange", out bind);
			object[] objs = new object [4];
			objs[0] = min;
			objs[1] = max;
			objs[2] = curgain;
			objs[3] = delta;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				min = (int)objs[0];
				max = (int)objs[1];
				curgain = (int)objs[2];
				delta = (int)objs[3];
			}
		}

		public void SetGain(int gainValue) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("SetGain", out bind);
			object[] objs = new object[1];
			objs[0] = gainValue;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		/// <summary>
		/// The return value only tells whether the parent has the method; the setting itself comes
		/// back in bAuto.
		/// </summary>
		public bool GetWhiteBalance(out bool bAuto) {
			bAuto = false;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetWhiteBalance", out bind);
			object[] objs = new object[1];
			objs[0] = bAuto;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				bAuto = (bool)objs[0];
			} else
				return false;
			return true;
		}

		/// <summary>
		/// Live video size in pixels, as the parent reports it. Without the method all four stay 0,
		/// so centre offsets computed by callers become 0.
		/// </summary>
		public void GetVideoDimensions(out int top, out int left, out int width, out int height) {
			top = left = width = height = 0;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetVideoDimensions", out bind);
			object[] objs = new object[4];
			objs[0] = top;
			objs[1] = left;
			objs[2] = width;
			objs[3] = height;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				top = (int)objs[0];
				left = (int)objs[1];
				width = (int)objs[2];
				height = (int)objs[3];
			}
		}

		/// <summary>
		/// Field of view in microns for a given objective, from the first column of
		/// PixelsPerMicron. Both results carry the sign of the -1 factor: 640 pixels at 2 pixels
		/// per micron gives -320.
		/// </summary>
		public void GetVideoDimensions(objectiveID objUsed, out float micronHeight, out float micronWidth) {
			int left, width, height, top;
			GetVideoDimensions(out top, out left, out width, out height);
			micronWidth = -1 * width / (float)hardware.PixelsPerMicron[(int)objUsed, 0];
			micronHeight = -1 * height / (float)hardware.PixelsPerMicron[(int)objUsed, 0];
		}


		public bool SetVideoProperties(camVCDprops camprops) {
			object[] objs = new object[1];
			objs[0] = camprops;
			return CallForm1Method("SetVideoProperties", objs);
		}

		/// <summary>
		/// camprops is replaced by the value in objs[0] only when the parent call returns true.
		/// </summary>
		public bool GetVideoProperties(out camVCDprops camprops) {
			bool bret = true;
			camprops = new camVCDprops ();
			object[] objs = new object[1];
			objs[0] = camprops;
			if (bret = CallForm1Method("GetVideoProperties", objs))
				camprops = (camVCDprops)objs[0];
			return bret;
		}

		public bool GetDrawScale() {
			return CallForm1Method("GetDrawScale", null);
		}

		public bool GetCutControlLcmFirst() {
			return CallForm1Method("GetCutControlLcmFirst", null);
		}

		public bool MosaicEnabled() {
			return CallForm1Method("MosaicEnabled", null);
		}

		/// <summary>
		/// Same shape as the other forwards: one argument in the array and the parent's bool as the
		/// result.
		/// </summary>
		public bool EnableMosaic (bool MosaicOn) {
			object[] objs = new object[1];
			objs[0] = MosaicOn;
			return CallForm1Method("EnableMosaic", objs);
		}

		public bool SetMenuTrackball (bool TrackballOn) {
			object[] objs = new object[1];
			objs[0] = TrackballOn;
			return CallForm1Method("SetMenuTrackball", objs);
		}

		/// <summary>
		/// Passes the stitched tile file, the output name, the area origin and size in microns and
		/// the pixel-per-micron scale to the parent. Its result is discarded.
		/// </summary>
		public void AddImageOverlayAndMeta(string filenameIn, string filenameOut,
							float xs, float ys,
							float micronW, float micronH, float pixelpermicron) {
			object[] objs = new object[7];
			objs[0] = filenameIn;
			objs[1] = filenameOut;
			objs[2] = xs;
			objs[3] = ys;
			objs[4] = micronW;
			objs[5] = micronH;
			objs[6] = pixelpermicron;
			CallForm1Method("AddImageOverlayAndMeta", objs);
		}

		/// <summary>
		/// Overview canvas size and tile size in pixels; TakeTiledImage uses them for the stitched
		/// bitmap and for the size each frame is drawn at.
		/// </summary>
		public bool GetSlideOverviewInfo(out int imageW, out int imageH, out int tileW, out int tileH) {
			bool bret = true;
			imageW = imageH = tileW = tileH = 0;
			object[] objs = new object[4];
			objs[0] = imageW;
			objs[1] = imageH;
			objs[2] = tileW;
			objs[3] = tileH;
			if (bret = CallForm1Method("GetSlideOverviewInfo", objs)) {
				imageW = (int)objs[0];
				imageH = (int)objs[1];
				tileW = (int)objs[2];
				tileH = (int)objs[3];
			}
			return bret;
		}

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public void UpdateOverlay() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("UpdateOverlay", out bind);
			object[] objs = new object[4];
			objs[0] = -1;
			objs[1] = 0;
			objs[2] = 0;
			objs[3] = Color.Black;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void GetDrawingTool(out drawingTool tool) {
			tool = drawingTool.DrawingOff;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetDrawingTool", out bind);
			object[] objs = new object[1];
			objs[0] = tool;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				tool = (drawingTool)objs[0];
			}
		}

		/// <summary>
		/// The argument is overwritten, so the parent always receives optionsForm whatever the
		/// caller passes.
		/// </summary>
		public void DisplayOptions(userControlTypes usercontrol) {
			usercontrol = userControlTypes.optionsForm;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("DisplayOptions", out bind);
			object[] objs = new object[1];
			objs[0] = usercontrol;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		/// <summary>
		/// The parent performs the cap placement; MoveOffloadCapToSlide and the loadcap script
		/// command go through here.
		/// </summary>
		public bool PlaceCap() {
			return CallForm1Method("PlaceCap", null);
		}

		public void OffloadCap() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("OffloadCap", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
		}

		/// <summary>
		/// Hides Control.Update. A call through a P3api reference goes to the parent form's Update,
		/// while a call through a Control reference still repaints this control.
		/// </summary>
		public void Update() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("Update", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
		}


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public void CaptureItems() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("CaptureItems", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
		}

		/// <summary>
		/// Called by CheckHeartBeat when the heartbeat reports a laser check.
		/// </summary>
		public bool CheckLaserBypassState(laserStatus lstatus) {
			object[] objs = new object[1];
			objs[0] = lstatus;
			return CallForm1Method("CheckLaserBypassState", objs);
		}

		public bool SetCurrentCapInView(bool inView) {
			object[] objs = new object[1];
			objs[0] = inView;
			return CallForm1Method("SetCurrentCapInView", objs);
		}

		public bool SetCurrentCapOnSlide(bool onSlide) {
			object[] objs = new object[1];
			objs[0] = onSlide;
			return CallForm1Method("SetCurrentCapOnSlide", objs);
		}


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public void CutItems() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("CutItems", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
		}

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public void MoveItemsToGroup(int newgroup, int oldgroup, int newItemIndex) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("MoveItemsToGroup", out bind);
			object[] objs = new object[3];
			objs[0] = newgroup;
			objs[1] = oldgroup;
			objs[2] = newItemIndex;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		/// <summary>
		/// The clearmarkup script command passes -1, -1 here after selecting with the same values.
		/// </summary>
		public void DeleteItemsInGroup(int newGroupIndex, int newItemIndex) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("DeleteItemsInGroup", out bind);
			object[] objs = new object[2];
			objs[0] = newGroupIndex;
			objs[1] = newItemIndex;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void SelectItemsInGroup(int newGroup, int newItemIndex) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("SelectItemsInGroup", out bind);
			object[] objs = new object[2];
			objs[0] = newGroup;
			objs[1] = newItemIndex;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void UnselectItemsInGroup(int newGroup, int newItemIndex) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("UnselectItemsInGroup", out bind);
			object[] objs = new object[2];
			objs[0] = newGroup;
			objs[1] = newItemIndex;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void PasteItemsToGroup(int newGroupIndex, int newItemIndex) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("PasteItemsToGroup", out bind);
			object[] objs = new object[2];
			objs[0] = newGroupIndex;
			objs[1] = newItemIndex;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void RelocateItemsInGroup(int newGroupIndex, int newItemIndex) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("RelocateItemsInGroup", out bind);
			object[] objs = new object[2];
			objs[0] = newGroupIndex;
			objs[1] = newItemIndex;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void SetVideoSelectionPoints(int startx,int starty, int endx, int endy) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("SetVideoSelectionPoints", out bind);
			object[] objs = new object[4];
			objs[0] = startx;
			objs[1] = starty;
			objs[2] = endx;
			objs[3] = endy;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		/// <summary>
		/// Returns true even when the parent lacks ClearOverlay; StopVideo and StartVideo below do
		/// the same.
		/// </summary>
		public bool ClearOverlay() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("ClearOverlay", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
			return true;
		}

		public bool StopVideo() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("StopVideo", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
			return true;
		}

		public bool StartVideo() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("StartVideo", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
			return true;
		}


		public void ChangeFocus(float focusChange) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("ChangeFocus", out bind);
			object[] objs = new object[1];
			objs[0] = focusChange;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		public bool GrabVideoFrame(float snapBrightness, float curBrightness) {
			object[] objs = new object[2];
			objs[0] = snapBrightness;
			objs[1] = curBrightness;
			return CallForm1Method("GrabVideoFrame", objs);
		}

		/// <summary>
		/// The parent method is called RefreshPropertygrid, not the wrapper's name.
		/// </summary>
		public bool RefreshForm1Propertygrid( Type UpdateType ) {
			object[] objs = new object[1];
			objs[0] = UpdateType;
			return CallForm1Method("RefreshPropertygrid", objs);
		}

		/// <summary>
		/// Generic forward for parent methods that return bool. Arguments go in os, and Invoke
		/// writes any ref or out results back into that array; GetSlideOverviewInfo,
		/// GetVideoProperties and SetAutoBrightness read their outputs from there. With no parent
		/// form it returns false.
		/// </summary>
		public bool CallForm1Method(string methodstr, object [] os) {
			if (this.ParentForm == null)
				return false;
			bool bret = true;
			try {
				System.Reflection.BindingFlags bind;
				System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm(methodstr, out bind);
				if (methInfo != null) {
					// Returns true when the parent has no such method; it is false when the
					// parent returns false. An exception is logged and gives false.
					bret = (bool)methInfo.Invoke(this.ParentForm, bind, null, os, null);
				}
			}
			catch {
				UpdateStatusBarLog("Exception thrown by " + methodstr, null, null, null);
				bret = false;
			}
			return bret;
		}


		public bool IsAviRunning() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("IsAviRunning", out bind);
			bool ret = false;
			if (methInfo != null) {
				ret = (bool)methInfo.Invoke(this.ParentForm, bind, null, null, null);
			}
			return ret;
		}

		public void DisplayStaticImage(string filename) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("DisplayStaticImage", out bind);
			object[] objs = new object[1];
			objs[0] = filename;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);

		}

		/// <summary>
		/// Returns true whenever the parent has the method; the click position and button are
		/// whatever the parent writes into the three outputs.
		/// </summary>
		public bool GetNextMouseClick(out int clickedX, out int clickedY, out int button) {
			clickedX = clickedY = button = 0;
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GetNextMouseClick", out bind);
			object [] objs = new object[3];
			objs[0] = clickedX;
			objs[1] = clickedY;
			objs[2] = button;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
				clickedX = (int)objs[0];
				clickedY = (int)objs[1];
				button = (int)objs[2];
				return true;
			}
			return false;
		}


        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public void UpdateOverview() {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("UpdateOverview", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
		}

		public void ReleaseOverview(int slidenum) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("ReleaseOverview", out bind);
			object[] objs = new object[1];
			objs[0] = slidenum;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		/// <summary>
		/// ParentForm is dereferenced before the lookup, so this wrapper needs a parent form,
		/// unlike the others.
		/// </summary>
		public void UpdateSelectControl() {
			Type objType = this.ParentForm.GetType();
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("UpdateSelectControl", out bind);
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, null, null);
		}

		public void UpdateHighlightedItem(int cgIndex, int itemIndex) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("UpdateHighlightedItem", out bind);
			object[] objs = new object[2];
			objs[0] = cgIndex;
			objs[1] = itemIndex;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void DrawCircleOnOverlay(int pixelx, int pixely, System.Drawing.Color c, float micronRadius) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("DrawCircleOnOverlay", out bind);
			object[] objs = new object[4];
			objs[0] = pixelx;
			objs[1] = pixely;
			objs[2] = c;
			objs[3] = micronRadius;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);

		}

		public void DrawSpotLocationIR(int pixelx, int pixely) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("DrawSpotLocationIR", out bind);
			object[] objs = new object[2];
			objs[0] = pixelx;
			objs[1] = pixely;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}

		public void DrawSpotLocationUV(int pixelx, int pixely) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("DrawSpotLocationUV", out bind);
			object[] objs = new object[2];
			objs[0] = pixelx;
			objs[1] = pixely;
			if (methInfo != null)
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
		}
		#endregion
		#endregion // Image Manager functions

		#region Instrument and Software Initialize functions

		/// <summary>
		/// Builds the managers in the order their dependencies need: settings, container (needs
		/// files), hardware (needs files and container), capture group (needs the hardware's UV
		/// laser flag), image, then capture-group setup (needs the container's cap count). The
		/// first step that fails returns false with its error and leaves the later managers
		/// uninitialized. The heartbeat starts only when all steps succeed.
		/// </summary>
		public bool Initialize(bool doHome, out string errorstr) {
			string filename = files.GetXMLFilename(XMLFile.INSTRSETTINGS, false);
			_instrSettings = new FileManager.InstrumentSettings(filename);

			errorstr = "";

			container = new ContainerManager.containerManager(files);
			if(!container.Initialize(out errorstr)) {
				return false;
			}

			hardware.fileMgr = files;
			hardware.container = container;
			// doHome is passed on to hardware.Initialize through this field.
			hardware.bDoHome = doHome;

			if (!hardware.Initialize(out errorstr)) {
				return false;
			}

			captureGroup = new captureGroupManager(hardware.uvEnhancedLaser);

			// Focus and autofocus parameters are cached here for Autofocus and FindFocus.
			hardware.GetFocusDoF(out zDoF);
			hardware.GetAutofocusParam(out afParam);

            image.files = files;
            if (!image.Initialize(out errorstr)) {
                return false;
            }

			// Caps are enabled only when the container defines at least one cap location.
			captureGroup.CapsEnabled = (container.GetTotalCapLocations() > 0);
			captureGroup.files = files;

			if (!captureGroup.Initialize(out errorstr)) {
				return false;
			}

			files.CheckFolders();

            // From here on, heartbeat reports arrive through ccuHeartbeatCallback.
            hardware.StartCCUHeartBeat(new heartbeatDelegate(ccuHeartbeatCallback));
			UpdateStatusBarLog("System initialized.", null, null, null); 

			return true;
		}

		/// <summary>
		/// Offloads an active cap when the hardware is in no critical state, parks the stage at the
		/// load position, and then shuts down hardware, container, image, capture group and files
		/// in that order. A failed load move only records its message. A failing manager returns
		/// false at once, so the managers after it are not shut down.
		/// </summary>
		public bool Shutdown(out string errorString) {

			errorString = "";
			files.SetApplicationFolder();

			if (ActiveCapOnSlide() && hardware.CriticalState == hardwareCriticalState.hardwareCriticalStateNone)
				OffloadCap();

			string errstr;
			if (!MoveStageToLoadPosition(out errstr))
				errorString = errstr;
			UpdateStatusBarLog("System shutting down...", null, null, null);

			if (!hardware.Shutdown(out errstr)) {
				errorString = errstr;
				return false;
			}

			if (!container.Shutdown(out errstr)) {
				errorString = errstr;
				return false;
			}

			if (!image.Shutdown(out errstr)) {
				errorString = errstr;
				return false;
			}

			if (!captureGroup.Shutdown(out errstr)) {
				errorString = errstr;
				return false;
			}

			files.Shutdown();
			UpdateStatusBarLog("System shutdown completed.\r\n\r\n", null, null, null);
			return true;
		}

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA1806:DoNotIgnoreMethodResults", MessageId = "System.Windows.Forms.MessageBox.Show(System.String)")]
        public void PickUpCapWeight() {
			if (ActiveCapOnSlide()){
				MessageBox.Show(GetMessage(msgID.errIDCapOnWeight));
				return;
			}

			string rstring = GetMessage(msgID.errIDWeightAdjust);
			if (System.Windows.Forms.MessageBox.Show(rstring, "Pick-up Cap Weight",
				MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
				== DialogResult.Cancel) {
				return;
			}

			float curX, curY;
			// The current view is remembered so the stage can come back to it after the pick-up.
			hardware.GetCurrentStagePositionEx(out curX, out curY, true, true);

			string errstr;
			MoveCapWeight(true, out errstr);

			string error = "";
			int slideID;
			container.GetSlideIDAtPosition(curX, curY, out slideID);

			float slideX, slideWidth, slideY, slideHeight;
			if (slideID > 0) {
				hardware.container.GetSlideInfo(slideID, out slideX, out slideY, out slideWidth, out slideHeight);
				hardware.SetStageRegionInfo(slideID, slideX, slideWidth, slideY, slideHeight, out error);
			} else
				hardware.SetStageRegionInfo(curX, curY, out error);

			hardware.MoveStage(stageMoveType.stageMoveTypeToFOV, curX, curY, null, out errstr, true, true);
		}

		/// <summary>
		/// Picks up the cap weight (bGetWeight true) or drops it at its stored location. The
		/// trackball is off during the move and turned back on only if it was on. Returns whether
		/// the hardware accepted the move.
		/// </summary>
		public bool MoveCapWeight(bool bGetWeight, out string errorstr) {
			bool bTrackball;
			bool bStop = false;
			errorstr = "";
			bool adjXY = true;

			float micronx, microny;

            containerLocation capInfo = new containerLocation();
            if (!container.GetLocation(containerPosition.containerPosCapWeight, out capInfo)) {
                errorstr = GetMessage(msgID.errIDCapLocationInfo);
				return false;
			}

			micronx = capInfo.currentLocationX;
			microny = capInfo.currentLocationY;

			if (!hardware.SetTrackball(false, out bTrackball))
				return false;

			instrumentDelegate del = new instrumentDelegate(MoveStageDone);

			float offset = 20000;
			// Sets a 40,000-micron square region given as high corner plus size, the same form
			// used for slides. With the corner 20,000 microns past the weight in x and y, the
			// square is centred on the weight.
			hardware.SetStageRegionInfo(0, micronx + offset, 2 * offset, microny + offset, 2 * offset, out errorstr);

			if (bGetWeight)
				bStop = hardware.PickupContainer(micronx, microny, adjXY, true, del, out errorstr);
			else
				bStop = hardware.DropContainer(micronx, microny, adjXY, true, del, out errorstr);

			// Waits only if the move started, with no timeout, pumping messages while the hardware
			// thread runs.
			while (bStop && hardware.ThreadRunning()) {
				Thread.Sleep(100);
				Application.DoEvents();
			}
			if (bTrackball)
				hardware.SetTrackball(true, null);

			return bStop;
		}

		/// <summary>
		/// Moves cap fromID to destination toID of type toType, adding (micronx, microny) to the
		/// destination point. The result says whether the move succeeded, and errorstr carries the
		/// reason when it did not, including exception messages.
		/// </summary>
		public bool MoveContainer(int fromID, int toID, containerType toType, float micronx, float microny, out string errorstr) {

			Cursor.Current = Cursors.WaitCursor;
			errorstr = "";

			if (hardware.GetMovingContainer(true)) {
				errorstr = "Operation cancelled as a cap is being moved.";
				UpdateStatusBarLog(errorstr, null, null, null);
				Cursor.Current = Cursors.Default;
				return false;
			}

            try
            {
                _fromID = fromID;
                // Parameters go to the move through fields, so only one MoveContainer may run at
                // a time; GetMovingContainer above rejects a second call (one made from a UI event
                // that the move pumps) and SetMovingContainer(false) below clears that state.
                _toID = toID;
                _toType = toType;
                _micronx = micronx;
                _microny = microny;
                // The move runs on this (the UI) thread: it calls form and video methods, and it
                // pumps UI messages itself while the stage moves.
                MoveContainerThread();
            }
            catch (Exception exc)
            {
                _errorstr = exc.Message;
                _moveContainerSuccess = false;
            }

			// The move's outcome is copied out of the shared fields once the call returns or
			// throws.
			errorstr = _errorstr;
			hardware.SetMovingContainer(false);
			Cursor.Current = Cursors.Default;
			return _moveContainerSuccess;
		}

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        private void MoveContainerThread() {
            _moveContainerSuccess = true;
            _errorstr = "";
            // The move clears the stop flag when it starts, so a StopOperationNow call made
            // before this line has no effect on this move.
            stopHardwareOps = false;

            ushort step = 0;
            string err;
            bool toSlide = _toType == containerType.containerTypeSlide ||
                            _toType == containerType.containerTypeSlideHolder;
            if (_toType == containerType.containerTypeOffload)
                UpdateStatusBarLog("Offloading cap...", null, null, null);
            else if (toSlide)
                UpdateStatusBarLog("Placing cap...", null, null, null);


            containerLocation fromLoc = new containerLocation();
            // A missing cap record ends the move before any hardware is used.
            if (!container.GetContainer("", _fromID, containerType.containerTypeCap, out fromLoc)) {
                _errorstr = GetMessage(msgID.errIDCapNotLoaded);
                UpdateStatusBarLog("Error placing cap: no cap loaded.", null, null, null);
                _moveContainerSuccess = false;
                return;
            }

            // use the current x,y of the "from" location, instead of 0,0
            // which is just its default, so that move will work with non-snap pick-up

            float xPickup, yPickup;
            xPickup = fromLoc.currentLocationX;
            yPickup = fromLoc.currentLocationY;

            bool bTrackball;
            // A trackball failure ends the move without an error message.
            if (!hardware.SetTrackball(false, out bTrackball)) {
                _moveContainerSuccess = false;
                return;
            }

            // Changes to an objective that clears the stage at the pick-up point and, for an
            // offload, at the destination.
            CheckCurrentLensOKAtPoint(xPickup, yPickup, true);
            if (_toType == containerType.containerTypeOffload) {
                CheckDestination(_toID, _toType, true);
            }

            bool focusMove = false;
            float curFocus = 500;
            // Reports whether focus had to move because the path crosses regions; curFocus, 500
            // unless the hardware changes it, is restored after the drop.
            focusMove = hardware.StageCrossRegionFocusMove(xPickup, yPickup, ref curFocus);

            // Video stays off through the pick-up and drop; every return after this point starts
            // it again.
            StopVideo();
            instrumentDelegate del = new instrumentDelegate(MoveStageDone);
            // Skipped when stopped or simulating; step then stays 0 unless simulating.
            if (!stopHardwareOps && !simulate) {
                if (!hardware.PickupContainer(xPickup, yPickup, false, fromLoc.WeightOn, del, out _errorstr)) {
                    _errorstr = GetMessage(msgID.errIDHWError);
                    UpdateStatusBarLog("Error with stage move.", null, null, null);
                    StartVideo();
                    _moveContainerSuccess = false;
                    return;
                }
                UpdateStatusBarLog(String.Format("Pick-up container from [{0}, {1}]...", xPickup, yPickup), null, null, null);
                // Polls the hardware thread with no timeout while pumping messages; the completion
                // delegate's flag is not used in this wait.
                while (hardware.ThreadRunning()) {
                    System.Threading.Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
                step = 3;
            }
            if (simulate)
                step = 3;

            // pick-up done: if AutoDoc, take specimen after snapshots
            if (image.AutoDoc)
                AutoSpeAfter();

            float xMove = xPickup, yMove = yPickup;
            containerLocation toLoc = new containerLocation();
            // A slide drop starts from the slide's low corner plus its left and top offsets,
            // because the stored location is the slide's high corner.
            if (toSlide) {
                if (!container.GetContainer("", _toID, _toType, out toLoc)) {
                    err = GetMessage(msgID.errIDContainerNotFound);
                    _errorstr = String.Format(err, "slide");
                    UpdateStatusBarLog("Error slide not found.", null, null, null);
                    StartVideo();
                    _moveContainerSuccess = false;
                    return;
                }

                xMove = toLoc.currentLocationX;
                yMove = toLoc.currentLocationY;

                xMove = xMove - toLoc.width + toLoc.slideOffsetLeft;
                yMove = yMove - toLoc.height + toLoc.slideOffsetTop;
            } else if (_toType == containerType.containerTypeOffload) {
                float width, height, diameter;
                // For an offload the point comes from GetCoordinates; GetContainer only confirms
                // that the position exists and fills toLoc.
                container.GetCoordinates(_toType, _toID, out xMove, out yMove, out width, out height, out diameter);
                if (!container.GetContainer("", _toID, _toType, out toLoc)) {
                    err = GetMessage(msgID.errIDContainerNotFound);
                    _errorstr = String.Format(err, "offload position " + _toID);
                    UpdateStatusBarLog("Error offload position not found.", null, null, null);
                    StartVideo();
                    _moveContainerSuccess = false;
                    return;
                }
            }

            // apply micron offset passed from overview for mosaic tiles
            xMove = xMove + _micronx;
            yMove = yMove + _microny;

            // check to see if cap is being moved to a place that would go up against 
            // or beyond an edge of the specified slide.
            float moveX = xMove;
            float moveY = yMove;
            float fromRight, fromLeft, fromBottom;
            if (toSlide) {
                float fromTop;
                container.GetLCMOffsets(_toID, out fromTop, out fromBottom, out fromLeft, out fromRight, true);
                // Keeps the whole cap radius inside the slide's usable area. minX is the largest x
                // allowed and maxX the smallest, because slides extend toward lower coordinates
                // from the stored corner. Example: corner x 50,000, fromRight 1,000 and radius
                // 3,000 give an upper limit of 46,000, so a requested 48,000 drops at 46,000.
                float minX = toLoc.currentLocationX - fromRight - fromLoc.radius;
                float minY = toLoc.currentLocationY - fromBottom - fromLoc.radius;
                float maxX = (toLoc.currentLocationX - toLoc.width + fromLeft + fromLoc.radius);
                float maxY = (toLoc.currentLocationY - toLoc.height + fromTop + fromLoc.radius);
                // Above minX gives minX, below maxX gives maxX, otherwise the value is unchanged;
                // y works the same way.
                moveX = moveX > minX ? minX : moveX < maxX ? maxX : moveX;
                moveY = moveY > minY ? minY : moveY < maxY ? maxY : moveY;
            }

            if (!stopHardwareOps && !simulate) {
                if (!hardware.DropContainer(moveX, moveY, false, fromLoc.WeightOn, del, out _errorstr)) {
                    _errorstr = GetMessage(msgID.errIDHWError);
                    UpdateStatusBarLog("Error with stage move.", null, null, null);
                    StartVideo();
                    _moveContainerSuccess = false;
                    return;
                }
                UpdateStatusBarLog(String.Format("Drop container on [{0}, {1}]...", moveX, moveY), null, null, null);
                while (hardware.ThreadRunning()) {
                    System.Threading.Thread.Sleep(100);
                    System.Windows.Forms.Application.DoEvents();
                }
				step = 6;
            }
            // When clamping changed the point, the stage then moves on to the requested point; the
            // cap record keeps the clamped one.
            if (xMove != moveX || yMove != moveY) {
                hardware.MoveStage(stageMoveType.stageMoveTypeToPoint, xMove, yMove, null, out _errorstr, true, true);
				UpdateStatusBarLog(String.Format("Move stage to [{0}, {1}]...", xMove, yMove), null, null, null);
			}
            if (simulate)
                step = 6;

            // Focus goes back to the value saved when the move crossed regions.
            if (focusMove)
                hardware.SetFocusEx(curFocus, true, false);

            // now do any updates to information and cap location logs
            if (step >= 6) {
                // save starting point
                fromLoc.position = toLoc.position;
                // The cap record takes the destination's position and the clamped drop point, not
                // the requested one.
                fromLoc.currentLocationX = moveX;
                fromLoc.currentLocationY = moveY;
                container.SetContainer(fromLoc.name, _fromID, containerType.containerTypeCap, fromLoc);

                captureGroup.SetCutCapturedStatusAllGrpsItems(-1, true); //all items have not been cutted
            }

            // if we just dropped a cap into position, AND autodoc is set then take after shot of cap location
            if (_toType == containerType.containerTypeOffload && image.AutoDoc) {
                // After-shots of the cap need entries from an earlier capture. Two autofocus
                // passes, with one-second pauses around them, come first.
                if (aSnapInfo.Count > 0) {
                    System.Threading.Thread.Sleep(1000);
                    Autofocus();
                    Autofocus();
                    System.Threading.Thread.Sleep(1000);

                    AutoCapAfter(moveX, moveY, fromLoc);
                }
            }

            // Loads the saved focus for the offload area or for the last viewed position; the
            // latter also restores an objective saved before an automatic lens change.
            SetSavedFocus(_toType == containerType.containerTypeOffload ? 
									savedFocusIndex.savedFocusOffloaded : 
									savedFocusIndex.savedFocusLastPosition);

            if (_toType == containerType.containerTypeOffload && image.AutoDoc)
                AutoDocClear();

            if (bTrackball)
                hardware.SetTrackball(true, null);

            // A stop request turns the move into a failure here, after the records, focus and
            // trackball have already been updated.
            if (stopHardwareOps) {
                _errorstr = GetMessage(msgID.errIDOperationAborted);
                UpdateStatusBarLog(_errorstr, null, null, null);
                StartVideo();
                _moveContainerSuccess = false;
                return;
            }

            StartVideo();
            string statmsg;
            // After a slide drop the IR spot is located again with the cap in place. A failure
            // marks the move failed, but the status and cap position updates below still run.
            if (toSlide && !AutoLocateIRSpot(0, true, out statmsg)) {
                _errorstr = statmsg;
                UpdateStatusBarLog("Autolocate IR failed.", null, null, null);
                StartVideo();
                _moveContainerSuccess = false;
            }

            if (_toType == containerType.containerTypeOffload) {
                ClearOverlay();
                err = "Cap {0} has been offloaded.";
                UpdateStatusBarLog(String.Format(err, _fromID), null, null, null);

                // The report gathers the cap's container information and the capture groups and is
                // written to the file the file manager names.
                ContainerReportInfo reportInfo = new ContainerReportInfo();
                container.GetContainerReportInfo(_fromID, containerType.containerTypeCap, reportInfo);
                captureGroup.GetCaptureGroupsInfo(reportInfo.CaptureGroups);

                string filename = files.GetCapReportFilename();
                files.WriteCapReport(filename, reportInfo);

                err = "Cap {0} interaction report has been written.";
                UpdateStatusBarLog(String.Format(err, _fromID), null, null, null);
                // After an offload the stored cap position becomes (-1, -1); a slide drop stores
                // the clamped point instead.
                hardware.SetStageCapPosition(-1, -1);
            } else if (toSlide) {
                err = "Cap {0} placed on slide {1} [{2},{3}].";
                UpdateStatusBarLog(String.Format(err, _fromID, _toID, moveX, moveY), null, null, null);
                hardware.SetStageCapPosition(moveX, moveY);
            }
            SetCurrentCapOnSlide(toSlide);
        }

		/// <summary>
		/// Container type under the current stage point as an int, or -1 when the position cannot
		/// be read or no container is there.
		/// </summary>
		public int GetCurrentStageRegionType() {
			int ret = -1;
			float x, y;
			if (hardware.GetCurrentStagePositionEx(out x, out y, true, false)) {
                containerLocation capLoc = new containerLocation();
                if (container.GetLocationAtPoint(x, y, out capLoc)) {
                    ret = (int)(capLoc.type);
                }
			}
			return ret;
		}

		/// <summary>
		/// Same lookup as above but returns the container's position, or containerPosNone.
		/// </summary>
		public containerPosition GetCurrentStagePosition() {
			containerPosition pos = containerPosition.containerPosNone;
			float x, y;
			if (hardware.GetCurrentStagePositionEx(out x, out y, true, false)) {
                containerLocation capLoc = new containerLocation();
                if (container.GetLocationAtPoint(x ,y, out capLoc)) {
					pos = capLoc.position;
				}
			}
			return pos;
		}

		/// <summary>
		/// Offers to start the fluorescence device when the hardware reports it is not initialized,
		/// using built-in text when the message table has none. Always returns true; an
		/// initialization error comes back only in errormsg.
		/// </summary>
		public bool CheckFluorInitialized(out string errormsg) {
			errormsg = "";
			if (!hardware.FluorInitialized()) {
				string rstring = GetMessage(msgID.errIDCriticalFluorNotAvail);
				if (rstring == "")
					rstring =
								"The DrasazoXT software has not detected the EXFO fluorescence device. To connect the EXFO box,\n" +
								"you may perform one of the following operations:\n\n" +
								"1. To operate the EXFO box through the DrasazoXT software, power on the EXFO box and click Yes.\n" +
								"    Wait for the EXFO box to warm up before use.\n" +
								"\t\t\t\tOR\n" +
								"2. To manually operate the EXFO box, power on the EXFO box and click No.\n" +
								"    Wait for the EXFO box to warm up before use.";
				if (System.Windows.Forms.MessageBox.Show(rstring , "Fluorescence Device Not Found",
					MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2)
					== DialogResult.Yes) {
					hardware.FluorInitDevice(out errormsg);
				}
			}
			return true;
		}

		/// <summary>
		/// True when the current objective can work over the destination. The destination is looked
		/// up as a container, then as a location, and its depth is checked against the objective.
		/// If the objective would hit the stage, the lens is changed when changeLens allows;
		/// otherwise it returns false. Simulation always passes.
		/// </summary>
		public bool CheckDestination(int toID, containerType toType, bool changeLens) {
			bool ret = false;
			if (simulate)
				return true;
			string err;
            containerLocation tmp = new containerLocation();
            // Both lookups failing gives false.
            if (!container.GetContainer("", toID, toType, out tmp) &&
                !container.GetLocation(toID, toType, out tmp)) {
                err = GetMessage(msgID.errIDContainerMalformed);
				UpdateStatusBarLog("Container information error.", null, null, null);
				return false;
			}

			if (!hardware.CheckObjKnockStage(tmp.depth, out err))
				return true;
			if (!changeLens)
				return false;

			ret = ChangeNextHighestLens(tmp.depth, out err, true);
			return ret;
		}

		/// <summary>
		/// Same check for a known depth, without a container lookup.
		/// </summary>
		public bool CheckDestination(float depth, bool changeLens) {
			bool ret = false;
			if (simulate)
				return true;
			string err;

			if (!hardware.CheckObjKnockStage(depth, out err))
				return true;
			if (!changeLens)
				return false;
            ret = ChangeNextHighestLens(depth, out err, true);
			return ret;
		}

		/// <summary>
		/// Before changing lens, the current objective is remembered when the stage is over a
		/// slide, so SetSavedFocus can restore it later. When the hardware finds no suitable higher
		/// magnification, nothing changes and true is returned.
		/// </summary>
		private bool ChangeNextHighestLens(float depth, out string errormsg, bool saveCurrentObjective) {
			if (saveCurrentObjective) {
				int type = GetCurrentStageRegionType();
				if (type == (int)containerType.containerTypeSlide
					|| type == (int)containerType.containerTypeSlideHolder)
					hardware.SavedObjective = hardware.CurrentObjective;
			}

			int next;
			if (hardware.GetNextHighestMag(depth, out next, out errormsg))
				return ChangeLensExt(next, out errormsg);
			return true;
		}

        /// <summary>
        /// Checks a proposed lens against the depth of whatever container lies under the current
        /// stage point; depth is 0 where there is none.
        /// </summary>
        public bool ChangeLensOKAtPoint(int newlens)
        {
            string errstr; 
			float x, y;
			hardware.GetCurrentStagePositionFw(out x, out y, false);

			float depth;
			containerLocation capInfo = new containerLocation();
			if (container.GetLocationAtPoint(x, y, out capInfo))
				depth = capInfo.depth;
			else
				depth = 0;

            return !hardware.CheckObjKnockStage(depth, newlens, out errstr);

        }

		/// <summary>
		/// Checks the current objective at (x, y) and changes lens only if asked and the check
		/// reports a hit. Returns true when no change was needed or the change worked; simulation
		/// always passes.
		/// </summary>
		public bool CheckCurrentLensOKAtPoint(float x, float y, bool changeLens) {
			bool ret = true;
			if (Simulate())
				return true;

			string err;
			float depth;
			containerLocation capInfo = new containerLocation();
			if (container.GetLocationAtPoint(x, y, out capInfo))
				depth = capInfo.depth;
			else
				depth = 0;

			if (hardware.CheckObjKnockStage(depth, out err)) {
				if (changeLens)
                    ret = ChangeNextHighestLens(depth, out err, true);
			}
			return ret;
		}

		/// <summary>
		/// Full lens change on the UI thread. Asking for the current lens does nothing. Otherwise
		/// it turns the trackball off, starts the change, waits for ChangeLensDone with no timeout,
		/// applies the new lens's brightness and focus, tells the parent, redraws and restarts
		/// video.
		/// </summary>
		public bool ChangeLensExt(int newlens, out string errormsg) {

			bool bTrackball;
			errormsg = "";
			float focus;

			if (newlens == (int)hardware.CurrentObjective)
				return true;

			if (!hardware.SetTrackball(false, out bTrackball))
				return false;

			lensChangeDone = false;
			instrumentDelegate del = new instrumentDelegate(ChangeLensDone);
			// On a start failure ChangeLens has already restored overlay and video; they are
			// refreshed again here.
			if (!ChangeLens(newlens, out errormsg, del)) {
				StartVideo();
				UpdateOverlay();
				return false;
			}
			while (!lensChangeDone) {
				System.Threading.Thread.Sleep(50);
				Application.DoEvents();
			}
			SetBrightness(hardware.GetNewBrightness());
			hardware.GetCurrentFocusPositionEx(out focus, false);
			SetFocus(focus);
            // The int-only overload only notifies the parent; this is not a recursive call.
            ChangeLensExt(newlens);
  			UpdateOverlay();

			StartVideo();
			if (bTrackball)
				hardware.SetTrackball(true, null);
			return true;
		}

		public void ChangeLensExt(int newlens) {
			System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("ChangeLensExt", out bind);
			object[] objs = new object[1];
			objs[0] = newlens;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		public void GotoSlide(int islide) {
            System.Reflection.BindingFlags bind;
			System.Reflection.MethodInfo methInfo = GetMethodInfoFromParentForm("GotoSlide", out bind);
			object[] objs = new object[1];
			objs[0] = islide;
			if (methInfo != null) {
				methInfo.Invoke(this.ParentForm, bind, null, objs, null);
			}
		}

		/// <summary>
		/// Moves the view to the centre of the usable slide area. The stored point is the slide's
		/// high corner, so x is that point minus half of (width + right offset - left offset).
		/// Example: x 60,000, width 25,000, right 1,000 and left 3,000 give 60,000 - 23,000 / 2 =
		/// 48,500.
		/// </summary>
		public bool MoveToCenterOfSlide(int slideID) {
			bool bTrackball;
			string err;
			if (!hardware.SetTrackball(false, out bTrackball))
				return false;

			string statusMsg = "Moving to center of slide {0}...";
			UpdateStatusBarLog(String.Format(statusMsg, slideID), null, null, null);

			float xx, yy;

            containerLocation capInfo = new containerLocation();
            // An unknown slide or a running hardware operation makes it return false.
            if (container.GetLCMContainer(slideID, out capInfo) && !hardware.ThreadRunning()) {
                xx = capInfo.currentLocationX;
                yy = capInfo.currentLocationY;
				hardware.SetStageRegionInfo(slideID, xx, capInfo.width, yy, capInfo.height, out err);
				xx = xx - (capInfo.width + capInfo.slideOffsetRight - capInfo.slideOffsetLeft)/2;
				yy = yy - (capInfo.height + capInfo.slideOffsetBottom - capInfo.slideOffsetTop)/2;
				instrumentDelegate del = new instrumentDelegate(MoveStageDone);

                stageMoveDone = false;
				hardware.MoveStage(stageMoveType.stageMoveTypeToFOV, xx, yy, del, out err, true, true);

				int timeOutCounter = 0;
				// In simulation it returns right after issuing the move, skipping the focus
				// restore and overlay update.
				if (simulate)
					return true;
				// Polls up to 200 times at 200 ms, about 40 s, then carries on either way; Esc
				// halts the stage and returns false.
				while (!stageMoveDone && timeOutCounter < 200) {
					Application.DoEvents();
					System.Threading.Thread.Sleep(200);
					if (DidUserAbortOperation()) {
						ClearEscapeKey();
						UpdateStatusBarLog("User aborted operation.", null, null, null);
						hardware.HaltInstrument(hardwareType.hardwareTypeStage);
						return false;
					}
					timeOutCounter++;
				}
			} else
				return false;

			SetSavedFocus(savedFocusIndex.savedFocusLastPosition);
			UpdateOverlay();
			if (bTrackball)
				hardware.SetTrackball(true, null);

			statusMsg = "View on slide {0} [{1},{2}].";
			UpdateStatusBarLog(String.Format(statusMsg, slideID, xx, yy), null, null, null);

			return true;
		}

		/// <summary>
		/// Converts overview pixels to microns measured from the overview's origin. For example, x
		/// 100 at 25 microns per pixel gives 2,500. If slide 1 is not found, the results stay the
		/// PixelToMicron values.
		/// </summary>
		public void ScalePointsFromOverviewToSlide(int x, int y, int width, int height, out float xmicron, out float ymicron,
												   float ovMicronPerPixel, float ovMicronPerPixely) {
			xmicron = hardware.PixelToMicron(x);
			ymicron = hardware.PixelToMicron(y);


            containerLocation slideInfo = new containerLocation();
            if (!container.GetLCMContainer(1, out slideInfo))
                return;

			slideInfo.width -= (slideInfo.slideOffsetLeft + slideInfo.slideOffsetRight);
			slideInfo.height -= (slideInfo.slideOffsetTop + slideInfo.slideOffsetBottom);

			xmicron = x * ovMicronPerPixel;
			ymicron = y * ovMicronPerPixely;
		}

		/// <summary>
		/// Maps a stage point on the given slide to overview pixels. Points outside the slide's
		/// full rectangle give false. The origin is the slide's low corner moved in by the left and
		/// top offsets. Example: locationX 60,000, width 25,000, left offset 3,000 and xsm 40,000
		/// give xom = 2,000, and at 20 microns per pixel xop = 100.
		/// </summary>
		public bool ScalePointsFromStageToOverview(int slide, out int xop, out int yop, int w, int h, float xsm, float ysm,
										out float xom, out float yom, float ovMicronPerPixel, float ovMicronPerPixely) {
			xop = yop = 0;
			xom = yom = 0;

            containerLocation slideInfo= new containerLocation();
            if (!container.GetLCMContainer(slide, out slideInfo))
                return false;

			if (xsm > slideInfo.locationX || xsm < slideInfo.locationX - slideInfo.width ||
				ysm > slideInfo.locationY || ysm < slideInfo.locationY - slideInfo.height) 
				return false;

			float xStartMicron = slideInfo.locationX - slideInfo.width;
			float yStartMicron = slideInfo.locationY - slideInfo.height;
			slideInfo.width -= (slideInfo.slideOffsetLeft + slideInfo.slideOffsetRight);
			slideInfo.height -= (slideInfo.slideOffsetTop + slideInfo.slideOffsetBottom);
			xStartMicron += slideInfo.slideOffsetLeft;
			yStartMicron += slideInfo.slideOffsetTop;

			xom = xsm - xStartMicron;
			yom = ysm - yStartMicron;

			// Convert.ToInt32 rounds to the nearest whole pixel, and an exact half goes to the
			// even value.
			xop = System.Convert.ToInt32(xom / ovMicronPerPixel);
			yop = System.Convert.ToInt32(yom / ovMicronPerPixely);
			return true;
		}

		// wrapper for 3rd party: move stage to position on current slide
		public bool MoveToSlidePosition(int slideID, float xpos, float ypos) {
			bool bTrackball;
			string err;
			if (!hardware.SetTrackball(false, out bTrackball))
				return false;

			string statusMsg = "Moving to current/clicked position on slide {0}...";
			UpdateStatusBarLog(String.Format(statusMsg, slideID), null, null, null);

			float xx, yy;
			float fx, fy;

            containerLocation capInfo = new containerLocation();
            if (container.GetLCMContainer(slideID, out capInfo) && !hardware.ThreadRunning()) {
                xx = capInfo.locationX;
                yy = capInfo.locationY;
				hardware.SetStageRegionInfo(slideID, xx, capInfo.width, yy, capInfo.height, out err);

                xx = xx - capInfo.width + capInfo.slideOffsetLeft;
                yy = yy - capInfo.height + capInfo.slideOffsetTop;
				xx += xpos;
				yy += ypos;

				instrumentDelegate del = new instrumentDelegate(MoveStageDone);
                stageMoveDone = false;
				hardware.MoveStage(stageMoveType.stageMoveTypeToFOV, xx, yy, del, out err, true, true);

				int timeOutCounter = 0;
				if (simulate)
					return true;
				while (!stageMoveDone && timeOutCounter < 200) {
					Application.DoEvents();
					System.Threading.Thread.Sleep(200);
					if (DidUserAbortOperation()) {
						ClearEscapeKey();
						UpdateStatusBarLog("User aborted operation.", null, null, null);
						hardware.HaltInstrument(hardwareType.hardwareTypeStage);
						return false;
					}
					timeOutCounter++;
				}
				hardware.GetCurrentStagePositionFw(out fx, out fy, false);
			} else
				return false;

			SetSavedFocus(savedFocusIndex.savedFocusLastPosition);

			UpdateOverlay();
			if (bTrackball)
				hardware.SetTrackball(true, null);

			statusMsg = "View on slide {0} [{1},{2}].";
			UpdateStatusBarLog(String.Format(statusMsg, slideID, xx, yy), null, null, null);

			return true;
		}

		/// <summary>
		/// Finds the container at a fixed stage point and files an image entry under its position
		/// and type; when nothing is there it returns the overlap message.
		/// </summary>
		public bool AddImage(imageTypes imageType, string filename, int width, int height, out string errorstr) {
			errorstr = "";
			int x = 144450;
			int y = 36700;
            containerLocation m = new containerLocation();
			if (!container.GetContainerAtPosition(x, y, out m)) {
				errorstr = GetMessage(msgID.errIDContainerOverlap);
				return false;
			}
			image.CreateImageEntry(imageType, (int)m.position, m.type, filename, width, height);
			return true;
		}

		/// <summary>
		/// Material type of the slide the parent reports as active; None when there is no container
		/// record for that ID.
		/// </summary>
		public materialType GetActiveSlidesType() {
			materialType mtype = materialType.materialTypeNone;
			int capID, slideID;
			GetCapSlideInfo(out capID, out slideID);
			global::Container.container slide = container.GetLCMContainer(slideID);
			if (slide != null) {
				mtype = slide.MaterialType;
			}
			return mtype;
		}

		/// <summary>
		/// The group index is stored only for selected-group mode.
		/// </summary>
		public void SetCutCaptureMode(lcmCutMode lcmode, int grpIndex) {
			cutcaptureMode = lcmode;
			if (lcmode == lcmCutMode.lcmCutModeSelectedGroup)
				captureGroup.selectedGroupIndex = grpIndex;
		}

		/// <summary>
		/// Turns the UV laser on if it is off, using SetUVSettings(0), and waits about 4.5 s (nine
		/// 500 ms steps) with the progress panel. It then applies uvPower when that is positive.
		/// Returns whether the laser was already on before the call.
		/// </summary>
		public bool SetUVLaser(bool setUVOn, int uvPower) {
            
            int UVLaspe;
            int UVLaspower;
            bool onoff;
            hardware.GetUVSettings(out UVLaspe, out UVLaspower, true, out onoff);

			if (setUVOn && !onoff) {
				hardware.SetUVSettings(0);
                // The bar runs from 1 to 10 in nine steps. The UI thread sleeps between steps and
                // does not pump messages.
                StartDisplayProgressBar("Switching on UV laser...", 1, 10, false);
                for (int i = 0; i < 9; i++)
                {
                    Thread.Sleep(500);
                    StepDisplayProgressBar();
                }
				StopDisplayProgressBar();
			}

			if (uvPower > 0)
				hardware.SetUVSettings(uvPower);

			return onoff;
		}

		#endregion

		#region Cut and Capture Item Functions
		/// <summary>
		/// Starts the cutting operation on the specified capture group.  Items in the capture group
		/// specified that have a drawingItemStatus = drawingItemTodo will be cut.
		/// </summary>
		/// <param name="captureGroupIndex">The index for the capture group to cut.</param>
		/// <param name="upperBoundX">the x boundary of the cutting operation in stage microns.</param>
		/// <param name="upperBoundY">The y boundary of the cutting operation in stage microns.</param>
		/// <param name="lowerBoundX">the x boundary of the cutting operation in stage microns.</param>
		/// <param name="lowerBoundY">the y boundary of the cutting operation in stage microns.</param>
		/// <param name="cutLengthMicrons">The length of each point in microns.</param>
		/// <param name="skipLengthMicrons">The length between each cutted segment.</param>
		/// <param name="stageMicronsPerSecond">The speed of the cutting operation in microns per second.</param>
		/// <param name="numberPointsCut">The number of points actually cut, the out parameter.</param>
		/// <returns>bool indicating the success of the operation.</returns>
		public bool CutItems(int captureGroupIndex, float upperBoundX, float upperBoundY, float lowerBoundX, float lowerBoundY, float cutLengthMicrons,
            float skipLengthMicrons, int stageMicronsPerSecond, int UVPower,float scalefactor, float offsetx, float offsety, bool suppress2ndWarnDlg, out int numberPointsCut, out string errorstr)
        {
            // The cut: check laser and mode, turn on UV, get cut points from the capture group,
            // drop points outside the cap, run the cut and wait for uvLcmDone, then mark items cut
            // and record them in the cap's container. The Esc key is cleared first so that an
            // earlier press cannot stop this cut.
            ClearEscapeKey();
            numberPointsCut = 0;
            errorstr = "";
            // With no UV laser present, the call counts as success with nothing cut.
            if (!hardware.FindInstrument(hardwareType.hardwareTypeLaserCutOn))
            {
                UpdateStatusBarLog("UV laser is not present for cutting...", null, null, null);
                return true;
            }
            // In common and capture modes only the active group may be cut; other groups give
            // false without a message.
            if (cutcaptureMode == lcmCutMode.lcmCutModeCommon && captureGroupIndex != captureGroup.ActiveCaptureGroupIndex) {
                return false;
            }
            if (cutcaptureMode == lcmCutMode.lcmCutModeCapture && captureGroupIndex != captureGroup.ActiveCaptureGroupIndex) {
                return false;
            }
            laserStatus status;
            UpdateStatusBarLog("Cutting items...", null, null, null);
            bool ret = hardware.CheckLaserStatus(hardwareType.hardwareTypeLaserCutOn, out status);
            if (!ret)
            {
                errorstr = GetMessage(msgID.errIDInvalidObjective);
                UpdateStatusBarLog(errorstr, null, null, null);
                return false;
            }

			SetUVLaser(true, 0);

			// Scale and offsets are reset before use, so the values the caller passes have no
			// effect.
			scalefactor = 1.0f; offsetx = offsety = 0.0f;
            ArrayList points_list;

            if (!captureGroup.GetCuttingPoints(captureGroupIndex, upperBoundX, upperBoundY,lowerBoundX,
                                lowerBoundY, cutLengthMicrons, skipLengthMicrons,
								out points_list, out errorstr, scalefactor, offsetx, offsety, cutcaptureMode)) {
				// An empty list replaces the error with the "no cuttable items" message.
				if (points_list == null || points_list.Count == 0)
					errorstr = GetMessage(msgID.errIDNoCutableItems);

				UpdateStatusBarLog(errorstr, null, null, null);
				StopDisplayProgressBar();
				return false;
			} else if (points_list != null && points_list.Count > 0) {
                int cap_id;
                int slide_id;
                bool bret = GetCapSlideInfo(out cap_id, out slide_id);

                if (!bret) {
                    errorstr = GetMessage(msgID.errIDCapturePoints3);
                    UpdateStatusBarLog(errorstr, null, null, null);
                    StopDisplayProgressBar();
                    return false;
                }

                // With the software interlock bypassed, a missing cap (-1) is allowed; a missing
                // slide never is.
                if (!hardware.swInterlockBypass) {
                    if (cap_id == -1) {
                        errorstr = GetMessage(msgID.errIDCutCapIdInvalid);
                        UpdateStatusBarLog(errorstr, null, null, null);
                        StopDisplayProgressBar();
                        return false;
                    }
                }

                if (slide_id == -1) {
                    errorstr = GetMessage(msgID.errIDCutSlideIdInvalid);
                    UpdateStatusBarLog(errorstr, null, null, null);
                    StopDisplayProgressBar();
                    return false;
                }

                float cur_stage_x = 0;
                float cur_stage_y = 0;
                bret = hardware.GetStageMembers(hardwareMember.stageUVOffset, out cur_stage_x, out cur_stage_y, out errorstr);
				if (!bret){
					UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					return false;
				}

				ArrayList outOfRange;
				// The UV offset is subtracted from points inside the cap, giving the hardware
				// coordinates relative to the UV spot.
				int nNotInCap = GetPointsUnderCap(ref points_list, cur_stage_x, cur_stage_y,
					drawingPointType.drawingCutPoint, out outOfRange, cap_id);
				// All points outside aborts the cut. Some outside shows a warning; with
				// suppress2ndWarnDlg only the first accepted warning is shown, without it every
				// call warns.
				if (nNotInCap == points_list.Count) {
					errorstr = "All points are outside the cap. Cut operation aborted.";
					UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					return false;
				}
				if (nNotInCap > 0) {
					if (!_had1Warning || !suppress2ndWarnDlg) {
                        String sMessage = String.Format("Some points in Capture Group {0} are outside the cap.\n" +
							"These will not be cut.\nPress 'OK' to continue without " +
							"these points,\nor 'Cancel' to abort.",
                            CaptureGroupManager.captureGroupManager.CaptureGroupName(captureGroupIndex));
                        DialogResult YesNo = MessageBox.Show(this, sMessage, "Cut Points", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        if (YesNo == DialogResult.Cancel)
                        {
                            errorstr = "Some points are outside the cap. Cut operation aborted.";
                            UpdateStatusBarLog(errorstr, null, null, null);
                            StopDisplayProgressBar();
                            return false;
                        }
						_had1Warning = true;
                    }
                }

                // The count still includes excluded points, which GetPointsUnderCap only marks as
                // unselected.
                if (points_list.Count > 0) {
                    //Using the actual points_list size may give embedded underscores instead
                    //of spaces in the progress bar message window due to length more than the
                    //text area width.
					StartDisplayProgressBar("Cutting points...\nPress Esc to cancel." , 1,
						points_list.Count * 5/200, true);
                }
                else {
                    errorstr = GetMessage(msgID.errIDNoCutableItems);
                    UpdateStatusBarLog(errorstr, null, null, null);
                    StopDisplayProgressBar();
                    return false;
                }
                ClearOverlay();
                String cutstatus = "Cutting items: [{0} points]...";
                UpdateStatusBarLog(String.Format(cutstatus, points_list.Count), null, null, null);

               instrumentDelegate cutdel = new instrumentDelegate(uvLcmDone);
               stageMoveDone = false;
               CutCaptureResult ccResult = new CutCaptureResult();
               
               // Pre- and PostLaserCutCommanding bracket the cut; every return after this point
               // calls Post.
               hardware.PreLaserCutCommanding();
               
               if (!hardware.CutPoints(ref points_list, stageMicronsPerSecond, UVPower, true, out ccResult, cutdel)) {
                    errorstr = "Problem cutting items...";
                    UpdateStatusBarLog(errorstr, null, null, null);
                    UpdateOverlay();
                    StopDisplayProgressBar();
                    hardware.PostLaserCutCommanding();
                    return false;
                } else {
				    int timeOutCounter = 0;
				    int maxValue = 30000;
				    if (Simulate())
					    maxValue = 20;
				
                    // Waits for uvLcmDone up to 30,000 polls of 200 ms, about 100 minutes, or 20
                    // polls in simulation; Esc ends the cut with false.
                    while (!stageMoveDone && timeOutCounter < maxValue) {
					    Application.DoEvents();
					    System.Threading.Thread.Sleep(200);
					    if (DidUserAbortOperation()) {
						    ClearEscapeKey();
                            errorstr = "Cutting aborted.";
                            UpdateStatusBarLog(errorstr, null, null, null);
						    StopDisplayProgressBar();
                            hardware.PostLaserCutCommanding();
						    return false;                        
					    }
					    timeOutCounter++;
				    }
   				    hardware.PostLaserCutCommanding();
				    //get actual number cut
				    numberPointsCut = ccResult.pointsdone;
				    errorstr = ccResult.errorstr;
				    UpdateStatusBarLog(errorstr, null, null, null);
				    // Only common mode marks items cut and records them in the cap's container.
				    // The items recorded are those covered by the first numberPointsCut points.
				    if (cutcaptureMode == lcmCutMode.lcmCutModeCommon) {
					    captureGroup.SetCutCapturedStatus1Group(captureGroupIndex, points_list, drawingItemStatus.drawingItemCut,
						    drawingPointType.drawingCutPoint, outOfRange);

                        ArrayList cutDrawingItemsInfo;
                        GetDrawingItemInfo(points_list, numberPointsCut, out cutDrawingItemsInfo);

                        captureGroup.GetItemsInfo(cutDrawingItemsInfo);
                        container.UpdateItemsInContainer(cap_id, containerType.containerTypeCap, cutDrawingItemsInfo, true);
				    }
                }

				StopDisplayProgressBar();
				UpdateOverlay();
				// The same cutOperationDone notice is sent after a capture and after a tiled
				// image.
				NotifyParentForm(userControlClicks.cutOperationDone, userControlTypes.commonControl, 0);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Cuts an explicit point list; with CutAutoScan the points belong to the auto-scan group.
		/// Speed and power come from the capture group's settings. checkLaser false skips the
		/// presence and status checks and leaves the laser as it is.
		/// </summary>
		public bool CutItems(ArrayList points, bool moveZUV, out int numberPointsCut, out string errorstr,
			bool checkLaser, bool CutAutoScan) {

			ClearEscapeKey();
			numberPointsCut = 0;
			errorstr = "";
			if (checkLaser) {
				if (!hardware.FindInstrument(hardwareType.hardwareTypeLaserCutOn)) {
					UpdateStatusBarLog("UV laser is not present for cutting...", null, null, null);
					return true;
				}

				laserStatus status;
				bool ret = hardware.CheckLaserStatus(hardwareType.hardwareTypeLaserCutOn, out status);
				if (!ret) {
					errorstr = GetMessage(msgID.errIDInvalidObjective);
					UpdateStatusBarLog(errorstr, null, null, null);
					return false;
				}
				SetUVLaser(true, 0);
			}
            // A null or empty list is a failure.
            if (points == null || points.Count == 0)
                return false;

			string stat_msg;
			float cur_stage_x;
			float cur_stage_y;
			hardware.GetStageMembers(hardwareMember.stageUVOffset, out cur_stage_x, out cur_stage_y, out errorstr);
			
			// Each MicronPoint read from the list has the UV offset subtracted before the cut.
			for (int i=0; i < points.Count; i++) {
				MicronPoint pm = (MicronPoint)points[i];
				pm.X -= cur_stage_x;
				pm.Y -= cur_stage_y;
			}

			stat_msg = "Cutting items: [{0} points]...";
            UpdateStatusBarLog(String.Format(stat_msg, points.Count), null, null, null);
          
            instrumentDelegate cutdel = new instrumentDelegate(uvLcmDone);
			
			stageMoveDone = false;
			CutCaptureResult ccResult = new CutCaptureResult();

            Thread.Sleep(50);
			
			hardware.PreLaserCutCommanding();
			if (!hardware.CutPoints(ref points,
				captureGroup.cutCaptureSettings.UVCuttingSpeed,
				captureGroup.cutCaptureSettings.FirmwareUVPowerScale,
				moveZUV, out ccResult, cutdel)) 
			{
				errorstr = ccResult.errorstr;
				hardware.PostLaserCutCommanding();
				return DoQuitCutting(false, "Problem cutting items...");
			}

            int timeOutCounter = 0;
			// The wait limit is 120,000 polls of 50 ms (about 100 minutes) for auto-scan, 300
			// polls (15 s) otherwise, and 20 in simulation.
			int maxValue = CutAutoScan ? 120000 : 300;
			if (Simulate())
				maxValue = 20;

			while (!stageMoveDone && timeOutCounter < maxValue) {
				timeOutCounter++;
				Application.DoEvents();
				System.Threading.Thread.Sleep(50);
                if (DidUserAbortOperation()) {
                    hardware.PostLaserCutCommanding();
                    return DoQuitCutting(false, "Cutting aborted.");
                }
            }

			numberPointsCut = ccResult.pointsdone;

			// Only auto-scan cuts mark their items as cut, in the auto-scan capture group.
			if (CutAutoScan) {
				ArrayList outRange = new ArrayList();
				captureGroup.SetCutCapturedStatus1Group(captureGroup.AutoScanCaptureGroupIndex, 
					points, drawingItemStatus.drawingItemCut, 
					drawingPointType.drawingCutPoint, outRange);
			}
			hardware.PostLaserCutCommanding();
            return DoQuitCutting(true, "Cutting completed.");
            
		}

        /// <summary>
        /// Shared exit for the list-based cut: clears Esc, logs the message, hides the panel and
        /// returns ret.
        /// </summary>
        private bool DoQuitCutting(bool ret, string errorstr)
        {
			ClearEscapeKey();
            UpdateStatusBarLog(errorstr, null, null, null);
            StopDisplayProgressBar();
            return ret;
        }

		public bool CaptureItems(int captureGroupIndex, bool CaptureAutoScan, float upperBoundX, float upperBoundY, float lowerBoundX, 
			float lowerBoundY, bool suppress2ndWarnDlg, out int numberPointsCaptured, out string errorstr)
		{

			// Capture counterpart of CutItems. It needs a located IR spot, and locates it if
			// necessary, plus a cap and a slide. It excludes points outside the cap without
			// shifting the rest, takes auto-document "before" shots, and moves the lamp diffuser
			// to position 0 for the capture, restoring diffuser and brightness on every exit after
			// that.
			ClearEscapeKey();
			numberPointsCaptured = 0;
			errorstr = "";
			if (!CheckLocatedIRLaser(out errorstr)) {
				return false;
			}
			if (cutcaptureMode == lcmCutMode.lcmCutModeCommon &&
				captureGroupIndex != captureGroup.ActiveCaptureGroupIndex) {
                return false;
			}
			// In capture mode a group other than the active one is allowed only for auto-scan.
			if (cutcaptureMode == lcmCutMode.lcmCutModeCapture &&
				!CaptureAutoScan && captureGroupIndex != captureGroup.ActiveCaptureGroupIndex) {
				return false;
			}

			laserStatus status;
			UpdateStatusBarLog("Capturing items...", null, null, null);

			bool ret = hardware.CheckLaserStatus(hardwareType.hardwareTypeLaserCaptureOn, out status);
			if (!ret)
			{
				errorstr = GetMessage(msgID.errIDInvalidCaptureObjective);
				UpdateStatusBarLog(errorstr, null, null, null);
				return false;
			}

			// points list contains point startX,  startY, endX, endY. for every point
			ArrayList points_list;

			if (!captureGroup.GetCapturingPoints(captureGroupIndex, 
				upperBoundX, upperBoundY,lowerBoundX,
                lowerBoundY, out points_list, out errorstr, cutcaptureMode))
			{
				if (points_list == null || points_list.Count == 0)
					errorstr = GetMessage(msgID.errIDUnselectedGroup);

				UpdateStatusBarLog(errorstr, null, null, null);
				StopDisplayProgressBar();
				return false;
			} else if (points_list != null && points_list.Count > 0)
			{
                int cap_id;
                int slide_id;

                int xpos, ypos, width, height;
                bool bret = GetCapSlideInfo(out cap_id, out slide_id, out xpos, out ypos, out width, out height);

                if (!bret)
                {
                    errorstr = GetMessage(msgID.errIDCapturePoints3);
					UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					return false;
                }

                // Unlike cutting, a missing cap is never allowed here.
                if (cap_id == -1) {
                    errorstr = GetMessage(msgID.errIDCutCapIdInvalid);
					UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					return false;
                }

                if (slide_id == -1)
                {
                    errorstr = GetMessage(msgID.errIDCutSlideIdInvalid);
					UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					return false;
                }

				ArrayList outOfRange;
				// Offsets of 0, 0 leave capture points in stage coordinates.
				int nNotInCap = GetPointsUnderCap(ref points_list, 0, 0,
					drawingPointType.drawingCapturePoint, out outOfRange, cap_id);
				if (nNotInCap == points_list.Count)
				{
					errorstr = "All points are outside the cap. Capture operation aborted.";
					UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					return false;
				}
				if (nNotInCap > 0)
				{
					if (!_had1Warning || !suppress2ndWarnDlg) {
						string sMessage = String.Format("Some points in Capture Group {0} are outside the cap.\n" +
							"These will not be captured.\nPress 'OK' to continue without " +
							"these points,\nor 'Cancel' to abort.",
							CaptureGroupManager.captureGroupManager.CaptureGroupName(captureGroupIndex));
						DialogResult YesNo = MessageBox.Show(this, sMessage, "Capture Points", MessageBoxButtons.OKCancel, 
							MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
						if (YesNo == DialogResult.Cancel) {
							errorstr = "Some points are outside the cap. Capture operation aborted.";
							UpdateStatusBarLog(errorstr, null, null, null);
							StopDisplayProgressBar();
							return false;
						}
						_had1Warning = true;
					}
				}

                if (points_list.Count > 0)
                {
					// The maximum is one tenth of the point count in integer arithmetic; for
					// example, 350 points gives 35.
					StartDisplayProgressBar("Capturing points...\nPress Esc to cancel." , 1,
						points_list.Count * 20/200, true);

					string rstring = GetMessage(msgID.infoIDUsingSaveIRLocate);
                    files.errorLogger.WriteToLog(String.Format(rstring, points_list.Count));
                }
                else
                {
                    errorstr = GetMessage(msgID.errIDUnselectedGroup);
					UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					return false;
                }
				ArrayList cgrpItemInfo;
                // Auto-document: if every item fits in the current view (GetItemsBoundary true) a
                // single frame is saved; otherwise a tiled image of the padded area around the
                // items is taken.
                if (image.AutoDoc)
                {
					GetDrawingItemInfo(points_list, points_list.Count, out cgrpItemInfo);
					captureGroup.GetItemsInfo(cgrpItemInfo);

					int cellx;
					int celly;
					int xx;
					int yy;
                    // The outputs come in top, left, width, height order, so cellx and celly
                    // receive the video width and height.
                    GetVideoDimensions(out yy, out xx, out cellx, out celly);

					float x, y, w, h;
					if (GetItemsBoundary(cgrpItemInfo, cellx, celly, out x, out y, out w, out h))
						AutoSpeBefore();	
					else
						AutoSpeBefore(x, y, w, h);	
				}

				ClearOverlay();
                string rstatus = "Capturing items: [{0} points]...";
                UpdateStatusBarLog(String.Format(rstatus, points_list.Count), null, null, null);
				float brightness;
				float minb, maxb, delta;
				bool prop;
				// The current brightness is saved so it can be restored after the capture, since
				// the diffuser change resets it.
				GetBrightnessRange(out minb, out maxb, out brightness, out prop, out delta);	
			
				int savedpwrOn = 0;
                int oldPwr, oldOn;
				// The third output is the diffuser position, which MoveLampDiffuser restores on
				// every exit below.
				hardware.GetLampPwrOnDiff(out oldPwr, out oldOn, out savedpwrOn);
				//need to be on for capturing
				MoveLampDiffuser(0, true);

                instrumentDelegate camdel = new instrumentDelegate(uvLcmDone);
				stageMoveDone = false;
                CutCaptureResult ccResult = new CutCaptureResult();
				if (!hardware.CapturePoints(ref points_list, out ccResult, camdel)) {
                    errorstr = "Problem capturing items.";
                    UpdateStatusBarLog(errorstr, null, null, null);
					StopDisplayProgressBar();
					MoveLampDiffuser(savedpwrOn, true);
					SetBrightness(brightness);
                    return false;
                }
                int timeOutCounter = 0;
				int maxValue = 30000;
				if (Simulate())
					maxValue = 20;
				
                // Same wait as cutting: up to 30,000 polls of 200 ms, 20 in simulation, with Esc
                // aborting.
                while (!stageMoveDone && timeOutCounter < maxValue) {
				    timeOutCounter++;
					Application.DoEvents();
				    System.Threading.Thread.Sleep(200);
                    if (DidUserAbortOperation()) {
                        ClearEscapeKey();
                        errorstr = "Capture aborted.";
                        UpdateStatusBarLog(errorstr, null, null, null);
                        StopDisplayProgressBar();
						MoveLampDiffuser(savedpwrOn, true);
						SetBrightness(brightness);
                        return false;
                    }                        
                }               

				//get number captured
				numberPointsCaptured = ccResult.pointsdone;
				errorstr = ccResult.errorstr;
                UpdateStatusBarLog(errorstr, null, null, null);

				MoveLampDiffuser(savedpwrOn, true);
				SetBrightness(brightness);

				// For auto-scan or common mode, items are marked snapshot-and-cut and the cap's
				// container is updated, with false where cutting passes true.
				if (CaptureAutoScan || cutcaptureMode == lcmCutMode.lcmCutModeCommon)
				{
					captureGroup.SetCutCapturedStatus1Group(captureGroupIndex, points_list, drawingItemStatus.drawingItemSnapshotAndCut,
                                        drawingPointType.drawingCapturePoint, outOfRange);
                    ArrayList captureDrawingItemsInfo;
                    GetDrawingItemInfo(points_list, numberPointsCaptured, out captureDrawingItemsInfo);

					captureGroup.GetItemsInfo(captureDrawingItemsInfo);
					container.UpdateItemsInContainer(cap_id, containerType.containerTypeCap, captureDrawingItemsInfo, false);
				}
				StopDisplayProgressBar();
				UpdateOverlay();
				NotifyParentForm(userControlClicks.cutOperationDone, userControlTypes.commonControl, 0);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Passes when the spot is already located; otherwise tries AutoLocateIRSpot with the
		/// stored bias and a cap required. A failure that leaves a message aborts with that
		/// message. A failure with no message, or a run that still did not set the located flag,
		/// gives the generic IR-locate error.
		/// </summary>
		private bool CheckLocatedIRLaser(out string errorstr) {
			errorstr = "";
			if (_irLocated)
				return true;

			if (!AutoLocateIRSpot(0, true, out errorstr) && errorstr.Length > 0) {
				errorstr = "Capture aborted: " + errorstr;
				return false;
			}

			if (!_irLocated) {
                errorstr = "Capture aborted: " + GetMessage(msgID.errIDNoIRLaserLocate);
				UpdateStatusBarLog(errorstr, null, null, null);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Marks as unselected every point of any item that has a point outside the active cap and
		/// returns how many points it marked. Points kept are shifted by (offsetX, offsetY). The
		/// radius is that of the red material cap type, squared for PointInCircle. In simulation
		/// nothing is excluded or shifted.
		/// </summary>
		private int GetPointsUnderCap(ref ArrayList points, float offsetX, float offsetY, drawingPointType dpType, out ArrayList itemsExcluded, int capID) {
			itemsExcluded = new ArrayList();
			int numberOut = 0;

			float curX, curY;
			container.GetActiveCapPosition(out curX, out curY);

			float radius;
			container.GetCapTypeRadius(materialType.materialTypeRed, out radius);
			radius = radius * radius;
			
			int prevItemsIndex = -1;
			int prevI = -1;
			// With the interlock bypassed and no cap on the slide, cut points are all kept.
			bool ignorePoints = hardware.swInterlockBypass && dpType == drawingPointType.drawingCutPoint
								&& !ActiveCapOnSlide();
			for (int i = 0; i < points.Count; i++) {
				MicronPoint mp = (MicronPoint)points[i];
				int n = mp.itemsIndex;
				// The first point of a new item is detected by a higher itemsIndex, so points must
				// be grouped by item in ascending order.
				if (n > prevItemsIndex) {
					prevItemsIndex = n;
					prevI = i;
				}
				if (!Simulate()) {
					if (ignorePoints || Cap.PointInCircle(mp.X, mp.Y, curX, curY, radius)) {
						mp.X -= offsetX;
						mp.Y -= offsetY;
					}
					else {
						itemsExcluded.Add(n);
						// Example: item 2 at positions 5 to 9 with point 7 outside. Positions 5
						// and 6 are marked here, then 7, 8 and 9 in the loop below, giving 5. i
						// ends on 9, so the for loop continues at 10.
						for (int j = prevI; j < i; j++) {
							MicronPoint mp1 = (MicronPoint)points[j];
							mp1.Status = drawingItemStatus.drawingItemUnselected;
							numberOut++;
						}
						do {
							mp = (MicronPoint)points[i];
							mp.Status = drawingItemStatus.drawingItemUnselected;
							numberOut++;
							i++;
						} while (i < points.Count && ((MicronPoint)points[i]).itemsIndex == prevItemsIndex);
						i--;
					}
				}
			}
			return numberOut;
		}

        /// <summary>
        /// Builds one DrawItemInfo for each run of consecutive points with the same group and item,
        /// looking only at the first maxNumber points, capped at the list size. Example: points for
        /// items (0,1), (0,1), (0,2) with maxNumber 2 give only item (0,1).
        /// </summary>
        private void GetDrawingItemInfo(ArrayList points, int maxNumber, out ArrayList items) {
            int sz = maxNumber > points.Count ? points.Count : maxNumber;
            items = new ArrayList();
			int prevCG = -1;
			int prevItem = -1;
            for (int i = 0; i < sz; i++) {
                MicronPoint mpt = (MicronPoint)points[i];
				if (prevCG != mpt.captureGroupIndex ||
					prevItem != mpt.itemsIndex) {
					prevCG = mpt.captureGroupIndex;
					prevItem = mpt.itemsIndex;
                    DrawItemInfo dItemInfo = new DrawItemInfo();
					dItemInfo.GroupIndex = prevCG;
					dItemInfo.ItemIndex = prevItem;
					items.Add(dItemInfo);
                }
            }
        }

		/// <summary>
		/// Returns true when the bounding box of all items lies inside the current view around the
		/// stage position. Otherwise it returns false with a padded box for a tiled shot. The
		/// padding on each side is 20% of half the view height, applied to x as well. An empty list
		/// gives a zero box at the origin.
		/// </summary>
		private bool GetItemsBoundary(ArrayList items, int vidW, int vidH, out float x, out float y, out float w, out float h) {
			bool ret = true;
			x = y = w = h = 0;
			float minX = 0;
			float minY = 0;
			float maxX = 0;
			float maxY = 0;
			if (items.Count > 0) {
				DrawItemInfo item = (DrawItemInfo)items[0];
				minX = maxX = item.boundX;
				minY = maxY = item.boundY;
			}

			for (int i = 0; i < items.Count; i++) {
				DrawItemInfo item = (DrawItemInfo)items[i];
				if (minX > item.boundX)
					minX = item.boundX;
				if (minY > item.boundY)
					minY = item.boundY;
				float tempX = item.boundX + item.boundW;
				float tempY = item.boundY + item.boundH;
				if (maxX < tempX)
					maxX = tempX;
				if (maxY < tempY)
					maxY = tempY;
			}

			float hmx, hmy; //half midpoint x, half midpoint y
			hardware.GetCurrentStagePositionFw(out hmx, out hmy, true);
			float micronVW = hardware.PixelToMicron(1);
			// Half the view in microns; for example, 640 pixels at 0.5 microns per pixel gives
			// 160.
			float stgVidWHalf = 0.5f * micronVW * vidW * 1.0f;
			float stgVidHHalf = 0.5f * micronVW * vidH * 1.0f;
			if (minX < (hmx - stgVidWHalf) || maxX > (hmx + stgVidWHalf)
				|| minY < (hmy - stgVidHHalf) || maxY > (hmy + stgVidHHalf)) {
				ret = false;
				x = minX - 0.2f * stgVidHHalf;
				y = minY - 0.2f * stgVidHHalf;
				w = maxX - minX + 0.4f * stgVidHHalf;
				h = maxY - minY + 0.4f * stgVidHHalf;
			}
			return ret;
		}

#endregion // CaptureItems
#region Image Manager Comamnd execution

        /// <summary>
        /// Estimates width * height * 4 bytes, doubled when reserve2X is set, plus 20,000,000 bytes
        /// of headroom, and requires this to stay below available physical memory divided by 1.4.
        /// Example: 10,000 x 10,000 pixels is 400,000,000 bytes, 420,000,000 with headroom, so
        /// about 588 MB must be free. Long arithmetic keeps large sizes from overflowing int.
        /// </summary>
        public bool CheckMemoryForImage(int widthPixels, int heightPixels, bool reserve2X) {
			bool ret = true;
			MEMORYSTATUS ms;
			ms = new MEMORYSTATUS();
			GlobalMemoryStatus (ref ms);
			
			long pixelCount = (long)widthPixels * (long)heightPixels;
			long memCount = pixelCount * BytesPerPixel;
			if (reserve2X)
				memCount *= 2;
			memCount += 20000000; //we'll leave 20M

            if (memCount > (ms.dwAvailPhys/1.4)) 
                ret = false;
			return ret;
		}

		/// <summary>
		/// Scans a rectangle tile by tile and draws each frame into a new stitchW x stitchH bitmap,
		/// which is handed back with its Graphics for the caller to save and dispose. Columns are
		/// covered in a serpentine order, up one column and down the next. Each frame is drawn
		/// after the next move has been issued, so drawing overlaps the stage move; the last frame
		/// is drawn after the loop.
		/// </summary>
		public bool TakeTiledImageOfArea(string filename, int widthVid, int heightVid, float xorigin, float yorigin,
			float widthArea, float heightArea, stageMoveType mtype, out string errormsg, out int xntiles, out int yntiles,
			int stitchW, int stitchH, int tileW, int tileH, out System.Drawing.Image newImage, out System.Drawing.Graphics newGraphics) {

			bool bTrackball;
			xntiles = yntiles = 0;
			errormsg = "";
			newImage = null;
			newGraphics = null;

			// An empty filename or a busy hardware thread refuses the job; the file itself is not
			// written here.
			if (filename == "" || hardware.ThreadRunning()) {
				errormsg = GetMessage(msgID.errIDTiledImages);
				return false;
			}

			if (!hardware.SetTrackball(false, out bTrackball)) {
				errormsg = GetMessage(msgID.errIDTrackball);
				return false;
			}

			string err = "Taking a tiled image... s=[{0}, {1}] l={2}, w={3}";
			string statMsg = String.Format(err, xorigin, yorigin, widthArea, heightArea);
			UpdateStatusBarLog(statMsg, null, null, null);

			UpdateStatusBarLog("Taking a tiled image...", null, null, null);
			ClearOverlay();

			// A zero video size means the live video size is used.
			if (widthVid == 0f || heightVid == 0f)
            {
                int left, width, height, top;
                GetVideoDimensions(out top, out left, out width, out height);

				widthVid = width;
                heightVid = height;
			}

			float cellx = hardware.PixelToMicron(widthVid);
			float celly = hardware.PixelToMicron(heightVid);
			
			// Tiles per axis round up; for example, a 25,000-micron-wide area with 320-micron
			// tiles needs 79 columns.
			xntiles = (int)Math.Ceiling(widthArea/cellx);
			yntiles = (int)Math.Ceiling(heightArea/celly);

			StartDisplayProgressBar("Acquiring tiled image of slide:\n\t ...current tile: {0}/{1}.\nPress Esc to cancel." , 
				1, xntiles * yntiles, false);
			// The first move goes to the centre of the first tile.
			hardware.MoveStage(stageMoveType.stageMoveTypeToFOV, xorigin + cellx/2, yorigin + celly/2,
				null, out errormsg, true, true);
			Bitmap image = null;
			System.Drawing.Image stitchImage = new Bitmap(stitchW, stitchH);
			System.Drawing.Graphics stitchGraphics = System.Drawing.Graphics.FromImage(stitchImage);
			// tileW 0 means frames are drawn at video size; otherwise each frame is scaled into
			// tileW x tileH.
			if (tileW == 0) {
				tileW = widthVid;
				tileH = heightVid;
			}
            Rectangle newtile = new Rectangle(0, 0, tileW, tileH);
			instrumentDelegate stageMoveDel = new instrumentDelegate(MoveStageDone);

			float ypos;
			bool moveUp = true;

			int prevXIndex = 0;
			int prevYIndex = 0;
			hardware.StopCCUHeartBeat(); //system can become unresponsive for a while
			// Every exit after the heartbeat stop restarts it. An exception is shown and then the
			// method returns true with whatever has been stitched so far.
			try {
				for (int i=0; i < xntiles; i++) {
					float xpos = xorigin + (0.5f + i) * cellx;
					for (int j=0; j < yntiles; j++) {
						// Alternate columns run low to high y and high to low y; with 3 rows, the
						// second column visits rows 2, 1, 0.
						if (moveUp) 
							ypos = yorigin + (0.5f + j) * celly;
						else 
							ypos = yorigin + (yntiles - j -  0.5f) * celly;
						stageMoveDone = false;
						if (!hardware.MoveStage(mtype, xpos, ypos,
							stageMoveDel, out errormsg, true, true)) {
							if (image != null)
								image.Dispose();
							stitchImage.Dispose();
							stitchGraphics.Dispose();
							StopDisplayProgressBar();
							errormsg = GetMessage(msgID.errIDHWError);
							hardware.RestartCCUHeartBeat();
							return false;
						}

						if (image != null) {
                            // The previous frame is placed by its column and row, using the same
                            // serpentine indexes as the scan.
                            newtile.X = tileW * prevXIndex;
                            newtile.Y = tileH * prevYIndex;
							if (newtile.X >=0 && newtile.Y >= 0)
								stitchGraphics.DrawImage(image, newtile);
							image.Dispose();
						}
						int j1;
						// Waits up to 200 polls of 50 ms for the move, and not at all in
						// simulation.
						for (j1=0; !stageMoveDone && j1 < 200 && !simulate ;j1++) {
							Application.DoEvents();
							System.Threading.Thread.Sleep(50);
						}
						prevXIndex = i;
						prevYIndex = moveUp ? j : (yntiles - j - 1);
						// One retry when the grab returns null.
						image = SaveImage(0, 0);
                        if (image == null) {
                            image = SaveImage(0, 0);
                        }
						if (DidUserAbortOperation()) {
							if (image != null)
								image.Dispose();
							stitchImage.Dispose();
							stitchGraphics.Dispose();
							errormsg = "Operation aborted.";
							ClearEscapeKey();
							StopDisplayProgressBar();
							hardware.RestartCCUHeartBeat();
							return false;
						}

						Application.DoEvents();
                        StepDisplayProgressBar();					
					}
					moveUp = !moveUp;
				}
			} catch (Exception exc) {
				MessageBox.Show("Exception taking tiled images " + exc.Message);
			}
			hardware.RestartCCUHeartBeat();
			if (image != null) {
                newtile.X = tileW * prevXIndex;
                newtile.Y = tileH * prevYIndex;
				if (newtile.X >=0 && newtile.Y >=0)
					stitchGraphics.DrawImage(image, newtile);
				image.Dispose();
			}
			StopDisplayProgressBar();
			UpdateStatusBarLog("Tiled image completed.", null, null, null);
			newImage = stitchImage;
			newGraphics = stitchGraphics;

			if (bTrackball)
				hardware.SetTrackball(true, null);
			return true;
		}

		/// <summary>
		/// Makes a whole-slide overview with objective 0 and no cap on the slide. It switches lens
		/// if needed, applies the overview defaults, scans the usable slide area into a TIFF at
		/// filename, restores diffuser, brightness and gain, optionally returns to the starting
		/// point and restores the original objective.
		/// </summary>
		public bool TakeTiledImage(int slideID, string filename, int width, int height, out string errormsg, bool goPreXY) {
			bool bTrackball;
			errormsg = "";
			bool lenschanged = false;
			objectiveID origobj = 0;
			string testDrasazo;
			if (simulate) {
				// In demo mode the file named "demo-" + filename is copied over filename when it
				// exists; true is returned either way.
				testDrasazo = "demo-" + filename;
				if (System.IO.File.Exists(testDrasazo))  {
					System.IO.File.Copy(testDrasazo, filename, true);
				}
				return true;
			}

			if (this.ActiveCapOnSlide()) {
				errormsg = GetMessage(msgID.errIDSlideWithCap);
				return false;
			}

			if (!hardware.SetTrackball(false, out bTrackball)) {
				errormsg = "Trackball error";
				return false;
			}

			float prex = 0.0f, prey = 0.0f;
			if (goPreXY)
				hardware.GetCurrentStagePositionEx(out prex, out prey, true, true);

			instrumentDelegate cl_del;
			// The change to objective 0 is made at the slide centre and waits for ChangeLensDone
			// with no timeout.
			if (hardware.CurrentObjective != 0) {
				MoveToCenterOfSlide(slideID);
				lensChangeDone = false;
				lenschanged = true;
				origobj = hardware.CurrentObjective;
				cl_del = new instrumentDelegate(ChangeLensDone);
				if (!ChangeLens(0, out errormsg, cl_del)) {
					if (bTrackball)
						hardware.SetTrackball(true, null);
					return false;
				}
				while (!lensChangeDone) {
					System.Threading.Thread.Sleep(100);
					Application.DoEvents();
				}
				SetBrightness(hardware.GetNewBrightness());
			}

			float x_orig, y_orig, width_slide, height_slide;
			container.GetSlideInfo(slideID, out x_orig, out y_orig, out width_slide, out height_slide); 
			hardware.SetStageRegionInfo(slideID, x_orig, width_slide, y_orig, height_slide, out errormsg);
			float top, right, left, bottom;
			// The usable-area offsets come from the red material type.
			container.GetSlideOffsets(materialType.materialTypeRed, out top, out bottom, out left, out right, true);
			// Turns the high-corner record into the low corner of the usable area. For example, x
			// 60,000, width 25,000, left 3,000 and right 1,000 give origin 38,000 and width
			// 21,000.
			x_orig -= width_slide;
			y_orig -= height_slide;
			x_orig += left;
			y_orig += top;
			width_slide = width_slide - left - right;
			height_slide = height_slide - top - bottom;

			if (_afTracking) {
				MoveToCenterOfSlide(slideID);
				Autofocus();
			}

			string statMsg = "Taking a tiled image of slide {0}...";
			UpdateStatusBarLog(String.Format(statMsg, slideID), null, null, null);
			int imageW, imageH, tileW, tileH;
			GetSlideOverviewInfo(out imageW, out imageH, out tileW, out tileH);

			string errmsg = "";

			int curPwr, curDiffOn, curDiffPos;
			hardware.GetLampPwrOnDiff(out curPwr, out curDiffOn, out curDiffPos);
			float initBrightness = 0;
			int initGain = 0;
			bool success = false;
			try {
				// Applies the overview brightness, diffuser and gain and returns the previous
				// brightness and gain; they are restored below only if this succeeded.
				SetToDefaults(false, out initBrightness, out initGain);
				success = true;
			} catch {
				errormsg = "Problem reading or setting saved instrument values for IR Locate.";
				success = false;
			}

            System.Drawing.Image stitchImage = null;
            System.Drawing.Graphics stitchGraphics = null;
            // The tile counts are written straight into the image manager's numberTiledXImages and
            // numberTiledYImages.
            bool take_bool = TakeTiledImageOfArea(filename, width, height, x_orig, y_orig, 
				width_slide, height_slide, stageMoveType.stageMoveTypeToFOVAndLCM, out errmsg, out image.numberTiledXImages,
				out image.numberTiledYImages, imageW, imageH, tileW, tileH, out stitchImage, out stitchGraphics);
			

			if (!take_bool) {
				errormsg = errmsg;
			} else {
				if (stitchImage != null) {
					if (System.IO.File.Exists(filename)) {
						System.IO.File.Delete(filename);
					}
					// Any old file is deleted and the stitched bitmap is saved as TIFF; its
					// Graphics and bitmap are disposed here.
					stitchImage.Save(filename, System.Drawing.Imaging.ImageFormat.Tiff);
					stitchGraphics.Dispose();
					stitchImage.Dispose();
				}
			}

			if (success) {
                // The diffuser goes back to the position read before SetToDefaults moved it.
                hardware.MoveLampDiffuserEx((diffPosition)curDiffPos);
				SetBrightness(initBrightness);
				SetGain(initGain);
            }

			//start video again after taking tiled shots
			string sendmsg = "";
			if (goPreXY &&
				!hardware.MoveStage(stageMoveType.stageMoveTypeToPoint, prex, prey, null, out sendmsg, true, true)) {
				errormsg += "," + sendmsg;
			}
			if (lenschanged) {
				lensChangeDone = false;
				lenschanged = false;
				instrumentDelegate ch_del = new instrumentDelegate(ChangeLensDone);
				// Restoring the lens waits only if the change started; brightness and video are
				// reset either way.
				if (ChangeLens((int)origobj, out sendmsg, ch_del)) {
					while (!lensChangeDone) {
						System.Threading.Thread.Sleep(100);
						Application.DoEvents();
					}
				}
				SetBrightness(hardware.GetNewBrightness());
				StartVideo();
			}

			UpdateOverlay();
			NotifyParentForm(userControlClicks.cutOperationDone, userControlTypes.saveOptions, 0);
			if (bTrackball)
				hardware.SetTrackball(true, null);

			statMsg = "Tiled image of slide {0} completed.";
			UpdateStatusBarLog(String.Format(statMsg, slideID), null, null, null);
			return take_bool;
		}

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public bool Autofocus() {
			Cursor.Current = Cursors.WaitCursor;
			bool bret = true;
			bool bTrackball;
            int delayMsecs = (int)afParam[7];

			int afCount = 0;
			if (!hardware.SetTrackball(false, out bTrackball))
				return false;

			ClearOverlay();


			float origZ = 0f;
			hardware.GetCurrentFocusPositionEx(out origZ, true);

			float brightness;
			float newBrightness;
			GetFocusBrightness(out brightness, out newBrightness);

			float curZ;
			// Probe: move one step of -1 and measure again to see how much the focus value
			// changes.
			hardware.MoveFocusDoF(null, -1, out curZ, false);

			System.Threading.Thread.Sleep(100);
			float newBrightness1;
			GetFocusBrightness(out newBrightness, out newBrightness1);
			string stmessage = "Starting autofocus...";
			UpdateStatusBarLog(stmessage, null, null, null);
			// The coarse scan runs when the value is under 5 and changed by less than afParam[0] -
			// 1 relative to itself, or when it is under afParam[9]. Example: afParam[0] 1.1 and a
			// value going from 4 to 3.8 is a 5% change, under 10%, so the coarse scan runs.
			if ((brightness < 5 &&
				Math.Abs(brightness - newBrightness)/brightness < (afParam[0] - 1.0f)) ||
				brightness < afParam[9] ) {
				hardware.MoveFocusAFStart(out curZ);
				afCount = (int)afParam[3];
				try {
					bret = FindFocus(afParam[1], afParam[5], afParam[0], -1, 0, ref curZ, afCount, delayMsecs);
				} catch (Exception exc)	{
					MessageBox.Show(exc.Message);
				}

			}
				
			if (bret) { // coarse focus was set
				System.Threading.Thread.Sleep(delayMsecs);
				// The fine count is afParam[5] / afParam[6] but at least afParam[4]; for example,
				// 50 / 5 = 10 with a minimum of 12 gives 12.
				afCount = (int)( afParam[5]/afParam[6]);
				afCount = (int)(afCount > afParam[4] ? afCount : afParam[4]);
				try {
					bret = FindFocus(afParam[2], afParam[6], afParam[0], -1, curZ, ref curZ, afCount, delayMsecs);
				} catch (Exception exc) {
					MessageBox.Show(exc.Message);
				}
			}

			// The caught exceptions leave bret as it was before the failed call.
			if (bret) {
					SetFocus(curZ);
			} else {
				// set original focus
				if (origZ > 0) {
					hardware.SetFocusEx(origZ, true, false);
				}
			}

			UpdateOverlay();

			if (bTrackball)
				hardware.SetTrackball(true, null);

			stmessage = bret ? "Completed autofocus." : "Cancelled autofocus.";
			UpdateStatusBarLog(stmessage, null, null, null);
			Cursor.Current = Cursors.Default;
			return bret;
		}

		/// <summary>
		/// A single fine pass. If the focus value is already at least afLast, the focus is kept and
		/// the value returned as afNew. Otherwise it probes one step down: if the value barely
		/// changes or is low, the fine scan runs; if not, the better of the two positions is kept.
		/// Always returns true, with the chosen z in afZPos.
		/// </summary>
		public bool AutofocusFine(float afLast, out float afNew, out float afZPos) {
			afNew = afLast;
			afZPos = -1;
			bool bTrackball;
			if (!hardware.SetTrackball(false, out bTrackball))
				return false;

			bool bret = true;
			Cursor.Current = Cursors.WaitCursor;

			float origZ = 0f;
			hardware.GetCurrentFocusPositionEx(out origZ, true);

			string stmessage = "Starting autofocus...";
			UpdateStatusBarLog(stmessage, null, null, null);
			float curZ;
			afZPos = origZ;
			curZ = origZ;
			float brightness, newBrightness;
			GetFocusBrightness(out brightness, out newBrightness);

			if (brightness >= afLast) {
				afNew = brightness;
				if (bTrackball)
					hardware.SetTrackball(true, null);
				stmessage = "Completed fine autofocus." ;
				UpdateStatusBarLog(stmessage, null, null, null);
				Cursor.Current = Cursors.Default;
				return true;
			}

			hardware.MoveFocusDoF(null, -1, out curZ, false);
			System.Threading.Thread.Sleep(100);
			float newBrightness1;
			GetFocusBrightness(out newBrightness, out newBrightness1);
            int delayMsecs = (int)afParam[7];
            int afCount;
			if (Math.Abs(brightness - newBrightness)/brightness  < (afParam[0] - 1.0f) ||
				brightness < afParam[9] )
            {
				afCount = (int)afParam[4];
				try {
					bret = FindFocus(afParam[2], afParam[6], afParam[0], -1,
						curZ, ref curZ, afCount, delayMsecs);
					if (bret) {
						SetFocus(curZ);
						afZPos = curZ;
					} else {
						// set original focus
						if (origZ > 0) {
							hardware.SetFocusEx(origZ, true, false);
						}
					}

				} catch (Exception exc)	{
					MessageBox.Show(exc.Message);
				}
			} else {
				// The probe made it worse, so focus returns to origZ; otherwise the probe position
				// stays.
				if (brightness > newBrightness) {
                        // set original focus
                        hardware.SetFocusEx(origZ, true, false);
                } else 
					afZPos = curZ;
			}

			if (bTrackball)
				hardware.SetTrackball(true, null);

			stmessage = bret ? "Completed fine autofocus." : "Cancelled fine autofocus.";
			UpdateStatusBarLog(stmessage, null, null, null);
			Cursor.Current = Cursors.Default;
			// afNew is measured again at the final position.
			GetFocusBrightness(out afNew, out newBrightness);
			return true;
		}

		/// <summary>
		/// Hill climb: moves by startdof, then by sdof for each further sample, up to afCount
		/// samples, recording z and focus value. It stops early when the value drops sharply
		/// (previous over current above sThreshold) or falls more than afParam[8] times in a row,
		/// then sets focus to the z of the best sample. Returns false only when Esc was pressed.
		/// </summary>
		public bool FindFocus(float startdof, float sdof, float sThreshold, float sAbort,
								float zmin, ref float curZ, int afCount, int afDelay) {
			bool bret = true;

			float tcurZ;
			int i;
			// afCount must be at least 1, since sample 0 is always written.
			float [] zpos = new float [afCount];
			float [] brightness = new float [afCount];
			for (i = 0; i < afCount; i++)
				brightness[i] = zpos[i] = 0;

			hardware.MoveFocusDoF(null, startdof, out tcurZ, false);
			zpos[0] = tcurZ;
            System.Threading.Thread.Sleep(150);
			float tbrightness;
			GetFocusBrightness(out brightness[0], out tbrightness);

			float prevBrightness = brightness[0];
			i = 1;
			int nDecreased = 0;
			for (; i < afCount; i++) {
				Application.DoEvents();
				if (DidUserAbortOperation()) {
					ClearEscapeKey();
					return false;
				}
				hardware.MoveFocusDoF(null, sdof, out tcurZ, false);	//step + zDoF
				System.Threading.Thread.Sleep(afDelay);						//wait
				zpos[i] = tcurZ;
				// A failed reading repeats the previous value, which counts as a decrease.
				if (!GetFocusBrightness(out brightness[i], out tbrightness))
					brightness[i] = prevBrightness;
				prevBrightness = brightness[i];
				// Example: threshold 1.2 with values 100 then 80 gives 1.25, which stops the scan.
				// The first step's ratio is not tested (i > 1).
				if (i > 1 && (brightness[i - 1]/brightness[i] > sThreshold)) {
					break;
				}
				// Example with afParam[8] = 2: three non-increases in a row end the scan, and any
				// rise resets the count.
				if (brightness[i] <= brightness[i-1]) {
					nDecreased++;
					if (nDecreased <= (int)afParam[8])
						continue;
					break;
				}
				else
					nDecreased = 0;
			}
			// A break leaves i on the sample that triggered it, which is left out of the maximum
			// search.
			i = i < afCount ? i : afCount;
            float maxBr = 0;
            int maxBrIndex = 0;
            for (int j=0;j<i;j++)
            {
                if (maxBr < brightness[j])
                {
                    maxBr = brightness[j];
                    maxBrIndex = j;
                }
            }
            // Ties keep the earliest sample, and all-zero values leave index 0.
            curZ = zpos[maxBrIndex];
            hardware.SetFocusEx(curZ, false, true);
			return bret;
		}

		/// <summary>
		/// Up to two rounds ask the parent to bring the brightness index toward tgtBIndex, stopping
		/// once the measured index is within 5%; target 100 and a measured 96 stops. A target of 0
		/// returns at once. The last brightness the parent returned is applied at the end.
		/// </summary>
		public bool AutoBrightness(float tgtBIndex, int BSteps) {
			bool bret = false;
			
			if (tgtBIndex == 0)
				return true;
			Cursor.Current = Cursors.WaitCursor;

			string stmessage = "Starting autobrightness...";
			UpdateStatusBarLog(stmessage, null, null, null);
			float brightnessValue = 0;
			float curBIndex = 0;
			for (int i = 0; i < 2; i++) {
				bret = SetAutoBrightness(tgtBIndex, out curBIndex, out brightnessValue, BSteps);
				System.Threading.Thread.Sleep(25);
				float u;
				GetFocusBrightness(out u, out curBIndex);	//reset new brightness value measured by video
				if (Math.Abs((tgtBIndex - curBIndex)/tgtBIndex) < 0.05)
					break;
				System.Threading.Thread.Sleep(50);
			}
			SetBrightness(brightnessValue);
			Cursor.Current = Cursors.Default;
			 stmessage = "Completed autobrightness.";
			UpdateStatusBarLog(stmessage, null, null, null);
			return bret;
		}

		/// <summary>
		/// The parent writes the current index and the brightness into objs[1] and objs[2].
		/// </summary>
		private bool SetAutoBrightness(float tgtBIndex, out float curBIndex, out float brightnessValue, int BSteps) {
			bool bret = true;
			brightnessValue = curBIndex = 0;
			object[] objs = new object[4];
			objs[0] = tgtBIndex;
			objs[1] = curBIndex;
			objs[2] = brightnessValue;
			objs[3] = BSteps;
			if (bret = CallForm1Method("SetAutoBrightness", objs)) {
				curBIndex = (float)objs[1];
				brightnessValue = (float)objs[2];
			}
			return bret;
		}

		/// <summary>
		/// The dialog's owner is set to the parent form on every call.
		/// </summary>
		public bool ShowFadingDialog(string msgTitle, string msgText, System.Drawing.Image showImage, float startOpacity, float showTime, bool fadeAway) {
			p3MsgDialog.Owner = this.ParentForm;
			return p3MsgDialog.ShowMessage(msgTitle, msgText, showImage, startOpacity, showTime, fadeAway);
		}

		public bool ShowNonFadingDialog(string msgTitle, string msgText, System.Drawing.Point msgLoc, System.Drawing.Size msgSize, System.Drawing.Image showImage, System.Drawing.Point imgLoc, Form myParent) {
			return p3MsgDialog.ShowMessageNonFade(msgTitle, msgText, msgLoc, msgSize, showImage, imgLoc, myParent);
		}

		#endregion

		#region Lens Provider Functions

		/// <summary>
		/// Starts a lens change with video stopped and the overlay cleared; completion arrives
		/// through iDelegate. On a start failure it restores overlay and video; on success the
		/// caller restarts video after waiting.
		/// </summary>
		public bool ChangeLens(int newLens, out string errormsg, instrumentDelegate iDelegate) {

			StopVideo();
			ClearOverlay();
			string statusMsg = "Changing objective lens...";
			UpdateStatusBarLog(statusMsg, null, null, null);

			// The 100X objective shows a warning before the change.
			if (newLens == (int)objectiveID.obj100X) {
				string rstring = GetMessage(msgID.errID100XWarnMsg);
				MessageBox.Show(rstring, "Changing to 100X objective", MessageBoxButtons.OK, MessageBoxIcon.Information);
			}

			if (!hardware.ChangeLens(newLens, out errormsg, iDelegate)) {
				UpdateOverlay();
				StartVideo();
				return false;
			}
			return true;
		}

		/// <summary>
		/// Completion delegate for lens changes; it only raises the flag the waiting loops poll.
		/// </summary>
		private void ChangeLensDone(hardwareState state) {
			lensChangeDone = true;
		}

		#endregion

		#region Display Progress Bar
		/// <summary>
		/// Shows this control as a progress panel in front of its siblings. stepvalue must lie
		/// within the bar's range, or the ProgressBar throws.
		/// </summary>
		public void StartDisplayProgressBar(string msg, int stepvalue, int maxvalue, bool useTimer) {
			progressbarMessage = msg;
            // For example, "tile {0}/{1}" with maximum 20 shows "tile 1/20" at the start.
            displayProgressNumbers = (progressbarMessage.IndexOf("{0}") > -1);
			progressBar1.Maximum = maxvalue;
			progressBar1.Minimum = 1;
			progressBar1.Value = stepvalue;
            if (displayProgressNumbers) {
                label1.Text = String.Format(progressbarMessage, progressBar1.Value, progressBar1.Maximum);
            }
            else label1.Text = msg;
			this.BringToFront();
			this.Visible = true;
			// The panel is painted at once, because callers usually block the UI thread
			// afterwards.
			this.Refresh();
			if (useTimer)
				timer1.Start();
		}

		public void StopDisplayProgressBar() {
			progressbarMessage = "";
			this.Visible = false;
			timer1.Stop();
		}

		/// <summary>
		/// Advances by the bar's Step of 1 and reformats the label when the message has
		/// placeholders.
		/// </summary>
		public void StepDisplayProgressBar() {
			progressBar1.PerformStep();
			if (displayProgressNumbers) {
            label1.Text = String.Format(progressbarMessage, progressBar1.Value, progressBar1.Maximum);
			}
		}

		public void IncrementDisplayProgressBar(int nSteps) {
			progressBar1.Increment(nSteps);
		}

		#endregion

		#region Auto Modes

		public bool FindBestFocusBrightness(float focusMin, float focusMax, out float focusValue,
											out float brightnessValue, out string errormsg) {
			focusValue = brightnessValue = 0;
			errormsg = "";
			return true;
		}

		#endregion

		#region Laser Alignment and Overview Visible Settings

		/// <summary>
		/// Locates the IR laser spot in the video. With the lamp off and the diffuser moved, and
		/// IR-locate brightness and gain applied, it fires the IR laser at bias irBias, grabs a
		/// frame without overlay, turns the laser back to 0 and looks for bright spots. The centre
		/// found becomes the IR stage offset. The finally block restores laser, lamp, diffuser,
		/// brightness and gain on every path.
		/// </summary>
		public bool AutoLocateIRSpot(int irBias, bool bCap, out string statusMsg) {
			statusMsg = "";

			_irLocated = false;
			// bCap requires a cap on the slide; without it the search runs with or without one.
			if (!ActiveCapOnSlide()) {
				if (bCap) {
	                statusMsg = GetMessage(msgID.errIDNoCapOnSlide);
					return false;
				}
			}

			bool changedPwr = false;
			bool changedSettings = false;
			int savedPwr = 0;
			int capLampDiff = 0;
			int savedCapLampPos = 0;
			IRLaserSettings setting = captureGroup.cutCaptureSettings.Setting;
			int savedPower = captureGroup.cutCaptureSettings.IRPower;
			int savedDuration = captureGroup.cutCaptureSettings.IRDuration;
			float savedStartBrightness = 0;
			int savedStartGain = 0;

			ClearOverlay();
			statusMsg = "Locating IR laser spot...";
			UpdateStatusBar(statusMsg, null, null, null);

			try {
				//save UV off diffuser position
				changedPwr = hardware.GetLampPwrOnDiff(out savedPwr, out capLampDiff, out savedCapLampPos);
				hardware.SetLampOn(0);
				hardware.MoveLampDiffuserEx(diffPosition.diffAirBubble);

				try {
					// Bias order: the caller's value, else the stored IR-locate default, else
					// defaultBiasSetting.
					if (irBias == 0)
						irBias = _instrSettings.Values.IRLocateDefaults.IRBias;

					SetToDefaults(true, out savedStartBrightness, out savedStartGain);
					changedSettings = true;
				} catch {
					statusMsg = "Problem reading or setting saved instrument values for IR Locate.";
					files.errorLogger.WriteToLog(statusMsg);
					changedSettings = false;
				}

				//fire IR laser to threshold
				if (irBias == 0)
					irBias = defaultBiasSetting;
				hardware.SetIRSettings(setting, savedPower, savedDuration, irBias);
				System.Threading.Thread.Sleep(200);

				// The frame goes to a relative file name and overwrites the previous one.
				string name = "laseron.bmp";
				// Overlay drawing is turned off just for this grab and then restored.
				bool tmp = image.SaveImageWithOverlay;
				image.SaveImageWithOverlay = false;
				bool grabbed = this.SaveImageToFile(name, 0, 0);
				image.SaveImageWithOverlay = tmp;
				// The laser goes back to 0 as soon as the frame is grabbed.
				hardware.SetIRSettings(setting, savedPower, savedDuration, 0);
				if (!grabbed || !System.IO.File.Exists(name)) {
					statusMsg = "Problem acquiring image for IR auto-locate.";
					return false;
				}

				Bitmap laserOn = new Bitmap(name);
				AutoLocateIR autoLocate = new AutoLocateIR();
				int windowHalfwidthPixels = 3;
				float thresholdMaxBrightness = 100;

				Point thePoint = new Point(0,0); //spot center point
				double radius = 0;
				int nSpots = autoLocate.LocateIRLaser(laserOn, windowHalfwidthPixels, thresholdMaxBrightness, out thePoint, out radius);
				// With more than 300 spots, a second pass uses the first pass's radius output
				// minus 50 as its brightness threshold.
				if (nSpots > 300) {
					thresholdMaxBrightness = (float)radius - 50;
					statusMsg = GetMessage(msgID.infoIDNoOfSpotsDetected2);
                    files.errorLogger.WriteToLog(String.Format(statusMsg, nSpots, thresholdMaxBrightness));
					nSpots = autoLocate.LocateIRLaser(laserOn, windowHalfwidthPixels, thresholdMaxBrightness, out thePoint, out radius);
				}
				bool bret = nSpots > 0;
				laserOn.Dispose();

				if (bret) {
					_irLocated = true;
					// The spot's pixel is converted to a micron offset from the video centre and
					// stored as the IR offset.
					SetStageOffsets(hardwareMember.stageIROffset, thePoint.X, thePoint.Y);
					statusMsg = GetMessage(msgID.infoIDNoOfSpotsDetected3);
					files.errorLogger.WriteToLog(String.Format(statusMsg, nSpots, thePoint, radius));
					DrawSpotLocationIR(thePoint.X, thePoint.Y);
					statusMsg = "Ready";
					return true;
				} else {
					statusMsg = GetMessage(msgID.errIDNoIRLaserLocate);
					files.errorLogger.WriteToLog (String.Format(statusMsg, nSpots, thePoint, radius));
					return false;
				}
			}
			catch {
				statusMsg = GetMessage(msgID.errIDNoIRLaserLocate);
				return false;
			}
			finally {
				hardware.SetIRSettings(setting, savedPower, savedDuration, 0);
				if (changedPwr) {
					hardware.MoveLampDiffuserEx((diffPosition)savedCapLampPos);
					hardware.SetLampOn(capLampDiff);
					hardware.SetLampPower(savedPwr);
				}
				if (changedSettings) {
					SetBrightness(savedStartBrightness);
					SetGain (savedStartGain);
				}
				UpdateOverlay();
				UpdateStatusBar(statusMsg, null, null, null);
			}
		}

		/// <summary>
		/// Applies the IR-locate or the overview defaults and returns the brightness and gain in
		/// use before. The stored brightness is scaled by the current objective's multiplier; for
		/// example, 40 x 1.5 = 60. Only the overview variant moves the lamp diffuser. Returns the
		/// multiplier lookup result.
		/// </summary>
		private bool SetToDefaults(bool useIRLocateDefs, out float initBrightness, out int initGain) {
			bool bret = true;

			//save diffuser, bulb, gain and exposure settings
			float minB;
			float maxB;
			float delta;
			bool linear;
			GetBrightnessRange(out minB, out maxB,
													out initBrightness, out linear, out delta);	
            float minObj2xB;
            if (useIRLocateDefs) {
                minObj2xB = _instrSettings.Values.IRLocateDefaults.BrightnessForObj2X;
            }
            else {
                minObj2xB = _instrSettings.Values.OverviewDefaults.BrightnessForObj2X;
            }
			float multiplier = 0;
			bret = hardware.GetBrightnessMultiplier(brightnessID.brightnessObj2X, hardware.CurrentObjective, out multiplier);
			
			minObj2xB *= multiplier;
			
			SetBrightness(minObj2xB);

			int minGain;
			int maxGain;
			int deltaGain;
			GetGainRange(out minGain, out maxGain, out initGain, out deltaGain);

			int setGain;
			if (useIRLocateDefs) {
                setGain = _instrSettings.Values.IRLocateDefaults.CameraGain;
            }
            else {
                int pos;
                pos = _instrSettings.Values.OverviewDefaults.DiffuserPosition;
			    hardware.MoveLampDiffuserEx((diffPosition)pos);
                setGain = _instrSettings.Values.OverviewDefaults.CameraGain;
            }
			SetGain(setGain);

			return bret;
		}

        public bool SaveDefaultsForOverview() {
            int irBias = 0;
            return SaveDefaults(false, irBias);
        }

        public bool SaveDefaultsForIRLocate(int irBias) {
            return SaveDefaults(true, irBias);
        }

        /// <summary>
        /// Stores the current gain and brightness as defaults, plus the bias for IR locate or the
        /// diffuser position for the overview, then writes the settings file. The brightness is
        /// multiplied by a factor from GetBrightnessMultiplier called with the objective first, the
        /// reverse argument order of SetToDefaults. Returns the write result.
        /// </summary>
        private bool SaveDefaults(bool useIRLocateDefs, int irBias) {

            float initBrightness;
            float brightness;
            float bDelta;
            bool bLinear;
            // Only the current brightness (third output) is used from this call.
            GetBrightnessRange(out brightness, out bDelta,
                                                    out initBrightness, out bLinear, out bDelta);	
            float multiplier;
            bool b = hardware.GetBrightnessMultiplier(hardware.CurrentObjective, brightnessID.brightnessObj2X,
                                                                                    out multiplier);
            initBrightness *= multiplier;
            int minGain;
            int maxGain;
            int deltaGain;
            int initGain;
            GetGainRange(out minGain, out maxGain, out initGain, out deltaGain);

			if (useIRLocateDefs) {
                _instrSettings.Values.IRLocateDefaults.Set(initGain, initBrightness, irBias);
            }
            else {
                int pwr, onoff, diffpos;
                hardware.GetLampPwrOnDiff(out pwr, out onoff, out diffpos);
                _instrSettings.Values.OverviewDefaults.Set(initGain, initBrightness, diffpos);
            }            
            b = _instrSettings.Write();
            return b;
        }

		/// <summary>
		/// Skips the move when the diffuser is already at newDiffPos; oldPos returns the previous
		/// position either way.
		/// </summary>
		public bool MoveLampDiffuser(int newDiffPos, out int oldPos, bool setBrightness) {
            int p1, p2;
            hardware.GetLampPwrOnDiff(out p1, out p2, out oldPos);
			if (newDiffPos == oldPos)
				return true;
			return MoveLampDiffuser(newDiffPos, setBrightness);
		}

		/// <summary>
		/// setBrightness applies the brightness the hardware gives for the new position.
		/// </summary>
		public bool MoveLampDiffuser(int diffPos, bool setBrightness) {
			bool ret = hardware.MoveLampDiffuserEx((diffPosition)diffPos);
			if (setBrightness)
				SetBrightness(hardware.GetNewBrightness());
			return ret;
		}

		#endregion

		#region Pick-up Cap and Move Stage
		public bool ActiveCapOnSlide() {
			return (container != null && container.ActiveCapOnSlide());
		}

		/// <summary>
		/// Parks the stage at the load position under objective 0. It remembers the objective when
		/// over a slide, changes lens, checks clearance, sets a region around the load point and
		/// moves 50 microns past it in x and y. errormsg starts as the formatted "Load" message and
		/// later calls replace it.
		/// </summary>
		public bool MoveStageToLoadPosition(out string errormsg) {
			Cursor.Current = Cursors.WaitCursor;
			bool ret = false;
			string err = GetMessage(msgID.errIDMoveTo);
			errormsg = String.Format(err, "Load");
			UpdateStatusBarLog("Moving stage to load position....", null, null, null);
			int type = GetCurrentStageRegionType();
			if (type == (int)containerType.containerTypeSlide ||
				type == (int)containerType.containerTypeSlideHolder)
				hardware.SavedObjective = hardware.CurrentObjective;

			ChangeLensExt(0, out errormsg);

            containerLocation capInfo;
            if (container.GetLocation(containerPosition.containerPosLoad, out capInfo)) {
				CheckDestination(13, containerType.containerTypeInstrumentRegion, true);
                hardware.SetStageRegionInfo(0, capInfo.locationX + 2 * capInfo.radius, 2 * capInfo.radius,
                                    capInfo.locationY + 2 * capInfo.radius, 2 * capInfo.radius, out errormsg);
				// No completion delegate is given, so the stage move is only started here and not
				// waited for.
				ret = hardware.MoveStage(stageMoveType.stageMoveTypeToFOV,
                                                capInfo.locationX + 50, capInfo.locationY + 50, null, out errormsg, false, true);
                
			}
			UpdateStatusBarLog("Stage at load position....", null, null, null);
			Cursor.Current = Cursors.Default;
			return ret;
		}

		/// <summary>
		/// Moves the view to an offload position with MoveStage, which waits, after making sure the
		/// lens clears it, then loads the offload saved focus. Returns false when the position is
		/// unknown.
		/// </summary>
		public bool MoveToOffloadPosition(int position) {
            
            bool ret = false;
			Cursor.Current = Cursors.WaitCursor;
			string err = "Moving to offload position {0}...";
			UpdateStatusBarLog(String.Format(err, position), null, null, null);

            containerLocation posInfo;
            if (container.GetContainer(position, containerType.containerTypeOffload, out posInfo)) {
				CheckDestination(position, containerType.containerTypeOffload, true);

				ret = MoveStage(stageMoveType.stageMoveTypeToFOV,
                        posInfo.locationX, posInfo.locationY, true, false);

				SetSavedFocus(savedFocusIndex.savedFocusOffloaded);
			}
			err = "View on offload position {0}.";
			UpdateStatusBarLog(String.Format(err, position), null, null, null);
			Cursor.Current = Cursors.Default;
			return ret;
		}

		/// <summary>
		/// Reactivates a cap sitting at one of the four offload positions: it becomes active at
		/// index position - 1 and the parent is asked to place it. Any other cap position gives the
		/// "no active cap" message.
		/// </summary>
		public bool MoveOffloadCapToSlide(int position, out string errormsg) {
			
            bool ret = false;
			errormsg = "";
			Cursor.Current = Cursors.WaitCursor;

            containerLocation capInfo;
            if (GetCapLocationInfo(null, position, containerType.containerTypeCap, out capInfo)) {
                if (capInfo.position != containerPosition.containerPosOffload_1 &&
                    capInfo.position != containerPosition.containerPosOffload_2 &&
                    capInfo.position != containerPosition.containerPosOffload_3 &&
                    capInfo.position != containerPosition.containerPosOffload_4) {
                    errormsg = GetMessage(msgID.errIDNoActiveCap);
				} else {
					container.SetActiveCapIndex(position - 1);
					PlaceCap();
					ret = true;
				}
			} else
                errormsg = GetMessage(msgID.errIDNoActiveCap);
			Cursor.Current = Cursors.Default;
			return ret;
		}

		/// <summary>
		/// Moves the stage and waits. It updates the stage region for the slide at the target, or
		/// sets a zero-size region at the point, and switches the parent's active slide when
		/// setActive is set and the slide changes. It then polls for completion up to 200 times at
		/// 200 ms, with Esc halting the stage. Simulation returns right after the move starts.
		/// </summary>
		public bool MoveStage(stageMoveType typeMove, float micronX, float micronY, bool adjParXY, bool setActive) {
			bool bTrackball;
			string errstr;
			int newRegionID;
			float slideX, slideWidth, slideY, slideHeight;
			if (!hardware.SetTrackball(false, out bTrackball))
				return false;

			UpdateStatusBarLog("Moving to specified stage position...", null, null, null);
			container.GetSlideIDAtPosition(micronX, micronY, out newRegionID);
			if (newRegionID > 0) {
				hardware.container.GetSlideInfo(newRegionID, out slideX, out slideY, out slideWidth, out slideHeight);
				hardware.SetStageRegionInfo(newRegionID, slideX, slideWidth, slideY, slideHeight, out errstr);
				if (setActive) {
					int capID, oldRegionID;
					GetCapSlideInfoMicron(out capID, out oldRegionID);
				if (oldRegionID != newRegionID)
						GotoSlide(newRegionID);
				}
			} else
				hardware.SetStageRegionInfo(0, micronX, 0, micronY, 0, out errstr);
				
			instrumentDelegate del = new instrumentDelegate(MoveStageDone);
			stageMoveDone = false;
			hardware.MoveStage(typeMove, micronX, micronY, del, out errstr, adjParXY, true);

			int j;
			if (simulate)
				return true;
			for (j=0; !stageMoveDone && j < 200;j++) {
				Application.DoEvents();
				System.Threading.Thread.Sleep(200);
				if (DidUserAbortOperation()) {
					ClearEscapeKey();
					UpdateStatusBarLog("User aborted operation.", null, null, null);
					hardware.HaltInstrument(hardwareType.hardwareTypeStage);
					return false;
				}
			}

			UpdateOverlay();

			if (bTrackball)
				hardware.SetTrackball(true, null);

			return true;
		}

		/// <summary>
		/// Chooses a saved-focus slot from what lies under (x, y): offload positions use slot 0,
		/// the three top positions slot 1, anything else -1. Moving into slot 1 also restores an
		/// objective saved before an automatic lens change; 999 means none is saved. Returns true
		/// when no container is at the point or the slot is unchanged.
		/// </summary>
		public bool SetSavedFocus(float x, float y) {
			bool bret = true;
            containerLocation capInfo = new containerLocation();
            if (container.GetLocationAtPoint(x, y, out capInfo)) {
                int sfIndex = 0;
                if (capInfo.position == containerPosition.containerPosOffload_1 ||
                    capInfo.position == containerPosition.containerPosOffload_2 ||
                    capInfo.position == containerPosition.containerPosOffload_3 ||
                    capInfo.position == containerPosition.containerPosOffload_4) {
					sfIndex = 0;
                } else if (capInfo.position == containerPosition.containerPosTopBacklit) {
					sfIndex = 1;
                } else if (capInfo.position == containerPosition.containerPosTopFrosted) {
					sfIndex = 1;
                } else if (capInfo.position == containerPosition.containerPosTopSemi) {
					sfIndex = 1;
				} else
					sfIndex = -1;
				if (sfIndex == 1 && (int)hardware.SavedObjective != 999) {
					if (hardware.SavedObjective != hardware.CurrentObjective) {
						string err;
						ChangeLensExt((int)hardware.SavedObjective, out err);
					}
					hardware.ResetSavedObjective();
				} 
				if (sfIndex == SavedFocusIndex)
					return true;
				SavedFocusIndex = sfIndex;

				//zUV is not home posted after 20,000 microns may bring it to 0,0 or micronX, micronY
				//this is to prevent arm going by the homepost
				hardware.FocusSetSavedIndex(sfIndex);
				if (sfIndex >= 0) {
					float z;
					bret = hardware.MoveFocusSaved(sfIndex, out z);
					// A returned z of 0 is not passed on to the parent.
					if (z != 0) 
						SetFocus(z);
				}
			}
			return bret;
		}

		/// <summary>
		/// Same as above for an explicit slot; here the last-position slot is the one that restores
		/// a saved objective.
		/// </summary>
		private bool SetSavedFocus(savedFocusIndex sfIndex) {
			int index = (int)sfIndex;
			string errstr;
			if (sfIndex == savedFocusIndex.savedFocusLastPosition &&
				(int)hardware.SavedObjective != 999) {
				if (hardware.SavedObjective != hardware.CurrentObjective)
					ChangeLensExt((int)hardware.SavedObjective, out errstr);
				hardware.ResetSavedObjective();
			}
			if (index == SavedFocusIndex)
				return true;
			SavedFocusIndex = index;
			bool bret = true;

			hardware.FocusSetSavedIndex(index);
			if (index >= 0) {
				float z;
				bret = hardware.MoveFocusSaved(index, out z);
				if (z != 0) 
					SetFocus(z);
			}
			return bret;
		}

		private void AutoDocClear() {
			aSnapInfo.Clear();
		}

		/// <summary>
		/// Single-frame "before" shot at the current stage point. It stores the shot's offset from
		/// the active cap and takes the next suffix number; nothing happens without an active cap
		/// position.
		/// </summary>
		private void AutoSpeBefore() {
			float x, y;
			float cap_x, cap_y;
			if (image.AutoDoc && container.GetActiveCapPosition(out cap_x, out cap_y)) {
				hardware.GetCurrentStagePosition(out x, out y, true);
				SnapshotInfo ssi = new SnapshotInfo(x, y, x - cap_x, y - cap_y, hardware.CurrentObjective, image.SuffixNumber);
				aSnapInfo.Add(ssi);
				image.SuffixNumber = image.SuffixNumber + 1;
				AutoDocSnapshot(SnapshotType.SpecBefore, ssi.seq);
			}
		}

		/// <summary>
		/// Tiled "before" shot of the given area. A non-zero AreaWidth marks the entry as tiled for
		/// the later shots.
		/// </summary>
		private void AutoSpeBefore(float x, float y, float w, float h) {
			float cap_x, cap_y;
			if (image.AutoDoc && container.GetActiveCapPosition(out cap_x, out cap_y)) {
				SnapshotInfo ssi = new SnapshotInfo(x, y, x - cap_x, y - cap_y, hardware.CurrentObjective, image.SuffixNumber);
				ssi.AreaWidth = w;
				ssi.AreaHeight = h;
				aSnapInfo.Add(ssi);
				image.SuffixNumber = image.SuffixNumber + 1;
				System.Drawing.PointF p = new System.Drawing.PointF(0, 0);
				AutoDocStitchedImage(SnapshotType.SpecBefore, ssi, p);
			}
		}

		/// <summary>
		/// Revisits each stored location not yet shot and takes its "after" specimen image the same
		/// way as the "before" one, then marks it done.
		/// </summary>
		private bool AutoSpeAfter() {
			string msg;
			if (image.AutoDoc) {
				StartVideo();
				foreach (SnapshotInfo ssi in aSnapInfo) {
					if (!ssi.snapped) {
						hardware.MoveStage(stageMoveType.stageMoveTypeToPoint, ssi.StageX, ssi.StageY,
							 null, out msg, true, true);
						if (ssi.AreaWidth == 0)
							AutoDocSnapshot(SnapshotType.SpecAfter, ssi.seq);
						else {
							System.Drawing.PointF p = new System.Drawing.PointF(0, 0);
							AutoDocStitchedImage(SnapshotType.SpecAfter, ssi, p);
						}
						ssi.snapped = true;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// For each stored location, moves to the drop point plus the stored offset from the cap,
		/// so the same spot is imaged on the offloaded cap. Example: a shot at (10,000, 5,000) with
		/// the cap at (9,000, 4,000) has offset (1,000, 1,000); a drop at (80,000, 20,000) goes to
		/// (81,000, 21,000).
		/// </summary>
		private bool AutoCapAfter(float offloadX, float offloadY, containerLocation capInfo) {
			string msg;
			if (image.AutoDoc) {
				StartVideo();
				foreach (SnapshotInfo ssi in aSnapInfo) {
					hardware.MoveStage(stageMoveType.stageMoveTypeToPoint,
						ssi.deltaX + offloadX, ssi.deltaY + offloadY, null, out msg, true, true);
					if (ssi.AreaWidth == 0)
						AutoDocSnapshot(SnapshotType.CapAfter, ssi.seq);
					else {
						System.Drawing.PointF p = new System.Drawing.PointF(offloadX, offloadY);
						AutoDocStitchedImage(SnapshotType.CapAfter, ssi, p);
					}
				}
			}
			return true;
		}
	
		/// <summary>
		/// Saves the current frame under the auto-document name and logs the result.
		/// </summary>
		private bool AutoDocSnapshot(SnapshotType sst, int snapseq) {
			string filenameTile;
			string filename = AutoDocFilename(sst, snapseq, out filenameTile);
            bool bret = SaveImageToFile(filename, 0, 0);
			if (bret)
				UpdateStatusBarLog("Saved auto-document file: " + filename, null, null, null);
			else
				UpdateStatusBarLog("Failed to acquire image for auto-document", null, null, null);
			return bret;
		}

		/// <summary>
		/// Tiled auto-document shot. It scans the stored area, starting at the stored point or, for
		/// the cap shot, at the offset plus the drop point. The stitched TIFF is saved as the tiles
		/// file, and the parent is asked to write the final file at the scale fp in pixels per
		/// micron.
		/// </summary>
		private bool AutoDocStitchedImage(SnapshotType sst, SnapshotInfo ssi, System.Drawing.PointF offPoint) {
			bool bret = false;
			string filenameTile;
			string filename = AutoDocFilename(sst, ssi.seq, out filenameTile);
			float fp = hardware.MicronToPixel(1.0f);
			string msg;
			int nx; int ny;
			System.Drawing.Image stitchImage = null;
			System.Drawing.Graphics stitchGraphics = null;
			if (sst == SnapshotType.CapAfter)
				bret = TakeTiledImageOfArea(filenameTile, 0, 0, ssi.deltaX + offPoint.X,
					ssi.deltaY + offPoint.Y, ssi.AreaWidth, ssi.AreaHeight, stageMoveType.stageMoveTypeToFOV, out msg, out nx, out ny, (int)(ssi.AreaWidth * fp), (int)(ssi.AreaHeight * fp), 0, 0, out stitchImage, out stitchGraphics);
			else
				bret = TakeTiledImageOfArea(filenameTile, 0, 0, ssi.StageX, ssi.StageY, ssi.AreaWidth, ssi.AreaHeight, 
                    stageMoveType.stageMoveTypeToFOV, out msg, out nx, out ny,
					(int)(ssi.AreaWidth * fp), (int)(ssi.AreaHeight  * fp), 0, 0, out stitchImage, out stitchGraphics);
			if (bret) {
				if (stitchImage != null) {
					if (System.IO.File.Exists(filenameTile)) {
						System.IO.File.Delete(filenameTile);
					}
					stitchImage.Save(filenameTile, System.Drawing.Imaging.ImageFormat.Tiff);
					stitchGraphics.Dispose();
					stitchImage.Dispose();
				}
				AddImageOverlayAndMeta(filenameTile, filename, ssi.StageX, ssi.StageY, ssi.AreaWidth, ssi.AreaHeight, fp);
				UpdateStatusBarLog("Saved auto-document file: " + filename, null, null, null);
			}
			else
				UpdateStatusBarLog("Failed to acquire image for auto-document", null, null, null);
			return bret;
		}

		/// <summary>
		/// Builds "folder\prefix" + seq + "_" + label, with .tif or .jpeg from the image settings,
		/// and the tiles name with "_tiles.tif". Example: prefix "AD", seq 3 and label "pre" give
		/// "AD3_pre.tif" and "AD3_pre_tiles.tif".
		/// </summary>
		private string AutoDocFilename(SnapshotType sst, int snapseq, out string filenameTile) {
			filenameTile = "";
			string filename = files.AutodocFilePath + "\\" + image.AutoDocPrefix;
			filename = filename + snapseq;
			switch (sst) {
				case (SnapshotType.SpecBefore):
					filename = filename + "_" + image.LabelSpecimenBefore;
					break;
				case (SnapshotType.SpecAfter):
					filename = filename + "_" + image.LabelSpecimenAfter;
					break;
				case (SnapshotType.CapAfter):
					filename = filename + "_" + image.LabelCapAfter;
					break;
			}
            filenameTile = filename + "_tiles.tif";
            if (image.ImageFileExtension == imageFileExtensions.TIFF)
                filename = filename + ".tif";
            else
                filename = filename + ".jpeg";
			
			return filename;
		}
		#endregion // Pick-up Cap

		#region Script Functions
		/// <summary>
		/// Runs a script on the UI thread; an empty name asks the user for a .txt or .scp file. Any
		/// exception, including one from a command, is logged and ends the script.
		/// </summary>
		public void RunScriptFile(string inputfile) {
			try {
				string filename = inputfile;

				if (filename == null || filename == "") {
					OpenFileDialog openFileDialog1 = new OpenFileDialog();
					openFileDialog1.Title = "Select Script File to Run";
					openFileDialog1.InitialDirectory = files.applicationFolder;
					openFileDialog1.Filter = "Script files (*.txt; *.scp)|*.txt;*.scp";
					openFileDialog1.FilterIndex = 1;
					openFileDialog1.RestoreDirectory = true;
					if (openFileDialog1.ShowDialog() == DialogResult.OK)
						filename = openFileDialog1.FileName;
					else
						return;
				}
				RunScriptThread(filename);
			} catch (Exception exc) {
				UpdateStatusBarLog("Script file error: " + exc.Message, null, null, null);
			}
		}

		/// <summary>
		/// Reads one command per line and runs it until the file ends, a command returns false
		/// (including exit) or Esc is pressed. In repeat mode lines are also stored and then
		/// replayed.
		/// </summary>
		private void RunScriptThread(string scriptfile) {
			UpdateStatusBarLog("Run script file: " + scriptfile + ".", null, null, null);
			StreamReader sr = new StreamReader(scriptfile);
			try {
				string cmdstr = sr.ReadLine();
				while (cmdstr != null) {
					if (!ProcessScriptCommand(cmdstr)) {
						break;
					}
					// Example: "repeat:2", A, B, "endrepeat" stores [repeat:2, A, B]; replay
					// starts at index 1, so A and B run once while being stored and twice more on
					// replay.
					if (ScriptMode == RepeatMode.RepeatRun) {
						if (RepeatLoops < 1) {
							ScriptMode = RepeatMode.ReadFile;
							RepeatCommands.Clear();
							CurrentRepeatCommand = 1;
							cmdstr = sr.ReadLine();
						}
						else {
							cmdstr = (string)RepeatCommands[CurrentRepeatCommand];
							CurrentRepeatCommand++;
							// At the end of the stored body one loop is used up and replay starts
							// again at index 1.
							if (CurrentRepeatCommand >= RepeatCommands.Count) {
								RepeatLoops--;
								CurrentRepeatCommand = 1;
							}
						}
					} else {
						if (ScriptMode == RepeatMode.RepeatSave)
							RepeatCommands.Add(cmdstr);
						cmdstr = sr.ReadLine();
					}
					Application.DoEvents();
					// Esc also drops any stored repeat body and returns to reading the file.
					if (DidUserAbortOperation()) {
						RepeatCommands.Clear();
						ScriptMode = RepeatMode.ReadFile;
						CurrentRepeatCommand = 1;
						ClearEscapeKey();
						UpdateStatusBarLog("User cancelled.", null, null, null);
						break;
					}
				}
			} finally {
				sr.Close();
			}
			UpdateStatusBarLog("Script file " + scriptfile + " completed.", null, null, null);
		}

		/// <summary>
		/// Lines are "command:arguments". The command is case-insensitive, and lines without ':' or
		/// with unknown commands are ignored and return true. Most argument parses are wrapped so a
		/// bad value is ignored; offloadmove and repeat are not, and their exceptions end the
		/// script through RunScriptFile.
		/// </summary>
		private bool ProcessScriptCommand(string cmdline) {
			bool bRet = true;
			int pos = cmdline.IndexOf(":");
			if (pos >= 0) {
				string cmdstr = cmdline.Substring(0, pos).ToLower();
				string tstr;
				int x, slide, offloadPos;
				float flen, yoff;
				object [] os;
				objectiveID id;
				string curstr;
				switch (cmdstr) {
					case "stagemove": // move stage to any XY
						// move to direct location 
						try {
							// Exactly six characters are read after "x=" and after "y="; for
							// example, "stagemove: x=012000 y=034500" moves to (12000, 34500).
							x = cmdline.IndexOf("x=");
							flen = Convert.ToSingle(cmdline.Substring(x+2, 6));
							x = cmdline.IndexOf("y=");
							yoff = Convert.ToSingle(cmdline.Substring(x+2, 6));
							bRet = MoveStage(stageMoveType.stageMoveTypeToPoint, flen, yoff, true, true);
						} catch {
						}
						break;
					case "slidemove": // move stage to slide #
						try {
							// Slide and offload numbers are one digit right after the colon, as in
							// "slidemove:2".
							slide = Convert.ToInt32(cmdline.Substring(pos+1, 1));
							GotoSlide(slide);
						} catch {
						}
						break;
					case "loadcap": // load cap
						PlaceCap();
						break;
					case "cut": // cut
						CutItems();
						break;
					case "capture": // capture
						CaptureItems();
						break;
					case "offloadcap": // offload cap
						OffloadCap();
						break;
					case "replacecap": // replace cap
						try {
							offloadPos = Convert.ToInt32(cmdline.Substring(pos+1, 1));
							os = new object[1];
							// The active cap index is zero-based, while the script's offload
							// position is one-based.
							os[0] = offloadPos - 1;
							CallForm1Method("SetActiveCapIndex", os);
							bRet = MoveOffloadCapToSlide(offloadPos, out tstr);
						} catch {
						}
						break;
					case "offloadmove": // move stage to offload position($)
						offloadPos = Convert.ToInt32(cmdline.Substring(pos+1, 1));
						bRet = MoveToOffloadPosition(offloadPos);
						break;
					case "objective": // change objective
						try {
							id = objStrToID(cmdline.Substring(pos+1).ToLower());
							int newLens = (int)id;
							// Changes lens directly through the hardware and waits on its thread,
							// then tells the parent. Unlike ChangeLensExt, it does not restore
							// brightness or focus.
							if (hardware.ChangeLens(newLens, out curstr, null))	{
                                while (hardware.ThreadRunning()) {
	    							Application.DoEvents();
					    			System.Threading.Thread.Sleep(50);
                                }
							} else {
								StartVideo();
							}
                            ChangeLensExt(newLens);
			    				UpdateOverlay();
						} catch {
						}
                        break;
					case "autofocus": //do auto focus
						bRet = Autofocus();
						break;
					case "clearmarkup": // clear markup
						// Selecting all with -1, -1 and then deleting the selection clears every
						// drawing item.
						SelectItemsInGroup(-1, -1);
						DeleteItemsInGroup(-1, -1);
						break;
					case "openmarkup": // open new markup file
						string markfile;
						markfile = cmdline.Substring(pos+1);
						// Markup files are read relative to the application folder.
						captureGroup.DeserializeDrawingItems(files.applicationFolder + "\\" + markfile);
						UpdateOverlay();
						UpdateOverview();
						UpdateSelectControl();
						break;
					case "presentstage": // move stage to load position ($)
						bRet = MoveStageToLoadPosition(out tstr);
						break;
					case "repeat": // repeat x
                        // The repeat count is a single digit.
                        RepeatLoops = Convert.ToInt32(cmdline.Substring(pos+1, 1));
						ScriptMode = RepeatMode.RepeatSave;
						RepeatCommands.Clear();
						break;
					case "endrepeat": // endrepeat
                        ScriptMode = RepeatMode.RepeatRun;
						CurrentRepeatCommand = 1;
						break;
					case "exit": // exit
						bRet = false;
						break;
				}
			}

			return bRet;
		}

		/// <summary>
		/// Maps "4x" through "100x" to objectives; anything else, including "2x", gives 2X. Callers
		/// pass lower-case text.
		/// </summary>
		public objectiveID objStrToID(string objstring) {
			objectiveID id = objectiveID.obj2X;
			if (objstring == "4x") 
				id = objectiveID.obj4X;
			else if (objstring == "10x")
				id = objectiveID.obj10X;
			else if (objstring == "20x")
				id = objectiveID.obj20X;
			else if (objstring == "40x")
				id = objectiveID.obj40X;
			else if (objstring == "60x")
				id = objectiveID.obj60X;
			else if (objstring == "100x")
				id = objectiveID.obj100X;
			return id;
		}
		#endregion /* Script functions */

		#region License check

		/// <summary>
		/// Validates a licensed feature. On failure it can tell the user whether the key has
		/// expired or is missing. Returns the validation result.
		/// </summary>
		public bool CheckLicense(FileManager.FeatureID keyID, bool displayMsg) {
			FileManager.KeyResult licRet;
			bool ret = true;
			if (!files.ValidateLicense(keyID, out licRet)) {
				ret = false;
				string dispmsg;

				if (licRet == FileManager.KeyResult.keyExpired)
					dispmsg = "Your key to use this feature has already expired.";
				else
					dispmsg = "You do not have a valid key to use this feature.";

				if (displayMsg)
                    MessageBox.Show(dispmsg, "Licensed feature", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return ret;
		}


		#endregion /* License*/
	}
}
