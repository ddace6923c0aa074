/*
 * Shows a custom-drawn popup menu at a screen point and reports the chosen command id through a
 * callback. TryShow reuses one shared instance: Open lays out rows for the monitor's DPI, clamps
 * the window into the work area, then shows, focuses and captures the mouse. Mouse, key and
 * activation messages go through Dispatch to OnMessage, and each path that closes the menu ends in
 * Finish. Finish hides the window, gives focus back and invokes the callback only for a nonzero
 * id. Painting draws antialiased highlights with GDI+ first, then GDI separators, glyphs, text and
 * check dots on top.
 */
using Rect = Countdown.Native.Win32.Rect;

namespace Countdown.Native;

internal sealed class ChromeMenu
{
    /// <summary>
    /// Caller-side description of one menu line; Layout copies each entry into a Row, so later
    /// changes to the caller's list do not affect an open menu.
    /// </summary>
    internal readonly struct Entry
    {
        public int Id { get; init; }
        public string Text { get; init; }
        public bool Enabled { get; init; }
        public bool Danger { get; init; }
        public bool Checked { get; init; }
        public bool Separator { get; init; }
        public Glyph Glyph { get; init; }
        public static Entry Command(int id, string text, bool enabled, Glyph glyph, bool danger = false, bool isChecked = false) =>
            new() { Id = id, Text = text, Enabled = enabled, Glyph = glyph, Danger = danger, Checked = isChecked };
        /// <summary>
        /// A separator has Id 0 and Enabled false, so neither Hit nor MoveHot can ever select it.
        /// </summary>
        public static Entry Sep() => new() { Separator = true, Text = string.Empty };
    }

    internal enum Glyph { None, Play, Pause, Reset, Hide, Phone, Exit }

    /// <summary>
    /// Layout's copy of an Entry plus its vertical span in window pixels at the current DPI; Hit
    /// treats Top as inclusive and Bottom as exclusive.
    /// </summary>
    struct Row
    {
        public int Id; public string Text; public bool Enabled, Danger, Checked, Separator;
        public Glyph Glyph;
        public int Top, Bottom;
    }

    const uint WmRButtonUp = 0x0205;
    const uint DtNoPrefix = 0x0800;

    /// <summary>
    /// The single instance TryShow uses; it is created on first use and then reused, so only one
    /// menu window exists.
    /// </summary>
    static ChromeMenu _current;
    /// <summary>
    /// Non-null only during the CreateWindowEx call in Create, so Dispatch can bind the new handle
    /// to this instance when WM_NCCREATE arrives.
    /// </summary>
    static ChromeMenu _creating;
    static readonly Dictionary<IntPtr, ChromeMenu> Map = new();
    /// <summary>
    /// Held in a static field so the delegate passed to native code as the window procedure stays
    /// reachable for the life of the class.
    /// </summary>
    static readonly WndProc Thunk = Dispatch;

    nint _hwnd, _font, _previous;
    Action<int> _chosen;
    readonly List<Row> _rows = new();
    /// <summary>
    /// _hot is an index into _rows, or -1 for no highlight; _dpi stays at 96 until Open measures
    /// the monitor.
    /// </summary>
    int _width, _height, _hot = -1, _dpi = 96;
    /// <summary>
    /// _guard is true while Open is showing and activating the window, so activation messages sent
    /// during those calls cannot close the menu.
    /// </summary>
    bool _open, _guard;

    /// <summary>
    /// Returns false when there are no entries or the window cannot be created; otherwise the menu
    /// is open when this returns.
    /// </summary>
    public static bool TryShow(nint owner, int x, int y, IReadOnlyList<Entry> entries, Action<int> chosen)
    {
        _current ??= new ChromeMenu();
        return _current.Open(owner, x, y, entries, chosen);
    }

    bool Open(nint owner, int x, int y, IReadOnlyList<Entry> entries, Action<int> chosen)
    {
        if (entries.Count == 0) return false;
        // Opening while already open first closes the old menu with id 0, so its callback is never
        // invoked.
        if (_open) Finish(0);
        if (_hwnd == 0 && !Create())
            return false;
        // DPI is read at the target point before Layout and the font, because S scales every size
        // by it.
        _dpi = Win32.DpiAt(x, y);
        Layout(entries);
        var area = Win32.WorkAreaAt(x, y);
        int left = x, top = y;
        // Overflow on the right shifts the menu left to end at the work-area edge, e.g. x=1800,
        // width 208, right edge 1920 gives left 1712.
        if (left + _width > area.Right) left = Math.Max(area.Left, area.Right - _width);
        // Overflow at the bottom flips the menu above the point instead of sliding it, so it opens
        // upward from y.
        if (top + _height > area.Bottom) top = Math.Max(area.Top, y - _height);
        if (left < area.Left) left = area.Left;
        if (top < area.Top) top = area.Top;
        // Corner radius scales with DPI but never drops below 8 pixels; the region is one pixel
        // larger than the window on each axis.
        int radius = Math.Max(8, S(12));
        var reg = Win32.CreateRoundRectRgn(0, 0, _width + 1, _height + 1, radius, radius);
        if (reg != 0) Win32.SetWindowRgn(_hwnd, reg, false);
        ReplaceFont();
        _chosen = chosen;
        // Recorded before SetForegroundWindow below, so Finish can give activation back to
        // whatever window had it.
        _previous = Win32.GetForegroundWindow();
        _guard = true;
        try
        {
            Win32.MakeUniformlyOpaque(_hwnd);
            Win32.SetWindowPos(_hwnd, Win32.HwndTopmost, left, top, _width, _height, 0);
            Win32.ShowWindow(_hwnd, Win32.Show);
            Win32.SetForegroundWindow(_hwnd);
            Win32.SetFocus(_hwnd);
            // Mouse capture sends clicks outside the menu here too, which is how a click elsewhere
            // closes it.
            Win32.SetCapture(_hwnd);
            _open = true;
        }
        finally { _guard = false; }
        // Forces a full repaint because layout and hot row may differ from the last time the
        // window was shown.
        Win32.InvalidateRect(_hwnd, IntPtr.Zero, false);
        return true;
    }

    /// <summary>
    /// Registers the class and creates the popup off-screen at a token size; Open later sets the
    /// real position and size.
    /// </summary>
    bool Create()
    {
        var instance = Win32.Instance;
        var cls = new Win32.WndClass
        {
            Style = Win32.CsHredraw | Win32.CsVredraw,
            LpfnWndProc = Thunk, HInstance = instance,
            HCursor = Win32.LoadCursor(0, new nint(Win32.Idc.Arrow)),
            HbrBackground = new nint(Win32.ColorWindow + 1),
            LpszClassName = "4018Menu",
        };
        Win32.RegisterClass(ref cls);
        // Must be set before CreateWindowEx, because Dispatch needs it when WM_NCCREATE arrives
        // inside that call.
        _creating = this;
        _hwnd = Win32.CreateWindowEx(
            Win32.WsExLayered | Win32.WsExToolWindow | Win32.WsExTopmost,
            "4018Menu", "4018", Win32.WsPopup, -32000, -32000, 10, 10,
            IntPtr.Zero, IntPtr.Zero, instance, IntPtr.Zero);
        _creating = null;
        if (_hwnd == 0) return false;
        Win32.MakeUniformlyOpaque(_hwnd);
        return true;
    }

    /// <summary>
    /// Stacks rows downward with a 6-unit top and bottom margin, 34 units per command and 9 per
    /// separator. At 96 DPI, seven commands and two separators give 6 + 238 + 18 + 6 = 268 pixels
    /// of height, and the width is always 208 units.
    /// </summary>
    void Layout(IReadOnlyList<Entry> source)
    {
        _rows.Clear();
        _width = S(208);
        var top = S(6);
        _hot = -1;
        foreach (var entry in source)
        {
            var row = new Row { Id = entry.Id, Text = entry.Text ?? string.Empty, Enabled = entry.Enabled,
                Danger = entry.Danger, Checked = entry.Checked, Separator = entry.Separator,
                Glyph = entry.Glyph, Top = top };
            if (entry.Separator)
                row.Bottom = top + S(9);
            else
            {
                row.Bottom = top + S(34);
                // The first enabled command starts out highlighted so Enter works at once; if none
                // is enabled, _hot stays -1.
                if (_hot < 0 && entry.Enabled) _hot = _rows.Count;
            }
            top = row.Bottom;
            _rows.Add(row);
        }
        _height = top + S(6);
    }

    void ReplaceFont()
    {
        // The font is rebuilt on each Open because the DPI, and so the pixel size, can change
        // between monitors.
        if (_font != 0) Win32.DeleteObject(_font);
        // A negative height asks GDI for that character height, 13 units scaled by S.
        _font = Win32.CreateFont(-S(13), 0, 0, 0, Win32.FwMedium, 0, 0, 0,
            Win32.DefaultCharset, 0, 0, Win32.ClearTypeQuality, 0, "Microsoft YaHei UI");
    }

    /// <summary>
    /// Closes the menu, returns focus and then runs the callback; id 0 means dismissed. It does
    /// nothing while Open holds _guard.
    /// </summary>
    void Finish(int commandId)
    {
        if (_guard) return;
        // The callback is taken and cleared before hiding, so a second Finish call cannot invoke
        // it twice and a callback that reopens the menu finds it closed.
        var chosen = _chosen;
        _chosen = null;
        _open = false;
        Win32.HideOffScreen(_hwnd);
        Win32.ReleaseCapture();
        // 把焦点还回之前的前台窗口
        var previous = _previous;
        _previous = 0;
        if (previous != 0 && previous != _hwnd) Win32.SetForegroundWindow(previous);
        if (commandId != 0) chosen?.Invoke(commandId);
    }

    /// <summary>
    /// Returns the row index under a client point, or -1 outside the window or on a separator;
    /// disabled rows are still returned, and callers check Enabled.
    /// </summary>
    int Hit(int x, int y)
    {
        if (x < 0 || y < 0 || x >= _width || y >= _height) return -1;
        for (var i = 0; i < _rows.Count; i++)
        {
            var r = _rows[i];
            if (!r.Separator && y >= r.Top && y < r.Bottom) return i;
        }
        return -1;
    }

    /// <summary>
    /// Steps through rows with wraparound, skipping separators and disabled rows. With rows [A, B,
    /// separator, C] and _hot on C, a step of +1 wraps to A. Starting from -1 with step -1 lands on
    /// the last row. After one full cycle with nothing eligible, _hot is left unchanged.
    /// </summary>
    void MoveHot(int step)
    {
        if (_rows.Count == 0) return;
        var candidate = _hot;
        for (var tried = 0; tried < _rows.Count; tried++)
        {
            candidate += step;
            if (candidate < 0) candidate = _rows.Count - 1;
            if (candidate >= _rows.Count) candidate = 0;
            if (!_rows[candidate].Separator && _rows[candidate].Enabled)
            {
                _hot = candidate;
                Win32.InvalidateRect(_hwnd, 0, false);
                return;
            }
        }
    }

    nint OnMessage(uint msg, nint wp, nint lp)
    {
        // Any exception is logged and the message still falls through to DefWindowProc.
        try
        {
        switch (msg)
        {
            case Win32.WmEraseBkgnd:
                // Reporting the background as erased stops the class brush from painting over the
                // window before WM_PAINT.
                return new nint(1);
            case Win32.WmPaint:
            {
                // Paints through GetDC rather than BeginPaint, so the update region must be
                // cleared by ValidateRect below or WM_PAINT would keep arriving.
                var dc = Win32.GetDC(_hwnd);
                try { Win32.Buffer(dc, _width, _height, Paint); }
                finally { Win32.ReleaseDC(_hwnd, dc); }
                Win32.ValidateRect(_hwnd, 0);
                return IntPtr.Zero;
            }
            case Win32.WmPrintClient:
                Win32.Buffer(wp, _width, _height, Paint);
                return IntPtr.Zero;
            case Win32.WmActivate:
                // A low word of zero means the window is being deactivated, which closes the menu;
                // while _guard is set it is ignored.
                if ((wp.ToInt32() & 0xFFFF) == 0 && _open && !_guard)
                {
                    Finish(0);
                    return IntPtr.Zero;
                }
                break;
            case Win32.WmSetCursor:
                Win32.SetCursor(Win32.LoadCursor(0, new nint(Win32.Idc.Arrow)));
                return new nint(1);
            case Win32.WmMouseMove or Win32.WmLButtonDown or Win32.WmLButtonUp or WmRButtonUp:
            {
                // Coordinates are cast to signed 16-bit values because with capture a point left
                // of or above the window is negative, which makes Hit return -1.
                short cx = (short)(lp.ToInt64() & 0xFFFF);
                short cy = (short)((lp.ToInt64() >> 16) & 0xFFFF);
                var row = Hit(cx, cy);
                if (msg == Win32.WmMouseMove && row != _hot)
                {
                    _hot = row;
                    Win32.InvalidateRect(_hwnd, 0, false);
                }
                // A press outside any command row closes the menu; a press on a row does nothing
                // until the button is released.
                if (msg == Win32.WmLButtonDown && row < 0)
                {
                    Finish(0);
                    return IntPtr.Zero;
                }
                // Only a release over an enabled row chooses it, so pressing and then dragging off
                // a row cancels nothing and chooses nothing.
                if (msg == Win32.WmLButtonUp && row >= 0 && _rows[row].Enabled)
                {
                    Finish(_rows[row].Id);
                    return IntPtr.Zero;
                }
                if (msg == WmRButtonUp) Finish(0);
                return IntPtr.Zero;
            }
            case Win32.WmKeyDown:
                var key = wp.ToInt32();
                if (key == Win32.VkEscape)
                {
                    Finish(0);
                    return IntPtr.Zero;
                }
                if (key == 0x26) { MoveHot(-1); return IntPtr.Zero; } // VK_UP
                if (key == 0x28) { MoveHot(1); return IntPtr.Zero; }  // VK_DOWN
                // _hot can point at a disabled row after a mouse move, so Enabled is checked again
                // before choosing.
                if (key == Win32.VK_RETURN && _hot >= 0 && _hot < _rows.Count && _rows[_hot].Enabled)
                {
                    Finish(_rows[_hot].Id);
                    return IntPtr.Zero;
                }
                break;
            case Win32.WmDestroy:
                // The font is freed with the window; _font is zeroed so ReplaceFont does not
                // delete it twice.
                if (_font != 0) { Win32.DeleteObject(_font); _font = 0; }
                break;
        }
        }
        catch (Exception error) { AppLog.Write("menu", error.ToString()); }
        return Win32.DefWindowProc(_hwnd, msg, wp, lp);
    }

    /// <summary>
    /// Called through Win32.Buffer with the target DC. A GDI+ pass fills a rounded highlight behind
    /// the hot enabled row, then GDI draws separators, glyphs, text and check dots over it.
    /// </summary>
    void Paint(nint hdc)
    {
        var graphics = IntPtr.Zero;
        try
        {
            GdiPlus.Ensure();
            graphics = GdiPlus.FromHdc(hdc);
            GdiPlus.Check(GdiPlus.GdipSetSmoothingMode(graphics, GdiPlus.SmoothingModeAntiAlias));
            for (var i = 0; i < _rows.Count; i++)
            {
                var r = _rows[i];
                // Only the hot row gets a fill, and not when it is disabled, even though a mouse
                // move can make it hot.
                if (r.Separator || i != _hot || !r.Enabled) continue;

                var path = GdiPlus.CreatePath();
                var brush = GdiPlus.CreateBrush(r.Danger ? 0xFFFEE2E2 : 0xFFF1F5F9);
                try
                {
                    // 菜单项高亮用圆角
                    GdiPlus.AddRoundRect(path, S(4), r.Top + S(2), _width - S(8), r.Bottom - r.Top - S(4), S(6));
                    GdiPlus.Check(GdiPlus.GdipFillPath(graphics, brush, path));
                }
                finally
                {
                    GdiPlus.GdipDeleteBrush(brush);
                    GdiPlus.DeletePath(path);
                }
            }
        }
        finally { if (graphics != 0) GdiPlus.DeleteGraphics(graphics); }

        var oldFont = Win32.SelectObject(hdc, _font);
        Win32.SetBkMode(hdc, Win32.BkTransparent);
        try
        {
            foreach (var row in _rows)
            {
                if (row.Separator)
                {
                    var line = new Rect { Left = S(10), Top = row.Top + S(4), Right = _width - S(10), Bottom = row.Top + S(5) };
                    var brush = Win32.CreateSolidBrush(Win32.Rgb(226, 232, 240));
                    Win32.FillRect(hdc, ref line, brush);
                    Win32.DeleteObject(brush);
                    continue;
                }
                var textColor = !row.Enabled ? Win32.Rgb(148, 163, 184)
                    : row.Danger ? Win32.Rgb(220, 38, 38)
                    : Win32.Rgb(15, 23, 42);
                var glyphCol = row.Danger ? Win32.Rgb(220, 38, 38)
                    : row.Glyph == Glyph.Play ? Win32.Rgb(0, 81, 213)
                    : textColor;
                DrawGlyph(hdc, row.Glyph, S(12), row.Top + S(9), glyphCol);
                Win32.SetTextColor(hdc, textColor);
                // A checked row's text box ends 22 units from the right edge instead of 10,
                // leaving room for the dot drawn below.
                var bounds = new Rect { Left = S(34), Top = row.Top, Right = _width - S(row.Checked ? 22 : 10), Bottom = row.Bottom };
                Win32.DrawText(hdc, row.Text, -1, ref bounds, Win32.DtSingleLine | Win32.DtVCenter | DtNoPrefix);
                if (row.Checked)
                {
                    var blueBrush = Win32.CreateSolidBrush(Win32.Rgb(0, 81, 213));
                    var oldBrush = Win32.SelectObject(hdc, blueBrush);
                    var oldPen = Win32.SelectObject(hdc, Win32.GetStockObject(8)); // NULL_PEN
                    // The check dot is an 8-unit circle placed 13 units below the row top, roughly
                    // centered in the 34-unit row.
                    Win32.Ellipse(hdc, _width - S(16), row.Top + S(13), _width - S(8), row.Top + S(21));
                    Win32.SelectObject(hdc, oldPen);
                    Win32.SelectObject(hdc, oldBrush);
                    Win32.DeleteObject(blueBrush);
                }
            }
        }
        finally { Win32.SelectObject(hdc, oldFont); }
    }

    /// <summary>
    /// Draws a glyph of about 10 units square, its top-left at x, y, with a solid brush and pen of
    /// the given color; None draws nothing.
    /// </summary>
    void DrawGlyph(nint hdc, Glyph glyph, int x, int y, uint color)
    {
        if (glyph == Glyph.None) return;
        var brush = Win32.CreateSolidBrush(color);
        var pen = Win32.CreatePen(Win32.PsSolid, Math.Max(1, S(1)), color);
        var oldBrush = Win32.SelectObject(hdc, brush);
        var oldPen = Win32.SelectObject(hdc, pen);
        try
        {
            switch (glyph)
            {
                case Glyph.Play:
                {
                    var pts = new[] { new Win32.Point { X = x, Y = y }, new Win32.Point { X = x + S(8), Y = y + S(5) }, new Win32.Point { X = x, Y = y + S(10) } };
                    Win32.Polygon(hdc, pts, 3);
                    break;
                }
                case Glyph.Pause:
                {
                    var left = new Win32.Rect { Left = x, Top = y, Right = x + S(3), Bottom = y + S(10) };
                    var right = new Win32.Rect { Left = x + S(5), Top = y, Right = x + S(8), Bottom = y + S(10) };
                    Win32.FillRect(hdc, ref left, brush);
                    Win32.FillRect(hdc, ref right, brush);
                    break;
                }
                case Glyph.Reset:
                {
                    // The stock hollow brush makes the circle an outline; the solid brush is then
                    // restored for the arrowhead.
                    Win32.SelectObject(hdc, Win32.GetStockObject(5)); // NULL_BRUSH
                    Win32.Ellipse(hdc, x, y, x + S(10), y + S(10));
                    Win32.SelectObject(hdc, brush);
                    var pts = new[] { new Win32.Point { X = x + S(6), Y = y - S(1) }, new Win32.Point { X = x + S(11), Y = y - S(1) }, new Win32.Point { X = x + S(8), Y = y + S(3) } };
                    Win32.Polygon(hdc, pts, 3);
                    break;
                }
                case Glyph.Hide:
                {
                    Win32.SelectObject(hdc, Win32.GetStockObject(5));
                    Win32.Ellipse(hdc, x, y + S(2), x + S(12), y + S(9));
                    Win32.SelectObject(hdc, brush);
                    Win32.Ellipse(hdc, x + S(4), y + S(4), x + S(8), y + S(8));
                    Win32.MoveToEx(hdc, x, y + S(10), IntPtr.Zero);
                    Win32.LineTo(hdc, x + S(12), y);
                    break;
                }
                case Glyph.Phone:
                {
                    Win32.SelectObject(hdc, Win32.GetStockObject(5));
                    Win32.RoundRect(hdc, x + S(2), y - S(1), x + S(9), y + S(11), S(3), S(3));
                    break;
                }
                case Glyph.Exit:
                {
                    Win32.MoveToEx(hdc, x, y, IntPtr.Zero);
                    Win32.LineTo(hdc, x + S(10), y + S(10));
                    Win32.MoveToEx(hdc, x + S(10), y, IntPtr.Zero);
                    Win32.LineTo(hdc, x, y + S(10));
                    break;
                }
            }
        }
        finally
        {
            // The DC's old objects are restored before deletion, since GDI objects still selected
            // into a DC should not be deleted.
            Win32.SelectObject(hdc, oldBrush);
            Win32.SelectObject(hdc, oldPen);
            Win32.DeleteObject(brush);
            Win32.DeleteObject(pen);
        }
    }

    /// <summary>
    /// Scales 96-DPI units to the current DPI, rounded to nearest and at least 1. At 144 DPI,
    /// S(208) = (29952 + 48) / 96 = 312; at 120 DPI, S(13) = 1608 / 96 = 16.
    /// </summary>
    int S(int v) => Math.Max(1, (v * _dpi + 48) / 96);

    /// <summary>
    /// Routes window messages to the ChromeMenu that owns the handle; messages that arrive before
    /// WM_NCCREATE, or for unknown handles, get default handling.
    /// </summary>
    static nint Dispatch(nint hwnd, uint msg, nint wParam, nint lParam)
    {
        if (msg == Win32.WmNcCreate && _creating is not null)
        {
            Map[hwnd] = _creating;
            _creating._hwnd = hwnd;
        }
        return Map.TryGetValue(hwnd, out var menu) ? menu.OnMessage(msg, wParam, lParam) : Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }
}
