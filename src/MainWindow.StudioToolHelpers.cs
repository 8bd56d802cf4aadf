using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Path = System.IO.Path;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private readonly Dictionary<string, AudioPeaks> waveformPeaks = [];
    private readonly HashSet<string> waveformRequests = [];

    private static string ClockText(double seconds) => TimelineClock(seconds);

    /// <summary>The current editor state as a document, for the tools that work on a copy.</summary>
    private CompositionDocument StudioDocument() =>
        StudioStorage.Document(composition ?? new CompositionProject(), settings.AspectRatio, editCursor,
            jobs.Where(j => j.Info is not null).Select(j => j.Info!));

    /// <summary>
    /// Shows a tool modally over the editor. The license timer pauses while it is open and starts
    /// again afterwards unless the app is in diagnostic mode, logging out or exiting.
    /// </summary>
    private bool? ShowStudioTool(Window dialog)
    {
        if (dialog.Owner is null) dialog.Owner = this;
        var previous = activeStudioDialog;
        activeStudioDialog = dialog;
        licenseTimer.Stop();
        try { return dialog.ShowDialog(); }
        finally
        {
            activeStudioDialog = previous;
            if (!diagnostic && !loggingOut && !exiting) licenseTimer.Start();
        }
    }

    private Task ApplyPreparedCompositionAsync(CompositionProject result, Guid? selectedTrack, string success) =>
        ApplyBeginnerPreviewAsync(result, selectedTrack, success);

    private void ApplyCover(CoverAsset asset)
    {
        ApplyCompositionEdit(p => p.Cover = asset);
        status.Text = "项目封面已更新，可撤销。";
    }

    private void RegisterEditorTool(Button button, Func<Task> open)
    {
        guidedTools[(string)button.Content] = new GuidedTool(button, open);
        button.Click += async (_, _) => await SafeAsync(open);
    }

    private Task OpenHomeCardAsync(WorkflowToolSpec spec) => RunWorkflowToolAsync(spec);
    private Task RunGuidedToolAsync(string name) => OpenOnboardingToolAsync(name);
    private Task OpenSoundToolAsync(SoundToolSpec spec) => MenuExtraAsync(spec.Key);
    private void ShowSoundToolPack() => menuWorkbench?.ShowSoundOverview();
    private Task ExportAsync() => RunExportCommandAsync(false);
    private Task OpenCoverAsync() => EditCoverAsync();

    private Task OpenTornerexSettingsAsync()
    {
        var dialog = new TornerexSettingsDialog(openStorage: StorageAsync) { Owner = this };
        activeSettingsDialog = dialog;
        try { ShowStudioTool(dialog); }
        finally { activeSettingsDialog = null; }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds the timeline input in a progress dialog; null means the user stopped it.
    /// </summary>
    private async Task<CompositionDocument?> PrepareStandaloneInputAsync(CompositionDocument document)
    {
        var dialog = new TimelineInputDialog(document) { Owner = this };
        var accepted = ShowStudioTool(dialog) == true;
        await dialog.Completion;
        return accepted ? dialog.Result : null;
    }

    private async Task OpenBatchCreationAsync(string? file = null)
    {
        var dialog = new BatchCreationDialog(file) { Owner = this };
        ShowStudioTool(dialog);
        await dialog.Completion;
    }

    private async Task OpenCreativeAsync()
    {
        if (!EditUnlocked) throw new ArgumentException("请先继续编辑，再进行画面改编。");
        IEnumerable<TrackSegment> sources = trackSegments.Count > 0 ? trackSegments.ToList()
            : (composition?.Clips ?? []).Where(c => c.Info.Kind == MediaKind.Video)
                .Select(c => new TrackSegment(c.Source, c.Info, c.Start, c.End, c.Muted, c.Frame, c.Reversed)).ToList();
        var dialog = new CreativeDialog(sources) { Owner = this };
        activeCreativeDialog = dialog;
        bool? shown;
        try { shown = ShowStudioTool(dialog); await dialog.Completion; }
        finally { activeCreativeDialog = null; }
        // The result is a finished video: it joins the library and replaces the timeline, which
        // stays undoable.
        if (shown != true || dialog.Result.Length == 0 || !EditUnlocked || exiting || loggingOut) return;
        await AddPathsAsync([dialog.Result]);
        var job = jobs.FirstOrDefault(j => isDialogResult(j, dialog) && j.Info is not null);
        if (job is null) return;
        if (composition is null) { await WorkAsync(token => showCreativeResultAsync(job, token), "画面改编"); return; }
        ApplyCompositionEdit(p => resetCompositionToCreativeResult(p, job));
        SetCanvasRatio("source");
        status.Text = "画面改编成品已加入主轨道 · 可预览、撤销或导出";
    }

    private async Task OpenDubbingAsync()
    {
        if (!EditUnlocked) throw new ArgumentException("请先继续编辑，再替换配音。");
        ActivateComposition();
        composition!.Validate(false);
        await SaveStudioAsync("替换配音前", true);
        // A resumed task keeps working in its own folder.
        var folder = PendingStudioRestore is { Length: > 0 } restoring
            ? Path.GetDirectoryName(Path.GetFullPath(restoring))!
            : StudioQueue.New("替换配音", "dubbing").Folder;
        var dialog = new DubbingDialog(composition, null, folder, null, null) { Owner = this };
        activeDubbingDialog = dialog;
        bool? shown;
        try { shown = ShowStudioTool(dialog); if (dialog.Completion is { } running) await running; }
        finally { activeDubbingDialog = null; }
        if (shown == true && dialog.Result is not null && EditUnlocked && !exiting && !loggingOut)
            await ApplyPreparedCompositionAsync(dialog.Result, dialog.Result.DubbingTracks.FirstOrDefault(),
                "配音已替换 · 原声轨道静音保留 · 可撤销");
    }

    private async Task OpenSemanticAsync()
    {
        if (!EditUnlocked) throw new ArgumentException("请先继续编辑，再进行短剧解说。");
        ActivateComposition();
        composition!.Validate(false);
        await SaveStudioAsync("短剧解说前", true);
        var dialog = new SemanticDialog(composition, settings.AspectRatio) { Owner = this };
        activeSemanticDialog = dialog;
        bool? shown;
        try { shown = ShowStudioTool(dialog); await dialog.Completion; }
        finally { activeSemanticDialog = null; }
        if (shown == true && dialog.Result is not null && EditUnlocked && !exiting && !loggingOut)
            await ApplyPreparedCompositionAsync(dialog.Result, compositionSelectedTrack, "解说已应用 · 镜头与字幕保持可编辑 · 可撤销");
    }

    private async Task OpenAdvancedAsync(AdvancedEntry entry, bool reframe)
    {
        if (!EditUnlocked) throw new ArgumentException("请先继续编辑，再使用本机处理。");
        ActivateComposition();
        composition!.Validate(false);
        await SaveStudioAsync("本机处理前", true);
        var dialog = new AdvancedDialog(composition, compositionSelectedClip, entry, settings.AspectRatio, reframe) { Owner = this };
        activeAdvancedDialog = dialog;
        bool? shown;
        try { shown = ShowStudioTool(dialog); await dialog.Completion; }
        finally { activeAdvancedDialog = null; }
        if (shown == true && dialog.Result is not null && EditUnlocked && !exiting && !loggingOut)
            await ApplyPreparedCompositionAsync(dialog.Result, compositionSelectedTrack, "本机处理结果已应用 · 可撤销");
    }

    /// <summary>
    /// Shows the given release, or checks for one. When the dialog has an update ready, the open
    /// project is saved inside the update folder (restored on the next start) and the update is
    /// started before the app exits.
    /// </summary>
    private async Task ShowUpdateAsync(UpdateRelease? pending, bool automatic)
    {
        if (updateFlowRunning) return;
        updateFlowRunning = true;
        try
        {
            var dialog = new UpdateDialog(UpdateService.CheckAsync, pending) { Owner = this };
            activeUpdateDialog = dialog;
            bool ready;
            try { ready = dialog.ShowDialog() == true; }
            finally { activeUpdateDialog = null; }
            if (!ready)
            {
                if (automatic) status.Text = "可稍后点击“更新”安装新版本。";
                return;
            }
            if (exiting || loggingOut) return;
            if (composition?.Clips.Any() == true)
            {
                Directory.CreateDirectory(UpdateService.Root);
                var saved = Path.Combine(UpdateService.Root, $"更新前项目_{DateTime.Now:yyyyMMdd_HHmmss}.vwbproject");
                await JsonStore.SaveAsync(saved, StudioDocument());
                await File.WriteAllTextAsync(UpdateResume, saved);
            }
            if (dialog.Plan is not null) await IncrementalUpdate.LaunchAsync(dialog.Plan);
            else await UpdateService.LaunchInstallerAsync(dialog.Installer, Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            RequestExit();
        }
        finally { updateFlowRunning = false; }
    }

    internal static string WaveformPreferencePath => Path.Combine(StudioStorage.Root, "波形显示.json");

    /// <summary>Unreadable preferences leave the waveforms shown.</summary>
    private async Task LoadWaveformPreferencesAsync()
    {
        if (!File.Exists(WaveformPreferencePath)) return;
        try { showWaveforms = System.Text.Json.JsonSerializer.Deserialize<bool>(await File.ReadAllTextAsync(WaveformPreferencePath)); }
        catch (Exception ex) when (ex is IOException or System.Text.Json.JsonException)
        {
            Trace.TraceWarning("波形偏好未恢复：{0}", ex.Message);
        }
    }

    /// <summary>
    /// Draws the clip's sound as a waveform. The peaks are read once per source in the background
    /// and the timeline is redrawn when they arrive; a source that fails is not retried.
    /// </summary>
    private void AddClipWaveform(Grid content, CompositionClip clip, CompositionTrack track)
    {
        if (!showWaveforms || clip.Info.AudioTracks == 0 || clip.Info.Duration > 7200) return;
        var key = AudioWaveform.Key(clip.Info);
        if (waveformPeaks.TryGetValue(key, out var peaks))
        {
            content.Children.Add(new TimelineWaveform(peaks, clip, clip.Muted || track.Muted, track.AudioOnly));
            return;
        }
        if (waveformRequests.Add(key)) _ = LoadWaveformAsync(clip.Info, key);
    }

    private async Task LoadWaveformAsync(VideoInfo info, string key)
    {
        try
        {
            waveformPeaks[key] = await AudioWaveform.ReadAsync(info, importThumbnailLifetime.Token);
            if (!exiting && !loggingOut) DrawTimeline();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Trace.TraceWarning("波形未生成：{0}，{1}", info.Path, ex.Message); }
    }

    /// <summary>
    /// Two handles at the top of the tile set the fade-in (left) and fade-out (right) lengths by
    /// dragging; a locked track or a locked edit gets none.
    /// </summary>
    private void AddFadeHandles(Grid content, CompositionClip clip, CompositionTrack track)
    {
        if (!EditUnlocked || track.Locked) return;
        foreach (var entering in new[] { true, false })
        {
            var fade = entering ? clip.FadeIn : clip.FadeOut;
            var thumb = new Thumb
            {
                Width = 8, Height = 8, Cursor = System.Windows.Input.Cursors.SizeWE, Background = SelectedBorder,
                HorizontalAlignment = entering ? HorizontalAlignment.Left : HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(entering ? fade * timelineZoom.Value : 0, 16, entering ? 0 : fade * timelineZoom.Value, 0),
                ToolTip = (entering ? "淡入 " : "淡出 ") + fade.ToString("0.##") + "秒"
            };
            var drag = new FadeHandleDrag { entering = entering, thumb = thumb, scope = (this, clip, track) };
            thumb.DragDelta += drag.OnDragDelta;
            thumb.DragCompleted += drag.OnDragCompleted;
            content.Children.Add(thumb);
        }
    }

    private static Effect SelectionGlow() => new DropShadowEffect { Color = Color.FromRgb(0x42, 0xD7, 0xCE), BlurRadius = 12, ShadowDepth = 0, Opacity = .8 };

    private static void ApplySelectionVisual(Border border, bool selected)
    {
        if (selected) border.BorderBrush = SelectedBorder;
        border.Effect = selected ? SelectionGlow() : null;
    }

    /// <summary>Selects the caption row: the clip selection is cleared and the row is marked.</summary>
    private void SelectCaption(double y)
    {
        compositionSelection.Clear();
        compositionSelectedClip = null;
        compositionSelectedTrack = null;
        DrawTimeline();
        var mark = new Border { Width = timeline.Width - CompositionAxis, Height = 34, BorderBrush = SelectedBorder, BorderThickness = new Thickness(1), IsHitTestVisible = false };
        Canvas.SetLeft(mark, CompositionAxis);
        Canvas.SetTop(mark, y);
        timeline.Children.Add(mark);
        status.Text = "已选择字幕 · 双击字幕条编辑文字和时间";
    }

    private TranscodeJob[] SelectedLibraryJobs() => mediaLibrary.SelectedItems.Cast<TranscodeJob>().ToArray();

    private async void AddButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not TranscodeJob job) return;
        e.Handled = true;
        await SafeAsync(() => AddToTrackAsync([job]));
    }

    private async void AddClip_Click(object sender, RoutedEventArgs e) =>
        await SafeAsync(() => AddToTrackAsync(SelectedLibraryJobs()));

    /// <summary>A card's own delete button removes that card; the menu removes the selection.</summary>
    private async void DeleteMediaButton_Click(object sender, RoutedEventArgs e)
    {
        var items = (sender as FrameworkElement)?.DataContext is TranscodeJob job ? [job] : SelectedLibraryJobs();
        e.Handled = true;
        await SafeAsync(() => RemoveLibraryAsync(items, true));
    }

    /// <summary>
    /// Keeps the library cards and the source list on the same item. Setting the other list raises
    /// this again, which stops once both agree.
    /// </summary>
    private void MediaSelectionChanged()
    {
        if (ReferenceEquals(mediaLibrary.SelectedItem, sourceGrid.SelectedItem)) return;
        if (mediaLibrary.IsKeyboardFocusWithin || sourceGrid.SelectedItem is null) sourceGrid.SelectedItem = mediaLibrary.SelectedItem;
        else mediaLibrary.SelectedItem = sourceGrid.SelectedItem;
    }

    // ===== Composition clip editing =====

    /// <summary>The selected clip inside an edited copy of the project; a locked track refuses.</summary>
    private (CompositionTrack Track, int Index) SelectedClipIn(CompositionProject project)
    {
        var track = project.Tracks.FirstOrDefault(t => t.Clips.Any(c => c.Id == compositionSelectedClip))
            ?? throw new ArgumentException("请先在时间轴选择片段。");
        if (track.Locked) throw new ArgumentException("请先解锁轨道。");
        return (track, track.Clips.FindIndex(c => c.Id == compositionSelectedClip));
    }

    /// <summary>
    /// Cuts the selected clip at the playhead; both parts keep at least MinimumDuration and the
    /// right part is selected. A reversed clip plays its source backwards, so the source cut point
    /// counts back from End.
    /// </summary>
    private void SplitCompositionClip() => ApplyCompositionEdit(p =>
    {
        var (track, index) = SelectedClipIn(p);
        var clip = track.Clips[index];
        var offset = editCursor - clip.At;
        if (offset <= TrackEditing.MinimumDuration || offset >= clip.Duration - TrackEditing.MinimumDuration)
            throw new ArgumentException("分割点必须在片段内部，且前后至少 0.1 秒。");
        var cut = clip.Reversed ? clip.End - offset : clip.Start + offset;
        var right = (clip.Reversed ? clip with { End = cut } : clip with { Start = cut }) with { Id = Guid.NewGuid(), At = clip.At + offset, FadeIn = 0 };
        track.Clips[index] = (clip.Reversed ? clip with { Start = cut } : clip with { End = cut }) with { FadeOut = 0 };
        track.Clips.Insert(index + 1, right);
        compositionSelectedClip = right.Id;
    });

    /// <summary>Keeps the part of the selected clip right or left of the playhead.</summary>
    private void TrimCompositionClip(bool keepRight) => ApplyCompositionEdit(p =>
    {
        var (track, index) = SelectedClipIn(p);
        var clip = track.Clips[index];
        var offset = editCursor - clip.At;
        if (offset <= TrackEditing.MinimumDuration || offset >= clip.Duration - TrackEditing.MinimumDuration)
            throw new ArgumentException("分割点必须在片段内部，且前后至少 0.1 秒。");
        var cut = clip.Reversed ? clip.End - offset : clip.Start + offset;
        track.Clips[index] = keepRight
            ? (clip.Reversed ? clip with { End = cut } : clip with { Start = cut }) with { At = clip.At + offset }
            : clip.Reversed ? clip with { Start = cut } : clip with { End = cut };
    });

    /// <summary>Removes the selected clip together with the clips grouped with it.</summary>
    private void DeleteCompositionClip()
    {
        var ids = SelectedGroupClips;
        ApplyCompositionEdit(p =>
        {
            foreach (var track in p.Tracks.Where(t => t.Clips.Any(c => ids.Contains(c.Id))))
            {
                if (track.Locked) throw new ArgumentException("请先解锁轨道。");
                track.Clips.RemoveAll(c => ids.Contains(c.Id));
            }
            compositionSelectedClip = null;
        });
    }

    /// <summary>
    /// Swaps the selected clip with its neighbour on the same track (direction -1 or 1); the pair
    /// keeps its start and the gap between them.
    /// </summary>
    private void MoveCompositionClip(int direction) => ApplyCompositionEdit(p =>
    {
        var (track, _) = SelectedClipIn(p);
        var ordered = track.Clips.OrderBy(c => c.At).ToList();
        int position = ordered.FindIndex(c => c.Id == compositionSelectedClip), target = position + direction;
        if (target < 0 || target >= ordered.Count) return;
        var (first, second) = (ordered[Math.Min(position, target)], ordered[Math.Max(position, target)]);
        var gap = second.At - first.TimelineEnd;
        var movedFirst = second with { At = first.At };
        var movedSecond = first with { At = movedFirst.TimelineEnd + Math.Max(0, gap) };
        track.Clips[track.Clips.FindIndex(c => c.Id == first.Id)] = movedSecond;
        track.Clips[track.Clips.FindIndex(c => c.Id == second.Id)] = movedFirst;
    });

    // ===== Player =====

    /// <summary>
    /// Fullscreen hides the frame and fills the screen; leaving it restores the previous state.
    /// The size before entering is kept for saving the window preferences.
    /// </summary>
    private void ToggleFullscreen()
    {
        if (!isFullscreen)
        {
            previousWindowState = WindowState;
            normalBounds = WindowState == WindowState.Normal ? new Rect(Left, Top, Width, Height) : RestoreBounds;
            isFullscreen = true;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
            return;
        }
        isFullscreen = false;
        WindowStyle = WindowStyle.SingleBorderWindow;
        ResizeMode = ResizeMode.CanResize;
        WindowState = previousWindowState;
    }

    // ===== Beginner document guide =====

    /// <summary>A skipped requirement turns its linked automatic step off.</summary>
    private void DisableAutomatic(string key)
    {
        if (key.Length > 0 && beginnerAutoOptions.TryGetValue(key, out var option)) option.IsChecked = false;
    }
}
