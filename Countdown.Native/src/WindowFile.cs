namespace Countdown.Native;

/// <summary>
/// Plain settings holder; a new instance starts at 320 by 120, snapped top-right, with the end
/// animation on.
/// </summary>
internal sealed class WindowFile
{
    public double Width { get; set; } = 320;
    public double Height { get; set; } = 120;
    public double Left { get; set; }
    public double Top { get; set; }
    public string? SnapCorner { get; set; } = "TopRight";
    public bool PositionLocked { get; set; }
    public string? BackgroundStyle { get; set; }
    public double FontPx { get; set; }
    public bool EndAnimEnabled { get; set; } = true;
    public string? EndAnimTemplate { get; set; }
}

/// <summary>
/// A new instance starts enabled, with an empty pairing code and host key.
/// </summary>
internal sealed class RelayFile
{
    public bool Enabled { get; set; } = true;
    public string Url { get; set; } = "wss://relay-host.example/relay";
    public string PairingCode { get; set; } = string.Empty;
    public string HostKey { get; set; } = string.Empty;
}
