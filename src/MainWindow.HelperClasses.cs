/*
 * Small helper objects nested in the window each hold the state that one event handler or
 * predicate needs, and expose that handler or predicate as an instance method that reads its
 * fields. They cover dragging clip fade handles, filtering and sizing the sound tool browser,
 * matching buttons, dialogs and clips, fading in a dropped clip, splitting the selected segment at
 * the edit cursor, throttling transcode progress output, and laying out and driving the workspace
 * guide. Most keep a reference to the owning window, directly or through another helper. The
 * creator must fill the null! fields before attaching any handler, and async click handlers pass
 * their work through the window's SafeAsync.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private sealed partial class FadeHandleDrag
    {
        /// <summary>
        /// delta is the drag so far in seconds, and entering chooses the fade-in handle over the
        /// fade-out handle; scope keeps the clip record from when the drag began, so its FadeIn and
        /// FadeOut are the base that delta is added to.
        /// </summary>
        public double delta; public bool entering; public Thumb thumb = null!; public (MainWindow owner, CompositionClip clip, CompositionTrack track) scope;

        internal void OnDragDelta(object sender, DragDeltaEventArgs e)
        {
            // Dragging the fade-out handle left lengthens the fade, so its change is negated;
            // dividing by the zoom turns pixels into seconds, e.g. a 25 px drag at zoom 50 adds
            // 0.5 s.
            delta += (entering ? e.HorizontalChange : -e.HorizontalChange) / scope.owner.timelineZoom.Value;
            // The other fade's length limits this one, so FadeIn plus FadeOut never passes
            // Duration: duration 10, FadeOut 3, FadeIn 2 and delta 9 give 11, clamped to 7. delta
            // itself is not clamped, so a drag past the limit has to come back that far first.
            double fade = Math.Clamp((entering ? scope.clip.FadeIn : scope.clip.FadeOut) + delta, 0, scope.clip.Duration - (entering ? scope.clip.FadeOut : scope.clip.FadeIn));
            // The handle is placed by its margin, measured from the left edge for fade-in and from
            // the right edge for fade-out, 16 px down.
            thumb.Margin = new Thickness(entering ? fade * scope.owner.timelineZoom.Value : 0, 16, entering ? 0 : fade * scope.owner.timelineZoom.Value, 0);
            thumb.ToolTip = (entering ? "淡入 " : "淡出 ") + fade.ToString("0.##") + "秒";
            e.Handled = true;
        }

        internal async void OnDragCompleted(object sender, DragCompletedEventArgs e)
        {
            // A cancelled drag commits nothing to the composition.
            if (e.Canceled) return;
            await scope.owner.SafeAsync(CommitFade);
        }

        internal Task CommitFade()
        {
            // This is the same clamp as in OnDragDelta, so the stored value equals the last one
            // previewed.
            double target = Math.Clamp((entering ? scope.clip.FadeIn : scope.clip.FadeOut) + delta, 0, scope.clip.Duration - (entering ? scope.clip.FadeOut : scope.clip.FadeIn));
            scope.owner.ApplyCompositionEdit(p =>
            {
                // Track and clip are found by Id rather than by reference, because the edit
                // replaces clip records; both must still exist when the edit runs.
                CompositionTrack track = p.Tracks.First(t => t.Id == scope.track.Id);
                int index = track.Clips.FindIndex(c => c.Id == scope.clip.Id);
                // The with-expression copies the clip record with only the dragged fade changed.
                track.Clips[index] = entering ? track.Clips[index] with { FadeIn = target } : track.Clips[index] with { FadeOut = target };
            });
            return Task.CompletedTask;
        }
    }

    private sealed class SoundToolBrowser
    {
        public MainWindow owner = null!;
        public TextBox search = null!;
        public TextBlock placeholder = null!;
        public List<(StackPanel Section, UniformGrid Grid, List<SoundToolSpec> Tools)> sections = null!;
        public TextBlock counter = null!;
        public StackPanel body = null!;
        public ScrollViewer scroll = null!;

        internal Task ShowHome()
        {
            owner.ShowProductHome();
            return Task.CompletedTask;
        }

        internal Task ShowEditor()
        {
            owner.ShowProductEditor();
            return Task.CompletedTask;
        }

        internal void ApplyFilter()
        {
            string query = search.Text.Trim();
            int total = 0;
            // The placeholder shows only while the trimmed query is empty.
            placeholder.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            foreach ((StackPanel Section, UniformGrid Grid, List<SoundToolSpec> Tools) section in sections)
            {
                int shown = 0;
                foreach (SoundToolSpec tool in section.Tools)
                {
                    // An empty query matches every tool. Otherwise the name, description and
                    // search text for the key are joined and searched case-insensitively.
                    // soundPackButtons needs an entry for every tool key.
                    bool match = query.Length == 0 || (tool.Name + " " + tool.Description + " " + ToolSearchText(tool.Key)).Contains(query, StringComparison.OrdinalIgnoreCase);
                    owner.soundPackButtons[tool.Key].Visibility = match ? Visibility.Visible : Visibility.Collapsed;
                    if (match) shown++;
                }
                // A section whose tools are all hidden is collapsed, so no empty heading is left.
                section.Section.Visibility = shown == 0 ? Visibility.Collapsed : Visibility.Visible;
                total += shown;
            }
            // total counts only the tools that are shown, so it is zero only when nothing matches.
            counter.Text = total == 0 ? "没有找到相关工具，请换个关键词。" : total + " 项声音工具 · 选择后核对预览，再应用结果";
        }

        internal void OnSearchChanged(object sender, TextChangedEventArgs e)
        {
            ApplyFilter();
        }

        internal void OnSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The body is the viewer width less 88, kept between 300 and 1480; a 1000 px viewer
            // gives 912, which selects 3 columns below, and 1400 px gives 1312 and 4 columns.
            body.Width = Math.Min(1480, Math.Max(300, scroll.ActualWidth - 88));
            foreach ((StackPanel Section, UniformGrid Grid, List<SoundToolSpec> Tools) section in sections)
            {
                section.Grid.Columns = body.Width >= 1220 ? 4 : body.Width >= 860 ? 3 : 2;
            }
        }
    }

    private sealed class SoundToolButton
    {
        public SoundToolSpec spec = null!;
        public SoundToolBrowser browser = null!;

        internal async void OnClick(object sender, RoutedEventArgs e)
        {
            await browser.owner.SafeAsync(Open);
        }

        internal Task Open()
        {
            return browser.owner.OpenSoundToolAsync(spec);
        }
    }

    private sealed class ToolGroupFilter
    {
        public HashSet<Button> grouped = null!;
        public string query = null!;

        /// <summary>
        /// True for tools whose original button is not in the grouped set.
        /// </summary>
        internal bool IsUngrouped(KeyValuePair<string, GuidedTool> pair)
        {
            return !grouped.Contains(pair.Value.Original);
        }

        internal bool MatchesQuery(WorkflowToolSpec spec)
        {
            // query must be non-null. The name is compared through ToolSearchText,
            // case-insensitively.
            return ToolSearchText(spec.Name).Contains(query, StringComparison.OrdinalIgnoreCase);
        }
    }

    private sealed class ToolButtonLookup
    {
        public Button button = null!;

        internal bool Owns(KeyValuePair<string, GuidedTool> pair)
        {
            // Matches by object identity, so a different button with equal content does not count.
            return ReferenceEquals(pair.Value.Original, button);
        }
    }

    private sealed class ClipIdMatch
    {
        public Guid id;
        public MainWindow owner = null!;

        internal bool MatchesTag(Border b)
        {
            // Borders whose Tag is not a Guid never match.
            return b.Tag is Guid tag && tag == id;
        }

        internal bool Matches(CompositionClip c)
        {
            return c.Id == id;
        }
    }

    private sealed class ClipDropAnimation
    {
        public TimeSpan duration;
        public CubicEase easing = null!;
        public Border ghost = null!;
        public Border target = null!;
        public ClipIdMatch match = null!;

        /// <summary>
        /// Every animation built here shares one duration and easing, so the ghost's movements stay
        /// in step.
        /// </summary>
        internal DoubleAnimation Animation(double start, double end)
        {
            return new DoubleAnimation(start, end, duration) { EasingFunction = easing };
        }

        internal void OnCompleted(object? sender, EventArgs e)
        {
            // The ghost is removed before any check, so it never lingers, even when the target is
            // gone.
            match.owner.addAnimationLayer.Children.Remove(ghost);
            if (!target.IsVisible) return;
            // The target fades from 0.55 back to its current opacity over 180 ms, and only while
            // the clip is still part of the composition.
            if (match.owner.composition?.Clips.Any(c => c.Id == match.id) == true)
            {
                target.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.55, target.Opacity, TimeSpan.FromMilliseconds(180)));
            }
        }
    }

    private sealed class ClipSplit
    {
        public MainWindow owner = null!;
        public bool keepRight;

        internal List<TrackSegment> Apply(List<TrackSegment> segments)
        {
            (int index, double offset) = TrackEditing.At(segments, owner.editCursor);
            if (index != owner.selectedClip) throw new ArgumentException("请把播放头移到选中片段内。");
            TrackSegment segment = segments[owner.selectedClip];
            // The offset is rounded to a whole frame: 2.34 s at 30 fps gives round(70.2) = 70
            // frames, so 2.333 s.
            double cut = Math.Round(offset * segment.Info.Fps) / segment.Info.Fps;
            // When keepRight equals Reversed, End is cut and the left part is kept; otherwise
            // Start is cut. A reversed segment swaps the two sides. The list is changed in place
            // and returned.
            segments[owner.selectedClip] = keepRight == segment.Reversed ? segment with { End = cut } : segment with { Start = cut };
            return segments;
        }
    }

    private sealed class TranscodeProgressView
    {
        public TranscodeBatch work = null!;
        public MainWindow owner = null!;
        public string label = null!;
        public Stopwatch clock = null!;
        public long refreshedAt;
        public string previousFile = null!;
        public string previousStage = null!;
        public UiLatestProgress<TranscodeUiUpdate> updates = null!;

        internal void Show(TranscodeUiUpdate value)
        {
            int total = work.Jobs.Count;
            // When a job reports the completed stage, its work is already in Completed, so
            // value.Value is not added a second time; the sum is capped at total. With 4 jobs, 1
            // done and the current job at 0.5, progress is 37.5. With no jobs it is 0.
            owner.progress.Value = total == 0 ? 0 : 100d * Math.Min(total, value.Completed + (value.Stage == "已完成" ? 0 : value.Value)) / total;
            // Without a label the text shows count, file and stage; a label replaces the count and
            // file.
            owner.status.Text = label.Length == 0 ? $"{value.Completed}/{total} 已完成 · {value.File} · {value.Stage}" : label + " · " + value.Stage;
            // The same fraction as above, from 0 to 1, or null when there are no jobs.
            owner.activeWorkProgress?.Report(owner.status.Text, total == 0 ? null : (double?)(Math.Min(total, value.Completed + (value.Stage == "已完成" ? 0 : value.Value)) / total), value.Completed, total);
            // A full Refresh runs at most every 500 ms, except that a new file or a new stage
            // refreshes at once.
            if (clock.ElapsedMilliseconds - refreshedAt >= 500 || value.File != previousFile || value.Stage != previousStage)
            {
                owner.Refresh();
                refreshedAt = clock.ElapsedMilliseconds;
                previousFile = value.File;
                previousStage = value.Stage;
            }
        }

        internal void Report(TranscodeJob job, double value)
        {
            // Completed jobs are counted again on each report by scanning the whole batch.
            updates.Report(new TranscodeUiUpdate(job.File, job.Status, value, work.Jobs.Count(item => item.Status == "已完成")));
        }
    }

    private sealed class UtilityEntryLookup
    {
        public string entry = null!;

        internal bool Matches(UtilityDialog existing)
        {
            // Uses ordinal string equality, to find a dialog already open for the same entry.
            return existing.FeatureEntry == entry;
        }
    }

    private sealed class WorkspaceGuideLayout
    {
        public MainWindow owner = null!;
        public Grid body = null!;
        public DockPanel top = null!;
        public Button close = null!;

        internal async void OnCloseClick(object sender, RoutedEventArgs e)
        {
            await owner.SafeAsync(HideGuide);
        }

        internal Task HideGuide()
        {
            return owner.SetWorkspaceGuideVisibleAsync(false);
        }

        internal void OnBodySizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Stacking needs a narrow body and a tall window; below 720 px OnWindowSizeChanged
            // hides the copy, so the actions stay beside it.
            bool stacked = body.ActualWidth < 600 && owner.ActualHeight >= 720;
            Grid.SetColumnSpan(owner.workspaceGuideCopy, stacked ? 2 : 1);
            // When stacked, the actions go to the second row across both columns, aligned left
            // with a 6 px gap above.
            Grid.SetRow(owner.workspaceGuideActions, stacked ? 1 : 0);
            Grid.SetColumn(owner.workspaceGuideActions, stacked ? 0 : 1);
            Grid.SetColumnSpan(owner.workspaceGuideActions, stacked ? 2 : 1);
            owner.workspaceGuideActions.HorizontalAlignment = stacked ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            owner.workspaceGuideActions.Margin = stacked ? new Thickness(0, 6, 0, 0) : new Thickness(0);
        }

        internal void OnWindowSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Below 720 px the guide shrinks to one row: the copy is hidden and the top part is
            // docked left at 300 px wide. The close button turns into ×, with smaller padding and
            // font. NaN restores automatic width.
            bool compact = owner.ActualHeight < 720;
            owner.workspaceGuideCopy.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            DockPanel.SetDock(top, compact ? Dock.Left : Dock.Top);
            top.Width = compact ? 300 : double.NaN;
            top.Margin = compact ? new Thickness(0, 0, 8, 0) : new Thickness(0, 0, 0, 9);
            close.Content = compact ? "×" : "收起引导";
            close.ToolTip = "收起引导";
            close.Padding = compact ? new Thickness(6, 4, 6, 4) : new Thickness(10, 4, 10, 4);
            owner.workspaceGuide.Padding = compact ? new Thickness(12, 8, 12, 8) : new Thickness(16, 11, 16, 11);
            foreach (Button step in owner.workspaceGuideSteps)
            {
                step.Padding = compact ? new Thickness(7, 5, 7, 5) : new Thickness(12, 5, 12, 5);
                step.FontSize = compact ? 11 : 12;
            }
        }
    }

    private sealed class WorkspaceGuideStepSelection
    {
        public int step;
        public WorkspaceGuideLayout layout = null!;

        internal void OnClick(object sender, RoutedEventArgs e)
        {
            // The step must be set before RefreshWorkspaceGuide, which reads it.
            layout.owner.workspaceGuideStep = step;
            layout.owner.RefreshWorkspaceGuide();
        }
    }

    private sealed class WorkspaceGuideActions
    {
        public bool hasTrack;
        public MainWindow owner = null!;
        public bool hasLibrary;

        /// <summary>
        /// hasTrack and hasLibrary hold the state from when this helper was built.
        /// </summary>
        internal async Task AddMaterialAsync()
        {
            // With a track already present, no import happens and the guide moves to step 1.
            if (hasTrack)
            {
                owner.workspaceGuideStep = 1;
                return;
            }
            if (hasLibrary) await owner.AddOnboardingSelectionAsync();
            else await owner.ImportForOnboardingAsync();
            // The guide moves to step 1 only if clips or track segments exist after the add or
            // import, so a cancelled import leaves it at the current step.
            if (owner.composition?.Clips.Any() == true || owner.trackSegments.Count > 0)
            {
                owner.workspaceGuideStep = 1;
            }
        }

        internal Task ShowFirstStep()
        {
            owner.workspaceGuideStep = 0;
            return Task.CompletedTask;
        }

        internal Task OpenSubtitleEditorAsync()
        {
            return owner.OpenOnboardingToolAsync("字幕编辑");
        }

        internal Task OpenDubbingAsync()
        {
            return owner.OpenOnboardingToolAsync("替换配音");
        }

        internal Task OpenDramaRecapAsync()
        {
            return owner.OpenOnboardingToolAsync("短剧解说");
        }

        internal Task ShowExportStep()
        {
            owner.workspaceGuideStep = 2;
            return Task.CompletedTask;
        }

        internal Task OpenFinalCheckAsync()
        {
            return owner.OpenOnboardingToolAsync("成品检查");
        }

        internal Task ExportAsync()
        {
            return owner.RunExportCommandAsync(false);
        }
    }
}
