/*
 * Formats countdown values for display: phase captions, an mm:ss string that rounds partial
 * seconds up, a last-30-seconds test, and the floating text that switches to the end caption once
 * the run is over.
 */
namespace Countdown.Core;

/// <summary>
/// 展示文本格式化。显示秒向上取整，正剩余不会显示 00:00。
/// </summary>
public static class CountdownDisplay
{
    public static string PhaseText(CountdownPhase phase) => phase switch
    {
        CountdownPhase.Idle => "未开始",
        CountdownPhase.Running => "运行中",
        CountdownPhase.Paused => "已暂停",
        CountdownPhase.Ended => "已结束",
        CountdownPhase.Zeroed => "已归零",
        _ => phase.ToString(),
    };

    public static string FormatMinutesSeconds(TimeSpan value)
    {
        if (value < TimeSpan.Zero)
        {
            value = TimeSpan.Zero;
        }

        // Rounds up to whole seconds: 0.2 s shows 00:01 and 59.001 s shows 01:00. Minutes are not
        // capped, so 24 hours shows 1440:00.
        var displayTicks = value.Ticks;
        long wholeSeconds;
        if (displayTicks <= 0)
        {
            wholeSeconds = 0;
        }
        else
        {
            wholeSeconds = displayTicks / TimeSpan.TicksPerSecond;
            if (displayTicks % TimeSpan.TicksPerSecond != 0)
            {
                wholeSeconds += 1;
            }
        }

        var minutes = wholeSeconds / 60;
        var seconds = wholeSeconds % 60;
        return $"{minutes:00}:{seconds:00}";
    }

    /// <summary>
    /// True only while running with more than zero and at most 30 seconds left.
    /// </summary>
    public static bool IsLastStretch(CountdownPhase phase, TimeSpan remaining) =>
        phase == CountdownPhase.Running
        && remaining > TimeSpan.Zero
        && remaining <= TimeSpan.FromSeconds(30);

    public static string FloatText(CountdownPhase phase, string display, string endText)
    {
        if (phase is CountdownPhase.Ended or CountdownPhase.Zeroed)
        {
            return string.IsNullOrWhiteSpace(endText) ? "时间到" : endText;
        }
        return display;
    }
}
