/*
 * Draws the multi-track composition timeline onto a canvas and handles dragging clips between
 * positions and tracks. DrawCompositionTimeline clears the canvas and rebuilds it from the
 * composition: a time ruler, track labels with toggles and menus, the clip tiles inside the
 * visible window, an optional caption row and a tagged playhead line. Every element is placed
 * through AddCompositionElement, where x is CompositionAxis plus seconds times timelineZoom.Value.
 * A drag on a clip tile carries a CompositionDragSource that holds the grab offset in seconds.
 * CompositionDragOver tests the target track, draws a single marker at the time
 * SnapCompositionTime returns, and scrolls near the view edges.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VideoWorkbench
{
    public sealed partial class MainWindow
    {
        void DrawCompositionTimeline()
        {
            if (composition is null) return;
            timeline.Children.Clear();
            timeline.Background = Brushes.Transparent;
            var viewportWidth = timelineScroll?.ViewportWidth > 0 ? Math.Min(780, timelineScroll.ViewportWidth) : 780;
            // The canvas always spans at least 10 seconds plus 80px of tail. For example, with
            // zoom 20, duration 30 and a 780px viewport, the width is max(780, CompositionAxis +
            // 680).
            timeline.Width = Math.Max(viewportWidth, CompositionAxis + Math.Max(10, composition.Duration) * timelineZoom.Value + 80);
            // The 24px ruler strip comes first, then one row per track, then a 44px caption row
            // only when cues exist.
            timeline.Height = 24 + composition.Tracks.Count * CompositionRow + (composition.Captions.Cues.Count == 0 ? 0 : 44);
            var selected = SelectedCompositionClip is not null;
            // The pattern also matches when no track is selected, so a null selection counts as
            // editable.
            var selectedTrack = EditUnlocked && SelectedCompositionTrack is not { Locked: true };
            // All edit buttons start from the selection state. The undo and redo buttons (indices
            // 0 and 1) are then overridden by their stacks alone, and image or audio clips switch
            // off their specific indices.
            foreach (var button in editButtons) button.IsEnabled = selectedTrack && selected;
            editButtons[0].IsEnabled = EditUnlocked && trackUndo.Count > 0;
            editButtons[1].IsEnabled = EditUnlocked && trackRedo.Count > 0;
            if (SelectedCompositionClip?.Info.Kind == MediaKind.Image) editButtons[8].IsEnabled = false;
            if (SelectedCompositionClip?.Info.Kind == MediaKind.Audio) foreach (var i in new[] { 9, 10, 11, 12 }) editButtons[i].IsEnabled = false;
            // The tick spacing is a whole number of seconds chosen so that labels sit about 65px
            // apart: zoom 20 gives ceil(3.25) = 4 s, and zoom 100 gives 1 s.
            var step = Math.Max(1, Math.Ceiling(65 / timelineZoom.Value));
            // The visible time window is widened by 160px on each side, so tiles entering the view
            // are already drawn; with no viewport, 1200px is assumed.
            var visibleStart = Math.Max(0, ((timelineScroll?.HorizontalOffset ?? 0) - CompositionAxis - 160) / timelineZoom.Value);
            var visibleEnd = ((timelineScroll?.HorizontalOffset ?? 0) + (timelineScroll?.ViewportWidth > 0 ? timelineScroll.ViewportWidth : 1200) + 160) / timelineZoom.Value;
            // The first tick is floored to a multiple of step so that labels stay aligned while
            // scrolling.
            for (var value = Math.Floor(visibleStart / step) * step; value <= Math.Min(Math.Max(10, composition.Duration), visibleEnd); value += step) AddCompositionElement(new TextBlock { Text = ClockText(value), Foreground = Muted, FontSize = 9 }, CompositionAxis + value * timelineZoom.Value, 2);
            // This adds a label for the exact end time, but only when it doesn't crowd the last
            // tick. With step 4 and zoom 20, a duration of 127 leaves 3 s = 60px > 48 and is
            // shown, while 125 leaves 20px and is skipped.
            if (composition.Duration > 60 && composition.Duration <= visibleEnd && composition.Duration >= visibleStart && composition.Duration % step * timelineZoom.Value > 48) AddCompositionElement(new TextBlock { Text = ClockText(composition.Duration), Foreground = Muted, FontSize = 9 }, CompositionAxis + composition.Duration * timelineZoom.Value - 44, 2);
            for (var t = 0; t < composition.Tracks.Count; t++)
            {
                var track = composition.Tracks[t];
                var y = 24 + t * CompositionRow;
                var label = new StackPanel { Width = 92, Margin = new(4, 0, 0, 0) };
                label.Children.Add(new TextBlock { Text = track.Name, FontSize = 10, Foreground = track.Id == compositionSelectedTrack ? Accent : Muted, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new(0, 4, 0, 4) });
                var flags = new StackPanel { Orientation = Orientation.Horizontal };
                // The action index says which toggle TrackToggle performs (0 mute, 1 lock, 2
                // visibility), and each button label reflects the current state.
                foreach (var (text, tip, action) in new[] { (track.Muted ? "静" : "声", "轨道静音", 0), (track.Locked ? "解" : "锁", "锁定 / 解锁轨道", 1), (track.Visible ? "显" : "隐", "显示 / 隐藏画面", 2) })
                {
                    // Audio-only tracks have nothing to show, so their visibility toggle is left
                    // out.
                    if (track.AudioOnly && action == 2) continue;
                    var flag = new Button { Content = text, ToolTip = tip, Width = 24, Height = 21, Padding = new(0), FontSize = 9, Margin = new(0, 0, 3, 0), IsEnabled = EditUnlocked };
                    flag.Click += TrackToggle(track, (text, tip, action));
                    flags.Children.Add(flag);
                }
                label.Children.Add(flags);
                label.MouseLeftButtonDown += TrackSelect(track);
                var trackMenu = new ContextMenu();
                // Each item passes -1 or +1 to moveTrack as the direction.
                foreach (var direction in new[] { -1, 1 })
                {
                    var item = new MenuItem { Header = direction < 0 ? "轨道上移" : "轨道下移" };
                    item.Click += (_, _) => moveTrack(track, direction);
                    trackMenu.Items.Add(item);
                }
                foreach (var volumePercent in new[] { 0, 50, 100, 150, 200 })
                {
                    var item = new MenuItem { Header = "音量 " + volumePercent + "%" };
                    item.Click += (_, _) => setTrackVolume(track, volumePercent);
                    trackMenu.Items.Add(item);
                }
                var deleteTrack = new MenuItem { Header = "删除轨道" };
                deleteTrack.Click += TrackRemove(track);
                trackMenu.Items.Add(deleteTrack);
                label.ContextMenu = trackMenu;
                AddCompositionElement(label, 0, y);
                // The separator is not hit-testable, so clicks fall through to whatever lies
                // underneath.
                var laneLine = new Border { Width = timeline.Width - CompositionAxis, Height = 1, Background = Line, IsHitTestVisible = false };
                AddCompositionElement(laneLine, CompositionAxis, y + CompositionRow - 5);
                // Only clips overlapping the visible window get tiles, and they are added in start
                // order so later clips draw over earlier ones.
                foreach (var clip in track.Clips.Where(c => c.TimelineEnd >= visibleStart && c.At <= visibleEnd).OrderBy(c => c.At))
                {
                    // A thumbnail job matches by source.
                    var job = jobs.FirstOrDefault(j => j.Source == clip.Source);
                    var content = new Grid { ClipToBounds = true, Background = ColorBrush(track.AudioOnly ? "#294449" : "#3A3A3A") };
                    // Thumbnail pictures appear only when a job for the same source exists, and
                    // the first matching job is used.
                    if (job is not null) content.Children.Add(new TimelinePictures(job.Thumbnail, job.Filmstrip, clip.Info, clip.Start, clip.End, clip.Reversed));
                    AddClipWaveform(content, clip, track);
                    content.Children.Add(new TextBlock { Text = (clip.Muted ? "静音 · " : "") + (clip.Reversed ? "倒放 · " : "") + System.IO.Path.GetFileName(clip.Source), Foreground = Brushes.White, FontSize = 9, Background = ColorBrush("#B01B1B1B"), VerticalAlignment = VerticalAlignment.Top, TextTrimming = TextTrimming.CharacterEllipsis });
                    AddCompositionTrimHandles(content, clip, track);
                    AddFadeHandles(content, clip, track);
                    // The width is at least 4px, so very short clips stay clickable. Tag holds the
                    // clip id, which the drag handler uses to pick out clip tiles among the canvas
                    // Borders. Hidden video tracks are dimmed to 45%.
                    var tile = new Border { Width = Math.Max(4, clip.Duration * timelineZoom.Value), Height = 46, BorderBrush = clip.Id == compositionSelectedClip ? Accent : ColorBrush(track.AudioOnly ? "#568B90" : "#717171"), BorderThickness = new(2), Child = content, Opacity = track.Visible || track.AudioOnly ? 1 : .45, Tag = clip.Id };
                    ApplySelectionVisual(tile, IsCompositionSelected(clip));
                    var clipMenu = new ContextMenu();
                    var properties = new MenuItem { Header = "片段设置 · 位置 / 音量 / 透明度", IsEnabled = EditUnlocked && !track.Locked };
                    // The clip is selected first so that the properties dialog opens for this
                    // clip.
                    properties.Click += async (_, _) => { selectCompositionClip(track, clip); await SafeAsync(OpenCompositionClipPropertiesAsync); };
                    clipMenu.Items.Add(properties);
                    tile.ContextMenu = clipMenu;
                    // While IsCompositionEditing is true, the right press is marked handled before
                    // it reaches the tile.
                    tile.PreviewMouseRightButtonDown += (_, e) => { if (IsCompositionEditing) e.Handled = true; };
                    AttachCompositionDrag(tile, clip, track);
                    // The tile is inset 3px from the top of its track row.
                    AddCompositionElement(tile, CompositionAxis + clip.At * timelineZoom.Value, y + 3);
                }
            }
            if (composition.Captions.Cues.Count > 0)
            {
                var captionY = 24 + composition.Tracks.Count * CompositionRow;
                AddCompositionElement(new TextBlock { Text = "字幕 · 双击编辑", Foreground = Muted, FontSize = 10, Margin = new(4, 6, 0, 0) }, 0, captionY);
                // Captions are projected onto timeline times first and then filtered to the
                // visible window.
                var visibleCaptions = CaptionTiming.Project(composition).Where(caption => caption.End >= visibleStart && caption.Start <= visibleEnd).ToArray();
                // Above 200 visible cues, a single overview element replaces the per-cue tiles.
                if (visibleCaptions.Length > 200)
                {
                    // Many cues are drawn by one canvas primitive instead of one control per cue.
                    var overview = new TimelineCaptionOverview(visibleCaptions, timelineZoom.Value) { Width = timeline.Width - CompositionAxis, Opacity = composition.Captions.Visible ? 1 : .45 };
                    // Only a press on the overview itself selects the caption row; presses on its
                    // children are ignored.
                    overview.MouseLeftButtonDown += (s, e) => { if (ReferenceEquals(e.OriginalSource, s)) SelectCaption(captionY); };
                    AddCompositionElement(overview, CompositionAxis, captionY + 3);
                }
                else foreach (var caption in visibleCaptions)
                {
                    // Each caption tile is at least 3px wide, and the full text is kept in the
                    // tooltip because the visible text is trimmed.
                    var tile = new Border { Width = Math.Max(3, (caption.End - caption.Start) * timelineZoom.Value), Height = 28, Background = ProductVisuals.Brush("#DDEFE9"), BorderBrush = ColorBrush("#4C807A"), BorderThickness = new(1), CornerRadius = new(4), Child = new TextBlock { Text = caption.Cue.Text, FontSize = 9, Foreground = Foreground, Margin = new(4), TextTrimming = TextTrimming.CharacterEllipsis }, ToolTip = caption.Cue.Text, Opacity = composition.Captions.Visible ? 1 : .45 };
                    tile.MouseLeftButtonDown += (s, e) => SelectCaption(captionY);
                    AddCompositionElement(tile, CompositionAxis + caption.Start * timelineZoom.Value, captionY + 3);
                }
            }
            // The playhead is added last so it draws on top. Its tag lets
            // UpdateCompositionPlayhead move it without a full redraw.
            var playhead = new Line { Tag = "composition-playhead", X1 = CompositionAxis + editCursor * timelineZoom.Value, X2 = CompositionAxis + editCursor * timelineZoom.Value, Y1 = 20, Y2 = timeline.Height, Stroke = Brushes.White, StrokeThickness = 1, IsHitTestVisible = false };
            timeline.Children.Add(playhead);
            timelineHint.Text = composition.Clips.Any() ? $"多轨道 · {composition.Tracks.Count}条 · {composition.Clips.Count()}个片段 · {TimelineClock(composition.Duration)} · 拖动主体调整位置/轨道，拖动两端裁剪" : "将视频/图片拖入视频轨道，音频拖入音频轨道；空轨道可以保留";
        }

        void AddCompositionElement(UIElement element, double x, double y)
        {
            Canvas.SetLeft(element, x);
            Canvas.SetTop(element, y);
            timeline.Children.Add(element);
        }

        void SetCompositionCursor(double x)
        {
            // Converts canvas x to seconds, clamped to the composition length, and assumes a
            // composition is loaded. With an axis of 100 and zoom 20, x = 300 gives 10 s.
            editCursor = Math.Clamp((x - CompositionAxis) / timelineZoom.Value, 0, composition.Duration);
            UpdateCompositionPlayhead();
            QueueCompositionPreview(editCursor);
        }
        void UpdateCompositionPlayhead()
        {
            // If no tagged playhead is on the canvas, nothing moves.
            if (timeline.Children.OfType<Line>().FirstOrDefault(l => Equals(l.Tag, "composition-playhead")) is { } head)
                head.X1 = head.X2 = CompositionAxis + editCursor * timelineZoom.Value;
        }
        /// <summary>
        /// Maps a canvas y to a track row. Points above the rows fall to track 0 through Math.Max,
        /// and points below the last track return null.
        /// </summary>
        CompositionTrack CompositionDropTrack(double y) => composition?.Tracks.ElementAtOrDefault(Math.Max(0, (int)Math.Floor((y - 24) / CompositionRow)));

        void AttachCompositionDrag(Border tile, CompositionClip clip, CompositionTrack track)
        {
            // Holds the press point within the tile for this tile's handlers; null means no drag
            // is armed.
            Point? pressed = null;
            tile.MouseLeftButtonDown += (_, e) =>
            {
                selectCompositionClip(track, clip);
                // Every clip tile (a Border tagged with a Guid) has its border reset and its
                // group-selection look reapplied.
                foreach (var item in timeline.Children.OfType<Border>().Where(b => b.Tag is Guid))
                {
                    item.BorderBrush = Line;
                    ApplySelectionVisual(item, SelectedGroupClips.Contains((Guid)item.Tag));
                }
                // A drag is armed only for a press with no modifier keys, so a modified click only
                // selects.
                pressed = Keyboard.Modifiers == ModifierKeys.None ? e.GetPosition(tile) : null;
                // A double click moves the cursor to the clip start and cancels the armed drag.
                if (e.ClickCount == 2) { pressed = null; editCursor = clip.At; QueueCompositionPreview(editCursor); DrawTimeline(); }
                e.Handled = true;
            };
            tile.MouseLeftButtonUp += (_, e) =>
            {
                // A release redraws only after a plain press that never became a drag.
                if (pressed is null) return;
                pressed = null;
                DrawTimeline();
                QueueCompositionPreview(editCursor);
                e.Handled = true;
            };
            tile.MouseMove += (_, e) =>
            {
                // A drag needs an armed press, the button still held, editing unlocked and an
                // unlocked track.
                if (pressed is not { } origin || e.LeftButton != MouseButtonState.Pressed || !EditUnlocked || track.Locked) return;
                var pointer = e.GetPosition(tile);
                if (Math.Abs(pointer.X - origin.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(pointer.Y - origin.Y) < SystemParameters.MinimumVerticalDragDistance) return;
                // The press is cleared before DoDragDrop, which blocks until the drop ends, so
                // later moves cannot start a second drag.
                pressed = null;
                try
                {
                    // The grab offset is sent in seconds: a press 40px into the tile at zoom 20
                    // gives 2 s, which drag-over subtracts so the clip start stays under the grab
                    // point.
                    DragDrop.DoDragDrop(tile, new DataObject(CompositionDragFormat, new CompositionDragSource(this, clip.Id, origin.X / timelineZoom.Value)), DragDropEffects.Move);
                }
                finally
                {
                    // The marker is removed and the timeline redrawn even if the drag throws.
                    ClearCompositionDropMarker();
                    DrawTimeline();
                }
                e.Handled = true;
            };
        }

        void ClearCompositionDropMarker()
        {
            if (compositionDropMarker != null) timeline.Children.Remove(compositionDropMarker);
            compositionDropMarker = null;
        }
        void CompositionDragOver(DragEventArgs e, ScrollViewer scroll)
        {
            var pointer = e.GetPosition(timeline);
            var track = CompositionDropTrack(pointer.Y);
            var move = e.Data.GetData(CompositionDragFormat) as CompositionDragSource;
            var moving = move is null ? null : composition?.Clips.FirstOrDefault(c => c.Id == move.Clip);
            var jobsForDrop = e.Data.GetData("VideoWorkbench.TrackAssets") as TranscodeJob[];
            // A drop is accepted only when editing is unlocked and the row's track exists and is
            // unlocked. A clip move must come from this window and match the track's audio kind.
            // Asset jobs must all match the track kind, and a job with no Info counts as
            // non-audio. Any other data needs a file drop.
            var accepted = EditUnlocked && track is { Locked: false }
                && (move is not null ? move.Owner == this && moving is not null && track.AudioOnly == (moving.Info.Kind == MediaKind.Audio)
                    : jobsForDrop is not null ? jobsForDrop.All(job => track.AudioOnly == (job.Info?.Kind == MediaKind.Audio))
                    : e.Data.GetDataPresent(DataFormats.FileDrop));
            // Moving a clip uses Move, while adding assets or files uses Copy.
            e.Effects = accepted ? move is null ? DragDropEffects.Copy : DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
            // The old marker is cleared on every drag-over event, so at most one is on the canvas.
            ClearCompositionDropMarker();
            if (!accepted) return;
            // The new start is the pointer time minus the grab offset, clamped at zero and then
            // snapped.
            var start = SnapCompositionTime(track, Math.Max(0, (pointer.X - CompositionAxis) / timelineZoom.Value - (move?.Offset ?? 0)), moving);
            var x = CompositionAxis + start * timelineZoom.Value;
            // The marker spans exactly the target track's row; the track being non-null implies a
            // composition.
            compositionDropMarker = new() { X1 = x, X2 = x, Y1 = 24 + composition!.Tracks.IndexOf(track) * CompositionRow, Y2 = 24 + (composition.Tracks.IndexOf(track) + 1) * CompositionRow, Stroke = Accent, StrokeThickness = 3, IsHitTestVisible = false };
            timeline.Children.Add(compositionDropMarker);
            var viewPosition = e.GetPosition(scroll);
            // Within 32px of either view edge, each drag-over event scrolls 12px.
            if (viewPosition.X < 32) scroll.ScrollToHorizontalOffset(Math.Max(0, scroll.HorizontalOffset - 12));
            else if (viewPosition.X > scroll.ActualWidth - 32) scroll.ScrollToHorizontalOffset(scroll.HorizontalOffset + 12);
        }
        double SnapCompositionTime(CompositionTrack track, double at, CompositionClip moving)
        {
            // Snap points are the start and end of the track's other clips, zero and the edit
            // cursor. For a moving clip, each point minus the clip's length is added as well, so
            // the clip's end can snap; negative points are dropped.
            var candidates = track.Clips.Where(c => c.Id != moving?.Id).SelectMany(c => new[] { c.At, c.TimelineEnd })
                .Append(0).Append(editCursor)
                .SelectMany(p => moving is null ? [p] : new[] { p, p - moving.Duration }).Where(p => p >= 0)
                .OrderBy(p => Math.Abs(p - at)).ToArray();
            // Snapping happens only within 8px. At zoom 20, a start of 5.3 next to a clip ending
            // at 5.0 is 6px away and snaps to 5.0.
            if (candidates.Length > 0 && Math.Abs(candidates[0] - at) * timelineZoom.Value <= 8) at = candidates[0];
            // The result is rounded to 1/30 s: 5.31 gives round(159.3) / 30 = 5.3.
            return Math.Max(0, Math.Round(at * 30) / 30);
        }
    }
}
