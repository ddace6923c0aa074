/*
 * Turns the outcome of the start-up update check into card text and shows it in a small topmost
 * window at the bottom-right of the work area under the cursor. StartupUpdate.Describe builds a
 * StartupUpdateReport, and StartupUpdatePrompt.Show puts its text into one lazily created window.
 * That window is hidden rather than destroyed, and it is reused on later calls. Window messages
 * reach the instance through a static map keyed by window handle, which is filled while
 * CreateWindowEx runs. Each Show installs an update callback and a dismiss callback, and whichever
 * fires first clears both.
 */
namespace Countdown.Native;

internal readonly record struct StartupUpdateReport(
    StartupUpdateNotice Notice,
    string Title,
    string Body,
    string Balloon,
    string? UpdateButton,
    string DismissButton)
{
    /// <summary>
    /// Only the Available branch of Describe sets an update button, so only that report offers the
    /// update.
    /// </summary>
    public bool OfferUpdate => !string.IsNullOrEmpty(UpdateButton);
}

/// <summary>
/// Pure decisions for the startup update card: its wording and its placement.
/// </summary>
internal static class StartupUpdate
{
    /// <summary>
    /// Smoke runs skip the update check.
    /// </summary>
    public static bool ShouldCheck(bool smoke) => !smoke;

    /// <summary>
    /// There are four outcomes. A start failure or a missing decision gives a failed card, and
    /// Available gives a titled offer with clipped notes. Current gives an up-to-date card, and any
    /// other kind gives a failed card with the decision's message. Both failed bodies pass through
    /// EnsureContinue so they tell the user the program still works.
    /// </summary>
    public static StartupUpdateReport Describe(UpdateDecision? decision, string? startFailure)
    {
        if (!string.IsNullOrWhiteSpace(startFailure) || decision is null)
        {
            string body = EnsureContinue(string.IsNullOrWhiteSpace(startFailure)
                ? "这次没能连上官方更新清单。"
                : startFailure.Trim());
            return new StartupUpdateReport(StartupUpdateNotice.Failed, "检查更新没有完成", body,
                BalloonOf(body, "检查更新没有完成，可以继续使用。"), null, "知道了");
        }
        if (decision.Kind == UpdateKind.Available)
        {
            string version = decision.Version.Trim();
            string title = version.Length == 0 ? "发现新版本" : "发现新版本 " + version;
            // Release notes are limited to 160 characters before the fixed closing line is
            // appended.
            string notes = Clip(decision.Notes, 160);
            string body = notes.Length == 0
                ? "可以现在一键更新，也可以点稍后。不更新也能继续使用。"
                : notes + "\n可以现在一键更新，也可以点稍后。不更新也能继续使用。";
            return new StartupUpdateReport(StartupUpdateNotice.Available, title, body,
                UpdateText.Offer(version), "一键更新", "稍后");
        }
        if (decision.Kind == UpdateKind.Current)
        {
            return new StartupUpdateReport(StartupUpdateNotice.UpToDate, "已检查更新",
                "当前已是最新版本，可以继续使用。", "已检查更新，当前已是最新版本。", null, "知道了");
        }
        string message = EnsureContinue(string.IsNullOrWhiteSpace(decision.Message)
            ? "这次没有可安装的更新。" : decision.Message);
        return new StartupUpdateReport(StartupUpdateNotice.Failed, "已检查更新", message,
            BalloonOf(message, "已检查更新，可以继续使用。"), null, "知道了");
    }

    /// <summary>
    /// Top-left of a card placed in the bottom-right corner of the work area,
    /// kept inside it. Falls back to the work-area origin on a degenerate work area.
    /// </summary>
    public static Win32.Point BottomRight(Win32.Rect area, int width, int height, int margin)
    {
        int w = Math.Max(1, width);
        int h = Math.Max(1, height);
        int m = Math.Max(0, margin);
        int x = area.Left;
        int y = area.Top;
        // The corner is used only when the area is wider than card plus margin. For example, an
        // area from (0,0) to (1920,1040) with a 460×248 card and margin 16 gives x = 1920-460-16 =
        // 1444 and y = 1040-248-16 = 776.
        if (area.Width > w + m)
        {
            x = area.Right - w - m;
        }
        if (area.Height > h + m)
        {
            y = area.Bottom - h - m;
        }
        // The clamp keeps the whole card inside a non-empty area, and a card larger than the area
        // is pinned to its top-left.
        if (area.Width > 0 && area.Height > 0)
        {
            int maxX = Math.Max(area.Left, area.Right - w);
            int maxY = Math.Max(area.Top, area.Bottom - h);
            if (x < area.Left) { x = area.Left; }
            if (y < area.Top) { y = area.Top; }
            if (x > maxX) { x = maxX; }
            if (y > maxY) { y = maxY; }
        }
        return new Win32.Point { X = x, Y = y };
    }

    /// <summary>
    /// Text that already contains the continue-using phrase is left alone, and empty text becomes
    /// that sentence alone. Any other text gets the sentence appended, with a full stop inserted
    /// first when the text does not end with one.
    /// </summary>
    private static string EnsureContinue(string text)
    {
        string value = text.Trim();
        if (value.Contains("继续使用", StringComparison.Ordinal))
        {
            return value;
        }
        if (value.Length == 0)
        {
            return "程序可以继续使用。";
        }
        return value.EndsWith('。') ? value + "程序可以继续使用。" : value + "。程序可以继续使用。";
    }

    private static string Clip(string? text, int limit)
    {
        if (string.IsNullOrWhiteSpace(text) || limit <= 1)
        {
            return string.Empty;
        }
        // Line endings are unified to \n before measuring. A 200-character note becomes its first
        // 160 characters, with trailing spaces trimmed, plus an ellipsis.
        string value = text.Trim().Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
        return value.Length <= limit ? value : value[..limit].TrimEnd() + "…";
    }

    /// <summary>One tray-balloon line: no line breaks, bounded length.</summary>
    private static string BalloonOf(string text, string fallback)
    {
        // Newlines become spaces first, so a whitespace-only body falls back to the given text.
        // Longer lines are cut at 120 characters plus an ellipsis.
        string value = text.Replace('\n', ' ').Trim();
        if (value.Length == 0)
        {
            return fallback;
        }
        return value.Length <= 120 ? value : value[..120].TrimEnd() + "…";
    }
}

/// <summary>
/// A small always-on-top card at the bottom-right corner of the work area for the
/// start-up update check. 稍后, closing it or Escape leaves the countdown running untouched.
/// </summary>
internal sealed class StartupUpdatePrompt
{
    private const uint ClassStyle = 0x0003;
    private const int ColorWindow = 5;
    private const int WindowExStyle = 0x00040008;
    private const int WindowStyle = 0x02C80000;
    private const int LabelStyle = 0x2000;
    private const int ButtonStyle = 0x00010000;
    private const int CmdUpdate = 11;
    private const int CmdDismiss = 12;
    private const uint ShowTopmostFlags = 0x0053;
    private const uint PlaceFlags = 0x0050;

    /// <summary>
    /// This is set only while CreateWindowEx runs, so Dispatch can map the new handle on
    /// WM_NCCREATE before CreateWindowEx has returned it.
    /// </summary>
    private static StartupUpdatePrompt? _creating;
    /// <summary>
    /// The window class is registered once per process and shared by every instance.
    /// </summary>
    private static bool _classReady;
    /// <summary>
    /// The delegate is held in a static field so it stays reachable for as long as native code
    /// refers to it through the registered class.
    /// </summary>
    private static readonly WndProc Thunk = Dispatch;
    private static readonly Dictionary<IntPtr, StartupUpdatePrompt> Map = new();

    private int _dpi = 96;
    private IntPtr _hwnd;
    private IntPtr _label;
    private IntPtr _updateButton;
    private IntPtr _dismissButton;
    private IntPtr _font;
    private Action? _onUpdate;
    private Action? _onDismiss;
    private bool _offer;

    public bool Visible { get; private set; }

    public void Show(StartupUpdateReport report, Action update, Action dismissed)
    {
        // Both callbacks hide the card before running the caller's action, and each Show replaces
        // them.
        _onUpdate = () =>
        {
            Hide();
            update();
        };
        _onDismiss = () =>
        {
            Hide();
            dismissed();
        };
        _offer = report.OfferUpdate;
        try
        {
            // The window is created on first use and reused afterwards. If creation failed, the
            // call ends with the card not visible.
            Ensure();
            if (_hwnd == IntPtr.Zero)
            {
                Visible = false;
                return;
            }
            Win32.SetWindowText(_hwnd, string.IsNullOrEmpty(report.Title) ? "检查更新" : report.Title);
            if (_label != IntPtr.Zero)
            {
                Win32.SetWindowText(_label, report.Title + "\n" + report.Body);
            }
            if (_updateButton != IntPtr.Zero)
            {
                Win32.SetWindowText(_updateButton, string.IsNullOrEmpty(report.UpdateButton) ? "一键更新" : report.UpdateButton);
                // The update button is shown only when the report offers an update, and Proc also
                // ignores its click otherwise.
                Win32.ShowWindow(_updateButton, _offer ? Win32.Show : Win32.Hide);
            }
            if (_dismissButton != IntPtr.Zero)
            {
                Win32.SetWindowText(_dismissButton, string.IsNullOrEmpty(report.DismissButton) ? "知道了" : report.DismissButton);
            }
            // Layout runs after the texts are set. Then the card is repositioned, shown without
            // taking focus and raised to topmost.
            Layout();
            PlaceWithoutActivating();
            Win32.ShowWindow(_hwnd, Win32.ShowNoActivate);
            Win32.SetWindowPos(_hwnd, Win32.HwndTopmost, 0, 0, 0, 0, ShowTopmostFlags);
            Visible = true;
        }
        catch (Exception exception)
        {
            AppLog.Write("update", exception.ToString());
            Visible = false;
        }
    }

    public void Raise()
    {
        if (_hwnd == IntPtr.Zero || !Visible)
        {
            return;
        }
        Win32.NudgeToForeground(_hwnd);
    }

    public void Hide()
    {
        if (_hwnd != IntPtr.Zero)
        {
            Win32.ShowWindow(_hwnd, Win32.Hide);
        }
        Visible = false;
    }

    private void Ensure()
    {
        if (_hwnd != IntPtr.Zero)
        {
            return;
        }
        // DPI is taken at the cursor and is never below 96. If the cursor position cannot be read,
        // (80,80) is used and DPI stays 96.
        _dpi = 96;
        Win32.Point cursor = new() { X = 80, Y = 80 };
        if (Win32.GetCursorPos(out Win32.Point position))
        {
            cursor = position;
            _dpi = Math.Max(96, Win32.DpiAt(cursor.X, cursor.Y));
        }
        if (!_classReady)
        {
            Win32.WndClass wc = new()
            {
                Style = ClassStyle,
                LpfnWndProc = Thunk,
                HInstance = Win32.Instance,
                HCursor = Win32.LoadCursor(IntPtr.Zero, new IntPtr(Win32.IdcArrow)),
                HbrBackground = new IntPtr(ColorWindow + 1),
                LpszClassName = "4018UpdateLaunch",
            };
            Win32.RegisterClass(ref wc);
            _classReady = true;
        }
        // At 144 DPI the card is 690×372 pixels, which is 460 and 248 scaled by 144/96.
        int width = _dpi * 460 / 96;
        int height = _dpi * 248 / 96;
        Win32.Point at = StartupUpdate.BottomRight(
            Win32.WorkAreaAt(cursor.X, cursor.Y), width, height, Math.Max(8, _dpi * 16 / 96));
        _creating = this;
        _hwnd = Win32.CreateWindowEx(WindowExStyle, "4018UpdateLaunch",
            "检查更新", WindowStyle,
            at.X, at.Y, width, height, IntPtr.Zero, IntPtr.Zero, Win32.Instance, IntPtr.Zero);
        _creating = null;
        if (_hwnd == IntPtr.Zero)
        {
            return;
        }
        // A negative height asks GDI for a character height, here 16 scaled by DPI with a floor of
        // 12.
        _font = Win32.CreateFont(-Math.Max(12, _dpi * 16 / 96), 0, 0, 0, Win32.FontNormal, 0, 0, 0,
            Win32.DefaultCharset, 0, 0, Win32.ClearTypeQuality, 0, "Microsoft YaHei UI");
        int pad = _dpi * 18 / 96;
        _label = Child("STATIC", string.Empty, pad, pad, Math.Max(40, width - pad * 2),
            Math.Max(40, height - _dpi * 88 / 96), LabelStyle, 0);
        // The buttons start at placeholder 10×10 bounds, and Layout moves them to their real
        // positions when Show runs.
        _updateButton = Child("BUTTON", "一键更新", 0, 0, 10, 10, ButtonStyle, CmdUpdate);
        _dismissButton = Child("BUTTON", "知道了", 0, 0, 10, 10, ButtonStyle, CmdDismiss);
        ApplyFont(_label);
        ApplyFont(_updateButton);
        ApplyFont(_dismissButton);
    }

    private IntPtr Child(string className, string text, int x, int y, int width, int height, int style, int id)
    {
        return Win32.CreateWindowEx(0, className, text, Win32.WsChild | Win32.WsVisible | style,
            x, y, width, height, _hwnd, new IntPtr(id), Win32.Instance, IntPtr.Zero);
    }

    private void ApplyFont(IntPtr child)
    {
        if (child != IntPtr.Zero && _font != IntPtr.Zero)
        {
            Win32.SendMessage(child, Win32.WmSetFont, _font, new IntPtr(1));
        }
    }

    private void Layout()
    {
        if (_hwnd == IntPtr.Zero || !Win32.GetClientRect(_hwnd, out Win32.Rect client))
        {
            return;
        }
        int margin = Math.Max(8, _dpi * 16 / 96);
        int gap = Math.Max(6, _dpi * 8 / 96);
        int buttonWidth = Math.Max(72, _dpi * 108 / 96);
        int buttonHeight = Math.Max(24, _dpi * 32 / 96);
        // The buttons sit at the bottom-right of the client area, with dismiss rightmost and
        // update to its left. At 96 DPI with a client area 444 wide, dismiss starts at 444-16-108
        // = 320 and update at 320-8-108 = 204. The label fills the space above them.
        int right = Math.Max(margin, client.Width - margin - buttonWidth);
        int bottom = Math.Max(margin, client.Height - margin - buttonHeight);
        if (_dismissButton != IntPtr.Zero)
        {
            Win32.MoveWindow(_dismissButton, right, bottom, buttonWidth, buttonHeight, true);
        }
        if (_updateButton != IntPtr.Zero)
        {
            int x = Math.Max(margin, right - gap - buttonWidth);
            Win32.MoveWindow(_updateButton, x, bottom, buttonWidth, buttonHeight, true);
        }
        if (_label != IntPtr.Zero)
        {
            int height = Math.Max(24, bottom - gap - margin);
            Win32.MoveWindow(_label, margin, margin, Math.Max(40, client.Width - margin * 2), height, true);
        }
    }

    /// <summary>
    /// Keep the card in the bottom-right corner without activating it.
    /// </summary>
    private void PlaceWithoutActivating()
    {
        if (_hwnd == IntPtr.Zero || !Win32.GetWindowRect(_hwnd, out Win32.Rect windowRect))
        {
            return;
        }
        // The corner is recomputed from the window's current size and the monitor under the
        // cursor, or under (200,200) if the cursor cannot be read.
        Win32.Point cursor = new() { X = 200, Y = 200 };
        if (Win32.GetCursorPos(out Win32.Point position))
        {
            cursor = position;
        }
        Win32.Point at = StartupUpdate.BottomRight(
            Win32.WorkAreaAt(cursor.X, cursor.Y), windowRect.Width, windowRect.Height,
            Math.Max(8, _dpi * 16 / 96));
        Win32.SetWindowPos(_hwnd, Win32.HwndTopmost, at.X, at.Y, windowRect.Width, windowRect.Height,
            PlaceFlags);
    }

    private IntPtr Proc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // Close becomes a dismiss and is not passed to DefWindowProc, so the window is only hidden
        // and stays available for the next Show.
        if (msg == Win32.WmClose)
        {
            Dismiss();
            return IntPtr.Zero;
        }
        if (msg == Win32.WmCommand)
        {
            long wide = wParam.ToInt64();
            // The high word of wParam is the notification code and the low word is the control ID;
            // only button clicks are handled.
            if (((wide >> 16) & 0xFFFF) != Win32.Clicked)
            {
                return IntPtr.Zero;
            }
            int id = (int)(wide & 0xFFFF);
            // Both callbacks are cleared before the update runs, so a second click or a later
            // close cannot fire either one again.
            if (id == CmdUpdate && _offer)
            {
                Action? action = _onUpdate;
                _onUpdate = null;
                _onDismiss = null;
                action?.Invoke();
                return IntPtr.Zero;
            }
            if (id == CmdDismiss)
            {
                Dismiss();
                return IntPtr.Zero;
            }
        }
        if (msg == Win32.WmKeyDown && wParam.ToInt32() == Win32.VkEscape)
        {
            Dismiss();
            return IntPtr.Zero;
        }
        // The label gets a transparent text background and the system window-colour brush, which
        // matches the class background.
        if (msg == Win32.WmCtlColorStatic)
        {
            Win32.SetBkMode(wParam, Win32.BkTransparent);
            return Win32.GetSysColorBrush(ColorWindow);
        }
        return Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    /// <summary>
    /// The dismiss callback is taken once. After either callback has run, further dismisses only
    /// hide the card.
    /// </summary>
    private void Dismiss()
    {
        Action? dismiss = _onDismiss;
        _onUpdate = null;
        _onDismiss = null;
        if (dismiss is null)
        {
            Hide();
        }
        else
        {
            dismiss();
        }
    }

    private static IntPtr Dispatch(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // Handles are mapped on their non-client creation message. Messages that arrive before it,
        // or for unmapped handles, go to DefWindowProc.
        if (msg == Win32.WmNcCreate && _creating is not null)
        {
            Map[hwnd] = _creating;
        }
        return Map.TryGetValue(hwnd, out StartupUpdatePrompt? window)
            ? window.Proc(hwnd, msg, wParam, lParam)
            : Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }
}
