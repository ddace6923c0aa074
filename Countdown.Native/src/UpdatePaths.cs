namespace Countdown.Native;

internal static class UpdatePaths
{
    public static string DefaultRoot() => Path.Combine(DataDir.Root, "updates");

    /// <summary>
    /// True when path is root itself or lies below it. Case is ignored, as on Windows.
    /// </summary>
    public static bool IsInside(string root, string path)
    {
        var parent = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var child = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        return string.Equals(parent, child, StringComparison.OrdinalIgnoreCase)
            || child.StartsWith(parent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
