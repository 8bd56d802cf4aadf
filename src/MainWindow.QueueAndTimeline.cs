/*
 * Builds the queue page and the single-track timeline editor of the main window, and redraws the
 * timeline from state shared across the window. BuildQueue lays out batch actions, result actions
 * and a grid bound to jobs. BuildTimeline creates the edit toolbar, registering edit buttons in
 * editButtons, and wires zoom, scrolling, drag-and-drop, mouse and key handlers onto the timeline
 * canvas. DrawTimeline chooses one of three renderers: the composition, the main track held in
 * trackSegments, or the clip ranges of EditingJob. Clip edits go through ApplyEdit, which
 * validates the change, records undo and calls EditsChanged to resync the cursor, the seek bar and
 * the drawing.
 */
using System.Buffers;
using NAudio.CoreAudioApi;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using DataGrid = System.Windows.Controls.DataGrid;
using DataGridTextColumn = System.Windows.Controls.DataGridTextColumn;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private UIElement BuildQueue()
    {
        // Docking order matters here: the header docks top, then progress and the result bar dock
        // bottom, and the last child added (surface) fills what is left, so it must be added after
        // them.
        DockPanel root = new();
        DockPanel header = new() { Margin = new Thickness(12, 0, 10, 0), Height = 40 };
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        DockPanel.SetDock(actions, Dock.Right);
        header.Children.Add(actions);
        actions.Children.Add(Button("恢复任务", async () =>
        {
            // The recent-task file holds a task path rather than the task itself, so its text is
            // trimmed and passed to LoadBatchAsync.
            if (!File.Exists(TranscodeBatch.RecentFile)) throw new IOException("还没有保存的转码任务。");
            string path = (await File.ReadAllTextAsync(TranscodeBatch.RecentFile)).Trim();
            await LoadBatchAsync(path);
        }));
        Button open = Button("打开任务", async () =>
        {
            OpenFileDialog dialog = new() { Filter = "V2 转码任务|*.json", Title = "打开转码任务.json" };
            if (dialog.ShowDialog(this) == true) await LoadBatchAsync(dialog.FileName);
        });
        open.Margin = new Thickness(6, 0, 6, 0);
        actions.Children.Add(open);
        actions.Children.Add(Button("继续编辑", ContinueCompositionEditingAsync));
        actions.Children.Add(Button("新建批次", () =>
        {
            // Resets every piece of edit and batch state before Replan, SetBusy and SelectPage
            // run, so the replanned view starts from an empty queue with no undo or redo history
            // left over from the old batch.
            batch = null;
            ClearTrack();
            queuePath = "";
            jobs.Clear();
            undoEdits.Clear();
            redoEdits.Clear();
            mediaSearch.Clear();
            ClearPreview();
            Replan();
            SetBusy(false);
            SelectPage(0);
            return Task.CompletedTask;
        }));

        TextBlock sectionTitle = SectionTitle("批量任务");
        sectionTitle.Margin = new Thickness(0, 0, 12, 0);
        header.Children.Add(sectionTitle);
        header.Children.Add(queueCount);

        progress.Foreground = Accent;
        progress.Background = ColorBrush("#2E2E2E");
        DockPanel.SetDock(progress, Dock.Bottom);
        root.Children.Add(progress);

        DockPanel result = new() { Margin = new Thickness(10, 3, 10, 7), Height = 29 };
        DockPanel.SetDock(result, Dock.Bottom);
        root.Children.Add(result);
        StackPanel resultActions = new() { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(resultActions, Dock.Right);
        result.Children.Add(resultActions);
        resultActions.Children.Add(Button("播放成品", async () =>
        {
            // Playback needs both a completed status and an output file still on disk; otherwise
            // an IOException is thrown instead of previewing.
            TranscodeJob selected = SelectedResult();
            if (selected.Status != "已完成" || !File.Exists(selected.Output)) throw new IOException("请先选中已完成的作品。");
            await PreviewJobAsync(selected, true, false);
            PlayPreview();
        }));
        Button report = Button("校验报告", ShowReportAsync);
        report.Margin = new Thickness(6, 0, 6, 0);
        resultActions.Children.Add(report);
        resultActions.Children.Add(Button("成品文件夹", () =>
        {
            // Uses the folder of the loaded task file when one exists, otherwise the configured
            // output folder, and creates it first so Open always gets an existing directory.
            string folder = queuePath.Length > 0 ? Path.GetDirectoryName(queuePath)! : ReadOptions().Output;
            Directory.CreateDirectory(folder);
            Open(folder);
            return Task.CompletedTask;
        }));
        resultDetails.Foreground = Muted;
        resultDetails.Margin = new Thickness(0, 0, 10, 0);
        result.Children.Add(resultDetails);

        resultGrid.HeadersVisibility = System.Windows.Controls.DataGridHeadersVisibility.Column;
        resultGrid.RowHeight = 34;
        resultGrid.ColumnHeaderHeight = 27;
        resultGrid.ItemsSource = jobs;
        Column(resultGrid, "素材名称", nameof(TranscodeJob.File), 165);
        Column(resultGrid, "输出参数", nameof(TranscodeJob.Target), 0);
        Column(resultGrid, "状态", nameof(TranscodeJob.Status), 113);
        // resultGrid and emptyQueue share a single Grid cell, so emptyQueue is drawn on top of the
        // grid in the same area.
        Grid surface = new();
        surface.Children.Add(resultGrid);
        surface.Children.Add(emptyQueue);
        root.Children.Add(surface);
        return root;
    }
    /// <summary>
    /// True only when nothing is in progress: no current operation, no trim drag, no frame resize,
    /// no pending primary action, no logout or exit, and no utility workspace dialog with a running
    /// operation.
    /// </summary>
    private bool EditorOperationIdle => current == null && !trimDragActive && !resizingFrame
        && !primaryPending && !loggingOut && !exiting
        && !utilityWorkspaceSessions.Keys.Any(dialog => dialog.OperationRunning);

    /// <summary>
    /// Editing additionally requires that no transcode batch and no track batch are loaded; once a
    /// batch exists, its parameters stay fixed until a new batch is started.
    /// </summary>
    private bool EditUnlocked => batch == null && trackBatch == null && EditorOperationIdle;

    /// <summary>
    /// Negative input is clamped to 0 and rounded to whole milliseconds; the hour field appears
    /// only from 3600 s. For example, 75.4 gives "01:15.400" and 3725.4 gives "1:02:05.400".
    /// </summary>
    private static string TimelineClock(double seconds)
    {
        TimeSpan value = TimeSpan.FromMilliseconds(Math.Round(Math.Max(0, seconds) * 1000));
        return value.ToString(seconds >= 3600 ? @"h\:mm\:ss\.fff" : @"mm\:ss\.fff");
    }

    /// <summary>
    /// Gives previewJob unless the preview has completed, or unless the track workspace is active
    /// with no segments; in either case there is no job to edit.
    /// </summary>
    private TranscodeJob? EditingJob => !previewCompleted && (!trackWorkspaceActive || trackSegments.Count != 0) ? previewJob : null;

    private UIElement BuildTimeline()
    {
        DockPanel root = new() { Margin = new Thickness(8, 0, 8, 4) };
        StackPanel toolbar = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(5, 4, 5, 4) };
        // Every button made through tool or asyncTool is added to editButtons, which DrawTimeline
        // enables or disables as a group; the zoom, project and track buttons bypass this list and
        // stay enabled.
        Action<string, string, Action> tool = (text, tip, handler) =>
        {
            Button button = TextButton(text, tip, handler);
            editButtons.Add(button);
            toolbar.Children.Add(button);
        };
        Func<string, string, Func<Task>, Button> asyncTool = (text, tip, handler) =>
        {
            Button button = TextButton(text, tip, async () => { await handler(); });
            editButtons.Add(button);
            toolbar.Children.Add(button);
            return button;
        };
        Border toolbarBlock = new() { Background = ColorBrush("#272727"), BorderBrush = Line, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Margin = new Thickness(0, 6, 0, 9), Child = new ScrollViewer { Content = toolbar, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled } };
        DockPanel.SetDock(toolbarBlock, Dock.Top);
        root.Children.Add(toolbarBlock);
        // Undo and redo must be the first two registered tools, because DrawTimeline addresses
        // them as editButtons[0] and editButtons[1] to apply their own enable rules.
        tool("↶", "撤销 Ctrl+Z", () => Undo());
        tool("↷", "重做 Ctrl+Y", () => Redo());
        Spacer(toolbar);
        tool("分割", "在播放头处分割 S", SplitClip);
        tool("保留右侧", "裁掉选中片段在播放头之前的内容", KeepClipAfter);
        tool("保留左侧", "裁掉选中片段在播放头之后的内容", KeepClipBefore);
        tool("删除", "删除选中片段 Delete", DeleteClip);
        tool("片段静音", "切换选中片段静音，影响导出", ToggleClipMute);
        asyncTool("复制", "复制选中片段到主轨道", CopyClipAsync);
        asyncTool("倒放", "切换片段倒放，画面和声音都会倒放", ReverseClipAsync);
        Spacer(toolbar);
        tool("镜像", "左右镜像选中片段", () => CropVideo("hflip"));
        tool("旋转", "顺时针旋转90度", () => CropVideo("transpose=1"));
        asyncTool("画面裁剪", "裁掉画面边缘", CropFrameAsync);
        tool("100%", "恢复选中片段画面大小为100%", () => ResizeVideo(1));
        tool("←", "选中轨道片段前移", () => MoveTrackClip(-1));
        tool("→", "选中轨道片段后移", () => MoveTrackClip(1));
        Spacer(toolbar);
        toolbar.Children.Add(new TextBlock { Text = "−", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 4, 0) });
        toolbar.Children.Add(timelineZoom);
        toolbar.Children.Add(new TextBlock { Text = "+", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) });
        toolbar.Children.Add(Button("适应时间轴", ShowWholeTimelineAsync));
        toolbar.Children.Add(Button("章节导航", OpenChapterNavigationAsync));
        toolbar.Children.Add(Button("审片批注", OpenReviewNotesAsync));
        Button track = Button("＋ 视频轨", () => AddCompositionTrackAsync(false));
        track.Margin = new Thickness(12, 0, 4, 0);
        toolbar.Children.Add(track);
        toolbar.Children.Add(Button("＋ 音频轨", () => AddCompositionTrackAsync(true)));
        toolbar.Children.Add(Button("保存项目", SaveCompositionProjectAsync));
        toolbar.Children.Add(Button("打开项目", OpenCompositionProjectAsync));
        AddSelectionCommands(toolbar);
        // Stamping largeTimelineRedrawAt lets the ScrollChanged handler skip a second redraw while
        // the zoom change is still resizing the canvas.
        timelineZoom.ValueChanged += (_, _) => { largeTimelineRedrawAt = DateTime.UtcNow; DrawTimeline(); };

        DockPanel.SetDock(timelineHint, Dock.Bottom);
        root.Children.Add(timelineHint);

        ScrollViewer scroll = new() { Content = timeline, Background = Brushes.Transparent, FocusVisualStyle = null, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left, VerticalContentAlignment = VerticalAlignment.Top, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        timelineScroll = scroll;
        // Ctrl+wheel zooms by a factor of 1.2 per notch, clamped to the slider range; for example,
        // 10 becomes 12 on wheel up and about 8.33 on wheel down. Handling the event stops the
        // viewer from also scrolling.
        scroll.PreviewMouseWheel += (_, e) =>
        {
            if (!Keyboard.IsKeyDown(Key.LeftCtrl) && !Keyboard.IsKeyDown(Key.RightCtrl)) return;
            timelineZoom.Value = Math.Clamp(timelineZoom.Value * (e.Delta > 0 ? 1.2 : 1 / 1.2), timelineZoom.Minimum, timelineZoom.Maximum);
            e.Handled = true;
        };
        // Restarting the timer on every size change debounces resizing, so the timeline is redrawn
        // once after resizing stops rather than on every intermediate size.
        SizeChanged += (_, _) =>
        {
            timelineViewportRedraw.Stop();
            timelineViewportRedraw.Start();
        };
        timelineViewportRedraw.Tick += (_, _) =>
        {
            timelineViewportRedraw.Stop();
            DrawTimeline();
        };
        scroll.ScrollChanged += (_, _) =>
        {
            // Redraws on scroll only when more than 250 ms have passed since the last zoom change,
            // and not when ScrollingClosestFrame returns true or the canvas is at most 16 px wide.
            if (ScrollingClosestFrame() || timeline.Width <= 16) return;
            if (Math.Abs((DateTime.UtcNow - largeTimelineRedrawAt).TotalMilliseconds) > 250) DrawTimeline();
        };
        root.Children.Add(scroll);
        scroll.AllowDrop = true;
        scroll.DragOver += (_, e) =>
        {
            // Checks run in priority order: an open composition handles its own drag, then track
            // reordering, and only otherwise are asset or file drops accepted, as copies, and only
            // while editing is unlocked.
            if (composition != null) { CompositionDragOver(e, scroll); return; }
            if (e.Data.GetDataPresent(TrackReorderFormat)) { UpdateTrackDrop(e, scroll); return; }
            e.Effects = EditUnlocked && (e.Data.GetDataPresent("VideoWorkbench.TrackAssets") || e.Data.GetDataPresent(DataFormats.FileDrop)) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        };
        scroll.DragLeave += (_, _) => SetVideoDropTarget(false);
        scroll.Drop += async (_, e) =>
        {
            // The drop highlight is cleared and the event marked handled before any await, and
            // each branch runs inside SafeAsync.
            SetVideoDropTarget(false);
            e.Handled = true;
            if (composition != null) await SafeAsync(() => CompositionDropAsync(e));
            else if (e.Data.GetDataPresent(TrackReorderFormat)) await SafeAsync(() => { CompleteTrackDrop(e.Data, e.GetPosition(timeline).X); return Task.CompletedTask; });
            else await SafeAsync(() => HandleTrackDropAsync(e.Data));
        };
        timeline.MouseLeftButtonDown += (_, e) =>
        {
            timeline.Focus();
            // A double-click opens the preview; a single click moves the edit cursor to the
            // clicked position.
            if (e.ClickCount == 2) OpenPreview();
            else SetEditCursor(e.GetPosition(timeline).X);
        };
        // Dragging with the left button scrubs the cursor, but only while timeCode's text is
        // empty.
        timeline.MouseMove += (_, e) => { if (e.LeftButton == MouseButtonState.Pressed && timeCode.Text.Length == 0) SetEditCursor(e.GetPosition(timeline).X); };
        timeline.MouseLeftButtonUp += (_, _) => SeekTimelineEnded();
        PreviewKeyDown += (_, e) =>
        {
            bool typing = e.OriginalSource is System.Windows.Controls.Primitives.TextBoxBase || e.OriginalSource is PasswordBox;
            if (!typing && e.Key == Key.Space && previewLayer.Visibility == Visibility.Visible) { TogglePlay(); e.Handled = true; }
            // "+" splits only when not typing in a text box, like the "-", Space and Delete
            // shortcuts, which also check for typing.
            if (!typing && (e.Key == Key.Add || e.Key == Key.OemPlus)) { SplitClip(); e.Handled = true; }
            // Minus deletes only with no Ctrl, Shift or Alt held; Delete is ignored while a
            // composition is open.
            if (!typing && (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == 0 && (e.Key == Key.Subtract || e.Key == Key.OemMinus)) { DeleteClip(); e.Handled = true; }
            if (e.Key == Key.Delete && !typing && composition == null) { DeleteClip(); e.Handled = true; }
        };
        DrawTimeline();
        return root;
    }

    private async Task HandleTrackDropAsync(IDataObject data)
    {
        // Files dropped from outside are imported first, and jobs are compared against a snapshot
        // taken beforehand, so only jobs that are new and have media info go onto the track; files
        // already in the queue are not added again.
        if (!EditUnlocked) return;
        if (data.GetData("VideoWorkbench.TrackAssets") is TranscodeJob[] assets) await AddToTrackAsync(assets);
        else if (data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            HashSet<TranscodeJob> previous = jobs.ToHashSet();
            await AddPathsAsync(paths);
            await AddToTrackAsync(jobs.Where(job => !previous.Contains(job) && job.Info != null).ToArray());
        }
    }

    /// <summary>
    /// Maps a canvas x back to seconds with the inverse of the drawing layout, (x - 16) / zoom,
    /// clamped to the duration. At zoom 10 px/s, x = 116 gives 10 s. The main track takes priority
    /// over the single job's clip ranges, and in both cases the clip under the cursor becomes
    /// selected.
    /// </summary>
    private void SetEditCursor(double x)
    {
        if (composition != null)
        {
            SetCompositionCursor(x);
            return;
        }
        TranscodeJob? job = EditingJob;

        if (trackSegments.Count > 0)
        {
            editCursor = Math.Clamp((x - 16) / timelineZoom.Value, 0, TrackDuration);
            selectedClip = TrackEditing.At(trackSegments, editCursor).Index;
            // Showing the track frame runs asynchronously through SafeAsync and is not awaited, so
            // the cursor line is redrawn at once.
            SafeAsync(() => ShowTrackAtAsync(editCursor, false));
            DrawTimeline();
            return;
        }
        if (job?.Info == null) return;

        editCursor = Math.Clamp((x - 16) / timelineZoom.Value, 0, ClipEditing.Duration(job));
        selectedClip = ClipEditing.At(job, editCursor).Segment;
        SeekEdited(editCursor);
        DrawTimeline();
    }

    private void DrawTimeline()
    {
        // Redrawing is skipped during a trim drag so the canvas children are not rebuilt while a
        // handle is being dragged.
        if (FitFirstLongTimeline()) return;
        if (trimDragActive) return;
        if (composition != null)
        {
            DrawCompositionTimeline();
            return;
        }
        // The canvas is rebuilt from scratch on every call; it collapses to zero height with a
        // transparent background when there is neither a track nor a job with media info.
        timeline.Children.Clear();
        TranscodeJob? job = EditingJob;
        timeline.Background = trackSegments.Count > 0 || job?.Info != null ? ColorBrush("#242424") : Brushes.Transparent;
        timeline.Height = trackSegments.Count > 0 || job?.Info != null ? 84 : 0;
        foreach (Button button in editButtons) button.IsEnabled = EditUnlocked && (job?.Info != null || trackSegments.Count > 0);
        // The group enable just above is overridden for undo and redo, which also need history:
        // either track history or this job's entries in undoEdits or redoEdits.
        editButtons[0].IsEnabled = EditUnlocked && (trackUndo.Count > 0 || (job != null && undoEdits.TryGetValue(job, out var undos) && undos.Count > 0));
        editButtons[1].IsEnabled = EditUnlocked && (trackRedo.Count > 0 || (job != null && redoEdits.TryGetValue(job, out var redos) && redos.Count > 0));
        if (trackSegments.Count > 0)
        {
            DrawTrackTimeline();
            return;
        }
        if (job?.Info == null) { timeline.Width = 0; timelineHint.Text = "将左侧素材加入主轨道，开始剪辑"; return; }

        List<ClipRange> ranges = ClipEditing.Ranges(job);
        selectedClip = Math.Clamp(selectedClip, 0, ranges.Count - 1);
        double duration = ClipEditing.Duration(job), zoom = timelineZoom.Value;
        const double trackLeft = 16;
        // The canvas is at least 500 px wide. For example, 30 s at zoom 10 gives 16 + 300 + 16 =
        // 332, so 500 is used.
        timeline.Width = Math.Max(500, trackLeft + duration * zoom + 16);
        double x = 0;
        // Label spacing in seconds is ceil(65 / zoom), at least 1, which keeps labels about 65 px
        // or more apart: zoom 10 gives a label every 7 s, and zoom 100 gives one every second.
        double step = Math.Max(1, Math.Ceiling(65 / zoom));
        for (double t = 0; t <= duration; t += step)
        {
            TextBlock label = new() { Text = ClockText(t), Foreground = Muted, FontSize = 9 };
            Canvas.SetLeft(label, trackLeft + t * zoom);
            Canvas.SetTop(label, 2);
            timeline.Children.Add(label);
        }
        for (int n = 0; n < ranges.Count; n++)
        {
            ClipRange range = ranges[n];
            int index = n;
            Grid card = new();
            card.ClipToBounds = true;
            card.Background = ColorBrush("#424242");
            card.Children.Add(new TimelinePictures(job.Thumbnail, job.Filmstrip, job.Info, range.Start, range.End, range.Reversed));
            card.Children.Add(new TextBlock
            {
                Text = (range.Reversed ? "倒放 · " : "") + (range.Muted ? "静音 · " : "") + job.File,
                FontSize = 10,
                Background = ColorBrush("#B01B1B1B"),
                Foreground = Brushes.White,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Top
            });
            // Tiles are at least 3 px wide so very short ranges stay visible, and they are laid
            // out back to back by the running total x of the previous range durations.
            Border tile = new()
            {
                Width = Math.Max(3, range.Duration * zoom),
                Height = 48,
                Background = ColorBrush("#424242"),
                BorderThickness = new Thickness(2),
                BorderBrush = index == selectedClip ? Accent : ColorBrush("#498B99"),
                Child = card,
                Tag = index
            };
            ApplySelectionVisual(tile, index == selectedClip);
            AddTrimHandles(card, index);
            tile.MouseLeftButtonDown += (_, e) =>
            {
                selectedClip = index;
                // A double-click sends the tile's left edge, 16 + x * zoom, to SetEditCursor,
                // which maps it back to this range's start time; marking the event handled keeps
                // the timeline's own click handler from also moving the cursor.
                if (e.ClickCount == 2) SetEditCursor(Canvas.GetLeft(tile));
                else DrawTimeline();
                e.Handled = true;
            };
            Canvas.SetLeft(tile, trackLeft + x * zoom);
            Canvas.SetTop(tile, 26);
            timeline.Children.Add(tile);
            x += range.Duration;
        }
        timeline.Children.Add(new Line { X1 = trackLeft + editCursor * zoom, X2 = trackLeft + editCursor * zoom, Y1 = 20, Y2 = 80, Stroke = Brushes.White, StrokeThickness = 1, IsHitTestVisible = false });
        timelineHint.Text = "素材预览 · 成品时长 " + ClockText(duration) + " · 拖动片段两端调整时长；点素材卡片 + 加入主轨道";
    }

    private void DrawTrackTimeline()
    {
        selectedClip = Math.Clamp(selectedClip, 0, trackSegments.Count - 1);
        double zoom = timelineZoom.Value;
        const double trackLeft = 16;
        timeline.Width = Math.Max(500, trackLeft + TrackDuration * zoom + 16);
        double x = 0;
        double step = Math.Max(1, Math.Ceiling(65 / zoom));
        for (double t = 0; t <= TrackDuration; t += step)
        {
            TextBlock label = new() { Text = ClockText(t), Foreground = Muted, FontSize = 9 };
            Canvas.SetLeft(label, trackLeft + t * zoom);
            Canvas.SetTop(label, 2);
            timeline.Children.Add(label);
        }
        for (int n = 0; n < trackSegments.Count; n++)
        {
            TrackSegment segment = trackSegments[n];
            int index = n;
            // The source job is matched by source path; if it is no longer in jobs, the tile shows
            // only its label, without pictures.
            TranscodeJob? source = jobs.FirstOrDefault(job => job.Source == segment.Source);
            Grid card = new();
            card.ClipToBounds = true;
            card.Background = ColorBrush("#393939");
            if (source != null) card.Children.Add(new TimelinePictures(source.Thumbnail, source.Filmstrip, segment.Info, segment.Start, segment.End, segment.Reversed));
            card.Children.Add(new TextBlock { Text = (segment.Reversed ? "倒放 · " : "") + (segment.Muted ? "静音 · " : "") + Path.GetFileName(segment.Source), FontSize = 10, Foreground = Brushes.White, Background = ColorBrush("#B01B1B1B"), VerticalAlignment = VerticalAlignment.Top, TextTrimming = TextTrimming.CharacterEllipsis });
            AddTrimHandles(card, index);
            Border tile = new()
            {
                Tag = index,
                Width = Math.Max(3, segment.Duration * zoom),
                Height = 48,
                BorderThickness = new Thickness(2),
                BorderBrush = index == selectedClip ? Accent : ColorBrush("#717171"),
                Child = card
            };
            ApplySelectionVisual(tile, index == selectedClip);
            ContextMenu menu = new();
            // Each menu item captures this tile's index, so moving earlier or later acts on the
            // right segment even if a different clip is selected.
            foreach ((string text, int delta) in new[] { ("前移", -1), ("后移", 1) })
            {
                MenuItem item = new() { Header = text };
                item.Click += (_, _) => MoveTrackClip(delta, index);
                menu.Items.Add(item);
            }
            AttachTrackReordering(tile, index);
            tile.ContextMenu = menu;
            Canvas.SetLeft(tile, trackLeft + x * zoom);
            Canvas.SetTop(tile, 26);
            timeline.Children.Add(tile);
            x += segment.Duration;
        }
        timeline.Children.Add(new Line { X1 = trackLeft + editCursor * zoom, X2 = trackLeft + editCursor * zoom, Y1 = 20, Y2 = 80, Stroke = Brushes.White, StrokeThickness = 1, IsHitTestVisible = false });
        timelineHint.Text = $"主轨道 · {trackSegments.Count} 个片段 · 总时长 {TimelineClock(TrackDuration)} · {(EditUnlocked ? "拖动两端调整时长；按顺序拼接导出" : "本批参数已固定，重新编辑请新建批次")}";
    }

    /// <summary>
    /// The change callback works on a copy of the current ranges. If validation fails, the job's
    /// clip list is restored and the exception rethrown, so no undo entry is recorded.
    /// </summary>
    private void ApplyEdit(Func<List<ClipRange>, List<ClipRange>> change)
    {
        TranscodeJob job = EditingJob ?? throw new ArgumentException("请先选择左侧素材。");
        if (!EditUnlocked) throw new ArgumentException("当前批次已锁定，请新建批次后剪辑。");
        List<ClipRange> next = change(ClipEditing.Ranges(job).ToList());
        List<ClipRange>? previous = job.Clips;
        job.Clips = next;
        try { ClipEditing.Validate(job); }
        catch { job.Clips = previous; throw; }
        if (!undoEdits.TryGetValue(job, out Stack<List<ClipRange>>? editUndo)) undoEdits[job] = editUndo = new Stack<List<ClipRange>>();
        // Undo stores a copy of the previous list, or null when the job had no explicit clip list,
        // so an undo can return to that state; any new edit discards the redo history.
        editUndo.Push(previous != null ? previous.ToList() : null!);
        redoEdits.Remove(job);
        EditsChanged(job);
    }

    private void EditsChanged(TranscodeJob job)
    {
        // The cursor is clamped into the new duration; for example, a cursor at 12 s after
        // trimming the job to 8 s moves to 8 s. The seek maximum is kept at no less than 0.1 so
        // the slider never has a zero range.
        previewDuration = ClipEditing.Duration(job);
        editCursor = Math.Clamp(editCursor, 0, previewDuration);
        seek.Maximum = Math.Max(.1, previewDuration);
        SeekEdited(editCursor);
        DrawTimeline();
        Refresh();
    }
}
