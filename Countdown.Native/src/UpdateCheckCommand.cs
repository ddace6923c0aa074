/*
 * Checks the feed once from the command line and prints the installed version, the resolved feed
 * and the decision. Any decision, including no installable update, counts as a completed check.
 */
namespace Countdown.Native;

/// <summary>
/// --check-update [feed]: prints the decision. Exit code 0 when the check completed, 1 when it
/// failed.
/// </summary>
internal static class UpdateCheckCommand
{
    public static int Run(string? feed)
    {
        var installed = InstalledVersion.Current();
        try
        {
            // ResolveFeed throws UpdateException for an invalid address, so a bad override fails
            // at this point.
            Console.WriteLine("当前版本 " + installed + "，更新清单 " + UpdateUrls.ResolveFeed(feed).AbsoluteUri);
            using var client = new UpdateClient();
            // GetResult blocks and rethrows the task's own exception rather than an
            // AggregateException, so the catch below sees UpdateException directly.
            var decision = UpdateCoordinator.CheckAsync(client, feed, CancellationToken.None).GetAwaiter().GetResult();
            Console.WriteLine(decision.Kind switch
            {
                UpdateKind.Available => "有可用更新：" + decision.Version,
                UpdateKind.Current => "已是最新版本（清单版本 " + decision.Version + "）",
                _ => "没有可安装的更新：" + decision.Message
            });
            return 0;
        }
        catch (UpdateException ex)
        {
            // Only UpdateException is caught; other exceptions leave Run.
            Console.Error.WriteLine("检查更新失败：" + ex.Message);
            return 1;
        }
    }
}
