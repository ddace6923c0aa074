/*
 * Holds the overlay's display state as plain settable properties with no logic: the text and font
 * size, the snap corner or explicit position, the background, the countdown phase and end flags,
 * the end-animation settings, and which of start, pause and resume are allowed.
 */
using Countdown.Core;

namespace Countdown.Native;

internal sealed class Surface
{
    public float FontPx { get; set; } = 72f;
    public string Display { get; set; } = "10:00";
    public SnapCorner? Corner { get; set; } = SnapCorner.TopRight;
    public OverlayBackground Background { get; set; }
    public int Left { get; set; }
    public int Top { get; set; }
    public bool Placed { get; set; }
    public bool YieldTopmost { get; set; }
    public CountdownPhase Phase { get; set; }
    public bool Urgent { get; set; }
    public bool Ended { get; set; }
    public bool EndAnimEnabled { get; set; } = true;
    public string EndAnimTemplate { get; set; } = "breathe";
    public bool CanResume { get; set; }
    public bool CanStart { get; set; } = true;
    public bool CanPause { get; set; }
}
