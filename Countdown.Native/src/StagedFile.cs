namespace Countdown.Native;

/// <summary>
/// A package file copied beside its destination. HadOriginal is set once the file it replaces has
/// been moved to Backup.
/// </summary>
internal sealed class StagedFile
{
    public StagedFile(string destination, string staged, string backup)
    {
        Destination = destination;
        Staged = staged;
        Backup = backup;
    }

    public string Destination { get; }
    public string Staged { get; }
    public string Backup { get; }
    public bool HadOriginal { get; set; }
    public bool Committed { get; set; }
}
