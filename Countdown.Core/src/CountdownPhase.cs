/*
 * Lists the countdown phases and the three preset lengths. Each preset's enum value is its length
 * in minutes, which ToDuration converts to a TimeSpan.
 */
namespace Countdown.Core;

public enum CountdownPhase
{
    Idle = 0,
    Running = 1,
    Paused = 2,
    Ended = 3,
    Zeroed = 4,
}

/// <summary>产品只提供这三个快捷预设；时间单位固定为分钟。</summary>
public enum CountdownPreset
{
    Ten = 10,
    Twenty = 20,
    Thirty = 30,
}

public static class CountdownPresets
{
    public static TimeSpan ToDuration(this CountdownPreset preset) =>
        TimeSpan.FromMinutes((int)preset);
}
