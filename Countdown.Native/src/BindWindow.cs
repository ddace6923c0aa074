/*
 * Builds and runs a borderless popup that asks for a phone number and passes the entered text to a
 * caller-supplied check. Create registers the class, builds the window off-screen with two child
 * controls and sizes everything from one DPI value read at creation. Show, Raise and Reveal center
 * the window on the work area under the cursor, while Hide moves it off-screen and fires Hidden.
 * The static Dispatch routes top-level messages to OnMessage through Map, and OnHook subclasses
 * the edit and button through Hooks. Painting and layout both read the _field and _close
 * rectangles that Layout computes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static Countdown.Native.Win32;

namespace Countdown.Native;

/// <summary>
/// “绑定手机” screen: brand header, title, body copy, a rounded field with a “+86” prefix, an owner-drawn
/// blue button, notes and a close mark. A layered, topmost popup that hides instead of closing.
/// </summary>
internal sealed class BindWindow
{
    /// <summary>
    /// Logical sizes at 96 DPI; every use passes through S, so the real pixels follow _dpi.
    /// </summary>
    private const int ClientWidth = 440;
    private const int ClientHeight = 556;
    private const int Margin = 28;
    private const int HeaderHeight = 128;
    /// <summary>
    /// Child control IDs, compared against the low word of WM_COMMAND's wParam.
    /// </summary>
    private const int PhoneEdit = 101;
    private const int Bind = 102;

    /// <summary>
    /// Routes a top-level HWND to its instance for Dispatch; filled during WM_NCCREATE and again
    /// after CreateWindowEx returns.
    /// </summary>
    private static readonly Dictionary<IntPtr, BindWindow> Map = new();
    /// <summary>
    /// Per-child subclass state keyed by the child HWND, looked up by the shared OnHook procedure.
    /// </summary>
    private static readonly Dictionary<IntPtr, Hook> Hooks = new();
    /// <summary>
    /// Holding the delegates in static fields keeps them reachable for as long as Windows holds
    /// their function pointers.
    /// </summary>
    private static readonly WndProc Thunk = Dispatch;
    private static readonly WndProc HookThunk = OnHook;
    private readonly Func<string, bool> _bind;
    /// <summary>
    /// Set only across the CreateWindowEx call, so messages sent before it returns can still find
    /// this instance.
    /// </summary>
    private static BindWindow? _creating;

    private IntPtr _hwnd, _phone, _button;
    private IntPtr _titleFont, _bodyFont, _smallFont, _phoneFont, _fieldBrush, _lineBrush;
    /// <summary>
    /// Hit and paint rectangles in client pixels, recomputed by Layout on every WM_SIZE.
    /// </summary>
    private Rect _close, _field;
    /// <summary>
    /// Tracks edit focus from EN_SETFOCUS/EN_KILLFOCUS; Paint draws the field border only while it
    /// is true.
    /// </summary>
    private bool _focused;
    private string _error = "";
    private string _status = "";
    /// <summary>
    /// Read once in Create; S and every size derived from it use this value for the window's
    /// lifetime.
    /// </summary>
    private int _dpi = 96;

    public BindWindow(Func<string, bool> bind) => _bind = bind;

    public IntPtr Hwnd => _hwnd;
    public bool Visible { get; private set; }
    public Action? Hidden { get; set; }

    // --------------------------------------------------------------- creation

    public void Create()
    {
        // DPI of the monitor at screen point (0,0); the window keeps this scale even if later
        // shown elsewhere.
        _dpi = DpiAt(0, 0);
        var instance = Instance;
        var wc = new WndClass
        {
            Style = CS_HREDRAW | CS_VREDRAW,
            LpfnWndProc = Thunk,
            HInstance = instance,
            HCursor = LoadCursor(IntPtr.Zero, IDC_ARROW),
            HIcon = LoadLargeIcon(),
            HbrBackground = (IntPtr)(COLOR_WINDOW + 1),
            LpszClassName = "4018Bind"
        };
        RegisterClass(ref wc);

        _creating = this;
        // Created at -32000,-32000 so it stays out of sight until Reveal places it.
        _hwnd = CreateWindowEx(
            WS_EX_APPWINDOW | WS_EX_TOPMOST | WS_EX_LAYERED,
            "4018Bind", "绑定手机号",
            WS_POPUP | WS_CLIPCHILDREN,
            -32000, -32000, S(ClientWidth), S(ClientHeight),
            IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
        // Cleared right away so a later window creation cannot be routed to this instance by
        // mistake.
        _creating = null;
        if (_hwnd == IntPtr.Zero) throw new InvalidOperationException("绑定窗没有创建出来");
        Map[_hwnd] = this;
        MakeUniformlyOpaque(_hwnd);
        int radius = Math.Max(12, S(16));
        // CreateRoundRectRgn leaves out the right and bottom edges, so the +1 makes the region
        // cover the full client size.
        var region = CreateRoundRectRgn(0, 0, S(ClientWidth) + 1, S(ClientHeight) + 1, radius, radius);
        if (region != IntPtr.Zero) SetWindowRgn(_hwnd, region, false);

        _titleFont = Font(22, 700);
        _bodyFont = Font(15, 400);
        _smallFont = Font(12, 400);
        _phoneFont = Font(20, 600, "Consolas");
        _fieldBrush = CreateSolidBrush(Rgb(0xEF, 0xF4, 0xFF));
        _lineBrush = CreateSolidBrush(Rgb(0xE2, 0xE8, 0xF0));
        _header = Countdown.Native.BrandImages.TryHeader();

        // Children start at a placeholder 10x10; Layout at the end of Create gives them their real
        // bounds.
        _phone = Child("edit", "", 0, 0, 10, 10, PhoneEdit, WS_TABSTOP | ES_AUTOHSCROLL);
        _button = Child("button", "绑定并开始", 0, 0, 10, 10, Bind, WS_TABSTOP | BS_OWNERDRAW);
        ApplyFont(_phone, _phoneFont);
        ApplyFont(_button, _bodyFont);
        // Caps input at 24 characters, which fits the 32-character buffer Submit reads into.
        SendMessage(_phone, EM_SETLIMITTEXT, (IntPtr)24, IntPtr.Zero);
        int inset = S(6);
        // EM_SETMARGINS packs the left margin in the low word and the right margin in the high
        // word, here both S(6).
        SendMessage(_phone, EM_SETMARGINS, (IntPtr)(EC_LEFTMARGIN | EC_RIGHTMARGIN), (IntPtr)(inset | (inset << 16)));
        SendMessageText(_phone, EM_SETCUEBANNER, IntPtr.Zero, "例如 138 0000 melratix");
        // The button is fully owner-drawn, so its erase is skipped; only the edit hides the window
        // on Escape.
        InstallHook(_button, skipErase: true, escapeHides: false);
        InstallHook(_phone, skipErase: false, escapeHides: true);
        Layout();
    }

    // ------------------------------------------------------------ show/hide

    public void Show(string? prefill)
    {
        // Does nothing before Create succeeds.
        if (_hwnd == IntPtr.Zero) return;
        _error = "";
        if (!string.IsNullOrEmpty(prefill))
        {
            // Prefilled text is selected in full so typing replaces it; a null or empty prefill
            // keeps whatever text is already there.
            SetWindowText(_phone, prefill);
            SendMessage(_phone, EM_SETSEL, IntPtr.Zero, (IntPtr)(-1));
        }
        Reveal();
    }

    /// <summary>Re-assert presence for an already-open window. Never disturbs text.</summary>
    public void Raise()
    {
        // Only acts while logically visible; a hidden window stays hidden.
        if (_hwnd == IntPtr.Zero || !Visible) return;
        // If the window was pushed off-screen or shrunk, it falls back to a full Reveal, which
        // centers it again.
        if (IsOnScreen()) { MakeUniformlyOpaque(_hwnd); NudgeToForeground(_hwnd); MakeUniformlyOpaque(_hwnd); InvalidateRect(_hwnd, IntPtr.Zero, false); UpdateWindow(_hwnd); }
        else Reveal();
    }

    /// <summary>Keep it above other topmost windows without grabbing focus.</summary>
    public void StayAbove()
    {
        if (_hwnd == IntPtr.Zero || !Visible) return;
        KeepTopmostNoActivate(_hwnd);
    }

    public void Hide()
    {
        // Visible is cleared before Hidden runs, so the handler already sees the window as hidden.
        Visible = false;
        HideOffScreen(_hwnd);
        Hidden?.Invoke();
    }

    private void Reveal()
    {
        // Recomputed on each reveal, so the window follows the monitor the cursor is on.
        var area = ResolveWorkArea();
        var origin = BindPlacement.Center(area, S(ClientWidth), S(ClientHeight));
        Visible = true;
        MakeUniformlyOpaque(_hwnd);
        ForceOnScreen(_hwnd, origin.X, origin.Y, S(ClientWidth), S(ClientHeight));
        MakeUniformlyOpaque(_hwnd);
        // Focus goes to the edit so the user can type right away.
        if (_phone != IntPtr.Zero) SetFocus(_phone);
        InvalidateRect(_hwnd, IntPtr.Zero, false);
        UpdateWindow(_hwnd);
    }

    private bool IsOnScreen()
    {
        // Needs at least 80x80 pixels on the virtual screen, so a window parked off-screen by Hide
        // fails the check.
        return GetWindowRect(_hwnd, out var rect) && rect.Width >= 80 && rect.Height >= 80
            && IsOnVirtualScreen(rect.Left, rect.Top, rect.Width, rect.Height);
    }

    private static Rect ResolveWorkArea()
    {
        // Tries the work area under the cursor first, then the primary screen size, then a fixed
        // 1280x780 rectangle at (80,80).
        if (GetCursorPos(out var cursor))
        {
            var area = WorkAreaAt(cursor.X, cursor.Y);
            if (BindPlacement.IsUsable(area)) return area;
        }
        var screen = new Rect { Left = 0, Top = 0, Right = GetSystemMetrics(SM_CXSCREEN), Bottom = GetSystemMetrics(SM_CYSCREEN) };
        if (BindPlacement.IsUsable(screen)) return screen;
        return new Rect { Left = 80, Top = 80, Right = 1360, Bottom = 860 };
    }

    public void SetStatus(string status)
    {
        // A null status becomes empty, which Draw skips.
        _status = status ?? "";
        if (_hwnd != IntPtr.Zero) InvalidateRect(_hwnd, IntPtr.Zero, false);
    }

    private void Submit()
    {
        // Capacity 32 exceeds the 24-character edit limit, so the whole entry is read.
        var text = new System.Text.StringBuilder(32);
        GetWindowText(_phone, text, text.Capacity);
        // Validation is left to the caller's delegate: true hides the window, false shows the hint
        // in red above the button.
        if (_bind(text.ToString()))
        {
            _error = "";
            Hide();
        }
        else
        {
            _error = "请填写 11 位手机号（1 开头，第二位 3–9）。";
            InvalidateRect(_hwnd, IntPtr.Zero, false);
        }
    }

    // --------------------------------------------------------------- layout

    private void Layout()
    {
        int margin = S(Margin);
        GetClientRect(_hwnd, out var client);
        // At 96 DPI with a 440-wide client and margin 28, width is 440-56=384; S(120) is the floor
        // on narrow clients.
        int width = Math.Max(S(120), client.Width - margin * 2);
        // The close box sits in the top-right corner inside the header band, which is why
        // WM_NCHITTEST excludes it from the drag area.
        _close = Box(client.Width - margin - S(22), S(14), S(22), S(22));
        _field = Box(margin, S(266), width, S(52));
        // The edit sits inside _field to the right of the 64-pixel "+86" prefix and divider: at 96
        // DPI, x=100, y=276 and width 384-84=300.
        MoveWindow(_phone, margin + S(72), S(276), Math.Max(S(40), width - S(84)), S(32), true);
        MoveWindow(_button, margin, S(400), width, S(48), true);
    }

    // ---------------------------------------------------------------- paint

    private void Paint(IntPtr hdc)
    {
        GetClientRect(_hwnd, out var client);
        int margin = S(Margin);
        int width = client.Width;
        PaintHeader(hdc, width);
        // Fill matches _fieldBrush and WM_CTLCOLOREDIT, so the edit blends into the rounded field.
        PaintRound(hdc, _field.Left, _field.Top, _field.Width, _field.Height, S(10), 0xFFEFF4FFu,
            _focused ? 0xFF0051D5u : 0u);
        // One-pixel divider 64 pixels into the field, separating the prefix from the edit.
        var divider = Box(_field.Left + S(64), _field.Top + S(14), S(1), S(24));
        FillRect(hdc, ref divider, _lineBrush);

        int bodyWidth = width - margin * 2;
        Draw(hdc, "绑定手机号", _titleFont, Rgb(0x0B, 0x1C, 0x30), margin, S(144), bodyWidth, S(34), DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, "在手机浏览器输入同一个手机号即可开始控制。没有密码，也不用注册。", _bodyFont,
            Rgb(0x45, 0x46, 0x4D), margin, S(184), bodyWidth, S(52), DT_WORDBREAK | DT_NOPREFIX);
        Draw(hdc, "手机号", _smallFont, Rgb(0x0B, 0x1C, 0x30), margin, S(242), S(120), S(18), DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, "1 开头，第二位 3–9", _smallFont, Rgb(0x64, 0x74, 0x8B), margin, S(242), bodyWidth, S(18), DT_RIGHT | DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, "+86", _phoneFont, Rgb(0x0B, 0x1C, 0x30), _field.Left, _field.Top, S(64), _field.Height, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, "没有短信验证。这个号码只用来把手机和这台电脑配在一起。", _smallFont, Rgb(0x64, 0x74, 0x8B),
            margin, S(326), bodyWidth, S(40), DT_WORDBREAK | DT_NOPREFIX);
        // Empty _error or _status strings draw nothing, because Draw returns on empty text.
        Draw(hdc, _error, _smallFont, Rgb(0xBA, 0x1A, 0x1A), margin, S(370), bodyWidth, S(22), DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, _status, _smallFont, Rgb(0x45, 0x46, 0x4D), margin, S(458), bodyWidth, S(44), DT_WORDBREAK | DT_NOPREFIX);
        Draw(hdc, "绑定后，用手机打开控制页，输入同一个号码。", _smallFont, Rgb(0x76, 0x77, 0x7D),
            margin, S(508), bodyWidth, S(28), DT_CENTER | DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, "×", _bodyFont, Rgb(0x64, 0x74, 0x8B), _close.Left, _close.Top - S(2), _close.Width, _close.Height, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
    }

    private void PaintHeader(IntPtr hdc, int width)
    {
        int headerHeight = S(HeaderHeight);
        // Uses the embedded header image when it loaded and GDI+ draws it; the return skips the
        // fallback.
        if (_header != IntPtr.Zero)
        {
            try
            {
                GdiPlus.Ensure();
                var graphics = GdiPlus.FromHdc(hdc);
                try { GdiPlus.DrawImage(graphics, _header, 0, 0, width, headerHeight); }
                finally { GdiPlus.DeleteGraphics(graphics); }
                return;
            }
            catch (Exception ex) { AppLog.Write("bind", ex.Message); }
        }
        // Fallback band: a flat fill plus three centered text lines, used when there is no image
        // or drawing threw.
        var band = Box(0, 0, width, headerHeight);
        var brush = CreateSolidBrush(Rgb(0xF4, 0xF6, 0xF8));
        FillRect(hdc, ref band, brush);
        DeleteObject(brush);
        Draw(hdc, "melratix.cn", _titleFont, Rgb(0x1A, 0x1A, 0x1A), 0, S(28), width, S(40), DT_CENTER | DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, "倒计时", _bodyFont, Rgb(0x5A, 0x65, 0x70), 0, S(72), width, S(28), DT_CENTER | DT_SINGLELINE | DT_NOPREFIX);
        Draw(hdc, "绑定手机后可用手机远程控时", _smallFont, Rgb(0x8B, 0x93, 0x9E),
            0, S(104), width, S(20), DT_CENTER | DT_SINGLELINE | DT_NOPREFIX);
    }

    private void PaintButton(DrawItem item)
    {
        var area = item.RcItem;
        // Bit 0x1 of itemState is ODS_SELECTED, set while the button is pressed; it picks the
        // darker fill.
        bool pressed = (item.ItemState & 0x1) != 0;
        uint fill = pressed ? 0xFF003EA8u : 0xFF0051D5u;
        // Buffer is given the item's rectangle, so the callback paints relative to (0,0) in its
        // own DC.
        Buffer(item.Hdc, area.Left, area.Top, area.Width, area.Height, hdc =>
        {
            PaintRound(hdc, 0, 0, area.Width, area.Height, S(10), fill, 0);
            Draw(hdc, "绑定并开始", _bodyFont, Rgb(0xFF, 0xFF, 0xFF), 0, 0, area.Width, area.Height, DT_CENTER | DT_VCENTER | DT_SINGLELINE | DT_NOPREFIX);
        });
    }

    /// <summary>
    /// Colors are 0xAARRGGBB; a border of 0 means no outline.
    /// </summary>
    private void PaintRound(IntPtr hdc, int x, int y, int width, int height, int radius, uint fill, uint border)
    {
        IntPtr graphics = IntPtr.Zero, path = IntPtr.Zero, brush = IntPtr.Zero, pen = IntPtr.Zero;
        try
        {
            GdiPlus.Ensure();
            graphics = GdiPlus.FromHdc(hdc);
            GdiPlus.Check(GdiPlus.GdipSetSmoothingMode(graphics, GdiPlus.SmoothingModeAntiAlias));
            path = GdiPlus.CreatePath();
            GdiPlus.AddRoundRect(path, x, y, width, height, radius);
            brush = GdiPlus.CreateBrush(fill);
            GdiPlus.Check(GdiPlus.GdipFillPath(graphics, brush, path));
            if (border != 0)
            {
                pen = GdiPlus.CreatePen(border, 2f);
                GdiPlus.Check(GdiPlus.GdipDrawPath(graphics, pen, path));
            }
            // On success the return still runs the finally cleanup; the GDI fill below runs only
            // after an exception.
            return;
        }
        catch (Exception ex) { AppLog.Write("bind", ex.Message); }
        finally
        {
            if (pen != IntPtr.Zero) GdiPlus.GdipDeletePen(pen);
            if (brush != IntPtr.Zero) GdiPlus.GdipDeleteBrush(brush);
            if (path != IntPtr.Zero) GdiPlus.DeletePath(path);
            if (graphics != IntPtr.Zero) GdiPlus.DeleteGraphics(graphics);
        }
        var fallback = Box(x, y, width, height);
        // Rebuilds a GDI color from the red, green and blue bytes of the ARGB fill, dropping
        // alpha, so corners turn square instead of rounded.
        var fallbackBrush = CreateSolidBrush(Rgb((int)(fill >> 16 & 0xFF), (int)(fill >> 8 & 0xFF), (int)(fill & 0xFF)));
        FillRect(hdc, ref fallback, fallbackBrush);
        DeleteObject(fallbackBrush);
    }

    private void Draw(IntPtr hdc, string text, IntPtr font, uint color, int x, int y, int width, int height, uint format)
    {
        if (string.IsNullOrEmpty(text) || font == IntPtr.Zero) return;
        // The previous font is put back afterwards so the shared DC is left as it was found.
        var old = SelectObject(hdc, font);
        SetTextColor(hdc, color);
        SetBkMode(hdc, TRANSPARENT);
        var box = Box(x, y, width, height);
        DrawText(hdc, text, -1, ref box, format);
        SelectObject(hdc, old);
    }

    // -------------------------------------------------------------- helpers

    // GDI font: negative height = character height in pixels at this monitor's DPI.
    private IntPtr Font(int size, int weight, string face = "Microsoft YaHei UI")
        => CreateFont(-S(size), 0, 0, 0, weight, 0, 0, 0, DEFAULT_CHARSET, 0, 0, CLEARTYPE_QUALITY, DEFAULT_PITCH, face);

    /// <summary>
    /// Rounds to the nearest pixel with a minimum of 1: at 144 DPI, S(28) = (4032+48)/96 = 42.
    /// </summary>
    private int S(int logical) => Math.Max(1, (logical * _dpi + 96 / 2) / 96);

    private static Rect Box(int x, int y, int width, int height)
        => new() { Left = x, Top = y, Right = x + width, Bottom = y + height };

    /// <summary>
    /// Half-open test: the right and bottom edges fall outside.
    /// </summary>
    private static bool Hits(Rect box, int x, int y) => x >= box.Left && y >= box.Top && x < box.Right && y < box.Bottom;

    private IntPtr Child(string className, string text, int x, int y, int width, int height, int id, uint style = 0)
        => CreateWindowEx(0, className, text, WS_CHILD | WS_VISIBLE | style,
            x, y, width, height, _hwnd, new IntPtr(id), Instance, IntPtr.Zero);

    private void InstallHook(IntPtr child, bool skipErase, bool escapeHides)
    {
        // Subclasses the child; the returned old procedure is kept so OnHook can forward
        // everything it does not handle.
        var previous = SetWindowLongPtr(child, GWLP_WNDPROC, Marshal.GetFunctionPointerForDelegate(HookThunk));
        // A zero result leaves no Hook entry for this child.
        if (previous == IntPtr.Zero) return;
        Hooks[child] = new Hook { Owner = this, Old = previous, SkipErase = skipErase, EscapeHides = escapeHides };
    }

    private static void ApplyFont(IntPtr hwnd, IntPtr font) => SendMessage(hwnd, WM_SETFONT, font, (IntPtr)1);

    private IntPtr OnMessage(uint message, IntPtr wParam, IntPtr lParam)
    {
        try
        {
            // Closing only hides; the window and its GDI objects stay alive for the next Show.
            if (message == WM_CLOSE) { Hide(); return IntPtr.Zero; }
            // Reporting the background as erased avoids a separate fill, since Paint covers the
            // client area.
            if (message == WM_ERASEBKGND) return (IntPtr)1;
            if (message == WM_SIZE) { Layout(); return IntPtr.Zero; }
            if (message == WM_PAINT)
            {
                var hdc = GetDC(_hwnd);
                try { GetClientRect(_hwnd, out var rc); Buffer(hdc, rc.Width, rc.Height, Paint); }
                finally { ReleaseDC(_hwnd, hdc); }
                // Marks the whole client valid so Windows stops sending WM_PAINT for this update.
                ValidateRect(_hwnd, IntPtr.Zero);
                return IntPtr.Zero;
            }
            if (message == WM_PRINTCLIENT)
            {
                GetClientRect(_hwnd, out var rc);
                // For WM_PRINTCLIENT, wParam is the target DC.
                Buffer(wParam, rc.Width, rc.Height, Paint);
                return IntPtr.Zero;
            }
            if (message == WM_DRAWITEM)
            {
                // lParam points to a DRAWITEMSTRUCT sent by the owner-drawn button.
                var item = Marshal.PtrToStructure<DrawItem>(lParam);
                PaintButton(item);
                return (IntPtr)1;
            }
            if (message == WM_COMMAND)
            {
                // Low word is the control ID and high word the notification code.
                int id = wParam.ToInt32() & 0xFFFF;
                int code = wParam.ToInt32() >> 16 & 0xFFFF;
                // IsDialogMessage turns Enter into IDOK (1) and Escape into IDCANCEL (2) before the
                // edit's hook sees them.
                if ((id == Bind && code == Clicked) || id == 1) { Submit(); return IntPtr.Zero; }
                // IDCANCEL from dialog-style key handling hides just like the close mark.
                if (id == 2) { Hide(); return IntPtr.Zero; }
                if (id == PhoneEdit && (code == EN_SETFOCUS || code == EN_KILLFOCUS))
                {
                    // Focus changes repaint the window so the field border follows the edit's
                    // focus.
                    _focused = code == EN_SETFOCUS;
                    InvalidateRect(_hwnd, IntPtr.Zero, false);
                    return IntPtr.Zero;
                }
            }
            // wParam is the edit's DC; returning _fieldBrush paints the edit background in the
            // field color.
            if (message == WM_CTLCOLOREDIT && lParam == _phone)
            {
                SetTextColor(wParam, Rgb(0x0B, 0x1C, 0x30));
                SetBkMode(wParam, TRANSPARENT);
                return _fieldBrush;
            }
            if (message == WM_LBUTTONUP)
            {
                // Coordinates are signed 16-bit values, so the short cast keeps negative positions
                // correct.
                int hx = (short)((long)lParam & 0xFFFF);
                int hy = (short)(((long)lParam >> 16) & 0xFFFF);
                if (Hits(_close, hx, hy)) { Hide(); return IntPtr.Zero; }
            }
            if (message == WM_NCHITTEST)
            {
                // Hit-test coordinates arrive in screen space and are converted to client space
                // before comparing.
                var client = new Point { X = (short)((long)lParam & 0xFFFF), Y = (short)(((long)lParam >> 16) & 0xFFFF) };
                ScreenToClient(_hwnd, ref client);
                // Dragging by the header moves the window; the close box is left out so its click
                // still reaches WM_LBUTTONUP.
                if (client.Y >= 0 && client.Y < S(HeaderHeight) && !Hits(_close, client.X, client.Y)) return (IntPtr)HTCAPTION;
            }
            if (message == WM_KEYDOWN && wParam.ToInt32() == VK_RETURN)
            { Submit(); return IntPtr.Zero; }
            if (message == WM_DESTROY)
            {
                // Frees the fonts, brushes and header image, then falls through to DefWindowProc.
                Delete(_titleFont); Delete(_bodyFont); Delete(_smallFont); Delete(_phoneFont);
                Delete(_fieldBrush); Delete(_lineBrush);
                if (_header != IntPtr.Zero) { GdiPlus.DisposeImage(_header); _header = IntPtr.Zero; }
                _titleFont = _bodyFont = _smallFont = _phoneFont = _fieldBrush = _lineBrush = IntPtr.Zero;
            }
        }
        catch (Exception ex) { AppLog.Write("bind", ex.ToString()); }
        // Messages handled without returning, and any that threw after logging, also reach
        // DefWindowProc.
        return DefWindowProc(_hwnd, message, wParam, lParam);
    }

    private IntPtr _header;

    private static void Delete(IntPtr handle) { if (handle != IntPtr.Zero) DeleteObject(handle); }

    /// <summary>
    /// Loads the large icon straight from the running executable.
    /// </summary>
    private static IntPtr LoadLargeIcon()
    {
        var path = Environment.ProcessPath;
        // Asks for one icon at index 0 of the executable; zero extracted, or no path, gives
        // IntPtr.Zero.
        if (string.IsNullOrEmpty(path) || ExtractIconEx(path, 0, out var large, out var small, 1) == 0) return IntPtr.Zero;
        // Only the large icon is kept; a separate small handle is destroyed so it does not leak.
        if (small != IntPtr.Zero && small != large) DestroyIcon(small);
        return large;
    }

    // ------------------------------------------------------------- dispatch

    private static IntPtr Dispatch(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // WM_NCCREATE arrives inside CreateWindowEx, before _hwnd is assigned, so the mapping and
        // handle are set here first.
        if (msg == WM_NCCREATE && _creating != null) { Map[hwnd] = _creating; _creating._hwnd = hwnd; }
        // Messages for windows not in Map go straight to default handling.
        if (!Map.TryGetValue(hwnd, out var window)) return DefWindowProc(hwnd, msg, wParam, lParam);
        return window.OnMessage(msg, wParam, lParam);
    }

    private static IntPtr OnHook(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // Children without a Hook entry get zero back instead of reaching the control's own
        // procedure.
        if (!Hooks.TryGetValue(hwnd, out var hook)) return IntPtr.Zero;
        // The owner-drawn button skips background erase; WM_DRAWITEM paints its whole rectangle
        // instead.
        if (hook.SkipErase && msg == WM_ERASEBKGND) return (IntPtr)1;
        // Escape in the edit hides the window without passing the key on.
        if (hook.EscapeHides && msg == WM_KEYDOWN && wParam.ToInt32() == VK_ESCAPE)
        { hook.Owner.Hide(); return IntPtr.Zero; }
        return CallWindowProc(hook.Old, hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// Subclass record: the owning window, the replaced procedure and the two per-child options
    /// chosen by InstallHook.
    /// </summary>
    private sealed class Hook
    {
        public BindWindow Owner = null!;
        public IntPtr Old;
        public bool SkipErase;
        public bool EscapeHides;
    }
}
