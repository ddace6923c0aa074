namespace Countdown.Native;

/// <summary>
/// Outcome of comparing the feed with the installed version. Package and Sha256 are set only for
/// Available, Message only for kinds other than Available and Current.
/// </summary>
internal sealed class UpdateDecision
{
    public UpdateKind Kind { get; init; }
    public string Version { get; init; } = string.Empty;
    public string? Notes { get; init; }
    public string? Message { get; init; }
    public string? Package { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}
