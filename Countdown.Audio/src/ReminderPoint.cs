/*
 * Mutable settings for one reminder: an id, an enabled flag, a time in seconds, playback flags and
 * an optional voice asset id.
 */
namespace Countdown.Audio;

public sealed class ReminderPoint
{
    public string Id { get; set; } = string.Empty;
    public bool Enabled { get; set; } = true;
    public double RemainingSeconds { get; set; }
    public bool PlayCue { get; set; }
    public bool PlayVoice { get; set; }
    public bool RapidCue { get; set; }
    public string? VoiceAssetId { get; set; }
    /// <summary>
    /// Recomputed from RemainingSeconds on every read, so 90 gives 00:01:30.
    /// </summary>
    public TimeSpan Remaining => TimeSpan.FromSeconds(RemainingSeconds);
}
