// Stand-in for the relay server, for local runs and tests only.
using System.Net.WebSockets;
using System.Text;
using Countdown.Core;

namespace Countdown.RelayStub;

/// <summary>One connection. Sends are serialized, since a WebSocket takes one send at a time.</summary>
internal sealed class RelayPeer
{
    private readonly WebSocket _socket;
    private readonly SemaphoreSlim _send = new(1, 1);

    public RelayPeer(WebSocket socket)
    {
        _socket = socket;
    }

    public async Task SendAsync(RelayEnvelope envelope)
    {
        var bytes = Encoding.UTF8.GetBytes(RelayMessages.ToJson(envelope));
        await _send.WaitAsync();
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            if (_socket.State == WebSocketState.Open)
            {
                await _socket.SendAsync(bytes, WebSocketMessageType.Text, true, timeout.Token);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            _send.Release();
        }
    }

    /// <summary>Returns one whole text message, or null once the peer closes.</summary>
    public async Task<string?> ReceiveAsync(CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await _socket.ReceiveAsync(buffer.AsMemory(), token);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                return Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            }
        }
    }
}
