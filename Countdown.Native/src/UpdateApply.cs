/*
 * Applies a staged update from a plan file: it validates the plan, stages the payload next to the
 * installed files, waits for the old process to exit and a named mutex to come free, commits, then
 * relaunches the target. File swapping goes through UpdateSwap, while waiting and relaunching go
 * through IUpdateApplyIo. Failures come back as an outcome with a message and a flag, and staged
 * files are discarded when either wait fails.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Countdown.Native;

internal static class UpdateApply
{
    public static readonly TimeSpan ProcessTimeout = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan MutexTimeout = TimeSpan.FromSeconds(30);

    public static UpdateApplyOutcome Execute(UpdatePlanFile plan, IUpdateApplyIo io)
    {
        if (plan.PlanVersion != 1 || plan.Pid <= 0
            || string.IsNullOrWhiteSpace(plan.TargetExe)
            || string.IsNullOrWhiteSpace(plan.PayloadDir))
        {
            return UpdateApplyOutcome.Fail("更新计划无效。当前版本未改动。", true);
        }

        if (!Path.IsPathRooted(plan.TargetExe) || !Path.IsPathRooted(plan.PayloadDir)
            || !File.Exists(plan.TargetExe) || !Directory.Exists(plan.PayloadDir))
        {
            return UpdateApplyOutcome.Fail("更新计划无效。当前版本未改动。", true);
        }

        var appRoot = Path.GetDirectoryName(Path.GetFullPath(plan.TargetExe));
        var staging = Path.GetFullPath(plan.PayloadDir);
        // Plans whose install folder and payload folder contain each other are rejected, so the
        // files being copied and the files being replaced never share a tree.
        if (string.IsNullOrEmpty(appRoot) || UpdatePaths.IsInside(staging, appRoot)
            || UpdatePaths.IsInside(appRoot, staging))
        {
            return UpdateApplyOutcome.Fail("更新计划无效。当前版本未改动。", true);
        }

        IReadOnlyList<PackageFile> files;
        try
        {
            files = UpdateZip.FromDirectory(staging);
        }
        catch (UpdateException ex)
        {
            return UpdateApplyOutcome.Fail(ex.Message, true);
        }

        List<StagedFile> staged;
        try
        {
            // Staging happens before the waits, so a bad payload fails while the old version is
            // still running.
            staged = UpdateSwap.Stage(staging, appRoot, plan.TargetExe, files);
        }
        catch (UpdateException ex)
        {
            return UpdateApplyOutcome.Fail(ex.Message, true);
        }

        if (!io.WaitForProcessExit(plan.Pid, ProcessTimeout))
        {
            UpdateSwap.Discard(staged);
            return UpdateApplyOutcome.Fail("更新没有完成：旧版本仍在运行。当前版本未改动。", true);
        }

        if (!io.WaitForMutex("Local\\LORDAVIO-melratix-COUNTDOWN-001", MutexTimeout))
        {
            UpdateSwap.Discard(staged);
            return UpdateApplyOutcome.Fail("更新没有完成：程序仍被占用。当前版本未改动。", true);
        }

        try
        {
            UpdateSwap.Commit(staged);
        }
        catch (UpdateException ex)
        {
            // Only a commit failure carrying the manual-reinstall message is reported as not
            // intact; other commit errors pass true.
            var intact = ex.Message != "更新失败，请退出后重新解压安装包覆盖。";
            return UpdateApplyOutcome.Fail(ex.Message, intact);
        }

        try
        {
            io.Relaunch(Path.GetFullPath(plan.TargetExe));
        }
        catch (Exception ex)
        {
            AppLog.Write("update", ex.ToString());
            try
            {
                // A failed relaunch rolls the committed files back so the old version can still
                // run; if that rollback throws, the outcome is marked not intact.
                RestoreCommitted(staged);
                return UpdateApplyOutcome.Fail("无法启动更新程序。当前版本未改动。", true);
            }
            catch (Exception restoreError)
            {
                AppLog.Write("update", restoreError.ToString());
                return UpdateApplyOutcome.Fail("更新失败，请退出后重新解压安装包覆盖。", false);
            }
        }

        return UpdateApplyOutcome.Success();
    }

    /// <summary>
    /// Walks in reverse commit order and moves each backup over its destination; files that had no
    /// original are left where the commit put them.
    /// </summary>
    private static void RestoreCommitted(List<StagedFile> staged)
    {
        for (var i = staged.Count - 1; i >= 0; i--)
        {
            var file = staged[i];
            if (!file.Committed || !file.HadOriginal || !File.Exists(file.Backup))
            {
                continue;
            }

            if (File.Exists(file.Destination))
            {
                File.Delete(file.Destination);
            }

            File.Move(file.Backup, file.Destination);
            file.Committed = false;
        }
    }
}
