using System.IO.Compression;

namespace Countdown.Native;

/// <summary>
/// The package is a zip of the published folder; the main exe sits at its root under the name
/// this assembly is built as.
/// </summary>
internal static class UpdateZip
{
    private const string BadPackage = "更新包内容不正确。当前版本未改动。";
    private static readonly string MainExe = typeof(UpdateZip).Assembly.GetName().Name + ".exe";

    /// <summary>
    /// Replaces staging with the zip's files. Any entry that is rooted, holds "..", "." or ':', or
    /// would land outside staging rejects the whole package.
    /// </summary>
    public static IReadOnlyList<PackageFile> Extract(string zipPath, string staging)
    {
        var root = Path.GetFullPath(staging);
        var files = new List<PackageFile>();
        try
        {
            if (Directory.Exists(root))
            {
                Directory.Delete(root, true);
            }

            Directory.CreateDirectory(root);
            using var archive = ZipFile.OpenRead(zipPath);
            foreach (var entry in archive.Entries)
            {
                var relative = entry.FullName.Replace('\\', '/');
                if (relative.EndsWith('/'))
                {
                    continue;
                }

                var destination = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (Path.IsPathRooted(relative) || relative.Contains(':')
                    || relative.Split('/').Any(part => part is "" or "." or "..")
                    || !UpdatePaths.IsInside(root, destination) || destination.Length <= root.Length)
                {
                    throw new UpdateException(BadPackage);
                }

                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // Without overwrite, two entries for one file throw instead of the later one winning.
                entry.ExtractToFile(destination, false);
                files.Add(new PackageFile(relative, IsMain(relative)));
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            AppLog.Write("update", ex.Message);
            throw new UpdateException(BadPackage);
        }

        if (files.Count == 0)
        {
            throw new UpdateException(BadPackage);
        }

        return files;
    }

    /// <summary>
    /// Lists an already extracted package.
    /// </summary>
    public static IReadOnlyList<PackageFile> FromDirectory(string staging)
    {
        var root = Path.GetFullPath(staging);
        List<PackageFile> files;
        try
        {
            files = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/'))
                .Select(relative => new PackageFile(relative, IsMain(relative)))
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("update", ex.Message);
            throw new UpdateException(BadPackage);
        }

        if (files.Count == 0)
        {
            throw new UpdateException(BadPackage);
        }

        return files;
    }

    private static bool IsMain(string relative) => string.Equals(relative, MainExe, StringComparison.OrdinalIgnoreCase);
}
