/*
 * Defines protobuf message classes for device event payloads, each bound by position to a message
 * type in StellaVitaReflection's descriptor. Every class keeps its fields in private backing
 * fields behind public properties and reads or writes the proto3 wire format itself: WriteTo and
 * MergeFrom(CodedInputStream) hand the stream to the library, which calls back into
 * InternalWriteTo and InternalMergeFrom. A field left at zero, false or the empty string counts as
 * unset, so it is not written, hashed or merged. Tags the switch statements do not recognise are
 * kept in _unknownFields and written out again, so a payload survives a round trip.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace IxvoRia.Api.Drivers.StellaVita.Wire {

  /// <summary>Event payload of GlobalInfo.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GlobalInfo : pb::IMessage<E_GlobalInfo>, pb::IBufferMessage {
    /// <summary>
    /// One parser shared by all callers; its factory supplies an empty E_GlobalInfo, which
    /// ParseFrom fills by calling InternalMergeFrom, so each parse returns a fresh instance.
    /// </summary>
    private static readonly pb::MessageParser<E_GlobalInfo> _parser = new pb::MessageParser<E_GlobalInfo>(() => new E_GlobalInfo());
    /// <summary>
    /// Holds each field whose tag none of the switch cases knows; it stays null until the first
    /// such field is read or merged, which is why every use below tests it for null first.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Callers decode with Parser.ParseFrom(bytes); the parser object is shared, but each call
    /// returns its own message.
    /// </summary>
    public static pb::MessageParser<E_GlobalInfo> Parser { get { return _parser; } }
    /// <summary>
    /// Looks the type up by position in the reflection descriptor's message list, so 62 must keep
    /// pointing at GlobalInfo there; the classes in this file take the consecutive positions 62 to
    /// 74, the fieldless event types included.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[62]; } }
    /// <summary>
    /// The interface view returns the same static descriptor, so reflection-based code such as
    /// JsonFormatter sees the same field layout as typed callers.
    /// </summary>
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    /// <summary>
    /// A new message has every string set to the empty string and no unknown fields, which is also
    /// what parsing an empty input produces.
    /// </summary>
    public E_GlobalInfo() { }
    /// <summary>
    /// Backs Clone: strings are immutable, so sharing their references is enough, whereas the
    /// unknown-field set is cloned so that a later merge into the copy cannot reach the source.
    /// </summary>
    public E_GlobalInfo(E_GlobalInfo other) : this() {
      platform_ = other.platform_;
      version_ = other.version_;
      patch_ = other.patch_;
      protocolVersion_ = other.protocolVersion_;
      indiVersion_ = other.indiVersion_;
      tpSdkVersion_ = other.tpSdkVersion_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    /// <summary>
    /// Returns an independent copy; later changes to either message do not show in the other.
    /// </summary>
    public E_GlobalInfo Clone() { return new E_GlobalInfo(this); }

    /// <summary>Field number for the "platform" field.</summary>
    public const int PlatformFieldNumber = 1;
    private string platform_ = "";
    /// <summary>
    /// The setter throws ArgumentNullException for null, so each string field here is non-null from
    /// construction on and the Length checks in the methods below need no null test; use the empty
    /// string to mean unset.
    /// </summary>
    public string Platform { get { return platform_; } set { platform_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    /// <summary>Field number for the "version" field.</summary>
    public const int VersionFieldNumber = 2;
    private string version_ = "";
    public string Version { get { return version_; } set { version_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    /// <summary>Field number for the "patch" field.</summary>
    public const int PatchFieldNumber = 3;
    private string patch_ = "";
    public string Patch { get { return patch_; } set { patch_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    /// <summary>Field number for the "protocol_version" field.</summary>
    public const int ProtocolVersionFieldNumber = 4;
    private string protocolVersion_ = "";
    public string ProtocolVersion { get { return protocolVersion_; } set { protocolVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    /// <summary>Field number for the "indi_version" field.</summary>
    public const int IndiVersionFieldNumber = 5;
    private string indiVersion_ = "";
    public string IndiVersion { get { return indiVersion_; } set { indiVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    /// <summary>Field number for the "tp_sdk_version" field.</summary>
    public const int TpSdkVersionFieldNumber = 6;
    private string tpSdkVersion_ = "";
    public string TpSdkVersion { get { return tpSdkVersion_; } set { tpSdkVersion_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    /// <summary>
    /// The as cast turns an object of any other type into null, and the typed overload answers null
    /// with false.
    /// </summary>
    public override bool Equals(object other) { return Equals(other as E_GlobalInfo); }
    /// <summary>
    /// Compares each string ordinally, then the unknown-field sets, so two messages with the same
    /// known fields but different unknown ones are unequal.
    /// </summary>
    public bool Equals(E_GlobalInfo other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Platform != other.Platform) return false;
      if (Version != other.Version) return false;
      if (Patch != other.Patch) return false;
      if (ProtocolVersion != other.ProtocolVersion) return false;
      if (IndiVersion != other.IndiVersion) return false;
      if (TpSdkVersion != other.TpSdkVersion) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// Seeds with 1 and XORs in only non-empty fields, so a message with all six strings empty and
    /// no unknown fields hashes to 1; messages that Equals calls equal reach the same value because
    /// both methods look at the same fields.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (Platform.Length != 0) hash ^= Platform.GetHashCode();
      if (Version.Length != 0) hash ^= Version.GetHashCode();
      if (Patch.Length != 0) hash ^= Patch.GetHashCode();
      if (ProtocolVersion.Length != 0) hash ^= ProtocolVersion.GetHashCode();
      if (IndiVersion.Length != 0) hash ^= IndiVersion.GetHashCode();
      if (TpSdkVersion.Length != 0) hash ^= TpSdkVersion.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    /// <summary>
    /// Gives the JSON diagnostic form of the message, which is also what the DebuggerDisplay
    /// attribute on the class shows.
    /// </summary>
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    /// <summary>
    /// WriteRawMessage calls back into InternalWriteTo below, so changes to the encoding belong
    /// there.
    /// </summary>
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    /// <summary>
    /// Each raw tag is the field number shifted left by three bits plus the wire type: 10 is field
    /// 1 with wire type 2 (length-delimited) and 50 is field 6 the same way. Known fields go out in
    /// number order and unknown fields after them.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Platform.Length != 0) { output.WriteRawTag(10); output.WriteString(Platform); }
      if (Version.Length != 0) { output.WriteRawTag(18); output.WriteString(Version); }
      if (Patch.Length != 0) { output.WriteRawTag(26); output.WriteString(Patch); }
      if (ProtocolVersion.Length != 0) { output.WriteRawTag(34); output.WriteString(ProtocolVersion); }
      if (IndiVersion.Length != 0) { output.WriteRawTag(42); output.WriteString(IndiVersion); }
      if (TpSdkVersion.Length != 0) { output.WriteRawTag(50); output.WriteString(TpSdkVersion); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    /// <summary>
    /// Must agree byte for byte with InternalWriteTo, since ToByteArray allocates its array from
    /// this value. A set string costs a tag byte, a varint length and its UTF-8 bytes, so a
    /// Platform of three ASCII characters adds 1 + 1 + 3 = 5.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (Platform.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Platform);
      if (Version.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Version);
      if (Patch.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Patch);
      if (ProtocolVersion.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(ProtocolVersion);
      if (IndiVersion.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(IndiVersion);
      if (TpSdkVersion.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(TpSdkVersion);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// Copies only non-empty strings from other, so merging can never clear a field back to empty;
    /// a null other is ignored, and the two unknown-field sets are combined rather than replaced.
    /// </summary>
    public void MergeFrom(E_GlobalInfo other) {
      if (other == null) return;
      if (other.Platform.Length != 0) Platform = other.Platform;
      if (other.Version.Length != 0) Version = other.Version;
      if (other.Patch.Length != 0) Patch = other.Patch;
      if (other.ProtocolVersion.Length != 0) ProtocolVersion = other.ProtocolVersion;
      if (other.IndiVersion.Length != 0) IndiVersion = other.IndiVersion;
      if (other.TpSdkVersion.Length != 0) TpSdkVersion = other.TpSdkVersion;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// Merges instead of replacing: fields found in the input overwrite, the rest keep their
    /// current values, so call it on a new instance to get a plain parse.
    /// </summary>
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    /// <summary>
    /// Reads until ReadTag returns 0 at the end of input, or until an end-group tag (wire type 4)
    /// closes a group this message is embedded in. A field seen twice keeps its last value; a tag
    /// such as 58 (field 7, length-delimited) lands in _unknownFields.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          // MergeFieldFrom consumes the whole unknown field, whatever its wire type, so the loop
          // resumes at the next tag; input that ends inside a field makes the reader throw
          // InvalidProtocolBufferException.
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // ReadString decodes the length-prefixed UTF-8 bytes and never yields null, so assigning
          // through the Platform setter passes its null check.
          case 10: Platform = input.ReadString(); break;
          case 18: Version = input.ReadString(); break;
          case 26: Patch = input.ReadString(); break;
          case 34: ProtocolVersion = input.ReadString(); break;
          case 42: IndiVersion = input.ReadString(); break;
          case 50: TpSdkVersion = input.ReadString(); break;
        }
      }
    }
  }

  /// <summary>Event payload of GlobalState.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GlobalState : pb::IMessage<E_GlobalState>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GlobalState> _parser = new pb::MessageParser<E_GlobalState>(() => new E_GlobalState());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GlobalState> Parser { get { return _parser; } }
    /// <summary>
    /// Position 63, directly after GlobalInfo in the same descriptor message list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[63]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    /// <summary>
    /// A new instance reports 0 for all eleven states; the wire format cannot tell that apart from
    /// a sender that set a state to 0.
    /// </summary>
    public E_GlobalState() { }
    /// <summary>
    /// Every field is a plain int, so the copy is independent of the source once the unknown-field
    /// set has been cloned.
    /// </summary>
    public E_GlobalState(E_GlobalState other) : this() {
      mountState_ = other.mountState_;
      filterwheelState_ = other.filterwheelState_;
      focuserState_ = other.focuserState_;
      guideState_ = other.guideState_;
      sequenceState_ = other.sequenceState_;
      polaralignState_ = other.polaralignState_;
      autofocusState_ = other.autofocusState_;
      meridianFlipState_ = other.meridianFlipState_;
      flatAssistantState_ = other.flatAssistantState_;
      rotationAssistantState_ = other.rotationAssistantState_;
      livestackState_ = other.livestackState_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GlobalState Clone() { return new E_GlobalState(this); }

    /// <summary>Field number for the "mount_state" field.</summary>
    public const int MountStateFieldNumber = 1;
    private int mountState_;
    public int MountState { get { return mountState_; } set { mountState_ = value; } }

    /// <summary>Field number for the "filterwheel_state" field.</summary>
    public const int FilterwheelStateFieldNumber = 2;
    private int filterwheelState_;
    public int FilterwheelState { get { return filterwheelState_; } set { filterwheelState_ = value; } }

    /// <summary>Field number for the "focuser_state" field.</summary>
    public const int FocuserStateFieldNumber = 3;
    private int focuserState_;
    public int FocuserState { get { return focuserState_; } set { focuserState_ = value; } }

    /// <summary>Field number for the "guide_state" field.</summary>
    public const int GuideStateFieldNumber = 4;
    private int guideState_;
    public int GuideState { get { return guideState_; } set { guideState_ = value; } }

    /// <summary>Field number for the "sequence_state" field.</summary>
    public const int SequenceStateFieldNumber = 5;
    private int sequenceState_;
    public int SequenceState { get { return sequenceState_; } set { sequenceState_ = value; } }

    /// <summary>Field number for the "polaralign_state" field.</summary>
    public const int PolaralignStateFieldNumber = 7;
    /// <summary>
    /// Numbering jumps from 5 to 7 here; with no property for field 6, a tag of 48 (field 6 as a
    /// varint) is kept in _unknownFields by InternalMergeFrom and written back unchanged by
    /// InternalWriteTo.
    /// </summary>
    private int polaralignState_;
    public int PolaralignState { get { return polaralignState_; } set { polaralignState_ = value; } }

    /// <summary>Field number for the "autofocus_state" field.</summary>
    public const int AutofocusStateFieldNumber = 8;
    private int autofocusState_;
    public int AutofocusState { get { return autofocusState_; } set { autofocusState_ = value; } }

    /// <summary>Field number for the "meridian_flip_state" field.</summary>
    public const int MeridianFlipStateFieldNumber = 9;
    private int meridianFlipState_;
    public int MeridianFlipState { get { return meridianFlipState_; } set { meridianFlipState_ = value; } }

    /// <summary>Field number for the "flat_assistant_state" field.</summary>
    public const int FlatAssistantStateFieldNumber = 10;
    private int flatAssistantState_;
    public int FlatAssistantState { get { return flatAssistantState_; } set { flatAssistantState_ = value; } }

    /// <summary>Field number for the "rotation_assistant_state" field.</summary>
    public const int RotationAssistantStateFieldNumber = 11;
    private int rotationAssistantState_;
    public int RotationAssistantState { get { return rotationAssistantState_; } set { rotationAssistantState_ = value; } }

    /// <summary>Field number for the "livestack_state" field.</summary>
    public const int LivestackStateFieldNumber = 12;
    private int livestackState_;
    public int LivestackState { get { return livestackState_; } set { livestackState_ = value; } }

    public override bool Equals(object other) { return Equals(other as E_GlobalState); }
    /// <summary>
    /// Checks all eleven states in field order and returns at the first difference, then compares
    /// unknown fields.
    /// </summary>
    public bool Equals(E_GlobalState other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (MountState != other.MountState) return false;
      if (FilterwheelState != other.FilterwheelState) return false;
      if (FocuserState != other.FocuserState) return false;
      if (GuideState != other.GuideState) return false;
      if (SequenceState != other.SequenceState) return false;
      if (PolaralignState != other.PolaralignState) return false;
      if (AutofocusState != other.AutofocusState) return false;
      if (MeridianFlipState != other.MeridianFlipState) return false;
      if (FlatAssistantState != other.FlatAssistantState) return false;
      if (RotationAssistantState != other.RotationAssistantState) return false;
      if (LivestackState != other.LivestackState) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// XOR lets equal values cancel: with MountState 3, FilterwheelState 3 and everything else 0
    /// the hash is 1 ^ 3 ^ 3 = 1, the same as an empty message, though Equals still tells the two
    /// apart.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (MountState != 0) hash ^= MountState.GetHashCode();
      if (FilterwheelState != 0) hash ^= FilterwheelState.GetHashCode();
      if (FocuserState != 0) hash ^= FocuserState.GetHashCode();
      if (GuideState != 0) hash ^= GuideState.GetHashCode();
      if (SequenceState != 0) hash ^= SequenceState.GetHashCode();
      if (PolaralignState != 0) hash ^= PolaralignState.GetHashCode();
      if (AutofocusState != 0) hash ^= AutofocusState.GetHashCode();
      if (MeridianFlipState != 0) hash ^= MeridianFlipState.GetHashCode();
      if (FlatAssistantState != 0) hash ^= FlatAssistantState.GetHashCode();
      if (RotationAssistantState != 0) hash ^= RotationAssistantState.GetHashCode();
      if (LivestackState != 0) hash ^= LivestackState.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    /// <summary>
    /// The JSON diagnostic text shows each state as a bare number, since the fields are plain ints.
    /// </summary>
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Every tag here is a varint tag, the field number times 8: 8 for field 1 up to 96 for field
      // 12. WriteInt32 sign-extends negative values, so a state of -1 takes ten bytes after its
      // tag.
      if (MountState != 0) { output.WriteRawTag(8); output.WriteInt32(MountState); }
      if (FilterwheelState != 0) { output.WriteRawTag(16); output.WriteInt32(FilterwheelState); }
      if (FocuserState != 0) { output.WriteRawTag(24); output.WriteInt32(FocuserState); }
      if (GuideState != 0) { output.WriteRawTag(32); output.WriteInt32(GuideState); }
      if (SequenceState != 0) { output.WriteRawTag(40); output.WriteInt32(SequenceState); }
      if (PolaralignState != 0) { output.WriteRawTag(56); output.WriteInt32(PolaralignState); }
      if (AutofocusState != 0) { output.WriteRawTag(64); output.WriteInt32(AutofocusState); }
      if (MeridianFlipState != 0) { output.WriteRawTag(72); output.WriteInt32(MeridianFlipState); }
      if (FlatAssistantState != 0) { output.WriteRawTag(80); output.WriteInt32(FlatAssistantState); }
      if (RotationAssistantState != 0) { output.WriteRawTag(88); output.WriteInt32(RotationAssistantState); }
      if (LivestackState != 0) { output.WriteRawTag(96); output.WriteInt32(LivestackState); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    /// <summary>
    /// Mirrors that encoding through ComputeInt32Size: 1 byte for 1 to 127, 2 bytes for 128 to
    /// 16383 and 10 for any negative value, each plus one tag byte; a message with only MountState
    /// 2 sizes to 2.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (MountState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(MountState);
      if (FilterwheelState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(FilterwheelState);
      if (FocuserState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(FocuserState);
      if (GuideState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(GuideState);
      if (SequenceState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(SequenceState);
      if (PolaralignState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(PolaralignState);
      if (AutofocusState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(AutofocusState);
      if (MeridianFlipState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(MeridianFlipState);
      if (FlatAssistantState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(FlatAssistantState);
      if (RotationAssistantState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(RotationAssistantState);
      if (LivestackState != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(LivestackState);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// A 0 in other never overwrites the current value, so a merge cannot move a state back to 0;
    /// assign the property directly to do that.
    /// </summary>
    public void MergeFrom(E_GlobalState other) {
      if (other == null) return;
      if (other.MountState != 0) MountState = other.MountState;
      if (other.FilterwheelState != 0) FilterwheelState = other.FilterwheelState;
      if (other.FocuserState != 0) FocuserState = other.FocuserState;
      if (other.GuideState != 0) GuideState = other.GuideState;
      if (other.SequenceState != 0) SequenceState = other.SequenceState;
      if (other.PolaralignState != 0) PolaralignState = other.PolaralignState;
      if (other.AutofocusState != 0) AutofocusState = other.AutofocusState;
      if (other.MeridianFlipState != 0) MeridianFlipState = other.MeridianFlipState;
      if (other.FlatAssistantState != 0) FlatAssistantState = other.FlatAssistantState;
      if (other.RotationAssistantState != 0) RotationAssistantState = other.RotationAssistantState;
      if (other.LivestackState != 0) LivestackState = other.LivestackState;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// Reads from a CodedInputStream positioned at this message; states absent from the input keep
    /// their values, as in the typed MergeFrom.
    /// </summary>
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // Returns before the switch on an end-group tag, leaving that tag for the reader of the
        // enclosing group.
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Only varint tags match; the same field sent length-delimited, for example tag 10 for
          // field 1, falls to the default branch and MountState keeps its previous value.
          case 8: MountState = input.ReadInt32(); break;
          case 16: FilterwheelState = input.ReadInt32(); break;
          case 24: FocuserState = input.ReadInt32(); break;
          case 32: GuideState = input.ReadInt32(); break;
          case 40: SequenceState = input.ReadInt32(); break;
          case 56: PolaralignState = input.ReadInt32(); break;
          case 64: AutofocusState = input.ReadInt32(); break;
          case 72: MeridianFlipState = input.ReadInt32(); break;
          case 80: FlatAssistantState = input.ReadInt32(); break;
          case 88: RotationAssistantState = input.ReadInt32(); break;
          case 96: LivestackState = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Event payload of GuideStart.</summary>
  public sealed class E_GuideStart : FieldlessMessage<E_GuideStart> { protected override int DescriptorIndex { get { return 64; } } }
  /// <summary>Event payload of GuideStop.</summary>
  public sealed class E_GuideStop : FieldlessMessage<E_GuideStop> { protected override int DescriptorIndex { get { return 65; } } }
  /// <summary>Event payload of GuideStep.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GuideStep : pb::IMessage<E_GuideStep>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GuideStep> _parser = new pb::MessageParser<E_GuideStep>(() => new E_GuideStep());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GuideStep> Parser { get { return _parser; } }
    /// <summary>
    /// Position 66; the fieldless E_GuideStart and E_GuideStop take 64 and 65 between E_GlobalState
    /// and this class.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[66]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_GuideStep() { }
    /// <summary>
    /// Copies all 18 fields by value; the only string, StatusMessage, is immutable, so sharing it
    /// is enough, and only the unknown-field set needs a deep clone.
    /// </summary>
    public E_GuideStep(E_GuideStep other) : this() {
      frameNumber_ = other.frameNumber_;
      time_ = other.time_;
      offsetX_ = other.offsetX_;
      offsetY_ = other.offsetY_;
      offsetRa_ = other.offsetRa_;
      offsetDec_ = other.offsetDec_;
      directionRa_ = other.directionRa_;
      directionDec_ = other.directionDec_;
      durationRa_ = other.durationRa_;
      durationDec_ = other.durationDec_;
      distanceRa_ = other.distanceRa_;
      distanceDec_ = other.distanceDec_;
      isRaLimited_ = other.isRaLimited_;
      isDecLimited_ = other.isDecLimited_;
      starMass_ = other.starMass_;
      starSnr_ = other.starSnr_;
      starHfd_ = other.starHfd_;
      statusMessage_ = other.statusMessage_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GuideStep Clone() { return new E_GuideStep(this); }

    /// <summary>Field number for the "frame_number" field.</summary>
    public const int FrameNumberFieldNumber = 1;
    private int frameNumber_;
    public int FrameNumber { get { return frameNumber_; } set { frameNumber_ = value; } }

    /// <summary>Field number for the "time" field.</summary>
    public const int TimeFieldNumber = 2;
    /// <summary>
    /// Doubles use wire type 1 (a fixed 64-bit value), so their tags are the field number times 8
    /// plus 1, for example 17 for Time (field 2) and 89 for DistanceRa (field 11).
    /// </summary>
    private double time_;
    public double Time { get { return time_; } set { time_ = value; } }

    /// <summary>Field number for the "offset_x" field.</summary>
    public const int OffsetXFieldNumber = 3;
    private double offsetX_;
    public double OffsetX { get { return offsetX_; } set { offsetX_ = value; } }

    /// <summary>Field number for the "offset_y" field.</summary>
    public const int OffsetYFieldNumber = 4;
    private double offsetY_;
    public double OffsetY { get { return offsetY_; } set { offsetY_ = value; } }

    /// <summary>Field number for the "offset_ra" field.</summary>
    public const int OffsetRaFieldNumber = 5;
    private double offsetRa_;
    public double OffsetRa { get { return offsetRa_; } set { offsetRa_ = value; } }

    /// <summary>Field number for the "offset_dec" field.</summary>
    public const int OffsetDecFieldNumber = 6;
    private double offsetDec_;
    public double OffsetDec { get { return offsetDec_; } set { offsetDec_ = value; } }

    /// <summary>Field number for the "direction_ra" field.</summary>
    public const int DirectionRaFieldNumber = 7;
    /// <summary>
    /// DirectionRa, DirectionDec, DurationRa and DurationDec are ints sent as varints, so their
    /// tags end in wire type 0: 56, 64, 72 and 80.
    /// </summary>
    private int directionRa_;
    public int DirectionRa { get { return directionRa_; } set { directionRa_ = value; } }

    /// <summary>Field number for the "direction_dec" field.</summary>
    public const int DirectionDecFieldNumber = 8;
    private int directionDec_;
    public int DirectionDec { get { return directionDec_; } set { directionDec_ = value; } }

    /// <summary>Field number for the "duration_ra" field.</summary>
    public const int DurationRaFieldNumber = 9;
    private int durationRa_;
    public int DurationRa { get { return durationRa_; } set { durationRa_ = value; } }

    /// <summary>Field number for the "duration_dec" field.</summary>
    public const int DurationDecFieldNumber = 10;
    private int durationDec_;
    public int DurationDec { get { return durationDec_; } set { durationDec_ = value; } }

    /// <summary>Field number for the "distance_ra" field.</summary>
    public const int DistanceRaFieldNumber = 11;
    private double distanceRa_;
    public double DistanceRa { get { return distanceRa_; } set { distanceRa_ = value; } }

    /// <summary>Field number for the "distance_dec" field.</summary>
    public const int DistanceDecFieldNumber = 12;
    private double distanceDec_;
    public double DistanceDec { get { return distanceDec_; } set { distanceDec_ = value; } }

    /// <summary>Field number for the "is_ra_limited" field.</summary>
    public const int IsRaLimitedFieldNumber = 13;
    private bool isRaLimited_;
    public bool IsRaLimited { get { return isRaLimited_; } set { isRaLimited_ = value; } }

    /// <summary>Field number for the "is_dec_limited" field.</summary>
    public const int IsDecLimitedFieldNumber = 14;
    private bool isDecLimited_;
    public bool IsDecLimited { get { return isDecLimited_; } set { isDecLimited_ = value; } }

    /// <summary>Field number for the "star_mass" field.</summary>
    public const int StarMassFieldNumber = 15;
    private double starMass_;
    public double StarMass { get { return starMass_; } set { starMass_ = value; } }

    /// <summary>Field number for the "star_snr" field.</summary>
    public const int StarSnrFieldNumber = 16;
    private double starSnr_;
    public double StarSnr { get { return starSnr_; } set { starSnr_ = value; } }

    /// <summary>Field number for the "star_hfd" field.</summary>
    public const int StarHfdFieldNumber = 17;
    private double starHfd_;
    public double StarHfd { get { return starHfd_; } set { starHfd_ = value; } }

    /// <summary>Field number for the "status_message" field.</summary>
    public const int StatusMessageFieldNumber = 18;
    private string statusMessage_ = "";
    /// <summary>
    /// Field 18 is the highest number in this message, so its tag needs two bytes on the wire.
    /// </summary>
    public string StatusMessage { get { return statusMessage_; } set { statusMessage_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    public override bool Equals(object other) { return Equals(other as E_GuideStep); }
    /// <summary>
    /// Doubles are compared with BitwiseDoubleEqualityComparer, which compares bit patterns: a NaN
    /// equals a NaN with identical bits, while 0.0 and -0.0 count as different.
    /// </summary>
    public bool Equals(E_GuideStep other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (FrameNumber != other.FrameNumber) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Time, other.Time)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(OffsetX, other.OffsetX)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(OffsetY, other.OffsetY)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(OffsetRa, other.OffsetRa)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(OffsetDec, other.OffsetDec)) return false;
      if (DirectionRa != other.DirectionRa) return false;
      if (DirectionDec != other.DirectionDec) return false;
      if (DurationRa != other.DurationRa) return false;
      if (DurationDec != other.DurationDec) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(DistanceRa, other.DistanceRa)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(DistanceDec, other.DistanceDec)) return false;
      if (IsRaLimited != other.IsRaLimited) return false;
      if (IsDecLimited != other.IsDecLimited) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(StarMass, other.StarMass)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(StarSnr, other.StarSnr)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(StarHfd, other.StarHfd)) return false;
      if (StatusMessage != other.StatusMessage) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// Takes double hashes from the same bitwise comparer as Equals so that equal messages hash
    /// alike; false bools and zero numbers add nothing.
    /// </summary>
    public override int GetHashCode() {
      int hash = 1;
      if (FrameNumber != 0) hash ^= FrameNumber.GetHashCode();
      if (Time != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Time);
      if (OffsetX != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(OffsetX);
      if (OffsetY != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(OffsetY);
      if (OffsetRa != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(OffsetRa);
      if (OffsetDec != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(OffsetDec);
      if (DirectionRa != 0) hash ^= DirectionRa.GetHashCode();
      if (DirectionDec != 0) hash ^= DirectionDec.GetHashCode();
      if (DurationRa != 0) hash ^= DurationRa.GetHashCode();
      if (DurationDec != 0) hash ^= DurationDec.GetHashCode();
      if (DistanceRa != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(DistanceRa);
      if (DistanceDec != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(DistanceDec);
      // Only a true bool is hashed, and true hashes to 1, so with IsRaLimited and IsDecLimited
      // both true and all else unset the result is 1 ^ 1 ^ 1 = 1.
      if (IsRaLimited != false) hash ^= IsRaLimited.GetHashCode();
      if (IsDecLimited != false) hash ^= IsDecLimited.GetHashCode();
      if (StarMass != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(StarMass);
      if (StarSnr != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(StarSnr);
      if (StarHfd != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(StarHfd);
      if (StatusMessage.Length != 0) hash ^= StatusMessage.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (FrameNumber != 0) { output.WriteRawTag(8); output.WriteInt32(FrameNumber); }
      // The test uses ordinary double comparison, under which -0.0 equals 0D, so a Time of -0.0 is
      // skipped like an unset field and reads back as +0.0, which the bitwise Equals counts as a
      // different value.
      if (Time != 0D) { output.WriteRawTag(17); output.WriteDouble(Time); }
      if (OffsetX != 0D) { output.WriteRawTag(25); output.WriteDouble(OffsetX); }
      if (OffsetY != 0D) { output.WriteRawTag(33); output.WriteDouble(OffsetY); }
      if (OffsetRa != 0D) { output.WriteRawTag(41); output.WriteDouble(OffsetRa); }
      if (OffsetDec != 0D) { output.WriteRawTag(49); output.WriteDouble(OffsetDec); }
      if (DirectionRa != 0) { output.WriteRawTag(56); output.WriteInt32(DirectionRa); }
      if (DirectionDec != 0) { output.WriteRawTag(64); output.WriteInt32(DirectionDec); }
      if (DurationRa != 0) { output.WriteRawTag(72); output.WriteInt32(DurationRa); }
      if (DurationDec != 0) { output.WriteRawTag(80); output.WriteInt32(DurationDec); }
      if (DistanceRa != 0D) { output.WriteRawTag(89); output.WriteDouble(DistanceRa); }
      if (DistanceDec != 0D) { output.WriteRawTag(97); output.WriteDouble(DistanceDec); }
      // Booleans are varints too (tag 104 for field 13), and since only true passes the test, the
      // value written is always the single byte 1.
      if (IsRaLimited != false) { output.WriteRawTag(104); output.WriteBool(IsRaLimited); }
      if (IsDecLimited != false) { output.WriteRawTag(112); output.WriteBool(IsDecLimited); }
      if (StarMass != 0D) { output.WriteRawTag(121); output.WriteDouble(StarMass); }
      // From field 16 on a tag needs two varint bytes: StarSnr, field 16 with wire type 1, has tag
      // 129, written as 129 then 1 (low seven bits with the continuation bit set, then the
      // remaining bit); StatusMessage, field 18 with wire type 2, is 146 written as 146, 1.
      if (StarSnr != 0D) { output.WriteRawTag(129, 1); output.WriteDouble(StarSnr); }
      if (StarHfd != 0D) { output.WriteRawTag(137, 1); output.WriteDouble(StarHfd); }
      if (StatusMessage.Length != 0) { output.WriteRawTag(146, 1); output.WriteString(StatusMessage); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    /// <summary>
    /// Every set double costs 1 + 8 bytes and a true bool 1 + 1, while fields 16 to 18 need 2 tag
    /// bytes; a message with only Time and StarSnr set sizes to 9 + 10 = 19 bytes.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (FrameNumber != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(FrameNumber);
      if (Time != 0D) size += 1 + 8;
      if (OffsetX != 0D) size += 1 + 8;
      if (OffsetY != 0D) size += 1 + 8;
      if (OffsetRa != 0D) size += 1 + 8;
      if (OffsetDec != 0D) size += 1 + 8;
      if (DirectionRa != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(DirectionRa);
      if (DirectionDec != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(DirectionDec);
      if (DurationRa != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(DurationRa);
      if (DurationDec != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(DurationDec);
      if (DistanceRa != 0D) size += 1 + 8;
      if (DistanceDec != 0D) size += 1 + 8;
      if (IsRaLimited != false) size += 1 + 1;
      if (IsDecLimited != false) size += 1 + 1;
      if (StarMass != 0D) size += 1 + 8;
      if (StarSnr != 0D) size += 2 + 8;
      if (StarHfd != 0D) size += 2 + 8;
      if (StatusMessage.Length != 0) size += 2 + pb::CodedOutputStream.ComputeStringSize(StatusMessage);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// Values in other replace the current ones only when they are non-default: an IsRaLimited of
    /// false or a StarHfd of 0 in other leaves whatever this message holds.
    /// </summary>
    public void MergeFrom(E_GuideStep other) {
      if (other == null) return;
      if (other.FrameNumber != 0) FrameNumber = other.FrameNumber;
      if (other.Time != 0D) Time = other.Time;
      if (other.OffsetX != 0D) OffsetX = other.OffsetX;
      if (other.OffsetY != 0D) OffsetY = other.OffsetY;
      if (other.OffsetRa != 0D) OffsetRa = other.OffsetRa;
      if (other.OffsetDec != 0D) OffsetDec = other.OffsetDec;
      if (other.DirectionRa != 0) DirectionRa = other.DirectionRa;
      if (other.DirectionDec != 0) DirectionDec = other.DirectionDec;
      if (other.DurationRa != 0) DurationRa = other.DurationRa;
      if (other.DurationDec != 0) DurationDec = other.DurationDec;
      if (other.DistanceRa != 0D) DistanceRa = other.DistanceRa;
      if (other.DistanceDec != 0D) DistanceDec = other.DistanceDec;
      if (other.IsRaLimited != false) IsRaLimited = other.IsRaLimited;
      if (other.IsDecLimited != false) IsDecLimited = other.IsDecLimited;
      if (other.StarMass != 0D) StarMass = other.StarMass;
      if (other.StarSnr != 0D) StarSnr = other.StarSnr;
      if (other.StarHfd != 0D) StarHfd = other.StarHfd;
      if (other.StatusMessage.Length != 0) StatusMessage = other.StatusMessage;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    /// <summary>
    /// ReadTag returns the decoded varint, so the two-byte tags appear in the switch as the single
    /// values 129, 137 and 146.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Fields may arrive in any order; each case simply assigns, so the order of the input
          // does not change the result.
          case 8: FrameNumber = input.ReadInt32(); break;
          case 17: Time = input.ReadDouble(); break;
          case 25: OffsetX = input.ReadDouble(); break;
          case 33: OffsetY = input.ReadDouble(); break;
          case 41: OffsetRa = input.ReadDouble(); break;
          case 49: OffsetDec = input.ReadDouble(); break;
          case 56: DirectionRa = input.ReadInt32(); break;
          case 64: DirectionDec = input.ReadInt32(); break;
          case 72: DurationRa = input.ReadInt32(); break;
          case 80: DurationDec = input.ReadInt32(); break;
          case 89: DistanceRa = input.ReadDouble(); break;
          case 97: DistanceDec = input.ReadDouble(); break;
          // ReadBool treats any non-zero varint as true, so a sender writing 2 still yields true.
          case 104: IsRaLimited = input.ReadBool(); break;
          case 112: IsDecLimited = input.ReadBool(); break;
          case 121: StarMass = input.ReadDouble(); break;
          case 129: StarSnr = input.ReadDouble(); break;
          case 137: StarHfd = input.ReadDouble(); break;
          case 146: StatusMessage = input.ReadString(); break;
        }
      }
    }
  }

  /// <summary>Event payload of GuideGraph.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GuideGraph : pb::IMessage<E_GuideGraph>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GuideGraph> _parser = new pb::MessageParser<E_GuideGraph>(() => new E_GuideGraph());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GuideGraph> Parser { get { return _parser; } }
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[67]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_GuideGraph() { }
    /// <summary>
    /// Four doubles copied by value and a cloned unknown-field set make the copy independent of the
    /// source.
    /// </summary>
    public E_GuideGraph(E_GuideGraph other) : this() {
      rmsRa_ = other.rmsRa_;
      rmsDec_ = other.rmsDec_;
      rmsTotal_ = other.rmsTotal_;
      pixelScale_ = other.pixelScale_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GuideGraph Clone() { return new E_GuideGraph(this); }

    /// <summary>Field number for the "rms_ra" field.</summary>
    public const int RmsRaFieldNumber = 1;
    private double rmsRa_;
    public double RmsRa { get { return rmsRa_; } set { rmsRa_ = value; } }

    /// <summary>Field number for the "rms_dec" field.</summary>
    public const int RmsDecFieldNumber = 2;
    private double rmsDec_;
    public double RmsDec { get { return rmsDec_; } set { rmsDec_ = value; } }

    /// <summary>Field number for the "rms_total" field.</summary>
    public const int RmsTotalFieldNumber = 3;
    private double rmsTotal_;
    public double RmsTotal { get { return rmsTotal_; } set { rmsTotal_ = value; } }

    /// <summary>Field number for the "pixel_scale" field.</summary>
    public const int PixelScaleFieldNumber = 4;
    private double pixelScale_;
    public double PixelScale { get { return pixelScale_; } set { pixelScale_ = value; } }

    public override bool Equals(object other) { return Equals(other as E_GuideGraph); }
    /// <summary>
    /// Each RMS value and PixelScale is compared bit for bit, so a recomputed value that differs
    /// only in its last bit makes two graphs unequal.
    /// </summary>
    public bool Equals(E_GuideGraph other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(RmsRa, other.RmsRa)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(RmsDec, other.RmsDec)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(RmsTotal, other.RmsTotal)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(PixelScale, other.PixelScale)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (RmsRa != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(RmsRa);
      if (RmsDec != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(RmsDec);
      if (RmsTotal != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(RmsTotal);
      if (PixelScale != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(PixelScale);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tags 9, 17, 25 and 33 are fields 1 to 4 with wire type 1; a message with all four set
      // writes four entries of 1 + 8 bytes, 36 in all, which CalculateSize reports as well.
      if (RmsRa != 0D) { output.WriteRawTag(9); output.WriteDouble(RmsRa); }
      if (RmsDec != 0D) { output.WriteRawTag(17); output.WriteDouble(RmsDec); }
      if (RmsTotal != 0D) { output.WriteRawTag(25); output.WriteDouble(RmsTotal); }
      if (PixelScale != 0D) { output.WriteRawTag(33); output.WriteDouble(PixelScale); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    /// <summary>
    /// Every known field is a double, so without unknown fields the size is always a multiple of 9,
    /// from 0 to 36.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (RmsRa != 0D) size += 1 + 8;
      if (RmsDec != 0D) size += 1 + 8;
      if (RmsTotal != 0D) size += 1 + 8;
      if (PixelScale != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// Only non-zero values in other replace the current ones, so merging an update whose RmsDec is
    /// 0 keeps the previous RmsDec.
    /// </summary>
    public void MergeFrom(E_GuideGraph other) {
      if (other == null) return;
      if (other.RmsRa != 0D) RmsRa = other.RmsRa;
      if (other.RmsDec != 0D) RmsDec = other.RmsDec;
      if (other.RmsTotal != 0D) RmsTotal = other.RmsTotal;
      if (other.PixelScale != 0D) PixelScale = other.PixelScale;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    /// <summary>
    /// A known field with another wire type, such as tag 8 (field 1 as a varint), matches no case
    /// and goes to _unknownFields instead of RmsRa.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 9: RmsRa = input.ReadDouble(); break;
          case 17: RmsDec = input.ReadDouble(); break;
          case 25: RmsTotal = input.ReadDouble(); break;
          case 33: PixelScale = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Event payload of GuideStarLost.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GuideStarLost : pb::IMessage<E_GuideStarLost>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GuideStarLost> _parser = new pb::MessageParser<E_GuideStarLost>(() => new E_GuideStarLost());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GuideStarLost> Parser { get { return _parser; } }
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[68]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_GuideStarLost() { }
    public E_GuideStarLost(E_GuideStarLost other) : this() {
      mass_ = other.mass_;
      snr_ = other.snr_;
      hfd_ = other.hfd_;
      statusMessage_ = other.statusMessage_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GuideStarLost Clone() { return new E_GuideStarLost(this); }

    /// <summary>Field number for the "mass" field.</summary>
    public const int MassFieldNumber = 1;
    private double mass_;
    public double Mass { get { return mass_; } set { mass_ = value; } }

    /// <summary>Field number for the "snr" field.</summary>
    public const int SnrFieldNumber = 2;
    private double snr_;
    public double Snr { get { return snr_; } set { snr_ = value; } }

    /// <summary>Field number for the "hfd" field.</summary>
    public const int HfdFieldNumber = 3;
    private double hfd_;
    public double Hfd { get { return hfd_; } set { hfd_ = value; } }

    /// <summary>Field number for the "status_message" field.</summary>
    public const int StatusMessageFieldNumber = 4;
    private string statusMessage_ = "";
    public string StatusMessage { get { return statusMessage_; } set { statusMessage_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    public override bool Equals(object other) { return Equals(other as E_GuideStarLost); }
    /// <summary>
    /// Doubles compare bitwise and StatusMessage through the string operator, which compares
    /// ordinally, so text differing only in letter case is unequal.
    /// </summary>
    public bool Equals(E_GuideStarLost other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Mass, other.Mass)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Snr, other.Snr)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Hfd, other.Hfd)) return false;
      if (StatusMessage != other.StatusMessage) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Mass != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Mass);
      if (Snr != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Snr);
      if (Hfd != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Hfd);
      if (StatusMessage.Length != 0) hash ^= StatusMessage.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Mass != 0D) { output.WriteRawTag(9); output.WriteDouble(Mass); }
      if (Snr != 0D) { output.WriteRawTag(17); output.WriteDouble(Snr); }
      if (Hfd != 0D) { output.WriteRawTag(25); output.WriteDouble(Hfd); }
      // StatusMessage is field 4 here, tag 34 in one byte, whereas in E_GuideStep it is field 18
      // with a two-byte tag; bytes must be decoded with the class that matches the event kind.
      if (StatusMessage.Length != 0) { output.WriteRawTag(34); output.WriteString(StatusMessage); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (Mass != 0D) size += 1 + 8;
      if (Snr != 0D) size += 1 + 8;
      if (Hfd != 0D) size += 1 + 8;
      // A StatusMessage of 200 ASCII characters needs a two-byte length varint, so it adds 1 + 2 +
      // 200 = 203 bytes.
      if (StatusMessage.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(StatusMessage);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// A star-lost update with an empty StatusMessage keeps the message text already held.
    /// </summary>
    public void MergeFrom(E_GuideStarLost other) {
      if (other == null) return;
      if (other.Mass != 0D) Mass = other.Mass;
      if (other.Snr != 0D) Snr = other.Snr;
      if (other.Hfd != 0D) Hfd = other.Hfd;
      if (other.StatusMessage.Length != 0) StatusMessage = other.StatusMessage;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    /// <summary>
    /// Tags 9, 17 and 25 read the three doubles and 34 the string; a field repeated in one input
    /// overwrites its earlier value.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 9: Mass = input.ReadDouble(); break;
          case 17: Snr = input.ReadDouble(); break;
          case 25: Hfd = input.ReadDouble(); break;
          case 34: StatusMessage = input.ReadString(); break;
        }
      }
    }
  }

  /// <summary>Event payload of GuideStarProfileUpdate.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GuideStarProfileUpdate : pb::IMessage<E_GuideStarProfileUpdate>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GuideStarProfileUpdate> _parser = new pb::MessageParser<E_GuideStarProfileUpdate>(() => new E_GuideStarProfileUpdate());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GuideStarProfileUpdate> Parser { get { return _parser; } }
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[69]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_GuideStarProfileUpdate() { }
    /// <summary>
    /// Unlike the scalars, ProfileArray is cloned, so adding to the copy's list never changes the
    /// source's list.
    /// </summary>
    public E_GuideStarProfileUpdate(E_GuideStarProfileUpdate other) : this() {
      mode_ = other.mode_;
      fwhm_ = other.fwhm_;
      peak_ = other.peak_;
      hfd_ = other.hfd_;
      profileArray_ = other.profileArray_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GuideStarProfileUpdate Clone() { return new E_GuideStarProfileUpdate(this); }

    /// <summary>Field number for the "mode" field.</summary>
    public const int ModeFieldNumber = 1;
    private int mode_;
    public int Mode { get { return mode_; } set { mode_ = value; } }

    /// <summary>Field number for the "fwhm" field.</summary>
    public const int FwhmFieldNumber = 2;
    private double fwhm_;
    public double Fwhm { get { return fwhm_; } set { fwhm_ = value; } }

    /// <summary>Field number for the "peak" field.</summary>
    public const int PeakFieldNumber = 3;
    private int peak_;
    public int Peak { get { return peak_; } set { peak_ = value; } }

    /// <summary>Field number for the "hfd" field.</summary>
    public const int HfdFieldNumber = 4;
    private double hfd_;
    public double Hfd { get { return hfd_; } set { hfd_ = value; } }

    /// <summary>Field number for the "profile_array" field.</summary>
    public const int ProfileArrayFieldNumber = 5;
    /// <summary>
    /// Codec for the list, built with tag 42 (field 5, wire type 2), so the list is written packed:
    /// one tag, a byte length, then every value as a varint.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_profileArray_codec = pb::FieldCodec.ForInt32(42);
    /// <summary>
    /// Readonly and created up front, so ProfileArray is never null and cannot be swapped out;
    /// callers change the contents of the returned list.
    /// </summary>
    private readonly pbc::RepeatedField<int> profileArray_ = new pbc::RepeatedField<int>();
    public pbc::RepeatedField<int> ProfileArray { get { return profileArray_; } }

    public override bool Equals(object other) { return Equals(other as E_GuideStarProfileUpdate); }
    public bool Equals(E_GuideStarProfileUpdate other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Mode != other.Mode) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Fwhm, other.Fwhm)) return false;
      if (Peak != other.Peak) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Hfd, other.Hfd)) return false;
      // RepeatedField equality compares count and elements in order, so the lists 1, 2 and 2, 1
      // differ, while two empty lists are equal.
      if (!profileArray_.Equals(other.profileArray_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Mode != 0) hash ^= Mode.GetHashCode();
      if (Fwhm != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Fwhm);
      if (Peak != 0) hash ^= Peak.GetHashCode();
      if (Hfd != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Hfd);
      // The list hash goes in even when the list is empty, unlike the scalar fields, which are
      // skipped at their default value.
      hash ^= profileArray_.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Mode != 0) { output.WriteRawTag(8); output.WriteInt32(Mode); }
      if (Fwhm != 0D) { output.WriteRawTag(17); output.WriteDouble(Fwhm); }
      if (Peak != 0) { output.WriteRawTag(24); output.WriteInt32(Peak); }
      if (Hfd != 0D) { output.WriteRawTag(33); output.WriteDouble(Hfd); }
      // Writes nothing for an empty list; for the values 1, 2 and 300 it writes tag 42, a length
      // of 4 (one byte each for 1 and 2, two for 300) and then the values.
      profileArray_.WriteTo(ref output, _repeated_profileArray_codec);
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (Mode != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Mode);
      if (Fwhm != 0D) size += 1 + 8;
      if (Peak != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Peak);
      if (Hfd != 0D) size += 1 + 8;
      // Counts the tag and length prefix of the packed block too: 1 + 1 + 4 = 6 bytes for the list
      // 1, 2, 300, and 0 for an empty list.
      size += profileArray_.CalculateSize(_repeated_profileArray_codec);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(E_GuideStarProfileUpdate other) {
      if (other == null) return;
      if (other.Mode != 0) Mode = other.Mode;
      if (other.Fwhm != 0D) Fwhm = other.Fwhm;
      if (other.Peak != 0) Peak = other.Peak;
      if (other.Hfd != 0D) Hfd = other.Hfd;
      // Lists are appended, not replaced: merging a profile of 4, 5 into one holding 1, 2, 3
      // yields 1, 2, 3, 4, 5, whereas the scalar fields are overwritten.
      profileArray_.Add(other.profileArray_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Mode and Peak come in as varints (tags 8 and 24), Fwhm and Hfd as fixed doubles (tags
          // 17 and 33).
          case 8: Mode = input.ReadInt32(); break;
          case 17: Fwhm = input.ReadDouble(); break;
          case 24: Peak = input.ReadInt32(); break;
          case 33: Hfd = input.ReadDouble(); break;
          // Accepts both encodings of field 5: tag 40 carries one unpacked varint, tag 42 a packed
          // block. AddEntriesFrom appends in either case, so several occurrences in one input are
          // joined in order.
          case 40: case 42: profileArray_.AddEntriesFrom(ref input, _repeated_profileArray_codec); break;
        }
      }
    }
  }

  /// <summary>Event payload of GuideStarSelected.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GuideStarSelected : pb::IMessage<E_GuideStarSelected>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GuideStarSelected> _parser = new pb::MessageParser<E_GuideStarSelected>(() => new E_GuideStarSelected());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GuideStarSelected> Parser { get { return _parser; } }
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[70]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_GuideStarSelected() { }
    public E_GuideStarSelected(E_GuideStarSelected other) : this() {
      x_ = other.x_;
      y_ = other.y_;
      searchRegionSize_ = other.searchRegionSize_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GuideStarSelected Clone() { return new E_GuideStarSelected(this); }

    /// <summary>Field number for the "x" field.</summary>
    public const int XFieldNumber = 1;
    private double x_;
    public double X { get { return x_; } set { x_ = value; } }

    /// <summary>Field number for the "y" field.</summary>
    public const int YFieldNumber = 2;
    private double y_;
    public double Y { get { return y_; } set { y_ = value; } }

    /// <summary>Field number for the "search_region_size" field.</summary>
    public const int SearchRegionSizeFieldNumber = 3;
    private int searchRegionSize_;
    public int SearchRegionSize { get { return searchRegionSize_; } set { searchRegionSize_ = value; } }

    public override bool Equals(object other) { return Equals(other as E_GuideStarSelected); }
    public bool Equals(E_GuideStarSelected other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(X, other.X)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Y, other.Y)) return false;
      if (SearchRegionSize != other.SearchRegionSize) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (X != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(X);
      if (Y != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Y);
      if (SearchRegionSize != 0) hash ^= SearchRegionSize.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    /// <summary>
    /// X and Y are doubles with tags 9 and 17, while SearchRegionSize is an int varint with tag 24
    /// (field 3 times 8).
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (X != 0D) { output.WriteRawTag(9); output.WriteDouble(X); }
      if (Y != 0D) { output.WriteRawTag(17); output.WriteDouble(Y); }
      if (SearchRegionSize != 0) { output.WriteRawTag(24); output.WriteInt32(SearchRegionSize); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    /// <summary>
    /// A selection at X 10.5, Y 0 with SearchRegionSize 16 sizes to 9 bytes for X, none for Y and 1
    /// + 1 for the size: 11 in all.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (X != 0D) size += 1 + 8;
      if (Y != 0D) size += 1 + 8;
      if (SearchRegionSize != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(SearchRegionSize);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// Only set fields are taken from other, so merging a selection whose Y is 0 keeps the old Y.
    /// </summary>
    public void MergeFrom(E_GuideStarSelected other) {
      if (other == null) return;
      if (other.X != 0D) X = other.X;
      if (other.Y != 0D) Y = other.Y;
      if (other.SearchRegionSize != 0) SearchRegionSize = other.SearchRegionSize;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // X and Y come as fixed 64-bit doubles; a coordinate of 0 sent explicitly still sets the
          // property to 0.
          case 9: X = input.ReadDouble(); break;
          case 17: Y = input.ReadDouble(); break;
          // A SearchRegionSize sent length-delimited (tag 26) does not reach the property and is
          // kept as an unknown field.
          case 24: SearchRegionSize = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Event payload of GuideLockPosition.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GuideLockPosition : pb::IMessage<E_GuideLockPosition>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GuideLockPosition> _parser = new pb::MessageParser<E_GuideLockPosition>(() => new E_GuideLockPosition());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GuideLockPosition> Parser { get { return _parser; } }
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[71]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_GuideLockPosition() { }
    /// <summary>
    /// The copy shares no mutable state with the source: both coordinates are values and the
    /// unknown-field set is cloned.
    /// </summary>
    public E_GuideLockPosition(E_GuideLockPosition other) : this() {
      x_ = other.x_;
      y_ = other.y_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GuideLockPosition Clone() { return new E_GuideLockPosition(this); }

    /// <summary>Field number for the "x" field.</summary>
    public const int XFieldNumber = 1;
    private double x_;
    public double X { get { return x_; } set { x_ = value; } }

    /// <summary>Field number for the "y" field.</summary>
    public const int YFieldNumber = 2;
    private double y_;
    public double Y { get { return y_; } set { y_ = value; } }

    public override bool Equals(object other) { return Equals(other as E_GuideLockPosition); }
    public bool Equals(E_GuideLockPosition other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(X, other.X)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Y, other.Y)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      // A lock position at (0, 0) with no unknown fields hashes to 1.
      int hash = 1;
      if (X != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(X);
      if (Y != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Y);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    /// <summary>
    /// Writes nothing for a lock at (0, 0) with no unknown fields, so it reaches the wire as an
    /// empty message.
    /// </summary>
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (X != 0D) { output.WriteRawTag(9); output.WriteDouble(X); }
      if (Y != 0D) { output.WriteRawTag(17); output.WriteDouble(Y); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    /// <summary>
    /// At most 18 bytes for the known fields: 1 + 8 for each coordinate that is not zero.
    /// </summary>
    public int CalculateSize() {
      int size = 0;
      if (X != 0D) size += 1 + 8;
      if (Y != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// Merging a lock at (5, 0) into one at (2, 3) gives (5, 3): X is replaced, while the zero Y
    /// counts as unset.
    /// </summary>
    public void MergeFrom(E_GuideLockPosition other) {
      if (other == null) return;
      if (other.X != 0D) X = other.X;
      if (other.Y != 0D) Y = other.Y;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    /// <summary>
    /// Since a zero coordinate is never written, X and Y read 0 after parsing both when the sender
    /// set them to 0 and when it left them out.
    /// </summary>
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 9: X = input.ReadDouble(); break;
          case 17: Y = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Event payload of CameraCaptureComplete.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_CameraCaptureComplete : pb::IMessage<E_CameraCaptureComplete>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_CameraCaptureComplete> _parser = new pb::MessageParser<E_CameraCaptureComplete>(() => new E_CameraCaptureComplete());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_CameraCaptureComplete> Parser { get { return _parser; } }
    /// <summary>
    /// Position 72; the fieldless E_MountGoHomeStop takes 73 and E_GuideSettleStop 74 after it.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[72]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_CameraCaptureComplete() { }
    /// <summary>
    /// Four ints and the Filepath string are copied by value or as a shared immutable reference;
    /// the unknown-field set is cloned.
    /// </summary>
    public E_CameraCaptureComplete(E_CameraCaptureComplete other) : this() {
      role_ = other.role_;
      errorCode_ = other.errorCode_;
      filepath_ = other.filepath_;
      imageWidth_ = other.imageWidth_;
      imageHeight_ = other.imageHeight_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_CameraCaptureComplete Clone() { return new E_CameraCaptureComplete(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    /// <summary>Field number for the "error_code" field.</summary>
    public const int ErrorCodeFieldNumber = 2;
    private int errorCode_;
    public int ErrorCode { get { return errorCode_; } set { errorCode_ = value; } }

    /// <summary>Field number for the "filepath" field.</summary>
    public const int FilepathFieldNumber = 3;
    private string filepath_ = "";
    public string Filepath { get { return filepath_; } set { filepath_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    /// <summary>Field number for the "image_width" field.</summary>
    public const int ImageWidthFieldNumber = 4;
    private int imageWidth_;
    public int ImageWidth { get { return imageWidth_; } set { imageWidth_ = value; } }

    /// <summary>Field number for the "image_height" field.</summary>
    public const int ImageHeightFieldNumber = 5;
    private int imageHeight_;
    public int ImageHeight { get { return imageHeight_; } set { imageHeight_ = value; } }

    public override bool Equals(object other) { return Equals(other as E_CameraCaptureComplete); }
    public bool Equals(E_CameraCaptureComplete other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Role != other.Role) return false;
      if (ErrorCode != other.ErrorCode) return false;
      // Filepath is compared ordinally, so two paths that differ only in letter case are unequal.
      if (Filepath != other.Filepath) return false;
      if (ImageWidth != other.ImageWidth) return false;
      if (ImageHeight != other.ImageHeight) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      if (ErrorCode != 0) hash ^= ErrorCode.GetHashCode();
      if (Filepath.Length != 0) hash ^= Filepath.GetHashCode();
      if (ImageWidth != 0) hash ^= ImageWidth.GetHashCode();
      if (ImageHeight != 0) hash ^= ImageHeight.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      if (ErrorCode != 0) { output.WriteRawTag(16); output.WriteInt32(ErrorCode); }
      // Filepath goes out as tag 26 (field 3, wire type 2) between the varint fields ErrorCode and
      // ImageWidth, keeping field-number order.
      if (Filepath.Length != 0) { output.WriteRawTag(26); output.WriteString(Filepath); }
      if (ImageWidth != 0) { output.WriteRawTag(32); output.WriteInt32(ImageWidth); }
      if (ImageHeight != 0) { output.WriteRawTag(40); output.WriteInt32(ImageHeight); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      // A negative ErrorCode sizes to 1 + 10 = 11 bytes, since ComputeInt32Size counts the
      // sign-extended varint that WriteInt32 emits.
      if (ErrorCode != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(ErrorCode);
      if (Filepath.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(Filepath);
      if (ImageWidth != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(ImageWidth);
      if (ImageHeight != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(ImageHeight);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// An ErrorCode of 0 in other counts as unset and does not clear a non-zero code already held
    /// here.
    /// </summary>
    public void MergeFrom(E_CameraCaptureComplete other) {
      if (other == null) return;
      if (other.Role != 0) Role = other.Role;
      if (other.ErrorCode != 0) ErrorCode = other.ErrorCode;
      if (other.Filepath.Length != 0) Filepath = other.Filepath;
      if (other.ImageWidth != 0) ImageWidth = other.ImageWidth;
      if (other.ImageHeight != 0) ImageHeight = other.ImageHeight;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        // ImageWidth and ImageHeight arrive as tags 32 and 40; a width sent twice keeps the later
        // value.
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 8: Role = input.ReadInt32(); break;
          case 16: ErrorCode = input.ReadInt32(); break;
          // Filepath is read as UTF-8 text through the property setter, replacing any earlier
          // path.
          case 26: Filepath = input.ReadString(); break;
          case 32: ImageWidth = input.ReadInt32(); break;
          case 40: ImageHeight = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Event payload of MountGoHomeStop.</summary>
  public sealed class E_MountGoHomeStop : FieldlessMessage<E_MountGoHomeStop> { protected override int DescriptorIndex { get { return 73; } } }
  /// <summary>Event payload of GuideSettleStop.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class E_GuideSettleStop : pb::IMessage<E_GuideSettleStop>, pb::IBufferMessage {
    private static readonly pb::MessageParser<E_GuideSettleStop> _parser = new pb::MessageParser<E_GuideSettleStop>(() => new E_GuideSettleStop());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<E_GuideSettleStop> Parser { get { return _parser; } }
    /// <summary>
    /// Position 74, the last of the consecutive range used in this file.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[74]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public E_GuideSettleStop() { }
    public E_GuideSettleStop(E_GuideSettleStop other) : this() {
      settleFrameNumber_ = other.settleFrameNumber_;
      droppedFrameNumber_ = other.droppedFrameNumber_;
      statusMessage_ = other.statusMessage_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public E_GuideSettleStop Clone() { return new E_GuideSettleStop(this); }

    /// <summary>Field number for the "settle_frame_number" field.</summary>
    public const int SettleFrameNumberFieldNumber = 1;
    private int settleFrameNumber_;
    public int SettleFrameNumber { get { return settleFrameNumber_; } set { settleFrameNumber_ = value; } }

    /// <summary>Field number for the "dropped_frame_number" field.</summary>
    public const int DroppedFrameNumberFieldNumber = 2;
    private int droppedFrameNumber_;
    public int DroppedFrameNumber { get { return droppedFrameNumber_; } set { droppedFrameNumber_ = value; } }

    /// <summary>Field number for the "status_message" field.</summary>
    public const int StatusMessageFieldNumber = 3;
    private string statusMessage_ = "";
    public string StatusMessage { get { return statusMessage_; } set { statusMessage_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    public override bool Equals(object other) { return Equals(other as E_GuideSettleStop); }
    public bool Equals(E_GuideSettleStop other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (SettleFrameNumber != other.SettleFrameNumber) return false;
      if (DroppedFrameNumber != other.DroppedFrameNumber) return false;
      if (StatusMessage != other.StatusMessage) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Both frame counts and a non-empty StatusMessage are XORed into a seed of 1; counts of 0
      // and an empty message add nothing.
      if (SettleFrameNumber != 0) hash ^= SettleFrameNumber.GetHashCode();
      if (DroppedFrameNumber != 0) hash ^= DroppedFrameNumber.GetHashCode();
      if (StatusMessage.Length != 0) hash ^= StatusMessage.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tags 8 and 16 carry the two counts as varints and 26 the status string; with
      // SettleFrameNumber 5 and nothing else set, the output is the two bytes 8, 5.
      if (SettleFrameNumber != 0) { output.WriteRawTag(8); output.WriteInt32(SettleFrameNumber); }
      if (DroppedFrameNumber != 0) { output.WriteRawTag(16); output.WriteInt32(DroppedFrameNumber); }
      if (StatusMessage.Length != 0) { output.WriteRawTag(26); output.WriteString(StatusMessage); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (SettleFrameNumber != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(SettleFrameNumber);
      if (DroppedFrameNumber != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(DroppedFrameNumber);
      // A status of ten ASCII characters adds 1 + 1 + 10 = 12 bytes.
      if (StatusMessage.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(StatusMessage);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    /// <summary>
    /// A DroppedFrameNumber of 0 in other leaves the current count in place, as for every scalar
    /// field in this file.
    /// </summary>
    public void MergeFrom(E_GuideSettleStop other) {
      if (other == null) return;
      if (other.SettleFrameNumber != 0) SettleFrameNumber = other.SettleFrameNumber;
      if (other.DroppedFrameNumber != 0) DroppedFrameNumber = other.DroppedFrameNumber;
      if (other.StatusMessage.Length != 0) StatusMessage = other.StatusMessage;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // Returning on an end-group tag hands that tag back to the reader of the enclosing group,
        // so a settle-stop message nested in a group ends where the group ends.
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 8: SettleFrameNumber = input.ReadInt32(); break;
          case 16: DroppedFrameNumber = input.ReadInt32(); break;
          case 26: StatusMessage = input.ReadString(); break;
        }
      }
    }
  }
}

#endregion Designer generated code
