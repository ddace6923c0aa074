/*
 * Names the outcomes of an update check: up to date, available or unsupported.
 */
namespace Countdown.Native;

internal enum UpdateKind
{
    Current,
    Available,
    Unsupported
}
