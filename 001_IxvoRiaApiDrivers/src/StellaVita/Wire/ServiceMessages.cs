#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code

using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace IxvoRia.Api.Drivers.StellaVita.Wire {

  /// <summary>
  /// Base of the messages that declare no fields: each carries only the fields it does not know,
  /// which survive a parse and write round trip; it writes no bytes of its own.
  /// </summary>
  public abstract class FieldlessMessage<T> : pb::IMessage<T>, pb::IBufferMessage where T : FieldlessMessage<T>, new() {
    private static readonly pb::MessageParser<T> _parser = new pb::MessageParser<T>(() => new T());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<T> Parser { get { return _parser; } }
    /// <summary>This message's position in StellaVitaReflection's message list.</summary>
    protected abstract int DescriptorIndex { get; }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[DescriptorIndex]; } }
    public T Clone() { T copy = new T(); ((FieldlessMessage<T>) copy)._unknownFields = pb::UnknownFieldSet.Clone(_unknownFields); return copy; }
    public override bool Equals(object other) { return Equals(other as T); }
    public bool Equals(T other) { return !ReferenceEquals(other, null) && Equals(_unknownFields, ((FieldlessMessage<T>) other)._unknownFields); }
    public override int GetHashCode() { return _unknownFields != null ? _unknownFields.GetHashCode() : 1; }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) { if (_unknownFields != null) _unknownFields.WriteTo(ref output); }
    public int CalculateSize() { return _unknownFields != null ? _unknownFields.CalculateSize() : 0; }
    public void MergeFrom(T other) { if (other != null) _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, ((FieldlessMessage<T>) other)._unknownFields); }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input);
      }
    }
  }

  /// <summary>No payload: the argument of SubscribeEvent.</summary>
  public sealed class Empty : FieldlessMessage<Empty> { protected override int DescriptorIndex { get { return 0; } } }
  /// <summary>Argument of Ping.</summary>
  public sealed class RequestPing : FieldlessMessage<RequestPing> { protected override int DescriptorIndex { get { return 1; } } }
  /// <summary>Reply of Ping: the instance id of the device service.</summary>
  [global::System.Diagnostics.DebuggerDisplayAttribute("{ToString(),nq}")]
  public sealed partial class ResponsePing : pb::IMessage<ResponsePing>, pb::IBufferMessage {
    private static readonly pb::MessageParser<ResponsePing> _parser = new pb::MessageParser<ResponsePing>(() => new ResponsePing());
    private pb::UnknownFieldSet _unknownFields;
    public static pb::MessageParser<ResponsePing> Parser { get { return _parser; } }
    public static pbr::MessageDescriptor Descriptor { get { return StellaVitaReflection.Descriptor.MessageTypes[2]; } }
    pbr::MessageDescriptor pb::IMessage.Descriptor { get { return Descriptor; } }
    public ResponsePing() { }
    public ResponsePing(ResponsePing other) : this() {
      instanceId_ = other.instanceId_;
      _unknownFields = pb::UnknownFieldSet.Clone(other._unknownFields);
    }
    public ResponsePing Clone() { return new ResponsePing(this); }

    /// <summary>Field number for the "instance_id" field.</summary>
    public const int InstanceIdFieldNumber = 1;
    private string instanceId_ = "";
    public string InstanceId { get { return instanceId_; } set { instanceId_ = pb::ProtoPreconditions.CheckNotNull(value, "value"); } }

    public override bool Equals(object other) { return Equals(other as ResponsePing); }
    public bool Equals(ResponsePing other) {
      if (ReferenceEquals(other, null)) return false;
      if (ReferenceEquals(other, this)) return true;
      if (InstanceId != other.InstanceId) return false;
      return Equals(_unknownFields, other._unknownFields);
    }
    public override int GetHashCode() {
      int hash = 1;
      if (InstanceId.Length != 0) hash ^= InstanceId.GetHashCode();
      if (_unknownFields != null) hash ^= _unknownFields.GetHashCode();
      return hash;
    }
    public override string ToString() { return pb::JsonFormatter.ToDiagnosticString(this); }
    public void WriteTo(pb::CodedOutputStream output) { output.WriteRawMessage(this); }
    void pb::IBufferMessage.InternalWriteTo(ref pb::WriteContext output) {
      if (InstanceId.Length != 0) { output.WriteRawTag(10); output.WriteString(InstanceId); }
      if (_unknownFields != null) _unknownFields.WriteTo(ref output);
    }
    public int CalculateSize() {
      int size = 0;
      if (InstanceId.Length != 0) size += 1 + pb::CodedOutputStream.ComputeStringSize(InstanceId);
      if (_unknownFields != null) size += _unknownFields.CalculateSize();
      return size;
    }
    public void MergeFrom(ResponsePing other) {
      if (other == null) return;
      if (other.InstanceId.Length != 0) InstanceId = other.InstanceId;
      _unknownFields = pb::UnknownFieldSet.MergeFrom(_unknownFields, other._unknownFields);
    }
    public void MergeFrom(pb::CodedInputStream input) { input.ReadRawMessage(this); }
    void pb::IBufferMessage.InternalMergeFrom(ref pb::ParseContext input) {
      uint tag;
      while ((tag = input.ReadTag()) != 0) {
        if ((tag & 7) == 4) return;
        switch (tag) {
          default: _unknownFields = pb::UnknownFieldSet.MergeFieldFrom(_unknownFields, ref input); break;
          case 10: InstanceId = input.ReadString(); break;
        }
      }
    }
  }
}

#endregion Designer generated code
