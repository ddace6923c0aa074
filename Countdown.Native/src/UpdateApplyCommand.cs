/*
 * Runs the update helper from start to finish. It logs the start, reads the plan file, runs
 * UpdateApply.Execute with the real IO and turns the outcome into an exit code: 0 when installed,
 * 1 when the current version is untouched, and 2 when files may be incomplete.
 */
using System.Text.Json;

namespace Countdown.Native;

/// <summary>
/// --apply-update=&lt;plan&gt;: the helper mode of the downloaded exe. Failures are logged and shown in
/// a message box, since the helper has no console.
/// </summary>
internal static class UpdateApplyCommand
{
    public static int Run(string? planPath)
    {
        AppLog.Write("update", "更新助手启动 " + InstalledVersion.Current() + " " + planPath);
        UpdateApplyOutcome outcome;
        try
        {
            // A blank path, or JSON that reads as null, gives no plan and ends in the same failure
            // as a bad file.
            var plan = string.IsNullOrWhiteSpace(planPath)
                ? null
                : JsonSerializer.Deserialize(File.ReadAllText(planPath), NativeJsonContext.Default.UpdatePlanFile);
            outcome = plan == null
                ? UpdateApplyOutcome.Fail("更新计划无效。当前版本未改动。", true)
                : UpdateApply.Execute(plan, new UpdateApplyIo());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // Only read and parse errors are caught here; any other exception escapes Run.
            AppLog.Write("update", ex.ToString());
            // Intact is true because reading the plan changes nothing on disk.
            outcome = UpdateApplyOutcome.Fail("更新计划无效。当前版本未改动。", true);
        }

        if (outcome.Ok)
        {
            AppLog.Write("update", "更新已安装，新版本已启动");
            return 0;
        }

        AppLog.Write("update", (outcome.Intact ? "更新未完成，当前版本未改动 " : "更新中断，文件可能不完整 ") + outcome.Message);
        // MbOk is zero, so this is an error box with one OK button, and the zero owner leaves it
        // unparented.
        Win32.MessageBox(IntPtr.Zero, outcome.Message, "melratix 倒计时", Win32.MbOk | Win32.MbIconError);
        return outcome.Intact ? 1 : 2;
    }
}
