/*
 * Checks the relay message layer and the small normalizers around it by feeding literal inputs to
 * static helpers and comparing the results. Parsing and classifying are tested as a pair: TryParse
 * must succeed before Classify is asked what the host should do with an envelope. Hello and ack
 * envelopes are round-tripped through ToJson and TryParse. The pairing-code, end-caption,
 * end-animation and float-text helpers are checked against edge inputs.
 */
using Countdown.Core;

namespace Countdown.Tests;

public class RelayProtocolTests
{
    [Theory]
    [InlineData("")]
    [InlineData("null")]
    [InlineData("{\"version\":1}")]
    [InlineData("{not json")]
    public void MalformedEnvelopesFailToParse(string json)
    {
        // Each row is either not JSON, JSON null, or an object without a type. Every one must fail
        // with a null envelope and the invalid_argument code, so a caller gets one uniform error.
        Assert.False(RelayMessages.TryParse(json, out var envelope, out var error));
        Assert.Null(envelope);
        Assert.Equal("invalid_argument", error);
    }

    /// <summary>
    /// Type names match regardless of case, since "Command" is applied. A command with no body, an
    /// unknown kind or the setRemaining kind is rejected. Incoming ack and snapshot messages are
    /// ignored as remote state. Version 2 parses but is still rejected, even for ping.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":\"Command\",\"command\":{\"kind\":\"start\"}}", InboundDisposition.ApplyCommand)]
    [InlineData("{\"type\":\"command\",\"command\":{\"kind\":\"setVolume\",\"volume\":0.5}}", InboundDisposition.ApplyCommand)]
    [InlineData("{\"type\":\"command\",\"command\":{\"kind\":\"setBgTheme\"}}", InboundDisposition.ApplyCommand)]
    [InlineData("{\"type\":\"command\",\"command\":{\"kind\":\"setRemaining\"}}", InboundDisposition.Reject)]
    [InlineData("{\"type\":\"command\",\"command\":{\"kind\":\"explode\"}}", InboundDisposition.Reject)]
    [InlineData("{\"type\":\"command\"}", InboundDisposition.Reject)]
    [InlineData("{\"type\":\"ack\"}", InboundDisposition.IgnoreRemoteState)]
    [InlineData("{\"type\":\"snapshot\"}", InboundDisposition.IgnoreRemoteState)]
    [InlineData("{\"type\":\"hello\"}", InboundDisposition.ReplyWithSnapshot)]
    [InlineData("{\"type\":\"ping\"}", InboundDisposition.ReplyPong)]
    [InlineData("{\"version\":2,\"type\":\"ping\"}", InboundDisposition.Reject)]
    [InlineData("{\"type\":\"bogus\"}", InboundDisposition.Reject)]
    public void EnvelopesAreClassified(string json, InboundDisposition expected)
    {
        Assert.True(RelayMessages.TryParse(json, out var envelope, out _));
        Assert.Equal(expected, RelayMessages.Classify(envelope!));
    }

    [Fact]
    public void HelloAndAckRoundTripThroughJson()
    {
        var commander = new CountdownCommander(new CountdownEngine(new ManualClock(), autoStart: false));
        // The fourth argument is blank and the JSON has no hostKey property, so a blank value is
        // dropped rather than sent. The padded client version comes back trimmed to 1.2.0.
        var hello = RelayMessages.ToJson(RelayMessages.Hello("13900000000", commander.Publish(), "host", " ", " 1.2.0 "));
        Assert.DoesNotContain("hostKey", hello);
        Assert.True(RelayMessages.TryParse(hello, out var parsed, out _));
        // A fresh engine with autoStart off publishes 10:00, and that display survives the JSON
        // round trip inside the hello snapshot.
        Assert.Equal(("hello", "host", "1.2.0", "10:00"), (parsed!.Type, parsed.Role, parsed.ClientVersion, parsed.Snapshot!.Display));

        // Pausing a timer that was never started is refused. The ack keeps rejected_state and the
        // command id c1 through ToJson and TryParse.
        var ack = RelayMessages.Ack("13900000000", "c1", commander.Execute(new ControlCommand { Kind = "pause" }));
        Assert.True(RelayMessages.TryParse(RelayMessages.ToJson(ack), out var back, out _));
        Assert.Equal((false, "rejected_state", "c1"), (back!.Accepted, back.ErrorCode, back.CommandId));
    }

    /// <summary>
    /// Accepted forms include a + or fullwidth plus with the 86 prefix, spaces, hyphens,
    /// ideographic spaces and no-break spaces. Refused forms are a number starting 12, ten digits,
    /// a fullwidth digit, a doubled plus and null.
    /// </summary>
    [Theory]
    [InlineData("+86 139-0000-0000", "13900000000")]
    [InlineData("＋8613900000000", "13900000000")]
    [InlineData(" 139\u30000000\u00a00000 ", "13900000000")]
    [InlineData("12900000000", "")]
    [InlineData("1390000000", "")]
    [InlineData("1390000000０", "")]
    [InlineData("++8613900000000", "")]
    [InlineData(null, "")]
    public void PairingCodesNormalizeToMainlandMobiles(string? input, string expected)
    {
        // An empty expected string marks failure, so each row checks both the return value and the
        // out value.
        Assert.Equal(expected.Length > 0, PairingCodes.TryNormalize(input, out var normalized));
        Assert.Equal(expected, normalized);
    }

    /// <summary>
    /// Blank input falls back to the default caption and still succeeds. The cap counts text
    /// elements rather than chars: six accent clusters (twelve chars) pass, while seven CJK
    /// characters fail. A tab also fails and leaves the default.
    /// </summary>
    [Theory]
    [InlineData("  ", true, "时间到")]
    [InlineData(" 下课啦 ", true, "下课啦")]
    [InlineData("e\u0301e\u0301e\u0301e\u0301e\u0301e\u0301", true, "e\u0301e\u0301e\u0301e\u0301e\u0301e\u0301")]
    [InlineData("一二三四五六七", false, "时间到")]
    [InlineData("a\tb", false, "时间到")]
    public void EndCaptionsAreTrimmedAndCapped(string caption, bool ok, string expected)
    {
        Assert.Equal(ok, EndCaption.TryNormalize(caption, out var normalized));
        Assert.Equal(expected, normalized);
    }

    [Fact]
    public void EndAnimationsSampleTheirStyle()
    {
        // Each call samples one property at a fixed millisecond time. A null style still yields a
        // scale of 1.08 at 1200 ms, style names ignore case, and a negative time still gives full
        // alert.
        Assert.Equal(1.08f, EndAnimClock.Sample(null, 1200).Scale, 3);
        Assert.Equal(0.38f, EndAnimClock.Sample("BLINK", 550).Opacity, 3);
        Assert.Equal(0f, EndAnimClock.Sample("bounce", 1000).Rise);
        Assert.Equal(1f, EndAnimClock.Sample("bounce", 434).Rise, 3);
        Assert.Equal(1f, EndAnimClock.Sample("alert", -800).Alert, 3);
        Assert.Equal(29, EndAnimClock.Sample("breathe", 2399).Bucket);
    }

    [Fact]
    public void FloatTextShowsTheCaptionOnlyOnceTheRunIsOver()
    {
        // The caption replaces the time only in the Zeroed and Ended phases, and a blank caption
        // falls back to the default. The last stretch needs a running phase. 100 ms formats as
        // 00:01, so partial seconds round up.
        Assert.Equal("03:00", CountdownDisplay.FloatText(CountdownPhase.Paused, "03:00", "下课"));
        Assert.Equal("下课", CountdownDisplay.FloatText(CountdownPhase.Zeroed, "00:00", "下课"));
        Assert.Equal("时间到", CountdownDisplay.FloatText(CountdownPhase.Ended, "03:00", " "));
        Assert.True(CountdownDisplay.IsLastStretch(CountdownPhase.Running, TimeSpan.FromSeconds(30)));
        Assert.False(CountdownDisplay.IsLastStretch(CountdownPhase.Paused, TimeSpan.FromSeconds(5)));
        Assert.Equal("00:01", CountdownDisplay.FormatMinutesSeconds(TimeSpan.FromMilliseconds(100)));
    }
}
