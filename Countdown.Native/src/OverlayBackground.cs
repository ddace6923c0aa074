namespace Countdown.Native;

/// <summary>
/// Backdrop behind the overlay digits. Transparent is the default and draws a drop shadow instead
/// of a plate.
/// </summary>
internal enum OverlayBackground
{
    Transparent,
    Dark,
    Light,
}
