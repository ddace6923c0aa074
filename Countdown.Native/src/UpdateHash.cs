using System.Security.Cryptography;

namespace Countdown.Native;

internal static class UpdateHash
{
    /// <summary>
    /// Lower-case hex SHA-256 of the file's bytes.
    /// </summary>
    public static string File(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>
    /// An empty expected hash never matches.
    /// </summary>
    public static bool Matches(string? expected, string actual)
    {
        return !string.IsNullOrWhiteSpace(expected)
            && string.Equals(expected.Trim(), actual, StringComparison.OrdinalIgnoreCase);
    }
}
