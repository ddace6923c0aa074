namespace Countdown.Native;

/// <summary>
/// A window procedure. Whoever hands one to RegisterClass or SetWindowLongPtr keeps the delegate in
/// a static field so it outlives the window.
/// </summary>
internal delegate nint WndProc(nint hwnd, uint msg, nint wParam, nint lParam);
