using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using MinoNex.Core;
using Xunit;

namespace MinoNex.Core.Tests;

public sealed class RelayTests
{
    /// <summary>
    /// One token serves every test in the class. Its minute starts when the type is first used, not
    /// per test.
    /// </summary>
    private static readonly CancellationToken Ct = new CancellationTokenSource(TimeSpan.FromMinutes(1)).Token;

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// A client from LowLatencyWebSocket connected to an HttpListener peer on loopback.
    /// </summary>
    private static async Task<(ClientWebSocket Client, WebSocket Peer)> ConnectAsync()
    {
        var port = FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        // Accepting starts before the client connects, so the handshake has a listener to complete
        // against.
        var accept = Task.Run(async () => (await (await listener.GetContextAsync()).AcceptWebSocketAsync(null)).WebSocket);
        var (client, invoker) = LowLatencyWebSocket.Create();
        await client.ConnectAsync(new Uri($"ws://localhost:{port}/"), invoker, Ct);
        return (client, await accept);
    }

    /// <summary>
    /// Builds a raw relay message with a 9-byte header: the type byte, the channel at 1..4 and the
    /// declared length at 5..8, both big-endian. Then come zeroed payload bytes. The declared and
    /// actual lengths are separate so malformed frames can be built. For example, Message(Ping, 7,
    /// 3, 3) is 12 bytes.
    /// </summary>
    private static byte[] Message(RelayMessageType type, int channelId, int declaredLength, int payloadLength)
    {
        var bytes = new byte[9 + payloadLength];
        bytes[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(1, 4), channelId);
        BinaryPrimitives.WriteInt32BigEndian(bytes.AsSpan(5, 4), declaredLength);
        return bytes;
    }

    private static async Task<string> RejectedAsync(WebSocket client, byte[] message, WebSocket peer, WebSocketMessageType messageType = WebSocketMessageType.Binary)
    {
        await peer.SendAsync(message, messageType, true, Ct);
        return (await Assert.ThrowsAsync<InvalidDataException>(() => RelayProtocol.ReceiveAsync(client, Ct))).Message;
    }

    [Fact]
    public async Task Connect_ReachesThePeer()
    {
        var (client, peer) = await ConnectAsync();

        Assert.Equal(WebSocketState.Open, client.State);
        Assert.Equal(WebSocketState.Open, peer.State);
    }

    [Fact]
    public async Task Connect_ToAPortWhereNothingListens_ReportsConnectionRefused()
    {
        var (client, invoker) = LowLatencyWebSocket.Create();

        Exception? error = await Assert.ThrowsAsync<WebSocketException>(() =>
            client.ConnectAsync(new Uri($"ws://localhost:{FreePort()}/"), invoker, Ct));
        // The SocketException can sit at any depth of the InnerException chain.
        while (error is not null and not SocketException)
            error = error.InnerException;

        Assert.Equal(SocketError.ConnectionRefused, Assert.IsType<SocketException>(error).SocketErrorCode);
    }

    [Fact]
    public async Task SendAsync_DeliversTheFrame_AndRefusesAnOversizedPayloadLeavingTheGateFree()
    {
        var (client, peer) = await ConnectAsync();
        var gate = new SemaphoreSlim(1);

        await RelayProtocol.SendAsync(client, RelayMessageType.Data, 0x01020304, new byte[] { 1, 2, 3, 4, 5 }, gate, Ct);
        var frame = await RelayProtocol.ReceiveAsync(peer, Ct);

        Assert.Equal(RelayMessageType.Data, frame!.Type);
        Assert.Equal(0x01020304, frame.ChannelId);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, frame.Payload);

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            RelayProtocol.SendAsync(client, RelayMessageType.Data, 1, new byte[RelayProtocol.MaxPayload + 1], gate, Ct));
        // A refused payload must not keep the gate taken.
        Assert.Equal(1, gate.CurrentCount);
    }

    [Fact]
    public async Task SendAsync_ConcurrentSendsSharingOneGate_AllArriveWhole()
    {
        var (client, peer) = await ConnectAsync();
        var gate = new SemaphoreSlim(1);

        // Holding the gate first lets all 50 sends queue up behind it.
        await gate.WaitAsync(Ct);
        var all = Task.WhenAll(Enumerable.Range(0, 50).Select(i =>
            RelayProtocol.SendAsync(client, RelayMessageType.Data, i, Enumerable.Repeat((byte)i, 20_000).ToArray(), gate, Ct)));
        var first = RelayProtocol.ReceiveAsync(peer, Ct);
        // Nothing may leave while the caller holds the gate.
        Assert.NotSame(first, await Task.WhenAny(first, Task.Delay(200)));
        gate.Release();
        var channels = new List<int>();
        for (var i = 0; i < 50; i++)
        {
            var frame = i == 0 ? await first : await RelayProtocol.ReceiveAsync(peer, Ct);
            // Each payload repeats its channel number (0..49 fits a byte), so interleaved writes
            // would show up as mixed bytes.
            Assert.Equal(Enumerable.Repeat((byte)frame!.ChannelId, 20_000), frame.Payload);
            channels.Add(frame.ChannelId);
        }
        await all;

        // Arrival order is not fixed. Sorting checks that every channel came exactly once.
        Assert.Equal(Enumerable.Range(0, 50), channels.Order());
    }

    [Fact]
    public async Task ReceiveAsync_ReassemblesFragments_AndGivesNullOnClose()
    {
        var (client, peer) = await ConnectAsync();
        var message = Message(RelayMessageType.Ping, 7, 3, 3);
        message[^1] = 9;

        // The split falls inside the header, so reassembly must join the header itself.
        await peer.SendAsync(message.AsMemory(0, 4), WebSocketMessageType.Binary, false, Ct);
        await peer.SendAsync(message.AsMemory(4), WebSocketMessageType.Binary, true, Ct);
        var frame = await RelayProtocol.ReceiveAsync(client, Ct);

        Assert.Equal((RelayMessageType.Ping, 7), (frame!.Type, frame.ChannelId));
        Assert.Equal(new byte[] { 0, 0, 9 }, frame.Payload);

        await peer.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, Ct);
        Assert.Null(await RelayProtocol.ReceiveAsync(client, Ct));
    }

    [Fact]
    public async Task ReceiveAsync_RejectsTextShortMislengthedAndOversizedMessages()
    {
        var (client, peer) = await ConnectAsync();

        // The header is valid here, so only the Text message type causes the rejection.
        Assert.Equal("Relay frame header missing.", await RejectedAsync(client, Message(RelayMessageType.Data, 1, 0, 0), peer, WebSocketMessageType.Text));
        // Eight bytes is one short of the header.
        Assert.Equal("Relay frame header missing.", await RejectedAsync(client, new byte[8], peer));
        Assert.Equal("Relay frame length invalid.", await RejectedAsync(client, Message(RelayMessageType.Data, 1, 4, 3), peer));
        // The declared length is 0, yet the size check fires rather than the length check.
        Assert.Equal("Relay frame too large.", await RejectedAsync(client, new byte[RelayProtocol.MaxPayload + 10], peer));
    }

    [Fact]
    public void JsonPayload_ParsesBackToAnEqualRecord()
    {
        var sent = new OperationalMessageDto("m-2", "Warning", "technician", "Ignition", "Turn the ignition on.", true, 30, "m-1",
            new DateTimeOffset(2026, 12, 13, 9, 30, 15, TimeSpan.FromHours(2)));

        var back = RelayProtocol.ParseJson<OperationalMessageDto>(RelayProtocol.JsonPayload(sent));

        Assert.Equal(sent, back);
        // DateTimeOffset equality compares only the instant, so the offset needs its own check.
        Assert.Equal(sent.SentAt.Offset, back.SentAt.Offset);
    }
}
