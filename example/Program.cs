/*
 * Runs one round trip of the relay protocol in one process: a background task accepts a WebSocket
 * through HttpListener and plays the relay, while the main flow connects a LowLatencyWebSocket
 * client, sends a VehicleInfo frame, reads the Status reply and closes. Both sides share the port
 * and the 30-second token.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using MinoNex.Core;

using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
var ct = cts.Token;

// The relay's side is played by HttpListener on a loopback port that is free at run time.
var probe = new TcpListener(IPAddress.Loopback, 0);
probe.Start();
var port = ((IPEndPoint)probe.LocalEndpoint).Port;
// Stopping the probe frees the chosen port so HttpListener can bind it.
probe.Stop();

using var listener = new HttpListener();
listener.Prefixes.Add($"http://localhost:{port}/");
listener.Start();

var peer = Task.Run(async () =>
{
    var context = await listener.GetContextAsync();
    using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
    using var gate = new SemaphoreSlim(1);
    var frame = await RelayProtocol.ReceiveAsync(socket, ct);
    var info = RelayProtocol.ParseJson<VehicleInfoDto>(frame!.Payload);
    Console.WriteLine($"peer received {frame.Type} on channel {frame.ChannelId}: VIN {info.Vin}, vehicle at {info.VehicleIp}");
    // Replying on the received channel ID means the client sees channel 1 again.
    await RelayProtocol.SendAsync(socket, RelayMessageType.Status, frame.ChannelId, Encoding.UTF8.GetBytes("vehicle registered"), gate, ct);

    // Null means the client started the close; the answer lets the client's CloseAsync finish.
    if (await RelayProtocol.ReceiveAsync(socket, ct) is null)
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, ct);
});

// The invoker from Create is needed by ConnectAsync, and the nested usings dispose the client
// before it.
var (client, invoker) = LowLatencyWebSocket.Create();
using (invoker)
using (client)
{
    await client.ConnectAsync(new Uri($"ws://localhost:{port}/"), invoker, ct);
    using var gate = new SemaphoreSlim(1);
    var info = new VehicleInfoDto("WVWZZZ1JZXW000001", "192.168.0.10", Convert.ToBase64String([0x01, 0x02, 0x03]));
    await RelayProtocol.SendAsync(client, RelayMessageType.VehicleInfo, 1, RelayProtocol.JsonPayload(info), gate, ct);

    var answer = await RelayProtocol.ReceiveAsync(client, ct);
    Console.WriteLine($"client received {answer!.Type} on channel {answer.ChannelId}: {Encoding.UTF8.GetString(answer.Payload)}");

    await client.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", ct);
    // Awaiting the peer lets its close reply finish and surfaces any exception it threw.
    await peer;
    Console.WriteLine($"closed: {client.CloseStatus}");
}
