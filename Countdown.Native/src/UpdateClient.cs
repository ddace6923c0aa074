using System.Net.Http;

namespace Countdown.Native;

/// <summary>
/// HTTP access to the feed and the package. Network failures surface as UpdateException; only the
/// caller's cancellation surfaces as OperationCanceledException.
/// </summary>
internal sealed class UpdateClient : IDisposable
{
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public async Task<string> GetFeedAsync(Uri feed, CancellationToken cancellationToken)
    {
        try
        {
            using var response = await _http.GetAsync(feed, cancellationToken);
            EnsureOk(response);
            return await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (IsNetwork(ex, cancellationToken))
        {
            AppLog.Write("update", ex.Message);
            throw new UpdateException("无法连接更新服务器，请稍后再试。");
        }
    }

    /// <summary>
    /// Streams the package, relative to the feed address, into path. Progress is reported at most
    /// once per percent, or per MiB when the length is unknown.
    /// </summary>
    public async Task DownloadAsync(Uri feed, string package, string path,
        IProgress<UpdateProgress>? progress, CancellationToken cancellationToken)
    {
        if (!Uri.TryCreate(feed, package, out var url))
        {
            throw new UpdateException("更新包地址无效。当前版本未改动。");
        }

        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken);
            EnsureOk(response);
            var total = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken);
            await using var target = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long received = 0;
            long reported = -1;
            int read;
            progress?.Report(new UpdateProgress(0, total));
            while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                received += read;
                var step = total is long length && length > 0 ? received * 100 / length : received >> 20;
                if (step != reported)
                {
                    reported = step;
                    progress?.Report(new UpdateProgress(received, total));
                }
            }
        }
        catch (Exception ex) when (IsNetwork(ex, cancellationToken))
        {
            AppLog.Write("update", ex.Message);
            throw new UpdateException("更新包下载失败，请稍后再试。当前版本未改动。");
        }
    }

    public void Dispose() => _http.Dispose();

    private static void EnsureOk(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException("HTTP " + (int)response.StatusCode + " " + response.RequestMessage?.RequestUri);
        }
    }

    /// <summary>
    /// A timeout is a cancellation the caller did not ask for, so it counts as a network failure.
    /// </summary>
    private static bool IsNetwork(Exception ex, CancellationToken cancellationToken)
    {
        return ex is HttpRequestException or IOException
            || (ex is OperationCanceledException && !cancellationToken.IsCancellationRequested);
    }
}
