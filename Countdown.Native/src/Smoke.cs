/*
 * Drives a relay server over WebSocket for automated checks. DriveAsync connects as a controller,
 * sends a hello carrying an idle ten-minute snapshot, waits for one reply and then pushes three
 * countdown commands. ProbeWssAsync makes one connection and prints the reply as a quick
 * connectivity test. Both send through SendAsync, which serializes an envelope into one UTF-8 text
 * frame. Both read through ReceiveAsync, which reassembles one message and parses it, returning
 * null when the server closed or sent something unparseable.
 */
using System.Net.WebSockets;
using System.Text;
using Countdown.Core;

namespace Countdown.Native;

internal static class Smoke
{
    public static async Task<bool> DriveAsync(string url, string phone, CancellationToken cancellationToken)
    {
        // Whole attempts are retried for up to 30 seconds overall, and each attempt gets its own
        // 8-second limit linked to the caller's token.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30.0);
        while (DateTime.UtcNow < deadline && !cancellationToken.IsCancellationRequested)
        {
            try
            {
                using ClientWebSocket socket = new();
                using CancellationTokenSource attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attempt.CancelAfter(TimeSpan.FromSeconds(8.0));
                await socket.ConnectAsync(new Uri(url), attempt.Token).ConfigureAwait(false);
                await SendAsync(socket, RelayMessages.Hello(phone, EmptySnapshot(), "controller"), attempt.Token).ConfigureAwait(false);
                // A close frame or an unparseable reply counts as a failed handshake, so the loop
                // waits 250 ms and opens a fresh socket.
                if (await ReceiveAsync(socket, attempt.Token).ConfigureAwait(false) is null)
                {
                    await Task.Delay(250, cancellationToken);
                    continue;
                }

                var commands = new[]
                {
                    new CommandMessage { Id = "desktop-smoke-1", PairingId = phone, Action = "set_10_minutes", Source = "desktop-smoke" },
                    new CommandMessage { Id = "desktop-smoke-2", PairingId = phone, Action = "start_or_pause", Source = "desktop-smoke" },
                    new CommandMessage { Id = "desktop-smoke-3", PairingId = phone, Action = "reset", Source = "desktop-smoke" },
                };
                // Commands go out 350 ms apart and no replies are read, so success means only that
                // all three sends completed.
                foreach (CommandMessage command in commands)
                {
                    await SendAsync(socket, RelayMessages.Command(command, CancellationToken.None), attempt.Token).ConfigureAwait(false);
                    await Task.Delay(350, cancellationToken);
                }
                return true;
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // The filter catches everything except a cancellation caused by the caller, so an
                // attempt that hits its own 8-second timeout is logged and retried rather than
                // ending the loop.
                AppLog.Write("smoke", exception.ToString());
                await Task.Delay(250, cancellationToken);
            }
        }
        return false;
    }

    /// <summary>
    /// Returns a process exit code: 0 when a reply with a non-blank type arrives, 1 otherwise.
    /// Connection failures and the 10-second timeout are not caught here.
    /// </summary>
    public static async Task<int> ProbeWssAsync(string url)
    {
        using ClientWebSocket socket = new();
        using CancellationTokenSource timeout = new(TimeSpan.FromSeconds(10.0));
        await socket.ConnectAsync(new Uri(url), timeout.Token).ConfigureAwait(false);
        await SendAsync(
            socket,
            RelayMessages.Hello("19900000000", EmptySnapshot(), "controller"),
            timeout.Token).ConfigureAwait(false);
        RelayEnvelope? response = await ReceiveAsync(socket, timeout.Token).ConfigureAwait(false);
        if (response is null || string.IsNullOrWhiteSpace(response.Type))
        {
            Console.Error.WriteLine("wss-fail");
            return 1;
        }
        Console.WriteLine(
            $"wss-ok {response.Type} accepted={response.Accepted} error={response.ErrorCode}");
        return 0;
    }

    /// <summary>
    /// Ten minutes in milliseconds is 10 × 60 × 1000 = 600000, which matches the 10:00 display of
    /// an idle timer.
    /// </summary>
    private static AuthoritativeSnapshot EmptySnapshot() => new()
    {
        Sequence = 1,
        Source = "client",
        ClientAuthoritative = true,
        Phase = "idle",
        Display = "10:00",
        PhaseText = "未开始",
        RemainingMilliseconds = 10 * 60 * 1000,
        ConfiguredDurationMilliseconds = 10 * 60 * 1000,
    };

    private static async Task SendAsync(ClientWebSocket socket, RelayEnvelope envelope,
        CancellationToken cancellationToken)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(RelayMessages.ToJson(envelope));
        await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<RelayEnvelope?> ReceiveAsync(ClientWebSocket socket,
        CancellationToken cancellationToken)
    {
        // Fragments are appended to the stream until EndOfMessage, so a message larger than the 16
        // KB buffer still arrives whole.
        byte[] buffer = new byte[16 * 1024];
        using MemoryStream stream = new();
        while (true)
        {
            WebSocketReceiveResult result =
                await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close)
            {
                return null;
            }
            stream.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
            {
                // GetBuffer can be longer than the data written, so only Length bytes are decoded.
                return RelayMessages.TryParse(Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length),
                    out RelayEnvelope? envelope, out _)
                    ? envelope
                    : null;
            }
        }
    }
}
