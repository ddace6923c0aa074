/*
 * Bundles a command's outcome: whether it was accepted, an error code when it was not, and the
 * snapshot captured afterward.
 */
namespace Countdown.Core;

/// <summary>有状态命令执行结果。</summary>
public sealed class CommandExecution
{
    public CommandExecution(bool accepted, string? errorCode, AuthoritativeSnapshot snapshot)
    {
        Accepted = accepted;
        ErrorCode = errorCode;
        Snapshot = snapshot;
    }

    public bool Accepted { get; }

    public string? ErrorCode { get; }

    public AuthoritativeSnapshot Snapshot { get; }
}
