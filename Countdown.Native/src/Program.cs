/*
 * Entry point that picks one mode from the command line: an alpha or chrome probe, a WSS probe, an
 * update check or apply, a smoke run, or the normal app host. Checks run in a fixed order and the
 * first match wins; flags match exactly or as name=value. Console modes attach or open a console
 * first, and any exception is logged before a return of 1, shown in a message box or on stderr
 * depending on the arguments.
 */
using System.Runtime.InteropServices;

namespace Countdown.Native;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            if (Has(args, "--probe-alpha"))
            {
                EnableConsole();
                return DigitFrame.Probe();
            }
            if (Has(args, "--probe-chrome"))
            {
                EnableConsole();
                return ChromeProbe.Run(Arg(args, "--probe-chrome"));
            }
            if (Has(args, "--probe-wss"))
            {
                EnableConsole();
                return Smoke.ProbeWssAsync(Arg(args, "--probe-wss") ?? "wss://relay.example/relay").ConfigureAwait(false).GetAwaiter().GetResult();
            }
            if (Has(args, "--check-update"))
            {
                EnableConsole();
                return UpdateCheckCommand.Run(Arg(args, "--check-update"));
            }
            if (Has(args, "--apply-update"))
            {
                // 这里不接控制台。
                return UpdateApplyCommand.Run(Arg(args, "--apply-update"));
            }
            if (Has(args, "--smoke"))
            {
                EnableConsole();
                // Smoke mode stops with exit code 2 unless COUNTDOWN_HOME is set, so it does not
                // write to the configuration in use.
                if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("COUNTDOWN_HOME")))
                {
                    Console.Error.WriteLine("smoke 需要 COUNTDOWN_HOME，避免写到正在使用的配置。");
                    return 2;
                }
                // Without a value the smoke run uses a local relay and a default phone number.
                var url = Arg(args, "--smoke") ?? "ws://127.0.0.1:5099/relay";
                var phone = Arg(args, "--phone") ?? "13800138000";
                var smokeHost = new AppHost(smoke: true, url, phone);
                AppHost.Keep.Host = smokeHost;
                return smokeHost.Run();
            }
            var host = new AppHost(smoke: false, "wss://relay.example/relay", smokePhone: string.Empty);
            AppHost.Keep.Host = host;
            return host.Run();
        }
        catch (Exception exception)
        {
            // 命令行模式把错误写到 stderr，其余情况弹框提示。
            try { AppLog.Write("error", exception.ToString()); } catch { }
            // Probe, smoke and check-update runs report on stderr; every other mode, apply-update
            // included, gets a message box. The inner try blocks keep a failing log or dialog from
            // hiding the exit code.
            if (!args.Any(argument => argument.StartsWith("--probe", StringComparison.OrdinalIgnoreCase)
                                   || argument.StartsWith("--smoke", StringComparison.OrdinalIgnoreCase)
                                   || argument.StartsWith("--check-update", StringComparison.OrdinalIgnoreCase)))
            {
                try { Win32.MessageBox(nint.Zero, "程序遇到错误，已写入日志。", "melratix 倒计时", Win32.MbOk); } catch { }
            }
            else
            {
                Console.Error.WriteLine(exception.ToString());
            }
            return 1;
        }
    }

    [DllImport("kernel32.dll")]
    private static extern bool AttachConsole(int processId);

    [DllImport("kernel32.dll")]
    private static extern bool AllocConsole();

    [DllImport("kernel32.dll")]
    private static extern nint GetStdHandle(int handle);

    [DllImport("kernel32.dll")]
    private static extern int GetFileType(nint handle);

    private static bool Has(string[] args, string name)
    {
        return args.Any(argument => string.Equals(argument, name, StringComparison.OrdinalIgnoreCase)
                                 || argument.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase));
    }

    private static string? Arg(string[] args, string name)
    {
        // Example: "--check-update=beta" returns "beta", "--check-update beta" also returns
        // "beta", and a bare flag at the end returns null.
        for (var index = 0; index < args.Length; index++)
        {
            var argument = args[index];
            if (argument.StartsWith(name + "=", StringComparison.OrdinalIgnoreCase))
            {
                return argument[(name.Length + 1)..];
            }
            if (string.Equals(argument, name, StringComparison.OrdinalIgnoreCase) && index + 1 < args.Length)
            {
                return args[index + 1];
            }
        }
        return null;
    }

    private static void EnableConsole()
    {
        // Output already redirected to a file (1) or a pipe (3) stays there. Otherwise -1 attaches to
        // the parent process's console; without one a new console is opened. Code page 65001 makes
        // the console show the UTF-8 written below.
        if (GetFileType(GetStdHandle(-11)) is not (1 or 3))
        {
            if (!AttachConsole(-1))
            {
                AllocConsole();
            }
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        var stdout = Console.OpenStandardOutput();
        var stderr = Console.OpenStandardError();
        // AutoFlush pushes each write out at once, so output is not lost in a buffer when the
        // process exits.
        Console.SetOut(new StreamWriter(stdout) { AutoFlush = true });
        Console.SetError(new StreamWriter(stderr) { AutoFlush = true });
    }
}
