/*
 * Checks the sound profile loader and the sound command switch. Parsing clamps and de-duplicates
 * saved data and returns null for unusable JSON. The commander applies sound commands to its
 * profile. On any refusal it reports an error code and leaves the settings unchanged.
 */
using Countdown.Audio;
using Countdown.Core;

namespace Countdown.Tests;

public class SoundTests
{
    [Fact]
    public void SavedProfilesAreSanitized()
    {
        var profile = SoundProfile.TryParse("""
            {"settings":{"volume":1.7},"reminders":[
              {"id":"m5","remainingSeconds":300},{"id":"m5","remainingSeconds":10},
              {"id":"M5","remainingSeconds":20},{"id":" ","remainingSeconds":5},
              {"id":"late","remainingSeconds":90000}]}
            """)!;
        // Volume 1.7 is clamped to 1. Duplicate ids keep the first entry, so m5 stays at 300
        // seconds. Ids compare case-sensitively, so M5 stays too, while the blank id and the
        // 90000-second entry are dropped.
        Assert.Equal(1, profile.Settings.Volume);
        Assert.Equal(new[] { "m5", "M5" }, profile.Reminders.Select(point => point.Id));
        Assert.Equal(300, profile.Reminders[0].RemainingSeconds);

        // A null reminders list falls back to the six defaults, while an explicit empty list stays
        // empty.
        Assert.Equal(6, SoundProfile.TryParse("{\"reminders\":null}")!.Reminders.Count);
        Assert.Empty(SoundProfile.TryParse("{\"reminders\":[]}")!.Reminders);
        Assert.Null(SoundProfile.TryParse("null"));
        Assert.Null(SoundProfile.TryParse("{oops"));

        var back = SoundProfile.TryParse(SoundProfile.CreateDefault().ToJson())!;
        Assert.Equal(0.8, back.Settings.Volume);
        Assert.Equal("voice-time-up", back.Reminders.Last().VoiceAssetId);
    }

    [Fact]
    public void SoundCommandsSwitchTheSettings()
    {
        var sound = new SoundSwitchCommander(SoundProfile.CreateDefault());
        Assert.True(sound.Execute(new ControlCommand { Kind = "setMaster", Enabled = false }, out var error));
        Assert.True(sound.Execute(new ControlCommand { Kind = "setCue", Enabled = false }, out _));
        // Kind matching ignores case, and error stays null after each success.
        Assert.True(sound.Execute(new ControlCommand { Kind = "SETVOICE", Enabled = false }, out _));
        Assert.True(sound.Execute(new ControlCommand { Kind = "setVolume", Volume = 0.25 }, out _));
        Assert.Null(error);
        var settings = sound.Profile.Settings;
        Assert.Equal((false, false, false, 0.25), (settings.MasterEnabled, settings.CueEnabled, settings.VoiceEnabled, settings.Volume));
    }

    /// <summary>
    /// Each row fails for a different reason: missing Enabled, volume above 1 or NaN, a
    /// client-authoritative kind, a timer kind, or an unknown kind. The final assert proves the
    /// defaults are unchanged.
    /// </summary>
    [Theory]
    [InlineData("setMaster", null, null, "invalid_argument")]
    [InlineData("setVolume", null, 1.5, "invalid_argument")]
    [InlineData("setVolume", null, double.NaN, "invalid_argument")]
    [InlineData("setRemaining", null, null, "client_authoritative")]
    [InlineData("start", null, null, "not_sound_command")]
    [InlineData("hide", true, null, "unknown_command")]
    public void BadSoundCommandsChangeNothing(string kind, bool? enabled, double? volume, string expected)
    {
        var sound = new SoundSwitchCommander(SoundProfile.CreateDefault());
        Assert.False(sound.Execute(new ControlCommand { Kind = kind, Enabled = enabled, Volume = volume }, out var error));
        Assert.Equal(expected, error);
        Assert.Equal((true, 0.8), (sound.Profile.Settings.MasterEnabled, sound.Profile.Settings.Volume));
    }
}
