namespace VideoWorkbench;

/// <summary>
/// The local helper features, in the order of their tiles and icon symbols (the value indexes the
/// symbol list).
/// </summary>
internal enum AdvancedEntry
{
    Alignment,
    Diarization,
    Tracking,
    SubtitleRemoval,
    ShortVideoPackage
}
