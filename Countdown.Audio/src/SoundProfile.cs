/*
 * Holds a saved sound profile made of global settings and a list of countdown reminder points, and
 * converts it to and from JSON through a System.Text.Json source-generated context. TryParse
 * returns null instead of throwing when the text is blank, deserializes to null or is malformed
 * JSON. Otherwise it fills in missing settings, clamps the volume and filters the reminders
 * through Sanitize. CreateDefault supplies a six-point reminder set, which Sanitize also falls
 * back to when the reminders list is absent.
 */
using System.Text.Json;

namespace Countdown.Audio;

public sealed class SoundProfile
{
    public int Version { get; set; } = 1;
    public SoundSettings Settings { get; set; } = new();
    public List<ReminderPoint> Reminders { get; set; } = [];

    public static SoundProfile CreateDefault() => new()
    {
        Version = 1,
        Settings = new SoundSettings(),
        Reminders =
        [
            Point("m10", 600, true, false, false, "voice-ten-minutes"),
            Point("m5", 300, true, false, false, "voice-five-minutes"),
            Point("m1", 60, false, true, false, "voice-one-minute"),
            Point("s30", 30, true, false, false, null),
            Point("s10", 10, false, false, true, null),
            Point("zero", 0, true, true, false, "voice-time-up")
        ]
    };

    public string ToJson() => JsonSerializer.Serialize(this, SoundJsonContext.Default.SoundProfile);

    public static SoundProfile? TryParse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var value = JsonSerializer.Deserialize(json, SoundJsonContext.Default.SoundProfile);
            if (value is null) return null;
            value.Settings ??= new SoundSettings();
            // Out-of-range volume is clamped rather than rejected, so 1.5 becomes 1 and -0.2
            // becomes 0.
            value.Settings.Volume = Math.Clamp(value.Settings.Volume, 0, 1);
            value.Reminders = Sanitize(value.Reminders);
            return value;
        }
        catch (JsonException) { return null; }
    }

    private static List<ReminderPoint> Sanitize(List<ReminderPoint>? points)
    {
        // Only a missing reminders list is replaced by the defaults; an empty list stays empty.
        if (points is null) return CreateDefault().Reminders;
        var result = new List<ReminderPoint>();
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var point in points)
        {
            // Skips null points, blank ids and later repeats of an id, compared ordinally and
            // case-sensitively, so the first point with a given id is kept.
            if (point is null || string.IsNullOrWhiteSpace(point.Id) || !ids.Add(point.Id)) continue;
            // Remaining time must lie within 0 to 86400 seconds inclusive. NaN is tested
            // separately because it fails every comparison and would otherwise pass.
            if (double.IsNaN(point.RemainingSeconds) || point.RemainingSeconds < 0 || point.RemainingSeconds > 86400) continue;
            result.Add(point);
        }
        return result;
    }

    /// <summary>
    /// Every default point is enabled; only the cue, voice and rapid flags and the optional voice
    /// asset differ from point to point.
    /// </summary>
    private static ReminderPoint Point(string id, double remaining, bool cue, bool voice, bool rapid, string? asset) => new()
    {
        Id = id, RemainingSeconds = remaining, Enabled = true, PlayCue = cue, PlayVoice = voice, RapidCue = rapid, VoiceAssetId = asset
    };
}

public sealed class SoundSettings
{
    public bool MasterEnabled { get; set; } = true;
    public bool CueEnabled { get; set; } = true;
    public bool VoiceEnabled { get; set; } = true;
    public double Volume { get; set; } = 0.8;
}
