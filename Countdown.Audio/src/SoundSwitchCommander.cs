/*
 * Applies sound-related control commands to a SoundProfile by changing its settings in place.
 * Execute first turns away clock-writing and countdown commands. It then matches the command kind
 * against four sound commands and checks the argument. It returns true or false and sets an error
 * code through the out parameter. Profile exposes the same instance that was passed to the
 * constructor, so callers see each change right away.
 */
using Countdown.Core;

namespace Countdown.Audio;

public sealed class SoundSwitchCommander
{
    private readonly SoundProfile _profile;

    public SoundSwitchCommander(SoundProfile profile)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        // Guarantees that Settings is non-null, so the assignments in Execute need no null checks.
        _profile.Settings ??= new SoundSettings();
    }

    public SoundProfile Profile => _profile;

    public bool Execute(ControlCommand command, out string? error)
    {
        if (command is null) throw new ArgumentNullException(nameof(command));
        if (ControlCommands.IsForbiddenClockWrite(command.Kind) ||
            ControlCommands.IsCountdown(command.Kind))
        {
            // The clock-write test is applied first, so a kind that counts as both a clock write
            // and a countdown command gets client_authoritative.
            error = ControlCommands.IsForbiddenClockWrite(command.Kind)
                ? "client_authoritative"
                : "not_sound_command";
            return false;
        }

        if (ControlCommands.Is(command.Kind, "setMaster"))
            return SetFlag(command.Enabled, value => _profile.Settings.MasterEnabled = value, out error);
        if (ControlCommands.Is(command.Kind, "setCue"))
            return SetFlag(command.Enabled, value => _profile.Settings.CueEnabled = value, out error);
        if (ControlCommands.Is(command.Kind, "setVoice"))
            return SetFlag(command.Enabled, value => _profile.Settings.VoiceEnabled = value, out error);
        if (ControlCommands.Is(command.Kind, "setVolume"))
        {
            // Unlike TryParse, this path rejects bad volumes instead of clamping them. A null, NaN
            // or out-of-range value leaves the setting unchanged, while 0 and 1 are accepted.
            if (command.Volume is not { } volume || double.IsNaN(volume) || volume < 0 || volume > 1)
            {
                error = "invalid_argument";
                return false;
            }
            _profile.Settings.Volume = volume;
            error = null;
            return true;
        }
        // Reached by any kind that matches none of the four sound commands.
        error = "unknown_command";
        return false;
    }

    /// <summary>
    /// A null flag returns invalid_argument without calling assign; otherwise the delegate writes
    /// the value into the profile settings.
    /// </summary>
    private static bool SetFlag(bool? enabled, Action<bool> assign, out string? error)
    {
        if (enabled is not { } value)
        {
            error = "invalid_argument";
            return false;
        }
        assign(value);
        error = null;
        return true;
    }
}
