namespace Countdown.Native;

/// <summary>
/// An update failure whose message is shown to the user as is.
/// </summary>
internal sealed class UpdateException : Exception
{
    public UpdateException(string message)
        : base(message)
    {
    }
}
