namespace Countdown.Core;

public static class FloatTheme
{
    /// <summary>
    /// Matches ignore case and surrounding spaces. Anything else gives "transparent" and false.
    /// </summary>
    public static bool TryNormalize(string? theme, out string normalized)
    {
        string? values = theme?.Trim().ToLowerInvariant();
        if (values == "transparent" || values == "dark" || values == "light")
        {
            normalized = values;
            return true;
        }
        normalized = "transparent";
        return false;
    }
}
