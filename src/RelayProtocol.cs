/*
 * Frames relay traffic as binary WebSocket messages with a 9-byte header: type byte, big-endian
 * channel id, big-endian payload length, then the payload. SendAsync writes one whole frame per
 * message, with sends serialized through a shared semaphore. ReceiveAsync reassembles fragments
 * and validates the header.
 */
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Text.Json;

namespace MinoNex.Core;

public enum RelayMessageType : byte
{
    VehicleInfo = 1,
    OpenTcp = 2,
    Data = 3,
    CloseTcp = 4,
    Ping = 5,
    Pong = 6,
    Error = 7,
    Status = 8,
    OperationalMessage = 9,
    RelayProbeRequest = 10,
    RelayProbeResponse = 11
}

public sealed record RelayFrame(RelayMessageType Type, int ChannelId, byte[] Payload);

public static class RelayProtocol
{
    /// <summary>
    /// The 2 MiB cap is enforced on both send and receive.
    /// </summary>
    public const int MaxPayload = 1024 * 1024 * 2;
    private const int HeaderSize = 1 + 4 + 4;

    public static byte[] JsonPayload<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value);

    /// <summary>
    /// A JSON "null" payload still yields null here.
    /// </summary>
    public static T ParseJson<T>(byte[] payload) => JsonSerializer.Deserialize<T>(payload)!;

    public static async Task SendAsync(
        WebSocket socket,
        RelayMessageType type,
        int channelId,
        ReadOnlyMemory<byte> payload,
        SemaphoreSlim sendGate,
        CancellationToken ct)
    {
        if (payload.Length > MaxPayload)
            throw new InvalidOperationException("Relay payload too large.");

        // The frame is built before the gate is taken, so the lock covers only the network send.
        var buffer = new byte[HeaderSize + payload.Length];
        buffer[0] = (byte)type;
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(1, 4), channelId);
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(5, 4), payload.Length);
        payload.Span.CopyTo(buffer.AsSpan(HeaderSize));

        // A WebSocket allows one outstanding send, so every sender on a socket must share the same
        // gate.
        await sendGate.WaitAsync(ct);
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Binary, true, ct);
        }
        finally
        {
            sendGate.Release();
        }
    }

    public static async Task<RelayFrame?> ReceiveAsync(WebSocket socket, CancellationToken ct)
    {
        using var ms = new MemoryStream();
        var temp = new byte[64 * 1024];
        WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(new ArraySegment<byte>(temp), ct);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            // Non-binary fragments are skipped, but `continue` still reaches the EndOfMessage
            // check.
            if (result.MessageType != WebSocketMessageType.Binary)
                continue;
            ms.Write(temp, 0, result.Count);
            // This is checked per chunk, so an oversized message fails once the buffer exceeds
            // 2,097,161 bytes, before the rest is buffered.
            if (ms.Length > MaxPayload + HeaderSize)
                throw new InvalidDataException("Relay frame too large.");
        }
        while (!result.EndOfMessage);

        var bytes = ms.ToArray();
        if (bytes.Length < HeaderSize)
            throw new InvalidDataException("Relay frame header missing.");

        // The type byte is not range-checked, so unknown values pass through.
        var type = (RelayMessageType)bytes[0];
        var channelId = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(1, 4));
        var len = BinaryPrimitives.ReadInt32BigEndian(bytes.AsSpan(5, 4));
        // Example: a 14-byte message needs a declared length of exactly 5.
        if (len < 0 || len != bytes.Length - HeaderSize)
            throw new InvalidDataException("Relay frame length invalid.");

        return new RelayFrame(type, channelId, bytes.AsSpan(HeaderSize, len).ToArray());
    }
}
