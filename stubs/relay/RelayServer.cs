// Stand-in for the relay server, for local runs and tests only.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using Countdown.Core;

namespace Countdown.RelayStub;

/// <summary>
/// One WebSocket endpoint at /relay. A hello joins a session as its host or as a controller;
/// controllers' envelopes go to the host, and the host's acks and snapshots go to the controllers.
/// </summary>
public static class RelayServer
{
    public static WebApplication Build(int port)
    {
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var sessions = new ConcurrentDictionary<string, RelaySession>(StringComparer.Ordinal);
        app.UseWebSockets();
        app.Map("/relay", context => ServeAsync(context, sessions, app.Lifetime.ApplicationStopping));
        return app;
    }

    private static async Task ServeAsync(HttpContext context, ConcurrentDictionary<string, RelaySession> sessions, CancellationToken stopping)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var peer = new RelayPeer(socket);
        RelaySession? session = null;
        // Stopping the relay drops every connection at once, as a real outage would.
        using var closing = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, stopping);
        try
        {
            while (await peer.ReceiveAsync(closing.Token) is { } text)
            {
                if (!RelayMessages.TryParse(text, out var envelope, out var error) || envelope is null)
                {
                    await peer.SendAsync(Refusal(session?.Id, null, error ?? "invalid_argument"));
                    continue;
                }

                if (Is(envelope.Type, "hello"))
                {
                    session?.Leave(peer);
                    session = null;
                    if (string.IsNullOrWhiteSpace(envelope.SessionId))
                    {
                        await peer.SendAsync(Refusal(null, envelope.CommandId, "invalid_argument"));
                        continue;
                    }
                    session = sessions.GetOrAdd(envelope.SessionId.Trim(), id => new RelaySession(id));
                    if (Is(envelope.Role, "host"))
                    {
                        var reply = session.JoinHost(peer, envelope.HostKey);
                        Console.WriteLine($"{session.Id} host {(reply.Accepted == true ? "joined" : "refused")} ({envelope.ClientVersion})");
                        await peer.SendAsync(reply);
                        if (reply.Accepted != true) session = null;
                    }
                    else
                    {
                        Console.WriteLine($"{session.Id} controller joined");
                        await session.JoinControllerAsync(peer);
                    }
                    continue;
                }

                if (session is null)
                {
                    await peer.SendAsync(Refusal(null, envelope.CommandId, "hello_required"));
                    continue;
                }

                if (Is(envelope.Type, "ping"))
                {
                    await peer.SendAsync(new RelayEnvelope { Type = "pong", SessionId = session.Id });
                    continue;
                }

                Console.WriteLine(string.Join(' ', new[]
                {
                    session.Id, envelope.Type, envelope.Command?.Kind, envelope.CommandId,
                    envelope.Accepted is { } accepted ? (accepted ? "accepted" : "rejected " + envelope.ErrorCode) : null,
                }.Where(part => !string.IsNullOrEmpty(part))));
                await session.ForwardAsync(peer, envelope);
            }
        }
        catch (WebSocketException)
        {
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            session?.Leave(peer);
        }

        if (socket.State == WebSocketState.CloseReceived)
        {
            try
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
        }
    }

    internal static RelayEnvelope Refusal(string? sessionId, string? commandId, string errorCode) => new()
    {
        Type = "ack",
        SessionId = sessionId,
        CommandId = commandId,
        Accepted = false,
        ErrorCode = errorCode,
    };

    internal static bool Is(string? actual, string expected) =>
        string.Equals(actual?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
