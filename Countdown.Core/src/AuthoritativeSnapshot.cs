/*
 * Builds the payload that carries countdown state outward. From copies a CountdownSnapshot into
 * string and millisecond fields, stamps the caller's sequence number and zero-crossing flag, and
 * fills in the end-caption and end-animation settings. A blank caption or an unrecognized template
 * is replaced with its default. The settable properties with initializers let a payload exist
 * without From.
 */
namespace Countdown.Core;

/// <summary>
/// 创建后不可变的权威状态载荷（结束动画模板随状态下发）。
/// </summary>
public sealed class AuthoritativeSnapshot
{
    /// <summary>
    /// Source and ClientAuthoritative are fixed here. BgTheme and OverlayVisible keep their
    /// initializer values because From never sets them.
    /// </summary>
    public static AuthoritativeSnapshot From(
        CountdownSnapshot state,
        long sequence,
        bool reachedZero,
        string endText,
        bool endAnimEnabled = true,
        string? endAnimTemplate = null) =>
        new()
        {
            Sequence = sequence,
            Source = "client",
            ClientAuthoritative = true,
            Phase = PhaseToken(state.Phase),
            RemainingMilliseconds = ToMilliseconds(state.Remaining),
            ConfiguredDurationMilliseconds = ToMilliseconds(state.ConfiguredDuration),
            Display = state.Display,
            PhaseText = state.PhaseText,
            EndText = string.IsNullOrWhiteSpace(endText) ? "时间到" : endText,
            EndAnimEnabled = endAnimEnabled,
            EndAnimTemplate = EndAnim.TryNormalize(endAnimTemplate, out var anim) ? anim : "breathe",
            ReachedZero = reachedZero,
        };

    /// <summary>
    /// Any value outside the five named phases maps to idle, the same token as the Phase property
    /// default.
    /// </summary>
    public static string PhaseToken(CountdownPhase phase) => phase switch
    {
        CountdownPhase.Idle => "idle",
        CountdownPhase.Running => "running",
        CountdownPhase.Paused => "paused",
        CountdownPhase.Ended => "ended",
        CountdownPhase.Zeroed => "zeroed",
        _ => "idle",
    };

    /// <summary>
    /// Truncates to whole milliseconds and floors non-positive spans at 0. For example, 1,500.9 ms
    /// becomes 1500, while CountdownDisplay rounds the same remainder up to 00:02.
    /// </summary>
    public static long ToMilliseconds(TimeSpan value)
    {
        if (value <= TimeSpan.Zero)
        {
            return 0;
        }
        var whole = value.Ticks / TimeSpan.TicksPerMillisecond;
        return whole < 0 ? 0 : whole;
    }

    public long Sequence { get; set; }

    public string Source { get; set; } = "client";

    public bool ClientAuthoritative { get; set; } = true;

    public string Phase { get; set; } = "idle";

    public long RemainingMilliseconds { get; set; }

    public long ConfiguredDurationMilliseconds { get; set; }

    public string Display { get; set; } = "00:00";

    public string PhaseText { get; set; } = "未开始";

    public string EndText { get; set; } = "时间到";

    public bool EndAnimEnabled { get; set; } = true;

    /// <summary>结束动画模板：<c>breathe</c> / <c>blink</c> / <c>bounce</c> / <c>alert</c>。</summary>
    public string EndAnimTemplate { get; set; } = "breathe";

    /// <summary>背景主题：<c>transparent</c> 或 <c>theme</c>（契约默认透明叠加）。</summary>
    public string BgTheme { get; set; } = "transparent";

    public bool OverlayVisible { get; set; } = true;

    public bool ReachedZero { get; set; }
}
