namespace Countdown.Native;

/// <summary>
/// The update feed JSON. Package may be relative to the feed address; MinOs is optional.
/// </summary>
internal sealed class VersionFeed
{
    public string? Version { get; set; }
    public string? Package { get; set; }
    public string? Sha256 { get; set; }
    public string? Notes { get; set; }
    public string? MinOs { get; set; }
}
