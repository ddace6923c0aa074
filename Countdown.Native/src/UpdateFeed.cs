using System.Text.Json;

namespace Countdown.Native;

internal static class UpdateFeed
{
    private const string Malformed = "更新清单格式不正确，请稍后再试。";

    /// <summary>
    /// A feed version not above the installed one is Current; a newer one whose MinOs is above
    /// this system is Unsupported. A feed that cannot be read throws UpdateException.
    /// </summary>
    public static UpdateDecision Decide(string json, Uri feed, string installed, Version os)
    {
        VersionFeed? info;
        try
        {
            info = JsonSerializer.Deserialize(json, NativeJsonContext.Default.VersionFeed);
        }
        catch (JsonException)
        {
            throw new UpdateException(Malformed);
        }

        if (info == null || !TryParse(info.Version, out var offered))
        {
            throw new UpdateException(Malformed);
        }

        var version = info.Version!.Trim();
        if (TryParse(installed, out var current) && offered <= current)
        {
            return new UpdateDecision { Kind = UpdateKind.Current, Version = version };
        }

        Version? minOs = null;
        if (!string.IsNullOrWhiteSpace(info.MinOs) && !Version.TryParse(info.MinOs.Trim(), out minOs))
        {
            throw new UpdateException(Malformed);
        }

        if (minOs != null && os < minOs)
        {
            return new UpdateDecision
            {
                Kind = UpdateKind.Unsupported,
                Version = version,
                Message = "新版本 " + version + " 需要 Windows " + minOs + " 或更高版本，这台电脑无法安装。"
            };
        }

        // The package address must resolve to a URL and its hash must be a SHA-256.
        var sha = info.Sha256?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(info.Package)
            || !Uri.TryCreate(feed, info.Package.Trim(), out var package)
            || sha.Length != 64 || !sha.All(Uri.IsHexDigit))
        {
            throw new UpdateException(Malformed);
        }

        return new UpdateDecision
        {
            Kind = UpdateKind.Available,
            Version = version,
            Notes = info.Notes,
            Package = package.AbsoluteUri,
            Sha256 = sha
        };
    }

    /// <summary>
    /// Accepts "1.2.3", "v1.2.3" and "1.2.3-beta+abc"; missing parts count as 0.
    /// </summary>
    private static bool TryParse(string? text, out Version version)
    {
        version = new Version();
        var value = text?.Trim().TrimStart('v', 'V') ?? string.Empty;
        var end = value.IndexOfAny(['-', '+']);
        if (!Version.TryParse(end < 0 ? value : value[..end], out var parsed))
        {
            return false;
        }

        version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        return true;
    }
}
