namespace Countdown.Core;

public static class FloatTheme
{
    /// <summary>
    /// Matches ignore case and surrounding spaces. Anything else gives "transparent" and false.
    /// </summary>
    public static bool TryNormalize(string? theme, out string normalized)
    {
        string? trimmed = theme?.Trim().ToLowerInvariant();
        if (trimmed == "transparent" || trimmed == "dark" || trimmed == "light")
        {
            normalized = trimmed;
            return true;
        }
        normalized = "transparent";
        return false;
    }
}
