// Part of the stand-ins for the hub and the marketplace (stubs/Hub, stubs/Marketplace): one text
// websocket peer, with whole frames in and one send at a time out.
using System.Net.WebSockets;
using System.Text;

namespace Stubs;

public class WsPeer
{
    private readonly WebSocket socket;
    private readonly SemaphoreSlim sending = new(1, 1);

    public WsPeer(WebSocket socket) { this.socket = socket; }

    public async Task Send(string text)
    {
        await sending.WaitAsync();
        try
        {
            await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>Hands each text frame to onText until the other side closes or the server stops.</summary>
    public async Task Run(Func<string, Task> onText, CancellationToken stopping)
    {
        var buffer = new byte[64 * 1024];
        var frame = new MemoryStream();
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var result = await socket.ReceiveAsync(buffer, stopping);
                if (result.MessageType == WebSocketMessageType.Close) break;
                frame.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(frame.ToArray());
                frame.SetLength(0);
                await onText(text);
            }
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch (Exception e) when (e is OperationCanceledException || e is WebSocketException)
        {
            socket.Abort();
        }
    }
}
