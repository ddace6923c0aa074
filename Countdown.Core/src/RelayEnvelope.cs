/*
 * Message shape exchanged with the relay. Version defaults to 1 and Type to empty, and every other
 * field is nullable and unset by default.
 */
namespace Countdown.Core;

public sealed class RelayEnvelope
{
    public int Version { get; set; } = 1;
    public string Type { get; set; } = string.Empty;
    public string? CommandId { get; set; }
    public string? SessionId { get; set; }
    public string? Role { get; set; }
    public string? HostKey { get; set; }
    public string? ClientVersion { get; set; }
    public string? CaptchaToken { get; set; }
    public ControlCommand? Command { get; set; }
    public AuthoritativeSnapshot? Snapshot { get; set; }
    public bool? Accepted { get; set; }
    public string? ErrorCode { get; set; }
}
