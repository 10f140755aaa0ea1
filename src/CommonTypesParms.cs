/*
 * Defines the enums, delegates and data holders passed among the host form, the capture group
 * manager and the container manager, with positions in stage microns. Member names matter as text
 * as well as values: the container manager turns the type, position and material attributes of
 * Containers.xml into these enums by name with Enum.Parse.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CommonTypesParms
{
	/// <summary>
	/// Types shared by the control, its managers, the instrument and the host form.
	/// </summary>
	public enum objectiveID { obj2X = 0, obj4X, obj10X, obj20X, obj40X, obj60X, obj100X };
	public enum stageMoveType { stageMoveTypeToPoint, stageMoveTypeToFOV, stageMoveTypeToFOVAndLCM };
	/// <summary>
	/// The container manager treats containerTypeCap and containerTypeOffload as circles around
	/// their current location and every other type as a rectangle hanging down from its reference
	/// corner. Point lookups that skip regions keep only containerTypeSlide among the rectangles.
	/// </summary>
	public enum containerType { containerTypeCap, containerTypeSlide, containerTypeSlideHolder, containerTypeOffload,
		containerTypeInstrumentRegion };
	/// <summary>
	/// A cap counts as on a slide only in the three containerPosTop positions; a lookup by position
	/// returns the first container in file order holding it.
	/// </summary>
	public enum containerPosition { containerPosNone, containerPosLoad, containerPosCapWeight,
		containerPosOffload_1, containerPosOffload_2, containerPosOffload_3, containerPosOffload_4,
		containerPosTopBacklit, containerPosTopFrosted, containerPosTopSemi };
	public enum materialType { materialTypeNone, materialTypeRed };
	public enum savedFocusIndex { savedFocusOffloaded = 0, savedFocusLastPosition = 1 };
	public enum hardwareMember { stageUVOffset, stageIROffset, stageCapOffset, stageIRLocateOffset };
	public enum hardwareType { hardwareTypeStage, hardwareTypeLaserCutOn, hardwareTypeLaserCaptureOn };
	public enum hardwareCriticalState { hardwareCriticalStateNone, hardwareCriticalStateError };
	public enum hardwareState { hardwareStateReady };
	public enum callbackAction { heartBeatFocusUpdate, heartBeatLaserCheck, heartBeatCompleteUVCut, heartBeatCCuDown,
		heartBeatBlockUvShutter, heartBeatCapError, heartBeatPumpError, heartBeatLaserCommError };
	public enum IRLaserSettings { irSettingLaser };
	public enum brightnessID { brightnessObj2X };
	public enum diffPosition { diffAirBubble = 3 };
	public enum drawingItemStatus { drawingItemTodo, drawingItemCut, drawingItemSnapshotAndCut, drawingItemUnselected };
	public enum drawingPointType { drawingCutPoint, drawingCapturePoint };
	public enum lcmCutMode { lcmCutModeCommon, lcmCutModeCapture, lcmCutModeSelectedGroup };
	public enum drawingTool { DrawingOff };
	public enum imageFileExtensions { TIFF, JPEG };
	public enum imageTypes { imageTypeSnapshot, imageTypeTiled };
	public enum userControlClicks { capCenterview, cutOperationDone };
	public enum userControlTypes { buttonClick, commonControl, optionsForm, saveOptions };

	public delegate void instrumentDelegate(hardwareState state);
	public delegate void heartbeatDelegate(callbackAction action, laserStatus status);
	public delegate void UpdateOverlayEventHandler(object sender, EventArgs e);

	/// <summary>
	/// A place on the stage. locationX/Y is the reference corner (largest X and Y); a slide runs
	/// from there down by width and height. currentLocationX/Y is where the container is now.
	/// </summary>
	public struct containerLocation
	{
		/// <summary>
		/// Being a struct, a containerLocation is copied on assignment, so editing one returned by
		/// a lookup changes nothing stored until it is passed to SetContainer.
		/// </summary>
		public string name;
		public string Annotation;
		public containerType type;
		public containerPosition position;
		public float locationX;
		public float locationY;
		public float currentLocationX;
		public float currentLocationY;
		public float width;
		public float height;
		public float depth;
		public float radius;
		public float slideOffsetLeft;
		public float slideOffsetRight;
		public float slideOffsetTop;
		public float slideOffsetBottom;
		public bool WeightOn;
	}

	public class MicronPoint
	{
		public float X;
		public float Y;
		/// <summary>
		/// These two indexes point back into the capture group lists, so a deletion in that group
		/// can leave them naming a different item; Status is the item's status when the point was
		/// made.
		/// </summary>
		public int itemsIndex;
		public int captureGroupIndex;
		public drawingItemStatus Status;
	}

	public class DrawItemInfo
	{
		/// <summary>
		/// GroupIndex and ItemIndex are read; GetItemsInfo writes the bounds as the smallest X and
		/// Y of the item's points plus the width and height of their box.
		/// </summary>
		public int GroupIndex;
		public int ItemIndex;
		public float boundX;
		public float boundY;
		public float boundW;
		public float boundH;
	}

	public class CutCaptureResult
	{
		public int pointsdone = 0;
		public string errorstr = "";
	}

	/// <summary>
	/// What a cap report prints: the cap, where it is, the items recorded on it (DrawItemInfo) and
	/// one line per capture group.
	/// </summary>
	public class ContainerReportInfo
	{
		public string name = "";
		public int id;
		public string Annotation = "";
		public containerPosition position;
		public float locationX;
		public float locationY;
		/// <summary>
		/// GetContainerReportInfo appends to these lists rather than replacing them, so a reused
		/// instance gathers the entries of every report it was filled for.
		/// </summary>
		public ArrayList CutItems = new ArrayList();
		public ArrayList CapturedItems = new ArrayList();
		public ArrayList CaptureGroups = new ArrayList();
	}

	public class ImagePropValues
	{
		public int slideId;
		public string slname = "";
		public string slnotes = "";
		public int capId;
		public string capname = "";
		public string capnotes = "";
		public float scale;
		public float stagex;
		public float stagey;
		public string obj = "";
		public Color[] cgcolors;
		public string laserSets = "";
	}

	public class laserStatus
	{
		public bool capInView;
	}

	/// <summary>
	/// Camera properties handed between the control and the host.
	/// </summary>
	public class camVCDprops
	{
	}

	/// <summary>
	/// Root of P3CommSettings.xml.
	/// </summary>
	public class commPortSerializer
	{
		public int simulate;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct MEMORYSTATUS
	{
		public uint dwLength;
		public uint dwMemoryLoad;
		public uint dwTotalPhys;
		public uint dwAvailPhys;
		public uint dwTotalPageFile;
		public uint dwAvailPageFile;
		public uint dwTotalVirtual;
		public uint dwAvailVirtual;
	}

	public class TestTimer
	{
		/// <summary>
		/// Set when the object is made, so GetElapsedTime before any Start counts from
		/// construction.
		/// </summary>
		private DateTime startTime = DateTime.Now;

		public void Start()
		{
			startTime = DateTime.Now;
		}

		/// <summary>
		/// Seconds since Start.
		/// </summary>
		public double GetElapsedTime()
		{
			return (DateTime.Now - startTime).TotalSeconds;
		}
	}
}
