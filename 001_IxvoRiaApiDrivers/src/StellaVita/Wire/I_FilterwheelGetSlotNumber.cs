/*
 * Defines five message types that read and write themselves in the Protocol Buffers binary format
 * through Google.Protobuf. Two of them carry a single int32 Number as field 1; the other three
 * declare no fields and hold only the unknown fields that arrive on the wire, which they keep and
 * write back out. Parsing runs from MergeFrom(CodedInputStream) through ReadRawMessage into the
 * explicit InternalMergeFrom. Writing runs from WriteTo through WriteRawMessage into
 * InternalWriteTo, and CalculateSize has to stay in step with what InternalWriteTo emits. Each
 * type takes its descriptor by index from StellaVitaReflection.Descriptor.MessageTypes, at
 * positions 51 through 55 in the order declared here.
 */
namespace IxvoRia.Api.Drivers.StellaVita.Wire;

/// <summary>
/// Message with no declared fields, so its whole state is the unknown-field set. Two fresh
/// instances compare equal, both hash to 1, and both serialize to zero bytes.
/// </summary>
[global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
public sealed class I_FilterwheelGetSlotNumber : Google.Protobuf.IMessage<I_FilterwheelGetSlotNumber>, Google.Protobuf.IMessage, System.IEquatable<I_FilterwheelGetSlotNumber>, Google.Protobuf.IDeepCloneable<I_FilterwheelGetSlotNumber>, Google.Protobuf.IBufferMessage {
    /// <summary>
    /// Shared parser whose factory makes an empty instance to parse into. Parser exposes it so
    /// callers can decode bytes without building a message first.
    /// </summary>
    private static readonly Google.Protobuf.MessageParser<I_FilterwheelGetSlotNumber> _parser = new Google.Protobuf.MessageParser<I_FilterwheelGetSlotNumber>(() => new I_FilterwheelGetSlotNumber());
    /// <summary>
    /// Holds every field read from the wire, since this type has no case of its own. It stays null
    /// until a field is merged in, so the hash, size and write paths test it before use.
    /// </summary>
    private Google.Protobuf.UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.MessageParser<I_FilterwheelGetSlotNumber> Parser { get { return _parser; } }

    /// <summary>
    /// Takes the descriptor by its index in the file descriptor's MessageTypes list. The index must
    /// match this type's place in that list, or reflection and JSON formatting would describe the
    /// wrong message shape.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      get { return StellaVitaReflection.Descriptor.MessageTypes[51]; }
    }

    /// <summary>
    /// Sends the IMessage interface property to the static descriptor so both views return the same
    /// object.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_FilterwheelGetSlotNumber() {
    }

    /// <summary>
    /// Copy constructor used by Clone. With no declared fields, the only state to carry over is the
    /// unknown-field set, which goes through UnknownFieldSet.Clone instead of being assigned
    /// directly.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_FilterwheelGetSlotNumber(I_FilterwheelGetSlotNumber other) : this() {
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_FilterwheelGetSlotNumber Clone() {
      return new I_FilterwheelGetSlotNumber(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as I_FilterwheelGetSlotNumber);
    }

    /// <summary>
    /// Null gives false and the same reference gives true before the sets are compared. The static
    /// object.Equals used last treats two null sets as equal, so instances that never saw unknown
    /// fields are equal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(I_FilterwheelGetSlotNumber other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      return Equals(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Starts at 1 and XORs in the unknown-field hash only when the set exists. An instance with no
    /// unknown fields therefore hashes to 1, which agrees with Equals treating all such instances
    /// as equal.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    /// <summary>
    /// Renders the message as JSON text. The DebuggerDisplay attribute on the class shows this same
    /// string.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    /// <summary>
    /// Hands the stream to WriteRawMessage, which calls back into InternalWriteTo. For this type
    /// the output is only the unknown fields that were kept.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    /// <summary>
    /// Writes unknown fields back out as they were read, so a message passed through this type
    /// keeps fields it has no case for.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    /// <summary>
    /// Must count exactly the bytes InternalWriteTo writes. Here that is zero when no unknown
    /// fields were read.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    /// <summary>
    /// A null source is ignored. Otherwise the source's unknown fields are combined with this
    /// one's, and the helper's return value replaces the field because it is the set to keep.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(I_FilterwheelGetSlotNumber other) {
      if (other == null) {
        return;
      }
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    /// <summary>
    /// Merges rather than replaces, so parsing into an instance that already holds unknown fields
    /// adds to them.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop. Each nonzero tag is the
      // field number shifted left by three, with the wire type in the low three bits.
      while ((tag = input.ReadTag()) != 0) {
      // Wire type 4 marks the end of a group. Returning here leaves that tag for the enclosing
      // reader to check, so this message never reads fields past its own end.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
      default: {
        // No tag is known here, so every field lands in the unknown set. That set reads the value
        // according to the tag's wire type and keeps it for writing back.
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      }
      }
    }
    }

  }

  /// <summary>
  /// Carries one int32 Number as field 1. A value of 0 acts as the default: it is never written, a
  /// merge never copies it, and it cannot be told apart from a field that never arrived.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class O_FilterwheelGetSlotNumber : Google.Protobuf.IMessage<O_FilterwheelGetSlotNumber>, Google.Protobuf.IMessage, System.IEquatable<O_FilterwheelGetSlotNumber>, Google.Protobuf.IDeepCloneable<O_FilterwheelGetSlotNumber>, Google.Protobuf.IBufferMessage {
    private static readonly Google.Protobuf.MessageParser<O_FilterwheelGetSlotNumber> _parser = new Google.Protobuf.MessageParser<O_FilterwheelGetSlotNumber>(() => new O_FilterwheelGetSlotNumber());
    private Google.Protobuf.UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.MessageParser<O_FilterwheelGetSlotNumber> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      // Position 52, the entry right after the previous type's.
      get { return StellaVitaReflection.Descriptor.MessageTypes[52]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public O_FilterwheelGetSlotNumber() {
    }

    /// <summary>
    /// Copies Number and the unknown-field set. A plain int copy is enough because the field has no
    /// nested state.
    /// </summary>
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public O_FilterwheelGetSlotNumber(O_FilterwheelGetSlotNumber other) : this() {
      number_ = other.number_;
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public O_FilterwheelGetSlotNumber Clone() {
      return new O_FilterwheelGetSlotNumber(this);
    }

    /// <summary>Field number for the "Number" field.</summary>
    public const int NumberFieldNumber = 1;
    /// <summary>
    /// Backing store for Number. The setter stores any int32 with no range check, negatives
    /// included.
    /// </summary>
    private int number_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Number {
      get { return number_; }
      set {
        number_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as O_FilterwheelGetSlotNumber);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(O_FilterwheelGetSlotNumber other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Number is compared before the unknown fields, so a differing value returns early. A Number
      // set to 0 and one never set compare equal, because both store 0.
      if (Number != other.Number) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // Skips Number when it is 0, so an instance holding 0 hashes like one never set, in line
      // with Equals. For Number 5 with no unknown fields, the hash is 1 ^ 5 = 4.
      if (Number != 0) hash ^= Number.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      // Tag 8 is field 1 with wire type 0 (varint), from (1 << 3) | 0. The value follows as an
      // int32 varint, and a Number of 0 writes nothing at all.
      if (Number != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(Number);
      }
      // Unknown fields are written after the known one, whatever order they arrived in.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Counts one byte for tag 8 plus the varint length of Number. Number 300 needs 9 bits, so
      // two varint bytes, giving 3 in total. A negative Number is sign-extended to 64 bits and
      // takes ten bytes, giving 11.
      if (Number != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(Number);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(O_FilterwheelGetSlotNumber other) {
      if (other == null) {
        return;
      }
      // A 0 in the source counts as unset and leaves this Number alone, so a merge can't reset a
      // nonzero Number to 0. Any other value overwrites it.
      if (other.Number != 0) {
        Number = other.Number;
      }
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      // Only tag 8 is known. Field 1 sent with another wire type has a different tag, such as 10
      // for length-delimited, so it falls to the default branch and is kept as unknown.
      switch(tag) {
      default: {
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      }
      case 8: {
        // If field 1 appears more than once, each read overwrites the last, so the final value
        // wins.
        Number = input.ReadInt32();
        break;
      }
      }
    }
    }
  }

  /// <summary>
  /// Same layout as the previous type: one int32 Number at field 1, descriptor position 53. The two
  /// are distinct classes, so Equals between them is false even when their Numbers match, because
  /// the cast in Equals(object) yields null.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class I_FilterwheelSetSlotNumber : Google.Protobuf.IMessage<I_FilterwheelSetSlotNumber>, Google.Protobuf.IMessage, System.IEquatable<I_FilterwheelSetSlotNumber>, Google.Protobuf.IDeepCloneable<I_FilterwheelSetSlotNumber>, Google.Protobuf.IBufferMessage {
    private static readonly Google.Protobuf.MessageParser<I_FilterwheelSetSlotNumber> _parser = new Google.Protobuf.MessageParser<I_FilterwheelSetSlotNumber>(() => new I_FilterwheelSetSlotNumber());
    private Google.Protobuf.UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.MessageParser<I_FilterwheelSetSlotNumber> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      // Position 53 in MessageTypes; it must follow the order of the descriptor list.
      get { return StellaVitaReflection.Descriptor.MessageTypes[53]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_FilterwheelSetSlotNumber() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_FilterwheelSetSlotNumber(I_FilterwheelSetSlotNumber other) : this() {
      // Copies Number by value and routes the unknown fields through UnknownFieldSet.Clone, so the
      // new instance compares equal to its source.
      number_ = other.number_;
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_FilterwheelSetSlotNumber Clone() {
      return new I_FilterwheelSetSlotNumber(this);
    }

    /// <summary>Field number for the "Number" field.</summary>
    public const int NumberFieldNumber = 1;
    private int number_;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int Number {
      get { return number_; }
      set {
        // No validation: any int32 is stored, and only a nonzero value reaches the wire.
        number_ = value;
      }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as I_FilterwheelSetSlotNumber);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(I_FilterwheelSetSlotNumber other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Number decides first. Instances with equal Numbers then differ only if their unknown-field
      // sets differ.
      if (Number != other.Number) return false;
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      int hash = 1;
      // XOR with a start of 1 lets distinct values collide with other states: Number 1 hashes to 1
      // ^ 1 = 0.
      if (Number != 0) hash ^= Number.GetHashCode();
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      // Field 1 is skipped when it is 0, so an instance with Number 0 and no unknown fields
      // encodes to an empty byte sequence.
      if (Number != 0) {
        output.WriteRawTag(8);
        output.WriteInt32(Number);
      }
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      int size = 0;
      // Must mirror InternalWriteTo. Number 1 gives 1 tag byte plus 1 value byte, so 2; Number 0
      // adds nothing.
      if (Number != 0) {
        size += 1 + Google.Protobuf.CodedOutputStream.ComputeInt32Size(Number);
      }
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(I_FilterwheelSetSlotNumber other) {
      if (other == null) {
        return;
      }
      // Same rule as the other Number type: a source Number of 0 keeps the current value, so
      // merging a fresh instance changes only the unknown fields.
      if (other.Number != 0) {
        Number = other.Number;
      }
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
      // The end-group test comes before the switch, so tag values with wire type 4 never reach the
      // default branch.
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
      default: {
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      }
      case 8: {
        // Reads the varint as int32. A value written as a 64-bit varint is truncated to its low 32
        // bits by the int32 read.
        Number = input.ReadInt32();
        break;
      }
      }
    }
    }
  }

  /// <summary>
  /// Fieldless message at descriptor position 54. Like the first type, its state is only the
  /// unknown-field set, so an empty instance serializes to zero bytes.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class O_FilterwheelSetSlotNumber : Google.Protobuf.IMessage<O_FilterwheelSetSlotNumber>, Google.Protobuf.IMessage, System.IEquatable<O_FilterwheelSetSlotNumber>, Google.Protobuf.IDeepCloneable<O_FilterwheelSetSlotNumber>, Google.Protobuf.IBufferMessage {
    private static readonly Google.Protobuf.MessageParser<O_FilterwheelSetSlotNumber> _parser = new Google.Protobuf.MessageParser<O_FilterwheelSetSlotNumber>(() => new O_FilterwheelSetSlotNumber());
    private Google.Protobuf.UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.MessageParser<O_FilterwheelSetSlotNumber> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      get { return StellaVitaReflection.Descriptor.MessageTypes[54]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public O_FilterwheelSetSlotNumber() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public O_FilterwheelSetSlotNumber(O_FilterwheelSetSlotNumber other) : this() {
      // With no declared fields, cloning copies only the unknown-field set.
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public O_FilterwheelSetSlotNumber Clone() {
      return new O_FilterwheelSetSlotNumber(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as O_FilterwheelSetSlotNumber);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(O_FilterwheelSetSlotNumber other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Reached only when the references differ. The result then depends entirely on the two
      // unknown-field sets, and both being null counts as equal.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Fixed at 1 unless unknown fields are present, so all empty instances share one hash.
      int hash = 1;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      // Writes nothing when no unknown fields were read, which agrees with CalculateSize returning
      // 0.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Stays 0 for an empty instance. Any bytes counted come from unknown fields kept by an
      // earlier parse or merge.
      int size = 0;
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(O_FilterwheelSetSlotNumber other) {
      if (other == null) {
        return;
      }
      // The source has nothing else to carry, so a merge only combines the unknown fields.
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      // Every nonzero tag other than an end-group tag goes to the unknown set, so bytes with any
      // field numbers parse without error and are kept.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
      default: {
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      }
      }
    }
    }
  }

  /// <summary>
  /// Fieldless message at descriptor position 55, the last of the five. It parses any fields into
  /// the unknown set and writes them back unchanged.
  /// </summary>
  [global::System.Diagnostics.DebuggerDisplay("{ToString(),nq}")]
  public sealed class I_GuideGetDataBundle : Google.Protobuf.IMessage<I_GuideGetDataBundle>, Google.Protobuf.IMessage, System.IEquatable<I_GuideGetDataBundle>, Google.Protobuf.IDeepCloneable<I_GuideGetDataBundle>, Google.Protobuf.IBufferMessage {
    private static readonly Google.Protobuf.MessageParser<I_GuideGetDataBundle> _parser = new Google.Protobuf.MessageParser<I_GuideGetDataBundle>(() => new I_GuideGetDataBundle());
    private Google.Protobuf.UnknownFieldSet _unknownFields;
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.MessageParser<I_GuideGetDataBundle> Parser { get { return _parser; } }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public static Google.Protobuf.Reflection.MessageDescriptor Descriptor {
      // Position 55 in MessageTypes; a change to the descriptor list's order would have to move
      // this index with it.
      get { return StellaVitaReflection.Descriptor.MessageTypes[55]; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    Google.Protobuf.Reflection.MessageDescriptor Google.Protobuf.IMessage.Descriptor {
      get { return Descriptor; }
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_GuideGetDataBundle() {
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_GuideGetDataBundle(I_GuideGetDataBundle other) : this() {
      // Clone state is only the unknown-field set, so a copy of an empty instance is also empty
      // and equal to its source.
      _unknownFields = Google.Protobuf.UnknownFieldSet.Clone(other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public I_GuideGetDataBundle Clone() {
      return new I_GuideGetDataBundle(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override bool Equals(object other) {
      return Equals(other as I_GuideGetDataBundle);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public bool Equals(I_GuideGetDataBundle other) {
      if (ReferenceEquals(other, null)) {
        return false;
      }
      if (ReferenceEquals(other, this)) {
        return true;
      }
      // Equality rests on the unknown fields alone, so two instances parsed from the same bytes
      // are compared by what those bytes held.
      return Equals(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override int GetHashCode() {
      // Hash 1 for an instance with no unknown fields; otherwise the set's hash is XORed in.
      int hash = 1;
      if (_unknownFields != null) {
        hash ^= _unknownFields.GetHashCode();
      }
      return hash;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public override string ToString() {
      return Google.Protobuf.JsonFormatter.ToDiagnosticString(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void WriteTo(Google.Protobuf.CodedOutputStream output) {
      output.WriteRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalWriteTo(ref Google.Protobuf.WriteContext output) {
      // Writes back only preserved unknown fields; an instance built in code writes zero bytes.
      if (_unknownFields != null) {
        _unknownFields.WriteTo(ref output);
      }
    }
    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public int CalculateSize() {
      // Kept equal to the byte count InternalWriteTo produces, so a buffer sized by it fits the
      // write exactly.
      int size = 0;
      if (_unknownFields != null) {
        size += _unknownFields.CalculateSize();
      }
      return size;
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(I_GuideGetDataBundle other) {
      if (other == null) {
        return;
      }
      // The helper's return value becomes the field, so unknown fields from the source are
      // combined with any already held here.
      _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    public void MergeFrom(Google.Protobuf.CodedInputStream input) {
      // Parsing adds to what the instance already holds instead of clearing it first, so reusing
      // an instance across parses keeps earlier unknown fields.
      input.ReadRawMessage(this);
    }

    [global::System.Diagnostics.DebuggerNonUserCode]
    [global::System.CodeDom.Compiler.GeneratedCode("protoc", null)]
    void Google.Protobuf.IBufferMessage.InternalMergeFrom(ref Google.Protobuf.ParseContext input) {
      uint tag;
      // The loop runs until ReadTag returns 0 or an end-group tag triggers the early return.
      while ((tag = input.ReadTag()) != 0) {
      if ((tag & 7) == 4) {
        // Abort on any end group tag.
        return;
      }
      switch(tag) {
      default: {
        // Each field is read by its wire type and kept, so no input field is dropped while
        // parsing.
        _unknownFields = Google.Protobuf.UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
        break;
      }
      }
    }
    }

  }
