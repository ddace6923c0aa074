/*
 * Persists window, relay, end-caption and sound settings as JSON files under DataDir.Root, runs
 * the notification-area icon with its context menu and balloons, and marshals work onto the UI
 * thread through a queue that a posted window message drains. Each loader falls back to defaults
 * when its file is missing or unreadable, and each saver writes a temp file before moving it into
 * place. The tray icon reads the app's live state through the delegates it is given and reports
 * menu choices back through them. Ui.BindThread and Ui.Hwnd must be set before posted work can
 * run.
 */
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

/// <summary>
/// Maps a pairing-code key to a caption; keys that fail PairingCodes validation share the "local"
/// entry.
/// </summary>
internal sealed class EndTextBook
{
    readonly Dictionary<string, string> _byPhone = new(StringComparer.Ordinal);

    /// <summary>
    /// Entries whose value fails EndCaption.TryNormalize are dropped. Their keys are copied as
    /// stored, not passed through Key, so a stored key only matches if it already equals the
    /// normalized form.
    /// </summary>
    public static EndTextBook From(EndTextFile? file)
    {
        var book = new EndTextBook();
        if (file?.ByPhone == null) return book;
        foreach (var entry in file.ByPhone)
            if (EndCaption.TryNormalize(entry.Value, out var text)) book._byPhone[entry.Key] = text;
        return book;
    }

    public string TextFor(string? pairingCode)
    {
        // Falls back to a fixed default caption when nothing is stored for the resolved key.
        return _byPhone.TryGetValue(Key(pairingCode), out var text) ? text : "时间到";
    }

    public void Remember(string? pairingCode, string text)
    {
        // The text is stored exactly as given; unlike From, it is not passed through
        // EndCaption.TryNormalize here.
        _byPhone[Key(pairingCode)] = text;
    }

    public EndTextFile ToFile()
    {
        // Copies the dictionary, so a later Remember does not change a file object that is already
        // being saved.
        return new EndTextFile { ByPhone = new Dictionary<string, string>(_byPhone, StringComparer.Ordinal) };
    }

    static string Key(string? pairingCode)
    {
        // Both checks must pass for a code to get its own entry; a null, malformed or non-mainland
        // code falls into the shared "local" entry.
        return PairingCodes.TryNormalize(pairingCode, out var code) && PairingCodes.IsMainlandMobile(code) ? code : "local";
    }
}

// Local JSON settings; a missing file means defaults.
internal static class JsonFiles
{
    public static WindowFile LoadWindow()
    {
        return Read<WindowFile>(Path.Combine(DataDir.Root, "window.json"), NativeJsonContext.Default.WindowFile) ?? new WindowFile();
    }

    public static void SaveWindow(WindowFile window)
    {
        Write(Path.Combine(DataDir.Root, "window.json"), window, NativeJsonContext.Default.WindowFile);
    }

    public static RelayFile LoadRelay()
    {
        var relay = Read<RelayFile>(Path.Combine(DataDir.Root, "relay.json"), NativeJsonContext.Default.RelayFile) ?? new RelayFile();
        // A blank URL becomes the built-in default, and any other URL is trimmed.
        relay.Url = string.IsNullOrWhiteSpace(relay.Url) ? "wss://relay-host.example/relay" : relay.Url.Trim();
        if (PairingCodes.TryNormalize(relay.PairingCode, out var code) && PairingCodes.IsMainlandMobile(code))
        {
            relay.PairingCode = code;
        }
        else
        {
            // An unusable pairing code also clears HostKey, so a stale key is never kept without a
            // valid code beside it.
            relay.PairingCode = string.Empty;
            relay.HostKey = string.Empty;
        }

        return relay;
    }

    public static void SaveRelay(RelayFile relay)
    {
        Write(Path.Combine(DataDir.Root, "relay.json"), relay, NativeJsonContext.Default.RelayFile);
    }

    public static EndTextBook LoadEndTexts()
    {
        return EndTextBook.From(Read<EndTextFile>(Path.Combine(DataDir.Root, "endtext.json"), NativeJsonContext.Default.EndTextFile));
    }

    public static void SaveEndTexts(EndTextBook book)
    {
        Write(Path.Combine(DataDir.Root, "endtext.json"), book.ToFile(), NativeJsonContext.Default.EndTextFile);
    }

    public static SoundProfile LoadSound()
    {
        try
        {
            var path = Path.Combine(DataDir.Root, "sound.json");
            // SoundProfile is parsed by its own TryParse rather than Read, but it follows the same
            // rule: a missing file, a null result or an exception all give the default profile.
            if (!File.Exists(path)) return SoundProfile.CreateDefault();
            return SoundProfile.TryParse(File.ReadAllText(path)) ?? SoundProfile.CreateDefault();
        }
        catch (Exception ex)
        {
            AppLog.Write("settings", ex.Message);
            return SoundProfile.CreateDefault();
        }
    }

    public static void SaveSound(SoundProfile profile)
    {
        try
        {
            var path = Path.Combine(DataDir.Root, "sound.json");
            // Mirrors Write: the temp-then-move order means an interrupted write leaves the
            // previous sound.json in place.
            Directory.CreateDirectory(DataDir.Root);
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, profile.ToJson());
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLog.Write("settings", ex.Message);
        }
    }

    /// <summary>
    /// Returns null on a missing file, on any read or parse error (which is logged), and when the
    /// JSON text is the literal null, so every caller's ?? default covers all three cases.
    /// </summary>
    static T? Read<T>(string path, JsonTypeInfo<T> typeInfo)
        where T : class
    {
        try
        {
            if (!File.Exists(path)) return null;
            return JsonSerializer.Deserialize(File.ReadAllText(path), typeInfo);
        }
        catch (Exception ex)
        {
            AppLog.Write("settings", ex.Message);
            return null;
        }
    }

    static void Write<T>(string path, T value, JsonTypeInfo<T> typeInfo)
    {
        try
        {
            // The directory is created on every save, so the first save works even on a fresh
            // install.
            Directory.CreateDirectory(DataDir.Root);
            var tempPath = path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(value, typeInfo));
            // Serializing to a .tmp file and then moving it over the target means a crash
            // mid-write cannot leave a half-written settings file. Failures are logged and
            // swallowed, so a save can silently fail.
            File.Move(tempPath, path, overwrite: true);
        }
        catch (Exception ex)
        {
            AppLog.Write("settings", ex.Message);
        }
    }
}

internal sealed class TrayIcon : IDisposable
{
    /// <summary>
    /// Callback message identifier registered with the shell for this icon.
    /// </summary>
    const uint WmTray = 0x8011;
    const uint TpmRightButton = 0x0002;
    const uint TpmNoNotify = 0x0080;
    const uint TpmReturnCmd = 0x0100;
    const uint NiifInfo = 0x01;
    const uint NiifNoSound = 0x10;

    /// <summary>
    /// Command ids shared by the custom menu and the native fallback menu; RunMenu dispatches on
    /// them.
    /// </summary>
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
    /// <summary>
    /// True only after NIM_ADD has succeeded; Dispose checks it before asking the shell to delete
    /// the icon.
    /// </summary>
    bool _added;

    public TrayIcon(nint hwnd, Func<bool> overlayVisible, Action toggle, Action bind, Action exit, Action update, Action<OverlayBackground> background, Func<OverlayBackground> currentBackground, Func<bool> bound, Func<string> tip)
    {
        _hwnd = hwnd;
        _overlayVisible = overlayVisible;
        _toggle = toggle;
        _bind = bind;
        _exit = exit;
        _update = update;
        _background = background;
        _currentBackground = currentBackground;
        _bound = bound;
        _tip = tip;
        // The icon is loaded before AddOrUpdate because CreateData puts _icon into the data sent
        // to the shell.
        _icon = LoadSmallIcon();
        AddOrUpdate(Win32.NimAdd);
    }

    public void Update()
    {
        // NIM_MODIFY refreshes the tip and icon, for example after the text returned by _tip
        // changes.
        AddOrUpdate(Win32.NimModify);
    }

    public void Dispose()
    {
        // Removing the icon before destroying the handle keeps the shell from holding an icon
        // handle that is already freed.
        if (_added)
        {
            var data = CreateData();
            Win32.ShellNotifyIcon(Win32.NimDelete, ref data);
            _added = false;
        }

        if (_icon != nint.Zero)
        {
            Win32.DestroyIcon(_icon);
            _icon = nint.Zero;
        }
    }

    public void OnNotify(nint lParam)
    {
        // Only the low 16 bits of lParam are used; they hold the mouse message the shell forwards.
        var mouseMessage = (uint)(lParam.ToInt64() & 0xffff);
        if (mouseMessage == Win32.WmLButtonDblClk)
        {
            _toggle();
            return;
        }

        if (mouseMessage == Win32.WmRButtonUp) ShowMenu();
    }

    void ShowMenu()
    {
        if (!Win32.GetCursorPos(out var cursor)) return;
        var background = _currentBackground();
        try
        {
            // The custom menu is tried first. The native menu below is shown when TryShow returns
            // false or throws.
            if (ChromeMenu.TryShow(_hwnd, cursor.X, cursor.Y, [
                ChromeMenu.Entry.Command(Menu.Toggle, _overlayVisible() ? "隐藏" : "显示", true, ChromeMenu.Glyph.Hide),
                ChromeMenu.Entry.Command(Menu.Bind, "绑定手机", true, ChromeMenu.Glyph.Phone),
                ChromeMenu.Entry.Sep(),
                ChromeMenu.Entry.Command(Menu.BgTransparent, "透明", true, ChromeMenu.Glyph.None, isChecked: background == OverlayBackground.Transparent),
                ChromeMenu.Entry.Command(Menu.BgDark, "深色底", true, ChromeMenu.Glyph.None, isChecked: background == OverlayBackground.Dark),
                ChromeMenu.Entry.Command(Menu.BgLight, "浅色底", true, ChromeMenu.Glyph.None, isChecked: background == OverlayBackground.Light),
                ChromeMenu.Entry.Sep(),
                ChromeMenu.Entry.Command(Menu.Update, "一键更新", true, ChromeMenu.Glyph.None),
                ChromeMenu.Entry.Command(Menu.Exit, "退出", true, ChromeMenu.Glyph.Exit, danger: true)
            ], RunMenu)) return;
        }
        catch (Exception ex)
        {
            AppLog.Write("tray", ex.ToString());
        }

        ShowSystemMenu(cursor);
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

    void ShowSystemMenu(Win32.Point at)
    {
        var menu = Win32.CreatePopupMenu();
        Win32.AppendMenu(menu, 0, Menu.Toggle, _overlayVisible() ? "隐藏" : "显示");
        Win32.AppendMenu(menu, 0, Menu.Bind, "绑定手机");
        Win32.AppendMenu(menu, Win32.MfSeparator, 0, null);
        var background = _currentBackground();
        Win32.AppendMenu(menu, Flag(background == OverlayBackground.Transparent), Menu.BgTransparent, "透明");
        Win32.AppendMenu(menu, Flag(background == OverlayBackground.Dark), Menu.BgDark, "深色底");
        Win32.AppendMenu(menu, Flag(background == OverlayBackground.Light), Menu.BgLight, "浅色底");
        Win32.AppendMenu(menu, Win32.MfSeparator, 0, null);
        Win32.AppendMenu(menu, 0, Menu.Update, "一键更新");
        Win32.AppendMenu(menu, 0, Menu.Exit, "退出");
        // Making the window foreground before TrackPopupMenu, and posting WM_NULL after it, is the
        // usual notify-icon pattern. It lets the menu close when the user clicks elsewhere.
        Win32.SetForegroundWindow(_hwnd);
        // With TPM_RETURNCMD the chosen id is returned instead of being posted. A cancelled menu
        // returns 0, which matches no case in RunMenu, so nothing runs.
        var chosen = Win32.TrackPopupMenu(menu, TpmRightButton | TpmNoNotify | TpmReturnCmd, at.X, at.Y, 0, _hwnd, nint.Zero);
        Win32.PostMessage(_hwnd, Win32.WmNull, nint.Zero, nint.Zero);
        Win32.DestroyMenu(menu);
        RunMenu(chosen);
    }

    static uint Flag(bool isChecked)
    {
        return Win32.MfString | (isChecked ? Win32.MfChecked : 0);
    }

    void AddOrUpdate(uint message)
    {
        var data = CreateData();
        if (Win32.ShellNotifyIcon(message, ref data))
        {
            // A successful NIM_MODIFY keeps _added as it was, and only a successful NIM_ADD sets
            // it; a failed modify is not logged.
            _added = message == Win32.NimAdd || _added;
            return;
        }

        if (message == Win32.NimAdd) AppLog.Write("tray", "托盘图标没有加上");
    }

    public void ShowBalloon(string title, string text)
    {
        try
        {
            // The title and tip are cut to one character less than the shell's 64- and
            // 128-character fields, leaving room for the terminator; the body is capped at 200.
            if (title.Length > 63) title = title[..63];
            if (text.Length > 200) text = text[..200];
            var balloon = new Win32.NotifyIconBalloon
            {
                CbSize = Marshal.SizeOf<Win32.NotifyIconBalloon>(),
                HWnd = _hwnd,
                UID = 1,
                UFlags = Win32.NifInfo | Win32.NifMessage | Win32.NifIcon | Win32.NifTip,
                UCallbackMessage = WmTray,
                HIcon = _icon,
                SzTip = Tip(),
                SzInfoTitle = title,
                SzInfo = text,
                DwInfoFlags = NiifInfo | NiifNoSound
            };
            Win32.ShellNotifyIconBalloon(Win32.NimModify, ref balloon);
        }
        catch (Exception ex)
        {
            AppLog.Write("tray", ex.Message);
        }
    }

    string Tip()
    {
        var tip = _tip();
        if (tip.Length > 127) tip = tip[..127];
        return tip;
    }

    Win32.NotifyIconData CreateData()
    {
        return new Win32.NotifyIconData
        {
            CbSize = Marshal.SizeOf<Win32.NotifyIconData>(),
            HWnd = _hwnd,
            UID = 1,
            UFlags = Win32.NifMessage | Win32.NifIcon | Win32.NifTip,
            UCallbackMessage = WmTray,
            HIcon = _icon,
            SzTip = Tip()
        };
    }

    static nint LoadSmallIcon()
    {
        var icon = BrandImages.TryTrayIcon();
        if (icon != nint.Zero) return icon;

        var path = Environment.ProcessPath;
        if (string.IsNullOrEmpty(path) || Win32.ExtractIconEx(path, 0, out var large, out var small, 1) == 0) return nint.Zero;
        // ExtractIconEx returns both a large and a small icon. The small one is preferred; the
        // large one is destroyed only when a different small one came back.
        if (large != nint.Zero && small != nint.Zero && large != small) Win32.DestroyIcon(large);
        // If ExtractIconEx gave only a large icon, that one is used.
        return small != nint.Zero ? small : large;
    }
}

internal static class Ui
{
    const uint WmDrain = 0x8007;

    public static nint Hwnd { get; set; }

    /// <summary>
    /// Written from any thread by Post and read only by Drain, which runs on the UI thread once the
    /// posted message arrives.
    /// </summary>
    static readonly System.Collections.Concurrent.ConcurrentQueue<Action> Queue = new();
    /// <summary>
    /// Stays 0 until BindThread runs, so InvokeAsync always queues before then.
    /// </summary>
    static int _threadId;

    public static void BindThread()
    {
        _threadId = Environment.CurrentManagedThreadId;
    }

    public static void Post(Action action)
    {
        Queue.Enqueue(action);
        var hwnd = Hwnd;
        // While Hwnd is still zero the action stays queued; it runs on the next Drain, which a
        // later Post triggers once Hwnd is set.
        if (hwnd != nint.Zero) Win32.PostMessage(hwnd, WmDrain, nint.Zero, nint.Zero);
    }

    public static Task<T> InvokeAsync<T>(Func<T> func)
    {
        // On the bound UI thread the function runs inline; queuing it there and waiting on the
        // result could deadlock that thread.
        if (Environment.CurrentManagedThreadId == _threadId && _threadId != 0) return Task.FromResult(func());
        // RunContinuationsAsynchronously stops awaiting code from resuming inside Drain on the UI
        // thread when SetResult is called.
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() =>
        {
            try
            {
                done.SetResult(func());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        });
        return done.Task;
    }

    public static void Drain()
    {
        // Each action is isolated: an exception is logged and the loop goes on, so one failure
        // does not stall the rest of the queue.
        while (Queue.TryDequeue(out var action))
            try
            {
                action();
            }
            catch (Exception ex)
            {
                AppLog.Write("error", ex.ToString());
            }
    }
}
