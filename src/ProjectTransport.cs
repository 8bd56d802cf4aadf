/*
 * Bundles a composition document and every file it references into a zip archive with a JSON
 * manifest, and unpacks such an archive into a folder with all paths rewritten to the extracted
 * copies. Files defines the set of referenced paths. Packing uses it to choose what to store, and
 * unpacking uses it to prove the manifest is complete. UnpackAsync checks counts, entry names,
 * sizes and hashes before writing anything, then hands the path map to RelinkAsync. FindAsync
 * indexes a folder tree by file name and uses Equivalent to suggest replacements for missing
 * files.
 */
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static class ProjectTransport
{
    /// <summary>
    /// Streams the whole file through SHA-256 and returns the digest as uppercase hex. It is used
    /// for entry names, the manifest hashes and the package record file.
    /// </summary>
    internal static async Task<string> HashAsync(string file, CancellationToken token)
    {
        await using FileStream stream = File.OpenRead(file);
        byte[] bytes = await SHA256.HashDataAsync(stream, token);
        return Convert.ToHexString(bytes);
    }
    /// <summary>
    /// Gathers library paths, rights evidence, image-watermark files and the three cover paths,
    /// dropping empty strings and case-insensitive duplicates. The resulting order matters, because
    /// PackAsync numbers archive entries by position in this sequence.
    /// </summary>
    internal static IEnumerable<string> Files(CompositionDocument document) => document.Library.Select(i => i.Path)
        .Concat(document.Project.Rights.Select(r => r.Evidence))
        .Concat(document.Project.Tracks.Where(t => t.Watermark?.Kind == "图片").Select(t => t.Watermark!.Image))
        .Concat(document.Project.Cover is { } c ? [c.File, c.Design.Photo, c.Design.PhotoOrigin] : [])
        .Where(p => p.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase);
    internal static async Task PackAsync(
        CompositionDocument document, string output, Action<string> progress, CancellationToken token)
    {
        // Validation comes first so a broken document is never packed.
        document.Validate();
        // A full path is needed for the collision check against source files below.
        output = Path.GetFullPath(output);
        if (File.Exists(output)) throw new IOException("文件已存在，请换一个打包名称。");
        // Each library item is probed again and compared with its stored info, so any moved or
        // changed source file stops packing before anything is written.
        foreach (VideoInfo info in document.Library)
        {
            progress("检查打包素材 · " + Path.GetFileName(info.Path));
            if (await new Transcoder().ProbeAsync(info.Path, token) != info)
                throw new IOException("素材已移动或更改，请先找回素材再打包。");
        }
        if (document.Project.Cover is { } cover) await CoverProduction.VerifyAsync(cover, token);
        var archive = new ProjectArchive { Document = document };
        string[] files = Files(document).ToArray();
        // Rejects packing onto one of the files being packed.
        if (files.Any(p => string.Equals(Path.GetFullPath(p), output, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("项目包不能覆盖素材。");
        Directory.CreateDirectory(Path.GetDirectoryName(output)!);
        // A GUID-named sibling keeps concurrent packs apart and lets File.Move act as a rename
        // within the same folder.
        string temporary = output + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // CreateNew fails if the name already exists. The 128 KiB buffer and async flag suit
            // large media copies.
            await using (var handle = new FileStream(
                temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 131072, true))
            using (var zip = new ZipArchive(handle, ZipArchiveMode.Create, true))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    token.ThrowIfCancellationRequested();
                    var source = new FileInfo(files[i]);
                    if (!source.Exists) throw new IOException("素材无法读取：" + source.Name);
                    // Size and modification time are captured before hashing, so a change made
                    // during hashing or copying is caught by the recheck after the copy.
                    var stamp = (source.Length, source.LastWriteTimeUtc.Ticks);
                    progress($"打包素材 {i + 1}/{files.Length}");
                    string hash = await HashAsync(source.FullName, token);
                    // For index 3, a hash beginning ABCDEF012345 and extension .MP4, the name ends
                    // in 0003_ABCDEF012345.mp4. The index prefix keeps names unique even when two
                    // files have identical content.
                    string entry = "素材/" + i.ToString("D4") + "_" + hash[..12] + Path.GetExtension(source.Name).ToLowerInvariant();
                    await using (FileStream input = File.OpenRead(source.FullName))
                    await using (Stream target = zip.CreateEntry(entry, CompressionLevel.NoCompression).Open())
                        await input.CopyToAsync(target, token);
                    source.Refresh();
                    if (source.Length != stamp.Length || source.LastWriteTimeUtc.Ticks != stamp.Ticks)
                        throw new IOException("打包期间素材发生变化，请重新打包。");
                    // The recorded size is the pre-copy size, which the recheck has just
                    // confirmed.
                    archive.Assets.Add(new PackedAsset { Original = files[i], Entry = entry, Sha256 = hash, Bytes = stamp.Length });
                }
                // The manifest is written last, so it lists only assets that were copied
                // completely.
                await using Stream manifest = zip.CreateEntry("项目清单.json", CompressionLevel.Optimal).Open();
                await JsonSerializer.SerializeAsync(manifest, archive, JsonStore.Options, token);
            }
            // A last cancellation check runs before the archive becomes visible under its final
            // name.
            token.ThrowIfCancellationRequested();
            // Without an overwrite flag, the move fails if the output name appeared while packing
            // ran.
            File.Move(temporary, output);
            progress("项目已打包，可复制到另一台电脑打开。");
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Returns the path of the saved project file inside the destination folder.
    /// </summary>
    internal static async Task<string> UnpackAsync(
        string input, string destination, Action<string> progress, CancellationToken token)
    {
        destination = Path.GetFullPath(destination);
        // The record file holds the package hash, so the same package can be reopened into a
        // folder it already filled.
        string record = Path.Combine(destination, ".项目打开记录");
        string symbol = await HashAsync(input, token);
        // A non-empty folder is accepted only when its record matches this package's hash.
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(destination).Any() &&
            (!File.Exists(record) || await File.ReadAllTextAsync(record, token) != symbol))
            throw new IOException("请选择新的空文件夹，或上次打开这个项目包的文件夹。");
        // Reparse points anywhere under the destination, or the destination itself, are refused so
        // writes cannot be redirected elsewhere.
        if (Directory.Exists(destination) && Directory.EnumerateFileSystemEntries(
            destination, "*", SearchOption.AllDirectories).Append(destination)
            .Any(p => File.GetAttributes(p).HasFlag(FileAttributes.ReparsePoint)))
            throw new IOException("请选择普通文件夹打开项目包。");
        using var archiveFile = ZipFile.OpenRead(input);
        // Allows 1 to 510 entries, with no names that differ only by case.
        if (archiveFile.Entries.Count is < 1 or > 510 ||
            archiveFile.Entries.Select(e => e.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() != archiveFile.Entries.Count)
            throw new IOException("项目包内容数量无效。");
        ZipArchiveEntry manifestEntry = archiveFile.GetEntry("项目清单.json") ?? throw new IOException("项目包缺少项目记录。");
        // Caps the manifest's uncompressed size before deserializing it.
        if (manifestEntry.Length > 20_000_000) throw new IOException("项目记录过大。");
        ProjectArchive archive;
        await using (Stream stream = manifestEntry.Open())
        {
            ProjectArchive? envelope = await JsonSerializer.DeserializeAsync<ProjectArchive>(stream, JsonStore.Options, token);
            archive = envelope ?? throw new IOException("项目包内容为空。");
        }
        archive.Document.Validate();
        // Only version 1 is accepted, with at most 505 assets and unique originals and entry
        // names.
        if (archive.Version != 1 || archive.Assets.Count > 505 ||
            archive.Assets.Select(a => a.Original).Distinct(StringComparer.OrdinalIgnoreCase).Count() != archive.Assets.Count ||
            archive.Assets.Select(a => a.Entry).Distinct(StringComparer.OrdinalIgnoreCase).Count() != archive.Assets.Count)
            throw new IOException("项目包素材记录无效。");
        // Every file the document references must have a packed asset.
        if (Files(archive.Document).Any(file => !archive.Assets.Any(a => string.Equals(a.Original, file, StringComparison.OrdinalIgnoreCase))))
            throw new IOException("项目包没有包含全部素材。");
        foreach (PackedAsset asset in archive.Assets)
        {
            // An entry must sit under the asset folder prefix, use forward slashes only, and
            // contain no empty, "." or ".." segment. A doubled or trailing slash yields an empty
            // segment and is rejected.
            if (asset.Entry.StartsWith("素材/", StringComparison.Ordinal) && !asset.Entry.Contains('\\') &&
                !asset.Entry.Split('/').Any(p => p is "" or "." or ".."))
            {
                if (Path.IsPathFullyQualified(asset.Entry)) throw new IOException("项目包素材路径或大小无效。");
            }
            else throw new IOException("项目包素材路径或大小无效。");
            // Size must be between 0 and 200,000,000,000 bytes, and the hash must be exactly 64
            // hex characters.
            if (asset.Bytes < 0L || asset.Bytes > 200_000_000_000L ||
                !Regex.IsMatch(asset.Sha256, "^[A-Fa-f0-9]{64}$")) throw new IOException("项目包素材路径或大小无效。");
            // The entry must exist and its uncompressed length must equal the recorded size.
            if (archiveFile.GetEntry(asset.Entry) is not { } value || value.Length != asset.Bytes)
                throw new IOException("项目包素材不完整。");
        }
        // 505 assets at the maximum size sum to about 1.01e14, which fits in a long.
        long required = archive.Assets.Sum(a => a.Bytes);
        // Requires the total asset size plus a 100,000,000-byte margin to be free on the
        // destination drive.
        if (new DriveInfo(Path.GetPathRoot(destination)!).AvailableFreeSpace < required + 100_000_000L)
            throw new IOException("剩余空间不足以打开项目包。");
        Directory.CreateDirectory(destination);
        // The record is written before extraction, so an interrupted unpack can be resumed in the
        // same folder.
        await File.WriteAllTextAsync(record, symbol, token);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < archive.Assets.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            PackedAsset asset = archive.Assets[i];
            // After the path is resolved, the result must still lie strictly inside the
            // destination. This is a second guard beyond the entry-name checks.
            string target = Path.GetFullPath(Path.Combine(destination, asset.Entry));
            if (!target.StartsWith(destination.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)) throw new IOException("项目包路径超出目标文件夹。");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            progress($"打开素材 {i + 1}/{archive.Assets.Count}");
            // An existing file is kept only if its hash matches, which lets a resumed unpack skip
            // completed files.
            if (File.Exists(target) && await HashAsync(target, token) != asset.Sha256)
                throw new IOException("目标文件已存在且与项目包不一致，请选择其他空文件夹。");
            if (!File.Exists(target))
            {
                // Decompress into a sibling file, verify it, then publish it only whole.
                await using (Stream source = archiveFile.GetEntry(asset.Entry)!.Open())
                await using (FileStream output = new(target + ".partial", FileMode.Create, FileAccess.Write, FileShare.None, 131072, true))
                    await source.CopyToAsync(output, token);
                if (await HashAsync(target + ".partial", token) != asset.Sha256)
                    throw new IOException("项目包素材校验未通过，请重新获取项目包。");
                File.Move(target + ".partial", target);
            }
            // Add cannot collide here, because originals were checked for uniqueness above.
            map.Add(asset.Original, target);
        }
        // requireSame is false, so the extracted copies are re-probed but not compared with their
        // stored info.
        CompositionDocument document = await RelinkAsync(archive.Document, map, false, token);
        string path = Path.Combine(destination, "视频项目.vwbproject");
        await JsonStore.SaveAsync(path, document, token);
        progress("项目已打开，素材保存在所选文件夹。");
        return path;
    }
    /// <summary>
    /// Returns a relinked copy. The original document is never modified.
    /// </summary>
    internal static async Task<CompositionDocument> RelinkAsync(
        CompositionDocument original, IReadOnlyDictionary<string, string> replacements,
        bool requireSame, CancellationToken token)
    {
        original.Validate();
        // A JSON round trip yields a deep copy, so the edits below cannot affect the original.
        CompositionDocument document = JsonSerializer.Deserialize<CompositionDocument>(
            JsonSerializer.Serialize(original, JsonStore.Options), JsonStore.Options)!;
        Transcoder engine = new();
        var infos = new Dictionary<string, VideoInfo>(StringComparer.OrdinalIgnoreCase);
        // Every library item is probed at its replacement path, or at its old path when no
        // replacement is given. With requireSame set, each probe must be Equivalent to the stored
        // info.
        foreach (VideoInfo previous in original.Library)
        {
            string path = replacements.TryGetValue(previous.Path, out string? replacement)
                ? Path.GetFullPath(replacement) : previous.Path;
            VideoInfo current = await engine.ProbeAsync(path, token);
            if (requireSame && !Equivalent(previous, current))
                throw new IOException("找回的素材与原项目不匹配：" + Path.GetFileName(previous.Path));
            // Results are keyed by the old path, which is the key clips use as their source.
            infos[previous.Path] = current;
        }
        foreach (CompositionTrack track in document.Project.Tracks)
            for (int i = 0; i < track.Clips.Count; i++)
            {
                CompositionClip clip = track.Clips[i];
                // A clip whose source is not a library path would throw KeyNotFoundException here.
                VideoInfo replacement = infos[clip.Source];
                track.Clips[i] = clip with { Source = replacement.Path, Info = replacement };
            }
        // If two old paths now point to one file, it is listed once.
        document.Library = infos.Values.DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
        document.Project.DubbingTask = "";
        foreach (MaterialRight right in document.Project.Rights)
        {
            // Rights and watermark paths are swapped verbatim, without the full-path normalization
            // applied to library items.
            if (replacements.TryGetValue(right.Source, out string? sourcePath)) right.Source = sourcePath;
            if (replacements.TryGetValue(right.Evidence, out string? evidence)) right.Evidence = evidence;
        }
        foreach (CompositionTrack track in document.Project.Tracks)
            if (track.Watermark is { } mark && replacements.TryGetValue(mark.Image, out string? image))
                mark.Image = image;
        if (document.Project.Cover is { } cover)
        {
            string Remap(string path) => replacements.TryGetValue(path, out string? value) ? value : path;
            cover.File = Remap(cover.File);
            cover.Design.Photo = Remap(cover.Design.Photo);
            cover.Design.PhotoOrigin = Remap(cover.Design.PhotoOrigin);
            // After remapping, the cover must exist and match its stored MD5.
            if (!File.Exists(cover.File) || await Transcoder.Md5Async(cover.File, token) != cover.Md5)
                throw new IOException("封面无法读取或已变化，请找回原封面。");
        }
        // The rebuilt document is validated again before it is returned.
        document.Validate();
        return document;
    }
    /// <summary>
    /// Kind, byte count, dimensions and audio-track count must be equal, and durations must differ
    /// by less than 0.05. For example, 10.00 against 10.04 matches but 10.00 against 10.06 does
    /// not.
    /// </summary>
    internal static bool Equivalent(VideoInfo previous, VideoInfo current)
        => previous.Kind == current.Kind && previous.Bytes == current.Bytes &&
           previous.Width == current.Width && previous.Height == current.Height &&
           Math.Abs(previous.Duration - current.Duration) < 0.05 && previous.AudioTracks == current.AudioTracks;
    internal static async Task FindAsync(CompositionDocument document, IList<RelinkRow> rows,
        string root, Action<string> progress, CancellationToken token)
    {
        // Recurses through subfolders, skipping inaccessible folders and reparse points.
        var options = new EnumerationOptions
        { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        var candidates = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        int count = 0;
        // The candidate index is built off the calling thread and read only after the await.
        await Task.Run(() =>
        {
            foreach (string file in Directory.EnumerateFiles(root, "*", options))
            {
                token.ThrowIfCancellationRequested();
                // Stops after 100,000 files so a very broad root fails quickly.
                if (++count > 100_000) throw new IOException("文件夹内容过多，请选择更具体的素材文件夹。");
                string name = Path.GetFileName(file);
                if (!candidates.TryGetValue(name, out var list)) candidates[name] = list = [];
                list.Add(file);
            }
        }, token);
        Transcoder engine = new();
        foreach (RelinkRow row in rows)
        {
            token.ThrowIfCancellationRequested();
            // A row whose original file still exists is resolved to itself without searching.
            if (File.Exists(row.Original)) { row.Replacement = row.Original; row.State = "原素材可用"; continue; }
            progress("查找 " + Path.GetFileName(row.Original));
            // Lookup uses exact ordinal path equality. A row with no library entry, such as
            // evidence or a cover, matches any file with the same name.
            VideoInfo? previous = document.Library.FirstOrDefault(i => i.Path == row.Original);
            var matching = new List<string>();
            foreach (string candidate in candidates.GetValueOrDefault(Path.GetFileName(row.Original)) ?? [])
            {
                try
                {
                    // The cheap size test runs before the probe. Candidates that fail with
                    // IOException are skipped.
                    if (previous is null || (new FileInfo(candidate).Length == previous.Bytes &&
                        Equivalent(previous, await engine.ProbeAsync(candidate, token)))) matching.Add(candidate);
                }
                catch (IOException) { continue; }
            }
            // Only a single match is filled in automatically. Zero or several matches leave the
            // replacement empty.
            row.Replacement = matching.Count == 1 ? matching[0] : "";
            row.State = matching.Count == 1 ? "找到匹配素材" : matching.Count > 1 ? "有多个候选，请手动选择" : "未找到，请手动选择";
        }
    }
}
