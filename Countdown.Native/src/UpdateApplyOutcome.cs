namespace Countdown.Native;

/// <summary>
/// Result of the helper run. Intact is false only when the installed files may be half replaced.
/// </summary>
internal sealed class UpdateApplyOutcome
{
    private UpdateApplyOutcome(bool ok, string message, bool intact)
    {
        Ok = ok;
        Message = message;
        Intact = intact;
    }

    public bool Ok { get; }
    public string Message { get; }
    public bool Intact { get; }

    public static UpdateApplyOutcome Success() => new(true, string.Empty, true);

    public static UpdateApplyOutcome Fail(string message, bool intact) => new(false, message, intact);
}
