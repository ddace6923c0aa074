/*
 * Checks how a controller's CommandMessage becomes a relay command envelope. The action string is
 * mapped to a camel-case command kind, and the message id and pairing id move into CommandId and
 * SessionId. The result is then classified like any inbound envelope. One test runs the mapped
 * command through a CountdownCommander end to end.
 */
using Countdown.Core;

namespace Countdown.Tests;

public sealed class RelayTests
{
    private static RelayEnvelope Command(string action) =>
        RelayMessages.Command(new CommandMessage { Id = "c-1", PairingId = "13800138000", Action = action, Source = "test" }, CancellationToken.None);

    [Fact]
    public void CommandCarriesIdAndPairingAsEnvelope()
    {
        var envelope = Command("reset");

        Assert.Equal(1, envelope.Version);
        Assert.Equal("command", envelope.Type);
        Assert.Equal("c-1", envelope.CommandId);
        Assert.Equal("13800138000", envelope.SessionId);
        Assert.Equal("reset", envelope.Command!.Kind);
        Assert.Equal(InboundDisposition.ApplyCommand, RelayMessages.Classify(envelope));
    }

    [Fact]
    public void SetTenMinutesIsTheTenMinutePreset()
    {
        using var engine = new CountdownEngine();
        var commander = new CountdownCommander(engine);
        // Setting one minute first means the 10:00 result proves the preset was applied rather
        // than left at the default.
        commander.Execute(new ControlCommand { Kind = "setDuration", DurationMilliseconds = 60_000 });
        // The snake-case action survives a JSON round trip and is still classified as an
        // applicable command.
        Assert.True(RelayMessages.TryParse(RelayMessages.ToJson(Command("set_10_minutes")), out var envelope, out _));

        Assert.Equal(InboundDisposition.ApplyCommand, RelayMessages.Classify(envelope!));
        var execution = commander.Execute(envelope!.Command!);

        Assert.True(execution.Accepted);
        Assert.Equal("10:00", execution.Snapshot.Display);
    }

    [Fact]
    public void StartOrPauseIsLeftToTheHost()
    {
        var envelope = Command("start_or_pause");

        // The controller cannot know the phase; the host turns startOrPause into start, pause or
        // resume before classifying it.
        Assert.Equal("startOrPause", envelope.Command!.Kind);
    }

    [Fact]
    public void CancelledCommandThrows()
    {
        // An already-cancelled token makes Command throw instead of returning an envelope.
        Assert.Throws<OperationCanceledException>(() =>
            RelayMessages.Command(new CommandMessage { Action = "reset" }, new CancellationToken(true)));
    }
}
