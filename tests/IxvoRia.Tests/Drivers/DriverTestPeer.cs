using System.Net;
using System.Net.Sockets;
using System.Text;

namespace IxvoRia.Tests.Drivers;

/// <summary>A one-connection TCP peer on 127.0.0.1 that plays the device side of a line protocol.</summary>
internal sealed class DriverTestPeer : IAsyncDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private TcpClient? _client;
    private StreamReader? _reader;

    public DriverTestPeer() => _listener.Start();

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public Stream Stream => _client!.GetStream();

    public async Task AcceptAsync()
    {
        _client = await _listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
        _reader = new StreamReader(_client.GetStream(), Encoding.UTF8);
    }

    public Task SendAsync(string text) => Stream.WriteAsync(Encoding.UTF8.GetBytes(text)).AsTask();

    public async Task<string> ReadLineAsync() =>
        await _reader!.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10)) ?? throw new IOException("peer closed");

    public ValueTask DisposeAsync()
    {
        _client?.Dispose();
        _listener.Stop();
        return ValueTask.CompletedTask;
    }
}
