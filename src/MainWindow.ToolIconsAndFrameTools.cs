/*
 * Builds the rounded-tile icons for editor tool buttons, keeps every tool button's enabled state
 * and tooltip in step with the editor state, and applies frame (crop and offset) changes to the
 * current clip. CreateIosToolIcon draws a dark tile and lets a callback draw the symbol on top,
 * while ColorToolIcon picks a gradient from keywords in the feature name and redraws the symbol in
 * white through LightSymbol. UpdateToolDetails reads the shared fields composition, jobs,
 * trackSegments and the idle flags. Frame edits are routed by mode: a composition goes to
 * composition clip edits, track segments go to ApplyTrackEdit, and otherwise ApplyEdit changes the
 * editing job's ranges.
 */
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
namespace VideoWorkbench;
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Two L-shaped paths with rounded inner corners form crop marks on the 128-unit tile, and a
    /// lighter diagonal stroke runs between them.
    /// </summary>
    private static ImageSource CreateCropThumbnail() => CreateIosToolIcon(canvas =>
    {
        var pen = ToolIconPen();
        canvas.DrawGeometry(null, pen, Geometry.Parse("M41,28 L41,80 Q41,87 48,87 L101,87 M28,41 L80,41 Q87,41 87,48 L87,101"));
        canvas.DrawLine(new Pen(ColorBrush("#DCE4E4"), 4) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, new(54, 73), new(73, 54));
    });
    /// <summary>
    /// With no brush given, the stroke is near-white, and round caps and joins keep thin symbol
    /// paths smooth at small sizes.
    /// </summary>
    private static Pen ToolIconPen(Brush? brush = null, double thickness = 3.4) => new(brush ?? ColorBrush("#F7FAFC"), thickness) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
    private static ImageSource ColorToolIcon(DrawingGroup symbol, string feature)
    {
        // Switch arms are tested in order, so the first matching keyword group wins: a feature
        // containing both "人物" and "字幕" gets the first pair, not the subtitle pair; no match falls
        // to the last pair.
        var (top, bottom) = feature switch
        {
            _ when Has("人物", "换人", "跟随", "混剪") => ("#31A99E", "#16776F"),
            _ when Has("配音", "人声", "角色", "音乐", "节奏", "口型", "解说", "语义", "音量", "录音", "波形") => ("#9573DE", "#674BB3"),
            _ when Has("封面", "水印", "画面", "动画", "素材") => ("#CF789A", "#A14D79"),
            _ when Has("项目", "工程", "版本", "发布", "模板", "账号", "平台") => ("#D29354", "#A46732"),
            _ when Has("字幕", "文字", "裁剪", "镜头", "对齐", "转码", "编排") => ("#5989E8", "#365DBD"),
            _ => ("#7A92B9", "#536A91")
        };
        var background = new DrawingGroup();
        using (var canvas = background.Open())
        {
            // The gradient runs from top to bottom along a slightly slanted axis, (0,0) to
            // (0.55,1) in brush-relative units.
            var mesh = new LinearGradientBrush((Color)ColorConverter.ConvertFromString(top), (Color)ColorConverter.ConvertFromString(bottom), new Point(0, 0), new Point(0.55, 1));
            // The tile is inset by 1 inside the 128 square so the faint white outline (alpha 45)
            // is not clipped.
            canvas.DrawRoundedRectangle(mesh, new Pen(new SolidColorBrush(Color.FromArgb(45, 255, 255, 255)), 1.4), new(1, 1, 126, 126), 26, 26);
            // A translucent white sheen on top fades to transparent by 80% of the height.
            canvas.DrawRoundedRectangle(new LinearGradientBrush(Color.FromArgb(18, 255, 255, 255), Colors.Transparent, new(0, 0), new(0, 0.8)), null, new(2, 2, 124, 124), 25, 25);
            // The first child of symbol is skipped and the rest are drawn as white copies, so a
            // group with one child or none yields only the tinted tile.
            foreach (var drawing in symbol.Children.Skip(1)) canvas.DrawDrawing(LightSymbol(drawing));
        }
        // Freezing makes the drawing and image immutable, so they can be shared between buttons
        // and threads.
        background.Freeze();
        var icon = new DrawingImage(background);
        icon.Freeze();
        return icon;
        // Local function using ordinal substring matching against the captured feature text.
        bool Has(params string[] items) => items.Any(feature.Contains);
    }
    /// <summary>
    /// Works on a CloneCurrentValue copy so the caller's symbol, frozen or not, is never changed.
    /// GeometryDrawing pens and brushes become white, groups are recoloured child by child through
    /// recursion, and any other drawing type is returned as an unchanged copy.
    /// </summary>
    private static Drawing LightSymbol(Drawing source)
    {
        var clone = source.CloneCurrentValue();
        switch (clone)
        {
            case GeometryDrawing geometry:
                // Only existing pens and brushes are replaced, so a stroke-only path stays
                // unfilled.
                if (geometry.Pen != null) geometry.Pen.Brush = Brushes.White;
                if (geometry.Brush != null) geometry.Brush = Brushes.White;
                break;
            case DrawingGroup group:
                for (var i = 0; i < group.Children.Count; i++) group.Children[i] = LightSymbol(group.Children[i]);
                break;
        }
        return clone;
    }
    private static ImageSource CreateIosToolIcon(Action<DrawingContext> drawSymbol)
    {
        var image = new DrawingGroup();
        using (var canvas = image.Open())
        {
            canvas.DrawRoundedRectangle(ColorBrush("#292E2D"), new Pen(ColorBrush("#45504D"), 1.4), new(1, 1, 126, 126), 24, 24);
            // The symbol is drawn after the tile so it sits on top, before the group is frozen.
            drawSymbol(canvas);
        }
        image.Freeze();
        var source = new DrawingImage(image);
        source.Freeze();
        return source;
    }
    /// <summary>
    /// Recomputes every tool's enabled state from scratch. RestoreToolHints runs first, and
    /// ExplainUnavailableTools runs last so it sees the final enabled states and tooltips.
    /// </summary>
    private void UpdateToolDetails()
    {
        RestoreToolHints();
        var idle = EditorOperationIdle && !UtilityWorkspacesStopping;
        // With a composition, any clip counts. Otherwise jobs must exist and, in the track
        // workspace, at least one segment: 3 jobs with the track workspace active and 0 segments
        // gives false.
        var hasClips = composition != null ? composition.Clips.Any() : jobs.Count > 0 && (!trackWorkspaceActive || trackSegments.Count > 0);
        // Three names need only idle, the rest need EditUnlocked, then each name adds its own
        // media requirement; unlisted names add none.
        foreach (var (name, button) in experienceTools) button.IsEnabled = (name is "音量统一" or "包装模板" or "曲线变速" ? idle : EditUnlocked) && name switch
        {
            "手机兼容" => jobs.Any(j => j.Info?.Kind == MediaKind.Video),
            "智能构图" or "曲线变速" => composition?.Clips.Any(item => item.Info.Kind == MediaKind.Video) == true,
            "音量统一" => composition?.Clips.Any(item => item.Info.AudioTracks > 0) == true,
            "包装模板" => composition?.Clips.Any() == true,
            _ => true
        };
        // Three names gate on idle; "批量制作" is the one productivity tool that needs no clips.
        foreach (var (name, button) in productivityTools) button.IsEnabled = (name is "局部重做" or "口播精简" or "字幕动效" ? idle : EditUnlocked) &&
            (name == "批量制作" || hasClips);
        // "一键创作" also opens with no clips as long as any video job exists.
        foreach (var (name, button) in studioTools) button.IsEnabled = EditUnlocked && (name == "一键创作" ? hasClips || jobs.Any(j => j.Info?.Kind == MediaKind.Video) : hasClips);
        foreach (var (name, button) in utilityTools)
        {
            // Listed names need only idle, "search" needs a video or audio job, and the others
            // need clips. "character" also needs a video clip in a composition, so without one it
            // stays disabled.
            button.IsEnabled = idle && (name is "watermarkremove" or "smartmix" or "videomix" or "dramamix" or "effects" or "cleanup" or "categorymix" or "textrewrite" or "contentextract" or "duplicates" or "guide" or "brand" or "proxy" or "transport" || (name == "search" && jobs.Any(j => j.Info?.Kind is MediaKind.Video or MediaKind.Audio)) || hasClips) &&
                (name != "character" || composition?.Clips.Any(item => item.Info.Kind == MediaKind.Video) == true);
        }
        // Transcoding ignores EditUnlocked and instead requires no current item, no pending
        // primary work and no logout or exit in progress.
        transcodeTool.IsEnabled = hasClips && current == null && !primaryPending && !loggingOut && !exiting;
        // Outside a composition any clips allow cropping; inside one, at least one clip must be
        // video.
        cropTool.IsEnabled = hasClips && EditUnlocked && (composition == null || composition.Clips.Any(c => c.Info.Kind == MediaKind.Video));
        creativeTool.IsEnabled = hasClips && EditUnlocked;
        creativeTool.ToolTip = "裁边、画幅偏移、变速、动态批注与典名AI原创画面、口播";
        // 封面制作不依赖工程时间轴，因此空白编辑器仍可打开。
        coverTool.IsEnabled = EditUnlocked;
        coverTool.ToolTip = "上传自己的照片或制作全新图文封面，重写标题，选择字体与配色，导出封面PNG。";
        workflowTool.IsEnabled = hasClips && EditUnlocked;
        workflowTool.ToolTip = "镜头检测、可编辑字幕、重点高亮、补充画面、编排模板和批量版本。";
        foreach (var button in workflowShortcuts.Values) button.IsEnabled = hasClips && EditUnlocked;
        foreach (var button in advancedShortcuts.Values) button.IsEnabled = hasClips && EditUnlocked;
        dubbingTool.IsEnabled = hasClips && EditUnlocked;
        dubbingTool.ToolTip = "修改文字、选择声音、替换配音；支持逐句试听、录音和声音克隆。";
        semanticTool.IsEnabled = hasClips && EditUnlocked;
        semanticTool.ToolTip = "重排叙事、删减冗余、补充有依据的独立观点，生成新配音并加入多轨道。";
        // One of three texts is chosen, in order: composition, track segments, then batch editing.
        cropTool.ToolTip = composition != null ? "裁剪多轨道中的视频，图片和音频的时间位置保留。" : trackSegments.Count > 0 ? "裁掉轨道素材片头、片尾各至少3秒，中间每分钟裁掉1–2秒。" : "批量设置素材片头、片尾和中间定时裁剪，应用后可在时间轴检查。";
        transcodeTool.ToolTip = "一键或自定义重新转码；自动管理工作文件，完成后回到原轨道继续编辑。";
        ExplainUnavailableTools();
    }
    /// <summary>
    /// The studio is saved first, so the snapshot dialog works on saved state. Completion is
    /// awaited after the modal closes so any remaining work finishes before returning.
    /// </summary>
    private async Task OpenEngineeringSnapshotAsync()
    {
        if (!EditUnlocked) throw new IOException("请先暂停当前处理，再记录工程快照。");
        await SaveStudioAsync("工程快照前", true);
        var dialog = new EngineeringSnapshotDialog(StudioDocument()) { Owner = this };
        dialog.ShowDialog();
        await dialog.Completion;
    }
    /// <summary>
    /// symbol is path markup for Geometry.Parse, and bad markup throws. A repeated name makes the
    /// dictionary Add throw, so tool names must be unique.
    /// </summary>
    private void AddExperienceTool(Panel parent, string name, string symbol, Func<Task> action)
    {
        var button = new Button
        {
            Style = (Style)Resources["ToolThumbnailButton"], Content = name, Width = 60, Height = 60, Margin = new(0, 0, 6, 6),
            Tag = CreateIosToolIcon(c => c.DrawGeometry(null, ToolIconPen(), Geometry.Parse(symbol)))
        };
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        RegisterEditorTool(button, action);
        experienceTools.Add(name, button);
        parent.Children.Add(button);
    }
    private async Task OpenPhoneCompatibilityAsync()
    {
        if (!EditUnlocked) throw new IOException("请先等待当前操作结束。");
        // Video jobs selected in either list are used; with none selected, every video job is
        // taken.
        var selected = jobs.Where(j => j.Info?.Kind == MediaKind.Video && (mediaLibrary.SelectedItems.Contains(j) || sourceGrid.SelectedItems.Contains(j))).ToArray();
        if (selected.Length == 0) selected = jobs.Where(j => j.Info?.Kind == MediaKind.Video).ToArray();
        if (selected.Length == 0) throw new IOException("请先导入手机视频。");
        var dialog = new PhoneCompatibilityDialog(selected.Select(j => j.Info!).ToArray()) { Owner = this };
        ShowStudioTool(dialog);
        await dialog.Completion;
        if (dialog.Results.Count == 0) return;
        foreach (var job in selected)
            if (dialog.Results.TryGetValue(job.Source, out var converted) && converted.Path != job.Source)
            {
                job.OriginalSource = job.Source;
                // An existing display name is kept, so the list still shows the name from before
                // conversion.
                job.DisplayName ??= job.File;
                // Clearing Filmstrip and queuing a new thumbnail make the job's previews come from
                // the converted file.
                job.Source = converted.Path; job.Info = converted; job.Filmstrip = null;
                QueueImportThumbnail(job, false);
            }
        // Composition clips are rewritten only when at least one result really changed its path.
        if (composition != null && dialog.Results.Any(p => p.Key != p.Value.Path))
            ApplyCompositionEdit(project =>
            {
                foreach (var track in project.Tracks)
                    for (var i = 0; i < track.Clips.Count; i++)
                        if (dialog.Results.TryGetValue(track.Clips[i].Source, out var converted))
                            track.Clips[i] = track.Clips[i] with { Source = converted.Path, Info = converted };
            });
        Replan();
    }
    /// <summary>
    /// Frame in effect for the preview, in priority order: selected composition clip, playing track
    /// segment (when the index is in range), then the range under editCursor. Any missing frame
    /// falls back to the default adjustment.
    /// </summary>
    private FrameAdjustment CurrentFrame => compositionPreviewActive ? SelectedCompositionClip?.Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0) : trackPreviewActive && trackSegments.Count > trackPlayingIndex ? trackSegments[trackPlayingIndex].Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0) : EditingJob == null ? new FrameAdjustment(1, false, 0, 0, 0, 0, 0) : ClipEditing.Ranges(EditingJob)[ClipEditing.At(EditingJob, editCursor).Item1].Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0);
    private void InitializeFrameTools()
    {
        // Media and poster share one layer, wrapped by the full-image and crop surfaces;
        // resizeOverlay is added last so it sits above the crop surface.
        previewImageLayer.Children.Add(media); previewImageLayer.Children.Add(poster);
        previewFullImage.Children.Add(previewImageLayer);
        previewCropSurface.Children.Add(previewFullImage);
        previewFrame.Children.Add(previewCropSurface); previewFrame.Children.Add(resizeOverlay);
        previewFrame.SizeChanged += (_, _) => UpdateFrameVisual();
        // Escape cancels an active frame resize and is marked handled so no other key handler sees
        // it.
        PreviewKeyDown += (_, e) => { if (resizingFrame && e.Key == Key.Escape) { EndResizeFrame(true); e.Handled = true; } };
    }
    private void ChangeFrame(Func<FrameAdjustment, FrameAdjustment> change, int? index = null)
    {
        // 同一组右侧参数既服务一级编辑台，也服务当前选中的时间轴片段。
        // 时间轴状态下用 ApplyTrackEdit 修改，片段的其他参数保持不变。
        if (composition != null)
        {
            // In a composition, index is ignored and the change goes to the selected clip; audio
            // clips are rejected.
            if (CompositionSelection().Item2.Info.Kind == MediaKind.Audio) throw new ArgumentException("音频片段没有画面。");
            ChangeCompositionClip(c => c with { Frame = change(c.Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0)) });
            return;
        }
        if (!EditUnlocked) throw new ArgumentException("请先新建批次，再调整画面。");
        var target = index ?? selectedClip;
        if (trackSegments.Count > 0)
        {
            var previous = trackSegments[target].Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0);
            var after = change(previous);
            after.Validate();
            // An unchanged frame returns early, skipping the track edit and the seek.
            if (previous == after) return;
            ApplyTrackEdit(segments => { segments[target] = segments[target] with { Frame = after }; return segments; });
            if (!trackPreviewActive || trackPlayingIndex != target)
                SafeAsync(() => ShowTrackAtAsync(trackSegments.Take(target).Sum(s => s.Duration), false));
        }
        else
        {
            ApplyEdit(clips =>
            {
                var after = change(clips[target].Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0)); after.Validate();
                clips[target] = clips[target] with { Frame = after }; return clips;
            });
            // If the cursor is outside the edited range, the preview seeks to that range's start
            // so the change is visible.
            if (EditingJob != null && ClipEditing.At(EditingJob, editCursor).Item1 != target)
                SeekEdited(ClipEditing.Ranges(EditingJob).Take(target).Sum(c => c.Duration));
        }
        UpdateFrameVisual();
    }
    private async Task CopyClipAsync()
    {
        // 复制在当前片段之后插入一份，不覆盖任何原有片段。
        if (composition != null)
        {
            await CopyCompositionClipAsync();
            return;
        }
        if (!EditUnlocked) throw new ArgumentException("请先新建批次，再复制片段。");
        // With an empty track, the editing job is placed on it first so there is a segment to
        // copy.
        if (trackSegments.Count == 0) await AddToTrackAsync([EditingJob ?? throw new ArgumentException("请先选择素材。")]);
        ApplyTrackEdit(segments =>
        {
            // The duplicate goes right after the original, and the selection moves onto the copy.
            segments.Insert(selectedClip + 1, segments[selectedClip]);
            selectedClip++;
            return segments;
        });
    }
    private async Task ReverseClipAsync()
    {
        if (composition != null)
        {
            ChangeCompositionClip(c => c with { Reversed = !c.Reversed });
            return;
        }
        if (!EditUnlocked) throw new ArgumentException("请先新建批次，再倒放片段。");
        if (trackSegments.Count == 0) await AddToTrackAsync([EditingJob ?? throw new ArgumentException("请先选择素材。")]);
        ApplyTrackEdit(segments =>
        {
            segments[selectedClip] = segments[selectedClip] with { Reversed = !segments[selectedClip].Reversed };
            return segments;
        });
        // The preview jumps to the start of the reversed segment so it plays in its new direction.
        await ShowTrackAtAsync(trackSegments.Take(selectedClip).Sum(s => s.Duration), false);
    }
    private Task CropFrameAsync()
    {
        if (composition != null)
            return CropCompositionFrameAsync();
        if (!EditUnlocked) throw new ArgumentException("请先新建批次，再裁剪画面。");
        // With segments, the selected segment's media is used; otherwise the editing job's, and
        // with no editing job it throws.
        var info = trackSegments.Count > 0 ? trackSegments[selectedClip].Info : EditingJob?.Info ?? throw new ArgumentException("请先选择素材。");
        var frame = trackSegments.Count > 0 ? trackSegments[selectedClip].Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0) : ClipEditing.Ranges(EditingJob)[selectedClip].Frame ?? new FrameAdjustment(1, false, 0, 0, 0, 0, 0);
        // Captured before the dialog so the result goes to the clip that was selected when it
        // opened.
        var target = selectedClip;
        media.Pause(); previewPlaying = false; previewPendingPlay = false; play.Content = "▶";
        // The thumbnail comes from the first job whose source matches the clip's path, or none.
        var dialog = new FrameCropDialog(frame, info.DisplayAspect, jobs.FirstOrDefault(j => j.Source == info.Path)?.Thumbnail) { Owner = this };
        activeFrameCropDialog = dialog;
        // The license timer is paused while the modal is open and restarted in finally unless
        // diagnostic mode, logout or exit is active.
        licenseTimer.Stop();
        try
        {
            // The result is applied only when confirmed and non-null, and only if no logout or
            // exit began meanwhile.
            if (dialog.ShowDialog() == true && dialog.Result != null && !loggingOut && !exiting)
                ChangeFrame(_ => dialog.Result, target);
        }
        finally
        {
            activeFrameCropDialog = null;
            if (!diagnostic && !loggingOut && !exiting) licenseTimer.Start();
        }
        // Everything above runs synchronously through the modal dialog, so an already-completed
        // task is returned.
        return Task.CompletedTask;
    }
}
