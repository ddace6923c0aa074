/*
 * Removes update leftovers on a best-effort basis: first backup files anywhere under the program
 * folder, then the downloaded package, plan files and staging folder under the updates root.
 * Errors are logged or ignored instead of stopping the sweep.
 */
using System;
using System.IO;

namespace Countdown.Native;

internal static class UpdateMaintenance
{
    public static void Cleanup(string? targetExe, string updatesRoot)
    {
        if (string.IsNullOrWhiteSpace(targetExe))
        {
            return;
        }

        string appRoot;
        try
        {
            appRoot = Path.GetDirectoryName(Path.GetFullPath(targetExe)) ?? string.Empty;
        }
        catch (Exception ex)
        {
            AppLog.Write("update", ex.Message);
            return;
        }

        if (appRoot.Length > 0 && Directory.Exists(appRoot))
        {
            try
            {
                // The search is recursive, so matching files in subfolders are removed too.
                foreach (var file in Directory.EnumerateFiles(appRoot, "*.4018bak",
                             SearchOption.AllDirectories))
                {
                    TryDelete(file);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("update", ex.Message);
            }
        }

        var staging = Path.Combine(updatesRoot, "staging");
        // When the running executable is inside staging, the process is running from the unpacked
        // package, so the package files are kept.
        if (UpdatePaths.IsInside(staging, targetExe))
        {
            return;
        }

        TryDelete(Path.Combine(updatesRoot, "package.zip"));
        TryDelete(Path.Combine(updatesRoot, "package.zip.partial"));
        TryDelete(Path.Combine(updatesRoot, "plan.json"));
        TryDelete(Path.Combine(updatesRoot, "plan.json.tmp"));
        TryDeleteDir(staging);
    }

    /// <summary>
    /// Swallows all errors, so one locked file does not stop removal of the rest.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    private static void TryDeleteDir(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
        }
        catch
        {
        }
    }
}
