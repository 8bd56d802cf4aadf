/*
 * Brings source videos into the batch and picks the extra media used by the plan: music, a blend
 * source, overlays and watermark images. File and folder imports both end in ImportAsync, which
 * reads the current options, drops paths that are repeated or already added, enforces the
 * 100-video limit, and runs the import as a background operation that appends rows and saves the
 * options. Thumbnails are then loaded two at a time. The pickers probe each chosen file and reject
 * unsuitable ones before storing it in the fields that ReadOptions later collects.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal sealed partial class EffectBatchDialog
{
    private async Task AddFilesAsync()
    {
        Microsoft.Win32.OpenFileDialog dialog = new() { Title = "添加要处理的视频", Filter = VideoFilter, Multiselect = true };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        await ImportAsync(dialog.FileNames);
    }

    /// <summary>
    /// Searches the chosen folder and its subfolders for video files.
    /// </summary>
    private async Task AddFolderAsync()
    {
        Microsoft.Win32.OpenFolderDialog choose = new() { Title = "选择视频素材目录" };
        if (choose.ShowDialog(DialogOwner) != true) return;
        // Enumeration runs on the thread pool. It skips reparse points and inaccessible folders
        // and keeps visual extensions that aren't image extensions. Take(101) stops the scan early
        // but still finds one more than the limit, so the over-100 check in ImportAsync can
        // trigger.
        string[] files = await Task.Run(() => Directory.EnumerateFiles(
                choose.FolderName, "*", new EnumerationOptions
                { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
            .Where(path => MediaFileTypes.Visual.Contains(Path.GetExtension(path))
                && !MediaFileTypes.Images.Contains(Path.GetExtension(path)))
            .Take(101).ToArray(), uiLifetime.Token);
        await ImportAsync(files);
    }

    private async Task ImportAsync(string[] files)
    {
        RequireWindowIdle();
        // Reading the options here saves pending edits and fails on invalid fields before any file
        // is imported; sources aren't required yet.
        ReadOptions(false);
        // Paths are made absolute, deduplicated case-insensitively, and filtered against existing
        // rows. With 98 sources, 3 new paths give 101 and throw; if all are already present, only
        // a message is shown.
        files = files.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(path => sources.All(row => !row.Info.Path.Equals(path, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (files.Length + sources.Count > 100) throw new IOException("每批最多100个不同视频，请分批添加。");
        if (files.Length == 0) { Message.Text = "所选视频已在素材列表中。"; return; }
        EffectBatchImportResult imported = null;
        // Begin runs the lambda as the window's background operation, and Completion is awaited
        // afterwards. imported stays null unless the ImportAsync call returns, so the summary
        // lines below are skipped after a failure.
        Begin(options, async token =>
        {
            imported = await EffectBatchProduction.ImportAsync(files, Progress, token);
            foreach (VideoInfo info in imported.Sources) sources.Add(new EffectSourceRow { Info = info });
            options.Sources = sources.Select(row => row.Info).ToList();
            await PersistOptionsAsync(options, token);
        });
        await Completion;
        // The window may have closed during the import, and Closed cancels uiLifetime, so the UI
        // is left alone from here.
        if (uiLifetime.IsCancellationRequested) return;
        if (imported != null)
        {
            issueGrid.ItemsSource = imported.Issues;
            Message.Text = $"已添加 {imported.Sources.Count} 个视频" + (imported.Issues.Count > 0
                ? $"，{imported.Issues.Count} 项需要检查。" : "。");
        }
        sourceGrid.SelectedIndex = sources.Count > 0 ? 0 : -1;
        UpdateSourceHint();
        await LoadThumbnailsAsync();
        UpdateSelectedResult();
    }

    /// <summary>
    /// At most two thumbnails are read at once, and rows that already have one are skipped. One
    /// file's failure is only traced, so the others still load. A cancelled wait on the gate throws
    /// out of WhenAll.
    /// </summary>
    private async Task LoadThumbnailsAsync()
    {
        using SemaphoreSlim gate = new(2);
        await Task.WhenAll(sources.Where(row => row.Thumbnail == null).ToArray().Select(async row =>
        {
            await gate.WaitAsync(uiLifetime.Token);
            try { row.Thumbnail = await MediaAssets.ThumbnailAsync(row.Info, uiLifetime.Token); }
            catch (OperationCanceledException) { }
            catch (Exception e) { Trace.TraceWarning("效果处理缩略图：{0}", e); }
            finally { gate.Release(); }
        }));
    }

    private void UpdateSourceHint()
        => sourceHint.Text = $"已添加 {sources.Count} 个视频 · 点击素材查看名称、时长和实际画面。";

    private VideoInfo SelectedSource()
        => (sourceGrid.SelectedItem as EffectSourceRow)?.Info ?? throw new IOException("请先选择一个视频素材。");

    /// <summary>
    /// Returns null when the dialog is cancelled. Otherwise it probes the file and rejects
    /// audio-only or HDR media.
    /// </summary>
    private async Task<VideoInfo> PickVisualAsync(string title, string filter = null)
    {
        Microsoft.Win32.OpenFileDialog dialog = new() { Title = title, Filter = filter ?? MediaFileTypes.VisualFilter };
        if (dialog.ShowDialog(DialogOwner) != true) return null;
        VideoInfo info = await new Transcoder().ProbeAsync(dialog.FileName, uiLifetime.Token);
        if (info.Kind == MediaKind.Audio || info.Hdr) throw new IOException("请选择可用的普通图片或视频；特殊画面请先重新转码。");
        return info;
    }

    private async Task PickMusicAsync()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "选择背景音乐",
            Filter = "声音文件|" + string.Join(';', MediaFileTypes.Audio.Select(extension => "*" + extension))
        };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        VideoInfo info = await new Transcoder().ProbeAsync(dialog.FileName, uiLifetime.Token);
        // Music must have at least one audio track; the field is set only after that check passes.
        if (info.AudioTracks < 1) throw new IOException("所选文件没有可用声音。");
        musicSource = info;
        paths["music"].Text = info.Path;
    }

    private async Task PickBlendAsync()
    {
        VideoInfo source = await PickVisualAsync("选择用于混合的画面");
        if (source == null) return;
        blendSource = source;
        paths["blendSource"].Text = source.Path;
    }

    /// <summary>
    /// The editor is saved and the limit of four checked before the file dialog opens. The new
    /// overlay is validated before it joins the list.
    /// </summary>
    private async Task AddOverlayAsync()
    {
        SaveOverlayEditor();
        if (overlays.Count >= 4) throw new IOException("每个方案最多4个叠加画面。");
        string kind = overlayKind.SelectedItem as string ?? "画中画";
        // "贴画" allows only images, "视频水印" allows only videos (VideoFilter), and any other kind
        // allows all visual media.
        string filter = kind == "贴画" ? "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp" :
            kind == "视频水印" ? VideoFilter : MediaFileTypes.VisualFilter;
        VideoInfo source = await PickVisualAsync("添加" + kind, filter);
        if (source == null) return;
        EffectBatchOverlay overlay = new() { Kind = kind, Source = source };
        overlay.Validate();
        EffectOverlayRow row = new() { Value = overlay };
        overlays.Add(row);
        overlayList.SelectedItem = row;
    }

    private async Task ReplaceOverlayAsync()
    {
        EffectOverlayRow row = editingOverlay ?? throw new IOException("请先选择一个叠加画面。");
        SaveOverlayEditor();
        string filter = row.Value.Kind == "贴画" ? "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp" :
            row.Value.Kind == "视频水印" ? VideoFilter : MediaFileTypes.VisualFilter;
        VideoInfo source = await PickVisualAsync("更换叠加画面", filter);
        if (source == null) return;
        row.Value.Source = source;
        row.Value.Validate();
        paths["overlaySource"].Text = source.Path;
        // Items.Refresh redraws the list so it shows the new source.
        overlayList.Items.Refresh();
    }

    private async Task<string> PickWatermarkImageAsync()
    {
        Microsoft.Win32.OpenFileDialog choose = new()
        { Title = "选择水印图片", Filter = "图片文件|*.png;*.jpg;*.jpeg;*.webp;*.bmp" };
        if (choose.ShowDialog(DialogOwner) != true) return null;
        // ReadImage runs on the thread pool only to prove the image can be read; its result is
        // discarded, and any exception reaches the caller.
        await Task.Run(() => WatermarkProduction.ReadImage(choose.FileName), uiLifetime.Token);
        return choose.FileName;
    }

    private async Task AddImageWatermarkAsync()
    {
        SaveWatermarkEditor();
        if (watermarks.Count >= 4) throw new IOException("每个方案最多4个文字或图片水印。");
        string file = await PickWatermarkImageAsync();
        if (file == null) return;
        EffectWatermarkRow row = new() { Value = new WatermarkOptions { Kind = "图片", Image = file } };
        watermarks.Add(row);
        watermarkList.SelectedItem = row;
    }

    private async Task ReplaceWatermarkImageAsync()
    {
        EffectWatermarkRow row = editingWatermark ?? throw new IOException("请先选择一个水印。");
        string file = await PickWatermarkImageAsync();
        if (file == null) return;
        row.Value.Image = file;
        row.Value.Kind = "图片";
        paths["watermarkImage"].Text = file;
        // The kind box is switched to "图片" as well, so the next SaveWatermarkEditor doesn't write
        // the old kind back over the row.
        watermarkKind.SelectedItem = "图片";
        watermarkList.Items.Refresh();
    }
}
