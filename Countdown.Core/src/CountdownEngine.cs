/*
 * Owns the countdown. One lock guards all phase and time fields. Commands change state through
 * Mutate, and expiry is applied by TryCompleteUnlocked from Snapshot and Evaluate. In every case
 * the Changed event is built under the lock and raised after it is released. While running,
 * remaining time is derived from an anchor rather than stored, and before expiry is checked the
 * anchor is reconciled against wall-clock and monotonic readings to catch sleep or clock changes.
 * Reaching zero is noticed lazily, by a read, a mutator or the optional watchdog timer, and is
 * reported once.
 */
using System.Threading;

namespace Countdown.Core;

/// <summary>
/// 倒计时权威。运行语义以构造参数为唯一真相；<see cref="DefaultDuration"/> 仅是 Reset
/// 与无显式值构造的公开默认。
/// </summary>
public sealed class CountdownEngine : IDisposable
{
    public static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(10);
    public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(24);
    public static readonly TimeSpan DefaultSleepThreshold = TimeSpan.FromSeconds(2);

    // Windows 计时器线程中断约 15.6 ms；小于该值的采样间隔没有物理语义。
    private static readonly TimeSpan MinimumSampleInterval = TimeSpan.FromMilliseconds(15);

    private readonly object _gate = new();
    private readonly ITimeSource _clock;
    private readonly TimeSpan _sleepThreshold;
    private readonly Timer? _timer;
    private CountdownPhase _phase = CountdownPhase.Idle;
    private TimeSpan _configuredDuration = DefaultDuration;
    /// <summary>
    /// Remaining time while not running. During a run it holds the value from the last anchoring
    /// and is not kept current.
    /// </summary>
    private TimeSpan _frozenRemaining = DefaultDuration;
    /// <summary>
    /// _anchorRemaining, _anchorTimestamp and _anchorUtc define a run together. Remaining equals
    /// _anchorRemaining minus the monotonic time elapsed since _anchorTimestamp, and _anchorUtc is
    /// the wall-clock reading taken at the same moment.
    /// </summary>
    private TimeSpan _anchorRemaining = DefaultDuration;
    private long _anchorTimestamp;
    private DateTimeOffset _anchorUtc;
    /// <summary>
    /// Set when a run hits zero and cleared by the next CreateArgsUnlocked, so a single Changed
    /// event carries the crossing.
    /// </summary>
    private bool _pendingReachedZero;
    private bool _disposed;

    public CountdownEngine()
        : this(new SystemTimeSource())
    {
    }

    /// <summary>
    /// 测试注入构造参数。<paramref name="autoStart"/> 还可让无 timer 构造仍执行 Frequency 守卫。
    /// </summary>
    public CountdownEngine(
        ITimeSource clock,
        bool autoStart = true,
        TimeSpan? sleepThreshold = null,
        TimeSpan? sampleInterval = null)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        // Frequency must be positive because MonotonicElapsed divides by it. This check runs even
        // when autoStart is false.
        if (clock.Frequency <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(clock), "ITimeSource.Frequency 必须为正数。");
        }

        _sleepThreshold = sleepThreshold ?? DefaultSleepThreshold;
        if (_sleepThreshold <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(sleepThreshold), "睡眠识别阈值必须大于 0。");
        }

        // Without autoStart no timer exists, so zero is only noticed when Snapshot, Evaluate or a
        // mutator runs.
        if (!autoStart)
        {
            return;
        }

        // The timer fires first after one interval and then every interval. Any interval under 15
        // ms is raised to 15 ms.
        var interval = sampleInterval ?? TimeSpan.FromMilliseconds(100);
        if (interval < MinimumSampleInterval)
        {
            interval = MinimumSampleInterval;
        }

        _timer = new Timer(OnWatchdog, null, interval, interval);
    }

    public event EventHandler<CountdownChangedEventArgs>? Changed;

    public CountdownSnapshot Snapshot
    {
        get
        {
            CountdownChangedEventArgs? completion;
            CountdownSnapshot snapshot;
            lock (_gate)
            {
                if (_disposed)
                {
                    return CreateSnapshotUnlocked();
                }

                // If the run has just expired, the completion event's own snapshot is returned, so
                // the caller and the event see the same state.
                completion = TryCompleteUnlocked() ? CreateArgsUnlocked() : null;
                snapshot = completion?.Snapshot ?? CreateSnapshotUnlocked();
            }

            // Raised outside the lock, so handlers run without holding _gate.
            Publish(completion);
            return snapshot;
        }
    }

    public bool Start() => Mutate(() =>
    {
        // Starts only from Idle with time left. After a reset that is the configured duration;
        // after an Idle adjust it is the adjusted value.
        if (_phase != CountdownPhase.Idle || _frozenRemaining <= TimeSpan.Zero)
        {
            return false;
        }

        BeginRunningUnlocked(_frozenRemaining);
        return true;
    });

    public bool Pause() => Mutate(() =>
    {
        if (_phase != CountdownPhase.Running)
        {
            return false;
        }

        ApplyRunningClockUnlocked();
        var remaining = RemainingFromAnchorUnlocked();
        // Pausing after time has already run out completes the run as Zeroed instead, and this
        // still counts as a change.
        if (remaining <= TimeSpan.Zero)
        {
            CompleteAtZeroUnlocked();
            return true;
        }

        _frozenRemaining = remaining;
        _phase = CountdownPhase.Paused;
        return true;
    });

    public bool Resume() => Mutate(() =>
    {
        if (_phase != CountdownPhase.Paused || _frozenRemaining <= TimeSpan.Zero)
        {
            return false;
        }

        BeginRunningUnlocked(_frozenRemaining);
        return true;
    });

    public bool Reset() => Mutate(() =>
    {
        // Returns false only when the engine is already Idle at the configured duration, in which
        // case no event is raised.
        var changed = _phase != CountdownPhase.Idle || _frozenRemaining != _configuredDuration;
        _frozenRemaining = _configuredDuration;
        _anchorRemaining = _configuredDuration;
        _phase = CountdownPhase.Idle;
        return changed;
    });

    public bool End() => Mutate(() =>
    {
        if (_phase is not (CountdownPhase.Running or CountdownPhase.Paused))
        {
            return false;
        }

        TimeSpan remaining;
        if (_phase == CountdownPhase.Running)
        {
            ApplyRunningClockUnlocked();
            remaining = RemainingFromAnchorUnlocked();
        }
        else
        {
            remaining = _frozenRemaining;
        }

        // Ending with no time left becomes Zeroed with a reached-zero event, not Ended. Otherwise
        // the remaining time is frozen for display.
        if (remaining <= TimeSpan.Zero)
        {
            CompleteAtZeroUnlocked();
            return true;
        }

        _frozenRemaining = remaining;
        _phase = CountdownPhase.Ended;
        return true;
    });

    public bool Adjust(TimeSpan delta)
    {
        if (delta == TimeSpan.Zero)
        {
            return false;
        }

        return Mutate(() =>
        {
            switch (_phase)
            {
                case CountdownPhase.Running:
                {
                    // Reconciling the clocks first makes the delta apply to the time actually
                    // left. The run is then re-anchored at the updated value.
                    ApplyRunningClockUnlocked();
                    var before = RemainingFromAnchorUnlocked();
                    var updated = AddClamped(before, delta);
                    if (updated <= TimeSpan.Zero)
                    {
                        CompleteAtZeroUnlocked();
                        return true;
                    }

                    // Equal means clamping absorbed the whole delta, for example when adding time
                    // while already at 24 hours.
                    if (updated == before)
                    {
                        return false;
                    }

                    BeginRunningUnlocked(updated);
                    return true;
                }

                case CountdownPhase.Idle:
                case CountdownPhase.Paused:
                {
                    var updated = AddClamped(_frozenRemaining, delta);
                    if (updated == _frozenRemaining)
                    {
                        return false;
                    }

                    _frozenRemaining = updated;
                    return true;
                }

                case CountdownPhase.Ended:
                case CountdownPhase.Zeroed:
                {
                    var updated = AddClamped(_frozenRemaining, delta);
                    if (updated == _frozenRemaining)
                    {
                        return false;
                    }

                    _frozenRemaining = updated;
                    // Adjusting a finished run makes it usable again. For example, Ended with 2
                    // min plus 1 min becomes Idle with 3 min, while reducing to zero becomes
                    // Zeroed without raising a reached-zero event.
                    _phase = updated == TimeSpan.Zero ? CountdownPhase.Zeroed : CountdownPhase.Idle;
                    return true;
                }

                default:
                    return false;
            }
        });
    }

    public bool SetDuration(TimeSpan duration)
    {
        if (duration < TimeSpan.Zero || duration > MaxDuration)
        {
            return false;
        }

        // stored becomes true whenever the engine is not disposed, so a call that changes nothing
        // still returns true but raises no event. For example, setting 10 min on a fresh engine
        // returns true silently.
        var stored = false;
        Mutate(() =>
        {
            stored = true;
            var changed = _phase != CountdownPhase.Idle
                || _configuredDuration != duration
                || _frozenRemaining != duration;
            _configuredDuration = duration;
            _frozenRemaining = duration;
            _anchorRemaining = duration;
            _phase = CountdownPhase.Idle;
            return changed;
        });
        return stored;
    }

    public bool ApplyPreset(CountdownPreset preset) =>
        Enum.IsDefined(preset) && SetDuration(CountdownPresets.ToDuration(preset));

    /// <summary>
    /// Raises Changed only if the run reached zero during this call. The watchdog calls this on
    /// every tick.
    /// </summary>
    public void Evaluate()
    {
        CountdownChangedEventArgs? completion = null;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            if (TryCompleteUnlocked())
            {
                completion = CreateArgsUnlocked();
            }
        }

        Publish(completion);
    }

    public void Dispose()
    {
        Timer? timer;
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            timer = _timer;
        }

        if (timer == null)
        {
            return;
        }

        try
        {
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        // 若回调正停在锁外发布事件，立即 Dispose 会形成死锁；移交锁释放线程池线程来销毁句柄。
        ThreadPool.UnsafeQueueUserWorkItem(static state =>
        {
            try
            {
                ((Timer)state!).Dispose();
            }
            catch (ObjectDisposedException)
            {
            }
        }, timer);
    }

    private void OnWatchdog(object? state)
    {
        try
        {
            Evaluate();
        }
        catch (Exception)
        {
            // timer 线程不能抛异常。
        }
    }

    /// <summary>
    /// Returns true only when the mutation reported a change and the engine is not disposed.
    /// </summary>
    private bool Mutate(Func<bool> mutation)
    {
        CountdownChangedEventArgs? completion = null;
        lock (_gate)
        {
            if (_disposed)
            {
                return false;
            }

            if (mutation())
            {
                completion = CreateArgsUnlocked();
            }
        }

        Publish(completion);
        return completion != null;
    }

    private void Publish(CountdownChangedEventArgs? args)
    {
        if (args == null)
        {
            return;
        }

        Changed?.Invoke(this, args);
    }

    private CountdownChangedEventArgs CreateArgsUnlocked()
    {
        // Reading the flag also clears it, so a reached-zero crossing is reported on exactly one
        // event.
        var reachedZero = _pendingReachedZero;
        _pendingReachedZero = false;
        return new CountdownChangedEventArgs(CreateSnapshotUnlocked(), reachedZero);
    }

    private bool TryCompleteUnlocked()
    {
        if (_phase != CountdownPhase.Running)
        {
            return false;
        }

        ApplyRunningClockUnlocked();
        if (RemainingFromAnchorUnlocked() > TimeSpan.Zero)
        {
            return false;
        }

        CompleteAtZeroUnlocked();
        return true;
    }

    private void CompleteAtZeroUnlocked()
    {
        _frozenRemaining = TimeSpan.Zero;
        _anchorRemaining = TimeSpan.Zero;
        _phase = CountdownPhase.Zeroed;
        _pendingReachedZero = true;
    }

    private void BeginRunningUnlocked(TimeSpan remaining)
    {
        _anchorRemaining = remaining;
        _frozenRemaining = remaining;
        _anchorTimestamp = _clock.Timestamp;
        _anchorUtc = _clock.UtcNow;
        _phase = CountdownPhase.Running;
    }

    private void ApplyRunningClockUnlocked()
    {
        var timestamp = _clock.Timestamp;
        var nowUtc = _clock.UtcNow;
        // monotonic and wall both measure time since the last anchor, one from the tick counter
        // and one from UTC.
        var monotonic = MonotonicElapsed(_anchorTimestamp, timestamp, _clock.Frequency);
        var wall = nowUtc - _anchorUtc;

        // 回拨不受信任：不冻结单调时间，也不让显示值非物理地增加；仅把墙钟基准推回前进端。
        if (wall < TimeSpan.Zero)
        {
            // Re-anchoring both clocks at now, with the remaining time carried over, makes a later
            // forward jump measure from here, not from before the setback.
            _anchorRemaining = SubtractClamped(_anchorRemaining, monotonic);
            _anchorTimestamp = timestamp;
            _anchorUtc = nowUtc;
            return;
        }

        // 墙钟前进不受信任；只有显著超过单调时间才视为睡眠/系统时间跳变。
        if (WallLeadsByMoreThan(wall, monotonic, _sleepThreshold))
        {
            // Example with the 2 s threshold: 600 s left, then 1 s monotonic and 300 s wall time
            // later, the 299 s lead counts as sleep, so 300 s remain and both anchors restart at
            // now. Smaller leads change nothing, and remaining keeps following monotonic time.
            _anchorRemaining = SubtractClamped(_anchorRemaining, wall);
            _anchorTimestamp = timestamp;
            _anchorUtc = nowUtc;
        }
    }

    private static bool WallLeadsByMoreThan(TimeSpan wall, TimeSpan monotonic, TimeSpan threshold)
    {
        try
        {
            // A difference too large for TimeSpan throws OverflowException, which is treated as a
            // lead beyond the threshold.
            return wall - monotonic > threshold;
        }
        catch (OverflowException)
        {
            return true;
        }
    }

    private TimeSpan RemainingFromAnchorUnlocked()
    {
        var elapsed = MonotonicElapsed(_anchorTimestamp, _clock.Timestamp, _clock.Frequency);
        if (elapsed >= _anchorRemaining)
        {
            return TimeSpan.Zero;
        }

        return _anchorRemaining - elapsed;
    }

    private CountdownSnapshot CreateSnapshotUnlocked()
    {
        var remaining = _phase == CountdownPhase.Running
            ? RemainingFromAnchorUnlocked()
            : _frozenRemaining;
        if (remaining < TimeSpan.Zero)
        {
            remaining = TimeSpan.Zero;
        }

        return new CountdownSnapshot(
            _phase,
            remaining,
            _configuredDuration,
            CountdownDisplay.FormatMinutesSeconds(remaining),
            CountdownDisplay.PhaseText(_phase));
    }

    /// <summary>
    /// Keeps the result between zero and MaxDuration: 23 h 50 min plus 20 min gives 24 h, and 1 min
    /// minus 5 min gives zero. On overflow, the sign of delta picks the bound.
    /// </summary>
    private static TimeSpan AddClamped(TimeSpan left, TimeSpan delta)
    {
        try
        {
            var sum = left + delta;
            if (sum < TimeSpan.Zero)
            {
                return TimeSpan.Zero;
            }

            return sum > MaxDuration ? MaxDuration : sum;
        }
        catch (OverflowException)
        {
            return delta > TimeSpan.Zero ? MaxDuration : TimeSpan.Zero;
        }
    }

    private static TimeSpan SubtractClamped(TimeSpan left, TimeSpan elapsed)
    {
        if (elapsed <= TimeSpan.Zero)
        {
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }

        return elapsed >= left ? TimeSpan.Zero : left - elapsed;
    }

    private static TimeSpan MonotonicElapsed(long start, long end, long frequency)
    {
        // A counter that has not advanced, or that reads lower than the start, yields zero elapsed
        // rather than a negative span.
        if (frequency <= 0 || end <= start)
        {
            return TimeSpan.Zero;
        }

        var delta = unchecked((ulong)(end - start));
        const ulong ticksPerSecond = (ulong)TimeSpan.TicksPerSecond;
        var freq = unchecked((ulong)frequency);
        // Splitting delta into whole seconds and a remainder avoids overflowing delta times
        // ticksPerSecond. At frequency 1000, delta 2500 gives 2 * 10,000,000 + (500 * 10,000,000)
        // / 1000 = 25,000,000 ticks, or 2.5 s.
        var ticks = (delta / freq) * ticksPerSecond + ((delta % freq) * ticksPerSecond) / freq;
        // 超出 TimeSpan 可表示范围的极端值饱和为 MaxValue。
        return ticks >= (ulong)TimeSpan.MaxValue.Ticks ? TimeSpan.MaxValue : TimeSpan.FromTicks((long)ticks);
    }
}
