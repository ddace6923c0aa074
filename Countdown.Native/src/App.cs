using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.InteropServices;
using Countdown.Audio;
using Countdown.Core;

namespace Countdown.Native;

internal sealed class EndTextFile
{
    public Dictionary<string, string> ByPhone { get; set; } = new(StringComparer.Ordinal);
}

internal sealed class EndTextBook
{
    readonly Dictionary<string, string> _byPhone = new(StringComparer.Ordinal);

    public static EndTextBook From(EndTextFile? x)
    {
        var y = new EndTextBook();
        // Entries whose text fails EndCaption.TryNormalize are dropped. Their phone then falls
        // back to the default text.
        if (x?.ByPhone == null) return y;
        foreach (var by in x.ByPhone)
            if (EndCaption.TryNormalize(by.Value, out var @do)) y._byPhone[by.Key] = @do;
        return y;
    }

    public string TextFor(string? x)
    {
        // Phones with no stored text get the built-in default.
        return _byPhone.TryGetValue(Key(x), out var y) ? y : "时间到";
    }

    public void Remember(string? x, string y)
    {
        _byPhone[Key(x)] = y;
    }

    public EndTextFile ToFile()
    {
        // The copy keeps the serialized object from sharing the book's live dictionary.
        return new EndTextFile { ByPhone = new Dictionary<string, string>(_byPhone, StringComparer.Ordinal) };
    }

    /// <summary>
    /// Any code that fails to normalize or is not mainland mobile maps to the shared "local" entry.
    /// All such phones therefore share one text.
    /// </summary>
    static string Key(string? x)
    {
        return PairingCodes.TryNormalize(x, out var y) && PairingCodes.IsMainlandMobile(y) ? y : "local";
    }
}

// Local JSON settings; a missing file means defaults.
internal static class JsonFiles
{
    public static WindowFile LoadWindow()
    {
        return Read<WindowFile>(Path.Combine(DataDir.Root, "window.json"), NativeJsonContext.Default.WindowFile) ?? new WindowFile();
    }

    public static void SaveWindow(WindowFile x)
    {
        Write(Path.Combine(DataDir.Root, "window.json"), x, NativeJsonContext.Default.WindowFile);
    }

    public static RelayFile LoadRelay()
    {
        var x = Read<RelayFile>(Path.Combine(DataDir.Root, "relay.json"), NativeJsonContext.Default.RelayFile) ?? new RelayFile();
        // A blank URL falls back to the default relay. Otherwise surrounding whitespace is
        // trimmed.
        x.Url = string.IsNullOrWhiteSpace(x.Url) ? "wss://relay-host.example/relay" : x.Url.Trim();
        if (PairingCodes.TryNormalize(x.PairingCode, out var y) && PairingCodes.IsMainlandMobile(y))
        {
            x.PairingCode = y;
        }
        else
        {
            // A host key is never kept without a valid pairing code, so both are cleared together.
            x.PairingCode = string.Empty;
            x.HostKey = string.Empty;
        }

        return x;
    }

    public static void SaveRelay(RelayFile x)
    {
        Write(Path.Combine(DataDir.Root, "relay.json"), x, NativeJsonContext.Default.RelayFile);
    }

    public static EndTextBook LoadEndTexts()
    {
        return EndTextBook.From(Read<EndTextFile>(Path.Combine(DataDir.Root, "endtext.json"), NativeJsonContext.Default.EndTextFile));
    }

    public static void SaveEndTexts(EndTextBook x)
    {
        Write(Path.Combine(DataDir.Root, "endtext.json"), x.ToFile(), NativeJsonContext.Default.EndTextFile);
    }

    public static SoundProfile LoadSound()
    {
        try
        {
            var x = Path.Combine(DataDir.Root, "sound.json");
            if (!File.Exists(x)) return SoundProfile.CreateDefault();
            // An unparsable file yields the default profile, the same as a missing one.
            return SoundProfile.TryParse(File.ReadAllText(x)) ?? SoundProfile.CreateDefault();
        }
        catch (Exception x)
        {
            AppLog.Write("settings", x.Message);
            return SoundProfile.CreateDefault();
        }
    }

    public static void SaveSound(SoundProfile x)
    {
        try
        {
            var y = Path.Combine(DataDir.Root, "sound.json");
            Directory.CreateDirectory(DataDir.Root);
            var by = y + ".tmp";
            File.WriteAllText(by, x.ToJson());
            File.Move(by, y, overwrite: true);
        }
        catch (Exception @as)
        {
            AppLog.Write("settings", @as.Message);
        }
    }

    /// <summary>
    /// Returns null for a missing, unreadable or malformed file, and for JSON null. Callers
    /// substitute defaults.
    /// </summary>
    static T? Read<T>(string x, JsonTypeInfo<T> y)
        where T : class
    {
        try
        {
            if (!File.Exists(x)) return null;
            return JsonSerializer.Deserialize(File.ReadAllText(x), y);
        }
        catch (Exception by)
        {
            AppLog.Write("settings", by.Message);
            return null;
        }
    }

    static void Write<T>(string x, T y, JsonTypeInfo<T> @as)
    {
        try
        {
            Directory.CreateDirectory(DataDir.Root);
            // The file is written beside the target and then moved over it, so an interrupted
            // write leaves the previous file intact.
            var @do = x + ".tmp";
            File.WriteAllText(@do, JsonSerializer.Serialize(y, @as));
            File.Move(@do, x, overwrite: true);
        }
        catch (Exception by)
        {
            // Save failures are only logged. Callers are never told the settings were not written.
            AppLog.Write("settings", by.Message);
        }
    }
}

internal sealed class TrayIcon : IDisposable
{
    const uint WmTray = 0x8011;
    const uint TpmRightButton = 0x0002;
    const uint TpmNoNotify = 0x0080;
    const uint TpmReturnCmd = 0x0100;
    const uint NiifInfo = 0x01;
    const uint NiifNoSound = 0x10;

    static class Menu
    {
        public const int Toggle = 1;
        public const int Bind = 2;
        public const int Update = 8;
        public const int Exit = 9;
        public const int BgTransparent = 10;
        public const int BgDark = 11;
        public const int BgLight = 12;
    }

    readonly nint _hwnd;
    readonly Func<bool> _overlayVisible;
    readonly Action _toggle;
    readonly Action _bind;
    readonly Action _exit;
    readonly Action _update;
    readonly Action<OverlayBackground> _background;
    readonly Func<OverlayBackground> _currentBackground;
    readonly Func<bool> _bound;
    readonly Func<string> _tip;
    nint _icon;
    bool _added;

    public TrayIcon(nint x, Func<bool> y, Action @as, Action by, Action @do, Action @if, Action<OverlayBackground> @in, Func<OverlayBackground> @is, Func<bool> on, Func<string> @or)
    {
        _hwnd = x;
        _overlayVisible = y;
        _toggle = @as;
        _bind = by;
        _exit = @do;
        _update = @if;
        _background = @in;
        _currentBackground = @is;
        _bound = on;
        _tip = @or;
        _icon = LoadSmallIcon();
        AddOrUpdate(Win32.NimAdd);
    }

    public void Update()
    {
        AddOrUpdate(Win32.NimModify);
    }

    public void Dispose()
    {
        if (_added)
        {
            var x = CreateData();
            Win32.ShellNotifyIcon(Win32.NimDelete, ref x);
            _added = false;
        }

        if (_icon != nint.Zero)
        {
            Win32.DestroyIcon(_icon);
            _icon = nint.Zero;
        }
    }

    public void OnNotify(nint x)
    {
        // The low word of lParam carries the mouse message for the tray icon.
        var y = (uint)(x.ToInt64() & 0xffff);
        if (y == Win32.WmLButtonDbl)
        {
            _toggle();
            return;
        }

        if (y == Win32.WmRButtonUp) ShowMenu();
    }

    void ShowMenu()
    {
        if (!Win32.GetCursorPos(out var x)) return;
        var y = _currentBackground();
        try
        {
            // The system menu below is used as a fallback when the custom menu reports false or
            // throws.
            if (ChromeMenu.TryShow(_hwnd, x.X, x.Y, [
                ChromeMenu.Entry.Command(Menu.Toggle, _overlayVisible() ? "隐藏" : "显示", true, ChromeMenu.Glyph.Hide),
                ChromeMenu.Entry.Command(Menu.Bind, "绑定手机", true, ChromeMenu.Glyph.Phone),
                ChromeMenu.Entry.Sep(),
                ChromeMenu.Entry.Command(Menu.BgTransparent, "透明", true, ChromeMenu.Glyph.None, isChecked: y == OverlayBackground.Transparent),
                ChromeMenu.Entry.Command(Menu.BgDark, "深色底", true, ChromeMenu.Glyph.None, isChecked: y == OverlayBackground.Dark),
                ChromeMenu.Entry.Command(Menu.BgLight, "浅色底", true, ChromeMenu.Glyph.None, isChecked: y == OverlayBackground.Light),
                ChromeMenu.Entry.Sep(),
                ChromeMenu.Entry.Command(Menu.Update, "一键更新", true, ChromeMenu.Glyph.None),
                ChromeMenu.Entry.Command(Menu.Exit, "退出", true, ChromeMenu.Glyph.Exit, danger: true)
            ], RunMenu)) return;
        }
        catch (Exception @as)
        {
            AppLog.Write("tray", @as.ToString());
        }

        ShowSystemMenu(x);
    }

    void RunMenu(int command)
    {
        switch (command)
        {
            case Menu.Toggle: _toggle(); break;
            case Menu.Bind: _bind(); break;
            case Menu.BgTransparent: _background(OverlayBackground.Transparent); break;
            case Menu.BgDark: _background(OverlayBackground.Dark); break;
            case Menu.BgLight: _background(OverlayBackground.Light); break;
            case Menu.Update: _update(); break;
            case Menu.Exit: _exit(); break;
        }
        _ = _bound;
    }

    void ShowSystemMenu(Win32.Point x)
    {
        var by = Win32.CreatePopupMenu();
        Win32.AppendMenu(by, 0, Menu.Toggle, _overlayVisible() ? "隐藏" : "显示");
        Win32.AppendMenu(by, 0, Menu.Bind, "绑定手机");
        Win32.AppendMenu(by, Win32.MfSeparator, 0, null);
        var @do = _currentBackground();
        Win32.AppendMenu(by, Flag(@do == OverlayBackground.Transparent), Menu.BgTransparent, "透明");
        Win32.AppendMenu(by, Flag(@do == OverlayBackground.Dark), Menu.BgDark, "深色底");
        Win32.AppendMenu(by, Flag(@do == OverlayBackground.Light), Menu.BgLight, "浅色底");
        Win32.AppendMenu(by, Win32.MfSeparator, 0, null);
        Win32.AppendMenu(by, 0, Menu.Update, "一键更新");
        Win32.AppendMenu(by, 0, Menu.Exit, "退出");
        // The window must be in the foreground so the popup closes when the user clicks elsewhere.
        // The posted null message afterwards lets the menu dismiss properly.
        Win32.SetForegroundWindow(_hwnd);
        // TpmReturnCmd returns the chosen id, or 0 if the menu is dismissed. RunMenu ignores 0
        // because no case matches it.
        var @as = Win32.TrackPopupMenu(by, TpmRightButton | TpmNoNotify | TpmReturnCmd, x.X, x.Y, 0, _hwnd, nint.Zero);
        Win32.PostMessage(_hwnd, 0, nint.Zero, nint.Zero);
        Win32.DestroyMenu(by);
        RunMenu(@as);
    }

    static uint Flag(bool x)
    {
        return Win32.MfString | (x ? Win32.MfChecked : 0);
    }

    void AddOrUpdate(uint x)
    {
        var y = CreateData();
        if (Win32.ShellNotifyIcon(x, ref y))
        {
            // Only a successful add sets this. A later modify never clears it, so Dispose knows
            // whether a delete is needed.
            _added = x == Win32.NimAdd || _added;
            return;
        }

        if (x == Win32.NimAdd) AppLog.Write("tray", "托盘图标没有加上");
    }

    public void ShowBalloon(string x, string y)
    {
        try
        {
            // These limits keep the title and text within the shell's fixed balloon fields, with a
            // character left for the terminator.
            if (x.Length > 63) x = x[..63];
            if (y.Length > 200) y = y[..200];
            var @as = new Win32.NotifyIconBalloon
            {
                CbSize = Marshal.SizeOf<Win32.NotifyIconBalloon>(),
                HWnd = _hwnd,
                UID = 1,
                UFlags = Win32.NifInfo | Win32.NifMessage | Win32.NifIcon | Win32.NifTip,
                UCallbackMessage = WmTray,
                HIcon = _icon,
                SzTip = Tip(),
                SzInfoTitle = x,
                SzInfo = y,
                DwInfoFlags = NiifInfo | NiifNoSound
            };
            // UID 1 and the same window address the icon created in CreateData, so this modifies
            // it rather than adding a second one.
            Win32.ShellNotifyIconBalloon(Win32.NimModify, ref @as);
        }
        catch (Exception @do)
        {
            AppLog.Write("tray", @do.Message);
        }
    }

    string Tip()
    {
        var x = _tip();
        // 127 characters plus the terminator fill the shell's 128-character tip field.
        if (x.Length > 127) x = x[..127];
        return x;
    }

    Win32.NotifyIconData CreateData()
    {
        var x = Tip();
        return new Win32.NotifyIconData
        {
            CbSize = Marshal.SizeOf<Win32.NotifyIconData>(),
            HWnd = _hwnd,
            UID = 1,
            UFlags = Win32.NifMessage | Win32.NifIcon | Win32.NifTip,
            UCallbackMessage = WmTray,
            HIcon = _icon,
            SzTip = x
        };
    }

    static nint LoadSmallIcon()
    {
        var x = BrandImages.TryTrayIcon();
        if (x != nint.Zero) return x;

        var y = Environment.ProcessPath;
        if (string.IsNullOrEmpty(y) || Win32.ExtractIconEx(y, 0, out var @as, out var by, 1) == 0) return nint.Zero;
        // ExtractIconEx returns both a large and a small icon. The small one is preferred; the
        // large one is destroyed only when a different small one came back.
        if (@as != nint.Zero && by != nint.Zero && @as != by) Win32.DestroyIcon(@as);
        return by != nint.Zero ? by : @as;
    }
}

internal static class Ui
{
    /// <summary>
    /// This is in the WM_APP range and must stay distinct from the tray callback message.
    /// </summary>
    const uint WmDrain = 0x8007;

    public static nint Hwnd { get; set; }

    static readonly System.Collections.Concurrent.ConcurrentQueue<Action> Queue = new();
    static int _threadId;

    public static void BindThread()
    {
        _threadId = Environment.CurrentManagedThreadId;
    }

    public static void Post(Action x)
    {
        Queue.Enqueue(x);
        var y = Hwnd;
        // If no window handle is set yet, the action stays queued until a later Post or Drain runs
        // it. Nothing is lost.
        if (y != nint.Zero) Win32.PostMessage(y, WmDrain, nint.Zero, nint.Zero);
    }

    public static Task<T> InvokeAsync<T>(Func<T> x)
    {
        // Runs inline only on the bound UI thread. Before BindThread sets _threadId, it is 0, so
        // every call is queued instead. Continuations run asynchronously so an awaiting caller
        // does not resume inside Drain on the UI thread.
        if (Environment.CurrentManagedThreadId == _threadId && _threadId != 0) return Task.FromResult(x());
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                done.SetResult(x());
            }
            catch (Exception y)
            {
                done.SetException(y);
            }
        });
        return done.Task;
    }

    public static void Drain()
    {
        // Actions queued while draining also run in this loop. A throwing action is logged and the
        // rest still run.
        while (Queue.TryDequeue(out var x))
            try
            {
                x();
            }
            catch (Exception y)
            {
                AppLog.Write("error", y.ToString());
            }
    }
}
