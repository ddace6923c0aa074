namespace Countdown.Native;

/// <summary>
/// Launch position for the bind window. Pure helper so the clamp is testable
/// without a desktop session.
/// </summary>
internal static class BindPlacement
{
    /// <summary>
    /// Work area must be large enough. The desktop can report a zero or
    /// negative area while it is locked or switching sessions; we refuse those.
    /// </summary>
    public static bool IsUsable(Win32.Rect work) =>
        work.Width >= 80 && work.Height >= 80;

    /// <summary>
    /// Centre on the work area, clamped to it, so we never start off screen.
    /// </summary>
    public static Win32.Point Center(
        Win32.Rect work,
        int widthDip,
        int heightDip)
    {
        // Zero or negative sizes are treated as 1 so the centring arithmetic stays meaningful.
        var w = Math.Max(1, widthDip);
        var h = Math.Max(1, heightDip);
        var x = work.Left;
        var y = work.Top;
        // The window is centred only when the area is wider. For example, Left 0, Width 1920 and w
        // 320 gives x = 800. Otherwise x stays at the left edge.
        if (work.Width > w) x = work.Left + ((work.Width - w) / 2);
        if (work.Height > h) y = work.Top + ((work.Height - h) / 2);
        if (work.Width > 0 && work.Height > 0)
        {
            // The floor at Left pins a window larger than the area to the top-left corner instead
            // of pushing it off screen.
            var maxX = Math.Max(work.Left, work.Right - w);
            var maxY = Math.Max(work.Top, work.Bottom - h);
            if (x < work.Left) x = work.Left;
            if (y < work.Top) y = work.Top;
            if (x > maxX) x = maxX;
            if (y > maxY) y = maxY;
        }

        return new Win32.Point { X = x, Y = y };
    }
}
