/*
 * Holds the small helper classes that give the main window's event handlers and async steps the
 * values they need. Each scope keeps a reference back to the window, either directly or through
 * another scope, plus the item, command or control the handler acts on. Most click and drop
 * handlers turn a scope method into a parameterless Func<Task> and pass it to the window's
 * SafeAsync, so synchronous and asynchronous actions go through the same wrapper. The timeline
 * drop handler is an explicit async state machine that picks one of three drop paths before it
 * awaits. The media-library handlers keep the library list and the source grid selections in step
 * and start dragging jobs onto the timeline.
 */
using System;
using System.Linq;
using System.Windows;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private sealed partial class TimelineScope
    {
        internal partial struct DropMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// Works in two passes. On the first call (state outside 0–2) it chooses and starts the
            /// drop step. If that task is not finished, it stores the awaiter and returns, and the
            /// builder calls back later with state 0, 1 or 2 to collect the result.
            /// </summary>
            void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
            {
                int state = this.state;
                MainWindow.TimelineScope scope = this.owner;
                try
                {
                    System.Runtime.CompilerServices.TaskAwaiter awaiter;
                    // A state of 0, 1 or 2 means an earlier call is resuming after an await. Any
                    // other value, such as the starting -1, means a fresh drop.
                    if (state < 0 || state > 2)
                    {
                        MainWindow.TimelineDrop drop = new MainWindow.TimelineDrop();
                        drop.scope = scope;
                        drop.e = this.e;
                        // The event is marked handled before anything is awaited, so the flag is
                        // set while the drag event is still being routed.
                        drop.e.Handled = true;
                        System.Func<System.Threading.Tasks.Task> step;
                        // An open composition takes priority over everything. Otherwise a
                        // track-reorder payload is checked, and anything else is treated as an
                        // asset drop. The state number records the branch, although all three
                        // resume the same way.
                        if (scope.owner.composition != null)
                        {
                            step = drop.DropOnComposition;
                            state = 0;
                        }
                        else if (drop.e.Data.GetDataPresent(MainWindow.TrackReorderFormat))
                        {
                            step = drop.CompleteReorder;
                            state = 1;
                        }
                        else
                        {
                            step = drop.HandleTrackDrop;
                            state = 2;
                        }

                        // The chosen step is wrapped by the window's SafeAsync, and this method
                        // awaits the task that comes back.
                        awaiter = scope.owner.SafeAsync(step).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            // State and awaiter are kept in fields so the resumed call can pick
                            // them up. The builder schedules MoveNext again when the awaiter
                            // completes.
                            this.state = state;
                            this.awaiter = awaiter;
                            this.builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        // The saved awaiter is cleared and the state is reset to -1 while the
                        // result is taken.
                        awaiter = this.awaiter;
                        this.awaiter = default(System.Runtime.CompilerServices.TaskAwaiter);
                        this.state = -1;
                    }

                    // GetResult rethrows any fault from the step, and the catch below passes it to
                    // the builder.
                    awaiter.GetResult();
                }
                catch (Exception exception)
                {
                    // -2 marks the machine as finished, whether it ends by failure or success.
                    this.state = -2;
                    this.builder.SetException(exception);
                    return;
                }

                this.state = -2;
                this.builder.SetResult();
            }

            [System.Diagnostics.DebuggerHidden]
            void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(
                System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
            {
                this.builder.SetStateMachine(stateMachine);
            }
        }
    }

    /// <summary>
    /// Lets a plain Action run through SafeAsync, which takes a Func&lt;Task&gt;.
    /// </summary>
    private sealed class ActionButtonScope
    {
        public System.Action action;

        public MainWindow.TimelineScope scope;

        internal async void OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            await scope.owner.SafeAsync(RunAction);
        }

        /// <summary>
        /// Runs synchronously and returns an already-completed task. An exception from the action
        /// is thrown from this call itself rather than stored in a task.
        /// </summary>
        internal System.Threading.Tasks.Task RunAction()
        {
            this.action();
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    /// <summary>
    /// Used when the button's action is already asynchronous, so it is passed to SafeAsync
    /// unchanged.
    /// </summary>
    private sealed class TaskButtonScope
    {
        public System.Func<System.Threading.Tasks.Task> action;

        public MainWindow.TimelineScope scope;

        internal async void OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            await scope.owner.SafeAsync(action);
        }
    }

    /// <summary>
    /// Holds the drag arguments so each of the three drop paths can be handed over as a
    /// parameterless Func&lt;Task&gt;.
    /// </summary>
    private sealed class TimelineDrop
    {
        public System.Windows.DragEventArgs e;

        public MainWindow.TimelineScope scope;

        internal System.Threading.Tasks.Task DropOnComposition()
        {
            return scope.owner.CompositionDropAsync(this.e);
        }

        internal System.Threading.Tasks.Task CompleteReorder()
        {
            // The drop X is measured relative to the timeline control, so the reorder position is
            // in timeline coordinates.
            scope.owner.CompleteTrackDrop(this.e.Data, this.e.GetPosition(scope.owner.timeline).X);

            return System.Threading.Tasks.Task.CompletedTask;
        }

        internal System.Threading.Tasks.Task HandleTrackDrop()
        {
            return scope.owner.HandleTrackDropAsync(this.e.Data);
        }
    }

    /// <summary>
    /// Same wrapping as ActionButtonScope, without a click handler.
    /// </summary>
    private sealed class ActionScope
    {
        public System.Action action;

        internal System.Threading.Tasks.Task Run()
        {
            this.action();
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    private sealed class TrackSegmentScope
    {
        public TrackSegment segment;

        public int index;

        public MainWindow owner;

        /// <summary>
        /// Predicate that matches a job whose Source equals this segment's Source.
        /// </summary>
        internal bool HasSegmentSource(TranscodeJob j)
        {
            return j.Source == this.segment.Source;
        }
    }

    /// <summary>
    /// Only Item2 of the command is used here, as the argument to MoveTrackClip.
    /// </summary>
    private sealed class TrackMoveScope
    {
        public System.ValueTuple<string, int> command;

        public MainWindow.TrackSegmentScope segmentScope;

        internal async void OnClick(object sender, System.Windows.RoutedEventArgs e)
        {
            await segmentScope.owner.SafeAsync(MoveClip);
        }

        internal System.Threading.Tasks.Task MoveClip()
        {
            // The window's selection is set to this segment's index before MoveTrackClip is
            // called, because that call receives only Item2.
            segmentScope.owner.selectedClip = segmentScope.index;
            segmentScope.owner.MoveTrackClip(this.command.Item2);
            return System.Threading.Tasks.Task.CompletedTask;
        }
    }

    private sealed class TrimScope
    {
        public MainWindow owner;

        public bool keepRight;

        /// <summary>
        /// Maps editCursor to a (clip index, position) pair with ClipEditing.At and rejects a
        /// cursor outside the selected clip. It then replaces the selected clip: keepRight moves
        /// Start to the position, otherwise End moves there. For example, a clip spanning 2–10 with
        /// Item2 = 5 becomes 5–10 with keepRight, or 2–5 without it. The list is changed in place
        /// and the same list is returned.
        /// </summary>
        internal System.Collections.Generic.List<ClipRange> TrimAtCursor(
            System.Collections.Generic.List<ClipRange> clips)
        {
            System.ValueTuple<int, double> position = ClipEditing.At(owner.EditingJob, owner.editCursor);
            if (position.Item1 != owner.selectedClip)
            {
                // The message asks the user to move the playhead into the selected clip.
                throw new System.ArgumentException("请把播放头移到选中片段内。");
            }

            ClipRange clipRange = clips[owner.selectedClip];
            // `with` builds a changed copy of the range, and that copy is written back into the
            // list slot.
            clips[owner.selectedClip] = this.keepRight
                ? clipRange with
                {
                    Start = position.Item2
                }
                : clipRange with
                {
                    End = position.Item2
                };
            return clips;
        }
    }

    /// <summary>
    /// Holds the controls, icon path strings and open handler shared by the tool panel's event
    /// handlers and cards.
    /// </summary>
    private sealed class ToolPanelScope
    {
        public MainWindow owner;

        public System.Windows.Controls.DockPanel panel;

        public System.Windows.Controls.DockPanel headingRow;

        public System.Windows.Controls.TextBlock title;

        public System.Windows.Controls.Primitives.UniformGrid menu;

        public string[] symbols;

        public System.Func<System.Threading.Tasks.Task> openHandler;

        internal void OnToolSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            owner.UpdateToolSizing();
        }

        internal void OnPanelSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // Only the bottom margin reacts to window height. At ActualHeight 700 it is 6; at 740
            // or more it is 12.
            this.panel.Margin = new System.Windows.Thickness(12.0, 4.0, 12.0,
                owner.ActualHeight < 740.0 ? 6.0 : 12.0);
        }

        internal void OnHeadingSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            // At a heading width of 350 the title is hidden and the menu keeps 6 columns. At 300
            // the title is hidden and the menu drops to 3 columns. At 400 the title shows and the
            // menu has 6 columns.
            bool narrow = headingRow.ActualWidth < 390.0;
            this.title.Visibility = narrow
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            this.menu.Columns = (headingRow.ActualWidth < 310.0) ? 3 : 6;
            // Every category button gets the same compact font, padding and margin on each resize,
            // whatever the width.
            foreach (System.Windows.Controls.RadioButton radioButton in owner.toolCategories.Values)
            {
                radioButton.FontSize = 11.0;
                radioButton.Padding = new System.Windows.Thickness(3.0, 7.0, 3.0, 7.0);
                radioButton.Margin = new System.Windows.Thickness(1.0, 0.0, 1.0, 0.0);
            }
        }

        internal System.Threading.Tasks.Task OpenRoles()
        {
            return owner.OpenRolesAsync(null);
        }

        /// <summary>
        /// The second argument is true here, while AdvancedCardScope.Open passes false for the same
        /// method.
        /// </summary>
        internal System.Threading.Tasks.Task OpenTracking()
        {
            return owner.OpenAdvancedAsync(AdvancedEntry.Tracking, true);
        }

        internal System.Threading.Tasks.Task OpenNormalize()
        {
            return owner.OpenUtilityAsync("normalize", null, null);
        }

        internal System.Threading.Tasks.Task OpenPackaging()
        {
            return owner.OpenUtilityAsync("packaging", null, null);
        }

        internal System.Threading.Tasks.Task OpenSpeedCurve()
        {
            return owner.OpenUtilityAsync("speedcurve", null, null);
        }

        internal void OnWorkflowSizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
        {
            owner.UpdateWorkflowToolCardSizing();
        }

        /// <summary>
        /// Adds a 1-pixel separator and a label to the group. It also records both in
        /// toolGroupHeadings, so the window can reach every heading it created.
        /// </summary>
        internal void AddGroupHeading(System.Windows.Controls.Panel group, string label)
        {
            var border = new System.Windows.Controls.Border
            {
                Height = 1.0,
                Background = MainWindow.Line,
                Margin = new System.Windows.Thickness(0.0, 12.0, 0.0, 12.0),
            };
            System.Windows.Controls.TextBlock textBlock = new()
            {
                Text = label,
                FontSize = 12.0,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = owner.Foreground
            };
            owner.toolGroupHeadings.Add(border);
            owner.toolGroupHeadings.Add(textBlock);
            group.Children.Add(border);
            group.Children.Add(textBlock);
        }
    }

    private sealed class CategoryScope
    {
        public System.ValueTuple<string, string, string> category;

        public MainWindow.ToolPanelScope toolScope;

        internal void OnCategoryClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // Item1 of the category tuple is the key passed to FilterTools.
            toolScope.owner.FilterTools(this.category.Item1);
        }
    }

    private sealed class WorkflowCardScope
    {
        public WorkflowShortcut shortcut;

        public MainWindow.ToolPanelScope toolScope;

        internal void DrawIcon(System.Windows.Media.DrawingContext canvas)
        {
            // The icon is parsed from the shortcut's path markup on every draw and stroked with no
            // fill. Geometry.Parse throws on markup it cannot read.
            canvas.DrawGeometry(null, MainWindow.ToolIconPen(),
                System.Windows.Media.Geometry.Parse(shortcut.Symbol));
        }

        internal System.Threading.Tasks.Task Open()
        {
            return toolScope.owner.OpenWorkflowAsync(shortcut.Entry);
        }
    }

    private sealed class AdvancedCardScope
    {
        public AdvancedEntry entry;

        public MainWindow.ToolPanelScope toolScope;

        internal void DrawIcon(System.Windows.Media.DrawingContext canvas)
        {
            // The symbols array is indexed by the enum's integer value, so its order must follow
            // the AdvancedEntry numbering.
            canvas.DrawGeometry(null,
                MainWindow.ToolIconPen(), System.Windows.Media.Geometry.Parse(toolScope.symbols[(int)this.entry]));
        }

        internal System.Threading.Tasks.Task Open()
        {
            return toolScope.owner.OpenAdvancedAsync(entry, false);
        }
    }

    private sealed class FeatureMatch
    {
        public string feature;

        internal bool ContainsAny(string[] words)
        {
            // Ordinal, case-sensitive matching. An empty word array returns false.
            return System.Linq.Enumerable.Any(words, (string word) =>
            {
                return this.feature.Contains(word, System.StringComparison.Ordinal);
            });
        }
    }

    private sealed partial class MediaCardsScope
    {
        public System.Windows.Controls.TextBlock placeholder;

        public MainWindow owner;

        public System.Windows.Data.ListCollectionView view;

        public System.Windows.Point dragStart;

        public System.Predicate<object> searchFilter;

        public System.Func<System.Threading.Tasks.Task> addSelectionHandler;

        public System.Func<System.Threading.Tasks.Task> removeSelectionHandler;

        internal void UpdatePlaceholder(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The placeholder shows only while the search text is empty. A box holding only spaces
            // still hides it.
            this.placeholder.Visibility = (owner.mediaSearch.Text.Length == 0)
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
        }

        internal void ApplySearchFilter(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // The filter delegate is created once and cached. Assigning Filter on each text change
            // makes the view re-evaluate every item against the new text.
            this.view.Filter = searchFilter ?? (searchFilter = MatchesSearch);
        }

        internal bool MatchesSearch(object value)
        {
            TranscodeJob transcodeJob = value as TranscodeJob;
            // Items that are not jobs are hidden. The search text is trimmed and compared
            // case-insensitively, so blank text matches every job, since Contains with an empty
            // string is true.
            return transcodeJob != null &&
                   transcodeJob.File.Contains(owner.mediaSearch.Text.Trim(), System.StringComparison.OrdinalIgnoreCase);
        }

        internal async void OnDetailsClick(object sender, System.Windows.RoutedEventArgs e)
        {
            // A fresh scope per click holds the clicked job. Nothing happens unless the sender is
            // a button whose DataContext is a job, and in that case the click is marked handled.
            MainWindow.MediaDetailsScope details = new MainWindow.MediaDetailsScope();
            details.cardsScope = this;
            if (sender is System.Windows.Controls.Button button)
            {
                details.job = button.DataContext as TranscodeJob;
                if (details.job != null)
                {
                    e.Handled = true;
                    await owner.SafeAsync(details.ShowDetails);
                }
            }
        }

        internal async void OnRemoveClick(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.MediaRemovalScope removal = new MainWindow.MediaRemovalScope();
            removal.cardsScope = this;
            if (sender is System.Windows.Controls.Button button)
            {
                removal.job = button.DataContext as TranscodeJob;
                if (removal.job != null)
                {
                    e.Handled = true;
                    await owner.SafeAsync(removal.Remove);
                }
            }
        }

        internal void OnLibraryMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The press point in library coordinates is the base for the drag-distance test in
            // OnLibraryMouseMove.
            this.dragStart = e.GetPosition(owner.mediaLibrary);
        }

        internal void OnLibraryMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Dragging needs the left button held down and editing unlocked.
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || !owner.EditUnlocked)
            {
                return;
            }

            System.Windows.Point point = e.GetPosition(owner.mediaLibrary);
            // Movement past the system's minimum drag distance on either axis starts a drag.
            if (System.Math.Abs(point.X - this.dragStart.X) >=
                System.Windows.SystemParameters.MinimumHorizontalDragDistance ||
                System.Math.Abs(point.Y - this.dragStart.Y) >=
                System.Windows.SystemParameters.MinimumVerticalDragDistance)
            {
                // Only selected jobs with Info set are dragged. If none qualify, no drag starts
                // and dragStart is left unchanged.
                var jobs = Enumerable.ToArray(Enumerable.Where(
                    Enumerable.Cast<TranscodeJob>(owner.mediaLibrary.SelectedItems),
                    (TranscodeJob j)
                        => j.Info != null));
                if (jobs.Length != 0)
                {
                    // dragStart is moved to the current point before DoDragDrop, which does not
                    // return until the drag ends. The payload is the job array under the
                    // TrackAssets format, offered as a copy.
                    this.dragStart = point;
                    System.Windows.DragDrop.DoDragDrop(owner.mediaLibrary,
                        new System.Windows.DataObject(
                            "VideoWorkbench.TrackAssets", jobs), System.Windows.DragDropEffects.Copy);
                }
            }
        }

        internal void OnLibraryDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Starts the double-click machine with state -1. builder.Start runs MoveNext right
            // away until its first incomplete await.
            MainWindow.MediaCardsScope.DoubleClickMachine machine = default;
            machine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            machine.owner = this;
            machine.e = e;
            machine.state = -1;
            machine.builder.Start(ref machine);
        }

        internal void OnAddToTrackClick(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.MediaCardsScope.AddToTrackMachine machine = default;
            machine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            machine.owner = this;
            machine.state = -1;
            machine.builder.Start(ref machine);
        }

        /// <summary>
        /// Unlike the drag path, every selected job is passed here, including jobs without Info.
        /// </summary>
        internal System.Threading.Tasks.Task AddSelectionToTrack()
        {
            return owner.AddToTrackAsync(
                Enumerable.ToArray(Enumerable.Cast<TranscodeJob>(owner.mediaLibrary.SelectedItems)));
        }

        internal void OnRemoveSelectionClick(object sender, System.Windows.RoutedEventArgs e)
        {
            MainWindow.MediaCardsScope.RemoveSelectionMachine machine = default;
            machine.builder = System.Runtime.CompilerServices.AsyncVoidMethodBuilder.Create();
            machine.owner = this;
            machine.state = -1;
            machine.builder.Start(ref machine);
        }

        internal System.Threading.Tasks.Task RemoveSelection()
        {
            return owner.RemoveLibraryAsync(
                Enumerable.ToArray(Enumerable.Cast<TranscodeJob>(owner.mediaLibrary.SelectedItems)), true);
        }

        internal void OnLibrarySelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Mirrors the library selection into sourceGrid by clearing it and re-adding each
            // item. The ToArray snapshot means changes made while adding cannot disturb the loop.
            owner.sourceGrid.SelectedItems.Clear();
            foreach (TranscodeJob item in Enumerable.ToArray(
                         Enumerable.Cast<TranscodeJob>(owner.mediaLibrary.SelectedItems)))
            {
                owner.sourceGrid.SelectedItems.Add(item);
            }
        }

        internal void OnSourceSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // If the grid's item is already part of the library selection, a multi-selection there
            // is left alone. Otherwise the library is narrowed to that single item.
            if (owner.sourceGrid.SelectedItem != null &&
                !owner.mediaLibrary.SelectedItems.Contains(owner.sourceGrid.SelectedItem))
            {
                owner.mediaLibrary.SelectedItem = owner.sourceGrid.SelectedItem;
            }
        }

        [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
        internal partial struct DoubleClickMachine : System.Runtime.CompilerServices.IAsyncStateMachine
        {
            /// <summary>
            /// -1 while running or starting. 0 or above while waiting on the saved awaiter.
            /// </summary>
            public int state;

            public System.Runtime.CompilerServices.AsyncVoidMethodBuilder builder;

            public MainWindow.MediaCardsScope owner;

            public System.Windows.Input.MouseButtonEventArgs e;

            private System.Runtime.CompilerServices.TaskAwaiter awaiter;
        }
    }
}
