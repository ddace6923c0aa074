namespace Countdown.Native;

/// <summary>
/// What the helper needs from the system, apart from file work.
/// </summary>
internal interface IUpdateApplyIo
{
    bool WaitForProcessExit(int pid, TimeSpan timeout);
    bool WaitForMutex(string name, TimeSpan timeout);
    void Relaunch(string exe);
}
