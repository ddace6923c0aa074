namespace Countdown.Core;

/// <summary>
/// 倒计时单一真相的只读快照；显示字符串由 Core 生成，UI 只消费。
/// </summary>
public readonly record struct CountdownSnapshot(
    CountdownPhase Phase,
    TimeSpan Remaining,
    TimeSpan ConfiguredDuration,
    string Display,
    string PhaseText);
