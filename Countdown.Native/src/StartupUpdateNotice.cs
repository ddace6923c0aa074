/*
 * Names the three outcomes a startup update check can report.
 */
namespace Countdown.Native;

internal enum StartupUpdateNotice
{
    Available,
    UpToDate,
    Failed
}
