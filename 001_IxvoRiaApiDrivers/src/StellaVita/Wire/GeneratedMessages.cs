/*
 * Defines the StellaVita wire protocol's event and command codes as protobuf enums; the number of
 * each member is what is sent, and OriginalName gives the protobuf name that Google.Protobuf
 * reflection and JSON formatting use.
 */
namespace IxvoRia.Api.Drivers.StellaVita.Wire;

using pbr = global::Google.Protobuf.Reflection;

/// <summary>
/// Events are matched by number, not position: members are listed out of numeric order, so 185 sits
/// after 577, and any ordering or range check based on declaration order would be wrong.
/// </summary>
public enum EventType {
  /// <summary>
  /// Zero is the proto3 default, so an unset event type field reads as EvtUndefined rather than
  /// failing.
  /// </summary>
  [pbr::OriginalName("EVT_UNDEFINED")] EvtUndefined = 0,
  [pbr::OriginalName("EVT_GLOBAL_INFO")] EvtGlobalInfo = 1,
  [pbr::OriginalName("EVT_GLOBAL_STATE")] EvtGlobalState = 2,
  [pbr::OriginalName("EVT_GUIDE_STAR_PROFILE_UPDATE")] EvtGuideStarProfileUpdate = 511,
  [pbr::OriginalName("EVT_GUIDE_START")] EvtGuideStart = 562,
  [pbr::OriginalName("EVT_GUIDE_STEP")] EvtGuideStep = 563,
  [pbr::OriginalName("EVT_GUIDE_STOP")] EvtGuideStop = 564,
  [pbr::OriginalName("EVT_GUIDE_STAR_SELECTED")] EvtGuideStarSelected = 565,
  [pbr::OriginalName("EVT_GUIDE_STAR_LOST")] EvtGuideStarLost = 566,
  [pbr::OriginalName("EVT_GUIDE_LOCK_POSITION")] EvtGuideLockPosition = 573,
  [pbr::OriginalName("EVT_GUIDE_GRAPH")] EvtGuideGraph = 577,
  /// <summary>
  /// 185 here is an event code; CmdCameraGetImageSize also uses 185, so an event number must never
  /// be cast to CommandType.
  /// </summary>
  [pbr::OriginalName("EVT_CAMERA_CAPTURE_COMPLETE")] EvtCameraCaptureComplete = 185,
  [pbr::OriginalName("EVT_MOUNT_GO_HOME_STOP")] EvtMountGoHomeStop = 216,
  [pbr::OriginalName("EVT_GUIDE_SETTLE_STOP")] EvtGuideSettleStop = 572,
}

/// <summary>
/// An unknown number arriving on the wire is kept as a plain integer cast to CommandType, so a
/// switch over these members needs a default branch.
/// </summary>
public enum CommandType {
  [pbr::OriginalName("CMD_UNDEFINED")] CmdUndefined = 0,
  [pbr::OriginalName("CMD_GLOBAL_GET_LOCATION")] CmdGlobalGetLocation = 14,
  [pbr::OriginalName("CMD_CAMERA_GET_IMAGE_SIZE")] CmdCameraGetImageSize = 185,
  [pbr::OriginalName("CMD_CAMERA_SET_RTSP_SOURCE")] CmdCameraSetRtspSource = 109,
  [pbr::OriginalName("CMD_GUIDE_GET_LOCK_POSITION")] CmdGuideGetLockPosition = 567,
  [pbr::OriginalName("CMD_CAMERA_SET_GAIN")] CmdCameraSetGain = 119,
  [pbr::OriginalName("CMD_CAMERA_SET_EXPOSURE")] CmdCameraSetExposure = 123,
  [pbr::OriginalName("CMD_CAMERA_GET_TEMPERATURE")] CmdCameraGetTemperature = 133,
  [pbr::OriginalName("CMD_CAMERA_GET_COOLING_ONOFF")] CmdCameraGetCoolingOnoff = 134,
  [pbr::OriginalName("CMD_CAMERA_SET_COOLING_ONOFF")] CmdCameraSetCoolingOnoff = 135,
  [pbr::OriginalName("CMD_CAMERA_GET_COOLING_TEMPERATURE")] CmdCameraGetCoolingTemperature = 139,
  [pbr::OriginalName("CMD_CAMERA_SET_COOLING_TEMPERATURE")] CmdCameraSetCoolingTemperature = 140,
  [pbr::OriginalName("CMD_CAMERA_START_CAPTURE")] CmdCameraStartCapture = 183,
  [pbr::OriginalName("CMD_CAMERA_STOP_CAPTURE")] CmdCameraStopCapture = 184,
  [pbr::OriginalName("CMD_MOUNT_SET_TRACK_ONOFF")] CmdMountSetTrackOnoff = 219,
  [pbr::OriginalName("CMD_MOUNT_GET_LOCATION")] CmdMountGetLocation = 214,
  [pbr::OriginalName("CMD_MOUNT_GO_HOME")] CmdMountGoHome = 227,
  [pbr::OriginalName("CMD_MOUNT_GET_PARK_ONOFF")] CmdMountGetParkOnoff = 230,
  [pbr::OriginalName("CMD_MOUNT_SET_PARK_ONOFF")] CmdMountSetParkOnoff = 231,
  [pbr::OriginalName("CMD_MOUNT_GET_COORDINATE")] CmdMountGetCoordinate = 239,
  [pbr::OriginalName("CMD_MOUNT_GOTO_COORDINATE")] CmdMountGotoCoordinate = 241,
  [pbr::OriginalName("CMD_MOUNT_STOP_GOTO")] CmdMountStopGoto = 242,
  [pbr::OriginalName("CMD_MOUNT_GET_GOTOING")] CmdMountGetGotoing = 243,
  [pbr::OriginalName("CMD_FILTERWHEEL_GET_DATA_BUNDLE")] CmdFilterwheelGetDataBundle = 301,
  [pbr::OriginalName("CMD_FILTERWHEEL_GET_SLOT_NUMBER")] CmdFilterwheelGetSlotNumber = 311,
  [pbr::OriginalName("CMD_FILTERWHEEL_SET_SLOT_NUMBER")] CmdFilterwheelSetSlotNumber = 312,
  [pbr::OriginalName("CMD_GUIDE_GET_DATA_BUNDLE")] CmdGuideGetDataBundle = 501,
  [pbr::OriginalName("CMD_GUIDE_START")] CmdGuideStart = 561,
  /// <summary>
  /// 562 stops guiding here, whereas 562 in EventType is EvtGuideStart; the two enums share numbers
  /// with different meanings.
  /// </summary>
  [pbr::OriginalName("CMD_GUIDE_STOP")] CmdGuideStop = 562,
}
