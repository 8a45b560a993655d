/*
 * Holds one protocol-buffer event: an EventType enum plus at most one of thirteen payload
 * messages, kept in a single object slot whose active kind is tracked by a case enum. Every
 * payload property reads and writes that shared slot, so setting one payload replaces whichever
 * was set before. Serialization runs through the library: WriteTo hands off to InternalWriteTo,
 * MergeFrom(CodedInputStream) hands off to InternalMergeFrom, and CalculateSize has to agree with
 * the bytes InternalWriteTo emits. The copy constructor, Equals, GetHashCode and
 * MergeFrom(ResponseEvent) each branch on the active case, so only the live payload is copied,
 * compared, hashed or merged. Fields the parser does not recognise are kept and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
using scg = global::System.Collections.Generic;
namespace IxvoRia.Api.Drivers.StellaVita.Wire {

  /// <summary>
  /// The debugger shows each instance through ToString, which renders the library's diagnostic
  /// JSON.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed class ResponseEvent : pb::IMessage<ResponseEvent>, pb::IBufferMessage
  {
    /// <summary>
    /// A single shared parser whose factory supplies a fresh empty ResponseEvent for every message
    /// it parses, so each parse starts from unset state.
    /// </summary>
    private static readonly pb::MessageParser<ResponseEvent> _parser = new pb::MessageParser<ResponseEvent>(() => new ResponseEvent());
    /// <summary>
    /// Holds tag/value data read from the wire that matches no case in InternalMergeFrom; it stays
    /// null until such a field is seen, which is why each use either checks for null or goes
    /// through the static UnknownFieldSet helpers.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    /// <summary>
    /// Entry point for decoding, for example ResponseEvent.Parser.ParseFrom(bytes), which fills a
    /// new instance through InternalMergeFrom.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pb::MessageParser<ResponseEvent> Parser { get { return _parser; } }

    /// <summary>
    /// Descriptor used by reflection and JSON formatting, looked up by position in the message-type
    /// list of the generated reflection class.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static pbr::MessageDescriptor Descriptor {
      // The index selects this message's entry in that list; changing it would make reflection and
      // ToString describe a different message.
      get { return StellaVitaReflection.Descriptor.MessageTypes[61]; }
    }

    /// <summary>
    /// Explicit interface form so code that holds only an IMessage reaches the same static
    /// descriptor.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    pbr::MessageDescriptor pb::IMessage.Descriptor {
      get { return Descriptor; }
    }

    /// <summary>
    /// Leaves EventType at its zero default and the payload case at None; both count as unset when
    /// writing.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ResponseEvent() {
    }

    /// <summary>
    /// Deep-copy constructor behind Clone.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ResponseEvent(ResponseEvent other) : this() {
      // EventType is an enum, so plain assignment copies the value.
      eventType_ = other.eventType_;
      // Only the payload named by the active case is cloned, and it is stored through the matching
      // setter, which also sets this instance's case, so the copy ends with the same case as the
      // source; with case None no branch runs and the copy has no payload.
      switch (other.EventPayloadCase) {
        case EventPayloadOneofCase.GlobalInfo:
          GlobalInfo = other.GlobalInfo.Clone();
          break;
        case EventPayloadOneofCase.GlobalState:
          GlobalState = other.GlobalState.Clone();
          break;
        case EventPayloadOneofCase.GuideStarProfileUpdate:
          GuideStarProfileUpdate = other.GuideStarProfileUpdate.Clone();
          break;
        case EventPayloadOneofCase.GuideStart:
          GuideStart = other.GuideStart.Clone();
          break;
        case EventPayloadOneofCase.GuideStep:
          GuideStep = other.GuideStep.Clone();
          break;
        case EventPayloadOneofCase.GuideStop:
          GuideStop = other.GuideStop.Clone();
          break;
        case EventPayloadOneofCase.GuideStarSelected:
          GuideStarSelected = other.GuideStarSelected.Clone();
          break;
        case EventPayloadOneofCase.GuideStarLost:
          GuideStarLost = other.GuideStarLost.Clone();
          break;
        case EventPayloadOneofCase.GuideLockPosition:
          GuideLockPosition = other.GuideLockPosition.Clone();
          break;
        case EventPayloadOneofCase.GuideGraph:
          GuideGraph = other.GuideGraph.Clone();
          break;
        case EventPayloadOneofCase.CameraCaptureComplete:
          CameraCaptureComplete = other.CameraCaptureComplete.Clone();
          break;
        case EventPayloadOneofCase.MountGoHomeStop:
          MountGoHomeStop = other.MountGoHomeStop.Clone();
          break;
        case EventPayloadOneofCase.GuideSettleStop:
          GuideSettleStop = other.GuideSettleStop.Clone();
          break;
      }

      // Unknown fields are cloned too, so the copy carries the same unrecognised fields as its
      // source.
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }

    /// <summary>
    /// Returns an independent deep copy; replacing or merging a payload on the copy leaves the
    /// original as it was.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public ResponseEvent Clone() {
      return new ResponseEvent(this);
    }

    /// <summary>Field number for the "eventType" field.</summary>
    public const int EventTypeFieldNumber = 1;
    /// <summary>
    /// Backing value for field 1; zero, the enum default, counts as unset and is skipped by
    /// InternalWriteTo and CalculateSize and ignored by MergeFrom(ResponseEvent).
    /// </summary>
    private EventType eventType_;
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public EventType EventType {
      get { return eventType_; }
      // No validation: any value, including an integer not named in EventType, is stored as given.
      set {
        eventType_ = value;
      }
    }

    /// <summary>Field number for the "globalInfo" field.</summary>
    public const int GlobalInfoFieldNumber = 11;
    /// <summary>
    /// Payload for field 11. Reading returns null unless GlobalInfo is the active case, which also
    /// makes the cast safe; assigning stores the value in the shared slot and makes GlobalInfo the
    /// active case, dropping any other payload.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GlobalInfo GlobalInfo {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GlobalInfo ? (E_GlobalInfo) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        // Assigning null sets the case to None and empties the slot whatever case was active, so
        // GlobalInfo = null also clears, for example, an active GuideStep.
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GlobalInfo;
      }
    }

    /// <summary>Field number for the "globalState" field.</summary>
    public const int GlobalStateFieldNumber = 12;
    /// <summary>
    /// Field 12, written with the one-byte tag 98; same shared-slot getter and setter as
    /// GlobalInfo.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GlobalState GlobalState {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GlobalState ? (E_GlobalState) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GlobalState;
      }
    }

    /// <summary>Field number for the "guideStarProfileUpdate" field.</summary>
    public const int GuideStarProfileUpdateFieldNumber = 511;
    /// <summary>
    /// Field 511, written with tag bytes 250, 31; same shared-slot pattern.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideStarProfileUpdate GuideStarProfileUpdate {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideStarProfileUpdate ? (E_GuideStarProfileUpdate) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideStarProfileUpdate;
      }
    }

    /// <summary>Field number for the "guideStart" field.</summary>
    public const int GuideStartFieldNumber = 562;
    /// <summary>
    /// Field 562, tag bytes 146, 35; same shared-slot pattern.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideStart GuideStart {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideStart ? (E_GuideStart) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideStart;
      }
    }

    /// <summary>Field number for the "guideStep" field.</summary>
    public const int GuideStepFieldNumber = 563;
    /// <summary>
    /// Field 563, tag bytes 154, 35.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideStep GuideStep {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideStep ? (E_GuideStep) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideStep;
      }
    }

    /// <summary>Field number for the "guideStop" field.</summary>
    public const int GuideStopFieldNumber = 564;
    /// <summary>
    /// Field 564, tag bytes 162, 35.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideStop GuideStop {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideStop ? (E_GuideStop) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideStop;
      }
    }

    /// <summary>Field number for the "guideStarSelected" field.</summary>
    public const int GuideStarSelectedFieldNumber = 565;
    /// <summary>
    /// Field 565, tag bytes 170, 35.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideStarSelected GuideStarSelected {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideStarSelected ? (E_GuideStarSelected) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideStarSelected;
      }
    }

    /// <summary>Field number for the "guideStarLost" field.</summary>
    public const int GuideStarLostFieldNumber = 566;
    /// <summary>
    /// Field 566, tag bytes 178, 35.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideStarLost GuideStarLost {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideStarLost ? (E_GuideStarLost) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideStarLost;
      }
    }

    /// <summary>Field number for the "guideLockPosition" field.</summary>
    public const int GuideLockPositionFieldNumber = 573;
    /// <summary>
    /// Field 573, tag bytes 234, 35.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideLockPosition GuideLockPosition {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideLockPosition ? (E_GuideLockPosition) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideLockPosition;
      }
    }

    /// <summary>Field number for the "guideGraph" field.</summary>
    public const int GuideGraphFieldNumber = 577;
    /// <summary>
    /// Field 577, tag bytes 138, 36.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideGraph GuideGraph {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideGraph ? (E_GuideGraph) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideGraph;
      }
    }

    /// <summary>Field number for the "cameraCaptureComplete" field.</summary>
    public const int CameraCaptureCompleteFieldNumber = 185;
    /// <summary>
    /// Field 185, tag bytes 202, 11; despite its place in this list it is written before every
    /// field numbered above 185.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_CameraCaptureComplete CameraCaptureComplete {
      get { return eventPayloadCase_ == EventPayloadOneofCase.CameraCaptureComplete ? (E_CameraCaptureComplete) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.CameraCaptureComplete;
      }
    }

    /// <summary>Field number for the "mountGoHomeStop" field.</summary>
    public const int MountGoHomeStopFieldNumber = 216;
    /// <summary>
    /// Field 216, tag bytes 194, 13.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_MountGoHomeStop MountGoHomeStop {
      get { return eventPayloadCase_ == EventPayloadOneofCase.MountGoHomeStop ? (E_MountGoHomeStop) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.MountGoHomeStop;
      }
    }

    /// <summary>Field number for the "guideSettleStop" field.</summary>
    public const int GuideSettleStopFieldNumber = 572;
    /// <summary>
    /// Field 572, tag bytes 226, 35; written just before GuideLockPosition because 572 &lt; 573.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public E_GuideSettleStop GuideSettleStop {
      get { return eventPayloadCase_ == EventPayloadOneofCase.GuideSettleStop ? (E_GuideSettleStop) eventPayload_ : null; }
      set {
        eventPayload_ = value;
        eventPayloadCase_ = value == null ? EventPayloadOneofCase.None : EventPayloadOneofCase.GuideSettleStop;
      }
    }

    /// <summary>
    /// Shared storage for whichever payload is active; because it is written only through the
    /// payload setters and ClearEventPayload, its runtime type matches eventPayloadCase_, which is
    /// what makes the getters' casts valid.
    /// </summary>
    private object eventPayload_;
    /// <summary>Enum of possible cases for the "EventPayload" oneof.</summary>
    public enum EventPayloadOneofCase {
      /// <summary>
      /// Each member's value equals its payload's field number, so (int)EventPayloadCase gives the
      /// wire field number of the active payload, for example 563 for GuideStep; None is 0 and
      /// means no payload.
      /// </summary>
      None = 0,
      GlobalInfo = 11,
      GlobalState = 12,
      GuideStarProfileUpdate = 511,
      GuideStart = 562,
      GuideStep = 563,
      GuideStop = 564,
      GuideStarSelected = 565,
      GuideStarLost = 566,
      GuideLockPosition = 573,
      GuideGraph = 577,
      CameraCaptureComplete = 185,
      MountGoHomeStop = 216,
      GuideSettleStop = 572,
    }
    /// <summary>
    /// Starts at None, so a new or cleared message reports no payload and every payload getter
    /// returns null.
    /// </summary>
    private EventPayloadOneofCase eventPayloadCase_ = EventPayloadOneofCase.None;
    /// <summary>
    /// Tells which payload property currently returns non-null; it is read-only and changes only
    /// through the payload setters or ClearEventPayload.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public EventPayloadOneofCase EventPayloadCase {
      get { return eventPayloadCase_; }
    }

    /// <summary>
    /// Resets to no payload; EventType and unknown fields are left as they are.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void ClearEventPayload() {
      eventPayloadCase_ = EventPayloadOneofCase.None;
      eventPayload_ = null;
    }

    /// <summary>
    /// Any argument that is not a ResponseEvent becomes null through the as cast and therefore
    /// compares unequal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as ResponseEvent);
    }

    /// <summary>
    /// Value equality: EventType, the active payload and unknown fields must all match.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(ResponseEvent other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      if (EventType != other.EventType) return false;
      // Because inactive getters return null, these checks compare only the live payloads and pass
      // for the rest; two messages both holding GuideStep differ here only if their GuideStep
      // values differ.
      if (!object.Equals(GlobalInfo, other.GlobalInfo)) return false;
      if (!object.Equals(GlobalState, other.GlobalState)) return false;
      if (!object.Equals(GuideStarProfileUpdate, other.GuideStarProfileUpdate)) return false;
      if (!object.Equals(GuideStart, other.GuideStart)) return false;
      if (!object.Equals(GuideStep, other.GuideStep)) return false;
      if (!object.Equals(GuideStop, other.GuideStop)) return false;
      if (!object.Equals(GuideStarSelected, other.GuideStarSelected)) return false;
      if (!object.Equals(GuideStarLost, other.GuideStarLost)) return false;
      if (!object.Equals(GuideLockPosition, other.GuideLockPosition)) return false;
      if (!object.Equals(GuideGraph, other.GuideGraph)) return false;
      if (!object.Equals(CameraCaptureComplete, other.CameraCaptureComplete)) return false;
      if (!object.Equals(MountGoHomeStop, other.MountGoHomeStop)) return false;
      if (!object.Equals(GuideSettleStop, other.GuideSettleStop)) return false;
      if (EventPayloadCase != other.EventPayloadCase) return false;
      // The static object.Equals treats two null sets as equal, which is the usual state when
      // nothing unrecognised was read.
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Combines values with XOR starting from 1; an unset EventType and inactive payloads add
    /// nothing, so messages that are Equal hash alike.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Example: a message with only EventType set and no unknown fields hashes to 1 ^
      // EventType.GetHashCode(), since case None XORs in 0.
      if (EventType != default(EventType)) hash ^= EventType.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GlobalInfo) hash ^= GlobalInfo.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GlobalState) hash ^= GlobalState.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarProfileUpdate) hash ^= GuideStarProfileUpdate.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStart) hash ^= GuideStart.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStep) hash ^= GuideStep.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStop) hash ^= GuideStop.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarSelected) hash ^= GuideStarSelected.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarLost) hash ^= GuideStarLost.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideLockPosition) hash ^= GuideLockPosition.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideGraph) hash ^= GuideGraph.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.CameraCaptureComplete) hash ^= CameraCaptureComplete.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.MountGoHomeStop) hash ^= MountGoHomeStop.GetHashCode();
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideSettleStop) hash ^= GuideSettleStop.GetHashCode();
      // XORing in the case number separates payload kinds, for example case GuideStep XORs in 563.
      hash ^= (int) eventPayloadCase_;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      // Produces the library's diagnostic JSON, the same text the debugger display shows.
      return pb::JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Public serialization entry; the library routes it to InternalWriteTo below.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(pb::CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes fields in ascending field-number order: 1, 11, 12, 185, 216, 511, 562 to 566, 572,
    /// 573, 577, then any unknown fields. At most one payload block runs, since each tests the
    /// single case value.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (EventType != default(EventType)) {
        // Tag 8 is field 1 with wire type 0 (varint): 1 << 3 | 0.
        output.WriteRawTag(8);
        output.WriteEnum((int) EventType);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GlobalInfo) {
        // Tag 90 is field 11 with wire type 2 (length-delimited): 11 << 3 | 2; WriteMessage then
        // writes the payload's length followed by its bytes.
        output.WriteRawTag(90);
        output.WriteMessage(GlobalInfo);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GlobalState) {
        output.WriteRawTag(98);
        output.WriteMessage(GlobalState);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.CameraCaptureComplete) {
        // Field numbers above 15 need a two-byte varint tag: 185 << 3 | 2 = 1482, whose low seven
        // bits are 74, sent as 74 + 128 = 202 to flag a following byte, then 1482 >> 7 = 11.
        output.WriteRawTag(202, 11);
        output.WriteMessage(CameraCaptureComplete);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.MountGoHomeStop) {
        output.WriteRawTag(194, 13);
        output.WriteMessage(MountGoHomeStop);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarProfileUpdate) {
        output.WriteRawTag(250, 31);
        output.WriteMessage(GuideStarProfileUpdate);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStart) {
        output.WriteRawTag(146, 35);
        output.WriteMessage(GuideStart);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStep) {
        output.WriteRawTag(154, 35);
        output.WriteMessage(GuideStep);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStop) {
        output.WriteRawTag(162, 35);
        output.WriteMessage(GuideStop);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarSelected) {
        output.WriteRawTag(170, 35);
        output.WriteMessage(GuideStarSelected);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarLost) {
        output.WriteRawTag(178, 35);
        output.WriteMessage(GuideStarLost);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideSettleStop) {
        output.WriteRawTag(226, 35);
        output.WriteMessage(GuideSettleStop);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideLockPosition) {
        output.WriteRawTag(234, 35);
        output.WriteMessage(GuideLockPosition);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideGraph) {
        // 577 << 3 | 2 = 4618, sent as 4618 & 127 = 10 with the high bit set (138), then 4618 >> 7
        // = 36.
        output.WriteRawTag(138, 36);
        output.WriteMessage(GuideGraph);
      }
      // Unrecognised fields read earlier are emitted last, so they survive a parse-and-write round
      // trip.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }

    /// <summary>
    /// Byte count of what InternalWriteTo would write; library callers size their output from this,
    /// so each branch here must mirror a branch there.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (EventType != default(EventType)) {
        // One tag byte for field 1 plus the varint length of the enum value.
        size += 1 + pb::CodedOutputStream.ComputeEnumSize((int) EventType);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GlobalInfo) {
        // One tag byte suffices for fields 11 and 12; ComputeMessageSize covers the length prefix
        // plus the payload's own size.
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GlobalInfo);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GlobalState) {
        size += 1 + pb::CodedOutputStream.ComputeMessageSize(GlobalState);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarProfileUpdate) {
        // Fields numbered 185 and higher take two tag bytes, matching the two-byte WriteRawTag
        // calls.
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStarProfileUpdate);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStart) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStart);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStep) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStep);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStop) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStop);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarSelected) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStarSelected);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarLost) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideStarLost);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideLockPosition) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideLockPosition);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideGraph) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideGraph);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.CameraCaptureComplete) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(CameraCaptureComplete);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.MountGoHomeStop) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(MountGoHomeStop);
      }
      if (eventPayloadCase_ == EventPayloadOneofCase.GuideSettleStop) {
        size += 2 + pb::CodedOutputStream.ComputeMessageSize(GuideSettleStop);
      }
      // Unknown fields add their own tags and data, mirroring their write at the end of
      // InternalWriteTo.
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// Merges another message into this one; EventType, the payload and unknown fields are each
    /// handled by the rules below.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(ResponseEvent other) {
      // Merging null is a no-op.
      if (other == null) {
        return;
      }
      // Only a non-zero EventType overwrites; a default value in other leaves this one's value in
      // place.
      if (other.EventType != default(EventType)) {
        EventType = other.EventType;
      }
      // Nothing happens here when other has no payload. If this message already holds the same
      // case, the existing payload is merged in place; if it holds another case or none, the
      // getter returns null, so a new empty payload is assigned, replacing the old one and
      // switching the case, and is then merged.
      switch (other.EventPayloadCase) {
        case EventPayloadOneofCase.GlobalInfo:
          if (GlobalInfo == null) {
            GlobalInfo = new E_GlobalInfo();
          }
          GlobalInfo.MergeFrom(other.GlobalInfo);
          break;
        case EventPayloadOneofCase.GlobalState:
          if (GlobalState == null) {
            GlobalState = new E_GlobalState();
          }
          GlobalState.MergeFrom(other.GlobalState);
          break;
        case EventPayloadOneofCase.GuideStarProfileUpdate:
          if (GuideStarProfileUpdate == null) {
            GuideStarProfileUpdate = new E_GuideStarProfileUpdate();
          }
          GuideStarProfileUpdate.MergeFrom(other.GuideStarProfileUpdate);
          break;
        case EventPayloadOneofCase.GuideStart:
          if (GuideStart == null) {
            GuideStart = new E_GuideStart();
          }
          GuideStart.MergeFrom(other.GuideStart);
          break;
        case EventPayloadOneofCase.GuideStep:
          if (GuideStep == null) {
            GuideStep = new E_GuideStep();
          }
          GuideStep.MergeFrom(other.GuideStep);
          break;
        case EventPayloadOneofCase.GuideStop:
          if (GuideStop == null) {
            GuideStop = new E_GuideStop();
          }
          GuideStop.MergeFrom(other.GuideStop);
          break;
        case EventPayloadOneofCase.GuideStarSelected:
          if (GuideStarSelected == null) {
            GuideStarSelected = new E_GuideStarSelected();
          }
          GuideStarSelected.MergeFrom(other.GuideStarSelected);
          break;
        case EventPayloadOneofCase.GuideStarLost:
          if (GuideStarLost == null) {
            GuideStarLost = new E_GuideStarLost();
          }
          GuideStarLost.MergeFrom(other.GuideStarLost);
          break;
        case EventPayloadOneofCase.GuideLockPosition:
          if (GuideLockPosition == null) {
            GuideLockPosition = new E_GuideLockPosition();
          }
          GuideLockPosition.MergeFrom(other.GuideLockPosition);
          break;
        case EventPayloadOneofCase.GuideGraph:
          if (GuideGraph == null) {
            GuideGraph = new E_GuideGraph();
          }
          GuideGraph.MergeFrom(other.GuideGraph);
          break;
        case EventPayloadOneofCase.CameraCaptureComplete:
          if (CameraCaptureComplete == null) {
            CameraCaptureComplete = new E_CameraCaptureComplete();
          }
          CameraCaptureComplete.MergeFrom(other.CameraCaptureComplete);
          break;
        case EventPayloadOneofCase.MountGoHomeStop:
          if (MountGoHomeStop == null) {
            MountGoHomeStop = new E_MountGoHomeStop();
          }
          MountGoHomeStop.MergeFrom(other.MountGoHomeStop);
          break;
        case EventPayloadOneofCase.GuideSettleStop:
          if (GuideSettleStop == null) {
            GuideSettleStop = new E_GuideSettleStop();
          }
          GuideSettleStop.MergeFrom(other.GuideSettleStop);
          break;
      }

      // Unknown fields from other are added to this message's own set through the static helper,
      // which accepts a null set on either side.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Reads one serialized message from the stream and merges it into this instance; the library
    /// routes it to InternalMergeFrom.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(pb::CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    /// <summary>
    /// Reads tags until the input ends and dispatches on the full tag value, so field number and
    /// wire type must both match a case.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 marks the end of an enclosing group; returning here hands control back to
        // the reader of that group.
        if ((tag & 7) == 4) {
          return;
        }
        switch(tag) {
          // Any tag not listed, including a known field number arriving with another wire type, is
          // kept in _unknownFields rather than dropped.
          default:
            _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
            break;
          case 8: {
            // The cast keeps the raw integer, so a number not named in EventType is retained; if
            // field 1 appears more than once, the last value wins.
            EventType = (EventType) input.ReadEnum();
            break;
          }
          case 90: {
            // A fresh builder is first filled with any GlobalInfo already present, then with the
            // bytes read, so repeated occurrences of field 11 merge together; a different active
            // payload is not merged in and is replaced when the setter runs.
            E_GlobalInfo subBuilder = new E_GlobalInfo();
            if (eventPayloadCase_ == EventPayloadOneofCase.GlobalInfo) {
              subBuilder.MergeFrom(GlobalInfo);
            }
            input.ReadMessage(subBuilder);
            // The setter makes this the active case, so when several different payload fields
            // appear in one input, the last one read wins.
            GlobalInfo = subBuilder;
            break;
          }
          case 98: {
            E_GlobalState subBuilder = new E_GlobalState();
            if (eventPayloadCase_ == EventPayloadOneofCase.GlobalState) {
              subBuilder.MergeFrom(GlobalState);
            }
            input.ReadMessage(subBuilder);
            GlobalState = subBuilder;
            break;
          }
          // Tag 1482 is field 185, length-delimited; the same merge-then-assign pattern applies to
          // every payload case below.
          case 1482: {
            E_CameraCaptureComplete subBuilder = new E_CameraCaptureComplete();
            if (eventPayloadCase_ == EventPayloadOneofCase.CameraCaptureComplete) {
              subBuilder.MergeFrom(CameraCaptureComplete);
            }
            input.ReadMessage(subBuilder);
            CameraCaptureComplete = subBuilder;
            break;
          }
          // 1730 = 216 << 3 | 2.
          case 1730: {
            E_MountGoHomeStop subBuilder = new E_MountGoHomeStop();
            if (eventPayloadCase_ == EventPayloadOneofCase.MountGoHomeStop) {
              subBuilder.MergeFrom(MountGoHomeStop);
            }
            input.ReadMessage(subBuilder);
            MountGoHomeStop = subBuilder;
            break;
          }
          // 4090 = 511 << 3 | 2.
          case 4090: {
            E_GuideStarProfileUpdate subBuilder = new E_GuideStarProfileUpdate();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarProfileUpdate) {
              subBuilder.MergeFrom(GuideStarProfileUpdate);
            }
            input.ReadMessage(subBuilder);
            GuideStarProfileUpdate = subBuilder;
            break;
          }
          // 4498 = 562 << 3 | 2; the following cases step by 8 as the field number rises by one,
          // through 566 at 4530.
          case 4498: {
            E_GuideStart subBuilder = new E_GuideStart();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideStart) {
              subBuilder.MergeFrom(GuideStart);
            }
            input.ReadMessage(subBuilder);
            GuideStart = subBuilder;
            break;
          }
          case 4506: {
            E_GuideStep subBuilder = new E_GuideStep();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideStep) {
              subBuilder.MergeFrom(GuideStep);
            }
            input.ReadMessage(subBuilder);
            GuideStep = subBuilder;
            break;
          }
          case 4514: {
            E_GuideStop subBuilder = new E_GuideStop();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideStop) {
              subBuilder.MergeFrom(GuideStop);
            }
            input.ReadMessage(subBuilder);
            GuideStop = subBuilder;
            break;
          }
          case 4522: {
            E_GuideStarSelected subBuilder = new E_GuideStarSelected();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarSelected) {
              subBuilder.MergeFrom(GuideStarSelected);
            }
            input.ReadMessage(subBuilder);
            GuideStarSelected = subBuilder;
            break;
          }
          case 4530: {
            E_GuideStarLost subBuilder = new E_GuideStarLost();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideStarLost) {
              subBuilder.MergeFrom(GuideStarLost);
            }
            input.ReadMessage(subBuilder);
            GuideStarLost = subBuilder;
            break;
          }
          // 4578 = 572 << 3 | 2, and the next case 4586 = 573 << 3 | 2.
          case 4578: {
            E_GuideSettleStop subBuilder = new E_GuideSettleStop();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideSettleStop) {
              subBuilder.MergeFrom(GuideSettleStop);
            }
            input.ReadMessage(subBuilder);
            GuideSettleStop = subBuilder;
            break;
          }
          case 4586: {
            E_GuideLockPosition subBuilder = new E_GuideLockPosition();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideLockPosition) {
              subBuilder.MergeFrom(GuideLockPosition);
            }
            input.ReadMessage(subBuilder);
            GuideLockPosition = subBuilder;
            break;
          }
          // 4618 = 577 << 3 | 2, the highest field number this message reads.
          case 4618: {
            E_GuideGraph subBuilder = new E_GuideGraph();
            if (eventPayloadCase_ == EventPayloadOneofCase.GuideGraph) {
              subBuilder.MergeFrom(GuideGraph);
            }
            input.ReadMessage(subBuilder);
            GuideGraph = subBuilder;
            break;
          }
        }
      }
    }

  }

}

#endregion Designer generated code
