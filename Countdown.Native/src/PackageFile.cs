namespace Countdown.Native;

/// <summary>
/// One file of an update package, by its '/'-separated path inside the package.
/// </summary>
internal sealed record PackageFile(string RelativePath, bool IsMainExe);
