/*
 * Defines a protobuf message that carries a uint Id and a CommandType, plus at most one payload
 * object chosen from a 28-way oneof. All of the oneof's alternatives share one storage slot,
 * commandPayload_, and commandPayloadCase_ records which alternative it holds. Typed property
 * setters switch that case, getters return null unless it matches, and ClearCommandPayload resets
 * both fields together. Writing goes through WriteTo into InternalWriteTo, and CalculateSize must
 * predict the exact byte count. Reading goes through Parser or MergeFrom(CodedInputStream) into
 * InternalMergeFrom, which decodes one tag at a time and keeps unrecognized tags in _unknownFields
 * so they are written back out. Clone, Equals, GetHashCode and MergeFrom all take the active case
 * into account.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace IxvoRia.Api.Drivers.StellaVita.Wire {

  /// <summary>Reply to a RequestCommand: the id and command type echoed back, with the O_* payload of the command.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class ResponseCommand : pb::IMessage<ResponseCommand>, pb::IBufferMessage {
    /// <summary>
    /// Shared parser whose factory builds a fresh, empty ResponseCommand for each parse, so every
    /// parse starts from no Id, CmdUndefined and no payload.
    /// </summary>
    private static readonly pb::MessageParser<ResponseCommand> _parser = new pb::MessageParser<ResponseCommand>(() => new ResponseCommand());
    /// <summary>
    /// Stores fields whose tags the read switch does not list. It is null until unknown data is
    /// read or merged in, so the hash, write and size code checks it for null before use.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<ResponseCommand> Parser { get { return _parser; } }
    /// <summary>
    /// Takes the entry at index 4 of the message types in StellaVitaReflection's file descriptor.
    /// The lookup is positional, so it depends on the order of messages in that descriptor.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[4]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public ResponseCommand() { }
    /// <summary>
    /// Makes a deep copy. Scalars are copied by value, and the active payload is cloned rather than
    /// shared, so changing the copy's payload leaves the source alone.
    /// </summary>
    public ResponseCommand(ResponseCommand other) : this() {
      id_ = other.id_;
      commandType_ = other.commandType_;
      // Only the active alternative is cloned. Assigning it through its property also sets
      // commandPayloadCase_ on the copy. With case None no branch runs, and the copy keeps no
      // payload.
      switch (other.CommandPayloadCase) {
        case CommandPayloadOneofCase.GlobalGetLocation: GlobalGetLocation = other.GlobalGetLocation.Clone(); break;
        case CommandPayloadOneofCase.CameraGetImageSize: CameraGetImageSize = other.CameraGetImageSize.Clone(); break;
        case CommandPayloadOneofCase.CameraSetRtspSource: CameraSetRtspSource = other.CameraSetRtspSource.Clone(); break;
        case CommandPayloadOneofCase.GuideGetLockPosition: GuideGetLockPosition = other.GuideGetLockPosition.Clone(); break;
        case CommandPayloadOneofCase.CameraSetGain: CameraSetGain = other.CameraSetGain.Clone(); break;
        case CommandPayloadOneofCase.CameraSetExposure: CameraSetExposure = other.CameraSetExposure.Clone(); break;
        case CommandPayloadOneofCase.CameraGetTemperature: CameraGetTemperature = other.CameraGetTemperature.Clone(); break;
        case CommandPayloadOneofCase.CameraGetCoolingOnoff: CameraGetCoolingOnoff = other.CameraGetCoolingOnoff.Clone(); break;
        case CommandPayloadOneofCase.CameraSetCoolingOnoff: CameraSetCoolingOnoff = other.CameraSetCoolingOnoff.Clone(); break;
        case CommandPayloadOneofCase.CameraGetCoolingTemperature: CameraGetCoolingTemperature = other.CameraGetCoolingTemperature.Clone(); break;
        case CommandPayloadOneofCase.CameraSetCoolingTemperature: CameraSetCoolingTemperature = other.CameraSetCoolingTemperature.Clone(); break;
        case CommandPayloadOneofCase.CameraStartCapture: CameraStartCapture = other.CameraStartCapture.Clone(); break;
        case CommandPayloadOneofCase.CameraStopCapture: CameraStopCapture = other.CameraStopCapture.Clone(); break;
        case CommandPayloadOneofCase.MountSetTrackOnoff: MountSetTrackOnoff = other.MountSetTrackOnoff.Clone(); break;
        case CommandPayloadOneofCase.MountGetLocation: MountGetLocation = other.MountGetLocation.Clone(); break;
        case CommandPayloadOneofCase.MountGoHome: MountGoHome = other.MountGoHome.Clone(); break;
        case CommandPayloadOneofCase.MountGetParkOnoff: MountGetParkOnoff = other.MountGetParkOnoff.Clone(); break;
        case CommandPayloadOneofCase.MountSetParkOnoff: MountSetParkOnoff = other.MountSetParkOnoff.Clone(); break;
        case CommandPayloadOneofCase.MountGetCoordinate: MountGetCoordinate = other.MountGetCoordinate.Clone(); break;
        case CommandPayloadOneofCase.MountGotoCoordinate: MountGotoCoordinate = other.MountGotoCoordinate.Clone(); break;
        case CommandPayloadOneofCase.MountStopGoto: MountStopGoto = other.MountStopGoto.Clone(); break;
        case CommandPayloadOneofCase.MountGetGotoing: MountGetGotoing = other.MountGetGotoing.Clone(); break;
        case CommandPayloadOneofCase.FilterwheelGetDataBundle: FilterwheelGetDataBundle = other.FilterwheelGetDataBundle.Clone(); break;
        case CommandPayloadOneofCase.FilterwheelGetSlotNumber: FilterwheelGetSlotNumber = other.FilterwheelGetSlotNumber.Clone(); break;
        case CommandPayloadOneofCase.FilterwheelSetSlotNumber: FilterwheelSetSlotNumber = other.FilterwheelSetSlotNumber.Clone(); break;
        case CommandPayloadOneofCase.GuideGetDataBundle: GuideGetDataBundle = other.GuideGetDataBundle.Clone(); break;
        case CommandPayloadOneofCase.GuideStart: GuideStart = other.GuideStart.Clone(); break;
        case CommandPayloadOneofCase.GuideStop: GuideStop = other.GuideStop.Clone(); break;
      }
      // Unknown fields are cloned as well, so the copy writes out the same unrecognized data as
      // its source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    /// <summary>
    /// Delegates to the copy constructor, so it returns the same deep copy described there.
    /// </summary>
    public ResponseCommand Clone() { return new ResponseCommand(this); }

    /// <summary>Field number for the "id" field.</summary>
    public const int IdFieldNumber = 1;
    /// <summary>
    /// Defaults to 0. InternalWriteTo skips a 0 Id, so after a round trip an Id of 0 cannot be told
    /// apart from one that was never set.
    /// </summary>
    private uint id_;
    public uint Id { get { return id_; } set { id_ = value; } }

    /// <summary>Field number for the "command_type" field.</summary>
    public const int CommandTypeFieldNumber = 2;
    /// <summary>
    /// Starts at CmdUndefined, which acts as unset: it is not written, not hashed, and MergeFrom
    /// never copies it over an existing value.
    /// </summary>
    private CommandType commandType_ = CommandType.CmdUndefined;
    public CommandType CommandType { get { return commandType_; } set { commandType_ = value; } }

    /// <summary>Field number for the "global_get_location" field.</summary>
    public const int GlobalGetLocationFieldNumber = 24;
    /// <summary>
    /// Every payload property below follows the same pattern. The getter casts commandPayload_ only
    /// when the case matches and returns null otherwise. The setter overwrites the shared slot, so
    /// setting one alternative drops any other. Example: after CameraSetGain = x, setting
    /// GlobalGetLocation = y makes CameraSetGain read null, and setting null makes the case None.
    /// Field 24 uses tag 24*8+2 = 194, written as the bytes 194, 1.
    /// </summary>
    public O_GlobalGetLocation GlobalGetLocation {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation ? (O_GlobalGetLocation) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GlobalGetLocation; }
    }

    /// <summary>Field number for the "camera_get_image_size" field.</summary>
    public const int CameraGetImageSizeFieldNumber = 185;
    /// <summary>
    /// Field 185 gives tag 185*8+2 = 1482. InternalWriteTo emits it as the varint bytes 202, 11:
    /// the low seven bits are 74, plus 128 for the continuation bit, and 1482 &gt;&gt; 7 = 11.
    /// </summary>
    public O_CameraGetImageSize CameraGetImageSize {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize ? (O_CameraGetImageSize) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetImageSize; }
    }

    /// <summary>Field number for the "camera_set_rtsp_source" field.</summary>
    public const int CameraSetRtspSourceFieldNumber = 109;
    /// <summary>
    /// Field 109 gives tag 109*8+2 = 874. It is written as the bytes 234, 6 and matched as case 874
    /// when reading.
    /// </summary>
    public O_CameraSetRtspSource CameraSetRtspSource {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource ? (O_CameraSetRtspSource) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetRtspSource; }
    }

    /// <summary>Field number for the "guide_get_lock_position" field.</summary>
    public const int GuideGetLockPositionFieldNumber = 567;
    /// <summary>
    /// Field 567 is the highest number in the oneof. Its tag 4538 still fits in two varint bytes
    /// (186, 35), as does any field number up to 2047. That is why CalculateSize adds a flat 2 for
    /// every payload.
    /// </summary>
    public O_GuideGetLockPosition GuideGetLockPosition {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition ? (O_GuideGetLockPosition) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideGetLockPosition; }
    }

    /// <summary>Field number for the "camera_set_gain" field.</summary>
    public const int CameraSetGainFieldNumber = 119;
    /// <summary>
    /// Field 119 gives tag 954, written as 186, 7. The first byte 186 is shared with other fields,
    /// so only the second byte tells them apart on the wire.
    /// </summary>
    public O_CameraSetGain CameraSetGain {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain ? (O_CameraSetGain) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetGain; }
    }

    /// <summary>Field number for the "camera_set_exposure" field.</summary>
    public const int CameraSetExposureFieldNumber = 123;
    /// <summary>
    /// Field 123 gives tag 954 + 32 = 986, written as 218, 7.
    /// </summary>
    public O_CameraSetExposure CameraSetExposure {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure ? (O_CameraSetExposure) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetExposure; }
    }

    /// <summary>Field number for the "camera_get_temperature" field.</summary>
    public const int CameraGetTemperatureFieldNumber = 133;
    /// <summary>
    /// Field 133 gives tag 1066, written as 170, 8.
    /// </summary>
    public O_CameraGetTemperature CameraGetTemperature {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature ? (O_CameraGetTemperature) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetTemperature; }
    }

    /// <summary>Field number for the "camera_get_cooling_onoff" field.</summary>
    public const int CameraGetCoolingOnoffFieldNumber = 134;
    /// <summary>
    /// Field 134 gives tag 1074, written as 178, 8. Note the property is spelled
    /// CameraGetCoolingOnoff while its type is spelled O_CameraGetCoolingOnOff.
    /// </summary>
    public O_CameraGetCoolingOnOff CameraGetCoolingOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff ? (O_CameraGetCoolingOnOff) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetCoolingOnoff; }
    }

    /// <summary>Field number for the "camera_set_cooling_onoff" field.</summary>
    public const int CameraSetCoolingOnoffFieldNumber = 135;
    /// <summary>
    /// Field 135 gives tag 1082, written as 186, 8. Setting it replaces a CameraGetCoolingOnoff
    /// payload, since both use the same slot.
    /// </summary>
    public O_CameraSetCoolingOnOff CameraSetCoolingOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff ? (O_CameraSetCoolingOnOff) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetCoolingOnoff; }
    }

    /// <summary>Field number for the "camera_get_cooling_temperature" field.</summary>
    public const int CameraGetCoolingTemperatureFieldNumber = 139;
    /// <summary>
    /// Field 139 gives tag 1114, written as 218, 8.
    /// </summary>
    public O_CameraGetCoolingTemperature CameraGetCoolingTemperature {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature ? (O_CameraGetCoolingTemperature) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetCoolingTemperature; }
    }

    /// <summary>Field number for the "camera_set_cooling_temperature" field.</summary>
    public const int CameraSetCoolingTemperatureFieldNumber = 140;
    /// <summary>
    /// Field 140 gives tag 1122, written as 226, 8.
    /// </summary>
    public O_CameraSetCoolingTemperature CameraSetCoolingTemperature {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature ? (O_CameraSetCoolingTemperature) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetCoolingTemperature; }
    }

    /// <summary>Field number for the "camera_start_capture" field.</summary>
    public const int CameraStartCaptureFieldNumber = 183;
    /// <summary>
    /// Field 183 gives tag 1466, written as 186, 11.
    /// </summary>
    public O_CameraStartCapture CameraStartCapture {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture ? (O_CameraStartCapture) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraStartCapture; }
    }

    /// <summary>Field number for the "camera_stop_capture" field.</summary>
    public const int CameraStopCaptureFieldNumber = 184;
    /// <summary>
    /// Field 184 gives tag 1474, written as 194, 11.
    /// </summary>
    public O_CameraStopCapture CameraStopCapture {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture ? (O_CameraStopCapture) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraStopCapture; }
    }

    /// <summary>Field number for the "mount_set_track_onoff" field.</summary>
    public const int MountSetTrackOnoffFieldNumber = 219;
    /// <summary>
    /// Field 219 gives tag 1754, written as 218, 13. It is declared before field 214, so
    /// declaration order here is not numeric order.
    /// </summary>
    public O_MountSetTrackOnOff MountSetTrackOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff ? (O_MountSetTrackOnOff) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountSetTrackOnoff; }
    }

    /// <summary>Field number for the "mount_get_location" field.</summary>
    public const int MountGetLocationFieldNumber = 214;
    /// <summary>
    /// Field 214 gives tag 1714, written as 178, 13.
    /// </summary>
    public O_MountGetLocation MountGetLocation {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation ? (O_MountGetLocation) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetLocation; }
    }

    /// <summary>Field number for the "mount_go_home" field.</summary>
    public const int MountGoHomeFieldNumber = 227;
    /// <summary>
    /// Field 227 gives tag 1818, written as 154, 14.
    /// </summary>
    public O_MountGoHome MountGoHome {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome ? (O_MountGoHome) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGoHome; }
    }

    /// <summary>Field number for the "mount_get_park_onoff" field.</summary>
    public const int MountGetParkOnoffFieldNumber = 230;
    /// <summary>
    /// Field 230 gives tag 1842, written as 178, 14.
    /// </summary>
    public O_MountGetParkOnOff MountGetParkOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff ? (O_MountGetParkOnOff) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetParkOnoff; }
    }

    /// <summary>Field number for the "mount_set_park_onoff" field.</summary>
    public const int MountSetParkOnoffFieldNumber = 231;
    /// <summary>
    /// Field 231 gives tag 1850, written as 186, 14.
    /// </summary>
    public O_MountSetParkOnOff MountSetParkOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff ? (O_MountSetParkOnOff) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountSetParkOnoff; }
    }

    /// <summary>Field number for the "mount_get_coordinate" field.</summary>
    public const int MountGetCoordinateFieldNumber = 239;
    /// <summary>
    /// Field 239 gives tag 1914, written as 250, 14.
    /// </summary>
    public O_MountGetCoordinate MountGetCoordinate {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate ? (O_MountGetCoordinate) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetCoordinate; }
    }

    /// <summary>Field number for the "mount_goto_coordinate" field.</summary>
    public const int MountGotoCoordinateFieldNumber = 241;
    /// <summary>
    /// Field 241 gives tag 1930, written as 138, 15: 1930 - 15*128 = 10, plus 128 for the
    /// continuation bit.
    /// </summary>
    public O_MountGotoCoordinate MountGotoCoordinate {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate ? (O_MountGotoCoordinate) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGotoCoordinate; }
    }

    /// <summary>Field number for the "mount_stop_goto" field.</summary>
    public const int MountStopGotoFieldNumber = 242;
    /// <summary>
    /// Field 242 gives tag 1938, written as 146, 15.
    /// </summary>
    public O_MountStopGoto MountStopGoto {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto ? (O_MountStopGoto) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountStopGoto; }
    }

    /// <summary>Field number for the "mount_get_gotoing" field.</summary>
    public const int MountGetGotoingFieldNumber = 243;
    /// <summary>
    /// Field 243 gives tag 1946, written as 154, 15.
    /// </summary>
    public O_MountGetGotoing MountGetGotoing {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing ? (O_MountGetGotoing) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetGotoing; }
    }

    /// <summary>Field number for the "filterwheel_get_data_bundle" field.</summary>
    public const int FilterwheelGetDataBundleFieldNumber = 301;
    /// <summary>
    /// Field 301 gives tag 2410, written as 234, 18.
    /// </summary>
    public O_FilterwheelGetDataBundle FilterwheelGetDataBundle {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle ? (O_FilterwheelGetDataBundle) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.FilterwheelGetDataBundle; }
    }

    /// <summary>Field number for the "filterwheel_get_slot_number" field.</summary>
    public const int FilterwheelGetSlotNumberFieldNumber = 311;
    /// <summary>
    /// Field 311 gives tag 2490, written as 186, 19.
    /// </summary>
    public O_FilterwheelGetSlotNumber FilterwheelGetSlotNumber {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber ? (O_FilterwheelGetSlotNumber) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.FilterwheelGetSlotNumber; }
    }

    /// <summary>Field number for the "filterwheel_set_slot_number" field.</summary>
    public const int FilterwheelSetSlotNumberFieldNumber = 312;
    /// <summary>
    /// Field 312 gives tag 2498, written as 194, 19.
    /// </summary>
    public O_FilterwheelSetSlotNumber FilterwheelSetSlotNumber {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber ? (O_FilterwheelSetSlotNumber) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.FilterwheelSetSlotNumber; }
    }

    /// <summary>Field number for the "guide_get_data_bundle" field.</summary>
    public const int GuideGetDataBundleFieldNumber = 501;
    /// <summary>
    /// Field 501 gives tag 4010, written as 170, 31.
    /// </summary>
    public O_GuideGetDataBundle GuideGetDataBundle {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle ? (O_GuideGetDataBundle) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideGetDataBundle; }
    }

    /// <summary>Field number for the "guide_start" field.</summary>
    public const int GuideStartFieldNumber = 561;
    /// <summary>
    /// Field 561 gives tag 4490, written as 138, 35.
    /// </summary>
    public O_GuideStart GuideStart {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideStart ? (O_GuideStart) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideStart; }
    }

    /// <summary>Field number for the "guide_stop" field.</summary>
    public const int GuideStopFieldNumber = 562;
    /// <summary>
    /// Field 562 gives tag 4498, written as 146, 35. It is the last declared alternative, so it is
    /// also the last payload tested in the write and size code.
    /// </summary>
    public O_GuideStop GuideStop {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideStop ? (O_GuideStop) commandPayload_ : null; }
      set { commandPayload_ = value; commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideStop; }
    }

    /// <summary>
    /// The single storage slot for whichever payload is active. It is typed object and only read
    /// through a cast guarded by commandPayloadCase_, so the slot and the case must always be
    /// changed together, as the setters and ClearCommandPayload do.
    /// </summary>
    private object commandPayload_;
    /// <summary>Enum of possible cases for the "command_payload" oneof.</summary>
    public enum CommandPayloadOneofCase {
      /// <summary>
      /// None (0) means no payload. Every other member equals the field number of its alternative,
      /// so casting the case to int gives the wire field number, which GetHashCode mixes in.
      /// </summary>
      None = 0,
      GlobalGetLocation = 24,
      CameraGetImageSize = 185,
      CameraSetRtspSource = 109,
      GuideGetLockPosition = 567,
      CameraSetGain = 119,
      CameraSetExposure = 123,
      CameraGetTemperature = 133,
      CameraGetCoolingOnoff = 134,
      CameraSetCoolingOnoff = 135,
      CameraGetCoolingTemperature = 139,
      CameraSetCoolingTemperature = 140,
      CameraStartCapture = 183,
      CameraStopCapture = 184,
      MountSetTrackOnoff = 219,
      MountGetLocation = 214,
      MountGoHome = 227,
      MountGetParkOnoff = 230,
      MountSetParkOnoff = 231,
      MountGetCoordinate = 239,
      MountGotoCoordinate = 241,
      MountStopGoto = 242,
      MountGetGotoing = 243,
      FilterwheelGetDataBundle = 301,
      FilterwheelGetSlotNumber = 311,
      FilterwheelSetSlotNumber = 312,
      GuideGetDataBundle = 501,
      GuideStart = 561,
      GuideStop = 562,
    }
    /// <summary>
    /// Starts at None, so a new message has no payload and every payload getter returns null.
    /// </summary>
    private CommandPayloadOneofCase commandPayloadCase_ = CommandPayloadOneofCase.None;
    /// <summary>
    /// Read-only here. It changes only through the payload setters, ClearCommandPayload, the merge
    /// methods and parsing.
    /// </summary>
    public CommandPayloadOneofCase CommandPayloadCase { get { return commandPayloadCase_; } }
    /// <summary>
    /// Resets the case and drops the reference in one step, so no getter can cast a stale object.
    /// Id, CommandType and unknown fields are kept.
    /// </summary>
    public void ClearCommandPayload() { commandPayloadCase_ = CommandPayloadOneofCase.None; commandPayload_ = null; }

    /// <summary>
    /// The as cast turns an argument of any other type into null, which the typed overload reports
    /// as unequal.
    /// </summary>
    public override bool Equals(object other) { return Equals(other as ResponseCommand); }
    /// <summary>
    /// Compares field by field and returns false at the first difference. Comparing a message with
    /// itself returns true at once.
    /// </summary>
    public bool Equals(ResponseCommand other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Id != other.Id) return false;
      if (CommandType != other.CommandType) return false;
      // Inactive alternatives read as null on both sides, so these comparisons differ only when
      // one side has a payload the other lacks, or when both active payloads differ in content.
      // object.Equals also copes with either side being null.
      if (!object.Equals(GlobalGetLocation, other.GlobalGetLocation)) return false;
      if (!object.Equals(CameraGetImageSize, other.CameraGetImageSize)) return false;
      if (!object.Equals(CameraSetRtspSource, other.CameraSetRtspSource)) return false;
      if (!object.Equals(GuideGetLockPosition, other.GuideGetLockPosition)) return false;
      if (!object.Equals(CameraSetGain, other.CameraSetGain)) return false;
      if (!object.Equals(CameraSetExposure, other.CameraSetExposure)) return false;
      if (!object.Equals(CameraGetTemperature, other.CameraGetTemperature)) return false;
      if (!object.Equals(CameraGetCoolingOnoff, other.CameraGetCoolingOnoff)) return false;
      if (!object.Equals(CameraSetCoolingOnoff, other.CameraSetCoolingOnoff)) return false;
      if (!object.Equals(CameraGetCoolingTemperature, other.CameraGetCoolingTemperature)) return false;
      if (!object.Equals(CameraSetCoolingTemperature, other.CameraSetCoolingTemperature)) return false;
      if (!object.Equals(CameraStartCapture, other.CameraStartCapture)) return false;
      if (!object.Equals(CameraStopCapture, other.CameraStopCapture)) return false;
      if (!object.Equals(MountSetTrackOnoff, other.MountSetTrackOnoff)) return false;
      if (!object.Equals(MountGetLocation, other.MountGetLocation)) return false;
      if (!object.Equals(MountGoHome, other.MountGoHome)) return false;
      if (!object.Equals(MountGetParkOnoff, other.MountGetParkOnoff)) return false;
      if (!object.Equals(MountSetParkOnoff, other.MountSetParkOnoff)) return false;
      if (!object.Equals(MountGetCoordinate, other.MountGetCoordinate)) return false;
      if (!object.Equals(MountGotoCoordinate, other.MountGotoCoordinate)) return false;
      if (!object.Equals(MountStopGoto, other.MountStopGoto)) return false;
      if (!object.Equals(MountGetGotoing, other.MountGetGotoing)) return false;
      if (!object.Equals(FilterwheelGetDataBundle, other.FilterwheelGetDataBundle)) return false;
      if (!object.Equals(FilterwheelGetSlotNumber, other.FilterwheelGetSlotNumber)) return false;
      if (!object.Equals(FilterwheelSetSlotNumber, other.FilterwheelSetSlotNumber)) return false;
      if (!object.Equals(GuideGetDataBundle, other.GuideGetDataBundle)) return false;
      if (!object.Equals(GuideStart, other.GuideStart)) return false;
      if (!object.Equals(GuideStop, other.GuideStop)) return false;
      if (CommandPayloadCase != other.CommandPayloadCase) return false;
      // Unknown fields count toward equality, so two messages that differ only in unrecognized
      // data are unequal.
      return Equals(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// Starts at 1 and XORs in only non-default values, matching the fields Equals distinguishes.
    /// Example: Id 5 with no CommandType and no payload gives 1 ^ 5 = 4, then ^ 0 for None, so 4.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (Id != 0) hash ^= Id.GetHashCode();
      if (CommandType != CommandType.CmdUndefined) hash ^= CommandType.GetHashCode();
      // Only the active alternative's hash is mixed in. The getter cannot be null here because the
      // case was just checked.
      if (commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation) hash ^= GlobalGetLocation.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize) hash ^= CameraGetImageSize.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource) hash ^= CameraSetRtspSource.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition) hash ^= GuideGetLockPosition.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain) hash ^= CameraSetGain.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure) hash ^= CameraSetExposure.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature) hash ^= CameraGetTemperature.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff) hash ^= CameraGetCoolingOnoff.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff) hash ^= CameraSetCoolingOnoff.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature) hash ^= CameraGetCoolingTemperature.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature) hash ^= CameraSetCoolingTemperature.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture) hash ^= CameraStartCapture.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture) hash ^= CameraStopCapture.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff) hash ^= MountSetTrackOnoff.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation) hash ^= MountGetLocation.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome) hash ^= MountGoHome.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff) hash ^= MountGetParkOnoff.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff) hash ^= MountSetParkOnoff.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate) hash ^= MountGetCoordinate.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate) hash ^= MountGotoCoordinate.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto) hash ^= MountStopGoto.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing) hash ^= MountGetGotoing.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle) hash ^= FilterwheelGetDataBundle.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber) hash ^= FilterwheelGetSlotNumber.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber) hash ^= FilterwheelSetSlotNumber.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle) hash ^= GuideGetDataBundle.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStart) hash ^= GuideStart.GetHashCode();
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStop) hash ^= GuideStop.GetHashCode();
      // The case value, which is the field number or 0 for None, is mixed in too, so empty
      // payloads of different alternatives still give different hashes.
      hash ^= (int) commandPayloadCase_;
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    /// <summary>
    /// Produces diagnostic JSON through the library formatter; the DebuggerDisplay attribute on the
    /// class shows this same string.
    /// </summary>
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    /// <summary>
    /// Public write entry point. WriteRawMessage calls back into InternalWriteTo through the
    /// IBufferMessage interface.
    /// </summary>
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    /// <summary>
    /// Writes fields in declaration order, skips default scalars, and emits each tag as pre-encoded
    /// raw varint bytes.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 is field 1 with wire type 0 (varint). It is skipped when Id is 0.
      if (Id != 0) { output.WriteRawTag(8); output.WriteUInt32(Id); }
      // Tag 16 is field 2, also a varint. The enum is written as its int value.
      if (CommandType != CommandType.CmdUndefined) { output.WriteRawTag(16); output.WriteEnum((int) CommandType); }
      // Each payload line checks the case, so at most one of them writes. WriteMessage writes a
      // length prefix and then the nested message. The raw bytes must decode to the tag the read
      // switch expects, e.g. 194, 1 decodes to 194.
      if (commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation) { output.WriteRawTag(194, 1); output.WriteMessage(GlobalGetLocation); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize) { output.WriteRawTag(202, 11); output.WriteMessage(CameraGetImageSize); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource) { output.WriteRawTag(234, 6); output.WriteMessage(CameraSetRtspSource); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition) { output.WriteRawTag(186, 35); output.WriteMessage(GuideGetLockPosition); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain) { output.WriteRawTag(186, 7); output.WriteMessage(CameraSetGain); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure) { output.WriteRawTag(218, 7); output.WriteMessage(CameraSetExposure); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature) { output.WriteRawTag(170, 8); output.WriteMessage(CameraGetTemperature); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff) { output.WriteRawTag(178, 8); output.WriteMessage(CameraGetCoolingOnoff); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff) { output.WriteRawTag(186, 8); output.WriteMessage(CameraSetCoolingOnoff); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature) { output.WriteRawTag(218, 8); output.WriteMessage(CameraGetCoolingTemperature); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature) { output.WriteRawTag(226, 8); output.WriteMessage(CameraSetCoolingTemperature); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture) { output.WriteRawTag(186, 11); output.WriteMessage(CameraStartCapture); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture) { output.WriteRawTag(194, 11); output.WriteMessage(CameraStopCapture); }
      // Field 219 is written before field 214, following declaration order. Readers accept fields
      // in any order, so this has no effect on parsing.
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff) { output.WriteRawTag(218, 13); output.WriteMessage(MountSetTrackOnoff); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation) { output.WriteRawTag(178, 13); output.WriteMessage(MountGetLocation); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome) { output.WriteRawTag(154, 14); output.WriteMessage(MountGoHome); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff) { output.WriteRawTag(178, 14); output.WriteMessage(MountGetParkOnoff); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff) { output.WriteRawTag(186, 14); output.WriteMessage(MountSetParkOnoff); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate) { output.WriteRawTag(250, 14); output.WriteMessage(MountGetCoordinate); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate) { output.WriteRawTag(138, 15); output.WriteMessage(MountGotoCoordinate); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto) { output.WriteRawTag(146, 15); output.WriteMessage(MountStopGoto); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing) { output.WriteRawTag(154, 15); output.WriteMessage(MountGetGotoing); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle) { output.WriteRawTag(234, 18); output.WriteMessage(FilterwheelGetDataBundle); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber) { output.WriteRawTag(186, 19); output.WriteMessage(FilterwheelGetSlotNumber); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber) { output.WriteRawTag(194, 19); output.WriteMessage(FilterwheelSetSlotNumber); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle) { output.WriteRawTag(170, 31); output.WriteMessage(GuideGetDataBundle); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStart) { output.WriteRawTag(138, 35); output.WriteMessage(GuideStart); }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStop) { output.WriteRawTag(146, 35); output.WriteMessage(GuideStop); }
      // Unknown fields are written last, after every known field.
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    /// <summary>
    /// Must agree byte for byte with InternalWriteTo, because the result is used to size buffers
    /// and length prefixes. Each field present adds its tag length (1 byte for fields 1 and 2, 2
    /// bytes for payloads) plus its encoded value.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      // Example: Id 300 needs 9 bits, so it takes 2 varint bytes, and with the 1-byte tag the
      // field costs 3 bytes.
      if (Id != 0) size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Id);
      if (CommandType != CommandType.CmdUndefined) size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) CommandType);
      // ComputeMessageSize counts the nested message's length prefix as well as its body, so only
      // the 2 tag bytes are added here.
      if (commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation) size += 2 + pb::CodedOutputStream.ComputeMessageSize(GlobalGetLocation);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetImageSize);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetRtspSource);
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition) size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideGetLockPosition);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetGain);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetExposure);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetTemperature);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetCoolingOnoff);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetCoolingOnoff);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetCoolingTemperature);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetCoolingTemperature);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraStartCapture);
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture) size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraStopCapture);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountSetTrackOnoff);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetLocation);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGoHome);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetParkOnoff);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountSetParkOnoff);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetCoordinate);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGotoCoordinate);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountStopGoto);
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing) size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetGotoing);
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle) size += 2 + pb::CodedOutputStream.ComputeMessageSize(FilterwheelGetDataBundle);
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber) size += 2 + pb::CodedOutputStream.ComputeMessageSize(FilterwheelGetSlotNumber);
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber) size += 2 + pb::CodedOutputStream.ComputeMessageSize(FilterwheelSetSlotNumber);
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle) size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideGetDataBundle);
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStart) size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStart);
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStop) size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStop);
      // Unknown fields add their full encoded size, tags included.
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// Merges other into this. Scalars are overwritten only when other holds a non-default value.
    /// Other's payload is merged into ours when both hold the same alternative, and into a fresh
    /// instance otherwise.
    /// </summary>
    public void MergeFrom(ResponseCommand other) {
      // A null source leaves this message unchanged.
      if (other == null) return;
      // Because 0 counts as unset, merging can never set Id back to 0.
      if (other.Id != 0) Id = other.Id;
      if (other.CommandType != CommandType.CmdUndefined) CommandType = other.CommandType;
      // When our active alternative differs from other's, our getter returns null. A new instance
      // is then assigned, which switches our case and drops our old payload, and other's payload
      // is merged into it. When other has no payload, nothing here changes.
      switch (other.CommandPayloadCase) {
        case CommandPayloadOneofCase.GlobalGetLocation:
          // Example: if this holds CameraSetGain and other holds GlobalGetLocation,
          // GlobalGetLocation reads null here, so a new instance replaces CameraSetGain before the
          // merge.
          if (GlobalGetLocation == null) GlobalGetLocation = new O_GlobalGetLocation();
          GlobalGetLocation.MergeFrom(other.GlobalGetLocation);
          break;
        case CommandPayloadOneofCase.CameraGetImageSize:
          if (CameraGetImageSize == null) CameraGetImageSize = new O_CameraGetImageSize();
          CameraGetImageSize.MergeFrom(other.CameraGetImageSize);
          break;
        case CommandPayloadOneofCase.CameraSetRtspSource:
          if (CameraSetRtspSource == null) CameraSetRtspSource = new O_CameraSetRtspSource();
          CameraSetRtspSource.MergeFrom(other.CameraSetRtspSource);
          break;
        case CommandPayloadOneofCase.GuideGetLockPosition:
          if (GuideGetLockPosition == null) GuideGetLockPosition = new O_GuideGetLockPosition();
          GuideGetLockPosition.MergeFrom(other.GuideGetLockPosition);
          break;
        case CommandPayloadOneofCase.CameraSetGain:
          if (CameraSetGain == null) CameraSetGain = new O_CameraSetGain();
          CameraSetGain.MergeFrom(other.CameraSetGain);
          break;
        case CommandPayloadOneofCase.CameraSetExposure:
          if (CameraSetExposure == null) CameraSetExposure = new O_CameraSetExposure();
          CameraSetExposure.MergeFrom(other.CameraSetExposure);
          break;
        case CommandPayloadOneofCase.CameraGetTemperature:
          if (CameraGetTemperature == null) CameraGetTemperature = new O_CameraGetTemperature();
          CameraGetTemperature.MergeFrom(other.CameraGetTemperature);
          break;
        case CommandPayloadOneofCase.CameraGetCoolingOnoff:
          if (CameraGetCoolingOnoff == null) CameraGetCoolingOnoff = new O_CameraGetCoolingOnOff();
          CameraGetCoolingOnoff.MergeFrom(other.CameraGetCoolingOnoff);
          break;
        case CommandPayloadOneofCase.CameraSetCoolingOnoff:
          if (CameraSetCoolingOnoff == null) CameraSetCoolingOnoff = new O_CameraSetCoolingOnOff();
          CameraSetCoolingOnoff.MergeFrom(other.CameraSetCoolingOnoff);
          break;
        case CommandPayloadOneofCase.CameraGetCoolingTemperature:
          if (CameraGetCoolingTemperature == null) CameraGetCoolingTemperature = new O_CameraGetCoolingTemperature();
          CameraGetCoolingTemperature.MergeFrom(other.CameraGetCoolingTemperature);
          break;
        case CommandPayloadOneofCase.CameraSetCoolingTemperature:
          if (CameraSetCoolingTemperature == null) CameraSetCoolingTemperature = new O_CameraSetCoolingTemperature();
          CameraSetCoolingTemperature.MergeFrom(other.CameraSetCoolingTemperature);
          break;
        case CommandPayloadOneofCase.CameraStartCapture:
          if (CameraStartCapture == null) CameraStartCapture = new O_CameraStartCapture();
          CameraStartCapture.MergeFrom(other.CameraStartCapture);
          break;
        case CommandPayloadOneofCase.CameraStopCapture:
          if (CameraStopCapture == null) CameraStopCapture = new O_CameraStopCapture();
          CameraStopCapture.MergeFrom(other.CameraStopCapture);
          break;
        case CommandPayloadOneofCase.MountSetTrackOnoff:
          if (MountSetTrackOnoff == null) MountSetTrackOnoff = new O_MountSetTrackOnOff();
          MountSetTrackOnoff.MergeFrom(other.MountSetTrackOnoff);
          break;
        case CommandPayloadOneofCase.MountGetLocation:
          if (MountGetLocation == null) MountGetLocation = new O_MountGetLocation();
          MountGetLocation.MergeFrom(other.MountGetLocation);
          break;
        case CommandPayloadOneofCase.MountGoHome:
          if (MountGoHome == null) MountGoHome = new O_MountGoHome();
          MountGoHome.MergeFrom(other.MountGoHome);
          break;
        case CommandPayloadOneofCase.MountGetParkOnoff:
          if (MountGetParkOnoff == null) MountGetParkOnoff = new O_MountGetParkOnOff();
          MountGetParkOnoff.MergeFrom(other.MountGetParkOnoff);
          break;
        case CommandPayloadOneofCase.MountSetParkOnoff:
          if (MountSetParkOnoff == null) MountSetParkOnoff = new O_MountSetParkOnOff();
          MountSetParkOnoff.MergeFrom(other.MountSetParkOnoff);
          break;
        case CommandPayloadOneofCase.MountGetCoordinate:
          if (MountGetCoordinate == null) MountGetCoordinate = new O_MountGetCoordinate();
          MountGetCoordinate.MergeFrom(other.MountGetCoordinate);
          break;
        case CommandPayloadOneofCase.MountGotoCoordinate:
          if (MountGotoCoordinate == null) MountGotoCoordinate = new O_MountGotoCoordinate();
          MountGotoCoordinate.MergeFrom(other.MountGotoCoordinate);
          break;
        case CommandPayloadOneofCase.MountStopGoto:
          if (MountStopGoto == null) MountStopGoto = new O_MountStopGoto();
          MountStopGoto.MergeFrom(other.MountStopGoto);
          break;
        case CommandPayloadOneofCase.MountGetGotoing:
          if (MountGetGotoing == null) MountGetGotoing = new O_MountGetGotoing();
          MountGetGotoing.MergeFrom(other.MountGetGotoing);
          break;
        case CommandPayloadOneofCase.FilterwheelGetDataBundle:
          if (FilterwheelGetDataBundle == null) FilterwheelGetDataBundle = new O_FilterwheelGetDataBundle();
          FilterwheelGetDataBundle.MergeFrom(other.FilterwheelGetDataBundle);
          break;
        case CommandPayloadOneofCase.FilterwheelGetSlotNumber:
          if (FilterwheelGetSlotNumber == null) FilterwheelGetSlotNumber = new O_FilterwheelGetSlotNumber();
          FilterwheelGetSlotNumber.MergeFrom(other.FilterwheelGetSlotNumber);
          break;
        case CommandPayloadOneofCase.FilterwheelSetSlotNumber:
          if (FilterwheelSetSlotNumber == null) FilterwheelSetSlotNumber = new O_FilterwheelSetSlotNumber();
          FilterwheelSetSlotNumber.MergeFrom(other.FilterwheelSetSlotNumber);
          break;
        case CommandPayloadOneofCase.GuideGetDataBundle:
          if (GuideGetDataBundle == null) GuideGetDataBundle = new O_GuideGetDataBundle();
          GuideGetDataBundle.MergeFrom(other.GuideGetDataBundle);
          break;
        case CommandPayloadOneofCase.GuideStart:
          if (GuideStart == null) GuideStart = new O_GuideStart();
          GuideStart.MergeFrom(other.GuideStart);
          break;
        case CommandPayloadOneofCase.GuideStop:
          if (GuideStop == null) GuideStop = new O_GuideStop();
          GuideStop.MergeFrom(other.GuideStop);
          break;
      }
      // Unknown fields from both sides are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// Stream entry point. ReadRawMessage drives InternalMergeFrom, so reading into a message that
    /// already has data merges into it rather than replacing it.
    /// </summary>
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    /// <summary>
    /// Reads one tag at a time until the input ends (ReadTag returns 0) or an end-group tag
    /// appears.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group. Returning here hands control back to an enclosing
        // parser when this message is read as a group.
        if ((tag & 7) == 4) return;
        switch (tag) {
          // Any tag not listed is kept in _unknownFields instead of being dropped. This includes a
          // known field number sent with an unexpected wire type, such as tag 10 for field 1.
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Each read overwrites the earlier value, so if Id appears more than once, the last one
          // wins.
          case 8: Id = input.ReadUInt32(); break;
          // The int is cast to CommandType without a range check, so numbers the enum does not
          // name are kept as they are.
          case 16: CommandType = (CommandType) input.ReadEnum(); break;
          // Tag 194 is field 24, length-delimited. If that alternative is already active, its
          // contents go into a fresh builder first, so repeated occurrences add up. Otherwise the
          // builder starts empty, and assigning it replaces any other payload.
          case 194: {
            O_GlobalGetLocation subBuilder = new O_GlobalGetLocation();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation) subBuilder.MergeFrom(GlobalGetLocation);
            input.ReadMessage(subBuilder);
            // Assigning through the property also sets commandPayloadCase_ to this alternative.
            GlobalGetLocation = subBuilder;
            break;
          }
          // 1482 = 185*8+2, the image-size alternative, handled with the same merge-then-assign
          // steps as tag 194.
          case 1482: {
            O_CameraGetImageSize subBuilder = new O_CameraGetImageSize();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize) subBuilder.MergeFrom(CameraGetImageSize);
            input.ReadMessage(subBuilder);
            CameraGetImageSize = subBuilder;
            break;
          }
          // 874 = 109*8+2.
          case 874: {
            O_CameraSetRtspSource subBuilder = new O_CameraSetRtspSource();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource) subBuilder.MergeFrom(CameraSetRtspSource);
            input.ReadMessage(subBuilder);
            CameraSetRtspSource = subBuilder;
            break;
          }
          // 4538 = 567*8+2. The switch lists cases in declaration order, not numeric order, which
          // does not affect matching.
          case 4538: {
            O_GuideGetLockPosition subBuilder = new O_GuideGetLockPosition();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition) subBuilder.MergeFrom(GuideGetLockPosition);
            input.ReadMessage(subBuilder);
            GuideGetLockPosition = subBuilder;
            break;
          }
          // 954 = 119*8+2.
          case 954: {
            O_CameraSetGain subBuilder = new O_CameraSetGain();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain) subBuilder.MergeFrom(CameraSetGain);
            input.ReadMessage(subBuilder);
            CameraSetGain = subBuilder;
            break;
          }
          // 986 = 123*8+2.
          case 986: {
            O_CameraSetExposure subBuilder = new O_CameraSetExposure();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure) subBuilder.MergeFrom(CameraSetExposure);
            input.ReadMessage(subBuilder);
            CameraSetExposure = subBuilder;
            break;
          }
          // 1066 = 133*8+2.
          case 1066: {
            O_CameraGetTemperature subBuilder = new O_CameraGetTemperature();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature) subBuilder.MergeFrom(CameraGetTemperature);
            input.ReadMessage(subBuilder);
            CameraGetTemperature = subBuilder;
            break;
          }
          // 1074 = 134*8+2.
          case 1074: {
            O_CameraGetCoolingOnOff subBuilder = new O_CameraGetCoolingOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff) subBuilder.MergeFrom(CameraGetCoolingOnoff);
            input.ReadMessage(subBuilder);
            CameraGetCoolingOnoff = subBuilder;
            break;
          }
          // 1082 = 135*8+2.
          case 1082: {
            O_CameraSetCoolingOnOff subBuilder = new O_CameraSetCoolingOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff) subBuilder.MergeFrom(CameraSetCoolingOnoff);
            input.ReadMessage(subBuilder);
            CameraSetCoolingOnoff = subBuilder;
            break;
          }
          // 1114 = 139*8+2.
          case 1114: {
            O_CameraGetCoolingTemperature subBuilder = new O_CameraGetCoolingTemperature();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature) subBuilder.MergeFrom(CameraGetCoolingTemperature);
            input.ReadMessage(subBuilder);
            CameraGetCoolingTemperature = subBuilder;
            break;
          }
          // 1122 = 140*8+2.
          case 1122: {
            O_CameraSetCoolingTemperature subBuilder = new O_CameraSetCoolingTemperature();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature) subBuilder.MergeFrom(CameraSetCoolingTemperature);
            input.ReadMessage(subBuilder);
            CameraSetCoolingTemperature = subBuilder;
            break;
          }
          // 1466 = 183*8+2.
          case 1466: {
            O_CameraStartCapture subBuilder = new O_CameraStartCapture();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture) subBuilder.MergeFrom(CameraStartCapture);
            input.ReadMessage(subBuilder);
            CameraStartCapture = subBuilder;
            break;
          }
          // 1474 = 184*8+2.
          case 1474: {
            O_CameraStopCapture subBuilder = new O_CameraStopCapture();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture) subBuilder.MergeFrom(CameraStopCapture);
            input.ReadMessage(subBuilder);
            CameraStopCapture = subBuilder;
            break;
          }
          // 1754 = 219*8+2.
          case 1754: {
            O_MountSetTrackOnOff subBuilder = new O_MountSetTrackOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff) subBuilder.MergeFrom(MountSetTrackOnoff);
            input.ReadMessage(subBuilder);
            MountSetTrackOnoff = subBuilder;
            break;
          }
          // 1714 = 214*8+2.
          case 1714: {
            O_MountGetLocation subBuilder = new O_MountGetLocation();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation) subBuilder.MergeFrom(MountGetLocation);
            input.ReadMessage(subBuilder);
            MountGetLocation = subBuilder;
            break;
          }
          // 1818 = 227*8+2.
          case 1818: {
            O_MountGoHome subBuilder = new O_MountGoHome();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome) subBuilder.MergeFrom(MountGoHome);
            input.ReadMessage(subBuilder);
            MountGoHome = subBuilder;
            break;
          }
          // 1842 = 230*8+2.
          case 1842: {
            O_MountGetParkOnOff subBuilder = new O_MountGetParkOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff) subBuilder.MergeFrom(MountGetParkOnoff);
            input.ReadMessage(subBuilder);
            MountGetParkOnoff = subBuilder;
            break;
          }
          // 1850 = 231*8+2.
          case 1850: {
            O_MountSetParkOnOff subBuilder = new O_MountSetParkOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff) subBuilder.MergeFrom(MountSetParkOnoff);
            input.ReadMessage(subBuilder);
            MountSetParkOnoff = subBuilder;
            break;
          }
          // 1914 = 239*8+2.
          case 1914: {
            O_MountGetCoordinate subBuilder = new O_MountGetCoordinate();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate) subBuilder.MergeFrom(MountGetCoordinate);
            input.ReadMessage(subBuilder);
            MountGetCoordinate = subBuilder;
            break;
          }
          // 1930 = 241*8+2.
          case 1930: {
            O_MountGotoCoordinate subBuilder = new O_MountGotoCoordinate();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate) subBuilder.MergeFrom(MountGotoCoordinate);
            input.ReadMessage(subBuilder);
            MountGotoCoordinate = subBuilder;
            break;
          }
          // 1938 = 242*8+2.
          case 1938: {
            O_MountStopGoto subBuilder = new O_MountStopGoto();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto) subBuilder.MergeFrom(MountStopGoto);
            input.ReadMessage(subBuilder);
            MountStopGoto = subBuilder;
            break;
          }
          // 1946 = 243*8+2.
          case 1946: {
            O_MountGetGotoing subBuilder = new O_MountGetGotoing();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing) subBuilder.MergeFrom(MountGetGotoing);
            input.ReadMessage(subBuilder);
            MountGetGotoing = subBuilder;
            break;
          }
          // 2410 = 301*8+2.
          case 2410: {
            O_FilterwheelGetDataBundle subBuilder = new O_FilterwheelGetDataBundle();
            if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle) subBuilder.MergeFrom(FilterwheelGetDataBundle);
            input.ReadMessage(subBuilder);
            FilterwheelGetDataBundle = subBuilder;
            break;
          }
          // 2490 = 311*8+2.
          case 2490: {
            O_FilterwheelGetSlotNumber subBuilder = new O_FilterwheelGetSlotNumber();
            if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber) subBuilder.MergeFrom(FilterwheelGetSlotNumber);
            input.ReadMessage(subBuilder);
            FilterwheelGetSlotNumber = subBuilder;
            break;
          }
          // 2498 = 312*8+2.
          case 2498: {
            O_FilterwheelSetSlotNumber subBuilder = new O_FilterwheelSetSlotNumber();
            if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber) subBuilder.MergeFrom(FilterwheelSetSlotNumber);
            input.ReadMessage(subBuilder);
            FilterwheelSetSlotNumber = subBuilder;
            break;
          }
          // 4010 = 501*8+2.
          case 4010: {
            O_GuideGetDataBundle subBuilder = new O_GuideGetDataBundle();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle) subBuilder.MergeFrom(GuideGetDataBundle);
            input.ReadMessage(subBuilder);
            GuideGetDataBundle = subBuilder;
            break;
          }
          // 4490 = 561*8+2.
          case 4490: {
            O_GuideStart subBuilder = new O_GuideStart();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStart) subBuilder.MergeFrom(GuideStart);
            input.ReadMessage(subBuilder);
            GuideStart = subBuilder;
            break;
          }
          // 4498 = 562*8+2, the last alternative. A stream holding several different payload tags
          // ends up with only the last one read, because each assignment replaces the previous
          // one.
          case 4498: {
            O_GuideStop subBuilder = new O_GuideStop();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStop) subBuilder.MergeFrom(GuideStop);
            input.ReadMessage(subBuilder);
            GuideStop = subBuilder;
            break;
          }
        }
      }
    }
  }
}

#endregion Designer generated code
