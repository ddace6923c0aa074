/*
 * Carries the snapshot taken when the engine raises Changed, together with whether that change was
 * the countdown reaching zero.
 */
namespace Countdown.Core;

/// <summary>
/// 状态变化通知。Display 是 Core 生成的展示值；UI 只消费。
/// </summary>
public sealed class CountdownChangedEventArgs : EventArgs
{
    private readonly bool reachedZero;

    public CountdownChangedEventArgs(CountdownSnapshot snapshot, bool reachedZero)
    {
        Snapshot = snapshot;
        this.reachedZero = reachedZero;
    }

    public CountdownSnapshot Snapshot { get; }
}
