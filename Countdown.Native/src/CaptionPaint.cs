/*
 * Holds the per-glyph paint values that DigitFrame.Render reads. From turns an end-animation
 * sample into these values, and Still is the resting value: full scale and opacity, and Alert at
 * -1, which means no alert color.
 */
using Countdown.Core;

namespace Countdown.Native;

internal readonly struct CaptionPaint
{
    public bool Active { get; init; }
    public float Scale { get; init; }
    public bool LockScale { get; init; }
    public float Opacity { get; init; }
    public float Rise { get; init; }
    public bool ReserveRise { get; init; }
    public float Alert { get; init; }

    public static CaptionPaint Still => new() { Scale = 1, Opacity = 1, Alert = -1 };

    /// 按结束动画名把采样值映射成字级绘制参数.
    public static CaptionPaint From(string effect, EndAnimSample sample)
    {
        bool breathe = EndAnim.Is(effect, "breathe");
        bool bounce = EndAnim.Is(effect, "bounce");
        bool blink = EndAnim.Is(effect, "blink");
        bool alert = EndAnim.Is(effect, "alert");
        // Each effect name turns on only its own channel, and unmatched channels keep neutral
        // values (scale 1, opacity 1, rise 0, alert -1). A "blink" frame therefore only fades; it
        // does not move or scale.
        return new CaptionPaint
        {
            Active = true,
            Scale = breathe ? sample.Scale : 1,
            LockScale = breathe,
            Opacity = blink ? sample.Opacity : 1,
            Rise = bounce ? sample.Rise : 0,
            ReserveRise = bounce,
            Alert = alert ? sample.Alert : -1,
        };
    }
}
