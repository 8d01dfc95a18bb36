// Stand-in for the product's session client library (Velletra.Comm.Comm.LiveApi): the raw websocket the session client speaks through.
using System;
using System.IO;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace Velletra.Comm.Comm.LiveApi
{
    // One binary message per frame. ReceiveAsync returns null once the peer closed the socket.
    public interface ISessionWebsocketRaw : IDisposable
    {
        Task ConnectAsync(Uri uri, CancellationToken cancel);
        Task SendAsync(byte[] message, CancellationToken cancel);
        Task<byte[]> ReceiveAsync(CancellationToken cancel);
        Task CloseAsync();
    }

    public class ClientWebSocketRaw : ISessionWebsocketRaw
    {
        private readonly ClientWebSocket socket = new ClientWebSocket();

        public Task ConnectAsync(Uri uri, CancellationToken cancel) => socket.ConnectAsync(uri, cancel);

        public Task SendAsync(byte[] message, CancellationToken cancel) =>
            socket.SendAsync(new ArraySegment<byte>(message), WebSocketMessageType.Binary, true, cancel);

        public Task<byte[]> ReceiveAsync(CancellationToken cancel) => WebSocketFrames.ReceiveMessageAsync(socket, cancel);

        public async Task CloseAsync()
        {
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                try
                {
                    await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
                }
                catch (Exception)
                {
                    socket.Abort();
                }
            }
        }

        public void Dispose() => socket.Dispose();
    }

    internal static class WebSocketFrames
    {
        // Reads one whole message (all its fragments); null when the socket was closed.
        public static async Task<byte[]> ReceiveMessageAsync(WebSocket socket, CancellationToken cancel)
        {
            var buffer = new byte[16384];
            using var ms = new MemoryStream();
            while (true)
            {
                var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancel);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                ms.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                {
                    return ms.ToArray();
                }
            }
        }
    }
}
