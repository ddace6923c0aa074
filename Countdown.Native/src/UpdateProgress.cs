namespace Countdown.Native;

/// <summary>
/// Bytes downloaded so far; Total is null when the server sends no length.
/// </summary>
internal readonly record struct UpdateProgress(long Received, long? Total);
