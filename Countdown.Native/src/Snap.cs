/*
 * Computes window positions inset 16 pixels from a work area's corners, and finds the corner a
 * window is within 56 pixels of on both axes, or null if none.
 */
namespace Countdown.Native;

internal static class Snap
{
    public static Win32.Point Origin(SnapCorner corner, int width, int height, Win32.Rect area)
    {
        var left = corner is SnapCorner.TopLeft or SnapCorner.BottomLeft;
        var x = left ? area.Left + 16 : area.Right - width - 16;
        var top = corner is SnapCorner.TopLeft or SnapCorner.TopRight;
        var y = top ? area.Top + 16 : area.Bottom - height - 16;
        return new Win32.Point { X = x, Y = y };
    }
    public static SnapCorner? Nearest(int x, int y, int width, int height, Win32.Rect area)
    {
        SnapCorner? best = null; var distance = int.MaxValue;
        foreach (SnapCorner corner in Enum.GetValues<SnapCorner>())
        {
            var point = Origin(corner, width, height, area);
            var dx = Math.Abs(x - point.X); var dy = Math.Abs(y - point.Y);
            if (dx <= 56 && dy <= 56)
            {
                // Closeness is the larger axis offset, so dx 10 and dy 40 give 40. Only a strictly
                // smaller value replaces the current best, so a tie keeps the corner that comes
                // earlier in the enum.
                var offset = Math.Max(dx, dy);
                if (offset < distance) { best = corner; distance = offset; }
            }
        }
        return best;
    }
}
