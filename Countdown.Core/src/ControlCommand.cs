/*
 * Describes an incoming control command as a kind string plus nullable arguments, and sorts kinds
 * into countdown, sound, overlay and forbidden clock-write groups. Every check goes through Is, so
 * kinds match after trimming and regardless of case.
 */
namespace Countdown.Core;

public sealed class ControlCommand
{
    public string Kind { get; set; } = string.Empty;

    /// <summary>
    /// Read by the commander only for adjust, where null or zero is rejected. DurationMilliseconds
    /// serves setDuration and PresetMinutes serves applyPreset.
    /// </summary>
    public long? DeltaMilliseconds { get; set; }

    public long? DurationMilliseconds { get; set; }

    public int? PresetMinutes { get; set; }

    public string? EndText { get; set; }

    public bool? EndAnimEnabled { get; set; }

    public string? EndAnimTemplate { get; set; }

    public string? BgTheme { get; set; }

    public bool? Enabled { get; set; }

    public double? Volume { get; set; }
}

public static class ControlCommands
{
    public static bool IsCountdown(string kind) =>
        Is(kind, "start")
        || Is(kind, "pause")
        || Is(kind, "resume")
        || Is(kind, "reset")
        || Is(kind, "end")
        || Is(kind, "adjust")
        || Is(kind, "setDuration")
        || Is(kind, "applyPreset")
        || Is(kind, "setEndText")
        || Is(kind, "setEndAnim");

    public static bool IsSound(string kind) =>
        Is(kind, "setMaster")
        || Is(kind, "setCue")
        || Is(kind, "setVoice")
        || Is(kind, "setVolume");

    public static bool IsOverlay(string kind) =>
        Is(kind, "hide")
        || Is(kind, "show")
        || Is(kind, "setBgTheme");

    /// <summary>Countdown 独占权威：拒绝任何由客户端写 remaining/phase/时钟基准。</summary>
    public static bool IsForbiddenClockWrite(string kind) =>
        Is(kind, "setRemaining")
        || Is(kind, "setPhase")
        || Is(kind, "syncClock")
        || Is(kind, "sync")
        || Is(kind, "seek")
        || Is(kind, "tick")
        || Is(kind, "deadline");

    /// <summary>
    /// A null kind compares as null and never matches, while " START " matches "start".
    /// </summary>
    public static bool Is(string? actual, string expected) =>
        string.Equals(actual?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
}
