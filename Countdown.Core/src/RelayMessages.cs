/*
 * Builds, serializes and reads the version-1 relay envelopes. The factory methods set Version to 1
 * and a lowercase Type of hello, snapshot, ack or command before ToJson serializes the envelope.
 * On the inbound side, TryParse yields an envelope only when its Type is non-blank, and Classify
 * then maps that envelope to an InboundDisposition. Classify compares Type without regard to case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Countdown.Core;

public static class RelayMessages
{
    /// <summary>
    /// A blank or whitespace-only hostKey or clientVersion is stored as null, and a non-blank
    /// clientVersion is trimmed. A non-blank hostKey and any role are stored as given.
    /// </summary>
    public static RelayEnvelope Hello(
        string sessionId,
        AuthoritativeSnapshot snapshot,
        string? role = null,
        string? hostKey = null,
        string? clientVersion = null)
        => new RelayEnvelope
        {
            Version = 1,
            Type = "hello",
            SessionId = sessionId,
            Snapshot = snapshot,
            Role = role,
            HostKey = string.IsNullOrWhiteSpace(hostKey) ? null : hostKey,
            ClientVersion = string.IsNullOrWhiteSpace(clientVersion) ? null : clientVersion.Trim()
        };

    /// <summary>
    /// Carries only the session and the snapshot, with no command id or result fields.
    /// </summary>
    public static RelayEnvelope SnapshotMessage(string sessionId, AuthoritativeSnapshot snapshot)
        => new RelayEnvelope
        {
            Version = 1,
            Type = "snapshot",
            SessionId = sessionId,
            Snapshot = snapshot
        };

    /// <summary>
    /// The ack echoes commandId and copies Accepted, ErrorCode and Snapshot from the execution
    /// result.
    /// </summary>
    public static RelayEnvelope Ack(string sessionId, string commandId, CommandExecution execution)
        => new RelayEnvelope
        {
            Version = 1,
            Type = "ack",
            SessionId = sessionId,
            CommandId = commandId,
            Accepted = execution.Accepted,
            ErrorCode = execution.ErrorCode,
            Snapshot = execution.Snapshot
        };

    /// <summary>
    /// set_10_minutes becomes the 10-minute preset. start_or_pause becomes startOrPause, which the
    /// host resolves against its own phase. Any other action is sent as the kind itself.
    /// </summary>
    public static RelayEnvelope Command(CommandMessage message, CancellationToken cancellationToken)
    {
        // A null message throws before anything is built. An already-cancelled token throws
        // OperationCanceledException, and no envelope is returned.
        ArgumentNullException.ThrowIfNull(message);
        cancellationToken.ThrowIfCancellationRequested();
        // PairingId becomes the session id and the message Id becomes CommandId. Classify rejects
        // any kind that ControlCommands does not recognise.
        return new RelayEnvelope
        {
            Version = 1,
            Type = "command",
            SessionId = message.PairingId,
            CommandId = message.Id,
            Command = message.Action switch
            {
                "set_10_minutes" => new ControlCommand { Kind = "applyPreset", PresetMinutes = 10 },
                "start_or_pause" => new ControlCommand { Kind = "startOrPause" },
                _ => new ControlCommand { Kind = message.Action }
            }
        };
    }

    public static string ToJson(RelayEnvelope envelope)
        => JsonSerializer.Serialize(envelope, RelayJsonContext.Default.RelayEnvelope);

    /// <summary>
    /// Every failure reports the same "invalid_argument" code and leaves envelope null.
    /// </summary>
    public static bool TryParse(string json, out RelayEnvelope? envelope, out string? error)
    {
        envelope = null;
        error = null;

        if (string.IsNullOrWhiteSpace(json))
        {
            error = "invalid_argument";
            return false;
        }

        try
        {
            envelope = JsonSerializer.Deserialize(json, RelayJsonContext.Default.RelayEnvelope);
            // The JSON literal null deserializes to null. An envelope with a missing or blank type
            // is also turned away, and it is reset so callers never receive it.
            if (envelope is null || string.IsNullOrWhiteSpace(envelope.Type))
            {
                error = "invalid_argument";
                envelope = null;
                return false;
            }
            return true;
        }
        catch (JsonException)
        {
            // Malformed JSON returns false instead of throwing, though exceptions of other types
            // still propagate.
            error = "invalid_argument";
            return false;
        }
    }

    /// <summary>Classifies an inbound relay envelope as apply, ignore, reply or reject.</summary>
    public static InboundDisposition Classify(RelayEnvelope envelope)
    {
        // The version is checked first, so an envelope with any version other than 1 is rejected
        // whatever its type.
        if (envelope.Version != 1)
            return InboundDisposition.Reject;

        if (string.Equals(envelope.Type, "command", StringComparison.OrdinalIgnoreCase))
        {
            if (envelope.Command is null || string.IsNullOrWhiteSpace(envelope.Command.Kind))
                return InboundDisposition.Reject;
            // Forbidden clock writes are checked before the allowlist, so such a kind is rejected
            // even if another category would also match it.
            if (ControlCommands.IsForbiddenClockWrite(envelope.Command.Kind))
                return InboundDisposition.Reject;
            if (ControlCommands.IsCountdown(envelope.Command.Kind) || ControlCommands.IsSound(envelope.Command.Kind)
                || ControlCommands.IsOverlay(envelope.Command.Kind))
                return InboundDisposition.ApplyCommand;
            // Kinds outside the countdown, sound and overlay categories are rejected.
            return InboundDisposition.Reject;
        }

        // State reported by the other side is never adopted here; snapshot, ack and pong envelopes
        // are only ignored.
        if (string.Equals(envelope.Type, "snapshot", StringComparison.OrdinalIgnoreCase)
            || string.Equals(envelope.Type, "ack", StringComparison.OrdinalIgnoreCase)
            || string.Equals(envelope.Type, "pong", StringComparison.OrdinalIgnoreCase))
            return InboundDisposition.IgnoreRemoteState;

        if (string.Equals(envelope.Type, "hello", StringComparison.OrdinalIgnoreCase))
            return InboundDisposition.ReplyWithSnapshot;
        if (string.Equals(envelope.Type, "ping", StringComparison.OrdinalIgnoreCase))
            return InboundDisposition.ReplyPong;

        // Unknown types are rejected, and so is a null Type, because no comparison above matches
        // it.
        return InboundDisposition.Reject;
    }
}
