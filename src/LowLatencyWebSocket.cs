/*
 * Creates a WebSocket client together with an HTTP message invoker whose handler opens its own TCP
 * connections with Nagle's algorithm disabled and no proxy. The handler only takes effect when
 * that invoker is supplied at connect time, so both are returned as a pair.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;

namespace MinoNex.Core;

public static class LowLatencyWebSocket
{
    public static (ClientWebSocket, HttpMessageInvoker) Create()
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.Zero,
            UseProxy = false,
            ConnectCallback = async (context, ct) =>
            {
                // Every resolved address is tried in order, and the first socket that connects
                // wins.
                var addresses = await Dns.GetHostAddressesAsync(context.DnsEndPoint.Host, ct).ConfigureAwait(false);
                Exception? last = null;
                foreach (var address in addresses)
                {
                    var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp)
                    {
                        NoDelay = true
                    };
                    try
                    {
                        await socket.ConnectAsync(new IPEndPoint(address, context.DnsEndPoint.Port), ct).ConfigureAwait(false);
                        // The stream owns the socket, so disposing the stream closes the
                        // connection.
                        return new NetworkStream(socket, ownsSocket: true);
                    }
                    catch (Exception ex)
                    {
                        last = ex;
                        socket.Dispose();
                    }
                }

                // If no address connects, the last socket error code is rethrown. An empty address
                // list, or a last failure that was not a SocketException, becomes HostUnreachable.
                throw new SocketException((int)((last as SocketException)?.SocketErrorCode ?? SocketError.HostUnreachable));
            }
        };

        // Disposing the invoker also disposes the handler.
        return (new ClientWebSocket(), new HttpMessageInvoker(handler, disposeHandler: true));
    }
}
