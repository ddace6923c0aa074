using System.Text.Json.Serialization;

namespace Countdown.Core;

public enum CountdownPreset
{
    /// <summary>
    /// Each value is the preset length in minutes, e.g. TenMinutes = 10.
    /// </summary>
    FiveMinutes = 5,
    TenMinutes = 10,
    FifteenMinutes = 15,
    TwentyMinutes = 20,
    ThirtyMinutes = 30,
    FortyFiveMinutes = 45,
    SixtyMinutes = 60
}

/// <summary>Countdown phase.</summary>
public enum CountdownPhase
{
    Idle = 0,
    Running = 1,
    Paused = 2,
    Ended = 3,
    Zeroed = 4
}
