/*
 * Maintains a WebSocket session with the relay for the paired code and reconnects two seconds
 * after each drop until cancelled. Start and Update call Restart, which cancels any earlier run
 * and launches RunAsync. Each connection first queues a hello. SendAsync then drains a channel
 * while ReceiveAsync reads frames, and the connection ends when either one stops. Every received
 * envelope is handed to Reply on the UI thread, which applies commands through the countdown,
 * sound or overlay handlers and returns an ack or snapshot for the same queue. NotifyLocal and
 * PublishOverlay share _outbox and _session, and they push local snapshots only while a connection
 * is open.
 */
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;
using Countdown.Audio;
using Countdown.Core;

namespace Countdown.Native;

/// <summary>
/// Keeps the host's connection to the relay. Envelopes are handled and the outbox is touched on
/// the UI thread only; the socket work runs on the thread pool, so the UI thread never waits on it.
/// </summary>
internal sealed class RelayWorker : IDisposable
{
    /// <summary>
    /// Wait before the next attempt, used after failures and after connections that closed
    /// normally.
    /// </summary>
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

    private readonly CountdownCommander _commander;
    private readonly SoundSwitchCommander _sound;
    /// <summary>
    /// These three callbacks are read on the UI thread each time a snapshot is decorated or a
    /// command that is neither countdown nor sound arrives.
    /// </summary>
    private readonly Func<bool> _overlayShown;
    private readonly Func<ControlCommand, (bool ok, string? error)> _applyOverlay;
    private readonly Func<string> _theme;
    /// <summary>
    /// Replaced by Update and changed by Reply when a new host key is adopted; each run keeps its
    /// own copy of the URL.
    /// </summary>
    private RelayFile _file;
    /// <summary>
    /// One source per run; Restart and Dispose cancel it, which ends the retry loop and any open
    /// connection.
    /// </summary>
    private CancellationTokenSource? _run;
    /// <summary>
    /// Normalized pairing code of the current run, or empty when there is none; it stamps the
    /// snapshots pushed by NotifyLocal and PublishOverlay.
    /// </summary>
    private string _session = string.Empty;
    /// <summary>
    /// Writer of the open connection's queue. It is set only on the UI thread after the hello is
    /// queued and cleared when the connection drops or the run restarts; while it is null, local
    /// snapshots are dropped.
    /// </summary>
    private ChannelWriter<RelayEnvelope>? _outbox;
    private bool _disposed;

    public RelayWorker(
        CountdownCommander commander,
        SoundSwitchCommander sound,
        RelayFile relayFile,
        Func<bool> overlayShown,
        Func<ControlCommand, (bool ok, string? error)> applyOverlay,
        Func<string> theme)
    {
        _commander = commander ?? throw new ArgumentNullException(nameof(commander));
        _sound = sound ?? throw new ArgumentNullException(nameof(sound));
        _file = relayFile ?? throw new ArgumentNullException(nameof(relayFile));
        _overlayShown = overlayShown;
        _applyOverlay = applyOverlay;
        _theme = theme;
    }

    /// <summary>
    /// Called on the UI thread after a remote setEndText command is accepted.
    /// </summary>
    public Action? EndTextChanged { get; set; }

    /// <summary>
    /// Called on the UI thread after a remote setEndAnim command is accepted.
    /// </summary>
    public Action? EndAnimChanged { get; set; }

    /// <summary>Raised on the UI thread with a line for the bind window.</summary>
    public event Action<string>? Status;

    /// <summary>
    /// Connects with the file given to the constructor; if that file is disabled or its code is
    /// invalid, it only reports the not-connected status.
    /// </summary>
    public void Start()
    {
        Restart();
    }

    /// <summary>
    /// The file is saved before the restart, so the new settings persist even if the connection
    /// then fails.
    /// </summary>
    public void Update(RelayFile file)
    {
        _file = file ?? throw new ArgumentNullException(nameof(file));
        JsonFiles.SaveRelay(_file);
        Restart();
    }

    /// <summary>Called on the UI thread; enteringEnd rides along as the snapshot's reachedZero.</summary>
    public void NotifyLocal(CountdownSnapshot snap, bool enteringEnd)
    {
        // Copied once because a dropped connection can null the field. TryWrite fails only after
        // the queue is completed, and then the snapshot is simply dropped.
        var outbox = _outbox;
        if (outbox is null) return;
        outbox.TryWrite(RelayMessages.SnapshotMessage(_session, Decorate(_commander.Capture(snap, enteringEnd))));
    }

    /// <summary>
    /// Sends the commander's current state with fresh overlay and theme fields, so controllers see
    /// changes made on this machine.
    /// </summary>
    public void PublishOverlay()
    {
        var outbox = _outbox;
        if (outbox is null) return;
        outbox.TryWrite(RelayMessages.SnapshotMessage(_session, Current()));
    }

    public void Dispose()
    {
        // Set first so that a later Start or Update does nothing; cancelling the run then ends the
        // retry loop and the open socket.
        _disposed = true;
        _outbox = null;
        _run?.Cancel();
    }

    private void Restart()
    {
        if (_disposed) return;
        // Ending the old run first means only one loop owns a socket; that loop's pending
        // callbacks see their cancelled token and stop.
        _run?.Cancel();
        _run = null;
        _outbox = null;
        // Only an enabled file with a valid pairing code connects; the code is the session.
        if (!_file.Enabled || !PairingCodes.TryNormalize(_file.PairingCode, out var code))
        {
            _session = string.Empty;
            Status?.Invoke("尚未连接");
            return;
        }

        // The URL and code are captured here, so a later Update affects only the next run.
        _session = code;
        var run = new CancellationTokenSource();
        _run = run;
        var url = _file.Url;
        // Started on the thread pool and not awaited; RunAsync catches its own exceptions.
        _ = Task.Run(() => RunAsync(url, code, run.Token));
    }

    private async Task RunAsync(string url, string code, CancellationToken token)
    {
        Report("正在连接…", token);
        // A relay that stays down is logged once, not on every retry.
        string? lastError = null;
        while (!token.IsCancellationRequested)
        {
            try
            {
                // A new socket per attempt, because a closed ClientWebSocket cannot connect again.
                using var socket = new ClientWebSocket();
                await socket.ConnectAsync(new Uri(url), token).ConfigureAwait(false);
                // SingleReader because only SendAsync reads. Being unbounded, TryWrite succeeds
                // until the writer is completed.
                var queue = Channel.CreateUnbounded<RelayEnvelope>(
                    new UnboundedChannelOptions { SingleReader = true });
                // The hello is built on the UI thread with the stored host key and the overlay
                // state, and queued before the outbox opens, so it goes out first.
                var opened = await Ui.InvokeAsync(() =>
                {
                    // Restart may cancel between the connect and this callback; returning false
                    // leaves the loop without exposing the queue.
                    if (token.IsCancellationRequested) return false;
                    queue.Writer.TryWrite(RelayMessages.Hello(
                        code,
                        Current(),
                        "host",
                        _file.HostKey,
                        InstalledVersion.Current()));
                    _outbox = queue.Writer;
                    Status?.Invoke("已连接");
                    return true;
                }).WaitAsync(token).ConfigureAwait(false);
                if (!opened) break;
                // A successful connection resets the log suppression, so the next failure is
                // logged even if its message repeats.
                lastError = null;
                // Cancelling this link stops only this connection's send and receive and leaves
                // the run token to the retry loop.
                using var link = CancellationTokenSource.CreateLinkedTokenSource(token);
                var sending = SendAsync(socket, queue.Reader, link.Token);
                var receiving = ReceiveAsync(socket, code, queue.Writer, link.Token);
                // Either side ending, whether by a close frame, a socket error or cancellation,
                // ends the connection.
                await Task.WhenAny(sending, receiving).ConfigureAwait(false);
                // Cleared only if it is still this queue, so a newer connection's writer is never
                // removed.
                Ui.Post(() =>
                {
                    if (_outbox == queue.Writer)
                    {
                        _outbox = null;
                    }
                });
                // Completing the writer ends SendAsync's loop and makes further NotifyLocal writes
                // fail; cancelling the link ends ReceiveAsync.
                queue.Writer.TryComplete();
                link.Cancel();
                try
                {
                    // Cancellation is expected here. Any other fault from either task reaches the
                    // outer catch and is logged.
                    await Task.WhenAll(sending, receiving).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                // Only cancellation of the run token ends the loop; other cancellations count as
                // failures and are retried.
                break;
            }
            catch (Exception ex)
            {
                // Example: with the relay down, the first refusal is logged, each identical
                // refusal two seconds later is not, and a different message is logged again.
                if (ex.Message != lastError)
                {
                    AppLog.Write("relay", ex.Message);
                }
                lastError = ex.Message;
            }

            // Reached after every connection ends, so a clean close also waits RetryDelay before
            // reconnecting.
            if (token.IsCancellationRequested) break;
            Report("连接已断开，正在重试…", token);
            try
            {
                await Task.Delay(RetryDelay, token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    private static async Task SendAsync(ClientWebSocket socket, ChannelReader<RelayEnvelope> queue, CancellationToken token)
    {
        // The loop ends when the writer is completed and throws when the token is cancelled.
        await foreach (var envelope in queue.ReadAllAsync(token).ConfigureAwait(false))
        {
            var bytes = Encoding.UTF8.GetBytes(RelayMessages.ToJson(envelope));
            // Each envelope goes out as one complete text message.
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token).ConfigureAwait(false);
        }
    }

    private async Task ReceiveAsync(ClientWebSocket socket, string code, ChannelWriter<RelayEnvelope> queue, CancellationToken token)
    {
        // Messages longer than 16 KiB arrive over several reads and are joined in message; for
        // example, 40 KiB comes as 16, 16 and 8 KiB, with EndOfMessage set only on the last read.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(), token).ConfigureAwait(false);
            // A close frame ends the receive loop normally, which ends the connection through
            // WhenAny.
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            // GetBuffer avoids a copy, but only the first Length bytes are valid; SetLength(0)
            // then reuses the stream for the next message.
            var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
            message.SetLength(0);
            // One envelope at a time, so commands apply in the order they arrive.
            var reply = await Ui.InvokeAsync(() => Reply(text, code, token)).WaitAsync(token).ConfigureAwait(false);
            // Null means the connection was cancelled or the envelope needs no answer. Otherwise
            // the reply is queued behind anything already waiting, such as local snapshots.
            if (reply is not null)
            {
                queue.TryWrite(reply);
            }
        }
    }

    /// <summary>Runs on the UI thread. Returns the envelope to send back, or null for none.</summary>
    private RelayEnvelope? Reply(string text, string code, CancellationToken token)
    {
        // A connection that was replaced gets no reply and applies nothing.
        if (token.IsCancellationRequested) return null;
        // Unparseable text is answered with an empty command id and the parser's error, together
        // with the current snapshot.
        if (!RelayMessages.TryParse(text, out var envelope, out var error) || envelope is null)
        {
            return RelayMessages.Ack(code, string.Empty, new CommandExecution(false, error, Current()));
        }

        // A new non-blank host key is adopted and saved, but only when the run's code matches the
        // stored pairing code character for character.
        if (!string.IsNullOrWhiteSpace(envelope.HostKey)
            && !string.Equals(envelope.HostKey, _file.HostKey, StringComparison.Ordinal)
            && string.Equals(code, _file.PairingCode, StringComparison.Ordinal))
        {
            _file.HostKey = envelope.HostKey;
            JsonFiles.SaveRelay(_file);
        }

        // A controller cannot know whether the countdown runs, so the toggle is settled here.
        if (envelope.Command is { } toggle && ControlCommands.Is(toggle.Kind, "startOrPause"))
        {
            // Example: phase running becomes pause, paused becomes resume, and any other phase
            // becomes start, so Classify sees a concrete kind.
            toggle.Kind = _commander.Publish().Phase switch
            {
                "running" => "pause",
                "paused" => "resume",
                _ => "start",
            };
        }

        // A missing id is sent back as an empty string.
        var commandId = envelope.CommandId ?? string.Empty;
        switch (RelayMessages.Classify(envelope))
        {
            case InboundDisposition.ApplyCommand:
                return RelayMessages.Ack(code, commandId, Execute(envelope.Command!));
            case InboundDisposition.ReplyWithSnapshot:
                return RelayMessages.SnapshotMessage(code, Current());
            case InboundDisposition.ReplyPong:
                // The pong is built here, carrying version 1 and the session code.
                return new RelayEnvelope { Version = 1, Type = "pong", SessionId = code };
            case InboundDisposition.Reject:
                return RelayMessages.Ack(code, commandId, new CommandExecution(false, Why(envelope), Current()));
            default:
                // Any other disposition gets no reply.
                return null;
        }
    }

    /// <summary>
    /// Routes by kind: countdown kinds go to the commander, sound kinds to the sound commander, and
    /// everything else to the overlay callback.
    /// </summary>
    private CommandExecution Execute(ControlCommand command)
    {
        if (ControlCommands.IsCountdown(command.Kind))
        {
            var execution = _commander.Execute(command);
            // A rejected edit raises no change callback.
            if (execution.Accepted && ControlCommands.Is(command.Kind, "setEndText"))
            {
                EndTextChanged?.Invoke();
            }
            if (execution.Accepted && ControlCommands.Is(command.Kind, "setEndAnim"))
            {
                EndAnimChanged?.Invoke();
            }
            // Decorate changes the snapshot in place, so the returned execution carries the
            // overlay and theme fields.
            Decorate(execution.Snapshot);
            return execution;
        }

        bool ok;
        string? error;
        if (ControlCommands.IsSound(command.Kind))
        {
            ok = _sound.Execute(command, out error);
            if (ok)
            {
                // Saved only on success, so a rejected sound command leaves the file untouched.
                JsonFiles.SaveSound(_sound.Profile);
            }
        }
        else
        {
            (ok, error) = _applyOverlay(command);
        }
        // The snapshot is taken after the command has run, so the ack shows its effect.
        return new CommandExecution(ok, error, Current());
    }

    private static string Why(RelayEnvelope envelope)
    {
        // Checks run in order and the first match wins; for example, a version 2 envelope with an
        // empty kind reports unsupported_version.
        if (envelope.Version != 1) return "unsupported_version";
        if (!string.Equals(envelope.Type, "command", StringComparison.OrdinalIgnoreCase)) return "unknown_type";
        if (envelope.Command is null || string.IsNullOrWhiteSpace(envelope.Command.Kind)) return "invalid_argument";
        if (ControlCommands.IsForbiddenClockWrite(envelope.Command.Kind)) return "client_authoritative";
        // Reached for a well-formed command whose kind no handler claims.
        return "unknown_command";
    }

    private AuthoritativeSnapshot Current() => Decorate(_commander.Publish());

    /// <summary>
    /// Overwrites both fields and returns the same instance it was given.
    /// </summary>
    private AuthoritativeSnapshot Decorate(AuthoritativeSnapshot snapshot)
    {
        snapshot.OverlayVisible = _overlayShown();
        snapshot.BgTheme = _theme();
        return snapshot;
    }

    /// <summary>A connection that was replaced or closed no longer reports.</summary>
    private void Report(string text, CancellationToken token)
    {
        Ui.Post(() =>
        {
            // Checked when the post runs on the UI thread, so a run cancelled in between reports
            // nothing.
            if (!token.IsCancellationRequested)
            {
                Status?.Invoke(text);
            }
        });
    }
}
