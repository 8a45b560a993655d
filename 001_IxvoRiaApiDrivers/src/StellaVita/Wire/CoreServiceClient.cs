/*
 * Calls the device's core gRPC service: three Method descriptors pair each RPC name with protobuf
 * marshallers, and each public method packs the caller's headers, deadline and cancellation token
 * into CallOptions and passes them with the request to the CallInvoker. Ping and ExecuteCommand
 * complete with a single response. SubscribeEvent returns a stream that the caller reads until it
 * ends or is cancelled.
 */
using Google.Protobuf;
using Grpc.Core;

namespace IxvoRia.Api.Drivers.StellaVita.Wire.CoreService;

/// <summary>
/// Client of the device's <c>as.core.CoreService</c> (the service in StellaVitaReflection's
/// descriptor): unary Ping and ExecuteCommand, and the server-streamed SubscribeEvent.
/// </summary>
public class CoreServiceClient : ClientBase<CoreServiceClient>
{
    private const string ServiceName = "as.core.CoreService";

    /// <summary>
    /// Builds a marshaller that serializes with ToByteArray and deserializes with the message
    /// type's static parser, so every method below shares one encoding path.
    /// </summary>
    private static Marshaller<T> For<T>(MessageParser<T> parser) where T : IMessage<T>
        => Marshallers.Create(m => m.ToByteArray(), parser.ParseFrom);

    /// <summary>
    /// The service name and method name together form the call path, here
    /// /as.core.CoreService/Ping; if either does not match the device's service, the server answers
    /// with an error status at call time, not at compile time.
    /// </summary>
    private static readonly Method<RequestPing, ResponsePing> PingMethod = new(
        MethodType.Unary, ServiceName, "Ping", For(RequestPing.Parser), For(ResponsePing.Parser));
    private static readonly Method<RequestCommand, ResponseCommand> ExecuteCommandMethod = new(
        MethodType.Unary, ServiceName, "ExecuteCommand", For(RequestCommand.Parser), For(ResponseCommand.Parser));
    private static readonly Method<Empty, ResponseEvent> SubscribeEventMethod = new(
        MethodType.ServerStreaming, ServiceName, "SubscribeEvent", For(Empty.Parser), For(ResponseEvent.Parser));

    public CoreServiceClient(ChannelBase channel) : base(channel) { }
    public CoreServiceClient(CallInvoker callInvoker) : base(callInvoker) { }
    protected CoreServiceClient(ClientBaseConfiguration configuration) : base(configuration) { }

    public virtual AsyncUnaryCall<ResponsePing> PingAsync(RequestPing request, Metadata? headers = null,
        DateTime? deadline = null, CancellationToken cancellationToken = default)
        => CallInvoker.AsyncUnaryCall(PingMethod, null, new CallOptions(headers, deadline, cancellationToken), request);

    public virtual AsyncUnaryCall<ResponseCommand> ExecuteCommandAsync(RequestCommand request, Metadata? headers = null,
        DateTime? deadline = null, CancellationToken cancellationToken = default)
        => CallInvoker.AsyncUnaryCall(ExecuteCommandMethod, null, new CallOptions(headers, deadline, cancellationToken), request);

    /// <summary>Opens the event stream: every device event arrives as one ResponseEvent.</summary>
    public virtual AsyncServerStreamingCall<ResponseEvent> SubscribeEvent(Empty request, Metadata? headers = null,
        DateTime? deadline = null, CancellationToken cancellationToken = default)
        => CallInvoker.AsyncServerStreamingCall(SubscribeEventMethod, null, new CallOptions(headers, deadline, cancellationToken), request);

    /// <summary>
    /// ClientBase calls this to build a copy of the client with changed configuration, such as the
    /// one WithHost returns.
    /// </summary>
    protected override CoreServiceClient NewInstance(ClientBaseConfiguration configuration) => new(configuration);
}
