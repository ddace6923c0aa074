namespace Countdown.Core;

public interface ITimeSource
{
    /// <summary>High-resolution monotonic timestamp in Stopwatch ticks.</summary>
    long Timestamp { get; }

    /// <summary>Stopwatch ticks per second.</summary>
    long Frequency { get; }

    /// <summary>Current UTC time.</summary>
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemTimeSource : ITimeSource
{
    /// <summary>
    /// Elapsed seconds are tick differences divided by Frequency: 20,000,000 ticks at 10,000,000
    /// per second is 2 seconds.
    /// </summary>
    public long Timestamp => System.Diagnostics.Stopwatch.GetTimestamp();

    public long Frequency => System.Diagnostics.Stopwatch.Frequency;

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
