/*
 * Runs the relay worker and a smoke client against real WebSocket servers on loopback ports. The
 * first test starts the stub relay, connects a RelayWorker as host, and drives a controller over a
 * ClientWebSocket. The worker queues work for the UI thread, so the test loop drains Ui until the
 * controller task finishes. The second test hosts its own endpoint that stays silent on the first
 * connection, showing that Smoke.DriveAsync reconnects and completes. The module initializer keeps
 * saved settings out of the real home folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Text;
using Countdown.Audio;
using Countdown.Core;
using Countdown.Native;
using Countdown.RelayStub;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Countdown.Tests;

public sealed class RelayWorkerTests
{
    private const string Phone = "13800138000";

    /// <summary>Runs before DataDir is first read, so relay.json and sound.json land in a temp folder.</summary>
    [ModuleInitializer]
    internal static void UseTempHome()
    {
        // An existing COUNTDOWN_HOME is left alone, so a run can point tests at a chosen folder;
        // otherwise each run gets a fresh temp directory.
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("COUNTDOWN_HOME")))
        {
            Environment.SetEnvironmentVariable("COUNTDOWN_HOME", Directory.CreateTempSubdirectory("countdown-home").FullName);
        }
    }

    [Fact]
    public async Task ControllerCommandComesBackAsAckWithSnapshot()
    {
        var port = FreePort();
        var relay = RelayServer.Build(port);
        await relay.StartAsync();
        try
        {
            using var engine = new CountdownEngine();
            var file = new RelayFile { Url = $"ws://127.0.0.1:{port}/relay", PairingCode = Phone };
            var statuses = new List<string>();
            // The last delegate supplies the background theme, which comes back as dark in the ack
            // snapshot; the other callbacks are fixed stubs.
            using var worker = new RelayWorker(
                new CountdownCommander(engine),
                new SoundSwitchCommander(SoundProfile.CreateDefault()),
                file,
                () => true,
                _ => (false, "unknown_command"),
                () => "dark");
            worker.Status += statuses.Add;
            worker.Start();

            // The controller runs on the thread pool so this loop stays free to run the worker's
            // queued UI actions; without draining, queued work would not run.
            var controller = Task.Run(() => ControlAsync(port));
            // The test stands in for the UI thread and drains what the worker queues.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!controller.IsCompleted && DateTime.UtcNow < deadline)
            {
                Ui.Drain();
                await Task.Delay(5);
            }
            var (start, forbidden) = await controller;

            Assert.True(start.Accepted);
            Assert.Equal("running", start.Snapshot!.Phase);
            Assert.Equal("dark", start.Snapshot.BgTheme);
            Assert.Equal(CountdownPhase.Running, engine.Snapshot.Phase);
            Assert.False(forbidden.Accepted);
            Assert.Equal("client_authoritative", forbidden.ErrorCode);
            Assert.Contains("已连接", statuses);
            // The worker writes a host key into the RelayFile it was given, so the file object
            // also serves as an output.
            Assert.False(string.IsNullOrEmpty(file.HostKey));
        }
        finally
        {
            await relay.DisposeAsync();
        }
    }

    [Fact]
    public async Task SmokeRetriesWhenTheFirstHelloGoesUnanswered()
    {
        var port = FreePort();
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        await using var relay = builder.Build();
        relay.UseWebSockets();
        var connections = 0;
        var received = new List<string>();
        relay.Map("/relay", async context =>
        {
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            // The first connection's hello is never answered; a later one gets a snapshot.
            var answer = Interlocked.Increment(ref connections) > 1;
            var buffer = new byte[16 * 1024];
            try
            {
                while (true)
                {
                    var result = await socket.ReceiveAsync(buffer.AsMemory(), context.RequestAborted);
                    if (result.MessageType == WebSocketMessageType.Close) return;
                    var text = Encoding.UTF8.GetString(buffer, 0, result.Count);
                    lock (received) received.Add(text);
                    // A plain substring match on the raw frame, so any frame containing the quoted
                    // word hello gets a bare snapshot back.
                    if (answer && text.Contains("\"hello\""))
                    {
                        await socket.SendAsync(Encoding.UTF8.GetBytes(RelayMessages.ToJson(new RelayEnvelope { Type = "snapshot" })),
                            WebSocketMessageType.Text, true, context.RequestAborted);
                    }
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException)
            {
            }
        });
        await relay.StartAsync();

        var ok = await Smoke.DriveAsync($"ws://127.0.0.1:{port}/relay", Phone, CancellationToken.None);

        Assert.True(ok);
        // Two or more connections prove the smoke client gave up on the silent socket and
        // reconnected. The desktop-smoke-3 text shows it then went on through its later steps.
        Assert.True(connections >= 2);
        lock (received) Assert.Contains(received, text => text.Contains("desktop-smoke-3"));
    }

    private static async Task<(RelayEnvelope Start, RelayEnvelope Forbidden)> ControlAsync(int port)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/relay"), timeout.Token);
        // The controller sends hello with an empty snapshot and waits for the host's snapshot
        // before sending any command.
        await SendAsync(socket, RelayMessages.Hello(Phone, new AuthoritativeSnapshot(), "controller"), timeout.Token);
        // A snapshot from the host shows it is online.
        await ReceiveAsync(socket, e => e.Type == "snapshot", timeout.Token);
        // The fresh engine is not running, so the host resolves startOrPause to start and the ack
        // snapshot shows running.
        await SendAsync(socket, RelayMessages.Command(
            new CommandMessage { Id = "t-1", PairingId = Phone, Action = "start_or_pause", Source = "test" },
            CancellationToken.None), timeout.Token);
        var start = await ReceiveAsync(socket, e => e.Type == "ack" && e.CommandId == "t-1", timeout.Token);
        // Built directly as an envelope to send a kind the host must refuse with
        // client_authoritative.
        await SendAsync(socket, new RelayEnvelope
        {
            Type = "command",
            SessionId = Phone,
            CommandId = "t-2",
            Command = new ControlCommand { Kind = "setRemaining", DurationMilliseconds = 1 },
        }, timeout.Token);
        var forbidden = await ReceiveAsync(socket, e => e.Type == "ack" && e.CommandId == "t-2", timeout.Token);
        return (start, forbidden);
    }

    private static Task SendAsync(ClientWebSocket socket, RelayEnvelope envelope, CancellationToken token) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(RelayMessages.ToJson(envelope)), WebSocketMessageType.Text, true, token);

    private static async Task<RelayEnvelope> ReceiveAsync(ClientWebSocket socket, Func<RelayEnvelope, bool> wanted, CancellationToken token)
    {
        // Each receive is parsed on its own. Frames that fail to parse or fail the predicate are
        // skipped until a match arrives or the token cancels.
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), token);
            // A close from the server fails the test at once instead of looping on empty reads.
            Assert.NotEqual(WebSocketMessageType.Close, result.MessageType);
            if (RelayMessages.TryParse(Encoding.UTF8.GetString(buffer, 0, result.Count), out var envelope, out _)
                && wanted(envelope!))
            {
                return envelope!;
            }
        }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port; stopping the listener releases it so the
    /// server can bind it next.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
