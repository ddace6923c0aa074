/*
 * Resolves the data folder once, from COUNTDOWN_HOME when it holds non-blank text, otherwise from
 * a fixed folder under the roaming application-data path.
 */
namespace Countdown.Native;

/// <summary>
/// Data directory resolution. COUNTDOWN_HOME wins, else %APPDATA%\4018Countdown.
/// </summary>
internal static class DataDir
{
    /// <summary>
    /// This is computed when the class is first used, so later changes to the variable are not
    /// picked up.
    /// </summary>
    public static string Root { get; } = Resolve();

    private static string Resolve()
    {
        string? overridePath = Environment.GetEnvironmentVariable("COUNTDOWN_HOME");
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "4018Countdown");
    }
}
