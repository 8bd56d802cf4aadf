/*
 * Builds a searchable tool panel and lets the user reorder main-track segments by dragging. Each
 * change to the search text runs ApplyToolSearch, which filters tool buttons by category and by a
 * keyword string from ToolSearchText, then reports a count in a notice. A drag started in
 * AttachTrackReordering carries a TrackDragSource; UpdateTrackDrop and CompleteTrackDrop both
 * check it with CanReorder and use TrackInsertionIndex to turn the pointer into a slot.
 * AnimateTrackAdditions flies thumbnail ghosts from source rows to new timeline tiles, and
 * TrackState and CreateTrackJob snapshot or package the segment list.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private UIElement BuildToolSearch()
    {
        var search = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        // The top margin drops to 4 on windows shorter than 740, the same height threshold
        // ApplyToolSearch uses to decide whether the notice is shown.
        SizeChanged += (_, _) => search.Margin = new Thickness(0, ActualHeight < 740 ? 4 : 10, 0, 0);
        AutomationProperties.SetName(toolSearch, "搜索功能"); toolSearch.ToolTip = "输入功能名称或用途，例如：混剪、字幕、裁剪"; search.Children.Add(toolSearch);
        var hint = new TextBlock { Text = "搜索功能，如：字幕、混剪", FontSize = 12, Foreground = Muted, Margin = new Thickness(11, 0, 34, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, TextTrimming = TextTrimming.CharacterEllipsis }; search.Children.Add(hint);
        var clear = new Button { Content = "×", Width = 28, Height = 28, Padding = new Thickness(0), Margin = new Thickness(0, 0, 3, 0), HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed, ToolTip = "清除搜索" };
        AutomationProperties.SetName(clear, "清除功能搜索"); clear.Click += (_, _) => { toolSearch.Clear(); toolSearch.Focus(); }; search.Children.Add(clear);
        // The hint shows only for truly empty text, but filtering uses the trimmed query, so
        // whitespace hides the hint without filtering. A non-blank query forces the "全部" category
        // so the search spans every group.
        toolSearch.TextChanged += (_, _) => { hint.Visibility = toolSearch.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; clear.Visibility = toolSearch.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible; if (toolSearch.Text.Trim().Length > 0) toolCategories["全部"].IsChecked = true; ApplyToolSearch(); };
        // Escape is consumed only when there is text to clear; with an empty box it passes on to
        // other handlers.
        toolSearch.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape && toolSearch.Text.Length > 0) { toolSearch.Clear(); e.Handled = true; } };
        return new StackPanel { Children = { search, toolSearchNotice } };
    }
    private void ApplyToolSearch()
    {
        var query = toolSearch.Text.Trim();
        // visible counts only tools that actually end up shown. grouped records every button
        // inside a group so the second loop handles just the guided tools that sit outside groups.
        int visible = 0; var grouped = new HashSet<Button>();
        foreach (var group in toolGroups)
        {
            // Only buttons nested exactly two levels deep (group panel, then row panels) are
            // found.
            var buttons = ((Panel)group.Value).Children.OfType<Panel>().SelectMany(row => row.Children.OfType<Button>()).ToArray();
            // Under "全部" every group except "工作流" is in scope; otherwise only the selected group
            // is.
            bool categoryMatch = selectedToolCategory == "全部" ? group.Key != "工作流" : selectedToolCategory == group.Key;
            foreach (var button in buttons)
            {
                // The search name is the guidedTools key whose Original is this button, falling
                // back to the button's content and then to an empty string.
                grouped.Add(button); string name = guidedTools.FirstOrDefault(item => item.Value.Original == button).Key ?? button.Content.ToString() ?? "";
                bool match = ProductToolAllowed(name) && (query.Length == 0 || ToolSearchText(name).Contains(query, StringComparison.OrdinalIgnoreCase));
                // Button visibility ignores the category, but a match is counted only when its
                // group is in scope, so matches in hidden groups do not inflate the count.
                button.Visibility = match ? Visibility.Visible : Visibility.Collapsed; if (match && categoryMatch) visible++;
            }
            // A group is shown only when it is in scope and keeps at least one visible button.
            group.Value.Visibility = categoryMatch && buttons.Any(b => b.Visibility == Visibility.Visible) ? Visibility.Visible : Visibility.Collapsed;
        }
        // Guided tools outside any group are filtered by the query alone and are counted whenever
        // they match.
        foreach (var cue in guidedTools.Where(item => !grouped.Contains(item.Value.Original)))
        {
            var (name, tool) = cue; bool match = ProductToolAllowed(name) && (query.Length == 0 || ToolSearchText(name).Contains(query, StringComparison.OrdinalIgnoreCase));
            tool.Original.Visibility = match ? Visibility.Visible : Visibility.Collapsed; if (match) visible++;
        }
        foreach (var heading in toolGroupHeadings) heading.Visibility = selectedToolCategory == "全部" ? Visibility.Visible : Visibility.Collapsed;
        // Under "全部" the workflow group is out of scope, so when the query matches a workflow spec
        // the notice points the user to the home page instead.
        bool workflowHidden = selectedToolCategory == "全部" && query.Length > 0 && WorkflowToolSpecs.Any(spec => ToolSearchText(spec.Name).Contains(query, StringComparison.OrdinalIgnoreCase));
        toolSearchNotice.Text = visible == 0 ? (workflowHidden ? "此功能位于首页创作中心，点击顶部“退出编辑”即可返回。" : "没有找到匹配功能。试试“字幕”“声音”或“裁剪”，也可清除搜索查看全部。") : $"找到 {visible} 项功能" + (workflowHidden ? "，完整制作流程可在首页创作中心打开。" : "");
        // The notice appears only for a non-empty query; on windows shorter than 740 it appears
        // only when nothing matched.
        toolSearchNotice.Visibility = query.Length > 0 && (ActualHeight >= 740 || visible == 0) ? Visibility.Visible : Visibility.Collapsed;
        toolScroller?.ScrollToTop();
    }
    /// <summary>
    /// Builds one haystack from the internal name, the display name, aliases for both, and, for
    /// workflow specs, "工作流" plus the tags and description. A substring found anywhere in it counts
    /// as a match, and missing aliases add empty text.
    /// </summary>
    private static string ToolSearchText(string name)
    {
        string displayName = FeatureNames.Display(name);
        var workflow = WorkflowToolSpecs.FirstOrDefault(spec => spec.Name == displayName);
        string workflowText = workflow is null
            ? ""
            : "工作流 " + string.Join(" ", workflow.Tags) + " " + workflow.Description;

        string keywords = ToolSearchAliases.GetValueOrDefault(name, "");
        string displayKeywords = ToolSearchAliases.GetValueOrDefault(displayName, "");
        return $"{name} {displayName} {keywords} {displayKeywords} {workflowText}";
    }
    /// <summary>
    /// Undoes ExplainUnavailableTools. The map is cleared so the next explanation saves fresh
    /// tooltips.
    /// </summary>
    private void RestoreToolHints()
    {
        foreach (var (button, hint) in originalToolHints) button.ToolTip = hint;
        originalToolHints.Clear();
    }
    private void ExplainUnavailableTools()
    {
        foreach (var tool in guidedTools.Values)
        {
            // Every tool gets ShowOnDisabled, so tooltips appear even on disabled buttons.
            ToolTipService.SetShowOnDisabled(tool.Original, true);
            if (!tool.Original.IsEnabled)
            {
                // The original tooltip is saved before it is replaced, so RestoreToolHints can put
                // it back.
                originalToolHints[tool.Original] = tool.Original.ToolTip;
                // When editing is unlocked, the message depends on whether the composition has
                // clips: with clips it asks for video clips, without clips it asks for an import.
                // When editing is locked, it asks the user to pause or finish processing.
                tool.Original.ToolTip = EditUnlocked
                    ? (composition?.Clips.Any() == true ? "这个功能需要视频片段。请先把视频加入时间轴。" : "请先导入素材，再点击素材上的“＋”加入时间轴。")
                    : "请先暂停或完成当前处理，再使用此功能。";
            }
        }
    }
    private void AnimateTrackAdditions(IReadOnlyList<(TranscodeJob Job, Guid Id)> additions)
    {
        // Nothing runs when system animations are off, when there are no additions, or when the
        // window content is not a Grid.
        if (!SystemParameters.ClientAreaAnimation || additions.Count == 0 || Content is not Grid content) return;
        // Layout is forced first so newly added timeline tiles have positions before
        // TranslatePoint is called.
        content.UpdateLayout();
        // The overlay canvas is created once and reused. It ignores hit-testing so it never blocks
        // input, and z-index 100 with a full row span keeps it above the whole grid.
        addAnimationLayer ??= new Canvas { IsHitTestVisible = false, ClipToBounds = true };
        if (!content.Children.Contains(addAnimationLayer))
        {
            System.Windows.Controls.Panel.SetZIndex(addAnimationLayer, 100);
            Grid.SetRowSpan(addAnimationLayer, content.RowDefinitions.Count);
            content.Children.Add(addAnimationLayer);
        }
        // At most eight ghosts are animated per batch.
        foreach (var (job, id) in additions.Take(8))
        {
            // An addition is skipped when its source row is not realized or visible, or when no
            // visible timeline tile is tagged with its id.
            if (sourceGrid.ItemContainerGenerator.ContainerFromItem(job) is not FrameworkElement row
                || !row.IsVisible
                || timeline.Children.OfType<Border>().FirstOrDefault(t => t.Tag is not null && t.Tag.Equals(id)) is not { } target
                || !target.IsVisible) continue;
            Point start, end;
            try
            {
                start = row.TranslatePoint(new Point(0, 0), content);
                end = target.TranslatePoint(new Point(0, 0), content);
            }
            catch (InvalidOperationException ex)
            {
                // If either element has already left the visual tree, the translation throws; that
                // addition is logged as a warning and skipped.
                Trace.TraceWarning($"轨道已更新，跳过离开可视树的动画：{ex.Message}"); continue;
            }
            // The ghost starts from the row size clamped to 40–150 wide and 36–100 high, so a
            // 300×24 row gives a 150×36 ghost.
            double ghostWidth = Math.Clamp(row.ActualWidth, 40, 150), ghostHeight = Math.Clamp(row.ActualHeight, 36, 100);
            // The ghost is skipped when the target has no size or its top-left corner lies outside
            // the content grid.
            if (target.ActualWidth <= 0 || target.ActualHeight <= 0 || end.X < 0 || end.Y < 0 || end.X >= content.ActualWidth || end.Y >= content.ActualHeight) continue;
            var ghost = new Border
            {
                Width = ghostWidth, Height = ghostHeight,
                CornerRadius = new CornerRadius(8),
                BorderBrush = Accent,
                BorderThickness = new Thickness(1.5),
                Background = job.Thumbnail is null ? ColorBrush("#204A46") : new ImageBrush(job.Thumbnail) { Stretch = Stretch.UniformToFill },
                Opacity = .9,
                IsHitTestVisible = false
            };
            Canvas.SetLeft(ghost, start.X); Canvas.SetTop(ghost, start.Y);
            addAnimationLayer.Children.Add(ghost);
            var duration = TimeSpan.FromMilliseconds(380);
            var easing = new CubicEase { EasingMode = EasingMode.EaseOut };
            DoubleAnimation Move(double from, double to) => new(from, to, new Duration(duration)) { EasingFunction = easing };
            ghost.BeginAnimation(Canvas.LeftProperty, Move(start.X, end.X));
            ghost.BeginAnimation(Canvas.TopProperty, Move(start.Y, end.Y));
            // The ghost's width animates toward the target width, capped at 150, and its height
            // toward the target height.
            ghost.BeginAnimation(WidthProperty, Move(ghostWidth, Math.Min(target.ActualWidth, 150)));
            ghost.BeginAnimation(HeightProperty, Move(ghostHeight, target.ActualHeight));
            // The fade starts 60 ms late and ends at 440 ms, after the 380 ms move. Removing the
            // ghost on Completed stops ghosts from piling up on the layer.
            var fade = new DoubleAnimation(.9, .15, new Duration(duration)) { BeginTime = TimeSpan.FromMilliseconds(60) };
            fade.Completed += (_, _) => addAnimationLayer.Children.Remove(ghost);
            ghost.BeginAnimation(OpacityProperty, fade);
        }
    }
    private void AttachTrackReordering(Border tile, int index)
    {
        // index is captured when the tile is wired. pressed holds the press point while a drag
        // could still start, and null means no drag is pending.
        Point? pressed = null;
        tile.MouseLeftButtonDown += (_, e) =>
        {
            if (!EditUnlocked) return;
            selectedClip = index;
            // A double click moves the edit cursor to the tile's left edge and cancels any pending
            // drag.
            if (e.ClickCount == 2) { SetEditCursor(Canvas.GetLeft(tile)); pressed = null; }
            else { pressed = e.GetPosition(tile); tile.BorderBrush = Accent; }
            e.Handled = true;
        };
        tile.MouseLeftButtonUp += (_, e) =>
        {
            if (pressed is null) return;
            // A release that never became a drag redraws the timeline, which also resets the
            // highlighted border.
            pressed = null; DrawTimeline(); e.Handled = true;
        };
        tile.MouseMove += (_, e) =>
        {
            // The index check guards against the segment list having shrunk since this tile was
            // drawn.
            if (pressed is not { } start || e.LeftButton != MouseButtonState.Pressed || !EditUnlocked || index >= trackSegments.Count) return;
            var position = e.GetPosition(tile);
            // The drag starts only after the pointer moves past the system minimum drag distance
            // on either axis.
            if (Math.Abs(position.X - start.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(position.Y - start.Y) < SystemParameters.MinimumVerticalDragDistance) return;
            pressed = null;
            // The payload carries this window, the index and the segment object so CanReorder can
            // reject drags from elsewhere or drags that have gone stale.
            var data = new DataObject(TrackReorderFormat, new TrackDragSource(this, index, trackSegments[index]));
            try
            {
                tile.Opacity = .55;
                DragDrop.DoDragDrop(tile, data, DragDropEffects.Move);
            }
            finally
            {
                tile.Opacity = 1;
                ClearTrackDropMarker();
                DrawTimeline();
            }
            e.Handled = true;
        };
    }
    /// <summary>
    /// The drop is accepted only if the segment at the recorded index is still the same object, so
    /// a drag begun before the list changed is refused.
    /// </summary>
    private bool CanReorder(IDataObject data) => EditUnlocked && data.GetData(TrackReorderFormat) is TrackDragSource source && source.Owner == this
        && source.Index >= 0 && source.Index < trackSegments.Count && ReferenceEquals(trackSegments[source.Index], source.Segment);
    private int TrackInsertionIndex(double x)
    {
        // Pixels become time by subtracting the 16 px left gutter and dividing by the zoom. A slot
        // is the first segment whose midpoint lies past that time. With zoom 10 and durations 4
        // and 6, x=56 gives time 4; that is not before 2 but is before 7, so the slot is 1.
        // Positions past the end give Count.
        double time = (x - 16) / timelineZoom.Value, start = 0;
        for (int i = 0; i < trackSegments.Count; i++)
        {
            if (time < start + trackSegments[i].Duration / 2) return i;
            start += trackSegments[i].Duration;
        }
        return trackSegments.Count;
    }
    private void UpdateTrackDrop(DragEventArgs e, ScrollViewer scroll)
    {
        e.Handled = true;
        e.Effects = CanReorder(e.Data) ? DragDropEffects.Move : DragDropEffects.None;
        if (e.Effects == DragDropEffects.None) { ClearTrackDropMarker(); return; }
        var p = e.GetPosition(scroll);
        // While the pointer is within 32 px of either edge, the view scrolls 12 px per drag-over
        // event.
        if (p.X < 32) scroll.ScrollToHorizontalOffset(Math.Max(0, scroll.HorizontalOffset - 12));
        else if (p.X > scroll.ActualWidth - 32) scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset + 12);
        int index = TrackInsertionIndex(e.GetPosition(timeline).X);
        // The marker sits at the start time of the insertion slot, which is the inverse of
        // TrackInsertionIndex.
        double x = 16 + trackSegments.Take(index).Sum(s => s.Duration) * timelineZoom.Value;
        ClearTrackDropMarker();
        trackDropMarker = new() { X1 = x, X2 = x, Y1 = 20, Y2 = 80, Stroke = Accent, StrokeThickness = 3, IsHitTestVisible = false };
        timeline.Children.Add(trackDropMarker);
    }
    private void ClearTrackDropMarker()
    {
        if (trackDropMarker is not null) timeline.Children.Remove(trackDropMarker);
        trackDropMarker = null;
    }
    private void CompleteTrackDrop(IDataObject data, double x)
    {
        ClearTrackDropMarker();
        if (!CanReorder(data)) return;
        var source = (TrackDragSource)data.GetData(TrackReorderFormat)!;
        int insertion = TrackInsertionIndex(x);
        // The insertion slot counts the source itself, and removing the source first shifts later
        // slots down by one. With source 1, slot 3 gives target 2, while slots 1 and 2 both give
        // target 1, which is a no-op.
        int target = insertion > source.Index ? insertion - 1 : insertion;
        if (target == source.Index) return;
        ApplyTrackEdit(segments =>
        {
            var moved = segments[source.Index];
            segments.RemoveAt(source.Index); segments.Insert(target, moved);
            selectedClip = target;
            // The edit cursor moves to the start time of the moved segment.
            editCursor = segments.Take(target).Sum(s => s.Duration);
            return segments;
        });
        status.Text = $"已调整片段顺序 · 第 {target + 1} 段 · 可撤销";
    }
    private void CancelTrackSeek()
    {
        // Bumping trackPreviewVersion and clearing the pending seek, play and switching flags
        // leaves no queued track seek behind.
        trackPreviewVersion++;
        pendingTrackSeek = null; pendingTrackPlaying = false; trackPreviewSwitching = false;
    }
    /// <summary>
    /// The segment list is copied and the composition cloned, so later edits do not change the
    /// snapshot. The fifth and sixth values are always null and empty.
    /// </summary>
    private TrackSnapshot TrackState() => new(trackSegments.ToList(), selectedClip, editCursor, trackWorkspaceActive, null, "", composition?.Clone(), compositionSelectedClip, compositionSelectedTrack, ReadOptions().AspectRatio);
    private double TrackDuration => trackSegments.Sum(s => s.Duration);
    private TranscodeJob CreateTrackJob()
    {
        // An empty track throws ArgumentException with a user-facing message.
        if (trackSegments.Count == 0) throw new ArgumentException("请先把素材加入主轨道。");
        var first = trackSegments[0];
        // The job takes its source and info from the first segment and copies the whole segment
        // list. It is validated before the plan is built from the first segment's info and the
        // current options.
        var job = new TranscodeJob { Source = first.Source, Info = first.Info, Segments = [.. trackSegments], DisplayName = "主轨道成品", Status = "已就绪" };
        TrackEditing.Validate(job);
        job.Plan = TranscodePlan.Create(first.Info, ReadOptions());
        return job;
    }
}
