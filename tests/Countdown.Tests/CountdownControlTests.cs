/*
 * Drives the countdown engine through its commander with a hand-moved clock, so every time in the
 * asserts follows from the steps taken. Each test gets an engine that starts idle and a commander
 * over it. It sends ControlCommand objects and checks the accepted flag, the error code and the
 * returned snapshot, or reads the engine or Publish directly. The clock's monotonic timestamp and
 * wall time move together unless a test parts them. The duration starts at ten minutes, as the
 * 10:00 after a reset shows.
 */
using Countdown.Core;

namespace Countdown.Tests;

/// <summary>
/// Timestamp counts in TimeSpan ticks and Frequency is ticks per second, so a timestamp gap divided
/// by Frequency gives seconds.
/// </summary>
internal sealed class ManualClock : ITimeSource
{
    public long Timestamp { get; set; }
    public long Frequency => TimeSpan.TicksPerSecond;
    public DateTimeOffset UtcNow { get; set; } = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// A wall argument moves UtcNow apart from Timestamp, even backwards when negative, while
    /// Timestamp only grows by span.
    /// </summary>
    public void Advance(TimeSpan span, TimeSpan? wall = null)
    {
        Timestamp += span.Ticks;
        UtcNow += wall ?? span;
    }
}

public class CountdownControlTests
{
    private readonly ManualClock _clock = new();
    private readonly CountdownEngine _engine;
    private readonly CountdownCommander _commander;

    public CountdownControlTests()
    {
        // xUnit builds a new instance for every test, so no clock or engine state carries between
        // tests.
        _engine = new CountdownEngine(_clock, autoStart: false);
        _commander = new CountdownCommander(_engine);
    }

    /// <summary>
    /// Arguments left out stay null on the command, which is how tests reach the missing-argument
    /// path that answers invalid_argument.
    /// </summary>
    private CommandExecution Run(string kind, long? delta = null, long? duration = null, int? preset = null) =>
        _commander.Execute(new ControlCommand { Kind = kind, DeltaMilliseconds = delta, DurationMilliseconds = duration, PresetMinutes = preset });

    [Fact]
    public void StartPauseResumeRunTheClockAndPauseFreezesIt()
    {
        Assert.True(Run("start").Accepted);
        // 600 s − 61 s = 539 s, shown as 08:59; five more minutes while paused must not move the
        // display.
        _clock.Advance(TimeSpan.FromSeconds(61));
        var paused = Run("pause");
        Assert.Equal("paused", paused.Snapshot.Phase);
        Assert.Equal("08:59", paused.Snapshot.Display);
        _clock.Advance(TimeSpan.FromMinutes(5));
        Assert.Equal("08:59", _engine.Snapshot.Display);
        Assert.Equal("running", Run("resume").Snapshot.Phase);
        Assert.Equal("rejected_state", Run("start").ErrorCode);
        // The pause after resume is accepted and carries a larger Sequence than the first pause.
        Assert.True(paused.Snapshot.Sequence < Run("pause").Snapshot.Sequence);
    }

    [Fact]
    public void RunningOutZeroesOnceAndFlagsReachedZero()
    {
        Run("setDuration", duration: 2000);
        Run("start");
        // Three seconds against 2000 ms runs the clock out; Publish then reports zeroed with
        // ReachedZero still false.
        _clock.Advance(TimeSpan.FromSeconds(3));
        var before = _commander.Publish();
        Assert.Equal("zeroed", before.Phase);
        Assert.False(before.ReachedZero);

        Run("reset");
        Run("start");
        // Reset restores the configured 2000 ms, so −5000 would give −3000, which is clamped to 0
        // and flagged ReachedZero; a clock at zero then refuses resume.
        var cut = Run("adjust", delta: -5000);
        Assert.True(cut.Snapshot.ReachedZero);
        Assert.Equal(0, cut.Snapshot.RemainingMilliseconds);
        Assert.Equal("rejected_state", Run("resume").ErrorCode);
    }

    [Fact]
    public void SleepBeyondTheThresholdCountsTheWallClockGap()
    {
        Run("start");
        // One monotonic second against two wall minutes drops the display from 10:00 to 08:00, so
        // the wall gap counts when it outruns the timestamp this far.
        _clock.Advance(TimeSpan.FromSeconds(1), wall: TimeSpan.FromMinutes(2));
        Assert.Equal("08:00", _engine.Snapshot.Display);
        // With the wall clock stepping back 30 s, only the monotonic second is taken, giving
        // 07:59.
        _clock.Advance(TimeSpan.FromSeconds(1), wall: TimeSpan.FromSeconds(-30));
        Assert.Equal("07:59", _engine.Snapshot.Display);
    }

    [Fact]
    public void EndFreezesTheTimeLeftAndAdjustRevivesIt()
    {
        Assert.Equal("rejected_state", Run("end").ErrorCode);
        Run("start");
        // Seven minutes leave 03:00, which end freezes; +60 s then gives 04:00 and returns the
        // phase to idle.
        _clock.Advance(TimeSpan.FromMinutes(7));
        var ended = Run("end");
        Assert.Equal("ended", ended.Snapshot.Phase);
        Assert.Equal("03:00", ended.Snapshot.Display);
        var revived = Run("adjust", delta: 60_000);
        Assert.Equal("idle", revived.Snapshot.Phase);
        Assert.Equal("04:00", revived.Snapshot.Display);
        var reset = Run("reset");
        Assert.Equal("10:00", reset.Snapshot.Display);
        // A reset on a clock that was just reset is not accepted.
        Assert.False(Run("reset").Accepted);
    }

    [Fact]
    public void AdjustClampsAtZeroAndAtTheMaximum()
    {
        Assert.Equal("invalid_argument", Run("adjust").ErrorCode);
        Assert.Equal("invalid_argument", Run("adjust", delta: 0).ErrorCode);
        Assert.Equal("invalid_argument", Run("adjust", delta: long.MaxValue).ErrorCode);
        // 100,000,000 ms is clamped to 86,400,000 ms, 24 hours; one more millisecond at that
        // ceiling is refused as rejected_state rather than clamped.
        Assert.Equal(86_400_000, Run("adjust", delta: 100_000_000).Snapshot.RemainingMilliseconds);
        Assert.Equal("rejected_state", Run("adjust", delta: 1).ErrorCode);
        // Subtracting past zero clamps to 0, and a clock with nothing left refuses start.
        Assert.Equal(0, Run("adjust", delta: -100_000_000).Snapshot.RemainingMilliseconds);
        Assert.Equal("rejected_state", Run("start").ErrorCode);
    }

    [Fact]
    public void DurationsAndPresetsResetToIdle()
    {
        Run("start");
        // setDuration on a running clock returns it to idle: 90,000 ms shows as 01:30, and
        // repeating the same value is still accepted.
        var set = Run("setDuration", duration: 90_000);
        Assert.Equal(("idle", "01:30", 90_000L), (set.Snapshot.Phase, set.Snapshot.Display, set.Snapshot.ConfiguredDurationMilliseconds));
        Assert.True(Run("setDuration", duration: 90_000).Accepted);
        Assert.Equal("invalid_argument", Run("setDuration", duration: -1).ErrorCode);
        Assert.Equal("invalid_argument", Run("setDuration", duration: 86_400_001).ErrorCode);
        Assert.Equal("invalid_argument", Run("setDuration").ErrorCode);

        // Presets are minute counts: 20 gives 20:00, while 15 is refused.
        Assert.Equal("20:00", Run("applyPreset", preset: 20).Snapshot.Display);
        Assert.Equal("invalid_argument", Run("applyPreset", preset: 15).ErrorCode);
        Assert.Equal("invalid_argument", Run("applyPreset").ErrorCode);
    }

    [Theory]
    [InlineData("setRemaining", "client_authoritative")]
    [InlineData(" SYNC ", "client_authoritative")]
    [InlineData("setVolume", "not_countdown_command")]
    [InlineData("hide", "unknown_command")]
    [InlineData("", "unknown_command")]
    public void CommandsTheCommanderDoesNotOwnAreRejected(string kind, string error)
    {
        // Each kind is refused without touching the clock, yet the result still carries an idle
        // snapshot; " SYNC " shows the kind is trimmed and matched regardless of case.
        var result = Run(kind);
        Assert.False(result.Accepted);
        Assert.Equal(error, result.ErrorCode);
        Assert.Equal("idle", result.Snapshot.Phase);
    }

    [Fact]
    public void EndTextAndEndAnimRideOnEverySnapshot()
    {
        Assert.True(_commander.Execute(new ControlCommand { Kind = "setEndText", EndText = "  下课  " }).Accepted);
        Assert.False(_commander.Execute(new ControlCommand { Kind = "setEndText", EndText = "一二三四五六七" }).Accepted);
        // setEndAnim needs a template and refuses one paired with the animation off; " Blink " is
        // trimmed and lower-cased, and with EndAnimEnabled left null the snapshot shows the
        // animation on.
        Assert.False(_commander.Execute(new ControlCommand { Kind = "setEndAnim" }).Accepted);
        Assert.False(_commander.Execute(new ControlCommand { Kind = "setEndAnim", EndAnimEnabled = false, EndAnimTemplate = "spin" }).Accepted);
        Assert.True(_commander.Execute(new ControlCommand { Kind = "setEndAnim", EndAnimTemplate = " Blink " }).Accepted);
        var snap = _commander.Publish();
        Assert.Equal(("下课", true, "blink"), (snap.EndText, snap.EndAnimEnabled, snap.EndAnimTemplate));

        // Text with a zero-width joiner is replaced by the default and the call returns true, as
        // does an unknown template, which falls back to breathe; a valid pair returns false.
        Assert.True(_commander.RestoreEndText("不合法\u200d文字"));
        Assert.Equal("时间到", _commander.EndText);
        Assert.False(_commander.RestoreEndAnim(true, "blink"));
        Assert.True(_commander.RestoreEndAnim(false, "nope"));
        Assert.Equal("breathe", _commander.EndAnimTemplate);
    }
}
