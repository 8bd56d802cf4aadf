/*
 * Manages the main window's preview player: tearing it down, seeking, framing it to the canvas
 * ratio, and switching preview quality. ClearPreview returns every preview flag, cancellation
 * source and control to the empty state, and DisposePreview also stops the timer and deletes the
 * proxy folder. SeekEdited sends a timeline position to one of three modes: composition preview,
 * track preview, or a single clip mapped through its editing job. UpdatePreviewFrame, the
 * frame-fit methods and ChangeQualityAsync check the same mode flags, composition first, to decide
 * what to resize, refit or reload.
 */
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace VideoWorkbench;

public sealed partial class MainWindow
{
    /// <summary>
    /// Composition prefetch and preview work are stopped before the other state is reset. Each
    /// cancellation source is cancelled, disposed and set to null, so later `?.Cancel()` calls do
    /// nothing. The method ends by redrawing the timecode, timeline and frame visuals so they match
    /// the empty state.
    /// </summary>
    private void ClearPreview()
    {
        StopCompositionPrefetch();
        compositionPlaybackWindow = null;
        media.Volume = 1;
        CancelCompositionPreview();
        compositionPreviewActive = false;
        compositionProxyPlaying = false;
        previewCancellation?.Cancel();
        previewCancellation?.Dispose();
        previewCancellation = null;
        qualityCancellation?.Cancel();
        qualityCancellation?.Dispose();
        qualityCancellation = null;
        previewJob = null;
        previewCompleted = false;
        restorePreviewPosition = false;
        trackPreviewActive = false;
        previewPath = "";
        previewReady = false;
        previewPlaying = false;
        previewPendingPlay = false;
        previewDuration = 0;
        previewError = "";
        reversePreviewRange = null;
        if (previewPopup != null) previewPopup.IsOpen = false;
        reversePreviewCancellation?.Cancel();
        reversePreviewCancellation?.Dispose();
        reversePreviewCancellation = null;
        // The media element is closed and unbound, the poster placeholder comes back, and play and
        // seek stay disabled until a new preview is loaded.
        media.Close();
        media.Source = null;
        poster.Source = null;
        poster.Visibility = Visibility.Visible;
        previewTitle.Text = "播放器";
        previewTitle.ToolTip = null;
        previewMessage.Text = "导入素材，预览画面";
        previewMessage.Visibility = Visibility.Visible;
        play.Content = "▶";
        play.IsEnabled = false;
        seek.IsEnabled = false;
        seek.Value = 0;
        UpdateTimecode();
        DrawTimeline();
        UpdateFrameVisual();
    }
    private void DisposePreview()
    {
        // IO and access errors while deleting the proxy folder are swallowed, so a locked proxy
        // file leaves the folder in place without failing the dispose.
        previewTimer.Stop();
        ClearPreview();
        try
        {
            if (Directory.Exists(proxyFolder)) Directory.Delete(proxyFolder, true);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
    /// <summary>
    /// In composition mode the cursor is clamped to 0..Duration. If the loaded proxy window
    /// contains it, only the media position moves, relative to the window Offset: a cursor at 12 s
    /// with Offset 10 seeks the media to 2 s. Otherwise playback stops, a preview is queued at the
    /// cursor, and playback restarts if it was running.
    /// </summary>
    private void SeekEdited(double seconds)
    {
        if (compositionPreviewActive && composition is not null)
        {
            bool resume = previewPlaying;
            editCursor = Math.Clamp(seconds, 0, composition.Duration);
            if (compositionProxyPlaying && PlaybackContains(editCursor))
            {
                ResetCompositionPlaybackProgress(editCursor);
                media.Position = TimeSpan.FromSeconds(Math.Max(0, editCursor - compositionPlaybackWindow!.Offset));
            }
            else
            {
                media.Pause();
                previewPlaying = false;
                compositionProxyPlaying = false;
                QueueCompositionPreview(editCursor);
                if (resume) SafeAsync(StartCompositionPlaybackAsync);
            }
            UpdateCompositionPlayhead();
            UpdateTimecode();
            return;
        }
        // Track mode passes the seek, unclamped, to ShowTrackAtAsync without awaiting it, and
        // keeps the current play state.
        if (trackPreviewActive && trackSegments.Count > 0)
        {
            editCursor = seconds;
            SafeAsync(() => ShowTrackAtAsync(seconds, previewPlaying));
        }
        else
        {
            // The cursor is stored even when the preview isn't ready yet, but only when no track
            // segments exist.
            if (trackSegments.Count == 0) editCursor = seconds;
            if (!previewReady) return;
            // With an editing job, timeline seconds are mapped to source time through
            // ClipEditing.At; without one they are used directly as the source position.
            TranscodeJob? edit = EditingJob; SetSourcePosition(edit is null ? seconds : ClipEditing.At(edit, seconds).Source); UpdateTimecode(); UpdateFrameVisual();
        }
    }

    private void UpdatePlayhead()
    {
        if (composition is not null) { UpdateCompositionPlayhead(); return; }
        // Outside a composition, the last Line child of the timeline is treated as the playhead,
        // at x = 16 + cursor × zoom; 5 s at zoom 20 gives x = 116.
        Line? line = timeline.Children.OfType<Line>().LastOrDefault();
        if (line is not null) line.X1 = line.X2 = 16 + editCursor * timelineZoom.Value;
    }

    private void SetCanvasRatio(string value)
    {
        // Ignored while editing is locked. A new ratio re-plans and resizes the frame, and the
        // composition preview is queued again so the new ratio shows.
        if (!EditUnlocked) return;
        settings.AspectRatio = value; Replan(); UpdatePreviewFrame();
        if (compositionPreviewActive) QueueCompositionPreview(editCursor);
    }

    private void UpdatePreviewFrame()
    {
        // The source aspect is taken in priority order: the composition's original aspect, the
        // first track segment, the completed job's plan width/height, the job's display aspect,
        // and finally 16:9.
        double source = compositionPreviewActive ? CompositionOriginalAspect : trackPreviewActive && trackSegments.Count > 0 ? trackSegments[0].Info.DisplayAspect : previewCompleted && previewJob?.Plan is not null ? previewJob.Plan.Width / (double)previewJob.Plan.Height : previewJob?.Info?.DisplayAspect ?? 16 / 9.0;
        // A completed output is shown at its own aspect; otherwise the canvas ratio setting is
        // applied to the source aspect.
        double aspect = previewCompleted ? source : CanvasRatios.Aspect(ReadOptions().AspectRatio, source);
        double width = Math.Max(1, previewStage.ActualWidth), height = Math.Max(1, previewStage.ActualHeight);
        // The frame fits inside the stage: for an 800×600 stage and 16:9, 800/600 ≈ 1.33 is below
        // 1.78, so the height becomes 800/1.78 = 450, giving an 800×450 frame.
        if (width / height > aspect) width = height * aspect; else height = width / aspect;
        previewFrame.Width = width; previewFrame.Height = height;
        canvasBoundary.Width = width; canvasBoundary.Height = height;
        canvasBoundary.Visibility = previewReady ? Visibility.Visible : Visibility.Collapsed;
        UpdatePlatformOverlay(width, height);
        // Any aspect between 0.99 and 1.01 is labelled square.
        string mode = ReadOptions().AspectRatio; canvasBadge.Text = (mode == "source" ? "原比例" : mode) + " · " + (aspect > 1.01 ? "横屏" : aspect < .99 ? "竖屏" : "方形");
        UpdateFrameVisual(); ratioButton.Content = ReadOptions().AspectRatio == "source" ? "比例" : ReadOptions().AspectRatio; ratioButton.IsEnabled = EditUnlocked; fitButton.IsEnabled = true;
    }
    /// <summary>
    /// Returns the first user-facing reason that blocks fitting, or null. The menu uses it to
    /// disable and label its items, and FitSelectedFrame uses it to throw.
    /// </summary>
    private string? FrameFitUnavailableReason()
    {
        if (!EditUnlocked) return "请先暂停或完成当前处理，再调整画面。";
        if (composition is not null)
        {
            CompositionClip? clip = SelectedCompositionClip;
            if (clip is null) return "请先将视频或图片加入时间轴，再选中要调整的片段。";
            if (clip.Info.Kind == MediaKind.Audio) return "当前选中的是音频，请选中时间轴中的视频或图片。";
            if (composition.Tracks.Any(track => track.Locked && track.Clips.Any(item => item.Id == clip.Id))) return "当前片段所在轨道已锁定，请先解锁轨道。";
        }
        else if (previewJob?.Info?.Kind is not (MediaKind.Video or MediaKind.Image)) return "请先导入并选中视频或图片。";
        return null;
    }
    private void OpenFrameFitMenu()
    {
        string? reason = FrameFitUnavailableReason();
        OpenPreviewMenu(fitButton, "所选画面适配", [
            new("适应画布", reason ?? "保留完整素材，空白处补黑边", false, reason is null, () => { FitSelectedFrame(false); return Task.CompletedTask; }),
            new("填满画布", reason ?? "等比裁掉边缘，不拉伸人物；可撤销", false, reason is null, () => { FitSelectedFrame(true); return Task.CompletedTask; })
        ], reason);
    }
    private void FitSelectedFrame(bool fill)
    {
        // Checked again here, so a call that bypasses the menu is rejected too.
        if (FrameFitUnavailableReason() is {} reason) throw new ArgumentException(reason);
        VideoInfo source = SelectedCompositionClip?.Info ?? previewJob?.Info ?? throw new ArgumentException("请选中视频或图片片段。");
        if (source.Kind == MediaKind.Audio) throw new ArgumentException("音频没有画面。");
        double canvas = CanvasRatios.Aspect(ReadOptions().AspectRatio, compositionPreviewActive ? CompositionOriginalAspect : source.DisplayAspect);
        if (composition is not null)
        {
            // A clip with no frame starts from a default frame, and its X/Y offsets are reset to 0
            // before the fit is applied.
            ChangeCompositionClip(c => c with { Frame = CanvasFit.Apply(c.Frame ?? new(1, false, 0, 0, 0, 0, 0), source.DisplayAspect, canvas, fill), X = 0, Y = 0 });
        }
        else
        {
            ChangeFrame(frame => CanvasFit.Apply(frame, source.DisplayAspect, canvas, fill));
        }
        status.Text = fill ? "所选画面已等比裁边填满画布，可撤销。" : "所选画面已适应画布，保留当前裁剪范围。";
    }
    /// <summary>
    /// Has three paths. Composition preview stores the quality, queues a new preview and resumes if
    /// it was playing. A reversed track segment drops the cached reverse range and rebuilds reverse
    /// mode at the cursor. Otherwise a proxy is built at the chosen quality (0 shows as the
    /// original) and the media is reloaded.
    /// </summary>
    private async Task ChangeQualityAsync(int value)
    {
        if (compositionPreviewActive)
        {
            previewQuality = value; qualityButton.Content = value == 0 ? "原画" : $"{value}P";
            bool resume = previewPlaying; media.Pause(); previewPlaying = false; compositionProxyPlaying = false; QueueCompositionPreview(editCursor); if (resume) await StartCompositionPlaybackAsync(); return;
        }
        if (trackPreviewActive && trackSegments.Count > trackPlayingIndex && trackSegments[trackPlayingIndex].Reversed)
        {
            double cursor = editCursor; bool resumeReverse = previewPlaying; previewQuality = value; reversePreviewRange = null; await EnsureReverseModeAsync(trackSegments[trackPlayingIndex]); await ShowTrackAtAsync(cursor, resumeReverse); return;
        }
        previewQuality = value; qualityButton.Content = value == 0 ? "原画" : $"{value}P";
        // Any earlier quality switch is cancelled, so only the latest one can load.
        qualityCancellation?.Cancel(); qualityCancellation?.Dispose(); qualityCancellation = new CancellationTokenSource();
        CancellationToken token = qualityCancellation.Token;
        string sourcePath = previewPath; if (sourcePath.Length == 0) return;
        // The position is captured before pausing, as source time: the track-local time, the
        // clip's mapped source time, or the current media position.
        double position = trackPreviewActive && trackSegments.Count > 0 ? TrackEditing.At(trackSegments, editCursor).Local : trackSegments.Count == 0 && EditingJob is not null ? ClipEditing.At(EditingJob, editCursor).Source : media.Position.TotalSeconds;
        bool playing = previewPlaying;
        media.Pause(); previewPlaying = false; play.Content = "▶"; play.IsEnabled = false;
        previewMessage.Text = value == 0 ? "正在切换原画" : "正在准备预览画质，成品画质不受影响";
        previewMessage.Visibility = Visibility.Visible;
        try
        {
            VideoInfo info = previewCompleted ? await new Transcoder().ProbeAsync(sourcePath, token) : previewJob!.Info!;
            if (PhoneCompatibility.NeedsPreparation(info))
            {
                using UiLatestProgress<string> updates = new(text => previewMessage.Text = text);
                info = await PhoneCompatibility.PrepareAsync(info, updates.Report, token);
            }
            string path = await MediaAssets.ProxyAsync(info, value, proxyFolder, token);
            // If another preview was opened during the proxy build, previewPath has changed and
            // the result is dropped.
            token.ThrowIfCancellationRequested(); if (sourcePath != previewPath) return;
            // The position and play state are recorded so the reloaded media can be restored to
            // them.
            previewReady = false; restorePreviewPosition = true; pendingPosition = position; previewPendingPlay = playing;
            media.Close(); media.Source = new(path); media.Pause(); play.IsEnabled = true; previewMessage.Visibility = Visibility.Collapsed;
        }
        catch (OperationCanceledException) { }
        catch
        {
            // On a real failure for the same preview, quality falls back to the original and the
            // source file is reloaded at the saved position. The error is still rethrown to the
            // caller.
            if (!token.IsCancellationRequested && sourcePath == previewPath)
            {
                previewQuality = 0; qualityButton.Content = "原画"; previewMessage.Visibility = Visibility.Collapsed;
                restorePreviewPosition = true; pendingPosition = position; previewPendingPlay = playing; media.Close(); media.Source = new(sourcePath); media.Pause(); play.IsEnabled = true;
            }
            throw;
        }
    }
}
