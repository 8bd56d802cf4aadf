/*
 * Drives the studio side of the main window. Startup wires spending confirmations, offers to
 * restore an interrupted session and starts autosave. Every project-history save goes through one
 * gate so saves never overlap, and exit runs only after queued work and final saves finish. Tool
 * dialogs are tracked in activeStudioDialog while open, and the support assistant turns action ids
 * into labels and editor commands. Timeline trim handles follow a begin/update/finish cycle that
 * snapshots state first, so a drag can be cancelled or pushed onto undo.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using WinForms = System.Windows.Forms;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    internal static string? PendingStudioRestore { get; private set; }

    /// <summary>
    /// Does nothing in diagnostic mode. Preference loading runs outside the try, so its failures
    /// propagate to the caller. Recovery, restore and autosave failures only change the status
    /// text.
    /// </summary>
    private async Task InitializeStudioAsync()
    {
        if (diagnostic)
        {
            return;
        }
        await LoadPlatformPreferencesAsync();
        await LoadWaveformPreferencesAsync();
        Spending.Interactive = true;
        // The confirm callback may be called from a background thread, so the dialog is shown
        // through Dispatcher.InvokeAsync and its Decision is handed back to the caller.
        Spending.Confirm = async (quote, estimate, balance) => await Dispatcher.InvokeAsync(() =>
        {
            // Owning the dialog to the last visible, active owned window keeps it above a tool
            // dialog that is in front; otherwise the main window owns it.
            var owner = OwnedWindows.OfType<Window>().LastOrDefault(window => window.IsVisible && window.IsActive) ?? this;
            var dialog = new SpendingConfirmDialog(quote, estimate, balance) { Owner = owner };
            dialog.ShowDialog();
            return dialog.Decision;
        });
        try
        {
            await StudioTasks.RecoverAsync();
            await StudioTasks.ImportAdvancedAsync(null);
            var interrupted = await ProjectHistory.InterruptedAsync();
            // Restore is offered only while nothing is loaded (no clips and no jobs), so recovery
            // can never replace work already on screen; the newest saved version is the one
            // restored.
            if (interrupted is not null && !composition.Clips.Any() && jobs.Count == 0)
            {
                var last = interrupted.Versions.Last();
                if (MessageBox.Show(this, "上次编辑未正常退出，是否恢复最后一次自动保存？", "恢复编辑",
                    MessageBoxButton.YesNo) == MessageBoxResult.Yes)
                {
                    await ReadCompositionProjectAsync(last.File);
                }
            }
            // Each tick awaits the same gated save, so a slow save makes the next tick wait on
            // studioSaveGate rather than write at the same time.
            autosave.Tick += async (_, _) => await SaveStudioAsync("自动保存", false);
            autosave.Start();
            await SaveStudioAsync("开始编辑", false);
        }
        catch (Exception ex)
        {
            // Only the first line of the exception message is shown, to keep the status bar to one
            // line.
            status.Text = "自动保存准备未完成：" + ex.Message.Split('\n')[0];
        }
    }

    /// <summary>
    /// Skipped in diagnostic mode or when there is no composition. force is passed straight to
    /// projectHistory.SaveAsync.
    /// </summary>
    private async Task SaveStudioAsync(string name, bool force = false)
    {
        if (diagnostic || composition is null)
        {
            return;
        }
        // Serializes autosave, manual, before/after-action and exit saves, so two snapshots are
        // never written concurrently.
        await studioSaveGate.WaitAsync();
        try
        {
            await projectHistory.SaveAsync(StudioDocument(), name, force);
        }
        catch (Exception ex)
        {
            status.Text = "自动保存未完成，请手动保存项目：" + StudioUserText.Reason(ex);
            // While closing, the error is rethrown so FinishStudioExitAsync can cancel the exit
            // instead of closing with an unsaved project.
            if (closingStudio)
            {
                throw;
            }
        }
        finally
        {
            // Released in finally so a failed save never blocks later saves.
            studioSaveGate.Release();
        }
    }

    /// <summary>
    /// closingStudio blocks re-entry and makes SaveStudioAsync rethrow. The order is: drain utility
    /// workspaces, then wait for the queue, the current job, beginner publishing, the draft save
    /// and the final save, then close history. If any step refuses or fails, the exit state is
    /// rolled back and autosave and licenseTimer restart.
    /// </summary>
    private async Task FinishStudioExitAsync()
    {
        if (closingStudio)
        {
            return;
        }
        closingStudio = true;
        autosave.Stop();
        beginnerTimer.Stop();
        studioQueue.PauseAll();
        try
        {
            // A false result means draining was refused, so the window returns to editing without
            // saving.
            if (!await DrainUtilityWorkspacesAsync(false))
            {
                closingStudio = false;
                exiting = false;
                IsEnabled = true;
                autosave.Start();
                licenseTimer.Start();
                return;
            }
            await studioQueue.Completion;
            if (current is not null && completion is not null)
            {
                await completion.Task;
            }
            if (beginnerPublishing is not null)
            {
                try
                {
                    await beginnerPublishing;
                }
                catch (Exception ex)
                {
                    // A failed beginner publish is only traced, so it cannot stop the remaining
                    // exit saves.
                    Trace.TraceWarning("成品保存未完成：{0}", ex.Message);
                }
            }
            await SaveBeginnerDraftAsync();
            await SaveStudioAsync("退出前保存");
            await projectHistory.CloseAsync();
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("退出保存失败：{0}", ex.Message);
            status.Text = "退出保存未完成：" + StudioUserText.Reason(ex);
            closingStudio = false;
            exiting = false;
            IsEnabled = true;
            autosave.Start();
            licenseTimer.Start();
            return;
        }
        // AllowExit is set only after every save step has succeeded, and only then is Close
        // called.
        AllowExit = true;
        Close();
    }

    /// <summary>
    /// Restoring is refused while editing is locked. Forced snapshots are written before and after
    /// the restore, so both the replaced state and the restored state stay in history.
    /// </summary>
    private async Task OpenHistoryAsync()
    {
        if (!EditUnlocked)
        {
            throw new IOException("请先暂停当前处理，再恢复版本。");
        }
        await SaveStudioAsync("恢复版本前", true);
        var dialog = new HistoryDialog { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            await ReadCompositionProjectAsync(dialog.SelectedFile);
            await SaveStudioAsync("恢复后的版本", true);
        }
    }

    /// <summary>
    /// The modal dialog runs synchronously; the completed Task only lets it share the async command
    /// signature.
    /// </summary>
    private Task OpenSpendingAsync()
    {
        new SpendingDialog { Owner = this }.ShowDialog();
        return Task.CompletedTask;
    }

    private async Task OpenTasksAsync()
    {
        // When menuWorkbench exists, the dialog does not resume a task itself but records it in
        // DeferredTask, and the task is resumed here after the product home is shown.
        var dialog = new TaskCenterDialog(studioQueue, ResumeStudioTaskAsync, ApplyStudioFileAsync)
        {
            Owner = this,
            DeferUtilityResume = menuWorkbench is not null
        };
        dialog.ShowDialog();
        var task = dialog.DeferredTask;
        if (task is not null)
        {
            ShowProductHome();
            await ResumeStudioTaskAsync(task);
        }
    }

    /// <summary>
    /// Needs the editor idle and no utility workspace stopping. If the file cannot be read, it
    /// returns before the "after" snapshot, leaving only the "before" one. Pending batch or
    /// trackBatch work is continued before the result is saved.
    /// </summary>
    private async Task ApplyStudioFileAsync(string path)
    {
        if (!EditorOperationIdle || UtilityWorkspacesStopping)
        {
            throw new IOException("请先暂停当前处理，再应用结果。");
        }
        await SaveStudioAsync("应用任务结果前", true);
        if (!await ReadCompositionProjectAsync(path))
        {
            return;
        }
        if (batch is not null || trackBatch is not null)
        {
            await ContinueCompositionEditingAsync();
        }
        await SaveStudioAsync("应用任务结果后", true);
    }

    private async Task OpenPipelineAsync()
    {
        await SaveStudioAsync("一键创作前", true);
        // Only jobs with Info are passed in. In beginner mode a recipe is built from the beginner
        // controls: recipe index 1 sets the flag, and the ratio falls back to "source" when the
        // selection is not a BeginnerRatio.
        var dialog = new PipelineDialog(StudioDocument(), jobs.Where(j => j.Info is not null).Select(j => j.Info!).ToArray(),
            () => { studioQueue.Start(); return Task.CompletedTask; },
            beginnerMode ? BeginnerProduction.Recipe(StudioDocument(), beginnerTitle.Text, beginnerRecipe.SelectedIndex == 1,
                (DubbingVoice)beginnerVoice.SelectedItem, (beginnerRatio.SelectedItem as BeginnerRatio)?.Id ?? "source", ReadBeginnerPlan()) : null)
        { Owner = this };
        // activeStudioDialog points at the dialog only while ShowStudioTool runs; finally clears
        // it even if showing throws.
        activeStudioDialog = dialog;
        try
        {
            ShowStudioTool(dialog);
        }
        finally
        {
            activeStudioDialog = null;
        }
    }

    private async Task OpenRolesAsync(MultiRoleTask? loaded = null)
    {
        // Validation runs before the snapshot, so the history entry is written for a composition
        // that has just been checked.
        composition!.Validate(false);
        await SaveStudioAsync("多角色配音前", true);
        var dialog = new MultiRoleDialog(composition, settings.AspectRatio,
            () => { studioQueue.Start(); return Task.CompletedTask; }, loaded)
        { Owner = this };
        activeStudioDialog = dialog;
        try
        {
            // Both branches await Completion, so the dialog's work has finished before
            // activeStudioDialog is cleared. A result is applied only when the tool was confirmed,
            // with its first dubbing track or null.
            if (ShowStudioTool(dialog) == true)
            {
                await dialog.Completion;
                if (dialog.Result is not null)
                {
                    await ApplyPreparedCompositionAsync(dialog.Result, dialog.Result.DubbingTracks.FirstOrDefault(),
                        "多角色配音已应用，可逐句检查和修改。");
                }
            }
            else
            {
                await dialog.Completion;
            }
        }
        finally
        {
            activeStudioDialog = null;
        }
    }

    private async Task OpenComparisonAsync()
    {
        // A non-forced save under a fixed name records the state the comparison starts from.
        await SaveStudioAsync("当前对比版本");
        var dialog = new ComparisonDialog(StudioDocument()) { Owner = this };
        activeStudioDialog = dialog;
        try
        {
            ShowStudioTool(dialog);
            await dialog.Completion;
        }
        finally
        {
            activeStudioDialog = null;
        }
    }

    private async Task OpenQualityAsync()
    {
        var dialog = new QualityDialog(StudioDocument()) { Owner = this };
        activeStudioDialog = dialog;
        try
        {
            ShowStudioTool(dialog);
            await dialog.Completion;
            // A requested jump is clamped to 0..composition duration before the timeline is
            // redrawn and a preview is queued.
            if (dialog.Jump is { } jump)
            {
                editCursor = Math.Clamp(jump, 0, composition!.Duration);
                DrawTimeline();
                QueueCompositionPreview(editCursor);
            }
        }
        finally
        {
            activeStudioDialog = null;
        }
    }

    private void InitializeSupportAssistant()
    {
        // Runs at most once, and only while the window is visible and not exiting, logging out or
        // closing. The flag is set before opening, so later calls never open a second assistant.
        if (supportAssistantInitialized || !IsVisible || exiting || loggingOut || closingStudio)
        {
            return;
        }
        supportAssistantInitialized = true;
        OpenSupportAssistant();
    }

    private Button BuildAssistantEntry()
    {
        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        stack.Children.Add(AssistantAvatar.Create(28));
        stack.Children.Add(new TextBlock
        {
            Text = "智能助手",
            FontSize = 12,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(7, 0, 0, 0)
        });
        var button = new Button
        {
            Content = stack,
            Padding = new Thickness(8, 3, 13, 3),
            Margin = new Thickness(16, 2, 0, 2),
            ToolTip = "了解功能、设置账号、协助操作",
            Background = ProductVisuals.Brush("#DFE4F5"),
            BorderBrush = ProductVisuals.Brush("#BCC5E7"),
            Foreground = ProductVisuals.Accent
        };
        AutomationProperties.SetName(button, "智能助手");
        button.Click += (_, _) => OpenSupportAssistant();
        // Each button built here adds a Closed handler, so the assistant closes together with the
        // main window.
        Closed += (_, _) => supportAssistant?.Close();
        return button;
    }

    /// <summary>
    /// Only one assistant exists at a time. An open one is shown and brought to front, and its
    /// Closed handler clears the field so the next call creates a new one.
    /// </summary>
    private void OpenSupportAssistant()
    {
        if (supportAssistant is not null)
        {
            supportAssistant.Show();
            supportAssistant.Activate();
            return;
        }
        supportAssistant = new SupportAssistantDialog(SupportActionLabel, ExecuteSupportActionAsync, null) { Owner = this };
        supportAssistant.Closed += (_, _) => supportAssistant = null;
        supportAssistant.Show();
    }

    /// <summary>
    /// A null label means the action is not offered. ExecuteSupportActionAsync uses this same check
    /// as its gate. open_tool needs a guided tool whose display name equals the value, and search
    /// needs 1 to 40 characters, e.g. "字幕" gives "查找字幕". ratio needs a value from CanvasRatios, and
    /// "source" is shown as 原比例.
    /// </summary>
    private string? SupportActionLabel(SupportAction action) => action.Id switch
    {
        "open_tool" when guidedTools.Keys.Any(name => FeatureNames.Display(name) == action.Value) => "打开" + action.Value,
        "settings" => "打开设置",
        "import" => "导入素材",
        "guide" => "打开入门帮助",
        "save" => "保存项目",
        "export" => "打开导出",
        "tasks" => "打开任务",
        "update" => "检查更新",
        "search" when action.Value.Length is > 0 and <= 40 => "查找" + action.Value,
        "ratio" when CanvasRatios.Values.Contains(action.Value) => "设置画幅为" + (action.Value == "source" ? "原比例" : action.Value),
        "hide_guide" => "收起入门引导",
        "play" => "播放或暂停",
        _ => null
    };

    private Task ExecuteSupportActionAsync(SupportAction action)
    {
        // The label is checked again so an action that became invalid since it was offered is
        // rejected.
        if (SupportActionLabel(action) is null)
        {
            throw new IOException("这个操作暂时不可用，请在工具区选择需要的功能。");
        }
        // While editing is locked, only tasks, guide and search are allowed, since these do not
        // change the project.
        if (!EditUnlocked && action.Id is not ("tasks" or "guide" or "search"))
        {
            throw new IOException("请先暂停或完成当前处理，再进行这个操作。");
        }
        // Actions that act on the editor switch to the editor view first.
        if (action.Id is "open_tool" or "import" or "search" or "export" or "ratio" or "save" or "play")
        {
            ShowProductEditor();
        }
        return action.Id switch
        {
            "open_tool" => OpenOnboardingToolAsync(guidedTools.Keys.Single(name => FeatureNames.Display(name) == action.Value)),
            "settings" => OpenTornerexSettingsAsync(),
            "import" => ImportForOnboardingAsync(),
            "guide" => ShowProductHelpAsync(),
            "save" => SaveCompositionProjectAsync(),
            "export" => RunExportCommandAsync(false),
            "tasks" => OpenTasksAsync(),
            "update" => CheckUpdateAsync(),
            "search" => SearchForAssistantAsync(action.Value),
            "ratio" => SetRatioForAssistantAsync(action.Value),
            "hide_guide" => SetWorkspaceGuideVisibleAsync(false),
            "play" => PlayForAssistantAsync(),
            _ => throw new IOException("请从工具区选择需要的功能。")
        };
    }

    /// <summary>
    /// The search box is filled and focused; the search itself is left to the box.
    /// </summary>
    private Task SearchForAssistantAsync(string value)
    {
        toolSearch.Text = value;
        toolSearch.Focus();
        return Task.CompletedTask;
    }

    private Task SetRatioForAssistantAsync(string value)
    {
        SetCanvasRatio(value);
        return Task.CompletedTask;
    }

    private Task PlayForAssistantAsync()
    {
        PlayPreview();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Needs a composition with positive duration. Only one window exists at a time; a second call
    /// just activates it. The window receives callbacks, including a lambda for the composition, so
    /// it always reads the current composition.
    /// </summary>
    private Task OpenChapterNavigationAsync()
    {
        ActivateComposition();
        if (composition!.Duration <= 0)
        {
            throw new ArgumentException("请先将视频加入轨道。");
        }
        if (chapterNavigation is not null)
        {
            chapterNavigation.Activate();
            return Task.CompletedTask;
        }

        var window = new ChapterNavigationWindow(() => composition, ApplyCompositionEdit, JumpToChapter, () => editCursor)
        {
            Owner = this,
            ShowInTaskbar = false
        };
        chapterNavigation = window;
        window.Closed += (_, _) => chapterNavigation = null;
        window.Show();
        // The monitor's working area is in device pixels, so it is divided by the DPI scale. For
        // example, a 1920-pixel-wide area at scale 1.5 is 1280 units, so a 400-unit window's Left
        // can be at most 880.
        var area = WinForms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(this).Handle).WorkingArea;
        var scale = VisualTreeHelper.GetDpi(this);
        // Sizing happens after Show. The height is capped 32 units below the area height, the
        // right edge sits 20 units inside the main window's right edge, and Top is 80 below the
        // main window but never above the working area.
        window.Height = Math.Min(window.Height, area.Height / scale.DpiScaleY - 32);
        window.Left = Math.Max(area.Left / scale.DpiScaleX,
            Math.Min(Left + ActualWidth - window.Width - 20, area.Right / scale.DpiScaleX - window.Width));
        window.Top = Math.Max(area.Top / scale.DpiScaleY, Top + 80);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Non-finite times are ignored. The time is clamped to the composition, and a pending track
    /// seek is cancelled so it cannot move the cursor back. For example, 3725.4 seconds shows as
    /// 01:02:05.
    /// </summary>
    private void JumpToChapter(double time)
    {
        if (composition is null || !double.IsFinite(time))
        {
            return;
        }
        editCursor = Math.Clamp(time, 0, composition.Duration);
        CancelTrackSeek();
        DrawTimeline();
        QueueCompositionPreview(editCursor);
        status.Text = "已定位到 " + TimeSpan.FromSeconds(editCursor).ToString(@"hh\:mm\:ss");
    }

    /// <summary>
    /// Adds a start and an end handle, each 8 wide, to a clip. Tag carries (index, left), and
    /// IsEnabled reflects EditUnlocked at creation. Pressing a handle selects its clip before the
    /// drag starts.
    /// </summary>
    private void AddTrimHandles(Grid content, int index)
    {
        foreach (var left in new[] { true, false })
        {
            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, ColorBrush("#CDCDCD"));
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
            border.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 8, 2, 8));
            var thumb = new Thumb
            {
                Width = 8,
                HorizontalAlignment = left ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
                Cursor = System.Windows.Input.Cursors.SizeWE,
                ToolTip = left ? "拖动调整片段开始位置" : "拖动调整片段结束位置",
                IsEnabled = EditUnlocked,
                Tag = (index, left),
                Template = new ControlTemplate(typeof(Thumb))
                {
                    VisualTree = border
                }
            };
            thumb.DragStarted += (_, _) => BeginTrimDrag(index, left);
            thumb.DragDelta += (_, e) => UpdateTrimDrag(e.HorizontalChange);
            thumb.DragCompleted += (_, e) => FinishTrimDrag(e.Canceled);
            thumb.PreviewMouseLeftButtonDown += (_, _) => selectedClip = index;
            content.Children.Add(thumb);
        }
    }

    /// <summary>
    /// Track mode applies when trackSegments is non-empty; otherwise the editing job's clip ranges
    /// are trimmed. An index past the segments, or a job without Info, is ignored.
    /// </summary>
    private void BeginTrimDrag(int index, bool left)
    {
        if (!EditUnlocked || trimDragActive)
        {
            return;
        }
        trimTrack = trackSegments.Count > 0;
        if ((trimTrack && index >= trackSegments.Count) || (!trimTrack && EditingJob?.Info is null))
        {
            return;
        }
        trimIndex = index;
        trimLeft = left;
        trimDelta = 0;
        selectedClip = index;
        // Snapshots taken before any change let a cancelled drag restore state and a finished drag
        // push undo. A job with no explicit clip list snapshots null, and cancelling restores that
        // null.
        trimTrackBefore = trimTrack ? TrackState() : null;
        trimSourceJob = trimTrack ? null : EditingJob;
        trimSourceBefore = trimSourceJob?.Clips?.ToList();
        trimRangeBefore = trimTrack ? new(trackSegments[index].Start, trackSegments[index].End, trackSegments[index].Muted, trackSegments[index].Frame, trackSegments[index].Reversed)
            : ClipEditing.Ranges(trimSourceJob)[index];
        trimDragActive = true;
        media.Pause();
        previewPlaying = false;
        play.Content = "▶";
        // Zoom is locked during the drag because UpdateTrimDrag converts pixels to seconds with
        // timelineZoom.Value, and a change mid-drag would skew the accumulated delta.
        timelineZoom.IsEnabled = false;
        foreach (var button in editButtons)
        {
            button.IsEnabled = false;
        }
    }

    /// <summary>
    /// The accumulated delta in seconds is pixels divided by zoom. The moved edge is snapped to
    /// whole frames: at 25 fps, start 2.0 plus 0.517 gives round(62.925)=63 frames, so 2.52.
    /// </summary>
    private void UpdateTrimDrag(double pixels)
    {
        if (!trimDragActive || trimRangeBefore is null)
        {
            return;
        }
        trimDelta += pixels / timelineZoom.Value;
        var info = trimTrack ? trackSegments[trimIndex].Info : trimSourceJob!.Info!;
        var fps = info.Fps;
        var frame = 1 / fps;
        var before = trimRangeBefore;
        var start = before.Start;
        var end = before.End;
        var minimum = 0d;
        var maximum = info.Duration;

        // In job mode the neighbouring clips' edges bound the range, so clips cannot overlap. In
        // track mode the bounds are 0 to the source duration.
        if (!trimTrack)
        {
            var ranges = ClipEditing.Ranges(trimSourceJob);
            if (trimIndex > 0)
            {
                minimum = ranges[trimIndex - 1].End;
            }
            if (trimIndex + 1 < ranges.Count)
            {
                maximum = ranges[trimIndex + 1].Start;
            }
        }

        // A reversed segment runs backwards, so the delta is negated and the left handle moves End
        // instead of Start. Each edge stays at least one frame from the other.
        var original = before.Reversed ? -trimDelta : trimDelta;
        if (trimLeft != before.Reversed)
        {
            start = Math.Clamp(Math.Round((before.Start + original) * fps) / fps, minimum, end - frame);
        }
        else
        {
            end = Math.Clamp(Math.Round((before.End + original) * fps) / fps, start + frame, maximum);
        }

        if (trimTrack)
        {
            trackSegments[trimIndex] = trackSegments[trimIndex] with { Start = start, End = end };
        }
        else
        {
            // Clips is filled from the computed ranges before the first write, so only this one
            // clip changes.
            trimSourceJob!.Clips ??= [.. ClipEditing.Ranges(trimSourceJob)];
            trimSourceJob.Clips[trimIndex] = before with { Start = start, End = end };
        }
        double[] durations = trimTrack ? [.. trackSegments.Select(s => s.Duration)] : [.. ClipEditing.Ranges(trimSourceJob).Select(c => c.Duration)];
        // While the left handle moves, the trimmed clip and the clips after it shift by the shrink
        // in pixels, so the right edge stays still. A 4-second clip cut to 3 at zoom 50 shifts 50
        // pixels. Each border is at least 3 pixels wide and starts 16 pixels in.
        var leftOffset = trimLeft ? (before.Duration - (end - start)) * timelineZoom.Value : 0;
        var x = 0d;
        foreach (var border in timeline.Children.OfType<Border>().OrderBy(b => (int)b.Tag))
        {
            var tag = (int)border.Tag;
            border.Width = Math.Max(3, durations[tag] * timelineZoom.Value);
            Canvas.SetLeft(border, 16 + x * timelineZoom.Value + (tag >= trimIndex ? leftOffset : 0));
            x += durations[tag];
        }
        timelineHint.Text = $"拖动调整 · 开始 {start:0.000} 秒 · 结束 {end:0.000} 秒 · 片段 {end - start:0.000} 秒 · 总时长 {durations.Sum():0.000} 秒";
    }

    private void FinishTrimDrag(bool canceled)
    {
        // A composition trim in progress is finished by its own routine instead.
        if (compositionTrimBefore is not null)
        {
            FinishCompositionTrim(canceled);
            return;
        }
        if (!trimDragActive)
        {
            return;
        }
        trimDragActive = false;
        timelineZoom.IsEnabled = true;
        if (trimTrack && trimTrackBefore is not null)
        {
            // Cancelling restores the snapshot. Undo is pushed only when the segments actually
            // changed, and redo is cleared because it no longer follows from the new state.
            if (canceled)
            {
                trackSegments.Clear();
                trackSegments.AddRange(trimTrackBefore.Segments);
            }
            else if (!trackSegments.SequenceEqual(trimTrackBefore.Segments))
            {
                trackUndo.Push(trimTrackBefore);
                trackRedo.Clear();
            }
            TrackEditsChanged();
        }
        else if (trimSourceJob is not null)
        {
            // In job mode every completed drag pushes the pre-drag clip list onto the job's undo
            // stack, creating the stack on first use, and drops that job's redo history.
            if (canceled)
            {
                trimSourceJob.Clips = trimSourceBefore;
            }
            else
            {
                if (!undoEdits.TryGetValue(trimSourceJob, out var stack))
                {
                    undoEdits[trimSourceJob] = stack = new();
                }
                stack.Push(trimSourceBefore!);
                redoEdits.Remove(trimSourceJob);
            }
            EditsChanged(trimSourceJob);
        }
        // Snapshots are cleared so a later drag cannot reuse them, then the timeline is redrawn
        // from the final state.
        trimRangeBefore = null;
        trimTrackBefore = null;
        trimSourceJob = null;
        DrawTimeline();
    }
}
