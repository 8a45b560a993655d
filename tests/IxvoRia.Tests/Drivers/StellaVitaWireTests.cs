using System.Collections;
using Google.Protobuf;
using Google.Protobuf.Reflection;
using IxvoRia.Api.Drivers.StellaVita.Wire;

namespace IxvoRia.Tests.Drivers;

/// <summary>The StellaVita gRPC messages against the wire format their descriptor defines.</summary>
public class StellaVitaWireTests
{
    // ResponseCommand{id 7, command_type 301, filterwheel_get_data_bundle (301) {is_connected (3) true,
    // slot_number_array (6, packed) [1, 2], slot_number (7) 2, slot_name_array (9) ["L"]}}, encoded by hand.
    private static readonly byte[] FilterBundleReply =
    [
        0x08, 0x07, 0x10, 0xAD, 0x02, 0xEA, 0x12, 0x0B,
        0x18, 0x01, 0x32, 0x02, 0x01, 0x02, 0x38, 0x02, 0x4A, 0x01, (byte)'L',
    ];

    [Fact]
    public void ResponseCommand_parses_and_writes_the_hand_encoded_reply()
    {
        var reply = ResponseCommand.Parser.ParseFrom(FilterBundleReply);

        Assert.Equal(7u, reply.Id);
        Assert.Equal(CommandType.CmdFilterwheelGetDataBundle, reply.CommandType);
        Assert.Equal(ResponseCommand.CommandPayloadOneofCase.FilterwheelGetDataBundle, reply.CommandPayloadCase);
        var fw = reply.FilterwheelGetDataBundle;
        Assert.True(fw.IsConnected);
        Assert.Equal(new[] { 1, 2 }, fw.SlotNumberArray);
        Assert.Equal(2, fw.SlotNumber);
        Assert.Equal("L", Assert.Single(fw.SlotNameArray));
        Assert.Equal(FilterBundleReply, reply.ToByteArray());
    }

    [Fact]
    public void ResponseEvent_carries_a_guide_step_through_encode_and_parse()
    {
        var evt = new ResponseEvent
        {
            EventType = EventType.EvtGuideStep,
            GuideStep = new E_GuideStep { FrameNumber = 5, OffsetRa = 1.5, StarSnr = 30, StatusMessage = "ok" },
        };

        var back = ResponseEvent.Parser.ParseFrom(evt.ToByteArray());

        Assert.Equal(ResponseEvent.EventPayloadOneofCase.GuideStep, back.EventPayloadCase);
        Assert.Equal(evt, back);
        Assert.Equal(1.5, back.GuideStep.OffsetRa);
    }

    /// <summary>
    /// Every plain message: each field set through the descriptor's accessor must serialize to the
    /// bytes the descriptor's field number and type prescribe, in declaration order.
    /// </summary>
    [Fact]
    public void Every_plain_message_writes_each_field_under_its_descriptor_number()
    {
        foreach (var md in StellaVitaReflection.Descriptor.MessageTypes.Where(m => m.Oneofs.Count == 0))
        {
            var msg = (IMessage)Activator.CreateInstance(md.ClrType)!;
            var expected = new MemoryStream();
            var cos = new CodedOutputStream(expected);
            foreach (var f in md.Fields.InDeclarationOrder())
            {
                object v = f.FieldType switch
                {
                    FieldType.Double => 1.5 + f.FieldNumber,
                    FieldType.Int32 => f.FieldNumber + 1,
                    FieldType.Bool => true,
                    FieldType.String => "s" + f.FieldNumber,
                    _ => throw new InvalidOperationException($"{md.Name}.{f.Name}: {f.FieldType}"),
                };
                if (f.IsRepeated) ((IList)f.Accessor.GetValue(msg)).Add(v);
                else f.Accessor.SetValue(msg, v);
                if (f.IsRepeated && v is int)
                {
                    cos.WriteTag(f.FieldNumber, WireFormat.WireType.LengthDelimited);
                    cos.WriteLength(CodedOutputStream.ComputeInt32Size((int)v));
                    cos.WriteInt32((int)v);
                    continue;
                }
                switch (v)
                {
                    case double d: cos.WriteTag(f.FieldNumber, WireFormat.WireType.Fixed64); cos.WriteDouble(d); break;
                    case int i: cos.WriteTag(f.FieldNumber, WireFormat.WireType.Varint); cos.WriteInt32(i); break;
                    case bool b: cos.WriteTag(f.FieldNumber, WireFormat.WireType.Varint); cos.WriteBool(b); break;
                    case string s: cos.WriteTag(f.FieldNumber, WireFormat.WireType.LengthDelimited); cos.WriteString(s); break;
                }
            }
            cos.Flush();

            Assert.True(expected.ToArray().SequenceEqual(msg.ToByteArray()), md.Name);
            Assert.Equal(msg, md.Parser.ParseFrom(expected.ToArray()));
        }
    }
}
