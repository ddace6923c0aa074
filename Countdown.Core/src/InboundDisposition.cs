/*
 * Outcomes that Classify assigns to a parsed inbound relay envelope.
 */
namespace Countdown.Core;

public enum InboundDisposition
{
    ApplyCommand = 0,
    IgnoreRemoteState = 1,
    ReplyWithSnapshot = 2,
    ReplyPong = 3,
    Reject = 4
}
