/*
 * Drives the multi-track composition preview: it renders a still frame at the edit cursor and
 * picks a playback window. A window is either the lone source file played as is or a segment
 * rendered to a cache file. It also renders the next segment in the background, moves on when a
 * window ends, and falls back to rendering when direct playback fails. The methods share state
 * through compositionPlaybackWindow, compositionPreviewCancellation and the prefetch path, task
 * and cancellation fields. A cancellation source is compared by reference with the current field,
 * so a superseded request neither touches the UI nor clears a newer request's field. It also hosts
 * the frame-crop dialog and the corner handles for resizing the selected clip.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

sealed partial class MainWindow
{
    /// <summary>
    /// Takes ownership of the cancellation source and always disposes it in the finally block.
    /// </summary>
    async Task RefreshCompositionStillAsync(double at, CancellationTokenSource cancellation)
    {
        try
        {
            // Debounce: a newer request cancels this token during the delay, so rapid cursor moves
            // start no renders.
            await Task.Delay(140, cancellation.Token);
            CompositionProject project = composition!.Clone();
            TranscodePlan plan = CompositionPreviewPlan();
            const double frameStep = 1d / 30d;
            // Snaps to the 30 fps frame grid and stays one frame before the end: at = 2.05 gives
            // Floor(61.5) = 61, so 61/30 ≈ 2.0333; with a 10 s duration the limit is ≈ 9.9667.
            at = Math.Clamp(Math.Floor(at * 30) / 30, 0, Math.Max(0, project.Duration - frameStep));
            string path = CompositionCachePath(project, plan, $"frame-{FrameAdjustment.Number(at)}");
            compositionPreviewActive = true; compositionProxyPlaying = false; media.Pause(); previewPlaying = false; ((ContentControl)play).Content = "▶";
            previewMessage.Text = "正在合成多轨预览"; previewMessage.Visibility = Visibility.Visible;
            string picture = path + ".png";
            // A cached PNG for the same project, plan and frame is reused; rendering happens only
            // when it is missing.
            if (!File.Exists(picture)) await CompositionRenderer.RenderStillAsync(project, plan, picture, at, cancellation.Token);
            cancellation.Token.ThrowIfCancellationRequested();
            // Stops here if a newer request has replaced this one or the window is closing or
            // logging out.
            if (compositionPreviewCancellation != cancellation || exiting || loggingOut) return;
            BitmapImage image = new();
            // OnLoad reads the whole file during EndInit, so the PNG is not held open afterwards.
            image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new(picture); image.EndInit(); image.Freeze();
            media.Close();
            poster.Source = image;
            poster.Visibility = Visibility.Visible;
            previewMessage.Visibility = Visibility.Collapsed;
            previewPath = path; previewReady = true; previewDuration = project.Duration; previewCompleted = false; previewPendingPlay = false;
            previewTitle.Text = "播放器 · 多轨道合成";
            // updatingSeek is set around the programmatic value change so code that checks the
            // flag can ignore it.
            seek.Maximum = Math.Max(.1, project.Duration); seek.IsEnabled = true; play.IsEnabled = true; updatingSeek = true; seek.Value = Math.Clamp(editCursor, 0, seek.Maximum); updatingSeek = false;
            UpdatePreviewFrame(); UpdateTimecode(); UpdateCompositionPlayhead();
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Errors are shown only while this request is still the current one.
            if (compositionPreviewCancellation == cancellation && !exiting)
                status.Text = previewMessage.Text = "预览未完成：" + error.Message;
        }
        finally
        {
            // Clears the field only if it still holds this source, so a newer request keeps its
            // own.
            if (compositionPreviewCancellation == cancellation) compositionPreviewCancellation = null;
            cancellation.Dispose();
        }
    }

    async Task<string> GetCompositionPlaybackPathAsync()
    {
        // Waits for the cancelled still render to finish before playback rendering begins.
        CancelCompositionPreview(); await compositionPreviewTask!;
        CompositionProject project = composition?.Clone() ?? throw new ArgumentException("请先加入轨道。"); project.Validate(false);
        var plan = CompositionPreviewPlan();
        // Keeps the cursor 0.01 s before the end so it falls inside the last window.
        double at = Math.Clamp(editCursor, 0, Math.Max(0, project.Duration - .01));
        var window = PlaybackWindowFor(project, plan, at);
        if (!window.Native && !File.Exists(window.Path))
        {
            // If the background prefetch is already producing this file, it waits for that rather
            // than rendering twice. The file is checked again afterwards because the prefetch may
            // have been cancelled or failed.
            if (compositionPrefetchPath == window.Path) await compositionPrefetchTask!;
            if (!File.Exists(window.Path))
                await WorkAsync(token => CompositionRenderer.RenderAsync(project, plan, window.Path, (_, p) => Dispatcher.Invoke(() => { status.Text = "处理当前工程 " + Percent(p); }), token, true, window.Start, window.End - window.Start), "处理当前工程");
        }
        // Records the window so position and end checks use it, then starts rendering the
        // following window.
        compositionPlaybackWindow = window; PrefetchCompositionWindow(project, plan, window); return window.Path;
    }
    Task CropCompositionFrameAsync()
    {
        // The modal dialog runs synchronously, so the returned task is always already complete.
        var (_, clip) = CompositionSelection();
        if (clip.Info.Kind == MediaKind.Audio) throw new ArgumentException("音频片段没有画面。");
        media.Pause(); previewPlaying = false;
        // The thumbnail comes from the first job with the same source and is null when there is
        // none.
        var dialog = new FrameCropDialog(clip.Frame ?? new(), clip.Info.DisplayAspect, jobs.FirstOrDefault(j => j.Source == clip.Source)?.Thumbnail) { Owner = this };
        activeFrameCropDialog = dialog; licenseTimer.Stop();
        try
        {
            if (dialog.ShowDialog() == true && dialog.Result is not null)
                ChangeCompositionClip(c => c with { Frame = dialog.Result });
        }
        finally
        {
            activeFrameCropDialog = null;
            // The timer is paused while the dialog is open and restarts only if the session is
            // still active.
            if (!diagnostic && !loggingOut && !exiting) licenseTimer.Start();
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// Sizes the layers to the preview frame, then draws an outline and four corner handles around
    /// the selected clip's picture. During a resize drag it only moves the existing elements.
    /// </summary>
    void UpdateCompositionFrameVisual()
    {
        previewCropSurface.RenderTransform = Transform.Identity;
        previewImageLayer.Width = previewFrame.Width; previewImageLayer.Height = previewFrame.Height;
        previewCropSurface.Width = previewFrame.Width; previewCropSurface.Height = previewFrame.Height;
        Canvas.SetLeft(previewImageLayer, 0); Canvas.SetTop(previewImageLayer, 0);
        // The children are kept during a drag because the thumb being dragged must stay in the
        // tree.
        if (!resizingFrame) resizeOverlay.Children.Clear();
        var c = SelectedCompositionClip;
        // Shows no handles for audio, a locked track, locked editing, or a cursor outside the
        // clip's span from At up to TimelineEnd.
        if (c is null || c.Info.Kind == MediaKind.Audio || SelectedCompositionTrack?.Locked == true || (!EditUnlocked && !resizingFrame) || editCursor < c.At || editCursor >= c.TimelineEnd) return;
        FrameAdjustment f = c.Frame ?? new(), frame = f;
        displayedFrame = frame;
        // Fits the picture inside the frame: a 640×360 preview with aspect 4/3 gives width =
        // Min(640, 480) = 480 and height 360. During a drag the live scale replaces the stored
        // one.
        double scale = resizingFrame ? resizeLive : frame.Scale, aspect = frame.Aspect(c.Info.DisplayAspect), width = Math.Min(previewFrame.Width, previewFrame.Height * aspect), height = width / aspect;
        // Centres the scaled picture, then offsets it by X and Y in half-frame units. Example:
        // frame width 640, scaled width 480, X = 0.5 gives left = 80 + 160 = 240.
        double left = (previewFrame.Width - width * scale) / 2 + c.X * previewFrame.Width / 2, top = (previewFrame.Height - height * scale) / 2 + c.Y * previewFrame.Height / 2;
        if (resizingFrame)
        {
            if (resizeOverlay.Children.OfType<Border>().FirstOrDefault() is { } overlay)
            { overlay.Width = width * scale; overlay.Height = height * scale; Canvas.SetLeft(overlay, left); Canvas.SetTop(overlay, top); }
            foreach (var thumb in resizeOverlay.Children.OfType<Thumb>())
            {
                // Tags 0 and 1 are the top corners and 2 and 3 the bottom ones; even tags sit on
                // the left edge. Subtracting 11 centres the 22-pixel thumb on the corner.
                int i = (int)thumb.Tag;
                Canvas.SetLeft(thumb, (i % 2 == 0 ? left : left + width * scale) - 11); Canvas.SetTop(thumb, (i < 2 ? top : top + height * scale) - 11);
            }
            return;
        }
        var outline = new Border { BorderBrush = ColorBrush("#E4E4E4"), BorderThickness = new(1), Width = width * scale, Height = height * scale, IsHitTestVisible = false };
        resizeOverlay.Children.Add(outline); Canvas.SetLeft(outline, left); Canvas.SetTop(outline, top);
        for (int i = 0; i < 4; i++)
        {
            // A per-iteration copy, because the lambdas would otherwise capture the shared loop
            // variable.
            int index = i;
            var thumb = new Thumb { Tag = i, Width = 22, Height = 22, Cursor = i is 0 or 3 ? Cursors.SizeNWSE : Cursors.SizeNESW, ToolTip = "等比缩放，松开更新合成预览" };
            var dot = new FrameworkElementFactory(typeof(System.Windows.Shapes.Ellipse));
            dot.SetValue(System.Windows.Shapes.Shape.FillProperty, ColorBrush("#ECECEC"));
            dot.SetValue(WidthProperty, 8d); dot.SetValue(HeightProperty, 8d);
            var template = new FrameworkElementFactory(typeof(Grid));
            template.SetValue(System.Windows.Controls.Panel.BackgroundProperty, Brushes.Transparent);
            template.AppendChild(dot);
            thumb.Template = new ControlTemplate(typeof(Thumb)) { VisualTree = template };
            // The unscaled width and height from this layout pass are captured for the drag.
            thumb.DragStarted += (_, _) => BeginResizeFrame(index, width, height);
            thumb.DragDelta += (_, e) => ResizeFrameDelta(e.HorizontalChange, e.VerticalChange);
            thumb.DragCompleted += (_, e) => EndResizeFrame(e.Canceled);
            resizeOverlay.Children.Add(thumb);
            Canvas.SetLeft(thumb, (i % 2 == 0 ? left : left + width * scale) - 11); Canvas.SetTop(thumb, (i < 2 ? top : top + height * scale) - 11);
        }
    }
    Task OpenCompositionClipPropertiesAsync()
    {
        var (_, clip) = CompositionSelection();
        var dialog = new CompositionClipDialog(clip) { Owner = this };
        // The dialog's result replaces the whole clip.
        if (dialog.ShowDialog() == true && dialog.Result is not null) ChangeCompositionClip(_ => dialog.Result);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Sets the baseline that stall detection measures elapsed time from.
    /// </summary>
    void ResetCompositionPlaybackProgress(double position)
    {
        compositionLastPlaybackPosition = position;
        compositionPlaybackProgressAt = Stopwatch.GetTimestamp();
    }
    bool CompositionPlaybackReachedEnd(double position)
    {
        if (compositionPlaybackWindow is null) return false;
        // Any movement above 0.01 s, or no baseline yet, restarts the two-second stall timer.
        if (Math.Abs(position - compositionLastPlaybackPosition) > .01 || compositionPlaybackProgressAt == 0) ResetCompositionPlaybackProgress(position);
        // The end counts as reached within 0.02 s of the window end, or when playback is near the
        // end and the position has stalled for two seconds.
        return position >= compositionPlaybackWindow.End - .02 ||
            CompositionEndIsCurrent && Stopwatch.GetElapsedTime(compositionPlaybackProgressAt).TotalSeconds >= 2;
    }
    /// <summary>
    /// Calls to this method are compiled out unless WORKBENCH_DIAGNOSTICS is defined.
    /// </summary>
    [System.Diagnostics.Conditional("WORKBENCH_DIAGNOSTICS")]
    void LogPlaybackEvent(string name)
    {
    }
    /// <summary>
    /// The near-end margin is the smaller of 0.5 s and a quarter of the window: an 8 s window from
    /// 8 to 16 counts from 15.5, and a 1 s window uses 0.25 s.
    /// </summary>
    bool CompositionEndIsCurrent => compositionPlaybackWindow is not null && Math.Max(CompositionPlaybackPosition, compositionLastPlaybackPosition) >= compositionPlaybackWindow.End - Math.Min(.5, (compositionPlaybackWindow.End - compositionPlaybackWindow.Start) / 4);
    /// <summary>
    /// Converts the player's file-relative position to project time through the window offset.
    /// </summary>
    double CompositionPlaybackPosition => (compositionPlaybackWindow?.Offset ?? 0) + media.Position.TotalSeconds;
    bool PlaybackContains(double at) =>
        compositionPlaybackWindow is not null && at >= compositionPlaybackWindow.Start && at < compositionPlaybackWindow.End - .01;
    /// <summary>
    /// Plays the source file directly only when the project is one untouched, progressive H.264
    /// video clip at time 0 with no visible captions and no earlier native failure. Every other
    /// case gets a rendered window.
    /// </summary>
    PlaybackWindow PlaybackWindowFor(CompositionProject project, TranscodePlan plan, double cursor)
    {
        CompositionClip[] clips = project.Clips.ToArray();
        if (clips is [CompositionClip clip] &&
            clip is { At: 0, Reversed: false, Motion: "none", X: 0, Y: 0, Opacity: 1, FadeIn: 0, FadeOut: 0, Color: null, Animation: null } &&
            !rejectedNativePlayback.Contains(clip.Source) &&
            clip.Info.Kind == MediaKind.Video && clip.Info.Codec == "h264" && !clip.Info.Interlaced &&
            (clip.Frame ?? new FrameAdjustment()) == new FrameAdjustment() &&
            (!project.Captions.Visible || project.Captions.Cues.Count == 0 && project.Captions.Events.Count == 0))
        {
            // Single throws unless exactly one track holds the clip.
            CompositionTrack track = project.Tracks.Single(t => t.Clips.Contains(clip));
            // A track watermark, a hidden track or a combined gain above 1 forces rendering. The
            // offset of -clip.Start maps source time onto the timeline.
            if (track.Visible && track.Watermark is null && clip.Volume * track.Volume <= 1)
                return new(clip.Source, 0, project.Duration, -clip.Start, true, clip.Muted || track.Muted, clip.Volume * track.Volume);
        }
        // Projects up to 60 s render as one file. Longer ones use 8 s windows aligned to multiples
        // of 8: cursor 19.3 gives a start of 16 and an end of Min(duration, 24).
        double start = project.Duration <= 60 ? 0 : Math.Floor(cursor / 8) * 8;
        double end = Math.Min(project.Duration, project.Duration <= 60 ? project.Duration : start + 8);
        string name = project.Duration <= 60 ? "playback" : "playback-window-" + FrameAdjustment.Number(start);
        return new(CompositionCachePath(project, plan, name), start, end, start, false, false, 1);
    }
    void StopCompositionPrefetch()
    {
        compositionPrefetchCancellation?.Cancel();
        // Clearing the path stops a later prefetch from treating the cancelled file as in
        // progress.
        compositionPrefetchPath = "";
    }
    void PrefetchCompositionWindow(CompositionProject project, TranscodePlan plan, PlaybackWindow window)
    {
        // A native window or the last window has nothing after it to prefetch.
        if (window.Native || window.End >= project.Duration - .01)
        {
            StopCompositionPrefetch();
            return;
        }
        // 0.001 past the current end lands in the next 8 s slot.
        PlaybackWindow upcoming = PlaybackWindowFor(project, plan, window.End + .001);
        // Keeps a running or finished prefetch of the same file; a faulted or missing task is
        // restarted.
        if (upcoming.Path == compositionPrefetchPath && compositionPrefetchTask?.IsFaulted == false) return;
        StopCompositionPrefetch();
        var cancellation = new CancellationTokenSource();
        compositionPrefetchCancellation = cancellation;
        compositionPrefetchPath = upcoming.Path;
        // Runs on the thread pool. Failures are only traced, and the foreground path renders the
        // file itself if it is still missing.
        compositionPrefetchTask = Task.Run(async () =>
        {
            try
            {
                if (!File.Exists(upcoming.Path))
                    await CompositionRenderer.RenderAsync(project, plan, upcoming.Path, (_, _) => { }, cancellation.Token, true, upcoming.Start, upcoming.End - upcoming.Start);
            }
            catch (OperationCanceledException) { }
            catch (Exception error) { Trace.TraceWarning("后续预览暂未准备：{0}", error); }
            finally { if (compositionPrefetchCancellation == cancellation) compositionPrefetchCancellation = null; cancellation.Dispose(); }
        });
    }

    async Task ContinueCompositionPlaybackAsync()
    {
        // The transition flag stops overlapping calls from advancing more than once.
        if (compositionPlaybackTransition || composition is null || compositionPlaybackWindow is null) return;
        compositionPlaybackTransition = true;
        try
        {
            double end = compositionPlaybackWindow.End;
            media.Pause(); previewPlaying = false; previewPendingPlay = false;
            // Moves the cursor to the window end so the next start picks the following window.
            editCursor = Math.Min(end, composition.Duration);
            if (end < composition.Duration - .01)
            {
                await StartCompositionPlaybackAsync();
                return;
            }
            ((ContentControl)play).Content = "▶";
            UpdateTimecode();
        }
        finally { compositionPlaybackTransition = false; }
    }
    async Task RecoverCompositionPlaybackAsync()
    {
        PlaybackWindow? window = compositionPlaybackWindow;
        if (window is null || !window.Native) return;
        // Recording the source here makes PlaybackWindowFor choose a rendered window from now on.
        rejectedNativePlayback.Add(window.Path);
        media.Pause(); previewPlaying = false; previewPendingPlay = false; previewReady = false; compositionProxyPlaying = false;
        status.Text = "正在准备适合当前电脑的播放画面";
        await StartCompositionPlaybackAsync();
    }
}
