namespace Countdown.Native;

/// <summary>
/// Replaces the installed files by renames inside the app folder. Both the staged copies and the
/// backups end in .4018bak, so UpdateMaintenance.Cleanup removes any left behind.
/// </summary>
internal static class UpdateSwap
{
    private const string BadPackage = "更新包内容不正确。当前版本未改动。";

    /// <summary>
    /// Copies each package file beside its destination: the main exe replaces targetExe, every
    /// other file keeps its path under appRoot. Nothing installed is touched yet.
    /// </summary>
    public static List<StagedFile> Stage(string staging, string appRoot, string targetExe,
        IReadOnlyList<PackageFile> files)
    {
        var source = Path.GetFullPath(staging);
        var root = Path.GetFullPath(appRoot);
        var staged = new List<StagedFile>();
        try
        {
            if (files.Count(file => file.IsMainExe) != 1)
            {
                throw new UpdateException(BadPackage);
            }

            foreach (var file in files)
            {
                var relative = file.RelativePath.Replace('/', Path.DirectorySeparatorChar);
                var from = Path.GetFullPath(Path.Combine(source, relative));
                var destination = Path.GetFullPath(file.IsMainExe ? targetExe : Path.Combine(root, relative));
                if (!UpdatePaths.IsInside(source, from) || !UpdatePaths.IsInside(root, destination))
                {
                    throw new UpdateException(BadPackage);
                }

                var item = new StagedFile(destination, destination + ".new.4018bak", destination + ".4018bak");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(from, item.Staged, true);
                staged.Add(item);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or UpdateException)
        {
            AppLog.Write("update", ex.Message);
            Discard(staged);
            throw ex as UpdateException ?? new UpdateException("无法准备更新文件。当前版本未改动。");
        }

        return staged;
    }

    /// <summary>
    /// Moves each original to its backup and the staged copy into place. On failure every step is
    /// undone; if that fails too, the message asks for a manual reinstall.
    /// </summary>
    public static void Commit(List<StagedFile> staged)
    {
        try
        {
            foreach (var file in staged)
            {
                if (File.Exists(file.Destination))
                {
                    File.Move(file.Destination, file.Backup, true);
                    file.HadOriginal = true;
                }

                File.Move(file.Staged, file.Destination);
                file.Committed = true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("update", ex.ToString());
            try
            {
                Rollback(staged);
            }
            catch (Exception rollbackError)
            {
                AppLog.Write("update", rollbackError.ToString());
                throw new UpdateException("更新失败，请退出后重新解压安装包覆盖。");
            }

            throw new UpdateException("更新没有完成：程序文件无法替换。当前版本未改动。");
        }
    }

    /// <summary>
    /// Deletes staged copies not yet moved into place. Best effort.
    /// </summary>
    public static void Discard(List<StagedFile> staged)
    {
        foreach (var file in staged)
        {
            try
            {
                if (File.Exists(file.Staged))
                {
                    File.Delete(file.Staged);
                }
            }
            catch (Exception ex)
            {
                AppLog.Write("update", ex.Message);
            }
        }
    }

    private static void Rollback(List<StagedFile> staged)
    {
        for (var i = staged.Count - 1; i >= 0; i--)
        {
            var file = staged[i];
            if (file.Committed && File.Exists(file.Destination))
            {
                File.Delete(file.Destination);
            }

            if (file.HadOriginal && File.Exists(file.Backup))
            {
                File.Move(file.Backup, file.Destination, true);
            }

            file.Committed = false;
            file.HadOriginal = false;
        }

        Discard(staged);
    }
}
