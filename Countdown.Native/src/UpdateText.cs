namespace Countdown.Native;

internal static class UpdateText
{
    public static string Offer(string version)
    {
        return version.Length == 0
            ? "发现新版本，可以一键更新。"
            : "发现新版本 " + version + "，可以一键更新。";
    }

    /// <summary>
    /// First line is the progress; the release notes, if any, follow on the next line.
    /// </summary>
    public static string Downloading(UpdateProgress progress, string? notes)
    {
        var received = progress.Received / 1048576.0;
        var line = progress.Total is long total && total > 0
            ? $"正在下载更新 {progress.Received * 100 / total}%（{received:0.0} / {total / 1048576.0:0.0} MB）"
            : $"正在下载更新 {received:0.0} MB";
        return string.IsNullOrWhiteSpace(notes) ? line : line + "\n" + notes.Trim();
    }
}
