/*
 * Gathers the raw entry points, constants and struct layouts the native windows need, together
 * with helpers that wrap multi-step sequences. Private imports such as GetWindowLongPtr, BitBlt,
 * AttachThreadInput and GetMonitorInfo are reached only through those helpers. The helpers look up
 * monitors with a fallback to the primary screen, strip window frames, and place windows topmost
 * or in the foreground. Buffer composes a frame off screen and copies it in one blit. No helper
 * keeps state between calls; each works on the handle it is given and frees any GDI object it
 * creates before returning.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Countdown.Native;

/// <summary>
/// P/Invoke declarations for user32, gdi32, shell32, shcore and kernel32, plus the few window
/// helpers built on them. BindWindow reads this class through using static with the WINAPI
/// spellings; every other file uses the Pascal ones.
/// </summary>
internal static class Win32
{
    /// <summary>
    /// Handle sentinels: HwndMessage as a parent creates a message-only window, and HwndTopmost and
    /// HwndNotTopmost are insert-after values for SetWindowPos.
    /// </summary>
    public const nint HwndMessage = -3;
    public const nint HwndTopmost = -1;
    public const nint HwndNotTopmost = -2;

    /// <summary>
    /// Message ids compared against a window procedure's msg argument. WmNull is ignored by default
    /// processing, so posting it only wakes a waiting GetMessage.
    /// </summary>
    public const uint WmNull = 0x0000;
    public const uint WmDestroy = 0x0002;
    public const uint WmActivate = 0x0006;
    public const uint WmPaint = 0x000F;
    public const uint WmClose = 0x0010;
    public const uint WmEraseBkgnd = 0x0014;
    public const uint WmPrintClient = 0x0318;
    public const uint WmSetCursor = 0x0020;
    public const uint WmSetFont = 0x0030;
    public const uint WmNcCreate = 0x0081;
    public const uint WmKeyDown = 0x0100;
    public const uint WmCommand = 0x0111;
    public const uint WmCtlColorStatic = 0x0138;
    public const uint WmMouseMove = 0x0200;
    public const uint WmLButtonDown = 0x0201;
    public const uint WmLButtonUp = 0x0202;
    public const uint WmLButtonDblClk = 0x0203;
    public const uint WmRButtonUp = 0x0205;

    /// <summary>
    /// WINAPI-spelled twins of the ids above with equal values. WM_SIZE, WM_DRAWITEM, WM_NCHITTEST
    /// and WM_CTLCOLOREDIT exist only in this spelling.
    /// </summary>
    public const uint WM_DESTROY = 0x0002;
    public const uint WM_SIZE = 0x0005;
    public const uint WM_PAINT = 0x000F;
    public const uint WM_CLOSE = 0x0010;
    public const uint WM_ERASEBKGND = 0x0014;
    public const uint WM_PRINTCLIENT = 0x0318;
    public const uint WM_SETFONT = 0x0030;
    public const uint WM_DRAWITEM = 0x002B;
    public const uint WM_NCCREATE = 0x0081;
    public const uint WM_NCHITTEST = 0x0084;
    public const uint WM_KEYDOWN = 0x0100;
    public const uint WM_COMMAND = 0x0111;
    public const uint WM_CTLCOLOREDIT = 0x0133;
    public const uint WM_LBUTTONUP = 0x0202;

    /// <summary>
    /// Window styles typed as int to fit the int overload of CreateWindowEx. WsPopup is uint
    /// because 0x80000000 exceeds int.MaxValue, so combining it with these needs the uint overload
    /// or an unchecked cast.
    /// </summary>
    public const int WsOverlapped = 0x00000000;
    public const int WsCaption = 0x00C00000;
    public const int WsSysMenu = 0x00080000;
    public const int WsChild = 0x40000000;
    public const int WsVisible = 0x10000000;
    public const uint WsPopup = 0x80000000;
    public const int WsExTopmost = 0x00000008;
    public const int WsExToolWindow = 0x00000080;
    public const int WsExLayered = 0x00080000;
    public const int WsExNoActivate = 0x08000000;

    /// <summary>
    /// Style bits for the uint CreateWindowEx overload; BS_OWNERDRAW makes the button's parent
    /// paint it in response to WM_DRAWITEM.
    /// </summary>
    public const uint WS_POPUP = 0x80000000;
    public const uint WS_CHILD = 0x40000000;
    public const uint WS_VISIBLE = 0x10000000;
    public const uint WS_CLIPCHILDREN = 0x02000000;
    public const uint WS_TABSTOP = 0x00010000;
    public const uint WS_EX_TOPMOST = 0x00000008;
    public const uint WS_EX_APPWINDOW = 0x00040000;
    public const uint WS_EX_LAYERED = 0x00080000;
    public const uint ES_AUTOHSCROLL = 0x0080;
    public const uint BS_OWNERDRAW = 0x000B;

    /// <summary>
    /// Class styles that repaint the whole client area when its width or height changes.
    /// </summary>
    public const uint CsVredraw = 0x0001;
    public const uint CsHredraw = 0x0002;
    public const uint CS_VREDRAW = 0x0001;
    public const uint CS_HREDRAW = 0x0002;

    /// <summary>
    /// COLOR_WINDOW is a GetSysColorBrush index. IDC_ARROW is a system cursor id passed to
    /// LoadCursor as an integer resource name with a zero instance.
    /// </summary>
    public const int ColorWindow = 5;
    public const int COLOR_WINDOW = 5;
    public const int IdcArrow = 32512;
    public const int IDC_ARROW = 32512;

    /// <summary>
    /// The same cursor ids grouped under one name; SizeNwse is the diagonal resize arrow.
    /// </summary>
    public static class Idc
    {
        public const int Arrow = 32512;
        public const int SizeNwse = 32642;
    }

    /// <summary>
    /// ShowWindow commands: ShowNoActivate displays a window without taking activation, and Show
    /// displays and activates it.
    /// </summary>
    public const int Hide = 0;
    public const int SW_HIDE = 0;
    public const int ShowNoActivate = 4;
    public const int Show = 5;

    /// <summary>
    /// SetWindowPos flags that leave size, position or activation unchanged; the private ones below
    /// cover z-order, frame refresh and showing or hiding.
    /// </summary>
    public const uint SwpNoSize = 0x0001;
    public const uint SwpNoMove = 0x0002;
    public const uint SwpNoActivate = 0x0010;
    public const uint SWP_NOSIZE = 0x0001;
    public const uint SWP_NOMOVE = 0x0002;

    /// <summary>
    /// AppendMenu flags. MfString and MfEnabled are both zero, so OR-ing them adds nothing, and a
    /// plain enabled text item needs no flag at all.
    /// </summary>
    public const uint MfString = 0x0000;
    public const uint MfEnabled = 0x0000;
    public const uint MfGrayed = 0x0001;
    public const uint MfChecked = 0x0008;
    public const uint MfSeparator = 0x0800;

    /// <summary>
    /// MessageBox types. MbOk is zero, so MbOk | MbIconError equals MbIconError and still shows one
    /// OK button.
    /// </summary>
    public const uint MbOk = 0x00;
    public const uint MbIconError = 0x10;
    public const uint MbIconInformation = 0x40;

    /// <summary>
    /// Shell_NotifyIcon messages and the flags that mark which NotifyIconData fields are valid; the
    /// shell ignores a field whose flag is missing from UFlags.
    /// </summary>
    public const uint NimAdd = 0;
    public const uint NimModify = 1;
    public const uint NimDelete = 2;
    public const uint NifMessage = 0x01;
    public const uint NifIcon = 0x02;
    public const uint NifTip = 0x04;
    public const uint NifInfo = 0x10;

    /// <summary>
    /// DrawText formats; DtVCenter takes effect only together with DtSingleLine.
    /// </summary>
    public const uint DtSingleLine = 0x0020;
    public const uint DtVCenter = 0x0004;
    public const uint DT_CENTER = 0x0001;
    public const uint DT_RIGHT = 0x0002;
    public const uint DT_VCENTER = 0x0004;
    public const uint DT_WORDBREAK = 0x0010;
    public const uint DT_SINGLELINE = 0x0020;
    public const uint DT_NOPREFIX = 0x0800;

    /// <summary>
    /// BkTransparent stops text from painting its cell background. FwNormal and FontNormal are the
    /// same 400 weight, and FwMedium is one step heavier at 500.
    /// </summary>
    public const int BkTransparent = 1;
    public const int TRANSPARENT = 1;
    public const int PsSolid = 0;
    public const int FwNormal = 400;
    public const int FontNormal = 400;
    public const int FwMedium = 500;
    public const uint DefaultCharset = 1;
    public const uint DEFAULT_CHARSET = 1;
    public const uint ClearTypeQuality = 5;
    public const uint CLEARTYPE_QUALITY = 5;
    public const uint DEFAULT_PITCH = 0;

    /// <summary>
    /// Per-pixel alpha for UpdateLayeredWindow: AcSrcAlpha goes in BlendFunction.AlphaFormat and
    /// UlwAlpha in the flags, and the source bitmap must hold premultiplied colour.
    /// </summary>
    public const byte AcSrcAlpha = 0x01;
    public const uint UlwAlpha = 0x02;

    /// <summary>
    /// Clicked is the BN_CLICKED notification code, read from the high word of WM_COMMAND's wParam.
    /// </summary>
    public const int Clicked = 0;
    public const int VkEscape = 0x1B;
    public const int VK_ESCAPE = 0x1B;
    public const int VK_RETURN = 0x0D;
    /// <summary>
    /// Returning HTCAPTION from WM_NCHITTEST makes a press at that point drag the window as if it
    /// were the title bar.
    /// </summary>
    public const int HTCAPTION = 2;
    /// <summary>
    /// Passing GWLP_WNDPROC to SetWindowLongPtr swaps a window's procedure and returns the old one,
    /// which CallWindowProc can then chain to.
    /// </summary>
    public const int GWLP_WNDPROC = -4;
    public const int SM_CXSCREEN = 0;
    public const int SM_CYSCREEN = 1;
    /// <summary>
    /// Edit-control messages. EM_SETCUEBANNER takes its text in lParam, so it needs the
    /// SendMessageText import.
    /// </summary>
    public const uint EM_SETSEL = 0x00B1;
    public const uint EM_SETMARGINS = 0x00D3;
    public const uint EM_SETLIMITTEXT = 0x00C5;
    public const uint EM_SETCUEBANNER = 0x1501;
    public const int EC_LEFTMARGIN = 0x0001;
    public const int EC_RIGHTMARGIN = 0x0002;
    /// <summary>
    /// Edit notifications that arrive in WM_COMMAND when the control gains or loses focus.
    /// </summary>
    public const int EN_SETFOCUS = 0x0100;
    public const int EN_KILLFOCUS = 0x0200;

    /// <summary>
    /// Private values used only by the helpers at the end of this class.
    /// </summary>
    const uint SwpNoZOrder = 0x0004;
    const uint SwpFrameChanged = 0x0020;
    const uint SwpShowWindow = 0x0040;
    const uint SwpHideWindow = 0x0080;
    const int GwlStyle = -16;
    /// <summary>
    /// The sizing border that StripFrame clears together with WsCaption.
    /// </summary>
    const int WsThickFrame = 0x00040000;
    const uint LwaAlpha = 0x02;
    const uint MonitorDefaultToNearest = 2;
    const uint SrcCopy = 0x00CC0020;
    /// <summary>
    /// Metric indexes for the bounding box of all monitors; its origin is negative when a monitor
    /// sits left of or above the primary one.
    /// </summary>
    const int SmXVirtualScreen = 76;
    const int SmYVirtualScreen = 77;
    const int SmCxVirtualScreen = 78;
    const int SmCyVirtualScreen = 79;

    /// <summary>
    /// Matches RECT. Right and Bottom are exclusive, so Width and Height need no plus one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rect
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        /// <summary>
        /// Example: Left 10 and Right 110 give a Width of 100, while an inverted rectangle gives a
        /// negative value.
        /// </summary>
        public readonly int Width => Right - Left;
        public readonly int Height => Bottom - Top;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Point
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct Size
    {
        public int Cx;
        public int Cy;
    }

    /// <summary>
    /// Matches MSG as filled by GetMessage and passed by ref to TranslateMessage, DispatchMessage
    /// and IsDialogMessage.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Msg
    {
        public nint Hwnd;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public Point Pt;
    }

    /// <summary>
    /// Matches WNDCLASSW; LpszMenuName may stay null for a class without a menu.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct WndClass
    {
        public uint Style;
        public WndProc LpfnWndProc;
        public int CbClsExtra;
        public int CbWndExtra;
        public nint HInstance;
        public nint HIcon;
        public nint HCursor;
        public nint HbrBackground;
        public string? LpszMenuName;
        public string LpszClassName;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfoHeader
    {
        /// <summary>
        /// The eleven fields of this header total 40 bytes, which is the value Buffer writes here.
        /// </summary>
        public uint BiSize;
        public int BiWidth;
        /// <summary>
        /// A negative height makes a top-down DIB, so row 0 is the top of the image.
        /// </summary>
        public int BiHeight;
        public ushort BiPlanes;
        public ushort BiBitCount;
        public uint BiCompression;
        public uint BiSizeImage;
        public int BiXPelsPerMeter;
        public int BiYPelsPerMeter;
        public uint BiClrUsed;
        public uint BiClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        /// <summary>
        /// Stands in for the colour table; a 32-bit uncompressed DIB uses none, so this stays zero.
        /// </summary>
        public uint Colors;
    }

    /// <summary>
    /// Matches BLENDFUNCTION as passed to UpdateLayeredWindow.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BlendFunction
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    /// <summary>
    /// The full NOTIFYICONDATAW, so CbSize is a size the shell recognises. Tray add, modify and
    /// delete fill only the head.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconData
    {
        /// <summary>
        /// Must hold Marshal.SizeOf of the struct before each Shell_NotifyIcon call.
        /// </summary>
        public int CbSize;
        public nint HWnd;
        public uint UID;
        public uint UFlags;
        public uint UCallbackMessage;
        public nint HIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string SzTip;
        public uint DwState;
        public uint DwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SzInfo;
        /// <summary>
        /// Occupies the same slot as UTimeout in NotifyIconBalloon, following the union in
        /// NOTIFYICONDATAW; the two layouts differ only in that name.
        /// </summary>
        public uint UVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string SzInfoTitle;
        public uint DwInfoFlags;
        public Guid GuidItem;
        public nint HBalloonIcon;
    }

    /// <summary>
    /// The same NOTIFYICONDATAW layout, used for balloon notices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct NotifyIconBalloon
    {
        public int CbSize;
        public nint HWnd;
        public uint UID;
        public uint UFlags;
        public uint UCallbackMessage;
        public nint HIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string SzTip;
        public uint DwState;
        public uint DwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SzInfo;
        public uint UTimeout;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string SzInfoTitle;
        public uint DwInfoFlags;
        public Guid GuidItem;
        public nint HBalloonIcon;
    }

    /// <summary>
    /// Matches DRAWITEMSTRUCT, which WM_DRAWITEM's lParam points to. RcItem is the area to paint
    /// and Hdc is the context to paint it with.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DrawItem
    {
        public uint CtlType;
        public uint CtlId;
        public uint ItemId;
        public uint ItemAction;
        public uint ItemState;
        public nint HwndItem;
        public nint Hdc;
        public Rect RcItem;
        public nuint ItemData;
    }

    /// <summary>
    /// Matches MONITORINFO. RcWork leaves out the taskbar and other docked bars, while RcMonitor
    /// includes them.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct MonitorInfo
    {
        public int CbSize;
        public Rect RcMonitor;
        public Rect RcWork;
        public uint DwFlags;
    }

    // --- user32: windows and messages ---

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern ushort RegisterClass(ref WndClass windowClass);

    /// <summary>
    /// SetLastError lets the reason for a failed creation be read with Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(uint exStyle, string className, string windowName, uint style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    /// <summary>
    /// Same entry point for callers that build the style from signed constants.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint CreateWindowEx(int exStyle, string className, string windowName, int style,
        int x, int y, int width, int height, nint parent, nint menu, nint instance, nint param);

    [DllImport("user32.dll")]
    public static extern bool DestroyWindow(nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint DefWindowProc(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CallWindowProc(nint previous, nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Returns the previous value, which for GWLP_WNDPROC is the procedure to hand to
    /// CallWindowProc.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SetWindowLongPtr(nint hwnd, int index, nint value);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetWindowLongPtr(nint hwnd, int index);

    /// <summary>
    /// Returns int rather than bool because it yields -1 on error, 0 on WM_QUIT and nonzero
    /// otherwise, so -1 must not be read as true.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetMessage(out Msg msg, nint hwnd, uint min, uint max);

    [DllImport("user32.dll")]
    public static extern bool TranslateMessage(ref Msg msg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint DispatchMessage(ref Msg msg);

    /// <summary>
    /// Returns true when it has already processed the message for the dialog, including Tab
    /// navigation, and then the message must not be dispatched again.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool IsDialogMessage(nint dialog, ref Msg msg);

    /// <summary>
    /// Queues the message and returns at once; SendMessage below runs the target's procedure before
    /// returning.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool PostMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint SendMessage(nint hwnd, uint msg, nint wParam, nint lParam);

    /// <summary>
    /// Marshals text as a pointer to UTF-16 in lParam, for messages whose lParam is a string.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessageW")]
    public static extern nint SendMessageText(nint hwnd, uint msg, nint wParam, string text);

    [DllImport("user32.dll")]
    public static extern void PostQuitMessage(int exitCode);

    /// <summary>
    /// A zero callback makes the timer post WM_TIMER to hwnd. The return is the timer id, or zero
    /// on failure.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern nuint SetTimer(nint hwnd, nint id, uint elapse, nint callback);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(nint hwnd, int command);

    [DllImport("user32.dll")]
    public static extern bool UpdateWindow(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int width, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern bool MoveWindow(nint hwnd, int x, int y, int width, int height, bool repaint);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    public static extern bool GetClientRect(nint hwnd, out Rect rect);

    [DllImport("user32.dll")]
    public static extern bool ScreenToClient(nint hwnd, ref Point point);

    [DllImport("user32.dll")]
    public static extern bool IsChild(nint parent, nint hwnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool SetWindowText(nint hwnd, string text);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(nint hwnd, StringBuilder text, int capacity);

    /// <summary>
    /// After a successful call the system owns the region, so the caller must not delete it.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int SetWindowRgn(nint hwnd, nint region, bool redraw);

    [DllImport("user32.dll")]
    public static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);

    [DllImport("user32.dll")]
    public static extern bool ValidateRect(nint hwnd, nint rect);

    /// <summary>
    /// Replaces a layered window's content with the bitmap selected into source, using per-pixel
    /// alpha when blend asks for it.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool UpdateLayeredWindow(nint hwnd, nint screen, ref Point destination, ref Size size,
        nint source, ref Point sourceOrigin, uint key, ref BlendFunction blend, uint flags);

    [DllImport("user32.dll")]
    static extern bool SetLayeredWindowAttributes(nint hwnd, uint key, byte alpha, uint flags);

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32.dll")]
    static extern bool BringWindowToTop(nint hwnd);

    /// <summary>
    /// The second argument is a process-id pointer; zero skips it and only the thread id is
    /// returned.
    /// </summary>
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hwnd, nint processId);

    [DllImport("user32.dll")]
    static extern bool AttachThreadInput(uint attach, uint attachTo, bool on);

    [DllImport("user32.dll")]
    public static extern nint SetFocus(nint hwnd);

    [DllImport("user32.dll")]
    public static extern nint SetCapture(nint hwnd);

    [DllImport("user32.dll")]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll")]
    public static extern bool GetCursorPos(out Point point);

    /// <summary>
    /// name is an nint so that an integer resource id such as IdcArrow can be passed instead of a
    /// string.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern nint LoadCursor(nint instance, nint name);

    [DllImport("user32.dll")]
    public static extern nint SetCursor(nint cursor);

    [DllImport("user32.dll")]
    public static extern bool DestroyIcon(nint icon);

    [DllImport("user32.dll")]
    public static extern int GetSystemMetrics(int index);

    [DllImport("user32.dll")]
    public static extern nint GetSysColorBrush(int index);

    /// <summary>
    /// Blocks until dismissed and returns the id of the pressed button.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int MessageBox(nint owner, string text, string caption, uint type);

    [DllImport("user32.dll")]
    public static extern nint CreatePopupMenu();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern bool AppendMenu(nint menu, uint flags, nuint id, string? text);

    /// <summary>
    /// With TPM_RETURNCMD in flags it returns the chosen item id, or zero when nothing was chosen.
    /// </summary>
    [DllImport("user32.dll")]
    public static extern int TrackPopupMenu(nint menu, uint flags, int x, int y, int reserved, nint hwnd, nint rect);

    [DllImport("user32.dll")]
    public static extern bool DestroyMenu(nint menu);

    [DllImport("user32.dll")]
    static extern nint MonitorFromPoint(Point point, uint flags);

    [DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint hwnd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern bool GetMonitorInfo(nint monitor, ref MonitorInfo info);

    // --- user32 and gdi32: painting ---

    [DllImport("user32.dll")]
    public static extern nint GetDC(nint hwnd);

    [DllImport("user32.dll")]
    public static extern int ReleaseDC(nint hwnd, nint hdc);

    [DllImport("user32.dll")]
    public static extern int FillRect(nint hdc, ref Rect rect, nint brush);

    /// <summary>
    /// A length of -1 makes DrawText measure a null-terminated string itself.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int DrawText(nint hdc, string text, int length, ref Rect rect, uint format);

    [DllImport("gdi32.dll")]
    public static extern nint CreateCompatibleDC(nint hdc);

    [DllImport("gdi32.dll")]
    public static extern bool DeleteDC(nint hdc);

    /// <summary>
    /// Usage 0 means RGB colour entries. bits receives the pixel memory, which stays valid until
    /// the bitmap is deleted.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateDIBSection(nint hdc, ref BitmapInfo info, uint usage, out nint bits, nint section, uint offset);

    [DllImport("gdi32.dll")]
    static extern bool BitBlt(nint hdc, int x, int y, int width, int height, nint source, int sourceX, int sourceY, uint rop);

    /// <summary>
    /// Flushes this thread's batched GDI calls, which is needed before reading DIB memory that
    /// those calls may still be writing.
    /// </summary>
    [DllImport("gdi32.dll")]
    static extern bool GdiFlush();

    [DllImport("gdi32.dll")]
    public static extern nint SelectObject(nint hdc, nint value);

    /// <summary>
    /// Fails on an object still selected into a DC, so selections must be undone first.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern bool DeleteObject(nint value);

    [DllImport("gdi32.dll")]
    public static extern nint GetStockObject(int index);

    /// <summary>
    /// Takes a COLORREF such as Rgb(255, 128, 0), which is 0x000080FF: red 0xFF in bits 0 to 7 and
    /// green 0x80 in bits 8 to 15.
    /// </summary>
    [DllImport("gdi32.dll")]
    public static extern nint CreateSolidBrush(uint color);

    [DllImport("gdi32.dll")]
    public static extern nint CreatePen(int style, int width, uint color);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    public static extern nint CreateFont(int height, int width, int escapement, int orientation, int weight,
        uint italic, uint underline, uint strikeOut, uint charSet, uint outPrecision, uint clipPrecision,
        uint quality, uint pitchAndFamily, string face);

    [DllImport("gdi32.dll")]
    public static extern int SetBkMode(nint hdc, int mode);

    [DllImport("gdi32.dll")]
    public static extern uint SetTextColor(nint hdc, uint color);

    [DllImport("gdi32.dll")]
    public static extern bool Ellipse(nint hdc, int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    public static extern bool RoundRect(nint hdc, int left, int top, int right, int bottom, int width, int height);

    [DllImport("gdi32.dll")]
    public static extern bool Polygon(nint hdc, Point[] points, int count);

    [DllImport("gdi32.dll")]
    public static extern bool MoveToEx(nint hdc, int x, int y, nint previous);

    [DllImport("gdi32.dll")]
    public static extern bool LineTo(nint hdc, int x, int y);

    [DllImport("gdi32.dll")]
    public static extern nint CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    public static extern nint CreateRoundRectRgn(int left, int top, int right, int bottom, int width, int height);

    // --- shell32, shcore, kernel32 ---

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    public static extern bool ShellNotifyIcon(uint message, ref NotifyIconData data);

    /// <summary>
    /// The same Shell_NotifyIconW entry point, typed for the NotifyIconBalloon layout.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
    public static extern bool ShellNotifyIconBalloon(uint message, ref NotifyIconBalloon data);

    /// <summary>
    /// Returns the number of icons extracted; each nonzero handle must later be freed with
    /// DestroyIcon.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    public static extern uint ExtractIconEx(string file, int index, out nint large, out nint small, uint count);

    /// <summary>
    /// Type 0 asks for the effective DPI. The return is an HRESULT, which is 0 on success.
    /// </summary>
    [DllImport("shcore.dll")]
    static extern int GetDpiForMonitor(nint monitor, int type, out uint dpiX, out uint dpiY);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern nint GetModuleHandle(string? name);

    [DllImport("kernel32.dll")]
    static extern uint GetCurrentThreadId();

    // --- helpers ---

    public static nint Instance => GetModuleHandle(null);

    /// <summary>
    /// COLORREF order: red in the low byte.
    /// </summary>
    public static uint Rgb(int r, int g, int b) => (uint)((r & 0xFF) | (g & 0xFF) << 8 | (b & 0xFF) << 16);

    /// <summary>
    /// Effective DPI of the monitor nearest the point, or 96 when it cannot be read.
    /// </summary>
    public static int DpiAt(int x, int y)
    {
        // MonitorDefaultToNearest means a point outside every screen still maps to the closest
        // monitor.
        var monitor = MonitorFromPoint(new Point { X = x, Y = y }, MonitorDefaultToNearest);
        // Only dpiX is kept, since effective DPI is the same on both axes. Example: a monitor at
        // 150% scaling reports 144, while a failed lookup yields 96, the 100% value.
        return monitor != 0 && GetDpiForMonitor(monitor, 0, out var dpi, out _) == 0 && dpi > 0 ? (int)dpi : 96;
    }

    public static Rect WorkAreaAt(int x, int y) => WorkAreaOf(MonitorFromPoint(new Point { X = x, Y = y }, MonitorDefaultToNearest));

    public static Rect WorkArea(nint hwnd) => WorkAreaOf(MonitorFromWindow(hwnd, MonitorDefaultToNearest));

    /// <summary>
    /// Falls back to the primary screen when the monitor cannot be read.
    /// </summary>
    static Rect WorkAreaOf(nint monitor)
    {
        // MONITORINFO must carry its own size before GetMonitorInfo fills it.
        var info = new MonitorInfo { CbSize = Marshal.SizeOf<MonitorInfo>() };
        if (monitor != 0 && GetMonitorInfo(monitor, ref info))
            return info.RcWork;
        // Left and Top stay 0, so the fallback is the whole primary screen including the taskbar,
        // for example 0,0 to 1920,1080.
        return new Rect { Right = GetSystemMetrics(SM_CXSCREEN), Bottom = GetSystemMetrics(SM_CYSCREEN) };
    }

    /// <summary>
    /// True when the whole rectangle lies inside the bounding box of all monitors.
    /// </summary>
    public static bool IsOnVirtualScreen(int x, int y, int width, int height)
    {
        // Example: a 1920-wide monitor to the left of a 1920-wide primary gives left -1920 and
        // right 1920. Then x -100 with width 200 fits, while x 1800 with width 200 ends at 2000
        // and fails.
        int left = GetSystemMetrics(SmXVirtualScreen);
        int top = GetSystemMetrics(SmYVirtualScreen);
        int right = left + GetSystemMetrics(SmCxVirtualScreen);
        int bottom = top + GetSystemMetrics(SmCyVirtualScreen);
        // Zero or negative sizes are rejected before any bounds test.
        return width > 0 && height > 0 && x >= left && y >= top && x + width <= right && y + height <= bottom;
    }

    /// <summary>
    /// A layered window shows nothing until it has attributes; this gives it constant alpha 255.
    /// </summary>
    public static void MakeUniformlyOpaque(nint hwnd)
    {
        // LwaAlpha makes the 255 take effect; the key argument is ignored without the colour-key
        // flag.
        SetLayeredWindowAttributes(hwnd, 0, 255, LwaAlpha);
    }

    /// <summary>
    /// Clears caption and sizing-border bits; the frame is recalculated only when one was set.
    /// </summary>
    public static void StripFrame(nint hwnd)
    {
        var style = GetWindowLongPtr(hwnd, GwlStyle);
        // Example: a style holding WsCaption, WsSysMenu and WsVisible keeps only WsSysMenu and
        // WsVisible. The nint cast widens the mask to pointer size before it is inverted.
        var bare = style & ~(nint)(WsCaption | WsThickFrame);
        // An unchanged style skips SetWindowPos, so a window that is already bare gets no extra
        // frame recalculation.
        if (bare == style)
            return;
        SetWindowLongPtr(hwnd, GwlStyle, bare);
        // SwpFrameChanged makes Windows recompute the non-client area; without it the removed
        // caption keeps its space until the next resize.
        SetWindowPos(hwnd, 0, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
    }

    /// <summary>
    /// Shows the window topmost at the given bounds and brings it to the foreground.
    /// </summary>
    public static void ForceOnScreen(nint hwnd, int x, int y, int width, int height)
    {
        // There is no SwpNoActivate here, so the window may also take activation, and
        // NudgeToForeground then raises it past the foreground-change limits.
        SetWindowPos(hwnd, HwndTopmost, x, y, width, height, SwpShowWindow);
        NudgeToForeground(hwnd);
    }

    /// <summary>
    /// Hides the window and parks it at -32000,-32000, where it was created, without activating
    /// anything.
    /// </summary>
    public static void HideOffScreen(nint hwnd)
    {
        // SwpNoSize keeps the window's size for when it is shown again.
        SetWindowPos(hwnd, 0, -32000, -32000, 0, 0, SwpNoSize | SwpNoZOrder | SwpNoActivate | SwpHideWindow);
    }

    /// <summary>
    /// Joins the foreground thread's input for a moment, since Windows refuses a foreground change
    /// from a thread that does not own the current foreground window.
    /// </summary>
    public static void NudgeToForeground(nint hwnd)
    {
        uint mine = GetCurrentThreadId();
        // Zero when there is no foreground window.
        uint theirs = GetWindowThreadProcessId(GetForegroundWindow(), 0);
        // Attaching is skipped when the foreground already belongs to this thread or when
        // AttachThreadInput fails, so the finally block never detaches a join that did not happen.
        bool joined = theirs != 0 && theirs != mine && AttachThreadInput(mine, theirs, true);
        try
        {
            // Raises the window in z-order first, then asks for foreground status while the input
            // queues are joined.
            BringWindowToTop(hwnd);
            SetForegroundWindow(hwnd);
        }
        finally
        {
            if (joined)
                AttachThreadInput(mine, theirs, false);
        }
    }

    public static void KeepTopmostNoActivate(nint hwnd)
    {
        // Restores topmost z-order without moving, sizing or activating, for a window that other
        // topmost windows may have covered.
        SetWindowPos(hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoMove | SwpNoSize | SwpNoActivate);
    }

    public static void Buffer(nint hdc, int width, int height, Action<nint> paint)
    {
        // Paints at the origin of hdc.
        Buffer(hdc, 0, 0, width, height, paint);
    }

    /// <summary>
    /// Paints into a white 32-bit bitmap, forces every pixel opaque (GDI text leaves alpha at 0) and
    /// copies the result to hdc at x, y in one step, so the window never flickers.
    /// </summary>
    public static void Buffer(nint hdc, int x, int y, int width, int height, Action<nint> paint)
    {
        // A zero-width or zero-height area returns before allocating anything, and paint is never
        // called.
        if (width < 1 || height < 1)
            return;
        var info = new BitmapInfo
        {
            Header = new BitmapInfoHeader { BiSize = 40, BiWidth = width, BiHeight = -height, BiPlanes = 1, BiBitCount = 32 },
        };
        var memory = CreateCompatibleDC(hdc);
        var bitmap = CreateDIBSection(hdc, ref info, 0, out var bits, 0, 0);
        // On any allocation failure the partly created objects are freed and nothing is drawn.
        if (memory == 0 || bitmap == 0 || bits == 0)
        {
            if (bitmap != 0)
                DeleteObject(bitmap);
            if (memory != 0)
                DeleteDC(memory);
            return;
        }
        // previous is restored in the finally block because DeleteObject fails on a bitmap that is
        // still selected into memory.
        var previous = SelectObject(memory, bitmap);
        try
        {
            // width * height is the pixel count, for example 30000 for 300 by 100.
            OpaquePixels.FillWhite(bits, width * height);
            paint(memory);
            // GDI may batch drawing calls, so the flush makes sure paint's output is in bits
            // before Force reads it.
            GdiFlush();
            OpaquePixels.Force(bits, width * height);
            // SrcCopy replaces the destination rectangle with the finished bitmap as it is.
            BitBlt(hdc, x, y, width, height, memory, 0, 0, SrcCopy);
        }
        finally
        {
            // Selecting back the original object frees the bitmap for deletion on the next line.
            SelectObject(memory, previous);
            DeleteObject(bitmap);
            DeleteDC(memory);
        }
    }
}
