using System.Diagnostics;

namespace Countdown.Native;

/// <summary>
/// The helper's real waits and relaunch.
/// </summary>
internal sealed class UpdateApplyIo : IUpdateApplyIo
{
    public bool WaitForProcessExit(int pid, TimeSpan timeout)
    {
        Process process;
        try
        {
            process = Process.GetProcessById(pid);
        }
        catch (ArgumentException)
        {
            // No such process: it has already exited.
            return true;
        }

        using (process)
        {
            return process.WaitForExit(timeout);
        }
    }

    /// <summary>
    /// Takes and releases the mutex. The handle is closed before returning, so the relaunched copy
    /// can create it as new.
    /// </summary>
    public bool WaitForMutex(string name, TimeSpan timeout)
    {
        using var mutex = new Mutex(false, name);
        try
        {
            if (!mutex.WaitOne(timeout))
            {
                return false;
            }
        }
        catch (AbandonedMutexException)
        {
            // The owner ended without releasing it; the wait still acquired it.
        }

        mutex.ReleaseMutex();
        return true;
    }

    public void Relaunch(string exe)
    {
        var info = new ProcessStartInfo
        {
            FileName = exe,
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exe) ?? string.Empty
        };
        using var process = Process.Start(info) ?? throw new UpdateException("无法启动更新程序。当前版本未改动。");
    }
}
