using System.Reflection;

namespace Countdown.Native;

internal static class InstalledVersion
{
    /// <summary>
    /// The version the build was given (-p:Version=...), without the "+commit" suffix the SDK
    /// appends.
    /// </summary>
    public static string Current()
    {
        var assembly = typeof(InstalledVersion).Assembly;
        var version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString()
            ?? "0.0.0";
        var plus = version.IndexOf('+');
        return plus < 0 ? version : version[..plus];
    }
}
