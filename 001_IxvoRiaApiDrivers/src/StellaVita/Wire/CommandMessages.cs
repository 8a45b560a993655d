/*
 * Holds the protobuf payloads of StellaVita controller commands: request classes prefixed I_ and
 * reply classes prefixed O_. Payloads without fields only give FieldlessMessage a descriptor
 * index; the others copy, compare, hash, size, write and parse themselves with Google.Protobuf.
 * Their WriteTo and MergeFrom(CodedInputStream) pass through IBufferMessage to InternalWriteTo and
 * InternalMergeFrom. Each Descriptor reads a fixed slot of StellaVitaReflection's message list,
 * and the fieldless types' DescriptorIndex values fill the numbers in between, so these indices
 * must keep the schema's order. Fields at their default value are neither written nor merged, and
 * fields the parser does not recognise are kept and written back out.
 */
#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace IxvoRia.Api.Drivers.StellaVita.Wire {

  /// <summary>Request payload of GlobalGetLocation.</summary>
  public sealed class I_GlobalGetLocation : FieldlessMessage<I_GlobalGetLocation> { protected override int DescriptorIndex { get { return 5; } } }
  /// <summary>Reply payload of GlobalGetLocation.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_GlobalGetLocation : pb::IMessage<O_GlobalGetLocation>, pb::IBufferMessage {
    /// <summary>
    /// The parser builds every parsed reply on a fresh instance from this factory lambda, so a
    /// parse never reuses or shares an earlier O_GlobalGetLocation; Parser.ParseFrom turns a
    /// reply's bytes into one.
    /// </summary>
    private static readonly pb::MessageParser<O_GlobalGetLocation> _parser = new pb::MessageParser<O_GlobalGetLocation>(() => new O_GlobalGetLocation());
    /// <summary>
    /// Holds fields read from the wire whose numbers this class does not know. It stays null until
    /// such a field arrives, and the writer emits it after the known fields, so a reply passed on
    /// unchanged still carries it.
    /// </summary>
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_GlobalGetLocation> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 6 of StellaVitaReflection's message list, just after the fieldless request at 5. A
    /// wrong index would give reflection and the JSON formatter the schema of a different message.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[6]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_GlobalGetLocation() { }
    /// <summary>
    /// Copies both doubles and clones the unknown-field set, so later edits to the copy's unknown
    /// fields cannot reach the original.
    /// </summary>
    public O_GlobalGetLocation(O_GlobalGetLocation other) : this() {
      longitude_ = other.longitude_;
      latitude_ = other.latitude_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_GlobalGetLocation Clone() { return new O_GlobalGetLocation(this); }

    /// <summary>Field number for the "longitude" field.</summary>
    public const int LongitudeFieldNumber = 1;
    /// <summary>
    /// Field 1, a double. 0 is its default and is never sent, so a longitude of exactly 0 looks the
    /// same on the wire as a reply that leaves it out, and both parse back as 0.
    /// </summary>
    private double longitude_;
    public double Longitude { get { return longitude_; } set { longitude_ = value; } }

    /// <summary>Field number for the "latitude" field.</summary>
    public const int LatitudeFieldNumber = 2;
    private double latitude_;
    public double Latitude { get { return latitude_; } set { latitude_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_GlobalGetLocation); }
    public bool Equals(O_GlobalGetLocation other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Compares the doubles by bit pattern rather than with ==. Two NaNs therefore count as
      // equal, while 0.0 and -0.0 count as different.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Longitude, other.Longitude)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Latitude, other.Latitude)) return false;
      // Unknown fields are part of equality, so two replies with the same coordinates are unequal
      // if only one of them carried an extra field.
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only non-default fields feed the hash. An absent longitude and a zero longitude therefore
      // hash alike, which matches how they are written.
      if (Longitude != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Longitude);
      if (Latitude != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Latitude);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 is field 1 shifted left three bits plus wire type 1 (a fixed 64-bit value), written
      // as one byte before the eight bytes of the double.
      if (Longitude != 0D) { output.WriteRawTag(9); output.WriteDouble(Longitude); }
      // Tag 17 is field 2 with the same wire type: 2 << 3 = 16, plus 1.
      if (Latitude != 0D) { output.WriteRawTag(17); output.WriteDouble(Latitude); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // A set double costs one tag byte plus eight payload bytes. With both coordinates set the
      // message takes 18 bytes; with neither set it takes 0.
      if (Longitude != 0D) size += 1 + 8;
      if (Latitude != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_GlobalGetLocation other) {
      if (other == null) return;
      // Merging copies only fields that are non-zero in the source, so a merge can never reset a
      // coordinate to 0. Assign the property to do that.
      if (other.Longitude != 0D) Longitude = other.Longitude;
      if (other.Latitude != 0D) Latitude = other.Latitude;
      // The unknown fields of both messages are combined rather than replaced.
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // ReadTag returns 0 at the end of the input, which ends the loop. If a field number appears
      // twice, the later value overwrites the earlier one, so the last value read wins.
      while ((tag = input.ReadTag()) != 0) {
        // Wire type 4 closes a group. Returning here leaves the bytes after it to the enclosing
        // reader.
        if ((tag & 7) == 4) return;
        switch (tag) {
          // Any tag other than 9 and 17 is kept in the unknown-field set, not dropped. This
          // includes field 1 sent with another wire type, for example as a varint with tag 8.
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 9: Longitude = input.ReadDouble(); break;
          case 17: Latitude = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Request payload of MountGetLocation.</summary>
  public sealed class I_MountGetLocation : FieldlessMessage<I_MountGetLocation> { protected override int DescriptorIndex { get { return 7; } } }
  /// <summary>Reply payload of MountGetLocation.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_MountGetLocation : pb::IMessage<O_MountGetLocation>, pb::IBufferMessage {
    /// <summary>
    /// Shares its field layout with the global location reply but is a separate class with its own
    /// parser, so a MountGetLocation reply must be parsed here to get this type.
    /// </summary>
    private static readonly pb::MessageParser<O_MountGetLocation> _parser = new pb::MessageParser<O_MountGetLocation>(() => new O_MountGetLocation());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_MountGetLocation> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 8, straight after I_MountGetLocation at 7. The two location replies have the same
    /// fields but do not share a descriptor.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[8]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_MountGetLocation() { }
    /// <summary>
    /// The copy takes both coordinates and an independent clone of the unknown fields, so the two
    /// instances can then change apart.
    /// </summary>
    public O_MountGetLocation(O_MountGetLocation other) : this() {
      longitude_ = other.longitude_;
      latitude_ = other.latitude_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_MountGetLocation Clone() { return new O_MountGetLocation(this); }

    /// <summary>Field number for the "longitude" field.</summary>
    public const int LongitudeFieldNumber = 1;
    /// <summary>
    /// Field 1. As in the global reply, a longitude of 0 is the default and is left off the wire.
    /// </summary>
    private double longitude_;
    public double Longitude { get { return longitude_; } set { longitude_ = value; } }

    /// <summary>Field number for the "latitude" field.</summary>
    public const int LatitudeFieldNumber = 2;
    /// <summary>
    /// Field 2 follows the same default rule: a latitude of exactly 0 is neither written nor
    /// distinguishable from an absent one.
    /// </summary>
    private double latitude_;
    public double Latitude { get { return latitude_; } set { latitude_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_MountGetLocation); }
    /// <summary>
    /// Returns false for null and true at once for the same reference, before any field is
    /// compared.
    /// </summary>
    public bool Equals(O_MountGetLocation other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Bitwise comparison again, so a NaN coordinate still equals itself here.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Longitude, other.Longitude)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Latitude, other.Latitude)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Worked example: with longitude 0 and latitude set, only latitude's bit hash is XORed into
      // the starting value 1, and longitude adds nothing.
      if (Longitude != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Longitude);
      if (Latitude != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Latitude);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Writes field 1 before field 2, in field-number order. Each is a tag byte followed by the
      // double's eight little-endian bytes.
      if (Longitude != 0D) { output.WriteRawTag(9); output.WriteDouble(Longitude); }
      if (Latitude != 0D) { output.WriteRawTag(17); output.WriteDouble(Latitude); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // For longitude 12.5 and latitude 0 the size is 9 bytes: tag 9 and eight bytes, with nothing
      // for the latitude.
      if (Longitude != 0D) size += 1 + 8;
      if (Latitude != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_MountGetLocation other) {
      if (other == null) return;
      // Merging a source with both coordinates at 0 leaves this message's coordinates as they
      // were.
      if (other.Longitude != 0D) Longitude = other.Longitude;
      if (other.Latitude != 0D) Latitude = other.Latitude;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    /// <summary>
    /// ReadRawMessage drives InternalMergeFrom below. Reading merges into this instance, so fields
    /// missing from the input keep their current values.
    /// </summary>
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // An end-group tag ends reading this message.
        if ((tag & 7) == 4) return;
        switch (tag) {
          // Unrecognised tags go to the unknown-field set, ready to be written back by
          // InternalWriteTo.
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 9: Longitude = input.ReadDouble(); break;
          case 17: Latitude = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Request payload of CameraSetRtspSource.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraSetRtspSource : pb::IMessage<I_CameraSetRtspSource>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed CameraSetRtspSource request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraSetRtspSource> _parser = new pb::MessageParser<I_CameraSetRtspSource>(() => new I_CameraSetRtspSource());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraSetRtspSource> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 9 of the message list. The fieldless reply follows at 10.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[9]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraSetRtspSource() { }
    /// <summary>
    /// Copies the role and clones the unknown fields.
    /// </summary>
    public I_CameraSetRtspSource(I_CameraSetRtspSource other) : this() {
      role_ = other.role_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraSetRtspSource Clone() { return new I_CameraSetRtspSource(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, an int32 that takes the CameraRole values. CameraRole.Guide is 0, the default, so
    /// choosing the guide camera writes no bytes at all, and the receiver reads role 0 from an
    /// empty payload.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraSetRtspSource); }
    public bool Equals(I_CameraSetRtspSource other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Roles compare as plain integers.
      if (Role != other.Role) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Role 0 leaves the hash at its starting value 1, apart from any unknown fields.
      if (Role != 0) hash ^= Role.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 is field 1 with wire type 0 (varint): 1 << 3 = 8. The role follows as a varint.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // Worked sizes: CameraRole.Master (1) costs one tag byte plus one varint byte, 2 bytes in
      // all. A negative role is sign-extended to a 10-byte varint, 11 bytes in all.
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraSetRtspSource other) {
      if (other == null) return;
      // A source with role 0 cannot switch this request back to the guide camera; set Role
      // directly to pick CameraRole.Guide.
      if (other.Role != 0) Role = other.Role;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      // The loop ends at the end of the input (tag 0) or at an end-group tag.
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Reads the role as a varint int32. A later role in the same input replaces an earlier
          // one.
          case 8: Role = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraSetRtspSource.</summary>
  public sealed class O_CameraSetRtspSource : FieldlessMessage<O_CameraSetRtspSource> { protected override int DescriptorIndex { get { return 10; } } }
  /// <summary>Request payload of GuideGetLockPosition.</summary>
  public sealed class I_GuideGetLockPosition : FieldlessMessage<I_GuideGetLockPosition> { protected override int DescriptorIndex { get { return 11; } } }
  /// <summary>Reply payload of GuideGetLockPosition.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_GuideGetLockPosition : pb::IMessage<O_GuideGetLockPosition>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed lock-position reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_GuideGetLockPosition> _parser = new pb::MessageParser<O_GuideGetLockPosition>(() => new O_GuideGetLockPosition());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_GuideGetLockPosition> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 12, right after the fieldless request at 11.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[12]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_GuideGetLockPosition() { }
    /// <summary>
    /// Copies X and Y and clones the unknown fields.
    /// </summary>
    public O_GuideGetLockPosition(O_GuideGetLockPosition other) : this() {
      x_ = other.x_;
      y_ = other.y_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_GuideGetLockPosition Clone() { return new O_GuideGetLockPosition(this); }

    /// <summary>Field number for the "x" field.</summary>
    public const int XFieldNumber = 1;
    /// <summary>
    /// Field 1, a double. 0 is the default and is not sent, so a lock position of exactly 0 on this
    /// axis cannot be told apart from a missing one.
    /// </summary>
    private double x_;
    public double X { get { return x_; } set { x_ = value; } }

    /// <summary>Field number for the "y" field.</summary>
    public const int YFieldNumber = 2;
    /// <summary>
    /// Field 2 follows the same rule as X.
    /// </summary>
    private double y_;
    public double Y { get { return y_; } set { y_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_GuideGetLockPosition); }
    public bool Equals(O_GuideGetLockPosition other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Bitwise double comparison: positions that differ only in the sign of zero compare unequal.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(X, other.X)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Y, other.Y)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // The XOR hashing lets equal values cancel. If X and Y are both 2.5, their bit hashes are
      // identical and cancel, leaving 1, the same hash as an empty reply; Equals still tells the
      // two apart.
      if (X != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(X);
      if (Y != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Y);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 writes field 1 as a fixed 64-bit value.
      if (X != 0D) { output.WriteRawTag(9); output.WriteDouble(X); }
      // Tag 17 writes field 2 as a fixed 64-bit value.
      if (Y != 0D) { output.WriteRawTag(17); output.WriteDouble(Y); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // Each set axis costs 9 bytes, so a reply at (0, 3.25) is 9 bytes long and one at (1, 3.25)
      // is 18.
      if (X != 0D) size += 1 + 8;
      if (Y != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_GuideGetLockPosition other) {
      if (other == null) return;
      // Merging copies only axes that are non-zero in the source. For example, (4, 0) merged into
      // (1, 2) gives (4, 2).
      if (other.X != 0D) X = other.X;
      if (other.Y != 0D) Y = other.Y;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // An end-group tag stops the read.
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 9 fills X and tag 17 fills Y. Any other tag goes to the unknown fields, including
          // an axis sent as a varint.
          case 9: X = input.ReadDouble(); break;
          case 17: Y = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Request payload of CameraGetImageSize.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraGetImageSize : pb::IMessage<I_CameraGetImageSize>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed image-size request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraGetImageSize> _parser = new pb::MessageParser<I_CameraGetImageSize>(() => new I_CameraGetImageSize());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraGetImageSize> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 13. The matching reply sits next to it at 14.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[13]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraGetImageSize() { }
    /// <summary>
    /// The copy carries the role and a separate clone of the unknown fields.
    /// </summary>
    public I_CameraGetImageSize(I_CameraGetImageSize other) : this() {
      role_ = other.role_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraGetImageSize Clone() { return new I_CameraGetImageSize(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole of the camera whose size is asked for. Asking about the guide camera
    /// (0) sends an empty payload.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraGetImageSize); }
    public bool Equals(I_CameraGetImageSize other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Requests are equal when their roles match and their unknown fields match.
      if (Role != other.Role) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // The role is written only when non-zero, as tag 8 followed by its varint.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // Asking about the main camera (CameraRole.Master, 1) makes a 2-byte request; asking about
      // the guide camera makes a 0-byte request.
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraGetImageSize other) {
      if (other == null) return;
      // A role of 0 in the source is treated as absent and does not overwrite this request's role.
      if (other.Role != 0) Role = other.Role;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 is the only tag recognised. Field 1 sent with any other wire type is stored
          // among the unknown fields.
          case 8: Role = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraGetImageSize.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_CameraGetImageSize : pb::IMessage<O_CameraGetImageSize>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed image-size reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_CameraGetImageSize> _parser = new pb::MessageParser<O_CameraGetImageSize>(() => new O_CameraGetImageSize());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_CameraGetImageSize> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 14 of the message list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[14]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_CameraGetImageSize() { }
    /// <summary>
    /// Copies the width, the height and a clone of the unknown fields.
    /// </summary>
    public O_CameraGetImageSize(O_CameraGetImageSize other) : this() {
      width_ = other.width_;
      height_ = other.height_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_CameraGetImageSize Clone() { return new O_CameraGetImageSize(this); }

    /// <summary>Field number for the "width" field.</summary>
    public const int WidthFieldNumber = 1;
    /// <summary>
    /// Field 1, an int32. A width of 0 is the default and is not sent, so a reply with neither
    /// field parses as 0 by 0.
    /// </summary>
    private int width_;
    public int Width { get { return width_; } set { width_ = value; } }

    /// <summary>Field number for the "height" field.</summary>
    public const int HeightFieldNumber = 2;
    /// <summary>
    /// Field 2, an int32 with the same default rule as the width.
    /// </summary>
    private int height_;
    public int Height { get { return height_; } set { height_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_CameraGetImageSize); }
    public bool Equals(O_CameraGetImageSize other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Compares width first, then height, as integers.
      if (Width != other.Width) return false;
      if (Height != other.Height) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only non-zero dimensions contribute to the hash.
      if (Width != 0) hash ^= Width.GetHashCode();
      if (Height != 0) hash ^= Height.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 writes field 1 as a varint.
      if (Width != 0) { output.WriteRawTag(8); output.WriteInt32(Width); }
      // Tag 16 writes field 2 as a varint: 2 << 3 = 16, wire type 0.
      if (Height != 0) { output.WriteRawTag(16); output.WriteInt32(Height); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // Varint sizes grow with the value. A width of 1920 takes one tag byte plus two value bytes,
      // 3 in all. A height of 1080 also takes 3, so that reply is 6 bytes.
      if (Width != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Width);
      if (Height != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Height);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_CameraGetImageSize other) {
      if (other == null) return;
      // Merging keeps this reply's width when the source's width is 0.
      if (other.Width != 0) Width = other.Width;
      if (other.Height != 0) Height = other.Height;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the width as a varint int32.
          case 8: Width = input.ReadInt32(); break;
          // Tag 16 reads the height. Both checks are exact tag matches, so a dimension sent with
          // another wire type lands in the unknown fields.
          case 16: Height = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Request payload of CameraSetExposure.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraSetExposure : pb::IMessage<I_CameraSetExposure>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed set-exposure request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraSetExposure> _parser = new pb::MessageParser<I_CameraSetExposure>(() => new I_CameraSetExposure());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraSetExposure> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 15. Its fieldless reply follows at 16.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[15]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraSetExposure() { }
    /// <summary>
    /// Copies the role, the exposure and a clone of the unknown fields.
    /// </summary>
    public I_CameraSetExposure(I_CameraSetExposure other) : this() {
      role_ = other.role_;
      exposure_ = other.exposure_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraSetExposure Clone() { return new I_CameraSetExposure(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole of the camera to set.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    /// <summary>Field number for the "exposure" field.</summary>
    public const int ExposureFieldNumber = 2;
    /// <summary>
    /// Field 2, a double; this type fixes no unit for it. 0 is the default and is never written, so
    /// the receiver reads 0 whether it was sent or not.
    /// </summary>
    private double exposure_;
    public double Exposure { get { return exposure_; } set { exposure_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraSetExposure); }
    public bool Equals(I_CameraSetExposure other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The role is checked first; the exposure is then compared bit for bit.
      if (Role != other.Role) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Exposure, other.Exposure)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      // A zero exposure adds nothing to the hash, the same as an absent one.
      if (Exposure != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Exposure);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // The role goes first, as tag 8 and a varint, and only when it is not the guide camera.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      // The exposure is written as tag 17 (field 2, 64-bit) followed by eight bytes.
      if (Exposure != 0D) { output.WriteRawTag(17); output.WriteDouble(Exposure); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // Worked example: role Master (1) with exposure 30 gives 2 + 9 = 11 bytes. The guide camera
      // with the same exposure gives 9 bytes, because its role is not written.
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      if (Exposure != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraSetExposure other) {
      if (other == null) return;
      if (other.Role != 0) Role = other.Role;
      // Merging keeps this request's exposure when the source's is 0, so merging cannot clear it.
      if (other.Exposure != 0D) Exposure = other.Exposure;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role.
          case 8: Role = input.ReadInt32(); break;
          // Tag 17 reads the exposure as a double.
          case 17: Exposure = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraSetExposure.</summary>
  public sealed class O_CameraSetExposure : FieldlessMessage<O_CameraSetExposure> { protected override int DescriptorIndex { get { return 16; } } }
  /// <summary>Request payload of CameraSetGain.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraSetGain : pb::IMessage<I_CameraSetGain>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed set-gain request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraSetGain> _parser = new pb::MessageParser<I_CameraSetGain>(() => new I_CameraSetGain());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraSetGain> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 17. The fieldless reply follows at 18.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[17]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraSetGain() { }
    /// <summary>
    /// Copies the role, the gain and a clone of the unknown fields.
    /// </summary>
    public I_CameraSetGain(I_CameraSetGain other) : this() {
      role_ = other.role_;
      gain_ = other.gain_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraSetGain Clone() { return new I_CameraSetGain(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole whose gain is set.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    /// <summary>Field number for the "gain" field.</summary>
    public const int GainFieldNumber = 2;
    /// <summary>
    /// Field 2, an int32. A gain of 0 is the default and produces no bytes, so a request for gain 0
    /// carries only the role, or nothing at all for the guide camera.
    /// </summary>
    private int gain_;
    public int Gain { get { return gain_; } set { gain_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraSetGain); }
    public bool Equals(I_CameraSetGain other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Role != other.Role) return false;
      // Role and gain both compare as integers.
      if (Gain != other.Gain) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      // A gain of 0 leaves the hash as the role alone makes it.
      if (Gain != 0) hash ^= Gain.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 writes the role.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      // Tag 16 writes field 2 as a varint.
      if (Gain != 0) { output.WriteRawTag(16); output.WriteInt32(Gain); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      // Worked example: a gain of 120 fits in one varint byte, 2 bytes with its tag. A gain of 300
      // needs two value bytes, 3 in all.
      if (Gain != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Gain);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraSetGain other) {
      if (other == null) return;
      if (other.Role != 0) Role = other.Role;
      // A source gain of 0 leaves the current gain unchanged.
      if (other.Gain != 0) Gain = other.Gain;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role.
          case 8: Role = input.ReadInt32(); break;
          // Tag 16 reads the gain. A later gain in the same input overrides an earlier one.
          case 16: Gain = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraSetGain.</summary>
  public sealed class O_CameraSetGain : FieldlessMessage<O_CameraSetGain> { protected override int DescriptorIndex { get { return 18; } } }
  /// <summary>Request payload of CameraStartCapture.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraStartCapture : pb::IMessage<I_CameraStartCapture>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed start-capture request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraStartCapture> _parser = new pb::MessageParser<I_CameraStartCapture>(() => new I_CameraStartCapture());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraStartCapture> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 19. The fieldless reply follows at 20.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[19]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraStartCapture() { }
    /// <summary>
    /// Copies the role, the flag and a clone of the unknown fields.
    /// </summary>
    public I_CameraStartCapture(I_CameraStartCapture other) : this() {
      role_ = other.role_;
      isForceSingle_ = other.isForceSingle_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraStartCapture Clone() { return new I_CameraStartCapture(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole that should capture.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    /// <summary>Field number for the "is_force_single" field.</summary>
    public const int IsForceSingleFieldNumber = 2;
    /// <summary>
    /// Field 2, a bool. false is the default and is not written, so an unset flag and an explicit
    /// false reach the receiver the same way.
    /// </summary>
    private bool isForceSingle_;
    public bool IsForceSingle { get { return isForceSingle_; } set { isForceSingle_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraStartCapture); }
    public bool Equals(I_CameraStartCapture other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Role != other.Role) return false;
      // Flags compare directly after the roles.
      if (IsForceSingle != other.IsForceSingle) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      // true mixes into the hash; false leaves it unchanged.
      if (IsForceSingle != false) hash ^= IsForceSingle.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // The role is written only for a non-guide camera.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      // Tag 16, then one byte: a bool travels as the varint 1.
      if (IsForceSingle != false) { output.WriteRawTag(16); output.WriteBool(IsForceSingle); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      // A set bool always costs 2 bytes: the tag and the value 1.
      if (IsForceSingle != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraStartCapture other) {
      if (other == null) return;
      if (other.Role != 0) Role = other.Role;
      // Merging can turn IsForceSingle on but never off; to clear it, set the property to false
      // directly.
      if (other.IsForceSingle != false) IsForceSingle = other.IsForceSingle;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role.
          case 8: Role = input.ReadInt32(); break;
          // Tag 16 reads the flag. ReadBool treats any non-zero varint as true.
          case 16: IsForceSingle = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraStartCapture.</summary>
  public sealed class O_CameraStartCapture : FieldlessMessage<O_CameraStartCapture> { protected override int DescriptorIndex { get { return 20; } } }
  /// <summary>Request payload of CameraStopCapture.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraStopCapture : pb::IMessage<I_CameraStopCapture>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed stop-capture request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraStopCapture> _parser = new pb::MessageParser<I_CameraStopCapture>(() => new I_CameraStopCapture());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraStopCapture> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 21. The fieldless reply follows at 22.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[21]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraStopCapture() { }
    /// <summary>
    /// Copies the role and clones the unknown fields.
    /// </summary>
    public I_CameraStopCapture(I_CameraStopCapture other) : this() {
      role_ = other.role_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraStopCapture Clone() { return new I_CameraStopCapture(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole whose capture stops. Stopping the guide camera sends an empty
    /// payload.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraStopCapture); }
    public bool Equals(I_CameraStopCapture other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Two stop requests are equal when they name the same role and carry the same unknown
      // fields.
      if (Role != other.Role) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Role 0 keeps the hash at its starting value.
      if (Role != 0) hash ^= Role.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 plus a varint, written only for a non-zero role.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // The size is 0 bytes for the guide camera and 2 bytes for the main camera.
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraStopCapture other) {
      if (other == null) return;
      // A zero role in the source is ignored by the merge.
      if (other.Role != 0) Role = other.Role;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        // An end-group tag returns control to the caller's reader.
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role; every other tag goes to the unknown fields.
          case 8: Role = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraStopCapture.</summary>
  public sealed class O_CameraStopCapture : FieldlessMessage<O_CameraStopCapture> { protected override int DescriptorIndex { get { return 22; } } }
  /// <summary>Request payload of CameraGetTemperature.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraGetTemperature : pb::IMessage<I_CameraGetTemperature>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed temperature request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraGetTemperature> _parser = new pb::MessageParser<I_CameraGetTemperature>(() => new I_CameraGetTemperature());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraGetTemperature> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 23. The matching reply sits at 24.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[23]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraGetTemperature() { }
    /// <summary>
    /// Copies the role and clones the unknown fields.
    /// </summary>
    public I_CameraGetTemperature(I_CameraGetTemperature other) : this() {
      role_ = other.role_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraGetTemperature Clone() { return new I_CameraGetTemperature(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole whose temperature is read. The guide camera is the empty payload.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraGetTemperature); }
    public bool Equals(I_CameraGetTemperature other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Integer role comparison, then the unknown fields.
      if (Role != other.Role) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 and a varint, only for non-zero roles.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // 2 bytes when asking about the main camera; nothing when asking about the guide camera.
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraGetTemperature other) {
      if (other == null) return;
      // Merging keeps the current role when the source names role 0.
      if (other.Role != 0) Role = other.Role;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role as an int32.
          case 8: Role = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraGetTemperature.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_CameraGetTemperature : pb::IMessage<O_CameraGetTemperature>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed temperature reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_CameraGetTemperature> _parser = new pb::MessageParser<O_CameraGetTemperature>(() => new O_CameraGetTemperature());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_CameraGetTemperature> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 24 of the message list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[24]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_CameraGetTemperature() { }
    /// <summary>
    /// Copies the reading and clones the unknown fields.
    /// </summary>
    public O_CameraGetTemperature(O_CameraGetTemperature other) : this() {
      temperature_ = other.temperature_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_CameraGetTemperature Clone() { return new O_CameraGetTemperature(this); }

    /// <summary>Field number for the "temperature" field.</summary>
    public const int TemperatureFieldNumber = 1;
    /// <summary>
    /// Field 1, a double with no unit fixed by this type. A reading of exactly 0 is not sent, so an
    /// empty reply and a reading of 0 both parse as 0.
    /// </summary>
    private double temperature_;
    public double Temperature { get { return temperature_; } set { temperature_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_CameraGetTemperature); }
    public bool Equals(O_CameraGetTemperature other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Bit-pattern comparison: a NaN reading equals another NaN reading here.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Temperature, other.Temperature)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only a non-zero reading enters the hash.
      if (Temperature != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Temperature);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 and eight bytes. Negative readings are written in full because only exact zero is
      // skipped.
      if (Temperature != 0D) { output.WriteRawTag(9); output.WriteDouble(Temperature); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // A double's size does not depend on its value or sign: -10 and 25.5 both make a 9-byte
      // reply.
      if (Temperature != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_CameraGetTemperature other) {
      if (other == null) return;
      // A zero reading in the source does not overwrite this reply's reading.
      if (other.Temperature != 0D) Temperature = other.Temperature;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 9 reads the reading; a value sent with another wire type is kept among the unknown
          // fields.
          case 9: Temperature = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Request payload of CameraGetCoolingOnOff.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraGetCoolingOnOff : pb::IMessage<I_CameraGetCoolingOnOff>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed cooling-state request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraGetCoolingOnOff> _parser = new pb::MessageParser<I_CameraGetCoolingOnOff>(() => new I_CameraGetCoolingOnOff());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraGetCoolingOnOff> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 25. The matching reply sits at 26.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[25]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraGetCoolingOnOff() { }
    /// <summary>
    /// Copies the role and clones the unknown fields.
    /// </summary>
    public I_CameraGetCoolingOnOff(I_CameraGetCoolingOnOff other) : this() {
      role_ = other.role_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraGetCoolingOnOff Clone() { return new I_CameraGetCoolingOnOff(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole whose cooling state is queried.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraGetCoolingOnOff); }
    public bool Equals(I_CameraGetCoolingOnOff other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Requests differ only by role and unknown fields.
      if (Role != other.Role) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 plus the role's varint when the role is not 0.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // 2 bytes for the main camera, 0 for the guide camera.
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraGetCoolingOnOff other) {
      if (other == null) return;
      // A zero role in the source leaves the role as it is.
      if (other.Role != 0) Role = other.Role;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role.
          case 8: Role = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraGetCoolingOnOff.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_CameraGetCoolingOnOff : pb::IMessage<O_CameraGetCoolingOnOff>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed cooling-state reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_CameraGetCoolingOnOff> _parser = new pb::MessageParser<O_CameraGetCoolingOnOff>(() => new O_CameraGetCoolingOnOff());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_CameraGetCoolingOnOff> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 26 of the message list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[26]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_CameraGetCoolingOnOff() { }
    /// <summary>
    /// Copies the flag and clones the unknown fields.
    /// </summary>
    public O_CameraGetCoolingOnOff(O_CameraGetCoolingOnOff other) : this() {
      isOn_ = other.isOn_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_CameraGetCoolingOnOff Clone() { return new O_CameraGetCoolingOnOff(this); }

    /// <summary>Field number for the "is_on" field.</summary>
    public const int IsOnFieldNumber = 1;
    /// <summary>
    /// Field 1, a bool. Cooling off is the default, so a reply saying off is an empty payload.
    /// </summary>
    private bool isOn_;
    public bool IsOn { get { return isOn_; } set { isOn_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_CameraGetCoolingOnOff); }
    public bool Equals(O_CameraGetCoolingOnOff other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The flags are compared directly.
      if (IsOn != other.IsOn) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only true changes the hash.
      if (IsOn != false) hash ^= IsOn.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 (field 1, varint) followed by the byte 1, written only when cooling is on.
      if (IsOn != false) { output.WriteRawTag(8); output.WriteBool(IsOn); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // The reply is 2 bytes when cooling is on and 0 bytes when it is off.
      if (IsOn != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_CameraGetCoolingOnOff other) {
      if (other == null) return;
      // Merging can set the flag to true but cannot bring it back to false.
      if (other.IsOn != false) IsOn = other.IsOn;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the flag; any non-zero varint counts as on.
          case 8: IsOn = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Request payload of CameraSetCoolingOnOff.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraSetCoolingOnOff : pb::IMessage<I_CameraSetCoolingOnOff>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed cooling on/off request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraSetCoolingOnOff> _parser = new pb::MessageParser<I_CameraSetCoolingOnOff>(() => new I_CameraSetCoolingOnOff());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraSetCoolingOnOff> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 27. The fieldless reply follows at 28.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[27]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraSetCoolingOnOff() { }
    /// <summary>
    /// Copies the role, the flag and a clone of the unknown fields.
    /// </summary>
    public I_CameraSetCoolingOnOff(I_CameraSetCoolingOnOff other) : this() {
      role_ = other.role_;
      isOn_ = other.isOn_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraSetCoolingOnOff Clone() { return new I_CameraSetCoolingOnOff(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole whose cooling is switched.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    /// <summary>Field number for the "is_on" field.</summary>
    public const int IsOnFieldNumber = 2;
    /// <summary>
    /// Field 2, a bool. Switching off is the default, so turning off the guide camera's cooling
    /// sends a 0-byte payload.
    /// </summary>
    private bool isOn_;
    public bool IsOn { get { return isOn_; } set { isOn_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraSetCoolingOnOff); }
    public bool Equals(I_CameraSetCoolingOnOff other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Role != other.Role) return false;
      // The flags are compared after the roles.
      if (IsOn != other.IsOn) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      // The hash mixes in only a true flag.
      if (IsOn != false) hash ^= IsOn.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 for the role when it is not 0.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      // Tag 16 (field 2, varint) followed by the byte 1, only when switching on.
      if (IsOn != false) { output.WriteRawTag(16); output.WriteBool(IsOn); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      // Worked example: main camera and on gives 2 + 2 = 4 bytes; guide camera and on gives 2;
      // guide camera and off gives 0.
      if (IsOn != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraSetCoolingOnOff other) {
      if (other == null) return;
      if (other.Role != 0) Role = other.Role;
      // Merging never switches cooling off; set IsOn to false directly for that.
      if (other.IsOn != false) IsOn = other.IsOn;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role.
          case 8: Role = input.ReadInt32(); break;
          // Tag 16 reads the switch.
          case 16: IsOn = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraSetCoolingOnOff.</summary>
  public sealed class O_CameraSetCoolingOnOff : FieldlessMessage<O_CameraSetCoolingOnOff> { protected override int DescriptorIndex { get { return 28; } } }
  /// <summary>Request payload of CameraGetCoolingTemperature.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraGetCoolingTemperature : pb::IMessage<I_CameraGetCoolingTemperature>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed cooling-target request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraGetCoolingTemperature> _parser = new pb::MessageParser<I_CameraGetCoolingTemperature>(() => new I_CameraGetCoolingTemperature());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraGetCoolingTemperature> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 29. The matching reply sits at 30.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[29]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraGetCoolingTemperature() { }
    /// <summary>
    /// Copies the role and clones the unknown fields.
    /// </summary>
    public I_CameraGetCoolingTemperature(I_CameraGetCoolingTemperature other) : this() {
      role_ = other.role_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraGetCoolingTemperature Clone() { return new I_CameraGetCoolingTemperature(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole whose cooling target is read.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraGetCoolingTemperature); }
    public bool Equals(I_CameraGetCoolingTemperature other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Role, then unknown fields, decide equality.
      if (Role != other.Role) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 and a varint unless the role is 0.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // Asking about the main camera costs 2 bytes.
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraGetCoolingTemperature other) {
      if (other == null) return;
      // The merge ignores a zero role in the source.
      if (other.Role != 0) Role = other.Role;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role.
          case 8: Role = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraGetCoolingTemperature.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_CameraGetCoolingTemperature : pb::IMessage<O_CameraGetCoolingTemperature>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed cooling-target reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_CameraGetCoolingTemperature> _parser = new pb::MessageParser<O_CameraGetCoolingTemperature>(() => new O_CameraGetCoolingTemperature());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_CameraGetCoolingTemperature> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 30 of the message list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[30]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_CameraGetCoolingTemperature() { }
    /// <summary>
    /// Copies the target value and clones the unknown fields.
    /// </summary>
    public O_CameraGetCoolingTemperature(O_CameraGetCoolingTemperature other) : this() {
      temperature_ = other.temperature_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_CameraGetCoolingTemperature Clone() { return new O_CameraGetCoolingTemperature(this); }

    /// <summary>Field number for the "temperature" field.</summary>
    public const int TemperatureFieldNumber = 1;
    /// <summary>
    /// Field 1, a double with no unit fixed by this type. A target of 0 is not sent, so it parses
    /// the same as a reply without the field.
    /// </summary>
    private double temperature_;
    public double Temperature { get { return temperature_; } set { temperature_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_CameraGetCoolingTemperature); }
    public bool Equals(O_CameraGetCoolingTemperature other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // Bitwise comparison: 0.0 and -0.0 count as different here, although neither one is written.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Temperature, other.Temperature)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // A zero target adds nothing to the hash.
      if (Temperature != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Temperature);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 followed by eight bytes.
      if (Temperature != 0D) { output.WriteRawTag(9); output.WriteDouble(Temperature); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // The reply is either 9 bytes or, for a zero target, 0 bytes.
      if (Temperature != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_CameraGetCoolingTemperature other) {
      if (other == null) return;
      // A zero target in the source leaves this reply's value unchanged.
      if (other.Temperature != 0D) Temperature = other.Temperature;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 9 reads the target as a double.
          case 9: Temperature = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Request payload of CameraSetCoolingTemperature.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_CameraSetCoolingTemperature : pb::IMessage<I_CameraSetCoolingTemperature>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed set-cooling-target request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_CameraSetCoolingTemperature> _parser = new pb::MessageParser<I_CameraSetCoolingTemperature>(() => new I_CameraSetCoolingTemperature());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_CameraSetCoolingTemperature> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 31. The fieldless reply follows at 32.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[31]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_CameraSetCoolingTemperature() { }
    /// <summary>
    /// Copies the role, the target and a clone of the unknown fields.
    /// </summary>
    public I_CameraSetCoolingTemperature(I_CameraSetCoolingTemperature other) : this() {
      role_ = other.role_;
      temperature_ = other.temperature_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_CameraSetCoolingTemperature Clone() { return new I_CameraSetCoolingTemperature(this); }

    /// <summary>Field number for the "role" field.</summary>
    public const int RoleFieldNumber = 1;
    /// <summary>
    /// Field 1, the CameraRole whose cooling target is set.
    /// </summary>
    private int role_;
    public int Role { get { return role_; } set { role_ = value; } }

    /// <summary>Field number for the "temperature" field.</summary>
    public const int TemperatureFieldNumber = 2;
    /// <summary>
    /// Field 2, a double. A target of exactly 0 is left off the wire, and the receiver reads the
    /// default 0 in its place.
    /// </summary>
    private double temperature_;
    public double Temperature { get { return temperature_; } set { temperature_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_CameraSetCoolingTemperature); }
    public bool Equals(I_CameraSetCoolingTemperature other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (Role != other.Role) return false;
      // The target is compared bit for bit after the roles.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Temperature, other.Temperature)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (Role != 0) hash ^= Role.GetHashCode();
      // Role and target each contribute to the hash only when non-zero.
      if (Temperature != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Temperature);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 for the role.
      if (Role != 0) { output.WriteRawTag(8); output.WriteInt32(Role); }
      // Tag 17 (field 2, 64-bit) and eight bytes for the target.
      if (Temperature != 0D) { output.WriteRawTag(17); output.WriteDouble(Temperature); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (Role != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(Role);
      // Worked example: main camera with target -10 gives 2 + 9 = 11 bytes; the guide camera with
      // the same target gives 9.
      if (Temperature != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_CameraSetCoolingTemperature other) {
      if (other == null) return;
      if (other.Role != 0) Role = other.Role;
      // A source target of 0 does not replace this request's target.
      if (other.Temperature != 0D) Temperature = other.Temperature;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the role.
          case 8: Role = input.ReadInt32(); break;
          // Tag 17 reads the target.
          case 17: Temperature = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of CameraSetCoolingTemperature.</summary>
  public sealed class O_CameraSetCoolingTemperature : FieldlessMessage<O_CameraSetCoolingTemperature> { protected override int DescriptorIndex { get { return 32; } } }
  /// <summary>Request payload of MountGotoCoordinate.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_MountGotoCoordinate : pb::IMessage<I_MountGotoCoordinate>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed goto request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_MountGotoCoordinate> _parser = new pb::MessageParser<I_MountGotoCoordinate>(() => new I_MountGotoCoordinate());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_MountGotoCoordinate> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 33. The fieldless reply follows at 34.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[33]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_MountGotoCoordinate() { }
    /// <summary>
    /// Copies both coordinates and clones the unknown fields.
    /// </summary>
    public I_MountGotoCoordinate(I_MountGotoCoordinate other) : this() {
      ra_ = other.ra_;
      dec_ = other.dec_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_MountGotoCoordinate Clone() { return new I_MountGotoCoordinate(this); }

    /// <summary>Field number for the "ra" field.</summary>
    public const int RaFieldNumber = 1;
    /// <summary>
    /// Field 1, a double with no unit fixed by this type. An Ra of 0 is the default and is not
    /// written; the receiver reads 0.
    /// </summary>
    private double ra_;
    public double Ra { get { return ra_; } set { ra_ = value; } }

    /// <summary>Field number for the "dec" field.</summary>
    public const int DecFieldNumber = 2;
    /// <summary>
    /// Field 2, a double under the same rule. A negative Dec is written, because only exact zero is
    /// skipped.
    /// </summary>
    private double dec_;
    public double Dec { get { return dec_; } set { dec_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_MountGotoCoordinate); }
    public bool Equals(I_MountGotoCoordinate other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The coordinates are compared by bit pattern, one after the other.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Ra, other.Ra)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Dec, other.Dec)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only non-zero coordinates enter the hash.
      if (Ra != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Ra);
      if (Dec != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Dec);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 writes Ra as field 1, 64-bit.
      if (Ra != 0D) { output.WriteRawTag(9); output.WriteDouble(Ra); }
      // Tag 17 writes Dec as field 2, 64-bit.
      if (Dec != 0D) { output.WriteRawTag(17); output.WriteDouble(Dec); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // The request is 18 bytes with both coordinates non-zero, 9 with one, and 0 for a goto to
      // (0, 0).
      if (Ra != 0D) size += 1 + 8;
      if (Dec != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_MountGotoCoordinate other) {
      if (other == null) return;
      // Merging copies only the non-zero coordinates of the source.
      if (other.Ra != 0D) Ra = other.Ra;
      if (other.Dec != 0D) Dec = other.Dec;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 9 reads Ra.
          case 9: Ra = input.ReadDouble(); break;
          // Tag 17 reads Dec; other tags are kept as unknown fields.
          case 17: Dec = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of MountGotoCoordinate.</summary>
  public sealed class O_MountGotoCoordinate : FieldlessMessage<O_MountGotoCoordinate> { protected override int DescriptorIndex { get { return 34; } } }
  /// <summary>Request payload of MountGetCoordinate.</summary>
  public sealed class I_MountGetCoordinate : FieldlessMessage<I_MountGetCoordinate> { protected override int DescriptorIndex { get { return 35; } } }
  /// <summary>Reply payload of MountGetCoordinate.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_MountGetCoordinate : pb::IMessage<O_MountGetCoordinate>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed coordinate reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_MountGetCoordinate> _parser = new pb::MessageParser<O_MountGetCoordinate>(() => new O_MountGetCoordinate());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_MountGetCoordinate> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 36, after the fieldless request at 35.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[36]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_MountGetCoordinate() { }
    /// <summary>
    /// Copies Ra, Dec and a clone of the unknown fields.
    /// </summary>
    public O_MountGetCoordinate(O_MountGetCoordinate other) : this() {
      ra_ = other.ra_;
      dec_ = other.dec_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_MountGetCoordinate Clone() { return new O_MountGetCoordinate(this); }

    /// <summary>Field number for the "ra" field.</summary>
    public const int RaFieldNumber = 1;
    /// <summary>
    /// Field 1. An Ra of 0 is not sent, so a reply missing it and one at Ra 0 are the same.
    /// </summary>
    private double ra_;
    public double Ra { get { return ra_; } set { ra_ = value; } }

    /// <summary>Field number for the "dec" field.</summary>
    public const int DecFieldNumber = 2;
    /// <summary>
    /// Field 2, with the same rule as Ra.
    /// </summary>
    private double dec_;
    public double Dec { get { return dec_; } set { dec_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_MountGetCoordinate); }
    public bool Equals(O_MountGetCoordinate other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The same bitwise double comparison as the goto request.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Ra, other.Ra)) return false;
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(Dec, other.Dec)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // A zero coordinate leaves the hash untouched.
      if (Ra != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Ra);
      if (Dec != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(Dec);
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 and eight bytes for Ra.
      if (Ra != 0D) { output.WriteRawTag(9); output.WriteDouble(Ra); }
      // Tag 17 and eight bytes for Dec.
      if (Dec != 0D) { output.WriteRawTag(17); output.WriteDouble(Dec); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // 9 bytes for each non-zero coordinate.
      if (Ra != 0D) size += 1 + 8;
      if (Dec != 0D) size += 1 + 8;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_MountGetCoordinate other) {
      if (other == null) return;
      // A coordinate of 0 in the source is skipped by the merge.
      if (other.Ra != 0D) Ra = other.Ra;
      if (other.Dec != 0D) Dec = other.Dec;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 9 reads Ra.
          case 9: Ra = input.ReadDouble(); break;
          // Tag 17 reads Dec.
          case 17: Dec = input.ReadDouble(); break;
        }
      }
    }
  }

  /// <summary>Request payload of MountStopGoto.</summary>
  public sealed class I_MountStopGoto : FieldlessMessage<I_MountStopGoto> { protected override int DescriptorIndex { get { return 37; } } }
  /// <summary>Reply payload of MountStopGoto.</summary>
  public sealed class O_MountStopGoto : FieldlessMessage<O_MountStopGoto> { protected override int DescriptorIndex { get { return 38; } } }
  /// <summary>Request payload of MountGetGotoing.</summary>
  public sealed class I_MountGetGotoing : FieldlessMessage<I_MountGetGotoing> { protected override int DescriptorIndex { get { return 39; } } }
  /// <summary>Reply payload of MountGetGotoing.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_MountGetGotoing : pb::IMessage<O_MountGetGotoing>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed gotoing-state reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_MountGetGotoing> _parser = new pb::MessageParser<O_MountGetGotoing>(() => new O_MountGetGotoing());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_MountGetGotoing> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 40, after the fieldless request at 39.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[40]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_MountGetGotoing() { }
    /// <summary>
    /// Copies the flag and clones the unknown fields.
    /// </summary>
    public O_MountGetGotoing(O_MountGetGotoing other) : this() {
      isGotoing_ = other.isGotoing_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_MountGetGotoing Clone() { return new O_MountGetGotoing(this); }

    /// <summary>Field number for the "is_gotoing" field.</summary>
    public const int IsGotoingFieldNumber = 1;
    /// <summary>
    /// Field 1, a bool. false is the default, so a reply reporting false is an empty payload.
    /// </summary>
    private bool isGotoing_;
    public bool IsGotoing { get { return isGotoing_; } set { isGotoing_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_MountGetGotoing); }
    public bool Equals(O_MountGetGotoing other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The flags are compared directly.
      if (IsGotoing != other.IsGotoing) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only true changes the hash.
      if (IsGotoing != false) hash ^= IsGotoing.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 and the byte 1, written only when the flag is true.
      if (IsGotoing != false) { output.WriteRawTag(8); output.WriteBool(IsGotoing); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // 2 bytes when true, 0 when false.
      if (IsGotoing != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_MountGetGotoing other) {
      if (other == null) return;
      // Merging can set the flag but never clear it.
      if (other.IsGotoing != false) IsGotoing = other.IsGotoing;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the flag; any non-zero varint reads as true.
          case 8: IsGotoing = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Request payload of MountSetTrackOnOff.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_MountSetTrackOnOff : pb::IMessage<I_MountSetTrackOnOff>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed tracking on/off request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_MountSetTrackOnOff> _parser = new pb::MessageParser<I_MountSetTrackOnOff>(() => new I_MountSetTrackOnOff());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_MountSetTrackOnOff> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 41. The fieldless reply follows at 42.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[41]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_MountSetTrackOnOff() { }
    /// <summary>
    /// Copies the flag and clones the unknown fields.
    /// </summary>
    public I_MountSetTrackOnOff(I_MountSetTrackOnOff other) : this() {
      isOn_ = other.isOn_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_MountSetTrackOnOff Clone() { return new I_MountSetTrackOnOff(this); }

    /// <summary>Field number for the "is_on" field.</summary>
    public const int IsOnFieldNumber = 1;
    /// <summary>
    /// Field 1, a bool. Switching tracking off is the default, so that request is sent as an empty
    /// payload.
    /// </summary>
    private bool isOn_;
    public bool IsOn { get { return isOn_; } set { isOn_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_MountSetTrackOnOff); }
    public bool Equals(I_MountSetTrackOnOff other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The flags are compared directly.
      if (IsOn != other.IsOn) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // A false flag leaves the hash at 1, apart from unknown fields.
      if (IsOn != false) hash ^= IsOn.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 and the byte 1 when switching on.
      if (IsOn != false) { output.WriteRawTag(8); output.WriteBool(IsOn); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // The request is 2 bytes to switch on and 0 bytes to switch off.
      if (IsOn != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_MountSetTrackOnOff other) {
      if (other == null) return;
      // A source that switches off cannot clear a true flag through the merge.
      if (other.IsOn != false) IsOn = other.IsOn;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the flag.
          case 8: IsOn = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of MountSetTrackOnOff.</summary>
  public sealed class O_MountSetTrackOnOff : FieldlessMessage<O_MountSetTrackOnOff> { protected override int DescriptorIndex { get { return 42; } } }
  /// <summary>Request payload of MountGoHome.</summary>
  public sealed class I_MountGoHome : FieldlessMessage<I_MountGoHome> { protected override int DescriptorIndex { get { return 43; } } }
  /// <summary>Reply payload of MountGoHome.</summary>
  public sealed class O_MountGoHome : FieldlessMessage<O_MountGoHome> { protected override int DescriptorIndex { get { return 44; } } }
  /// <summary>Request payload of MountGetParkOnOff.</summary>
  public sealed class I_MountGetParkOnOff : FieldlessMessage<I_MountGetParkOnOff> { protected override int DescriptorIndex { get { return 45; } } }
  /// <summary>Reply payload of MountGetParkOnOff.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_MountGetParkOnOff : pb::IMessage<O_MountGetParkOnOff>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed park-state reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_MountGetParkOnOff> _parser = new pb::MessageParser<O_MountGetParkOnOff>(() => new O_MountGetParkOnOff());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_MountGetParkOnOff> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 46, after the fieldless request at 45.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[46]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_MountGetParkOnOff() { }
    /// <summary>
    /// Copies the flag and clones the unknown fields.
    /// </summary>
    public O_MountGetParkOnOff(O_MountGetParkOnOff other) : this() {
      isOn_ = other.isOn_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_MountGetParkOnOff Clone() { return new O_MountGetParkOnOff(this); }

    /// <summary>Field number for the "is_on" field.</summary>
    public const int IsOnFieldNumber = 1;
    /// <summary>
    /// Field 1, a bool. A reply with the flag false is empty on the wire.
    /// </summary>
    private bool isOn_;
    public bool IsOn { get { return isOn_; } set { isOn_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_MountGetParkOnOff); }
    public bool Equals(O_MountGetParkOnOff other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The flags are compared directly.
      if (IsOn != other.IsOn) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only true contributes to the hash.
      if (IsOn != false) hash ^= IsOn.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 and the byte 1 when the flag is true.
      if (IsOn != false) { output.WriteRawTag(8); output.WriteBool(IsOn); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // 2 bytes or nothing.
      if (IsOn != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_MountGetParkOnOff other) {
      if (other == null) return;
      // Merging turns the flag on only.
      if (other.IsOn != false) IsOn = other.IsOn;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the flag.
          case 8: IsOn = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Request payload of MountSetParkOnOff.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_MountSetParkOnOff : pb::IMessage<I_MountSetParkOnOff>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed park on/off request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_MountSetParkOnOff> _parser = new pb::MessageParser<I_MountSetParkOnOff>(() => new I_MountSetParkOnOff());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_MountSetParkOnOff> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 47. The fieldless reply follows at 48.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[47]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_MountSetParkOnOff() { }
    /// <summary>
    /// Copies the flag and clones the unknown fields.
    /// </summary>
    public I_MountSetParkOnOff(I_MountSetParkOnOff other) : this() {
      isOn_ = other.isOn_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_MountSetParkOnOff Clone() { return new I_MountSetParkOnOff(this); }

    /// <summary>Field number for the "is_on" field.</summary>
    public const int IsOnFieldNumber = 1;
    /// <summary>
    /// Field 1, a bool. The false request carries no bytes, and the receiver reads the default
    /// false.
    /// </summary>
    private bool isOn_;
    public bool IsOn { get { return isOn_; } set { isOn_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_MountSetParkOnOff); }
    public bool Equals(I_MountSetParkOnOff other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The flags are compared directly.
      if (IsOn != other.IsOn) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Only true changes the hash.
      if (IsOn != false) hash ^= IsOn.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 8 and the byte 1, only for true.
      if (IsOn != false) { output.WriteRawTag(8); output.WriteBool(IsOn); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // 2 bytes for true, 0 for false.
      if (IsOn != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_MountSetParkOnOff other) {
      if (other == null) return;
      // A false source leaves this request's flag as it is.
      if (other.IsOn != false) IsOn = other.IsOn;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 8 reads the flag.
          case 8: IsOn = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of MountSetParkOnOff.</summary>
  public sealed class O_MountSetParkOnOff : FieldlessMessage<O_MountSetParkOnOff> { protected override int DescriptorIndex { get { return 48; } } }
  /// <summary>Request payload of FilterwheelGetDataBundle.</summary>
  public sealed class I_FilterwheelGetDataBundle : FieldlessMessage<I_FilterwheelGetDataBundle> { protected override int DescriptorIndex { get { return 49; } } }
  /// <summary>Reply payload of FilterwheelGetDataBundle.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_FilterwheelGetDataBundle : pb::IMessage<O_FilterwheelGetDataBundle>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed filter-wheel reply on a new instance, with its two lists starting empty.
    /// </summary>
    private static readonly pb::MessageParser<O_FilterwheelGetDataBundle> _parser = new pb::MessageParser<O_FilterwheelGetDataBundle>(() => new O_FilterwheelGetDataBundle());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_FilterwheelGetDataBundle> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 50, after the fieldless request at 49.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[50]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_FilterwheelGetDataBundle() { }
    /// <summary>
    /// Takes the two scalars as values, but clones the two lists, so adding to the copy's slots
    /// leaves the original's lists unchanged.
    /// </summary>
    public O_FilterwheelGetDataBundle(O_FilterwheelGetDataBundle other) : this() {
      isConnected_ = other.isConnected_;
      slotNumberArray_ = other.slotNumberArray_.Clone();
      slotNumber_ = other.slotNumber_;
      slotNameArray_ = other.slotNameArray_.Clone();
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_FilterwheelGetDataBundle Clone() { return new O_FilterwheelGetDataBundle(this); }

    /// <summary>Field number for the "is_connected" field.</summary>
    public const int IsConnectedFieldNumber = 3;
    /// <summary>
    /// Field 3, a bool; false is the default and is not written. Fields 1, 2, 4, 5 and 8 are not
    /// recognised here, so if they arrive they go to the unknown fields.
    /// </summary>
    private bool isConnected_;
    public bool IsConnected { get { return isConnected_; } set { isConnected_ = value; } }

    /// <summary>Field number for the "slot_number_array" field.</summary>
    public const int SlotNumberArrayFieldNumber = 6;
    /// <summary>
    /// Codec for field 6, built with tag 50 (6 &lt;&lt; 3 = 48, plus wire type 2): the writer emits
    /// the whole list packed as one length-prefixed block.
    /// </summary>
    private static readonly pb::FieldCodec<int> _repeated_slotNumberArray_codec = pb::FieldCodec.ForInt32(50);
    /// <summary>
    /// The list is readonly and created empty. Callers fill it through the property; the list
    /// itself cannot be replaced.
    /// </summary>
    private readonly pbc::RepeatedField<int> slotNumberArray_ = new pbc::RepeatedField<int>();
    public pbc::RepeatedField<int> SlotNumberArray { get { return slotNumberArray_; } }

    /// <summary>Field number for the "slot_number" field.</summary>
    public const int SlotNumberFieldNumber = 7;
    /// <summary>
    /// Field 7, an int32 that stands apart from the two lists. 0 is its default and is not written.
    /// </summary>
    private int slotNumber_;
    public int SlotNumber { get { return slotNumber_; } set { slotNumber_ = value; } }

    /// <summary>Field number for the "slot_name_array" field.</summary>
    public const int SlotNameArrayFieldNumber = 9;
    /// <summary>
    /// Codec for field 9 with tag 74 (9 &lt;&lt; 3 = 72, plus wire type 2). Strings are not packed,
    /// so each name is written under its own tag.
    /// </summary>
    private static readonly pb::FieldCodec<string> _repeated_slotNameArray_codec = pb::FieldCodec.ForString(74);
    private readonly pbc::RepeatedField<string> slotNameArray_ = new pbc::RepeatedField<string>();
    public pbc::RepeatedField<string> SlotNameArray { get { return slotNameArray_; } }

    public override bool Equals(object other) { return Equals(other as O_FilterwheelGetDataBundle); }
    public bool Equals(O_FilterwheelGetDataBundle other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The scalars are compared as values.
      if (IsConnected != other.IsConnected) return false;
      // The lists are compared element by element and in order, so the same slot numbers in
      // another order make the replies unequal.
      if (!slotNumberArray_.Equals(other.slotNumberArray_)) return false;
      if (SlotNumber != other.SlotNumber) return false;
      if (!slotNameArray_.Equals(other.slotNameArray_)) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (IsConnected != false) hash ^= IsConnected.GetHashCode();
      // The list hashes are XORed in even when the lists are empty, unlike the scalars, which are
      // skipped at their default.
      hash ^= slotNumberArray_.GetHashCode();
      if (SlotNumber != 0) hash ^= SlotNumber.GetHashCode();
      hash ^= slotNameArray_.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 24 is field 3 with wire type 0: 3 << 3 = 24.
      if (IsConnected != false) { output.WriteRawTag(24); output.WriteBool(IsConnected); }
      // Worked example: slot numbers [1, 2, 3] are written as tag 50, length 3, then 1, 2, 3,
      // which is 5 bytes. An empty list writes nothing.
      slotNumberArray_.WriteTo(ref output, _repeated_slotNumberArray_codec);
      // Tag 56 is field 7 as a varint: 7 << 3 = 56.
      if (SlotNumber != 0) { output.WriteRawTag(56); output.WriteInt32(SlotNumber); }
      // Each name is written as tag 74, a length and its UTF-8 bytes, so the name "L" costs 3
      // bytes.
      slotNameArray_.WriteTo(ref output, _repeated_slotNameArray_codec);
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (IsConnected != false) size += 1 + 1;
      // The list's size includes the packed tag and length prefix; for [1, 2, 3] this adds 5.
      size += slotNumberArray_.CalculateSize(_repeated_slotNumberArray_codec);
      if (SlotNumber != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(SlotNumber);
      // The names add up per entry; for example, two one-letter names add 6 bytes.
      size += slotNameArray_.CalculateSize(_repeated_slotNameArray_codec);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_FilterwheelGetDataBundle other) {
      if (other == null) return;
      if (other.IsConnected != false) IsConnected = other.IsConnected;
      // Unlike the scalars, the lists are appended to, not replaced. Merging the same reply twice
      // therefore doubles every slot number and name.
      slotNumberArray_.Add(other.slotNumberArray_);
      if (other.SlotNumber != 0) SlotNumber = other.SlotNumber;
      // Names from the source are appended after the existing ones.
      slotNameArray_.Add(other.slotNameArray_);
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 24 reads the connection flag.
          case 24: IsConnected = input.ReadBool(); break;
          // Accepts field 6 in both forms: 48 is a single unpacked value and 50 is a packed block.
          // Input in either encoding fills the list, although the writer always uses 50.
          case 48: case 50: slotNumberArray_.AddEntriesFrom(ref input, _repeated_slotNumberArray_codec); break;
          // Tag 56 reads the slot number.
          case 56: SlotNumber = input.ReadInt32(); break;
          // Each tag 74 appends one name, in the order they arrive.
          case 74: slotNameArray_.AddEntriesFrom(ref input, _repeated_slotNameArray_codec); break;
        }
      }
    }
  }

  /// <summary>Reply payload of GuideGetDataBundle.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class O_GuideGetDataBundle : pb::IMessage<O_GuideGetDataBundle>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed guide data reply on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<O_GuideGetDataBundle> _parser = new pb::MessageParser<O_GuideGetDataBundle>(() => new O_GuideGetDataBundle());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<O_GuideGetDataBundle> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 56 of the message list.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[56]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public O_GuideGetDataBundle() { }
    /// <summary>
    /// Copies the three settle values and clones the unknown fields.
    /// </summary>
    public O_GuideGetDataBundle(O_GuideGetDataBundle other) : this() {
      ditherSettlePixel_ = other.ditherSettlePixel_;
      ditherSettleTime_ = other.ditherSettleTime_;
      ditherSettleTimeout_ = other.ditherSettleTimeout_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public O_GuideGetDataBundle Clone() { return new O_GuideGetDataBundle(this); }

    /// <summary>Field number for the "dither_settle_pixel" field.</summary>
    public const int DitherSettlePixelFieldNumber = 86;
    /// <summary>
    /// Field 86, a double. Its field number is above 15, so its tag needs two bytes. 0 is the
    /// default and is not written.
    /// </summary>
    private double ditherSettlePixel_;
    public double DitherSettlePixel { get { return ditherSettlePixel_; } set { ditherSettlePixel_ = value; } }

    /// <summary>Field number for the "dither_settle_time" field.</summary>
    public const int DitherSettleTimeFieldNumber = 87;
    /// <summary>
    /// Field 87, an int32 with no unit fixed by this type; 0 is the default and is not written.
    /// </summary>
    private int ditherSettleTime_;
    public int DitherSettleTime { get { return ditherSettleTime_; } set { ditherSettleTime_ = value; } }

    /// <summary>Field number for the "dither_settle_timeout" field.</summary>
    public const int DitherSettleTimeoutFieldNumber = 88;
    /// <summary>
    /// Field 88, an int32; 0 is the default and is not written.
    /// </summary>
    private int ditherSettleTimeout_;
    public int DitherSettleTimeout { get { return ditherSettleTimeout_; } set { ditherSettleTimeout_ = value; } }

    public override bool Equals(object other) { return Equals(other as O_GuideGetDataBundle); }
    public bool Equals(O_GuideGetDataBundle other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The pixel value is compared bit for bit; the two int32 values are compared directly.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(DitherSettlePixel, other.DitherSettlePixel)) return false;
      if (DitherSettleTime != other.DitherSettleTime) return false;
      if (DitherSettleTimeout != other.DitherSettleTimeout) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Each non-zero value is XORed into the hash in turn.
      if (DitherSettlePixel != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(DitherSettlePixel);
      if (DitherSettleTime != 0) hash ^= DitherSettleTime.GetHashCode();
      if (DitherSettleTimeout != 0) hash ^= DitherSettleTimeout.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 689 (86 << 3 = 688, plus wire type 1) as a varint: 689 & 127 = 49, with the
      // continuation bit set that is 177; then 689 >> 7 = 5. So the bytes are 177, 5.
      if (DitherSettlePixel != 0D) { output.WriteRawTag(177, 5); output.WriteDouble(DitherSettlePixel); }
      // Tag 696 (87 << 3, wire type 0): 696 & 127 = 56, plus 128 gives 184; then 5.
      if (DitherSettleTime != 0) { output.WriteRawTag(184, 5); output.WriteInt32(DitherSettleTime); }
      // Tag 704 (88 << 3, wire type 0): 704 & 127 = 64, plus 128 gives 192; then 5.
      if (DitherSettleTimeout != 0) { output.WriteRawTag(192, 5); output.WriteInt32(DitherSettleTimeout); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // The two-byte tag adds 2 rather than 1: a set pixel value costs 2 + 8 = 10 bytes.
      if (DitherSettlePixel != 0D) size += 2 + 8;
      // Worked example: a settle time of 10 costs 2 tag bytes plus 1 varint byte, 3 in all.
      if (DitherSettleTime != 0) size += 2 + pb::CodedOutputStream.ComputeInt32Size(DitherSettleTime);
      // A timeout of 200 needs two varint bytes, 4 bytes in all.
      if (DitherSettleTimeout != 0) size += 2 + pb::CodedOutputStream.ComputeInt32Size(DitherSettleTimeout);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(O_GuideGetDataBundle other) {
      if (other == null) return;
      // Merging copies only non-zero values from the source.
      if (other.DitherSettlePixel != 0D) DitherSettlePixel = other.DitherSettlePixel;
      if (other.DitherSettleTime != 0) DitherSettleTime = other.DitherSettleTime;
      if (other.DitherSettleTimeout != 0) DitherSettleTimeout = other.DitherSettleTimeout;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Cases compare the decoded tag value, so 689 here is the same tag as the bytes 177, 5
          // written above.
          case 689: DitherSettlePixel = input.ReadDouble(); break;
          // 696 reads the settle time as an int32.
          case 696: DitherSettleTime = input.ReadInt32(); break;
          // 704 reads the settle timeout as an int32.
          case 704: DitherSettleTimeout = input.ReadInt32(); break;
        }
      }
    }
  }

  /// <summary>Request payload of GuideStart.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class I_GuideStart : pb::IMessage<I_GuideStart>, pb::IBufferMessage {
    /// <summary>
    /// Builds each parsed guide-start request on a new instance.
    /// </summary>
    private static readonly pb::MessageParser<I_GuideStart> _parser = new pb::MessageParser<I_GuideStart>(() => new I_GuideStart());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<I_GuideStart> Parser { get { return _parser; } }
    /// <summary>
    /// Slot 57. The fieldless reply follows at 58.
    /// </summary>
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[57]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public I_GuideStart() { }
    /// <summary>
    /// Copies all five fields and clones the unknown fields.
    /// </summary>
    public I_GuideStart(I_GuideStart other) : this() {
      tolerancePixel_ = other.tolerancePixel_;
      settleTime_ = other.settleTime_;
      settleTimeout_ = other.settleTimeout_;
      frameNumber_ = other.frameNumber_;
      isRecalibrate_ = other.isRecalibrate_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public I_GuideStart Clone() { return new I_GuideStart(this); }

    /// <summary>Field number for the "tolerance_pixel" field.</summary>
    public const int TolerancePixelFieldNumber = 1;
    /// <summary>
    /// Field 1, a double. A tolerance of 0 is the default and is not written.
    /// </summary>
    private double tolerancePixel_;
    public double TolerancePixel { get { return tolerancePixel_; } set { tolerancePixel_ = value; } }

    /// <summary>Field number for the "settle_time" field.</summary>
    public const int SettleTimeFieldNumber = 2;
    /// <summary>
    /// Field 2, an int32. A settle time of 0 sends nothing.
    /// </summary>
    private int settleTime_;
    public int SettleTime { get { return settleTime_; } set { settleTime_ = value; } }

    /// <summary>Field number for the "settle_timeout" field.</summary>
    public const int SettleTimeoutFieldNumber = 3;
    /// <summary>
    /// Field 3, an int32 with the same default rule.
    /// </summary>
    private int settleTimeout_;
    public int SettleTimeout { get { return settleTimeout_; } set { settleTimeout_ = value; } }

    /// <summary>Field number for the "frame_number" field.</summary>
    public const int FrameNumberFieldNumber = 4;
    /// <summary>
    /// Field 4, an int32. A frame number of 0 is left off the wire.
    /// </summary>
    private int frameNumber_;
    public int FrameNumber { get { return frameNumber_; } set { frameNumber_ = value; } }

    /// <summary>Field number for the "is_recalibrate" field.</summary>
    public const int IsRecalibrateFieldNumber = 5;
    /// <summary>
    /// Field 5, a bool. false is the default, so a start without recalibration does not mention it
    /// at all.
    /// </summary>
    private bool isRecalibrate_;
    public bool IsRecalibrate { get { return isRecalibrate_; } set { isRecalibrate_ = value; } }

    public override bool Equals(object other) { return Equals(other as I_GuideStart); }
    public bool Equals(I_GuideStart other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      // The tolerance is compared bit for bit; the remaining fields are compared directly, in
      // field order.
      if (!pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.Equals(TolerancePixel, other.TolerancePixel)) return false;
      if (SettleTime != other.SettleTime) return false;
      if (SettleTimeout != other.SettleTimeout) return false;
      if (FrameNumber != other.FrameNumber) return false;
      if (IsRecalibrate != other.IsRecalibrate) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      // Each field contributes to the hash only when it is not at its default.
      if (TolerancePixel != 0D) hash ^= pbc::ProtobufEqualityComparers.BitwiseDoubleEqualityComparer.GetHashCode(TolerancePixel);
      if (SettleTime != 0) hash ^= SettleTime.GetHashCode();
      if (SettleTimeout != 0) hash ^= SettleTimeout.GetHashCode();
      if (FrameNumber != 0) hash ^= FrameNumber.GetHashCode();
      if (IsRecalibrate != false) hash ^= IsRecalibrate.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      // Tag 9 writes field 1 as 64-bit.
      if (TolerancePixel != 0D) { output.WriteRawTag(9); output.WriteDouble(TolerancePixel); }
      // Tag 16 writes field 2 as a varint.
      if (SettleTime != 0) { output.WriteRawTag(16); output.WriteInt32(SettleTime); }
      // Tag 24 writes field 3 as a varint.
      if (SettleTimeout != 0) { output.WriteRawTag(24); output.WriteInt32(SettleTimeout); }
      // Tag 32 writes field 4 as a varint: 4 << 3 = 32.
      if (FrameNumber != 0) { output.WriteRawTag(32); output.WriteInt32(FrameNumber); }
      // Tag 40 writes field 5 as a varint: 5 << 3 = 40, followed by the byte 1.
      if (IsRecalibrate != false) { output.WriteRawTag(40); output.WriteBool(IsRecalibrate); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      // Worked example: tolerance 1.5, settle time 10, timeout 60, frame number 0 and no
      // recalibration gives 9 + 2 + 2 = 13 bytes.
      if (TolerancePixel != 0D) size += 1 + 8;
      if (SettleTime != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(SettleTime);
      if (SettleTimeout != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(SettleTimeout);
      if (FrameNumber != 0) size += 1 + pb::CodedOutputStream.ComputeInt32Size(FrameNumber);
      // Setting IsRecalibrate adds exactly 2 bytes.
      if (IsRecalibrate != false) size += 1 + 1;
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(I_GuideStart other) {
      if (other == null) return;
      // Merging copies only the source's non-default fields. A source with IsRecalibrate false
      // therefore cannot clear a true flag here.
      if (other.TolerancePixel != 0D) TolerancePixel = other.TolerancePixel;
      if (other.SettleTime != 0) SettleTime = other.SettleTime;
      if (other.SettleTimeout != 0) SettleTimeout = other.SettleTimeout;
      if (other.FrameNumber != 0) FrameNumber = other.FrameNumber;
      // To turn recalibration off after a merge, assign the property directly.
      if (other.IsRecalibrate != false) IsRecalibrate = other.IsRecalibrate;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          // Tag 9 reads the tolerance.
          case 9: TolerancePixel = input.ReadDouble(); break;
          // Tag 16 reads the settle time.
          case 16: SettleTime = input.ReadInt32(); break;
          // Tag 24 reads the settle timeout.
          case 24: SettleTimeout = input.ReadInt32(); break;
          // Tag 32 reads the frame number.
          case 32: FrameNumber = input.ReadInt32(); break;
          // Tag 40 reads the recalibrate flag; any non-zero varint reads as true.
          case 40: IsRecalibrate = input.ReadBool(); break;
        }
      }
    }
  }

  /// <summary>Reply payload of GuideStart.</summary>
  public sealed class O_GuideStart : FieldlessMessage<O_GuideStart> { protected override int DescriptorIndex { get { return 58; } } }
  /// <summary>Request payload of GuideStop.</summary>
  public sealed class I_GuideStop : FieldlessMessage<I_GuideStop> { protected override int DescriptorIndex { get { return 59; } } }
  /// <summary>Reply payload of GuideStop.</summary>
  public sealed class O_GuideStop : FieldlessMessage<O_GuideStop> { protected override int DescriptorIndex { get { return 60; } } }
}

#endregion Designer generated code
