/*
 * Measures how much disk space the program's own save locations use, and deletes stale preview
 * files. Files walks a folder breadth-first, refusing reparse points and anything that resolves
 * outside the root, and reports skipped entries and the entry limit through callbacks.
 * MeasureAsync sums the sizes of what it yields. SweepPreviewAsync first checks that the preview
 * folder is exactly the smooth-preview folder under the studio root, then deletes old, unprotected
 * files. Both run on the thread pool and stop with OperationCanceledException when the token is
 * cancelled.
 */
namespace VideoWorkbench;

/// <summary>One kind of content the program saves; only preview content may be cleaned.</summary>
internal sealed record StorageLocation(string Name, string Folder, bool Cleanable);

/// <summary>
/// Measured size of a location. Skipped counts links and unreadable entries; Limited means the walk
/// stopped at its entry limit, so the totals are a lower bound.
/// </summary>
internal sealed record StorageUsage(string Name, string Folder, long Bytes, int Files, int Skipped, bool Limited)
{
    public string Size => StorageManagement.Format(Bytes) + (Limited ? " 以上" : "");
}

/// <summary>What a preview cleanup removed and what it had to leave.</summary>
internal sealed record StorageCleanup(long Bytes, int Deleted, int Skipped);

// 保存管理只统计应用自己的几类保存位置，不扫描整台电脑。
internal static class StorageManagement {
    internal static StorageLocation Preview => new("预览内容", PreviewMedia.Root, true);

    /// <summary>
    /// Only the preview location is cleanable; the recordings folder is supplied by the caller
    /// rather than fixed here.
    /// </summary>
    internal static StorageLocation[] Locations(string recordings) => [Preview, new("制作记录", StudioStorage.Root, false), new("本机功能", AdvancedRuntime.Root, false), new("更新记录", UpdateService.Root, false), new("屏幕录制", recordings, false)];

    /// <summary>
    /// Below 1 GiB the value is shown in MB with one decimal, otherwise in GB with two: 524,288,000
    /// bytes gives "500.0 MB" and 2,147,483,648 gives "2.00 GB".
    /// </summary>
    internal static string Format(long bytes) => bytes < 1_073_741_824 ? $"{bytes / 1_048_576d:0.0} MB" : $"{bytes / 1_073_741_824d:0.00} GB";

    /// <summary>
    /// The separator is appended so a sibling such as root + "-old" does not count as inside, and
    /// the root itself is not under itself.
    /// </summary>
    private static bool Under(string path, string root) => path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns false when the path or any existing ancestor up to the drive root is a reparse point
    /// (link or junction); ancestors that do not exist are passed over.
    /// </summary>
    private static bool NormalPath(string path) {
        for (var candidate = Path.GetFullPath(path); !string.IsNullOrEmpty(candidate); candidate = Path.GetDirectoryName(candidate) ?? "")
            if ((Directory.Exists(candidate) || File.Exists(candidate)) && File.GetAttributes(candidate).HasFlag(FileAttributes.ReparsePoint)) return false;
        return true;
    }

    private static IEnumerable<FileInfo> Files(string folder, Action skipped, Action limited, CancellationToken token) {
        // Trimming the trailing separator keeps Under's root-plus-separator prefix from holding
        // two separators.
        var root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar);
        if (!Directory.Exists(root)) yield break;
        // A root that is, or sits beneath, a link counts as one skipped entry and nothing is
        // walked.
        if (!NormalPath(root)) { skipped(); yield break; }
        var queue = new Queue<string>(); queue.Enqueue(root); var visited = 0;
        while (queue.Count > 0) {
            token.ThrowIfCancellationRequested(); var current = queue.Dequeue(); string[] entries;
            // Each queued directory is checked again before listing, since it could have become a
            // link after it was queued.
            try { if (!NormalPath(current)) { skipped(); continue; } entries = Directory.GetFileSystemEntries(current); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped(); continue; }
            foreach (var path in entries) {
                // The counter spans files and directories across the whole walk; past 100,000
                // entries limited fires once and the walk ends, so totals are partial.
                token.ThrowIfCancellationRequested(); if (++visited > 100000) { limited(); yield break; }
                FileAttributes attributes; try { attributes = File.GetAttributes(path); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped(); continue; }
                // Links and paths resolving outside the root are counted as skipped instead of
                // followed, so the walk stays inside the folder.
                if (!Under(Path.GetFullPath(path), root) || attributes.HasFlag(FileAttributes.ReparsePoint)) skipped();
                else if (attributes.HasFlag(FileAttributes.Directory)) queue.Enqueue(path);
                else yield return new FileInfo(path);
            }
        }
    }

    internal static Task<StorageUsage> MeasureAsync(StorageLocation location, CancellationToken token) => Task.Run(() => {
        long bytes = 0; var files = 0; var skipped = 0; var limited = false;
        // Files is lazy, so the walk advances as this loop pulls items, and the lambdas update the
        // local counters during it.
        foreach (var file in Files(location.Folder, () => skipped++, () => limited = true, token))
            try { bytes += file.Length; files++; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
        return new StorageUsage(location.Name, location.Folder, bytes, files, skipped, limited);
    }, token);

    internal static Task<StorageCleanup> SweepPreviewAsync(DateTime cutoff, IReadOnlySet<string> protectedFiles, CancellationToken token) => Task.Run(() => {
        var root = Path.GetFullPath(PreviewMedia.Root).TrimEnd(Path.DirectorySeparatorChar);
        var preview = Path.GetFullPath(Path.Combine(StudioStorage.Root, "smooth-preview")).TrimEnd(Path.DirectorySeparatorChar);
        // Cleaning is refused with an IOException unless the preview root matches
        // StudioStorage.Root/smooth-preview and has no link on its path.
        if (!root.Equals(preview, StringComparison.OrdinalIgnoreCase) || !NormalPath(root)) throw new IOException("预览保存位置不可清理，请检查保存位置。");
        long bytes = 0; var deleted = 0; var skipped = 0;
        // Reaching the entry limit is reported as one more skipped item, not separately.
        foreach (var file in Files(root, () => skipped++, () => skipped++, token))
            try {
                // Refresh reloads the file's time and size so the checks use the disk's state now,
                // not at listing.
                token.ThrowIfCancellationRequested(); file.Refresh();
                // A sidecar ending in ".json" is tied to the file it names: for "clip.mp4.json"
                // the source is "clip.mp4", so protecting the media also keeps its sidecar.
                var source = file.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase) ? file.FullName[..^5] : file.FullName;
                // Files written at or after the cutoff are kept; a cutoff of DateTime.MinValue
                // keeps everything.
                if (file.LastWriteTimeUtc >= cutoff || protectedFiles.Contains(file.FullName) || protectedFiles.Contains(source)) continue;
                if (!Under(file.FullName, root) || !NormalPath(file.FullName)) { skipped++; continue; }
                // Length is read before Delete, and bytes and count grow only after Delete returns
                // without throwing.
                var length = file.Length; file.Delete(); bytes += length; deleted++;
            } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { skipped++; }
        return new StorageCleanup(bytes, deleted, skipped);
    }, token);
}
