/*
 * A small topmost Win32 window that shows one centred status line. It is created on the first Show
 * and then reused, since Hide only hides it. All instances share one window class and one static
 * window procedure, which finds the owning instance through a handle-to-instance map filled while
 * the window is being created. Closing the window calls the cancel callback unless
 * AllowCancel(false) was called, and then hides the window instead of destroying it.
 */
using System;
using System.Collections.Generic;

namespace Countdown.Native;

internal sealed class UpdateStatusWindow
{
    private const int SwShow = 5;
    private const int WsExAppWindow = 0x00040000;
    private const int SsCenter = 0x00000001;

    /// <summary>
    /// Kept in a static field so the delegate handed to native code stays alive for the life of the
    /// process.
    /// </summary>
    private static readonly WndProc Thunk = Dispatch;
    private static readonly Dictionary<nint, UpdateStatusWindow> Map = new();
    /// <summary>
    /// Set only around CreateWindowEx, so Dispatch can map the new handle when WM_NCCREATE arrives
    /// during that call.
    /// </summary>
    private static UpdateStatusWindow? _creating;
    private static bool _classReady;

    private nint _hwnd;
    private nint _label;
    private nint _font;
    private Action? _onCancel;
    private bool _allowCancel = true;

    public bool Visible { get; private set; }

    /// <summary>
    /// True once the native window exists, even while hidden; the controller uses it to choose
    /// between the window and a tray balloon.
    /// </summary>
    public bool Opened => _hwnd != IntPtr.Zero;

    public void Show(string text, Action onCancel)
    {
        _onCancel = onCancel;
        // Each Show turns cancelling back on, undoing an AllowCancel(false) from an earlier run.
        _allowCancel = true;
        try
        {
            Ensure();
            SetText(text);
            // Creation failed: Visible stays false so the caller does not treat the window as
            // shown.
            if (_hwnd == IntPtr.Zero)
            {
                Visible = false;
                return;
            }

            Place();
            Win32.ShowWindow(_hwnd, SwShow);
            Win32.SetWindowPos(_hwnd, Win32.HwndTopmost, 0, 0, 0, 0,
                Win32.SWP_NOMOVE | Win32.SWP_NOSIZE);
            Win32.SetForegroundWindow(_hwnd);
            Visible = true;
        }
        catch (Exception ex)
        {
            AppLog.Write("update", ex.ToString());
            Visible = false;
        }
    }

    public void SetText(string text)
    {
        if (_label != IntPtr.Zero)
        {
            Win32.SetWindowText(_label, text);
        }
    }

    public void AllowCancel(bool value) => _allowCancel = value;

    public void Hide()
    {
        if (_hwnd != IntPtr.Zero)
        {
            Win32.ShowWindow(_hwnd, Win32.SW_HIDE);
        }

        Visible = false;
    }

    private void Ensure()
    {
        if (_hwnd != IntPtr.Zero)
        {
            return;
        }

        // The class is registered once per process; later instances reuse it.
        if (!_classReady)
        {
            var windowClass = new Win32.WndClass
            {
                Style = Win32.CsHredraw | Win32.CsVredraw,
                LpfnWndProc = Thunk,
                HInstance = Win32.Instance,
                HCursor = Win32.LoadCursor(IntPtr.Zero, new IntPtr(Win32.IdcArrow)),
                HbrBackground = new IntPtr(Win32.ColorWindow + 1),
                LpszClassName = "4018Update"
            };
            Win32.RegisterClass(ref windowClass);
            _classReady = true;
        }

        var cursorDpi = 96;
        if (Win32.GetCursorPos(out var cursor))
        {
            cursorDpi = Math.Max(96, Win32.DpiAt(cursor.X, cursor.Y));
        }

        // Scales 96-DPI units to the DPI under the cursor; at 144 DPI, 460 becomes 690 and 190
        // becomes 285.
        int W(int v) => v * cursorDpi / 96;

        var width = W(460);
        var height = W(190);
        _creating = this;
        _hwnd = Win32.CreateWindowEx(WsExAppWindow | Win32.WsExTopmost, "4018Update",
            "melratix 倒计时", Win32.WsOverlapped | Win32.WsCaption | Win32.WsSysMenu,
            0, 0, width, height, IntPtr.Zero, IntPtr.Zero, Win32.Instance, IntPtr.Zero);
        _creating = null;
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }

        // The label starts 24 units in from the left and top, and both of its sizes are clamped to
        // at least 40 pixels.
        var labelWidth = Math.Max(40, width - W(48));
        var labelHeight = Math.Max(40, height - W(78));
        _label = Win32.CreateWindowEx(0, "STATIC", string.Empty,
            Win32.WsChild | Win32.WsVisible | SsCenter,
            W(24), W(24), labelWidth, labelHeight, _hwnd,
            IntPtr.Zero, Win32.Instance, IntPtr.Zero);
        // A negative height asks for character height rather than cell height; at 96 DPI this is
        // -16, and its magnitude is never below 12.
        _font = Win32.CreateFont(-Math.Max(12, W(16)), 0, 0, 0, Win32.FwNormal,
            0, 0, 0, Win32.DefaultCharset, 0, 0, Win32.ClearTypeQuality, 0, "Microsoft YaHei UI");
        if (_label != IntPtr.Zero && _font != IntPtr.Zero)
        {
            Win32.SendMessage(_label, Win32.WmSetFont, _font, new IntPtr(1));
        }
    }

    private void Place()
    {
        if (_hwnd == IntPtr.Zero || !Win32.GetWindowRect(_hwnd, out var windowRect))
        {
            return;
        }

        if (!Win32.GetCursorPos(out var anchor))
        {
            anchor = new Win32.Point { X = 200, Y = 200 };
        }

        var work = Win32.WorkAreaAt(anchor.X, anchor.Y);
        var width = windowRect.Width;
        var height = windowRect.Height;
        // Centres on the work area of the monitor under the cursor; Math.Max keeps the top-left
        // corner inside that area when the window is larger than it.
        var x = work.Left + Math.Max(0, (work.Width - width) / 2);
        var y = work.Top + Math.Max(0, (work.Height - height) / 2);
        Win32.SetWindowPos(_hwnd, Win32.HwndTopmost, x, y, width, height, 0);
    }

    private nint Proc(nint hwnd, uint message, nint wParam, nint lParam)
    {
        switch (message)
        {
            case Win32.WmClose:
                if (_allowCancel)
                {
                    _onCancel?.Invoke();
                }

                Hide();
                // Returning without DefWindowProc keeps the window from being destroyed, so the
                // handle stays valid for the next Show.
                return IntPtr.Zero;
            // Transparent mode plus the window brush makes the label match the window
            // background.
            case Win32.WmCtlColorStatic:
                Win32.SetBkMode(wParam, Win32.BkTransparent);
                return Win32.GetSysColorBrush(Win32.ColorWindow);
            default:
                return Win32.DefWindowProc(hwnd, message, wParam, lParam);
        }
    }

    private static nint Dispatch(nint hwnd, uint message, nint wParam, nint lParam)
    {
        if (message == Win32.WmNcCreate && _creating != null)
        {
            Map[hwnd] = _creating;
        }

        // Messages that arrive before WM_NCCREATE have no mapped instance yet and go straight to
        // DefWindowProc.
        return !Map.TryGetValue(hwnd, out var window)
            ? Win32.DefWindowProc(hwnd, message, wParam, lParam)
            : window.Proc(hwnd, message, wParam, lParam);
    }
}
