namespace Countdown.Native;

/// <summary>
/// Work-area corners the overlay snaps to. The order matters: Snap.Nearest keeps the earlier
/// corner on a tie.
/// </summary>
internal enum SnapCorner
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
