/*
 * Turns protocol commands into engine calls and wraps the resulting state in a numbered
 * AuthoritativeSnapshot. Execute reads the engine phase, dispatches through Apply, then reads the
 * engine again, flagging reachedZero only when the phase moved into Zeroed. End caption and
 * end-animation settings are kept here, not in the engine, and are copied into each payload. Every
 * Capture, Publish included, takes the next sequence number.
 */
using System.Threading;

namespace Countdown.Core;

/// <summary>
/// 协议层命令门面：把离散命令变成带 sequence 的 Core 权威快照。
/// 倒计时业务规则仍只在 <see cref="CountdownEngine"/> 一处。
/// </summary>
public sealed class CountdownCommander
{
    private readonly CountdownEngine _engine;
    /// <summary>
    /// Incremented atomically by Capture, so the first payload gets sequence 1.
    /// </summary>
    private long _sequence;
    private string _endText = "时间到";
    private bool _endAnimEnabled = true;
    private string _endAnimTemplate = "breathe";

    public CountdownCommander(CountdownEngine engine)
    {
        _engine = engine ?? throw new ArgumentNullException(nameof(engine));
    }

    public string EndText => _endText;

    public bool EndAnimEnabled => _endAnimEnabled;

    public string EndAnimTemplate => _endAnimTemplate;

    /// <summary>启动恢复默认 endText；返回值表示是否改变。</summary>
    public bool RestoreEndText(string? endText)
    {
        // A caption that EndCaption.TryNormalize refuses falls back to the default caption instead
        // of being rejected. Only the stored value changes; no snapshot is published.
        var next = EndCaption.TryNormalize(endText, out var normalized) ? normalized : "时间到";
        if (string.Equals(_endText, next, StringComparison.Ordinal))
        {
            return false;
        }

        _endText = next;
        return true;
    }

    /// <summary>启动恢复结束动画配置；返回值表示是否改变。</summary>
    public bool RestoreEndAnim(bool enabled, string? template)
    {
        // An unrecognized template becomes breathe and enabled is taken as given, unlike
        // setEndAnim, which rejects a bad template outright.
        var normalized = EndAnim.TryNormalize(template, out var t) ? t : "breathe";
        if (_endAnimEnabled == enabled && string.Equals(_endAnimTemplate, normalized, StringComparison.Ordinal))
        {
            return false;
        }

        _endAnimEnabled = enabled;
        _endAnimTemplate = normalized;
        return true;
    }

    public CommandExecution Execute(ControlCommand command)
    {
        if (command == null)
        {
            throw new ArgumentNullException(nameof(command));
        }

        // Reading Snapshot can itself complete a run whose time is up. In that case before is
        // already Zeroed and the payload's reachedZero stays false.
        var before = _engine.Snapshot.Phase;
        var (accepted, errorCode) = Apply(command);
        var after = _engine.Snapshot;
        var reachedZero = after.Phase == CountdownPhase.Zeroed && before != CountdownPhase.Zeroed;
        return new CommandExecution(accepted, errorCode, Capture(after, reachedZero));
    }

    /// <summary>
    /// Publishes the current state without a command. reachedZero is always false here, but a
    /// sequence number is still consumed.
    /// </summary>
    public AuthoritativeSnapshot Publish() =>
        Capture(_engine.Snapshot, reachedZero: false);

    public AuthoritativeSnapshot Capture(CountdownSnapshot state, bool reachedZero)
    {
        var sequence = Interlocked.Increment(ref _sequence);
        return AuthoritativeSnapshot.From(state, sequence, reachedZero, _endText, _endAnimEnabled, _endAnimTemplate);
    }

    private (bool Accepted, string? ErrorCode) Apply(ControlCommand command)
    {
        // Clock writes are refused first and sound kinds next, so neither ever reaches the engine.
        if (ControlCommands.IsForbiddenClockWrite(command.Kind))
        {
            return (false, "client_authoritative");
        }

        if (ControlCommands.IsSound(command.Kind))
        {
            return (false, "not_countdown_command");
        }

        if (ControlCommands.Is(command.Kind, "start"))
        {
            return Flag(_engine.Start());
        }

        if (ControlCommands.Is(command.Kind, "pause"))
        {
            return Flag(_engine.Pause());
        }

        if (ControlCommands.Is(command.Kind, "resume"))
        {
            return Flag(_engine.Resume());
        }

        if (ControlCommands.Is(command.Kind, "reset"))
        {
            return Flag(_engine.Reset());
        }

        if (ControlCommands.Is(command.Kind, "end"))
        {
            return Flag(_engine.End());
        }

        if (ControlCommands.Is(command.Kind, "adjust"))
        {
            // Null and zero deltas are rejected here. A delta that would push remaining below zero
            // or above MaxDuration is clamped by the engine instead.
            if (command.DeltaMilliseconds is not { } delta || delta == 0)
            {
                return (false, "invalid_argument");
            }

            TimeSpan span;
            try
            {
                // Values beyond the TimeSpan range throw ArgumentOutOfRangeException and are
                // reported as invalid_argument.
                span = TimeSpan.FromMilliseconds(delta);
            }
            catch (ArgumentOutOfRangeException)
            {
                return (false, "invalid_argument");
            }

            return Flag(_engine.Adjust(span));
        }

        if (ControlCommands.Is(command.Kind, "setDuration"))
        {
            // Zero is allowed. It leaves the engine Idle with no time left, and a later start then
            // fails as rejected_state.
            if (command.DurationMilliseconds is not { } ms || ms < 0)
            {
                return (false, "invalid_argument");
            }

            TimeSpan duration;
            try
            {
                duration = TimeSpan.FromMilliseconds(ms);
            }
            catch (ArgumentOutOfRangeException)
            {
                return (false, "invalid_argument");
            }

            if (duration > CountdownEngine.MaxDuration)
            {
                return (false, "invalid_argument");
            }

            return Flag(_engine.SetDuration(duration));
        }

        if (ControlCommands.Is(command.Kind, "applyPreset"))
        {
            // Only 10, 20 or 30 pass Enum.IsDefined; 15, for example, gives invalid_argument.
            if (command.PresetMinutes is not { } minutes
                || !Enum.IsDefined(typeof(CountdownPreset), minutes))
            {
                return (false, "invalid_argument");
            }

            return Flag(_engine.ApplyPreset((CountdownPreset)minutes));
        }

        if (ControlCommands.Is(command.Kind, "setEndText"))
        {
            if (!EndCaption.TryNormalize(command.EndText, out var trimmed))
            {
                return (false, "invalid_argument");
            }

            // Caption changes touch only the commander and are accepted even when the text is
            // unchanged; Execute still captures a fresh snapshot.
            _endText = trimmed;
            return (true, null);
        }

        if (ControlCommands.Is(command.Kind, "setEndAnim"))
        {
            // TryApply merges the given fields over the current ones. It fails when neither field
            // is supplied or the template is unknown.
            if (!EndAnim.TryApply(
                    command.EndAnimEnabled,
                    command.EndAnimTemplate,
                    _endAnimEnabled,
                    _endAnimTemplate,
                    out var enabled,
                    out var template))
            {
                return (false, "invalid_argument");
            }

            _endAnimEnabled = enabled;
            _endAnimTemplate = template;
            return (true, null);
        }

        return (false, "unknown_command");
    }

    /// <summary>
    /// Maps an engine refusal, such as pause while not running, to rejected_state.
    /// </summary>
    private static (bool Accepted, string? ErrorCode) Flag(bool accepted) =>
        accepted ? (true, null) : (false, "rejected_state");
}
