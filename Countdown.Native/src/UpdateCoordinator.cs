/*
 * Checks the feed and, when a newer package is offered, downloads, verifies and unpacks it into a
 * staging folder under the updates root. The download lands in a partial file that is renamed only
 * after its SHA-256 matches, and a failure after that deletes the zip and staging folder before
 * rethrowing. The result names the staging folder and the package's main executable, which is
 * later started as the helper that applies the update.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Countdown.Native;

internal sealed class PreparedUpdate
{
    public PreparedUpdate(string payloadDir, string helperExe)
    {
        PayloadDir = payloadDir;
        HelperExe = helperExe;
    }

    public string PayloadDir { get; }
    public string HelperExe { get; }
}

internal static class UpdateCoordinator
{
    public static async Task<UpdateDecision> CheckAsync(
        UpdateClient client, string? feedOverride, CancellationToken cancellationToken)
    {
        var feed = UpdateUrls.ResolveFeed(feedOverride);
        var json = await client.GetFeedAsync(feed, cancellationToken);
        return UpdateFeed.Decide(json, feed, InstalledVersion.Current(),
            Environment.OSVersion.Version);
    }

    public static async Task<PreparedUpdate> DownloadAsync(
        UpdateClient client, Uri feed, UpdateDecision decision, string updatesRoot,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        if (decision.Kind != UpdateKind.Available || decision.Package == null)
        {
            throw new UpdateException("无法检查更新，请稍后再试。当前版本未改动。");
        }

        Directory.CreateDirectory(updatesRoot);
        var partial = Path.Combine(updatesRoot, "package.zip.partial");
        var zip = Path.Combine(updatesRoot, "package.zip");
        var staging = Path.Combine(updatesRoot, "staging");

        // Removes a partial file left by an earlier attempt before downloading again.
        TryDelete(partial);
        await client.DownloadAsync(feed, decision.Package, partial, progress, cancellationToken);

        var sha = UpdateHash.File(partial);
        if (!UpdateHash.Matches(decision.Sha256, sha))
        {
            TryDelete(partial);
            throw new UpdateException("更新包校验失败。当前版本未改动。");
        }

        try
        {
            // Deleted first because File.Move without overwrite throws when the destination
            // exists.
            if (File.Exists(zip))
            {
                File.Delete(zip);
            }

            File.Move(partial, zip);
            var files = UpdateZip.Extract(zip, staging);
            // Single throws unless exactly one entry is the main executable; the catch below then
            // cleans up and rethrows that exception.
            var exeRelative = files.Single(file => file.IsMainExe).RelativePath;
            // Entry paths use '/', so for example a/b.exe becomes a\b.exe on Windows before it is
            // joined to the staging path.
            var helperExe = Path.GetFullPath(
                Path.Combine(staging, exeRelative.Replace('/', Path.DirectorySeparatorChar)));
            // Rejects an entry path that resolves outside the staging folder.
            if (!UpdatePaths.IsInside(staging, helperExe) || !File.Exists(helperExe))
            {
                throw new UpdateException("更新包内容不正确。当前版本未改动。");
            }

            return new PreparedUpdate(Path.GetFullPath(staging), helperExe);
        }
        catch
        {
            TryDelete(zip);
            TryDeleteDir(staging);
            throw;
        }
    }

    /// <summary>
    /// Errors are swallowed so cleanup inside the catch above cannot replace the exception being
    /// rethrown.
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
