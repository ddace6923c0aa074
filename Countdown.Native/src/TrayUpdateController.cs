/*
 * Drives the tray side of updating: a background check at launch that ends in a startup prompt,
 * and a user-started run that checks, downloads, writes a plan and hands off to the downloaded
 * helper before quitting. Network work runs on thread-pool tasks, and every UI change is sent back
 * through Ui.Post. The _busy flag gates runs: StartFromTray claims it, Finish releases it, and a
 * launch result that arrives while it is set is dropped. Closing the status window calls Cancel,
 * which cancels the token RunAsync passes to the check and the download.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Countdown.Native;

internal sealed class TrayUpdateController
{
    private readonly TrayIcon _tray;
    private readonly Action _quit;
    private readonly Action<bool> _overlayYield;
    private readonly Action _keepBindAbove;
    private readonly Func<bool> _bindVisible;
    private readonly UpdateStatusWindow _window = new();
    /// <summary>
    /// Created on the first tray-started run and reused by later runs; the launch check builds and
    /// disposes its own client.
    /// </summary>
    private UpdateClient? _client;
    private readonly StartupUpdatePrompt _launch = new();
    private CancellationTokenSource? _cts;
    /// <summary>
    /// 0 when idle, 1 from a successful StartFromTray until Finish ends; written only through
    /// Interlocked so the launch path reads a current value.
    /// </summary>
    private int _busy;

    public TrayUpdateController(TrayIcon tray, Action quit,
        Action<bool> overlayYield, Action keepBindAbove, Func<bool> bindVisible)
    {
        _tray = tray;
        _quit = quit;
        _overlayYield = overlayYield;
        _keepBindAbove = keepBindAbove;
        _bindVisible = bindVisible;
    }

    public bool IsOpen => _window.Visible;

    public void CheckOnLaunch()
    {
        _ = Task.Run(CheckLaunchAsync);
    }

    public void RaiseLaunchPrompt()
    {
        if (_bindVisible())
        {
            return;
        }

        _launch.Raise();
    }

    private async Task CheckLaunchAsync()
    {
        UpdateDecision? decision = null;
        string? error = null;
        try
        {
            var feed = UpdateUrls.ResolveFeed(null);
            AppLog.Write("update", "冷启动检查 " + feed.AbsoluteUri);
            using var client = new UpdateClient();
            // No token is passed here, so the launch check cannot be cancelled from the UI.
            decision = await UpdateCoordinator.CheckAsync(client, null, CancellationToken.None);
            AppLog.Write("update", "冷启动检查完成 " + decision.Kind + " " + decision.Version);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            AppLog.Write("update", "启动检查失败 " + ex.Message);
        }

        // A failed check leaves decision null and error set; Describe turns either case into the
        // report shown later.
        var report = StartupUpdate.Describe(decision, error);
        // Posted because PresentLaunch touches the tray icon, the status window and the prompt,
        // which belong to the UI thread.
        Ui.Post(() => PresentLaunch(report));
    }

    private void PresentLaunch(StartupUpdateReport report)
    {
        try
        {
            // If a tray-started run is already under way, the older launch result is discarded
            // instead of being shown over it.
            if (Volatile.Read(ref _busy) != 0 || _window.Visible)
            {
                AppLog.Write("update", "冷启动结果让路给正在进行的更新");
                return;
            }

            AppLog.Write("update", "冷启动提示 " + report.Notice + " " + report.Title);
            _tray.ShowBalloon("倒计时 · melratix.cn", report.Balloon);
            // Accepting the prompt starts the same run as the tray menu, so the _busy gate still
            // allows only one at a time.
            _launch.Show(report, StartFromTray, DismissLaunch);
            if (_bindVisible())
            {
                _keepBindAbove();
            }
            else if (_launch.Visible)
            {
                _launch.Raise();
            }
        }
        catch (Exception ex)
        {
            AppLog.Write("update", ex.ToString());
        }
    }

    private void DismissLaunch()
    {
        AppLog.Write("update", "冷启动更新提示已关闭，继续使用当前版本");
    }

    public void StartFromTray()
    {
        // Atomic claim: a second tray click or prompt acceptance during a run returns here without
        // side effects.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0)
        {
            return;
        }

        _cts = new CancellationTokenSource();
        var token = _cts.Token;
        _window.Show("正在检查更新…", Cancel);
        // If the window failed to appear, Visible is false and the overlay is not asked to yield.
        _overlayYield(_window.Visible);
        _ = Task.Run(() => RunAsync(token));
    }

    private void Cancel()
    {
        try
        {
            _cts?.Cancel();
        }
        catch (Exception ex)
        {
            AppLog.Write("update", ex.Message);
        }
    }

    private async Task RunAsync(CancellationToken token)
    {
        string? message = null;
        var error = false;
        PreparedUpdate? prepared = null;
        string? plan = null;

        try
        {
            _client ??= new UpdateClient();
            var feed = UpdateUrls.ResolveFeed(null);
            var decision = await UpdateCoordinator.CheckAsync(_client, null, token);
            // Current gives an informational message, any other kind except Available is shown as
            // an error with the decision's own text, and Available goes on to download.
            if (decision.Kind == UpdateKind.Current)
            {
                message = "已是最新版本";
            }
            else if (decision.Kind != UpdateKind.Available)
            {
                message = decision.Message;
                error = true;
            }
            else
            {
                var notes = decision.Notes;
                // A Progress created off the UI thread calls its handler on the thread pool, so
                // each text update is posted back to the UI thread.
                var progress = new Progress<UpdateProgress>(update =>
                {
                    var line = UpdateText.Downloading(update, notes);
                    Ui.Post(() =>
                    {
                        _window.SetText(line);
                        // Opened is false only when the status window was never created; progress
                        // then goes to a tray balloon with line breaks flattened.
                        if (!_window.Opened)
                        {
                            _tray.ShowBalloon("倒计时 · melratix.cn", line.Replace('\n', ' '));
                        }
                    });
                });
                prepared = await UpdateCoordinator.DownloadAsync(_client, feed, decision,
                    UpdatePaths.DefaultRoot(), progress, token);
                // The helper replaces this file, so its path and this process's id go into the
                // plan; the helper waits for that id to exit before committing.
                var target = Environment.ProcessPath;
                if (string.IsNullOrEmpty(target))
                {
                    throw new UpdateException("无法定位正在运行的程序。当前版本未改动。");
                }

                plan = UpdatePlanWriter.Write(UpdatePaths.DefaultRoot(),
                    Environment.ProcessId, target!, prepared.PayloadDir);
            }
        }
        catch (OperationCanceledException)
        {
            message = "已取消更新。当前版本未改动。";
        }
        catch (UpdateException ex)
        {
            AppLog.Write("update", ex.ToString());
            message = ex.Message;
            error = true;
        }
        catch (Exception ex)
        {
            AppLog.Write("update", ex.ToString());
            message = "更新失败。当前版本未改动。";
            error = true;
        }

        // Every catch sets a message, so launch is true only when the download and plan both
        // succeeded without one.
        var launch = prepared != null && plan != null && message == null;
        var helper = prepared?.HelperExe;
        Ui.Post(() => Finish(launch, helper, plan, message, error));
    }

    /// <summary>
    /// On a successful hand-off the app quits without hiding the window or releasing _busy;
    /// otherwise the window is hidden, the overlay restored and the message shown.
    /// </summary>
    private void Finish(bool launch, string? helper, string? plan,
        string? message, bool error)
    {
        if (launch && helper != null && plan != null)
        {
            // From here on, closing the window only hides it, since the run can no longer be
            // cancelled.
            _window.AllowCancel(false);
            _window.SetText("正在准备安装，程序会自动重新打开。");
            try
            {
                UpdateLaunch.StartHelper(helper, plan);
                _quit();
                return;
            }
            catch (Exception ex)
            {
                AppLog.Write("update", ex.ToString());
                message = ex is UpdateException update
                    ? update.Message
                    : "无法启动更新程序。当前版本未改动。";
                error = true;
            }
        }

        _window.Hide();
        _overlayYield(false);
        if (!string.IsNullOrEmpty(message))
        {
            Win32.MessageBox(IntPtr.Zero, message, "melratix 倒计时",
                Win32.MbOk | (error ? Win32.MbIconError : Win32.MbIconInformation));
        }

        // Released last: MessageBox runs a nested message loop, so tray clicks can still arrive
        // while it is open, and a set _busy turns them into no-ops.
        Interlocked.Exchange(ref _busy, 0);
    }
}
