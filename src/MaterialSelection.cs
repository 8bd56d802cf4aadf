/*
 * Keeps a session of at most 60 video or image files that the user reviews for duplicates before
 * handing them on. Each run follows one order. ImportAsync probes and adds files. ScanAsync probes
 * and hashes them and builds a duplicate report. The user confirms the keep choices. ExportAsync
 * or HandoffAsync then runs ValidateAsync and writes its output. The Complete and Confirmed flags
 * carry that order. Import and scan clear both. Only a finished scan sets Complete. ValidateAsync
 * needs both set and compares stored hashes, so any file changed since the scan forces a rescan.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

/// <summary>
/// One candidate file; Keep starts true, State starts "待检查", and Hash is only filled by a
/// successful scan.
/// </summary>
internal sealed class MaterialSelectionItem
{
    public VideoInfo Info { get; set; } = null!;
    public string Hash { get; set; } = "";
    public bool Keep { get; set; } = true;
    public string State { get; set; } = "待检查";
    public string Reason { get; set; } = "";
}

internal sealed class MaterialSelectionSession
{
    public List<MaterialSelectionItem> Items { get; set; } = [];
    public DuplicateReport Report { get; set; } = new();
    public List<string> RejectedPairs { get; set; } = [];
    public bool Complete { get; set; }
    public bool Confirmed { get; set; }
    public string ExportFolder { get; set; } = "";
}

internal static class MaterialSelection
{
    /// <summary>
    /// Full paths are sorted case-insensitively before joining, so a pair gives the same key in
    /// either order: "D:\b.mp4" with "C:\a.mp4" yields "C:\a.mp4\nD:\b.mp4".
    /// </summary>
    internal static string PairKey(DuplicatePair pair) =>
        string.Join("\n", new[] { Path.GetFullPath(pair.First), Path.GetFullPath(pair.Second) }.Order(StringComparer.OrdinalIgnoreCase));

    internal static async Task ImportAsync(MaterialSelectionSession session, IEnumerable<string> paths, Action<string> progress, CancellationToken token)
    {
        // Duplicates are dropped within the request and against existing items, comparing full
        // paths without regard to case.
        var requested = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => !session.Items.Any(item => item.Info.Path.Equals(path, StringComparison.OrdinalIgnoreCase))).ToArray();
        // Nothing new means the earlier scan and confirmation stay valid, so the flags are left
        // alone.
        if (requested.Length == 0) return;
        // The limit counts existing plus new items, e.g. 55 held and 6 requested gives 61 and
        // throws before any probe.
        if (requested.Length + session.Items.Count > 60) throw new IOException("一次最多检查60份素材，请分批添加。");
        session.Complete = false;
        session.Confirmed = false;
        session.Report = new();
        foreach (var path in requested)
        {
            token.ThrowIfCancellationRequested();
            progress("读取素材：" + Path.GetFileName(path));
            var info = await new Transcoder().ProbeAsync(path, token);
            // An audio file stops the import, but files added earlier in this call remain in the
            // session.
            if (info.Kind == MediaKind.Audio) throw new IOException("素材净选需要视频或图片：" + Path.GetFileName(path));
            session.Items.Add(new() { Info = info });
        }
    }

    /// <summary>
    /// Probes and hashes every item, then checks the checked, kept items against one another for
    /// duplicates. An item that cannot be read becomes "未完成" and is not kept; an item that reads
    /// again after failing is kept again. Other keep choices stay as the user set them.
    /// </summary>
    internal static async Task ScanAsync(MaterialSelectionSession session, string folder, Action<string> progress, CancellationToken token)
    {
        if (session.Items.Count == 0) throw new IOException("请先添加素材。");
        session.Complete = false;
        session.Confirmed = false;
        session.Report = new();
        foreach (var item in session.Items)
        {
            token.ThrowIfCancellationRequested();
            progress("检查素材：" + Path.GetFileName(item.Info.Path));
            try
            {
                var info = await new Transcoder().ProbeAsync(item.Info.Path, token);
                if (info.Kind == MediaKind.Audio) throw new IOException("素材净选需要视频或图片。");
                // Only an item that failed before has Keep restored; a deliberate exclusion stays.
                if (item.State == "未完成") item.Keep = true;
                item.Info = info;
                // The stored hash is what ValidateAsync later compares to detect an edited or
                // replaced file.
                item.Hash = await ProjectTransport.HashAsync(info.Path, token);
                item.State = "已检查";
                item.Reason = "";
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                item.State = "未完成";
                item.Reason = StudioUserText.Reason(error);
                item.Keep = false;
            }
        }
        var library = session.Items.Where(item => item.Keep && item.State == "已检查").Select(item => item.Info).ToList();
        // With fewer than two kept, checked items there is nothing to compare, so only the count
        // is reported.
        session.Report = library.Count < 2 ? new DuplicateReport { Checked = library.Count }
            : await ExtensionProduction.DuplicatesAsync(new CompositionDocument { Library = library }, Path.Combine(folder, "素材检查"), progress, token);
        token.ThrowIfCancellationRequested();
        session.Complete = true;
        session.Confirmed = false;
    }

    internal static async Task ValidateAsync(MaterialSelectionSession session, CancellationToken token)
    {
        if (!session.Complete || !session.Confirmed) throw new IOException("请先完成检查，并确认已核对候选及保留选择。");
        if (!session.Items.Any(item => item.Keep)) throw new IOException("请至少保留一份素材。");
        // Only scanned items are re-hashed; a missing or changed file clears both flags so the
        // user must scan and confirm again.
        foreach (var item in session.Items.Where(item => item.State == "已检查"))
        {
            token.ThrowIfCancellationRequested();
            var missing = !File.Exists(item.Info.Path);
            if (!missing) missing = await ProjectTransport.HashAsync(item.Info.Path, token) != item.Hash;
            if (missing)
            {
                session.Complete = false;
                session.Confirmed = false;
                throw new IOException("素材已变化，请重新检查：" + Path.GetFileName(item.Info.Path));
            }
        }
        // Failed items leave the scan unkept, but Keep can be set again later, so this rejects
        // such items.
        if (session.Items.Any(item => item.Keep && item.State != "已检查")) throw new IOException("未完成检查的文件不能进入净选清单。");
    }

    internal static CompositionDocument CleanDocument(MaterialSelectionSession session) => new()
    {
        Library = session.Items.Where(item => item.Keep && item.State == "已检查").Select(item => item.Info).ToList()
    };

    internal static async Task<string> ExportAsync(MaterialSelectionSession session, string root, CancellationToken token)
    {
        await ValidateAsync(session, token);
        // A timestamp plus six GUID hex digits keeps two exports started in the same second in
        // separate folders.
        var folder = Path.Combine(root, "净选清单_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(folder);
        // This marker is written first and deleted last, so a folder that still holds it was not
        // fully exported.
        await JsonStore.SaveAsync(Path.Combine(folder, "未完成.json"), new { marker = "正在导出" }, token);
        await JsonStore.SaveAsync(Path.Combine(folder, "人工选择.json"), session, token);
        var rows = new List<string> { "状态,文件路径,SHA256,检查状态,说明" };
        // Every field is quoted, and the encoding writes a UTF-8 byte order mark.
        rows.AddRange(session.Items.Select(item => string.Join(',', new[] { item.Keep ? "保留" : "排除", item.Info.Path, item.Hash, item.State, item.Reason }.Select(Quote))));
        await File.WriteAllLinesAsync(Path.Combine(folder, "净选清单.csv"), rows, new UTF8Encoding(true), token);
        await File.WriteAllLinesAsync(Path.Combine(folder, "保留素材.txt"), session.Items.Where(i => i.Keep).Select(i => i.Info.Path), Encoding.UTF8, token);
        await JsonStore.SaveAsync(Path.Combine(folder, "净选素材.vwbproject"), CleanDocument(session), token);
        // Validating again after the files are written catches a source that changed during export
        // before the completion record exists.
        await ValidateAsync(session, token);
        token.ThrowIfCancellationRequested();
        await JsonStore.SaveAsync(Path.Combine(folder, "完成记录.json"), new
        {
            finished = true,
            kept = session.Items.Count(i => i.Keep),
            excluded = session.Items.Count(i => !i.Keep),
            checkedFiles = session.Items.Count(i => i.State == "已检查"),
            skippedFiles = session.Items.Count(i => i.State != "已检查"),
            session.Report.Pairs,
            rejectedPairs = session.RejectedPairs,
            notice = "本次选定素材的画面候选；原文件未删除。"
        }, token);
        File.Delete(Path.Combine(folder, "未完成.json"));
        session.ExportFolder = folder;
        return folder;
    }

    internal static async Task<(CompositionDocument Document, string Folder)> HandoffAsync(MaterialSelectionSession session, CancellationToken token)
    {
        await ValidateAsync(session, token);
        var document = CleanDocument(session);
        var videos = document.Library.Where(info => info.Kind == MediaKind.Video).ToList();
        // Only kept videos go to the mix; images in the clean document are not used as sources.
        if (videos.Count == 0) throw new IOException("接续视频混剪至少需要一份已保留视频。");
        var options = new VideoMixOptions
        {
            Directories = [new VideoMixDirectory { Name = "净选素材", Sources = videos, Settings = new VideoMixSettings { Mode = "自定义", SubtitleMode = "关闭", MaterialsPerVideo = Math.Min(4, videos.Count) } }]
        };
        options.Validate(true);
        // A new queued utility task supplies the folder, and the request saved there carries the
        // clean document and the serialized options.
        var folder = StudioQueue.New("素材净选接续混剪", "utility").Folder;
        await JsonStore.SaveAsync(Path.Combine(folder, "制作任务.json"), new UtilityRequest { Entry = "videomix", Document = document, Options = JsonSerializer.Serialize(options, JsonStore.Options) }, token);
        return (document, folder);
    }

    /// <summary>
    /// Inner quotes are doubled and the value wrapped, so a"b becomes "a""b".
    /// </summary>
    internal static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
}
