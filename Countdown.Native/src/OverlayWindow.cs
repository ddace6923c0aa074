/*
 * Shows the countdown in a topmost, non-activating layered popup that reads its state from a
 * shared Surface. It renders pixels itself and pushes them with UpdateLayeredWindow instead of
 * painting on WM_PAINT. Create registers the class and window, and messages reach the instance
 * through a static thunk and a handle-to-instance map. Present, Hide and KeepTopmost return early
 * while the handle is still zero. Present caches the inputs of the last frame and renders again
 * only when they or the animation bucket change. Dragging moves the window, or resizes the font
 * from the grip, then snaps to a corner and calls the persist callback; menu choices leave through
 * the command and toggle callbacks.
 */
using System.Runtime.InteropServices;
using Countdown.Core;

namespace Countdown.Native;

/// <summary>
/// 透明悬浮倒计时窗口（分层窗口，直接管理 HWND）。
/// </summary>
internal sealed class OverlayWindow
{
    /// <summary>
    /// Win32 values for WM_ERASEBKGND, SWP_NOREDRAW, TPM_RIGHTBUTTON, TPM_NONOTIFY, TPM_RETURNCMD
    /// and WS_EX_NOREDIRECTIONBITMAP.
    /// </summary>
    private const uint WmEraseBackground = 0x0014;
    private const uint SwpNoRedraw = 0x0008;
    private const uint TpmRightButton = 0x0002;
    private const uint TpmNoNotify = 0x0080;
    private const uint TpmReturnCmd = 0x0100;
    private const int WsExNoRedirectionBitmap = 0x00200000;
    /// <summary>
    /// Side of the square at the frame's bottom-right corner where a left press resizes the font
    /// instead of moving the window.
    /// </summary>
    private const int GripSize = 18;
    /// <summary>
    /// The urgent pulse repeats every 1100 ms and is cut into 80 ms buckets, so the phase 0..1099
    /// gives buckets 0..13 and at most 14 distinct frames per cycle.
    /// </summary>
    private const int UrgentPeriodMs = 1100;
    private const int UrgentBucketMs = 80;
    /// <summary>
    /// Command ids start at 1 because TrackPopupMenu with TPM_RETURNCMD returns 0 when nothing is
    /// chosen, and RunMenu ignores 0.
    /// </summary>
    private const int MenuStart = 1;
    private const int MenuPause = 2;
    private const int MenuReset = 3;
    private const int MenuToggle = 4;

    /// <summary>
    /// Lets the static Dispatch find the instance that owns a handle; entries are added on
    /// WM_NCCREATE and again after CreateWindowEx returns.
    /// </summary>
    private static readonly Dictionary<nint, OverlayWindow> Map = [];

    /// <summary>委托必须由静态字段持有，否则被 GC 回收后窗口过程会调到失效地址。</summary>
    private static readonly WndProc Thunk = Dispatch;

    /// <summary>CreateWindow 在创建阶段同步调窗口过程，此时 hwnd 还没返回；过程靠它把窗口认回召唤者。</summary>
    private static OverlayWindow? _creating;

    private readonly Surface _surface;
    private readonly Action _persist;
    private readonly Action<string> _command;
    private readonly Action _toggle;

    private nint _hwnd;
    /// <summary>
    /// The _drawn fields record the inputs that produced _frame, and Present compares them to
    /// decide whether to render again; a pulse of -1 means no animation bucket.
    /// </summary>
    private DigitFrame? _frame;
    private string? _drawnDisplay;
    private OverlayBackground _drawnBackground;
    private float _drawnFont;
    private bool _drawnUrgent;
    private bool _drawnEnded;
    private bool _drawnEndAnim;
    private string? _drawnTemplate;
    private int _drawnPulse = -1;

    /// <summary>
    /// At most one of these is true, from a left press until its release.
    /// </summary>
    private bool _dragging;
    private bool _resizing;
    /// <summary>
    /// Cursor position in screen coordinates, and the window position and font size taken at the
    /// press; a move applies the cursor delta to these.
    /// </summary>
    private int _dragX, _dragY, _originLeft, _originTop;
    private float _originFont;

    public OverlayWindow(Surface surface, Action persist, Action<string> command, Action toggle)
    {
        (_surface, _persist, _command, _toggle) = (surface, persist, command, toggle);
    }

    public nint Hwnd => _hwnd;
    public bool Visible { get; private set; }

    public void Create()
    {
        var instance = Win32.Instance;
        var arrow = Win32.LoadCursor(nint.Zero, new nint(Win32.Idc.Arrow));
        var wc = new Win32.WndClass
        {
            LpfnWndProc = Thunk,
            HInstance = instance,
            HCursor = arrow,
            HIcon = LoadLargeIcon(),
            LpszClassName = "4018Overlay",
        };
        Win32.RegisterClass(ref wc);

        // CreateWindowEx sends messages before it returns, so Dispatch reads this field to bind
        // the new handle on WM_NCCREATE; it is cleared once creation is done.
        _creating = this;
        // Created off-screen at 10x10; the real position and size come from the first
        // UpdateLayeredWindow in Blit.
        _hwnd = Win32.CreateWindowEx(
            Win32.WsExToolWindow | Win32.WsExTopmost | Win32.WsExNoActivate | Win32.WsExLayered | WsExNoRedirectionBitmap,
            "4018Overlay",
            "melratix 倒计时",
            unchecked((int)Win32.WsPopup),
            -32000, -32000, 10, 10,
            nint.Zero, nint.Zero, instance, nint.Zero);
        _creating = null;
        // A zero handle means creation failed, and the instance would be unusable.
        if (_hwnd == nint.Zero)
        {
            throw new InvalidOperationException("悬浮窗没有创建出来");
        }

        Map[_hwnd] = this;
        Win32.StripFrame(_hwnd);
    }

    public void Show()
    {
        // Hide set an empty region; passing a zero region gives back the whole window area.
        Win32.SetWindowRgn(_hwnd, nint.Zero, false);
        // Set before Present, because Present skips the blit while the window is not visible.
        Visible = true;
        // Forced because Present also updates its cache while hidden, so without force the first
        // frame after showing might never be pushed.
        Present(force: true);
        Win32.ShowWindow(_hwnd, Win32.ShowNoActivate);
        Win32.StripFrame(_hwnd);
        KeepTopmost();
    }

    /// <summary>
    /// 隐藏：先画一帧空白、把窗口区域清空，再移到屏幕外。
    /// </summary>
    public void Hide()
    {
        Visible = false;
        if (_hwnd == nint.Zero)
        {
            return;
        }
        if (_frame is not null)
        {
            // A blank frame of the same size is pushed first so the old digits do not linger in
            // the layered window.
            Blit(DigitFrame.Blank(_frame.Width, _frame.Height), _surface.Left, _surface.Top);
        }
        var empty = Win32.CreateRectRgn(0, 0, 0, 0);
        if (empty != nint.Zero)
        {
            Win32.SetWindowRgn(_hwnd, empty, true);
        }
        Win32.HideOffScreen(_hwnd);
    }

    /// <summary>
    /// 重画：倒计时、紧急脉冲、拉伸、换背景、结束动画都经它过去。
    ///
    /// 脉冲和结束动画按相位分桶，桶号参与重画判断；只有内容或桶变化时才重新渲染。
    /// </summary>
    public void Present(bool force = false)
    {
        if (_hwnd == nint.Zero)
        {
            return;
        }
        int pulse = -1;
        float factor = 0f;
        var paint = CaptionPaint.Still;
        if (_surface.Urgent)
        {
            // Example: at TickCount64 = 5000 the phase is 5000 % 1100 = 600, so the bucket is 600
            // / 80 = 7 and the cycle is 0.545.
            var phase = (int)((ulong)Environment.TickCount64 % UrgentPeriodMs);
            pulse = phase / UrgentBucketMs;
            var cycle = phase / (double)UrgentPeriodMs;
            // Raised cosine from 0 at phase 0 to 1 at mid-period; at cycle 0.545 it gives 0.5 -
            // 0.5 × cos(3.43) ≈ 0.98.
            factor = (float)(0.5 - 0.5 * Math.Cos(cycle * Math.PI * 2));
        }
        else if (_surface.Ended && _surface.EndAnimEnabled)
        {
            var sample = EndAnimClock.Sample(_surface.EndAnimTemplate, Environment.TickCount64);
            pulse = sample.Bucket;
            paint = CaptionPaint.From(_surface.EndAnimTemplate, sample);
        }
        // Font size is compared with a 0.1 px tolerance so float noise does not cause a render; a
        // changed bucket alone forces one, which drives the animation.
        var repaint = force
            || _frame is null
            || _drawnDisplay != _surface.Display
            || _drawnBackground != _surface.Background
            || MathF.Abs(_drawnFont - _surface.FontPx) > 0.1f
            || _drawnUrgent != _surface.Urgent
            || _drawnEnded != _surface.Ended
            || _drawnEndAnim != _surface.EndAnimEnabled
            || _drawnTemplate != _surface.EndAnimTemplate
            || pulse != _drawnPulse;
        if (repaint)
        {
            _frame = DigitFrame.Render(_surface.Display, _surface.Background, _surface.FontPx, _surface.Urgent, factor, paint);
            _drawnDisplay = _surface.Display;
            _drawnBackground = _surface.Background;
            _drawnFont = _surface.FontPx;
            _drawnUrgent = _surface.Urgent;
            _drawnEnded = _surface.Ended;
            _drawnEndAnim = _surface.EndAnimEnabled;
            _drawnTemplate = _surface.EndAnimTemplate;
            _drawnPulse = pulse;
        }
        // 没有变化就不刷新分层窗口。
        if (!Visible || _frame is null || !repaint)
        {
            return;
        }
        // Positions are settled for the new frame size before the blit, so a corner-snapped window
        // stays flush when its size changes.
        EnsurePosition(_frame.Width, _frame.Height);
        Blit(_frame, _surface.Left, _surface.Top);
    }

    /// <summary>
    /// 按设置重新置顶，或让出置顶。
    /// </summary>
    public void KeepTopmost()
    {
        if (_hwnd == nint.Zero || !Visible)
        {
            return;
        }
        // YieldTopmost gives up the topmost band; otherwise the window is put back on top each
        // call.
        var want = _surface.YieldTopmost ? Win32.HwndNotTopmost : Win32.HwndTopmost;
        // Z-order only: no move, size, activation or redraw. The frame is pushed again below.
        Win32.SetWindowPos(_hwnd, want, 0, 0, 0, 0,
            Win32.SwpNoMove | Win32.SwpNoSize | Win32.SwpNoActivate | SwpNoRedraw);
        Win32.StripFrame(_hwnd);
        if (_frame is not null)
        {
            Blit(_frame, _surface.Left, _surface.Top);
        }
    }

    private void EnsurePosition(int width, int height)
    {
        var work = Win32.WorkArea(_hwnd);
        // The first placement uses the saved corner, or the top-right when none is set, and is
        // persisted once; a window without a corner keeps its free position.
        if (!_surface.Placed)
        {
            var origin = Snap.Origin(_surface.Corner ?? SnapCorner.TopRight, width, height, work);
            _surface.Left = origin.X;
            _surface.Top = origin.Y;
            _surface.Placed = true;
            _persist();
        }
        else if (_surface.Corner is { } owned)
        {
            // 框的尺寸可能变了，按自己的吸附角重新对齐。
            var origin = Snap.Origin(owned, width, height, work);
            _surface.Left = origin.X;
            _surface.Top = origin.Y;
        }
    }

    // --- 低层 blit：分层窗口通过 UpdateLayeredWindow 把像素拷进去 ---

    private void Blit(DigitFrame frame, int x, int y)
    {
        // A screen DC and a memory DC host a top-down 32-bit DIB. The finally block releases all
        // three on every path, including an early return.
        var screen = Win32.GetDC(nint.Zero);
        var memory = Win32.CreateCompatibleDC(screen);
        var info = new Win32.BitmapInfo
        {
            Header = new Win32.BitmapInfoHeader
            {
                BiSize = 40,
                BiWidth = frame.Width,
                BiHeight = -frame.Height,
                BiPlanes = 1,
                BiBitCount = 32,
            },
        };
        var dib = Win32.CreateDIBSection(screen, ref info, 0, out var bits, nint.Zero, 0);
        try
        {
            if (dib == nint.Zero || bits == nint.Zero)
            {
                AppLog.Write("window", "分层位图创建失败");
                return;
            }
            // Copies the frame's premultiplied bytes straight into the DIB. Per-pixel alpha
            // through AC_SRC_ALPHA requires premultiplied color.
            Marshal.Copy(frame.Premultiplied, 0, bits, frame.Premultiplied.Length);
            var previous = Win32.SelectObject(memory, dib);
            var destination = new Win32.Point { X = x, Y = y };
            var size = new Win32.Size { Cx = frame.Width, Cy = frame.Height };
            var source = new Win32.Point();
            var blend = new Win32.BlendFunction
            {
                SourceConstantAlpha = 255,
                AlphaFormat = Win32.AcSrcAlpha,
            };
            // Sets position, size and pixels in one call; ULW_ALPHA blends with per-pixel alpha at
            // full constant opacity.
            if (!Win32.UpdateLayeredWindow(_hwnd, screen, ref destination, ref size, memory, ref source, 0, ref blend, Win32.UlwAlpha))
            {
                AppLog.Write("window", $"UpdateLayeredWindow 失败 {Marshal.GetLastWin32Error()}");
            }
            // The original bitmap goes back into the memory DC before the DIB is deleted in
            // finally.
            Win32.SelectObject(memory, previous);
        }
        finally
        {
            if (dib != nint.Zero)
            {
                Win32.DeleteObject(dib);
            }
            Win32.DeleteDC(memory);
            Win32.ReleaseDC(nint.Zero, screen);
        }
    }

    // --- 消息 ---

    private nint OnMessage(uint msg, nint wParam, nint lParam)
    {
        try
        {
            switch (msg)
            {
                case WmEraseBackground:
                    // Returning 1 reports the background as erased, so nothing is painted over the
                    // layered content.
                    return new nint(1);
                case Win32.WmLButtonDown:
                    BeginPointer(lParam);
                    return nint.Zero;
                case Win32.WmMouseMove:
                    MovePointer();
                    return nint.Zero;
                case Win32.WmLButtonUp:
                    EndPointer();
                    return nint.Zero;
                case Win32.WmRButtonUp:
                    ShowMenu();
                    return nint.Zero;
                case Win32.WmSetCursor:
                    // Over the grip the cursor becomes the diagonal resize arrow, and 1 stops the
                    // default handler from resetting it; elsewhere the class cursor applies.
                    if (OverGrip())
                    {
                        Win32.SetCursor(Win32.LoadCursor(nint.Zero, new nint(Win32.Idc.SizeNwse)));
                        return new nint(1);
                    }
                    break;
                case Win32.WmClose:
                    // Closing only hides the window; the handle and its map entry stay.
                    Hide();
                    return nint.Zero;
            }
        }
        catch (Exception exception)
        {
            // A failing handler is logged and the message falls through to default processing, so
            // exceptions never cross back into native code.
            AppLog.Write("window", exception.ToString());
        }
        return Win32.DefWindowProc(_hwnd, msg, wParam, lParam);
    }

    private void BeginPointer(nint lParam)
    {
        // 位移基线用屏幕坐标记录。
        Win32.GetCursorPos(out var cursor);
        _dragX = cursor.X;
        _dragY = cursor.Y;
        _originLeft = _surface.Left;
        _originTop = _surface.Top;
        _originFont = _surface.FontPx;
        // The grip test uses the client coordinates in lParam, while the movement baseline above
        // uses screen coordinates.
        _resizing = OverGrip(lParam);
        _dragging = !_resizing;
        // Capture keeps mouse messages coming when the cursor leaves the small window during a
        // drag.
        Win32.SetCapture(_hwnd);
    }

    private void MovePointer()
    {
        if (!_dragging && !_resizing)
        {
            return;
        }
        Win32.GetCursorPos(out var cursor);
        if (_resizing)
        {
            // Dragging down 100 px adds 45 px of font, clamped to 28..220. The corner is cleared
            // so EnsurePosition keeps the top-left fixed while the frame grows.
            _surface.FontPx = Math.Clamp(_originFont + (cursor.Y - _dragY) * 0.45f, 28, 220);
            _surface.Corner = null;
            Present(force: true);
            return;
        }
        // A move only pushes the existing frame at the new position; nothing is rendered again.
        _surface.Left = _originLeft + (cursor.X - _dragX);
        _surface.Top = _originTop + (cursor.Y - _dragY);
        _surface.Corner = null;
        if (_frame is not null)
        {
            Blit(_frame, _surface.Left, _surface.Top);
        }
    }

    private void EndPointer()
    {
        if (!_dragging && !_resizing)
        {
            return;
        }
        _dragging = false;
        _resizing = false;
        Win32.ReleaseCapture();
        if (_frame is null)
        {
            return;
        }
        var work = Win32.WorkArea(_hwnd);
        // Nearest gives a corner or null. A null clears the corner and the window stays where it
        // was dropped, and the new position is persisted in both cases.
        var near = Snap.Nearest(_surface.Left, _surface.Top, _frame.Width, _frame.Height, work);
        _surface.Corner = near;
        // 靠近角落就吸附过去，否则留在原地。
        if (near is { } owned)
        {
            var origin = Snap.Origin(owned, _frame.Width, _frame.Height, work);
            _surface.Left = origin.X;
            _surface.Top = origin.Y;
            Blit(_frame, _surface.Left, _surface.Top);
        }
        _persist();
    }

    /// <summary>
    /// Screen-coordinate grip test for WM_SETCURSOR; both bounds are inclusive, so the range covers
    /// GripSize + 1 pixels.
    /// </summary>
    private bool OverGrip()
    {
        if (_frame is null || !Win32.GetCursorPos(out var cursor))
        {
            return false;
        }
        return cursor.X >= _surface.Left + _frame.Width - GripSize
            && cursor.X <= _surface.Left + _frame.Width
            && cursor.Y >= _surface.Top + _frame.Height - GripSize
            && cursor.Y <= _surface.Top + _frame.Height;
    }

    private bool OverGrip(nint lParam)
    {
        if (_frame is null)
        {
            return false;
        }
        // The low and high words of lParam hold the client x and y; casting to short keeps
        // negative coordinates signed.
        var x = (short)(lParam.ToInt64() & 0xffff);
        var y = (short)((lParam.ToInt64() >> 16) & 0xffff);
        // Only lower bounds are checked, because a click in the client area is already inside the
        // frame.
        return x >= _frame.Width - GripSize && y >= _frame.Height - GripSize;
    }

    /// <summary>
    /// 优先用自绘菜单；没有弹出或出错时退回系统弹出菜单。
    /// </summary>
    private void ShowMenu()
    {
        if (!Win32.GetCursorPos(out var at))
        {
            return;
        }
        try
        {
            // The custom menu gets the first chance; if it does not show or it throws, the system
            // popup below is used.
            if (ChromeMenu.TryShow(
                _hwnd,
                at.X,
                at.Y,
                [
                    ChromeMenu.Entry.Command(MenuStart, "开始", _surface.CanStart || _surface.CanResume, ChromeMenu.Glyph.Play),
                    ChromeMenu.Entry.Command(MenuPause, "暂停", _surface.CanPause, ChromeMenu.Glyph.Pause),
                    ChromeMenu.Entry.Command(MenuReset, "复位", true, ChromeMenu.Glyph.Reset),
                    ChromeMenu.Entry.Sep(),
                    ChromeMenu.Entry.Command(MenuToggle, "隐藏/显示", true, ChromeMenu.Glyph.Hide, true),
                ],
                RunMenu))
            {
                return;
            }
        }
        catch (Exception exception)
        {
            AppLog.Write("menu", exception.ToString());
        }
        ShowSystemMenu(at);
    }

    private void RunMenu(int command)
    {
        switch (command)
        {
            // Start sends "start" when CanStart holds and "resume" otherwise; unknown ids,
            // including 0 for a dismissed menu, do nothing.
            case MenuStart: _command(_surface.CanStart ? "start" : "resume"); break;
            case MenuPause: _command("pause"); break;
            case MenuReset: _command("reset"); break;
            case MenuToggle: _toggle(); break;
        }
    }

    /// <summary>系统弹出菜单：以 TPM_RETURNCMD 直接取回所选命令。</summary>
    private void ShowSystemMenu(Win32.Point at)
    {
        var menu = Win32.CreatePopupMenu();
        Win32.AppendMenu(menu, _surface.CanStart || _surface.CanResume ? Win32.MfEnabled : Win32.MfGrayed, MenuStart, "开始");
        Win32.AppendMenu(menu, _surface.CanPause ? Win32.MfEnabled : Win32.MfGrayed, MenuPause, "暂停");
        Win32.AppendMenu(menu, Win32.MfEnabled, MenuReset, "复位");
        Win32.AppendMenu(menu, Win32.MfEnabled, MenuToggle, "隐藏/显示");

        // 弹出菜单前先成为前台窗口，否则点到别处时菜单不会关闭。
        Win32.SetForegroundWindow(_hwnd);
        // TPM_NONOTIFY with TPM_RETURNCMD returns the chosen id instead of posting WM_COMMAND, and
        // 0 when the menu is dismissed.
        var chosen = Win32.TrackPopupMenu(menu, TpmRightButton | TpmNoNotify | TpmReturnCmd, at.X, at.Y, 0, _hwnd, nint.Zero);
        // The posted WM_NULL gives the window a message to process after the menu closes, as is
        // usual after TrackPopupMenu.
        Win32.PostMessage(_hwnd, Win32.WmNull, nint.Zero, nint.Zero);
        Win32.DestroyMenu(menu);
        RunMenu(chosen);
    }

    /// <summary>从当前可执行文件取出大图标。</summary>
    private static nint LoadLargeIcon()
    {
        var exe = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe))
        {
            return nint.Zero;
        }
        // Asks for one icon at index 0; a zero count means the executable has none and the class
        // gets no icon.
        if (Win32.ExtractIconEx(exe, 0, out var large, out var small, 1) == 0)
        {
            return nint.Zero;
        }
        // Only the large icon is kept for the window class, so a separate small one is destroyed.
        if (small != nint.Zero && small != large)
        {
            Win32.DestroyIcon(small);
        }
        return large;
    }

    private static nint Dispatch(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        // Messages sent before WM_NCCREATE find no map entry and go to DefWindowProc.
        if (msg == Win32.WmNcCreate && _creating is not null)
        {
            Map[hwnd] = _creating; // 创建期间的消息：CreateWindow 尚未返回。
            _creating._hwnd = hwnd;
        }
        return Map.TryGetValue(hwnd, out var window)
            ? window.OnMessage(msg, wParam, lParam)
            : Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }
}
