/*
 * Defines the RequestCommand protobuf message. It carries a numeric Id, a CommandType enum, and at
 * most one of 28 payload messages held in a single oneof slot. Every payload property reads and
 * writes the shared pair commandPayload_ and commandPayloadCase_, so assigning any payload
 * replaces whichever one was set before. Writing runs through WriteTo into InternalWriteTo, sized
 * by CalculateSize; parsing runs through Parser or MergeFrom(CodedInputStream) into
 * InternalMergeFrom, and both sides treat Id 0 and CmdUndefined as absent. Fields the decoder does
 * not recognize are kept in _unknownFields and written back after the known fields. Clone, Equals,
 * GetHashCode, MergeFrom, writing, sizing and parsing each list every payload alternative
 * separately, so a new alternative has to appear in each of them.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace IxvoRia.Api.Drivers.StellaVita.Wire {

  #region Messages
  /// <summary>
  /// RequestCommand
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class RequestCommand : pb::IMessage<RequestCommand>
      , pb::IBufferMessage
  {
    /// <summary>
    /// One parser instance is shared by all callers. Its factory lambda supplies a fresh, empty
    /// RequestCommand for each parse, which InternalMergeFrom then fills from the input.
    /// </summary>
    private static readonly pb::MessageParser<RequestCommand> _parser = new pb::MessageParser<RequestCommand>(() => new RequestCommand());
    /// <summary>
    /// Holds fields read from the wire whose tags this message does not handle. It stays null until
    /// such a field is parsed or merged in, and every method that touches it either checks for null
    /// or passes it to an UnknownFieldSet helper.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Public access to the shared parser, for example RequestCommand.Parser.ParseFrom(bytes) to
    /// build a message from a byte buffer. The DebuggerNonUserCode attribute here and on the other
    /// members makes the debugger step over them by default.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<RequestCommand> Parser { get { return _parser; } }

    /// <summary>
    /// Reflection descriptor for this message, which JsonFormatter uses when ToString renders the
    /// message as text.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // Index 3 selects this message by its position in the file-level list of message types, so
      // the value depends on that list's order.
      get { return global::IxvoRia.Api.Drivers.StellaVita.Wire.StellaVitaReflection.Descriptor.MessageTypes[3]; }
    }

    /// <summary>
    /// Explicit IMessage implementation that forwards to the static Descriptor, so code holding
    /// only an IMessage reaches the same descriptor.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Leaves every field at its default: Id 0, CommandType CmdUndefined, no payload (case None)
    /// and no unknown fields. CalculateSize on such an instance returns 0, so it encodes to zero
    /// bytes.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RequestCommand() {
    }

    /// <summary>
    /// Copy constructor behind Clone. Id and the enum are plain values and are assigned directly.
    /// The payload needs the switch because only the active alternative exists on other.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RequestCommand(RequestCommand other) : this() {
      // Plain value copies with no default skipping, unlike MergeFrom, so a zero Id is copied as
      // zero.
      id_ = other.id_;
      commandType_ = other.commandType_;
      // Switches on the source's active case so that only that payload is copied. For None no case
      // matches and the new message keeps no payload. Each branch assigns through the matching
      // setter, which also sets commandPayloadCase_.
      switch (other.CommandPayloadCase) {
        case CommandPayloadOneofCase.GlobalGetLocation:
          // The getter on other is non-null in this branch because the case matched, so calling
          // Clone on it does not meet a null reference.
          GlobalGetLocation = other.GlobalGetLocation.Clone();
          break;
        case CommandPayloadOneofCase.CameraGetImageSize:
          CameraGetImageSize = other.CameraGetImageSize.Clone();
          break;
        case CommandPayloadOneofCase.CameraSetRtspSource:
          CameraSetRtspSource = other.CameraSetRtspSource.Clone();
          break;
        case CommandPayloadOneofCase.GuideGetLockPosition:
          GuideGetLockPosition = other.GuideGetLockPosition.Clone();
          break;
        case CommandPayloadOneofCase.CameraSetGain:
          CameraSetGain = other.CameraSetGain.Clone();
          break;
        case CommandPayloadOneofCase.CameraSetExposure:
          CameraSetExposure = other.CameraSetExposure.Clone();
          break;
        case CommandPayloadOneofCase.CameraGetTemperature:
          CameraGetTemperature = other.CameraGetTemperature.Clone();
          break;
        case CommandPayloadOneofCase.CameraGetCoolingOnoff:
          CameraGetCoolingOnoff = other.CameraGetCoolingOnoff.Clone();
          break;
        case CommandPayloadOneofCase.CameraSetCoolingOnoff:
          CameraSetCoolingOnoff = other.CameraSetCoolingOnoff.Clone();
          break;
        case CommandPayloadOneofCase.CameraGetCoolingTemperature:
          CameraGetCoolingTemperature = other.CameraGetCoolingTemperature.Clone();
          break;
        case CommandPayloadOneofCase.CameraSetCoolingTemperature:
          CameraSetCoolingTemperature = other.CameraSetCoolingTemperature.Clone();
          break;
        case CommandPayloadOneofCase.CameraStartCapture:
          CameraStartCapture = other.CameraStartCapture.Clone();
          break;
        case CommandPayloadOneofCase.CameraStopCapture:
          CameraStopCapture = other.CameraStopCapture.Clone();
          break;
        case CommandPayloadOneofCase.MountSetTrackOnoff:
          MountSetTrackOnoff = other.MountSetTrackOnoff.Clone();
          break;
        case CommandPayloadOneofCase.MountGetLocation:
          MountGetLocation = other.MountGetLocation.Clone();
          break;
        case CommandPayloadOneofCase.MountGoHome:
          MountGoHome = other.MountGoHome.Clone();
          break;
        case CommandPayloadOneofCase.MountGetParkOnoff:
          MountGetParkOnoff = other.MountGetParkOnoff.Clone();
          break;
        case CommandPayloadOneofCase.MountSetParkOnoff:
          MountSetParkOnoff = other.MountSetParkOnoff.Clone();
          break;
        case CommandPayloadOneofCase.MountGetCoordinate:
          MountGetCoordinate = other.MountGetCoordinate.Clone();
          break;
        case CommandPayloadOneofCase.MountGotoCoordinate:
          MountGotoCoordinate = other.MountGotoCoordinate.Clone();
          break;
        case CommandPayloadOneofCase.MountStopGoto:
          MountStopGoto = other.MountStopGoto.Clone();
          break;
        case CommandPayloadOneofCase.MountGetGotoing:
          MountGetGotoing = other.MountGetGotoing.Clone();
          break;
        case CommandPayloadOneofCase.FilterwheelGetDataBundle:
          FilterwheelGetDataBundle = other.FilterwheelGetDataBundle.Clone();
          break;
        case CommandPayloadOneofCase.FilterwheelGetSlotNumber:
          FilterwheelGetSlotNumber = other.FilterwheelGetSlotNumber.Clone();
          break;
        case CommandPayloadOneofCase.FilterwheelSetSlotNumber:
          FilterwheelSetSlotNumber = other.FilterwheelSetSlotNumber.Clone();
          break;
        case CommandPayloadOneofCase.GuideGetDataBundle:
          GuideGetDataBundle = other.GuideGetDataBundle.Clone();
          break;
        case CommandPayloadOneofCase.GuideStart:
          GuideStart = other.GuideStart.Clone();
          break;
        case CommandPayloadOneofCase.GuideStop:
          GuideStop = other.GuideStop.Clone();
          break;
      }

      // Unknown fields are carried over through UnknownFieldSet.Clone, so the new command keeps
      // the fields this type did not recognize.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public RequestCommand Clone() {
      // Returns a new instance built by the copy constructor above.
      return new RequestCommand(this);
    }

    /// <summary>Field number for the "id" field.</summary>
    public const int IdFieldNumber = 1;
    /// <summary>
    /// Backing value for Id. Zero is the default and counts as not set: it is not written, does not
    /// change the hash, and does not overwrite a target in MergeFrom.
    /// </summary>
    private uint id_;

    /// <summary>Field number for the "command_type" field.</summary>
    public const int CommandTypeFieldNumber = 2;
    /// <summary>
    /// CmdUndefined is the default and plays the same part as 0 does for Id: it is skipped when
    /// writing, hashing and merging.
    /// </summary>
    private global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType commandType_ = global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType.CmdUndefined;

    /// <summary>Field number for the "GlobalGetLocation" field.</summary>
    public const int GlobalGetLocationFieldNumber = 24;

    /// <summary>Field number for the "CameraGetImageSize" field.</summary>
    public const int CameraGetImageSizeFieldNumber = 185;

    /// <summary>Field number for the "CameraSetRtspSource" field.</summary>
    public const int CameraSetRtspSourceFieldNumber = 109;

    /// <summary>Field number for the "GuideGetLockPosition" field.</summary>
    public const int GuideGetLockPositionFieldNumber = 567;

    /// <summary>Field number for the "CameraSetGain" field.</summary>
    public const int CameraSetGainFieldNumber = 119;

    /// <summary>Field number for the "CameraSetExposure" field.</summary>
    public const int CameraSetExposureFieldNumber = 123;

    /// <summary>Field number for the "CameraGetTemperature" field.</summary>
    public const int CameraGetTemperatureFieldNumber = 133;

    /// <summary>Field number for the "CameraGetCoolingOnoff" field.</summary>
    public const int CameraGetCoolingOnoffFieldNumber = 134;

    /// <summary>Field number for the "CameraSetCoolingOnoff" field.</summary>
    public const int CameraSetCoolingOnoffFieldNumber = 135;

    /// <summary>Field number for the "CameraGetCoolingTemperature" field.</summary>
    public const int CameraGetCoolingTemperatureFieldNumber = 139;

    /// <summary>Field number for the "CameraSetCoolingTemperature" field.</summary>
    public const int CameraSetCoolingTemperatureFieldNumber = 140;

    /// <summary>Field number for the "CameraStartCapture" field.</summary>
    public const int CameraStartCaptureFieldNumber = 183;

    /// <summary>Field number for the "CameraStopCapture" field.</summary>
    public const int CameraStopCaptureFieldNumber = 184;

    /// <summary>Field number for the "MountSetTrackOnoff" field.</summary>
    public const int MountSetTrackOnoffFieldNumber = 219;

    /// <summary>Field number for the "MountGetLocation" field.</summary>
    public const int MountGetLocationFieldNumber = 214;

    /// <summary>Field number for the "MountGoHome" field.</summary>
    public const int MountGoHomeFieldNumber = 227;

    /// <summary>Field number for the "MountGetParkOnoff" field.</summary>
    public const int MountGetParkOnoffFieldNumber = 230;

    /// <summary>Field number for the "MountSetParkOnoff" field.</summary>
    public const int MountSetParkOnoffFieldNumber = 231;

    /// <summary>Field number for the "MountGetCoordinate" field.</summary>
    public const int MountGetCoordinateFieldNumber = 239;

    /// <summary>Field number for the "MountGotoCoordinate" field.</summary>
    public const int MountGotoCoordinateFieldNumber = 241;

    /// <summary>Field number for the "MountStopGoto" field.</summary>
    public const int MountStopGotoFieldNumber = 242;

    /// <summary>Field number for the "MountGetGotoing" field.</summary>
    public const int MountGetGotoingFieldNumber = 243;

    /// <summary>Field number for the "FilterwheelGetDataBundle" field.</summary>
    public const int FilterwheelGetDataBundleFieldNumber = 301;

    /// <summary>Field number for the "FilterwheelGetSlotNumber" field.</summary>
    public const int FilterwheelGetSlotNumberFieldNumber = 311;

    /// <summary>Field number for the "FilterwheelSetSlotNumber" field.</summary>
    public const int FilterwheelSetSlotNumberFieldNumber = 312;

    /// <summary>Field number for the "GuideGetDataBundle" field.</summary>
    public const int GuideGetDataBundleFieldNumber = 501;

    /// <summary>Field number for the "GuideStart" field.</summary>
    public const int GuideStartFieldNumber = 561;

    /// <summary>Field number for the "GuideStop" field.</summary>
    public const int GuideStopFieldNumber = 562;

    /// <summary>
    /// Any uint is accepted without checks. Because 0 is treated as absent, a command whose Id is
    /// set to 0 and one that never set Id produce the same bytes and compare equal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public uint Id {
      get { return id_; }
      set {
        id_ = value;
      }
    }

    /// <summary>
    /// Stores any CommandType value, including numbers with no named member, because parsing casts
    /// the raw integer from ReadEnum straight to the enum type. Nothing in this class ties this
    /// value to which payload is set; the two are independent fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType CommandType {
      get { return commandType_; }
      set {
        commandType_ = value;
      }
    }

    /// <summary>
    /// Each payload property below follows the same pattern over the shared fields commandPayload_
    /// and commandPayloadCase_. Reading returns the stored object only when the case matches this
    /// property and returns null otherwise.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GlobalGetLocation GlobalGetLocation {
      // The cast relies on the setter pairing the GlobalGetLocation case only with an
      // I_GlobalGetLocation object.
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GlobalGetLocation) commandPayload_ : null; }
      set {
        // Assignment overwrites the shared slot whatever it held before, so setting this property
        // discards any other active payload.
        commandPayload_ = value;
        // Null selects None instead of this case. Example: with CameraSetGain active, assigning
        // GlobalGetLocation = null leaves no payload at all, not just an empty GlobalGetLocation.
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GlobalGetLocation;
      }
    }

    /// <summary>
    /// Field 185. Its property and enum entry appear second, but InternalWriteTo emits it after
    /// CameraStopCapture (184), because the write order follows field numbers.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetImageSize CameraGetImageSize {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetImageSize) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetImageSize;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetRtspSource CameraSetRtspSource {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetRtspSource) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetRtspSource;
      }
    }

    /// <summary>
    /// Field 567 is the highest number in this message. Its bytes are therefore the last known
    /// field written, before any unknown fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetLockPosition GuideGetLockPosition {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetLockPosition) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideGetLockPosition;
      }
    }

    /// <summary>
    /// Field 119. The getter and setter share the single slot with every other payload, exactly
    /// like GlobalGetLocation's.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetGain CameraSetGain {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetGain) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetGain;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetExposure CameraSetExposure {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetExposure) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetExposure;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetTemperature CameraGetTemperature {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetTemperature) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetTemperature;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingOnOff CameraGetCoolingOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingOnOff) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetCoolingOnoff;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingOnOff CameraSetCoolingOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingOnOff) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetCoolingOnoff;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingTemperature CameraGetCoolingTemperature {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingTemperature) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraGetCoolingTemperature;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingTemperature CameraSetCoolingTemperature {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingTemperature) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraSetCoolingTemperature;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStartCapture CameraStartCapture {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStartCapture) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraStartCapture;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStopCapture CameraStopCapture {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStopCapture) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.CameraStopCapture;
      }
    }

    /// <summary>
    /// Field 219 is declared before MountGetLocation (214), but the write and parse code handle
    /// these two in field-number order.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetTrackOnOff MountSetTrackOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetTrackOnOff) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountSetTrackOnoff;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetLocation MountGetLocation {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetLocation) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetLocation;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGoHome MountGoHome {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGoHome) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGoHome;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetParkOnOff MountGetParkOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetParkOnOff) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetParkOnoff;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetParkOnOff MountSetParkOnoff {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetParkOnOff) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountSetParkOnoff;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetCoordinate MountGetCoordinate {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetCoordinate) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetCoordinate;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGotoCoordinate MountGotoCoordinate {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGotoCoordinate) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGotoCoordinate;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountStopGoto MountStopGoto {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountStopGoto) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountStopGoto;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetGotoing MountGetGotoing {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetGotoing) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.MountGetGotoing;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetDataBundle FilterwheelGetDataBundle {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetDataBundle) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.FilterwheelGetDataBundle;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetSlotNumber FilterwheelGetSlotNumber {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetSlotNumber) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.FilterwheelGetSlotNumber;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelSetSlotNumber FilterwheelSetSlotNumber {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelSetSlotNumber) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.FilterwheelSetSlotNumber;
      }
    }

    /// <summary>
    /// Field 501. Reading it while another alternative is active returns null, not an empty object,
    /// so callers check CommandPayloadCase or test for null first.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetDataBundle GuideGetDataBundle {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetDataBundle) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideGetDataBundle;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStart GuideStart {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideStart ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStart) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideStart;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStop GuideStop {
      get { return commandPayloadCase_ == CommandPayloadOneofCase.GuideStop ? (global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStop) commandPayload_ : null; }
      set {
        commandPayload_ = value;
        commandPayloadCase_ = value == null ? CommandPayloadOneofCase.None : CommandPayloadOneofCase.GuideStop;
      }
    }

    /// <summary>
    /// Single storage slot for whichever payload is active. It is typed object so it can hold any
    /// of the 28 payload types. Only the payload setters and ClearCommandPayload write it, each
    /// time together with commandPayloadCase_, so the case is None exactly when this slot is null.
    /// </summary>
    private object commandPayload_;
    /// <summary>Enum of possible cases for the "command_payload" oneof.</summary>
    public enum CommandPayloadOneofCase {
      /// <summary>
      /// None is 0, which no field can use because protobuf field numbers start at 1. It marks an
      /// empty slot.
      /// </summary>
      None = 0,
      /// <summary>
      /// Each member's value equals its field number, for example GlobalGetLocation 24 and
      /// GuideGetLockPosition 567. GetHashCode XORs the case in as that number.
      /// </summary>
      GlobalGetLocation = 24,
      /// <summary>
      /// The members are not in numeric order. Only the values carry meaning here, not the order of
      /// declaration.
      /// </summary>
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
    /// Starts as None. Callers read it through CommandPayloadCase and switch on it to learn which
    /// payload property holds the object.
    /// </summary>
    private CommandPayloadOneofCase commandPayloadCase_ = CommandPayloadOneofCase.None;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public CommandPayloadOneofCase CommandPayloadCase {
      // Read-only. The case changes only by assigning a payload property or by calling
      // ClearCommandPayload.
      get { return commandPayloadCase_; }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearCommandPayload() {
      // Resets both halves of the oneof together. Afterwards every payload property returns null
      // and CommandPayloadCase is None. Id, CommandType and unknown fields stay untouched.
      commandPayloadCase_ = CommandPayloadOneofCase.None;
      commandPayload_ = null;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      // The as cast yields null for any object that is not a RequestCommand, and the typed
      // overload then returns false.
      return Equals(other as RequestCommand);
    }

    /// <summary>
    /// Value equality over Id, CommandType, the active payload and the unknown fields.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(RequestCommand other) {
      // A null argument is never equal to an existing instance.
      if (ReferenceEquals(other, null)) {
        return false;
      }
      // The same reference returns true at once, without comparing fields.
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Scalars compare by value, so an Id set to 0 equals an Id never set, since both hold 0.
      if (Id != other.Id) return false;
      if (CommandType != other.CommandType) return false;
      // Each payload check compares the two getters with object.Equals, which treats two nulls as
      // equal. Because getters return null for inactive cases, at most one getter per side is
      // non-null. Example: if this has CameraSetGain and other has GuideStart, the CameraSetGain
      // check compares an object with null and the method returns false.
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
      // The case numbers are also compared directly, after the per-payload checks.
      if (CommandPayloadCase != other.CommandPayloadCase) return false;
      // Unknown fields take part in equality, so two commands with the same known fields but
      // different unrecognized data are not equal. The static object.Equals returns true when both
      // sets are null.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Field hashes are combined with XOR, starting from 1, and the same defaults as on the wire
      // are left out.
      int hash = 1;
      // Example: Id 5, CommandType CmdUndefined, no payload and no unknown fields.
      // uint.GetHashCode returns the value itself and the case None adds 0, so the hash is 1 ^ 5 =
      // 4.
      if (Id != 0) hash ^= Id.GetHashCode();
      if (CommandType != global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType.CmdUndefined) hash ^= CommandType.GetHashCode();
      // Only the branch matching the active case runs, so the hash includes at most one payload
      // hash. The getter in that branch is non-null because the case matches.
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
      // Adding the case number makes the hash depend on which alternative is active, not only on
      // the payload's own hash.
      hash ^= (int) commandPayloadCase_;
      // The unknown-field set is hashed only when present, matching Equals, which includes it.
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces a JSON diagnostic string through JsonFormatter.ToDiagnosticString. The
      // DebuggerDisplay attribute on the class shows this same text in the debugger.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      // WriteRawMessage ends up in InternalWriteTo below, so the stream writer and the buffer
      // writer share one encoding.
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes fields in ascending field-number order: 1, 2, then payload fields from 24 up to 567,
    /// then unknown fields. At most one payload block runs, because every check tests the single
    /// commandPayloadCase_. CalculateSize has to count exactly the bytes written here.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Id 0 writes nothing. With every field at its default, the whole message encodes to zero
      // bytes.
      if (Id != 0) {
        // Tag 8 is field 1 shifted left three bits, plus wire type 0 (varint): 1 × 8 + 0 = 8.
        output.WriteRawTag(8);
        output.WriteUInt32(Id);
      }
      if (CommandType != global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType.CmdUndefined) {
        // Tag 16 is field 2 with wire type 0: 2 × 8 + 0 = 16. The enum is written as its int
        // value.
        output.WriteRawTag(16);
        output.WriteEnum((int) CommandType);
      }
      // Each payload tag is field × 8 + 2 (length-delimited), sent as a two-byte varint and
      // followed by the nested message's length and bytes.
      if (commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation) {
        // Field 24 gives 24 × 8 + 2 = 194. As a varint, the low seven bits 66 plus the
        // continuation bit 128 give 194, and 194 >> 7 = 1, hence the bytes 194, 1.
        output.WriteRawTag(194, 1);
        output.WriteMessage(GlobalGetLocation);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource) {
        // Field 109 gives tag 874. The low seven bits 106 plus 128 give 234, and 874 >> 7 = 6.
        output.WriteRawTag(234, 6);
        output.WriteMessage(CameraSetRtspSource);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain) {
        // Field 119 gives tag 954, encoded as 186 (58 + 128) and then 7.
        output.WriteRawTag(186, 7);
        output.WriteMessage(CameraSetGain);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure) {
        // Field 123 gives tag 986, encoded as 218 (90 + 128) and then 7.
        output.WriteRawTag(218, 7);
        output.WriteMessage(CameraSetExposure);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature) {
        // Field 133 gives tag 1066, encoded as 170 (42 + 128) and then 8.
        output.WriteRawTag(170, 8);
        output.WriteMessage(CameraGetTemperature);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff) {
        // Field 134 gives tag 1074, encoded as 178 (50 + 128) and then 8.
        output.WriteRawTag(178, 8);
        output.WriteMessage(CameraGetCoolingOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff) {
        // Field 135 gives tag 1082, encoded as 186 (58 + 128) and then 8.
        output.WriteRawTag(186, 8);
        output.WriteMessage(CameraSetCoolingOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature) {
        // Field 139 gives tag 1114, encoded as 218 (90 + 128) and then 8.
        output.WriteRawTag(218, 8);
        output.WriteMessage(CameraGetCoolingTemperature);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature) {
        // Field 140 gives tag 1122, encoded as 226 (98 + 128) and then 8.
        output.WriteRawTag(226, 8);
        output.WriteMessage(CameraSetCoolingTemperature);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture) {
        // Field 183 gives tag 1466, encoded as 186 (58 + 128) and then 11.
        output.WriteRawTag(186, 11);
        output.WriteMessage(CameraStartCapture);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture) {
        // Field 184 gives tag 1474, encoded as 194 (66 + 128) and then 11.
        output.WriteRawTag(194, 11);
        output.WriteMessage(CameraStopCapture);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize) {
        // Field 185 comes here, right after 184, although its property is declared second. Tag
        // 1482 encodes as 202 (74 + 128) and then 11.
        output.WriteRawTag(202, 11);
        output.WriteMessage(CameraGetImageSize);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation) {
        // Field 214 is written before MountSetTrackOnoff (219). Tag 1714 encodes as 178 (50 + 128)
        // and then 13.
        output.WriteRawTag(178, 13);
        output.WriteMessage(MountGetLocation);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff) {
        // Field 219 gives tag 1754, encoded as 218 (90 + 128) and then 13.
        output.WriteRawTag(218, 13);
        output.WriteMessage(MountSetTrackOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome) {
        // Field 227 gives tag 1818, encoded as 154 (26 + 128) and then 14.
        output.WriteRawTag(154, 14);
        output.WriteMessage(MountGoHome);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff) {
        // Field 230 gives tag 1842, encoded as 178 (50 + 128) and then 14.
        output.WriteRawTag(178, 14);
        output.WriteMessage(MountGetParkOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff) {
        // Field 231 gives tag 1850, encoded as 186 (58 + 128) and then 14.
        output.WriteRawTag(186, 14);
        output.WriteMessage(MountSetParkOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate) {
        // Field 239 gives tag 1914, encoded as 250 (122 + 128) and then 14.
        output.WriteRawTag(250, 14);
        output.WriteMessage(MountGetCoordinate);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate) {
        // Field 241 gives tag 1930, encoded as 138 (10 + 128) and then 15.
        output.WriteRawTag(138, 15);
        output.WriteMessage(MountGotoCoordinate);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto) {
        // Field 242 gives tag 1938, encoded as 146 (18 + 128) and then 15.
        output.WriteRawTag(146, 15);
        output.WriteMessage(MountStopGoto);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing) {
        // Field 243 gives tag 1946, encoded as 154 (26 + 128) and then 15.
        output.WriteRawTag(154, 15);
        output.WriteMessage(MountGetGotoing);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle) {
        // Field 301 gives tag 2410, encoded as 234 (106 + 128) and then 18.
        output.WriteRawTag(234, 18);
        output.WriteMessage(FilterwheelGetDataBundle);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber) {
        // Field 311 gives tag 2490, encoded as 186 (58 + 128) and then 19.
        output.WriteRawTag(186, 19);
        output.WriteMessage(FilterwheelGetSlotNumber);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber) {
        // Field 312 gives tag 2498, encoded as 194 (66 + 128) and then 19.
        output.WriteRawTag(194, 19);
        output.WriteMessage(FilterwheelSetSlotNumber);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle) {
        // Field 501 gives tag 4010, encoded as 170 (42 + 128) and then 31.
        output.WriteRawTag(170, 31);
        output.WriteMessage(GuideGetDataBundle);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStart) {
        // Field 561 gives tag 4490, encoded as 138 (10 + 128) and then 35.
        output.WriteRawTag(138, 35);
        output.WriteMessage(GuideStart);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStop) {
        // Field 562 gives tag 4498, encoded as 146 (18 + 128) and then 35.
        output.WriteRawTag(146, 35);
        output.WriteMessage(GuideStop);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition) {
        // Field 567 gives tag 4538, encoded as 186 (58 + 128) and then 35. It is the last known
        // field.
        output.WriteRawTag(186, 35);
        output.WriteMessage(GuideGetLockPosition);
      }
      // Unrecognized fields kept from parsing are appended after all known fields, so a command
      // that passes through this class keeps them on the wire.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // The total has to match InternalWriteTo byte for byte, since the library uses it for the
      // length prefix when this message is nested and for sizing output buffers.
      int size = 0;
      if (Id != 0) {
        // One byte for tag 8 plus the varint length of Id. For example, Id 300 needs 2 varint
        // bytes, so the field costs 3.
        size += 1 + pb::CodedOutputStream.ComputeUInt32Size(Id);
      }
      if (CommandType != global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType.CmdUndefined) {
        // One byte for tag 16 plus the varint size of the enum's int value.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) CommandType);
      }
      // Each payload tag costs 2 bytes. Field numbers 24 through 567 give tags 194 to 4538, all at
      // least 128 and below 16384, which is the range of two-byte varints. ComputeMessageSize adds
      // the length prefix and the nested message's own size. These checks follow declaration
      // order, not write order, which makes no difference to a sum.
      if (commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GlobalGetLocation);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetImageSize);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetRtspSource);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideGetLockPosition);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetGain);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetExposure);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetTemperature);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetCoolingOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetCoolingOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraGetCoolingTemperature);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraSetCoolingTemperature);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraStartCapture);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraStopCapture);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountSetTrackOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetLocation);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGoHome);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetParkOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountSetParkOnoff);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetCoordinate);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGotoCoordinate);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountStopGoto);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGetGotoing);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(FilterwheelGetDataBundle);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(FilterwheelGetSlotNumber);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(FilterwheelSetSlotNumber);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideGetDataBundle);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStart) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStart);
      }
      if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStop) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStop);
      }
      if (_unknownFields != null) {
        // Counts the unknown fields that InternalWriteTo appends, keeping the two methods in step.
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merges another command into this one. Set scalars from other overwrite the values here, a
    /// payload of the same kind is merged into the existing one, and a payload of a different kind
    /// replaces the current one.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(RequestCommand other) {
      // A null source is ignored and leaves this message unchanged.
      if (other == null) {
        return;
      }
      // Id 0 in the source counts as unset, so it never clears an Id already present here.
      if (other.Id != 0) {
        Id = other.Id;
      }
      // The same rule applies here: a source value of CmdUndefined never overwrites the current
      // type.
      if (other.CommandType != global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType.CmdUndefined) {
        CommandType = other.CommandType;
      }
      // Only the source's active case is handled. If other has None, the payload here stays as it
      // is.
      switch (other.CommandPayloadCase) {
        case CommandPayloadOneofCase.GlobalGetLocation:
          // The getter is null both when this message holds no payload and when it holds a
          // different kind. In either case a new empty object is assigned, and the setter switches
          // the case, dropping the previous payload.
          if (GlobalGetLocation == null) {
            GlobalGetLocation = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GlobalGetLocation();
          }
          // The source payload is merged into this message's own object rather than assigned, so
          // this message never holds the source's payload reference.
          GlobalGetLocation.MergeFrom(other.GlobalGetLocation);
          break;
        case CommandPayloadOneofCase.CameraGetImageSize:
          if (CameraGetImageSize == null) {
            CameraGetImageSize = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetImageSize();
          }
          CameraGetImageSize.MergeFrom(other.CameraGetImageSize);
          break;
        case CommandPayloadOneofCase.CameraSetRtspSource:
          if (CameraSetRtspSource == null) {
            CameraSetRtspSource = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetRtspSource();
          }
          CameraSetRtspSource.MergeFrom(other.CameraSetRtspSource);
          break;
        case CommandPayloadOneofCase.GuideGetLockPosition:
          if (GuideGetLockPosition == null) {
            GuideGetLockPosition = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetLockPosition();
          }
          GuideGetLockPosition.MergeFrom(other.GuideGetLockPosition);
          break;
        case CommandPayloadOneofCase.CameraSetGain:
          if (CameraSetGain == null) {
            CameraSetGain = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetGain();
          }
          CameraSetGain.MergeFrom(other.CameraSetGain);
          break;
        case CommandPayloadOneofCase.CameraSetExposure:
          if (CameraSetExposure == null) {
            CameraSetExposure = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetExposure();
          }
          CameraSetExposure.MergeFrom(other.CameraSetExposure);
          break;
        case CommandPayloadOneofCase.CameraGetTemperature:
          if (CameraGetTemperature == null) {
            CameraGetTemperature = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetTemperature();
          }
          CameraGetTemperature.MergeFrom(other.CameraGetTemperature);
          break;
        case CommandPayloadOneofCase.CameraGetCoolingOnoff:
          if (CameraGetCoolingOnoff == null) {
            CameraGetCoolingOnoff = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingOnOff();
          }
          CameraGetCoolingOnoff.MergeFrom(other.CameraGetCoolingOnoff);
          break;
        case CommandPayloadOneofCase.CameraSetCoolingOnoff:
          if (CameraSetCoolingOnoff == null) {
            CameraSetCoolingOnoff = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingOnOff();
          }
          CameraSetCoolingOnoff.MergeFrom(other.CameraSetCoolingOnoff);
          break;
        case CommandPayloadOneofCase.CameraGetCoolingTemperature:
          if (CameraGetCoolingTemperature == null) {
            CameraGetCoolingTemperature = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingTemperature();
          }
          CameraGetCoolingTemperature.MergeFrom(other.CameraGetCoolingTemperature);
          break;
        case CommandPayloadOneofCase.CameraSetCoolingTemperature:
          if (CameraSetCoolingTemperature == null) {
            CameraSetCoolingTemperature = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingTemperature();
          }
          CameraSetCoolingTemperature.MergeFrom(other.CameraSetCoolingTemperature);
          break;
        case CommandPayloadOneofCase.CameraStartCapture:
          if (CameraStartCapture == null) {
            CameraStartCapture = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStartCapture();
          }
          CameraStartCapture.MergeFrom(other.CameraStartCapture);
          break;
        case CommandPayloadOneofCase.CameraStopCapture:
          if (CameraStopCapture == null) {
            CameraStopCapture = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStopCapture();
          }
          CameraStopCapture.MergeFrom(other.CameraStopCapture);
          break;
        case CommandPayloadOneofCase.MountSetTrackOnoff:
          if (MountSetTrackOnoff == null) {
            MountSetTrackOnoff = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetTrackOnOff();
          }
          MountSetTrackOnoff.MergeFrom(other.MountSetTrackOnoff);
          break;
        case CommandPayloadOneofCase.MountGetLocation:
          if (MountGetLocation == null) {
            MountGetLocation = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetLocation();
          }
          MountGetLocation.MergeFrom(other.MountGetLocation);
          break;
        case CommandPayloadOneofCase.MountGoHome:
          if (MountGoHome == null) {
            MountGoHome = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGoHome();
          }
          MountGoHome.MergeFrom(other.MountGoHome);
          break;
        case CommandPayloadOneofCase.MountGetParkOnoff:
          if (MountGetParkOnoff == null) {
            MountGetParkOnoff = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetParkOnOff();
          }
          MountGetParkOnoff.MergeFrom(other.MountGetParkOnoff);
          break;
        case CommandPayloadOneofCase.MountSetParkOnoff:
          if (MountSetParkOnoff == null) {
            MountSetParkOnoff = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetParkOnOff();
          }
          MountSetParkOnoff.MergeFrom(other.MountSetParkOnoff);
          break;
        case CommandPayloadOneofCase.MountGetCoordinate:
          if (MountGetCoordinate == null) {
            MountGetCoordinate = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetCoordinate();
          }
          MountGetCoordinate.MergeFrom(other.MountGetCoordinate);
          break;
        case CommandPayloadOneofCase.MountGotoCoordinate:
          if (MountGotoCoordinate == null) {
            MountGotoCoordinate = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGotoCoordinate();
          }
          MountGotoCoordinate.MergeFrom(other.MountGotoCoordinate);
          break;
        case CommandPayloadOneofCase.MountStopGoto:
          if (MountStopGoto == null) {
            MountStopGoto = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountStopGoto();
          }
          MountStopGoto.MergeFrom(other.MountStopGoto);
          break;
        case CommandPayloadOneofCase.MountGetGotoing:
          if (MountGetGotoing == null) {
            MountGetGotoing = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetGotoing();
          }
          MountGetGotoing.MergeFrom(other.MountGetGotoing);
          break;
        case CommandPayloadOneofCase.FilterwheelGetDataBundle:
          if (FilterwheelGetDataBundle == null) {
            FilterwheelGetDataBundle = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetDataBundle();
          }
          FilterwheelGetDataBundle.MergeFrom(other.FilterwheelGetDataBundle);
          break;
        case CommandPayloadOneofCase.FilterwheelGetSlotNumber:
          if (FilterwheelGetSlotNumber == null) {
            FilterwheelGetSlotNumber = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetSlotNumber();
          }
          FilterwheelGetSlotNumber.MergeFrom(other.FilterwheelGetSlotNumber);
          break;
        case CommandPayloadOneofCase.FilterwheelSetSlotNumber:
          if (FilterwheelSetSlotNumber == null) {
            FilterwheelSetSlotNumber = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelSetSlotNumber();
          }
          FilterwheelSetSlotNumber.MergeFrom(other.FilterwheelSetSlotNumber);
          break;
        case CommandPayloadOneofCase.GuideGetDataBundle:
          if (GuideGetDataBundle == null) {
            GuideGetDataBundle = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetDataBundle();
          }
          GuideGetDataBundle.MergeFrom(other.GuideGetDataBundle);
          break;
        case CommandPayloadOneofCase.GuideStart:
          if (GuideStart == null) {
            GuideStart = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStart();
          }
          GuideStart.MergeFrom(other.GuideStart);
          break;
        case CommandPayloadOneofCase.GuideStop:
          if (GuideStop == null) {
            GuideStop = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStop();
          }
          GuideStop.MergeFrom(other.GuideStop);
          break;
      }

      // Unknown fields from both sides are combined through UnknownFieldSet.MergeFrom, and the
      // result replaces _unknownFields.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      // ReadRawMessage routes to InternalMergeFrom below, so reading from a stream and from a
      // buffer share one decoder. Values already set on this instance stay unless the input
      // supplies new ones.
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Decoding loop. It reads one tag at a time, dispatches on the whole tag value (field number
    /// and wire type together), and stores each value through the public setters so the oneof case
    /// stays in step with the payload.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // A tag of 0 ends the loop, which happens at the end of the input or of the current length
      // limit.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of a group. Decoding of this message stops there and control
        // returns to the caller.
        if ((tag & 7) == 4) {
          return;
        }
        switch(tag) {
          default:
            // Any tag without its own case is stored as an unknown field rather than rejected,
            // including a known field number that arrives with an unexpected wire type. Example:
            // field 3 as a varint has tag 24 and lands here.
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // Tag 8 is field 1 as a varint. A later occurrence overwrites an earlier one, so the
            // last Id on the wire wins.
            Id = input.ReadUInt32();
            break;
          }
          case 16: {
            // Tag 16 is field 2 as a varint. The int is cast to CommandType without checking that
            // a named member exists.
            CommandType = (global::IxvoRia.Api.Drivers.StellaVita.Wire.CommandType) input.ReadEnum();
            break;
          }
          // Tag 194 is field 24, length-delimited. ReadTag returns the whole varint value, so the
          // case label is 194 rather than the two bytes 194, 1 that InternalWriteTo emits.
          case 194: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GlobalGetLocation subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GlobalGetLocation();
            // When the same payload kind is already active, its current content is merged into the
            // fresh builder first. Repeated occurrences of the field therefore accumulate instead
            // of the last one replacing the rest.
            if (commandPayloadCase_ == CommandPayloadOneofCase.GlobalGetLocation) {
              subBuilder.MergeFrom(GlobalGetLocation);
            }
            // ReadMessage reads the length prefix and parses exactly that many bytes into the
            // builder.
            input.ReadMessage(subBuilder);
            // Assigning through the setter switches the case and drops any different payload.
            // Example: input holding tag 954 and then tag 4490 leaves only GuideStart.
            GlobalGetLocation = subBuilder;
            break;
          }
          // 874 = 109 × 8 + 2, so this is CameraSetRtspSource, decoded with the same
          // merge-then-assign steps.
          case 874: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetRtspSource subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetRtspSource();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetRtspSource) {
              subBuilder.MergeFrom(CameraSetRtspSource);
            }
            input.ReadMessage(subBuilder);
            CameraSetRtspSource = subBuilder;
            break;
          }
          // 954 = 119 × 8 + 2, so this is CameraSetGain.
          case 954: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetGain subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetGain();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetGain) {
              subBuilder.MergeFrom(CameraSetGain);
            }
            input.ReadMessage(subBuilder);
            CameraSetGain = subBuilder;
            break;
          }
          // 986 = 123 × 8 + 2, so this is CameraSetExposure.
          case 986: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetExposure subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetExposure();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetExposure) {
              subBuilder.MergeFrom(CameraSetExposure);
            }
            input.ReadMessage(subBuilder);
            CameraSetExposure = subBuilder;
            break;
          }
          // 1066 = 133 × 8 + 2, so this is CameraGetTemperature.
          case 1066: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetTemperature subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetTemperature();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetTemperature) {
              subBuilder.MergeFrom(CameraGetTemperature);
            }
            input.ReadMessage(subBuilder);
            CameraGetTemperature = subBuilder;
            break;
          }
          // 1074 = 134 × 8 + 2, so this is CameraGetCoolingOnoff.
          case 1074: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingOnOff subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingOnoff) {
              subBuilder.MergeFrom(CameraGetCoolingOnoff);
            }
            input.ReadMessage(subBuilder);
            CameraGetCoolingOnoff = subBuilder;
            break;
          }
          // 1082 = 135 × 8 + 2, so this is CameraSetCoolingOnoff.
          case 1082: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingOnOff subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingOnoff) {
              subBuilder.MergeFrom(CameraSetCoolingOnoff);
            }
            input.ReadMessage(subBuilder);
            CameraSetCoolingOnoff = subBuilder;
            break;
          }
          // 1114 = 139 × 8 + 2, so this is CameraGetCoolingTemperature.
          case 1114: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingTemperature subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetCoolingTemperature();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetCoolingTemperature) {
              subBuilder.MergeFrom(CameraGetCoolingTemperature);
            }
            input.ReadMessage(subBuilder);
            CameraGetCoolingTemperature = subBuilder;
            break;
          }
          // 1122 = 140 × 8 + 2, so this is CameraSetCoolingTemperature.
          case 1122: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingTemperature subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraSetCoolingTemperature();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraSetCoolingTemperature) {
              subBuilder.MergeFrom(CameraSetCoolingTemperature);
            }
            input.ReadMessage(subBuilder);
            CameraSetCoolingTemperature = subBuilder;
            break;
          }
          // 1466 = 183 × 8 + 2, so this is CameraStartCapture.
          case 1466: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStartCapture subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStartCapture();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStartCapture) {
              subBuilder.MergeFrom(CameraStartCapture);
            }
            input.ReadMessage(subBuilder);
            CameraStartCapture = subBuilder;
            break;
          }
          // 1474 = 184 × 8 + 2, so this is CameraStopCapture.
          case 1474: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStopCapture subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraStopCapture();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraStopCapture) {
              subBuilder.MergeFrom(CameraStopCapture);
            }
            input.ReadMessage(subBuilder);
            CameraStopCapture = subBuilder;
            break;
          }
          // 1482 = 185 × 8 + 2, so this is CameraGetImageSize, handled here in field-number order.
          case 1482: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetImageSize subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_CameraGetImageSize();
            if (commandPayloadCase_ == CommandPayloadOneofCase.CameraGetImageSize) {
              subBuilder.MergeFrom(CameraGetImageSize);
            }
            input.ReadMessage(subBuilder);
            CameraGetImageSize = subBuilder;
            break;
          }
          // 1714 = 214 × 8 + 2, so this is MountGetLocation.
          case 1714: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetLocation subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetLocation();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetLocation) {
              subBuilder.MergeFrom(MountGetLocation);
            }
            input.ReadMessage(subBuilder);
            MountGetLocation = subBuilder;
            break;
          }
          // 1754 = 219 × 8 + 2, so this is MountSetTrackOnoff.
          case 1754: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetTrackOnOff subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetTrackOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetTrackOnoff) {
              subBuilder.MergeFrom(MountSetTrackOnoff);
            }
            input.ReadMessage(subBuilder);
            MountSetTrackOnoff = subBuilder;
            break;
          }
          // 1818 = 227 × 8 + 2, so this is MountGoHome.
          case 1818: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGoHome subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGoHome();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGoHome) {
              subBuilder.MergeFrom(MountGoHome);
            }
            input.ReadMessage(subBuilder);
            MountGoHome = subBuilder;
            break;
          }
          // 1842 = 230 × 8 + 2, so this is MountGetParkOnoff.
          case 1842: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetParkOnOff subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetParkOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetParkOnoff) {
              subBuilder.MergeFrom(MountGetParkOnoff);
            }
            input.ReadMessage(subBuilder);
            MountGetParkOnoff = subBuilder;
            break;
          }
          // 1850 = 231 × 8 + 2, so this is MountSetParkOnoff.
          case 1850: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetParkOnOff subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountSetParkOnOff();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountSetParkOnoff) {
              subBuilder.MergeFrom(MountSetParkOnoff);
            }
            input.ReadMessage(subBuilder);
            MountSetParkOnoff = subBuilder;
            break;
          }
          // 1914 = 239 × 8 + 2, so this is MountGetCoordinate.
          case 1914: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetCoordinate subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetCoordinate();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetCoordinate) {
              subBuilder.MergeFrom(MountGetCoordinate);
            }
            input.ReadMessage(subBuilder);
            MountGetCoordinate = subBuilder;
            break;
          }
          // 1930 = 241 × 8 + 2, so this is MountGotoCoordinate.
          case 1930: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGotoCoordinate subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGotoCoordinate();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGotoCoordinate) {
              subBuilder.MergeFrom(MountGotoCoordinate);
            }
            input.ReadMessage(subBuilder);
            MountGotoCoordinate = subBuilder;
            break;
          }
          // 1938 = 242 × 8 + 2, so this is MountStopGoto.
          case 1938: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountStopGoto subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountStopGoto();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountStopGoto) {
              subBuilder.MergeFrom(MountStopGoto);
            }
            input.ReadMessage(subBuilder);
            MountStopGoto = subBuilder;
            break;
          }
          // 1946 = 243 × 8 + 2, so this is MountGetGotoing.
          case 1946: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetGotoing subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_MountGetGotoing();
            if (commandPayloadCase_ == CommandPayloadOneofCase.MountGetGotoing) {
              subBuilder.MergeFrom(MountGetGotoing);
            }
            input.ReadMessage(subBuilder);
            MountGetGotoing = subBuilder;
            break;
          }
          // 2410 = 301 × 8 + 2, so this is FilterwheelGetDataBundle.
          case 2410: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetDataBundle subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetDataBundle();
            if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetDataBundle) {
              subBuilder.MergeFrom(FilterwheelGetDataBundle);
            }
            input.ReadMessage(subBuilder);
            FilterwheelGetDataBundle = subBuilder;
            break;
          }
          // 2490 = 311 × 8 + 2, so this is FilterwheelGetSlotNumber.
          case 2490: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetSlotNumber subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelGetSlotNumber();
            if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelGetSlotNumber) {
              subBuilder.MergeFrom(FilterwheelGetSlotNumber);
            }
            input.ReadMessage(subBuilder);
            FilterwheelGetSlotNumber = subBuilder;
            break;
          }
          // 2498 = 312 × 8 + 2, so this is FilterwheelSetSlotNumber.
          case 2498: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelSetSlotNumber subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_FilterwheelSetSlotNumber();
            if (commandPayloadCase_ == CommandPayloadOneofCase.FilterwheelSetSlotNumber) {
              subBuilder.MergeFrom(FilterwheelSetSlotNumber);
            }
            input.ReadMessage(subBuilder);
            FilterwheelSetSlotNumber = subBuilder;
            break;
          }
          // 4010 = 501 × 8 + 2, so this is GuideGetDataBundle.
          case 4010: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetDataBundle subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetDataBundle();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetDataBundle) {
              subBuilder.MergeFrom(GuideGetDataBundle);
            }
            input.ReadMessage(subBuilder);
            GuideGetDataBundle = subBuilder;
            break;
          }
          // 4490 = 561 × 8 + 2, so this is GuideStart.
          case 4490: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStart subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStart();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStart) {
              subBuilder.MergeFrom(GuideStart);
            }
            input.ReadMessage(subBuilder);
            GuideStart = subBuilder;
            break;
          }
          // 4498 = 562 × 8 + 2, so this is GuideStop.
          case 4498: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStop subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideStop();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideStop) {
              subBuilder.MergeFrom(GuideStop);
            }
            input.ReadMessage(subBuilder);
            GuideStop = subBuilder;
            break;
          }
          // 4538 = 567 × 8 + 2, so this is GuideGetLockPosition, the highest field number in this
          // message.
          case 4538: {
            global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetLockPosition subBuilder = new global::IxvoRia.Api.Drivers.StellaVita.Wire.I_GuideGetLockPosition();
            if (commandPayloadCase_ == CommandPayloadOneofCase.GuideGetLockPosition) {
              subBuilder.MergeFrom(GuideGetLockPosition);
            }
            input.ReadMessage(subBuilder);
            // As in every payload case, the setter replaces whatever alternative was active. When
            // one input holds several different payload fields, the one read last is the one kept.
            GuideGetLockPosition = subBuilder;
            break;
          }
        }
      }
    }

  }

  #endregion

}

#endregion designer generated code
