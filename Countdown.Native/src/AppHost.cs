/*
 * Runs the desktop process end to end: once a named mutex shows no other copy is running, it
 * creates a hidden message-only window and loads the saved relay, window and end-text settings. It
 * then builds the countdown engine, commander, relay worker, overlay, bind window, tray icon and
 * update controller, and pumps Win32 messages until a quit message arrives. They all share one
 * Surface, which Apply refreshes from each engine snapshot before the overlay and tray redraw.
 * Local overlay and tray actions and remote relay commands both end in Apply plus a relay
 * notification, so the phone and the screen show the same state.
 */
using Countdown.Audio;
using Countdown.Core;

namespace Countdown.Native;

sealed class AppHost
{
    /// <summary>
    /// PumpProc dispatches on these three message ids. The two private ones lie in the WM_APP
    /// range, which starts at 0x8000; 0x0113 is the standard WM_TIMER.
    /// </summary>
    private const uint WmUi = 0x8007;
    private const uint WmTimer = 0x0113;
    private const uint TrayCallback = 0x8011;

    private readonly bool _smoke;
    private readonly string _smokeUrl;
    private readonly string _smokePhone;
    /// <summary>
    /// Shared drawing state read by the overlay and tray; here it is written by LoadSurface, Apply
    /// and the settings handlers.
    /// </summary>
    private readonly Surface _surface = new();
    private CountdownEngine? _engine;
    private CountdownCommander? _commander;
    private SoundSwitchCommander? _sound;
    private RelayWorker? _relay;
    private RelayFile _relayFile = new();
    private OverlayWindow? _overlay;
    private BindWindow? _bind;
    private TrayIcon? _tray;
    private TrayUpdateController? _updates;
    private EndTextBook _endTexts = new();
    /// <summary>
    /// Last clock text applied; Tick compares against it to decide whether the phone needs an
    /// update.
    /// </summary>
    private string _clockDisplay = string.Empty;
    /// <summary>
    /// Counts timer ticks so the overlay's topmost state is reasserted every tenth tick.
    /// </summary>
    private int _ticks;
    private Mutex? _mutex;
    /// <summary>
    /// Written by the smoke task on a pool thread and read on the UI thread after the loop ends,
    /// hence volatile.
    /// </summary>
    private volatile bool _smokeOk;

    public AppHost(bool smoke, string smokeUrl, string smokePhone)
    {
        _smoke = smoke;
        _smokeUrl = smokeUrl;
        _smokePhone = smokePhone;
    }

    public int Run()
    {
        // A second instance reports and exits with code 2 before it creates any window or touches
        // any file.
        if (!AcquireMutex())
        {
            if (!_smoke)
            {
                Win32.MessageBox(
                    IntPtr.Zero,
                    "melratix 倒计时 已在运行。",
                    "melratix 倒计时",
                    Win32.MbIconInformation);
            }
            Console.Error.WriteLine("already-running");
            return 2;
        }

        // Ui is bound to this thread and given the pump window as its target; PumpProc drains it
        // when the WmUi message arrives.
        Ui.BindThread();
        var pump = CreatePump();
        Ui.Hwnd = pump;
        Directory.CreateDirectory(DataDir.Root);
        _relayFile = JsonFiles.LoadRelay();
        if (_smoke)
        {
            // Smoke drives local Remote; never inherit a real pairing code.
            _relayFile.Enabled = true;
            _relayFile.Url = _smokeUrl;
            _relayFile.PairingCode = _smokePhone;
            _relayFile.HostKey = string.Empty;
        }

        var window = JsonFiles.LoadWindow();
        LoadSurface(window);
        _endTexts = JsonFiles.LoadEndTexts();
        _engine = new CountdownEngine();
        _commander = new CountdownCommander(_engine);
        // End texts are kept per pairing code, so the one for the saved code is restored before
        // the relay starts.
        _commander.RestoreEndText(_endTexts.TextFor(_relayFile.PairingCode));
        _commander.RestoreEndAnim(
            _surface.EndAnimEnabled,
            _surface.EndAnimTemplate);
        _sound = new SoundSwitchCommander(JsonFiles.LoadSound());
        // The relay gets callbacks rather than the windows: one reports overlay visibility,
        // ApplyOverlay runs show, hide and theme commands, and the last reports the current
        // background as a theme string.
        _relay = new RelayWorker(
            _commander,
            _sound,
            _relayFile,
            () => OverlayShown(),
            ApplyOverlay,
            () => ThemeOf(_surface.Background));
        _relay.EndTextChanged = SaveEndText;
        _relay.EndAnimChanged = SaveEndAnim;
        _overlay = new OverlayWindow(
            _surface,
            PersistWindow,
            LocalCommand,
            ToggleOverlay);
        _bind = new BindWindow(BindPhone);
        // When the bind window closes, the overlay may take topmost again, and the update
        // controller is asked to raise its launch prompt.
        _bind.Hidden = () =>
        {
            SyncTopmost();
            _updates?.RaiseLaunchPrompt();
        };
        // Both windows are created before the tray icon, whose callbacks read _overlay.Visible and
        // show the bind window.
        _overlay.Create();
        _bind.Create();
        _bind.SetStatus("尚未连接");
        _relay.Status += text => _bind.SetStatus(text);
        _tray = new TrayIcon(
            pump,
            () => _overlay.Visible,
            ToggleOverlay,
            () => ShowBind(_relayFile.PairingCode),
            Exit,
            StartUpdate,
            SetBackground,
            () => _surface.Background,
            () => PairingCodes.IsMainlandMobile(_relayFile.PairingCode),
            () => "倒计时 · countdown.example  " + _surface.Display);
        var updates = new TrayUpdateController(
            _tray,
            QuitForUpdate,
            _ => SyncTopmost(),
            () => _bind?.StayAbove(),
            () => _bind?.Visible == true);
        _updates = updates;
        // Seeds the surface with an idle snapshot at the engine's default duration, so the overlay
        // and tray have state before the first timer tick.
        Apply(new CountdownSnapshot(
            CountdownPhase.Idle,
            CountdownEngine.DefaultDuration,
            CountdownEngine.DefaultDuration,
            "10:00",
            "未开始"));
        // Outside smoke mode both windows are shown at launch; the bind window is prefilled only
        // when the saved code is an accepted mainland mobile number.
        var launch = BindLaunch.Plan(_smoke, _relayFile.PairingCode);
        if (launch.ShowBind)
        {
            ShowBind(launch.Prefill);
            // A posted second raise brings the bind window forward again after the remaining
            // startup work has run; it does nothing if the window was closed meanwhile.
            Ui.Post(RaiseBindIfStillOpen);
            AppLog.Write(
                "bind",
                string.IsNullOrEmpty(launch.Prefill)
                    ? "启动弹出绑定窗（尚未绑定）"
                    : "启动弹出绑定窗（已填入保存的手机号）");
        }

        if (launch.ShowOverlay)
        {
            _overlay.Show();
            // The overlay was shown after the bind window, so topmost is re-synced to keep the
            // overlay from covering it.
            if (launch.ShowBind)
            {
                SyncTopmost();
            }
        }
        _relay.Start();
        // Timer id 1 fires every 100 ms on the pump window; its WM_TIMER messages drive Tick.
        Win32.SetTimer(pump, 1, 100, IntPtr.Zero);

        CancellationTokenSource? smokeCancel = null;
        if (_smoke)
        {
            // The smoke drive is cancelled after 20 seconds. Whatever happens, the finally block
            // ends the message loop with 0 on success or 1 otherwise.
            smokeCancel = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var cancel = smokeCancel;
            _ = Task.Run(async () =>
            {
                try
                {
                    var ok = await Smoke.DriveAsync(
                        _smokeUrl,
                        _smokePhone,
                        cancel.Token);
                    _smokeOk = ok;
                    Console.WriteLine(ok ? "smoke-ok" : "smoke-fail");
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(ex.Message);
                }
                finally
                {
                    var exitCode = _smokeOk ? 0 : 1;
                    // PostQuitMessage targets the calling thread's queue, so it is handed to
                    // Ui.Post instead of being called on this pool thread.
                    Ui.Post(() =>
                        Win32.PostQuitMessage(exitCode));
                }
            });
        }

        AppLog.Write(
            "app",
            $"启动 melratix 倒计时 {InstalledVersion.Current()} LORDAVIO-melratix-COUNTDOWN-001");
        // Leftovers from a previous update are cleaned up before the launch check; a cleanup
        // failure is only logged and does not stop the check.
        if (StartupUpdate.ShouldCheck(_smoke))
        {
            try
            {
                UpdateMaintenance.Cleanup(
                    Environment.ProcessPath,
                    UpdatePaths.DefaultRoot());
            }
            catch (Exception ex)
            {
                AppLog.Write("update", ex.Message);
            }

            updates.CheckOnLaunch();
        }

        int rc;
        // GetMessage returns 0 for WM_QUIT, whose wParam becomes the exit code, and -1 on error,
        // which exits with 1.
        while (true)
        {
            var got = Win32.GetMessage(out var msg, IntPtr.Zero, 0, 0);
            if (got == 0)
            {
                rc = (int)msg.WParam;
                break;
            }
            if (got < 0)
            {
                rc = 1;
                break;
            }
            var bind = _bind!;
            // Messages for the visible bind window or its controls go through IsDialogMessage
            // first, so Tab and Enter work as in a dialog; handled messages skip translation and
            // dispatch.
            if (bind.Visible
                && (msg.Hwnd == bind.Hwnd
                    || Win32.IsChild(bind.Hwnd, msg.Hwnd))
                && Win32.IsDialogMessage(bind.Hwnd, ref msg))
            {
                continue;
            }
            Win32.TranslateMessage(ref msg);
            Win32.DispatchMessage(ref msg);
        }

        // In smoke mode the exit code reflects the smoke result, whatever value was passed to
        // PostQuitMessage.
        if (_smoke)
        {
            rc = _smokeOk ? 0 : 1;
        }
        // Cleanup runs on the UI thread after the loop: the relay and tray are disposed before the
        // engine, and the windows are destroyed before the mutex is released.
        smokeCancel?.Cancel();
        AppLog.Write("app", "退出");
        _relay.Dispose();
        _tray!.Dispose();
        _engine.Dispose();
        Win32.DestroyWindow(_overlay.Hwnd);
        Win32.DestroyWindow(_bind.Hwnd);
        Win32.DestroyWindow(pump);
        _mutex?.Dispose();
        return rc;
    }

    /// <summary>
    /// Returns false when another process already owns the mutex; the instance that wins keeps
    /// _mutex until the end of Run.
    /// </summary>
    private bool AcquireMutex()
    {
        try
        {
            _mutex = new Mutex(true, "Local\\LORDAVIO-melratix-COUNTDOWN-001",
                out var created);
            if (!created)
            {
                _mutex.Dispose();
                _mutex = null;
            }
            return created;
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means the previous owner ended without releasing it, so this run
            // proceeds; _mutex stays null in that case.
            return true;
        }
    }

    /// <summary>
    /// Creates a message-only window (parent HwndMessage) that is never shown and serves only as a
    /// target for posted and timer messages.
    /// </summary>
    private static IntPtr CreatePump()
    {
        WndProc proc = PumpProc;
        var cls = new Win32.WndClass
        {
            LpfnWndProc = proc,
            HInstance = Win32.Instance,
            LpszClassName = "4018Pump",
        };
        // The delegate is stored statically so the garbage collector cannot free it while Windows
        // still holds its function pointer.
        Keep.PumpProc = proc;
        Win32.RegisterClass(ref cls);
        var wnd = Win32.CreateWindowEx(
            0,
            "4018Pump",
            "melratix",
            0,
            0,
            0,
            0,
            0,
            Win32.HwndMessage,
            IntPtr.Zero,
            Win32.Instance,
            IntPtr.Zero);
        if (wnd == IntPtr.Zero)
        {
            throw new InvalidOperationException("消息窗没有创建出来");
        }
        Keep.Pump = wnd;
        return wnd;
    }

    private void LoadSurface(WindowFile file)
    {
        // An unknown or missing style maps to transparent, an invalid template to breathe, and a
        // font size outside 28 to 240 to 72; for example, a saved 300 yields 72.
        _surface.Background = file.BackgroundStyle?.Trim()
            .ToLowerInvariant() switch
        {
            "dark" => OverlayBackground.Dark,
            "light" => OverlayBackground.Light,
            _ => OverlayBackground.Transparent,
        };
        _surface.EndAnimEnabled = file.EndAnimEnabled;
        _surface.EndAnimTemplate = EndAnim.TryNormalize(
            file.EndAnimTemplate,
            out var savedAnim)
                ? savedAnim
                : "breathe";
        _surface.FontPx = file.FontPx is >= 28 and <= 240
            ? (float)file.FontPx
            : 72f;
        // A saved snap corner wins over coordinates. Otherwise the saved top-left is used only if
        // an 80 by 40 box there lies on the virtual screen and a width was saved; if neither
        // holds, the surface keeps its own position.
        if (Enum.TryParse<SnapCorner>(
                file.SnapCorner,
                out var snapCorner))
        {
            _surface.Corner = snapCorner;
            _surface.Placed = false;
        }
        else if (Win32.IsOnVirtualScreen(
            (int)file.Left,
            (int)file.Top,
            80,
            40) && file.Width > 0)
        {
            _surface.Corner = null;
            _surface.Left = (int)file.Left;
            _surface.Top = (int)file.Top;
            _surface.Placed = true;
        }
    }

    private void PersistWindow()
    {
        // Width, height and position lock are written as fixed values; the end-animation fields
        // prefer the commander's current values and fall back to the surface before the commander
        // exists.
        var file = new WindowFile
        {
            Left = _surface.Left,
            Top = _surface.Top,
            Width = 320,
            Height = 120,
            SnapCorner = _surface.Corner?.ToString(),
            PositionLocked = false,
            BackgroundStyle = _surface.Background switch
            {
                OverlayBackground.Dark => "dark",
                OverlayBackground.Light => "light",
                _ => "transparent",
            },
            FontPx = _surface.FontPx,
            EndAnimEnabled = _commander?.EndAnimEnabled
                ?? _surface.EndAnimEnabled,
            EndAnimTemplate = _commander?.EndAnimTemplate
                ?? _surface.EndAnimTemplate,
        };
        JsonFiles.SaveWindow(file);
    }

    private static string ThemeOf(OverlayBackground bg) => bg switch
    {
        OverlayBackground.Dark => "dark",
        OverlayBackground.Light => "light",
        _ => "transparent",
    };

    /// <summary>
    /// Refreshes every surface field from one snapshot, then repaints the overlay only if it is
    /// visible and always refreshes the tray. Start and resume need time left, so an idle snapshot
    /// with zero remaining disables start.
    /// </summary>
    private void Apply(CountdownSnapshot snap)
    {
        _clockDisplay = snap.Display;
        _surface.Phase = snap.Phase;
        _surface.Display = CountdownDisplay.FloatText(
            snap.Phase,
            snap.Display,
            _commander?.EndText);
        // Zeroed is drawn the same way as Ended.
        _surface.Ended = snap.Phase is CountdownPhase.Ended or CountdownPhase.Zeroed;
        _surface.EndAnimEnabled = _commander?.EndAnimEnabled
            ?? _surface.EndAnimEnabled;
        _surface.EndAnimTemplate = _commander?.EndAnimTemplate
            ?? _surface.EndAnimTemplate;
        _surface.Urgent = CountdownDisplay.IsLastStretch(snap.Phase, snap.Remaining);
        _surface.CanStart = snap.Phase == CountdownPhase.Idle && snap.Remaining > TimeSpan.Zero;
        _surface.CanPause = snap.Phase == CountdownPhase.Running;
        _surface.CanResume = snap.Phase == CountdownPhase.Paused && snap.Remaining > TimeSpan.Zero;
        if (_overlay is { Visible: true })
        {
            _overlay.Present(force: false);
        }

        _tray?.Update();
    }

    private void Tick()
    {
        if (_engine is null || _commander is null || _relay is null) return;
        // Phase and text are captured before Apply overwrites them, so the comparison below can
        // see the change; the phone is notified only on new text, a new phase, or just entering
        // Ended.
        var phase = _surface.Phase;
        var before = _clockDisplay;
        var snap = _engine.Snapshot;
        var enteringEnd = snap.Phase == CountdownPhase.Ended &&
            phase != CountdownPhase.Ended;
        Apply(snap);
        if (snap.Display != before || snap.Phase != phase ||
            enteringEnd)
        {
            // 时间更新或阶段切换时推到手机。
            _relay.NotifyLocal(snap, enteringEnd);
        }

        _ticks++;
        // With the 100 ms timer, this reasserts topmost about once per second.
        if (_ticks % 10 == 0)
        {
            _overlay?.KeepTopmost();
        }
    }

    /// <summary>
    /// Handles overlay buttons: runs the command, then applies the snapshot and pushes it to the
    /// phone even if nothing changed.
    /// </summary>
    private void LocalCommand(string kind)
    {
        if (_engine is null || _commander is null || _relay is null) return;
        var before = _engine.Snapshot.Phase;
        _commander.Execute(new ControlCommand { Kind = kind });
        var snap = _engine.Snapshot;
        var enteringEnd = snap.Phase == CountdownPhase.Ended && before != CountdownPhase.Ended;
        Apply(snap);
        _relay.NotifyLocal(snap, enteringEnd);
    }

    /// <summary>
    /// Returns false without touching settings when the input is not an accepted code; otherwise
    /// the relay file is updated in place and handed to the relay worker.
    /// </summary>
    private bool BindPhone(string raw)
    {
        if (!BindLaunch.TryApply(_relayFile, raw))
        {
            return false;
        }
        // 结束语按绑定码分册；换绑码后本机浮层与托盘读秒先切到新册里的文案。
        if (_commander?.RestoreEndText(
                _endTexts.TextFor(_relayFile.PairingCode)) == true &&
            _engine is not null)
        {
            Apply(_engine.Snapshot);
            _relay?.NotifyLocal(_engine.Snapshot, false);
        }

        _relay?.Update(_relayFile);
        return true;
    }

    private void ShowBind(string prefill)
    {
        _bind?.Show(prefill);
        SyncTopmost();
    }

    private void RaiseBindIfStillOpen()
    {
        if (_bind is not { Visible: true })
        {
            return;
        }
        _bind.Raise();
        SyncTopmost();
    }

    private void SyncTopmost()
    {
        // The overlay yields topmost while the bind window or an update dialog is open, so it does
        // not cover them.
        _surface.YieldTopmost =
            _bind?.Visible == true || _updates?.IsOpen == true;
        _overlay?.KeepTopmost();
    }

    private void StartUpdate()
    {
        _updates?.StartFromTray();
    }

    private void QuitForUpdate()
    {
        Win32.PostQuitMessage(0);
    }

    private bool OverlayShown() => _overlay?.Visible == true;

    private void SetOverlayVisible(bool visible)
    {
        // Does nothing when the overlay is already in the requested state; the yield flag is set
        // before Show so the overlay does not jump above an open dialog.
        if (_overlay is null || _overlay.Visible == visible) return;
        if (visible)
        {
            _surface.YieldTopmost =
                _bind?.Visible == true || _updates?.IsOpen == true;
            _overlay.Show();
        }
        else
        {
            _overlay.Hide();
        }
        _tray?.Update();
    }

    private void ToggleOverlay()
    {
        if (_overlay is null) return;
        SetOverlayVisible(!_overlay.Visible);
        // Local toggles are published to the relay; show and hide arriving through ApplyOverlay
        // are not republished.
        _relay?.PublishOverlay();
    }

    /// <summary>
    /// Serves overlay commands from the relay and returns an error code for the phone:
    /// rejected_state before the overlay exists, invalid_argument for an unrecognised theme, and
    /// unknown_command for any other kind.
    /// </summary>
    private (bool ok, string? error) ApplyOverlay(ControlCommand command)
    {
        if (_overlay is null)
        {
            return (false, "rejected_state");
        }
        if (ControlCommands.Is(command.Kind, "hide"))
        {
            SetOverlayVisible(false);
            return (true, null);
        }
        if (ControlCommands.Is(command.Kind, "show"))
        {
            SetOverlayVisible(true);
            return (true, null);
        }
        if (ControlCommands.Is(command.Kind, "setBgTheme"))
        {
            if (!FloatTheme.TryNormalize(command.BgTheme, out var theme))
            {
                return (false, "invalid_argument");
            }
            var bg = theme switch
            {
                "dark" => OverlayBackground.Dark,
                "light" => OverlayBackground.Light,
                _ => OverlayBackground.Transparent,
            };
            SetBackground(bg);
            return (true, null);
        }
        return (false, "unknown_command");
    }

    private void SetBackground(OverlayBackground background)
    {
        _surface.Background = background;
        // Forces a repaint for the new background, saves it with the window file, then tells the
        // relay.
        _overlay?.Present(force: true);
        PersistWindow();
        _relay?.PublishOverlay();
    }

    private void SaveEndAnim()
    {
        if (_commander is null) return;
        // Copies the commander's end-animation settings to the surface, saves them, and reapplies
        // the snapshot so the overlay uses them.
        _surface.EndAnimEnabled = _commander.EndAnimEnabled;
        _surface.EndAnimTemplate = _commander.EndAnimTemplate;
        PersistWindow();
        if (_engine is not null)
        {
            Apply(_engine.Snapshot);
        }
    }

    private void SaveEndText()
    {
        if (_commander is null) return;
        // Stores the end text under the current pairing code and saves the whole book.
        _endTexts.Remember(_relayFile.PairingCode, _commander.EndText);
        JsonFiles.SaveEndTexts(_endTexts);
        if (_engine is not null)
        {
            Apply(_engine.Snapshot);
        }
    }

    private void Exit()
    {
        // The box is owned by the bind window when that window is visible. 0x21 gives OK/Cancel
        // with a question icon; any result other than IDOK (1) cancels the exit.
        var owner = _bind is { Visible: true } ? _bind.Hwnd : IntPtr.Zero;
        if (Win32.MessageBox(owner, "确定退出 melratix 倒计时？退出后计时会停止。", "melratix 倒计时", 0x21) != 1) return;
        Win32.PostQuitMessage(0);
    }

    private static IntPtr PumpProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        // The window procedure is static, so it reaches the instance through Keep.Host; timer and
        // tray messages fall through to DefWindowProc while Host is null.
        var host = Keep.Host;
        if (msg == WmUi)
        {
            Ui.Drain();
            return IntPtr.Zero;
        }
        if (msg == WmTimer && host is not null)
        {
            host.Tick();
            return IntPtr.Zero;
        }
        if (msg == TrayCallback && host?._tray is { } tray)
        {
            tray.OnNotify(lParam);
            return IntPtr.Zero;
        }
        return Win32.DefWindowProc(hwnd, msg, wParam, lParam);
    }

    internal static class Keep
    {
        /// <summary>
        /// Static roots for the pump delegate, the pump window handle and the host instance.
        /// </summary>
        public static WndProc? PumpProc;
        public static IntPtr Pump;
        public static AppHost? Host;
    }
}
