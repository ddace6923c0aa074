namespace Countdown.Core;

/// <summary>
/// A controller's command by action name. RelayMessages.Command turns it into a command envelope.
/// </summary>
public sealed class CommandMessage
{
    public string Id { get; set; } = string.Empty;
    public string PairingId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public string Source { get; set; } = string.Empty;
}
