/*
 * Chooses the update feed address from an override, an environment variable or the built-in
 * default, and returns it as an absolute URI.
 */
namespace Countdown.Native;

internal static class UpdateUrls
{
    public const string DefaultFeed = "https://countdown.example/update/version.json";

    /// <summary>
    /// The override (from --check-update) wins, then COUNTDOWN_UPDATE_FEED, then the default.
    /// </summary>
    public static Uri ResolveFeed(string? feedOverride)
    {
        // Whitespace-only values count as absent: a blank override falls through to the variable,
        // and a blank variable falls through to the default.
        var text = !string.IsNullOrWhiteSpace(feedOverride)
            ? feedOverride.Trim()
            : Environment.GetEnvironmentVariable("COUNTDOWN_UPDATE_FEED")?.Trim();
        if (string.IsNullOrEmpty(text))
        {
            text = DefaultFeed;
        }

        // Example: a relative value such as updates/feed.json fails TryCreate and throws
        // UpdateException carrying that text.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var feed))
        {
            throw new UpdateException("更新地址无效：" + text);
        }

        return feed;
    }
}
