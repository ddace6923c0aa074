/*
 * Starts the helper with no console window, working in its own folder, and passes the plan path as
 * one --apply-update argument; a missing file or failed start becomes an UpdateException.
 */
using System.Diagnostics;
using System.IO;

namespace Countdown.Native;

internal static class UpdateLaunch
{
    public static void StartHelper(string helperExe, string planPath)
    {
        if (!File.Exists(helperExe) || !File.Exists(planPath))
        {
            throw new UpdateException("无法启动更新程序。当前版本未改动。");
        }

        var info = new ProcessStartInfo
        {
            FileName = helperExe,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(helperExe) ?? string.Empty
        };
        info.ArgumentList.Add("--apply-update=" + planPath);
        if (Process.Start(info) == null)
        {
            throw new UpdateException("无法启动更新程序。当前版本未改动。");
        }
    }
}
