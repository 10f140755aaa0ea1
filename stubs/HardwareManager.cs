// Stand-in for the instrument: no device is attached here; keeps the instrument's state in memory
// and finishes every command before it returns.
using System;
using System.Collections;
using CommonTypesParms;

namespace HardwareManager
{
	public class hardwareManager
	{
		public FileManager.fileManager fileMgr = null;
		public ContainerManager.containerManager container = null;
		public bool bDoHome = false;
		public bool uvEnhancedLaser = false;
		public bool swInterlockBypass = false;
		public hardwareCriticalState CriticalState = hardwareCriticalState.hardwareCriticalStateNone;
		public objectiveID CurrentObjective = objectiveID.obj10X;
		public objectiveID SavedObjective = (objectiveID)999;	// 999 = none saved
		// [objective, 0], 2X to 100X
		public double[,] PixelsPerMicron = { { 0.2 }, { 0.4 }, { 1 }, { 2 }, { 4 }, { 6 }, { 10 } };

		// per objective, 2X to 100X
		private float[] clearance = { 12000, 10000, 9000, 6000, 3000, 2000, 1500 };
		private float[] dof = { 50, 25, 8, 4, 2, 1.5f, 1 };
		private float[] brightnessMultiplier = { 1.0f, 1.1f, 1.2f, 1.3f, 1.4f, 1.5f, 1.6f };
		private float[] afParam = { 1.5f, 0, -2, 40, 10, 4, 0.5f, 10, 2, 5 };

		// stage, microns; starts at the load place
		private const float loadX = 80000, loadY = 5000;
		private const float travelX = 160000, travelY = 90000;
		private float stageX = loadX, stageY = loadY;
		private float uvOffsetX = 10, uvOffsetY = -10;
		private float irOffsetX = 0, irOffsetY = 0;
		private float irLocateOffsetX = 0, irLocateOffsetY = 0;
		private float capX = -1, capY = -1;	// -1,-1 = no cap on a slide

		// focus, microns
		private float z = 1000;
		private int savedFocusIndex = -1;
		private float[] savedZ = new float[2];
		private bool[] hasSavedZ = new bool[2];

		// lamp, lasers, misc
		private int lampPower = 50, lampOn = 1, diffuser = 0;
		private int uvPower = 0;
		private bool uvOn = false;
		private int irPower = 0, irBias = 0, irDuration = 0;
		private heartbeatDelegate heartbeat = null;
		private bool heartbeatRunning = false;
		private bool trackball = false;
		private bool movingContainer = false;

		private void Done(instrumentDelegate del) {
			if (del != null)
				del(hardwareState.hardwareStateReady);
		}

		private bool MoveStageTo(float x, float y, instrumentDelegate del, out string err) {
			err = "";
			if (x < 0 || x > travelX || y < 0 || y > travelY) {
				err = String.Format("Stage target [{0}, {1}] is outside the stage travel.", x, y);
				return false;
			}
			stageX = x;
			stageY = y;
			Done(del);
			return true;
		}

		public bool Initialize(out string err) {
			err = "";
			if (bDoHome) {
				stageX = loadX;
				stageY = loadY;
			}
			return true;
		}

		public bool Shutdown(out string err) {
			err = "";
			heartbeatRunning = false;
			return true;
		}

		public bool ThreadRunning() {
			return false;
		}

		public void HaltInstrument(hardwareType type) {
		}

		public void KillCurrentOperation() {
		}

		#region Stage
		public bool MoveStage(stageMoveType type, float x, float y, instrumentDelegate del, out string err, bool adjXY, bool b) {
			return MoveStageTo(x, y, del, out err);
		}

		public bool PickupContainer(float x, float y, bool adjXY, bool weight, instrumentDelegate del, out string err) {
			return MoveStageTo(x, y, del, out err);
		}

		public bool DropContainer(float x, float y, bool adjXY, bool weight, instrumentDelegate del, out string err) {
			return MoveStageTo(x, y, del, out err);
		}

		public bool GetCurrentStagePosition(out float x, out float y, bool b) {
			x = stageX;
			y = stageY;
			return true;
		}

		public bool GetCurrentStagePositionEx(out float x, out float y, bool b1, bool b2) {
			return GetCurrentStagePosition(out x, out y, b1);
		}

		public bool GetCurrentStagePositionFw(out float x, out float y, bool b) {
			return GetCurrentStagePosition(out x, out y, b);
		}

		// The stand-in has no regions: any target within the stage travel is allowed.
		public bool SetStageRegionInfo(int id, float x, float width, float y, float height, out string err) {
			err = "";
			return true;
		}

		public bool SetStageRegionInfo(float x, float y, out string err) {
			err = "";
			return true;
		}

		// No region change needs a focus move in the stand-in.
		public bool StageCrossRegionFocusMove(float x, float y, ref float focus) {
			return false;
		}

		// Only the IR offsets are set; the UV and cap offsets are fixed.
		public bool SetStageMembers(hardwareMember member, float x, float y, bool b) {
			if (member == hardwareMember.stageIROffset) {
				irOffsetX = x;
				irOffsetY = y;
			} else if (member == hardwareMember.stageIRLocateOffset) {
				irLocateOffsetX = x;
				irLocateOffsetY = y;
			} else
				return false;
			return true;
		}

		public bool GetStageMembers(hardwareMember member, out float x, out float y, out string err) {
			err = "";
			x = y = 0;
			if (member == hardwareMember.stageUVOffset) {
				x = uvOffsetX;
				y = uvOffsetY;
			} else if (member == hardwareMember.stageIROffset) {
				x = irOffsetX;
				y = irOffsetY;
			} else if (member == hardwareMember.stageIRLocateOffset) {
				x = irLocateOffsetX;
				y = irLocateOffsetY;
			}
			return true;
		}

		public void SetStageCapPosition(float x, float y) {
			capX = x;
			capY = y;
		}

		public bool SetTrackball(bool on, out bool wasOn) {
			wasOn = trackball;
			trackball = on;
			return true;
		}

		public bool SetTrackball(bool on, instrumentDelegate del) {
			trackball = on;
			Done(del);
			return true;
		}

		// Answers the old flag and sets the new one.
		public bool GetMovingContainer(bool moving) {
			bool old = movingContainer;
			movingContainer = moving;
			return old;
		}

		public void SetMovingContainer(bool moving) {
			movingContainer = moving;
		}
		#endregion

		#region Objectives
		public bool ChangeLens(int newLens, out string err, instrumentDelegate del) {
			err = "";
			if (newLens < 0 || newLens > 6) {
				err = String.Format("Objective {0} does not exist.", newLens);
				return false;
			}
			CurrentObjective = (objectiveID)newLens;
			Done(del);
			return true;
		}

		public void ResetSavedObjective() {
			SavedObjective = (objectiveID)999;
		}

		// True when the container depth is more than the objective clears.
		public bool CheckObjKnockStage(float depth, int lens, out string err) {
			err = "";
			if (depth > clearance[lens]) {
				err = String.Format("Objective {0} does not clear a depth of {1} microns.", (objectiveID)lens, depth);
				return true;
			}
			return false;
		}

		public bool CheckObjKnockStage(float depth, out string err) {
			return CheckObjKnockStage(depth, (int)CurrentObjective, out err);
		}

		// False when the current objective clears; else the highest magnification that clears.
		public bool GetNextHighestMag(float depth, out int next, out string err) {
			next = (int)CurrentObjective;
			err = "";
			if (depth <= clearance[next])
				return false;
			for (int i = clearance.Length - 1; i >= 0; i--) {
				if (depth <= clearance[i]) {
					next = i;
					return true;
				}
			}
			err = String.Format("No objective clears a depth of {0} microns.", depth);
			return false;
		}

		public float MicronToPixel(float microns) {
			return microns * (float)PixelsPerMicron[(int)CurrentObjective, 0];
		}

		public float PixelToMicron(float pixels) {
			return pixels / (float)PixelsPerMicron[(int)CurrentObjective, 0];
		}

		// The brightness to use after a lens change.
		public float GetNewBrightness() {
			return 50 * brightnessMultiplier[(int)CurrentObjective];
		}

		// From the 2X brightness to the objective's brightness.
		public bool GetBrightnessMultiplier(brightnessID from, objectiveID obj, out float multiplier) {
			multiplier = brightnessMultiplier[(int)obj];
			return true;
		}

		// From the objective's brightness back to the 2X brightness.
		public bool GetBrightnessMultiplier(objectiveID obj, brightnessID to, out float multiplier) {
			multiplier = 1 / brightnessMultiplier[(int)obj];
			return true;
		}
		#endregion

		#region Focus
		public bool GetFocusDoF(out float[] depthOfField) {
			depthOfField = dof;
			return true;
		}

		public bool GetAutofocusParam(out float[] p) {
			p = afParam;
			return true;
		}

		public bool MoveFocusDoF(instrumentDelegate del, float nDoF, out float newZ, bool b) {
			z += nDoF * dof[(int)CurrentObjective];
			newZ = z;
			Done(del);
			return true;
		}

		public bool MoveFocusAFStart(out float newZ) {
			z = 500;
			newZ = z;
			return true;
		}

		public bool SetFocusEx(float newZ, bool b1, bool b2) {
			z = newZ;
			return true;
		}

		public bool GetCurrentFocusPositionEx(out float curZ, bool b) {
			curZ = z;
			return true;
		}

		public bool GetCurrentFocusPositionMem(out float curZ, bool b) {
			curZ = z;
			return true;
		}

		// Saves the current z under the old index (if one was set), then makes index current.
		public void FocusSetSavedIndex(int index) {
			if (savedFocusIndex >= 0) {
				savedZ[savedFocusIndex] = z;
				hasSavedZ[savedFocusIndex] = true;
			}
			savedFocusIndex = index;
		}

		// Moves to the saved z of index and answers it; answers 0 (no move) when none is saved.
		public bool MoveFocusSaved(int index, out float newZ) {
			newZ = 0;
			if (hasSavedZ[index]) {
				z = savedZ[index];
				newZ = z;
			}
			return true;
		}
		#endregion

		#region Lamp
		public bool GetLampPwrOnDiff(out int power, out int on, out int diffuserPosition) {
			power = lampPower;
			on = lampOn;
			diffuserPosition = diffuser;
			return true;
		}

		public void SetLampOn(int on) {
			lampOn = on;
		}

		public void SetLampPower(int power) {
			lampPower = power;
		}

		public bool MoveLampDiffuserEx(diffPosition pos) {
			diffuser = (int)pos;
			return true;
		}
		#endregion

		#region Lasers
		public bool FindInstrument(hardwareType type) {
			return true;
		}

		// The UV laser has one setting, its power; both outs answer it.
		public bool GetUVSettings(out int power, out int power2, bool b, out bool on) {
			power = uvPower;
			power2 = uvPower;
			on = uvOn;
			return true;
		}

		public void SetUVSettings(int power) {
			uvPower = power;
			uvOn = true;
		}

		// bias > 0 = the laser fires
		public void SetIRSettings(IRLaserSettings setting, int power, int duration, int bias) {
			irPower = power;
			irDuration = duration;
			irBias = bias;
		}

		public bool GetIRSettings(IRLaserSettings setting, out int power, out int bias, out int duration) {
			power = irPower;
			bias = irBias;
			duration = irDuration;
			return true;
		}

		// Refused at 2X.
		public bool CheckLaserStatus(hardwareType type, out laserStatus status) {
			status = new laserStatus();
			status.capInView = CapSet();
			return CurrentObjective != objectiveID.obj2X;
		}

		private bool CapSet() {
			return !(capX == -1 && capY == -1);
		}

		private int CountSelected(ArrayList points) {
			int n = 0;
			foreach (MicronPoint p in points) {
				if (p.Status != drawingItemStatus.drawingItemUnselected)
					n++;
			}
			return n;
		}

		public void PreLaserCutCommanding() {
		}

		public void PostLaserCutCommanding() {
		}

		public bool CutPoints(ref ArrayList points, int speed, int power, bool moveZ, out CutCaptureResult result, instrumentDelegate del) {
			result = new CutCaptureResult();
			result.pointsdone = CountSelected(points);
			result.errorstr = String.Format("{0} points cut.", result.pointsdone);
			if (heartbeat != null && heartbeatRunning) {
				laserStatus status = new laserStatus();
				status.capInView = CapSet();
				heartbeat(callbackAction.heartBeatCompleteUVCut, status);
			}
			Done(del);
			return true;
		}

		public bool CapturePoints(ref ArrayList points, out CutCaptureResult result, instrumentDelegate del) {
			result = new CutCaptureResult();
			result.pointsdone = CountSelected(points);
			result.errorstr = String.Format("{0} points captured.", result.pointsdone);
			Done(del);
			return true;
		}
		#endregion

		#region Heartbeat and fluorescence
		// Keeps the delegate; no thread and no timer.
		public void StartCCUHeartBeat(heartbeatDelegate del) {
			heartbeat = del;
			heartbeatRunning = true;
		}

		public void StopCCUHeartBeat() {
			heartbeatRunning = false;
		}

		public void RestartCCUHeartBeat() {
			heartbeatRunning = true;
		}

		public bool FluorInitialized() {
			return true;
		}

		public bool FluorInitDevice(out string err) {
			err = "";
			return true;
		}
		#endregion
	}
}
