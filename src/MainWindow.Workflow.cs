/*
 * Adds the workflow tool cards, the smart-arrangement dialog and a three-step onboarding guide to
 * the main window. BuildWorkflowToolCards moves existing utility buttons into a card panel, and
 * UpdateWorkflowToolCardSizing lays the cards out in one or two columns. OpenWorkflowAsync runs
 * the workflow dialog with the license timer paused, applies its result and can chain into another
 * tool. The guide banner holds shared state in workspaceGuideStep and workspaceGuideBusy;
 * RefreshWorkspaceGuide rebuilds its text and buttons from that state and from whether any
 * material or clips exist. GuideAction wraps every guide button so one action runs at a time and
 * ends in a refresh.
 */
using System.IO;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using NAudio.CoreAudioApi;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;

namespace VideoWorkbench;

public sealed partial class MainWindow
{
    /// <summary>
    /// The workflow group is inserted at index 0 so it comes before the other groups. Each card
    /// reuses the button registered in utilityTools for its Entry. That button is removed from the
    /// common panel first, because a WPF element can't be added to a second parent while it still
    /// has one.
    /// </summary>
    private void BuildWorkflowToolCards(StackPanel groups, WrapPanel commonButtons)
    {
        StackPanel workflowGroup = new();
        workflowCardPanel = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        workflowGroup.Children.Add(workflowCardPanel);
        groups.Children.Insert(0, workflowGroup);
        toolGroups.Add("工作流", workflowGroup);
        Resources["WorkflowToolTitleSize"] = 15.0;
        foreach (WorkflowToolSpec spec in WorkflowToolSpecs)
        {
            Button button = utilityTools[spec.Entry];
            commonButtons.Children.Remove(button);
            button.Style = (Style)Resources["WorkflowToolCard"];
            button.DataContext = spec;
            button.Tag = ProductVisuals.Icon(spec.Entry);
            // NaN means auto size here; the sizing method sets the real width once the scroller
            // has a width.
            button.Height = double.NaN;
            button.Width = double.NaN;
            button.Margin = new Thickness(0, 0, 0, 10);
            button.ToolTip = spec.Description;
            System.Windows.Automation.AutomationProperties.SetName(button, spec.Name);
            System.Windows.Automation.AutomationProperties.SetHelpText(button, string.Join("、", spec.Tags) + "。" + spec.Description);
            workflowCardPanel.Children.Add(button);
        }
        workflowCardPanel.SizeChanged += (_, _) => UpdateWorkflowToolCardSizing();
    }
    /// <summary>
    /// Layout is skipped until the scroller has a width. A 900 px scroller gives 888 px and two 444
    /// px columns, each card 434 px wide with a 10 px right gap. A 500 px scroller gives one 488 px
    /// column. Titles drop to 14 only when a column is under 250 px.
    /// </summary>
    private void UpdateWorkflowToolCardSizing()
    {
        if (workflowCardPanel is null || toolScroller is null || toolScroller.ActualWidth < 1) return;
        double width = Math.Max(1, toolScroller.ActualWidth - 12);
        workflowCardPanel.Width = width;
        int columns = width >= 640 ? 2 : 1;
        double itemWidth = width / columns;
        workflowCardPanel.ItemWidth = itemWidth;
        workflowCardPanel.ItemHeight = double.NaN;
        Resources["WorkflowToolTitleSize"] = itemWidth < 250 ? 14.0 : 15.0;
        foreach (Button button in workflowCardPanel.Children.OfType<Button>())
        {
            button.Width = Math.Max(1, itemWidth - (columns > 1 ? 10 : 0));
            button.Height = double.NaN;
            button.Margin = new Thickness(0, 0, columns > 1 ? 10 : 0, 10);
        }
    }
    private Task OpenWorkflowAsync() => OpenWorkflowAsync(WorkflowEntry.Overview);
    /// <summary>
    /// Fails unless editing is unlocked, and makes sure a composition exists and validates before
    /// the dialog opens. The license timer is paused while the dialog is open.
    /// </summary>
    private async Task OpenWorkflowAsync(WorkflowEntry entry)
    {
        if (!EditUnlocked) throw new ArgumentException("请先继续编辑，再进行智能编排。");
        ActivateComposition();
        composition!.Validate(false);
        WorkflowDialog dialog = new(composition, compositionSelectedClip ?? Guid.Empty, ReadOptions(), null, null, entry) { Owner = this };
        activeWorkflowDialog = dialog;
        licenseTimer.Stop();
        bool applied;
        // Completion is awaited even after the dialog closes. The finally block restarts the
        // license timer unless diagnostic mode, logout or exit is under way.
        try { applied = ShowStudioTool(dialog) == true; await dialog.Completion; }
        finally { activeWorkflowDialog = null; if (!diagnostic && !loggingOut && !exiting) licenseTimer.Start(); }
        // State is checked again because editing, logout or exit may have changed while the dialog
        // was open.
        if (!applied || dialog.Result is null || !EditUnlocked || exiting || loggingOut) return;
        await ApplyPreparedCompositionAsync(dialog.Result, compositionSelectedTrack, "编排已应用 · 镜头与字幕保持可编辑 · 可撤销");
        // The dialog's ratio is saved into settings only after the arrangement has been applied.
        settings.AspectRatio = dialog.Ratio; Replan(); CompositionChanged(); UpdatePreviewFrame();
        // NextTool chains into a follow-up tool; a null or unknown value does nothing.
        switch (dialog.NextTool) { case "creative": await OpenCreativeAsync(); break; case "dubbing": await OpenDubbingAsync(); break; case "semantic": await OpenSemanticAsync(); break; case "cover": await OpenCoverAsync(); break; }
    }

    /// <summary>
    /// Builds the guide banner: a header with a collapse button and three step buttons, then a body
    /// with the text and an action row.
    /// </summary>
    private FrameworkElement BuildWorkspaceGuide()
    {
        DockPanel content = new();
        DockPanel top = new() { Margin = new Thickness(0, 0, 0, 9) };
        Button collapse = new Button { Content = "收起引导", Padding = new Thickness(10, 4, 10, 4), FontSize = 11 };
        collapse.Click += async (_, _) => await SetWorkspaceGuideVisibleAsync(false);
        DockPanel.SetDock(collapse, Dock.Right); top.Children.Add(collapse);
        WrapPanel steps = new();
        string[] titles = ["添加素材", "处理预览", "导出成品"];
        for (int index = 0; index < titles.Length; index++)
        {
            // The index is copied into a local because every click handler shares the for-loop
            // variable.
            int step = index;
            Button button = new() { Content = $"{index + 1}  {titles[index]}", FontSize = 12, Padding = new Thickness(12, 5, 12, 5), Margin = new Thickness(0, 0, 8, 0) };
            System.Windows.Automation.AutomationProperties.SetName(button, "入门引导 · " + titles[index]);
            // Step buttons run import, plan or export directly and don't change
            // workspaceGuideStep.
            button.Click += async (_, _) => await SafeAsync(step == 0 ? ImportForOnboardingAsync : step == 1 ? OpenWorkspacePlanAsync : (Func<Task>)ExportAsync);
            workspaceGuideSteps.Add(button); steps.Children.Add(button);
        }
        top.Children.Add(steps); DockPanel.SetDock(top, Dock.Top); content.Children.Add(top);
        Grid body = new();
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        body.RowDefinitions.Add(new() { Height = GridLength.Auto });
        workspaceGuideCopy.Margin = new Thickness(0, 0, 18, 0); body.Children.Add(workspaceGuideCopy);
        Grid.SetColumn(workspaceGuideActions, 1); body.Children.Add(workspaceGuideActions);
        // Below 680 px the action row moves to a second row under the text.
        body.SizeChanged += (_, _) =>
            { Grid.SetColumn(workspaceGuideActions, body.ActualWidth < 680 ? 0 : 1); Grid.SetRow(workspaceGuideActions, body.ActualWidth < 680 ? 1 : 0); workspaceGuideActions.Margin = new Thickness(0, body.ActualWidth < 680 ? 8 : 0, 0, 0); };
        content.Children.Add(body);
        // The banner's initial visibility comes from the saved preference.
        workspaceGuide = new Border { Child = content, Background = ColorBrush("#162322"), BorderBrush = ColorBrush("#31534F"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Padding = new Thickness(16, 11, 16, 11), Margin = new Thickness(8, 0, 8, 8), Visibility = WorkspaceGuidePreference.Load().Visible ? Visibility.Visible : Visibility.Collapsed };
        SizeChanged += new WorkspaceGuideLayout { owner = this, body = body, top = top, close = collapse }.OnWindowSizeChanged;
        RefreshWorkspaceGuide();
        return workspaceGuide;
    }
    /// <summary>
    /// The chosen visibility is saved to the preference on every call.
    /// </summary>
    private Task SetWorkspaceGuideVisibleAsync(bool visible)
    {
        if (workspaceGuide is null) return Task.CompletedTask;
        workspaceGuide.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        new WorkspaceGuidePreference(visible).Save();
        RefreshWorkspaceGuide();
        return Task.CompletedTask;
    }
    private void RefreshWorkspaceGuide()
    {
        // Refresh is skipped while a guide action runs, because GuideAction refreshes in its
        // finally block afterwards. hasTrack means clips are in the composition or track;
        // hasLibrary means at least one job has probed info.
        if (workspaceGuide is null || workspaceGuideBusy) return;
        bool hasTrack = composition?.Clips.Any() == true || trackSegments.Count > 0;
        bool hasLibrary = jobs.Any(job => job.Info is not null);
        for (int index = 0; index < workspaceGuideSteps.Count; index++)
        {
            Button button = workspaceGuideSteps[index];
            button.Background = ColorBrush(index == workspaceGuideStep ? "#28554F" : "#202827");
            button.Foreground = index == workspaceGuideStep ? Accent : Foreground;
        }
        workspaceGuideActions.Children.Clear();
        if (workspaceGuideStep == 0)
        {
            workspaceGuideCopy.Text = hasTrack ? "素材已加入时间轴。点击播放检查，或继续下一步。" :
                hasLibrary ? "将选中素材加入轨道；未选择时加入全部就绪素材。" : "从这里导入素材，会自动加入时间轴。也可打开已有项目。";
            // The primary button's label and behaviour come from the state at refresh time: with
            // clips it moves to step 1, with ready material it adds the selection to the track,
            // otherwise it opens the import dialog.
            GuideAction(hasTrack ? "下一步" : hasLibrary ? "加入轨道" : "导入素材", async () =>
            {
                if (hasTrack) workspaceGuideStep = 1;
                else if (hasLibrary) await AddOnboardingSelectionAsync();
                else await ImportForOnboardingAsync();
            }, true);
            GuideAction("打开项目", OpenCompositionProjectAsync);
            return;
        }
        // Steps 1 and 2 need clips; without them the guide only offers a button back to step 0.
        if (!hasTrack)
        {
            workspaceGuideCopy.Text = "先把素材加入时间轴，再处理或导出。点击“添加素材”返回第一步。";
            GuideAction("添加素材", () => { workspaceGuideStep = 0; RefreshWorkspaceGuide(); return Task.CompletedTask; }, true);
            return;
        }
        if (workspaceGuideStep == 1)
        {
            workspaceGuideCopy.Text = "按需处理，播放检查。可跳过这步，更多功能在右侧搜索。";
            GuideAction("加字幕", () => OpenOnboardingToolAsync("字幕编辑"));
            GuideAction("换声音", OpenDubbingAsync);
            GuideAction("短剧解说", OpenSemanticAsync);
            GuideAction("制作方案", OpenWorkspacePlanAsync);
            GuideAction("下一步", () => { workspaceGuideStep = 2; RefreshWorkspaceGuide(); return Task.CompletedTask; }, true);
            return;
        }
        workspaceGuideCopy.Text = "检查画面、声音与字幕后导出。保存项目可下次接着编辑。";
        GuideAction("成品检查", () => OpenOnboardingToolAsync("成品检查"));
        GuideAction("保存项目", SaveCompositionProjectAsync);
        GuideAction("导出视频", ExportAsync, true);
    }
    /// <summary>
    /// Buttons are disabled while editing is locked. The busy flag and the disabled row stop
    /// overlapping clicks. SafeAsync wraps the action, and the finally block re-enables the row and
    /// rebuilds it, which is how step changes made inside an action show up.
    /// </summary>
    private void GuideAction(string title, Func<Task> action, bool accent = false)
    {
        Button button = new() { Content = title, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(0, 0, 7, 0), MinHeight = 34, FontSize = 12, IsEnabled = EditUnlocked };
        if (accent)
        {
            button.Background = Accent;
            button.Foreground = ColorBrush("#082B29");
        }
        button.Click += async (_, _) =>
        {
            if (workspaceGuideBusy) return;
            workspaceGuideBusy = true; workspaceGuideActions.IsEnabled = false;
            try { await SafeAsync(action); }
            finally { workspaceGuideBusy = false; workspaceGuideActions.IsEnabled = true; RefreshWorkspaceGuide(); }
        };
        workspaceGuideActions.Children.Add(button);
    }
    private async Task ImportForOnboardingAsync()
    {
        Microsoft.Win32.OpenFileDialog dialog = new()
        {
            Title = "添加素材并加入时间轴",
            Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma",
            Multiselect = true
        };
        if (dialog.ShowDialog(this) != true) return;
        await ImportOnboardingPathsAsync(dialog.FileNames);
    }
    /// <summary>
    /// After the files are added, jobs are matched to the chosen paths by full path, ignoring case,
    /// and only jobs with probed info are kept. If none match, an IOException is thrown; otherwise
    /// the matches are added to the track.
    /// </summary>
    private async Task ImportOnboardingPathsAsync(string[] paths)
    {
        await AddPathsAsync(paths);
        TranscodeJob[] ready = jobs.Where(job => job.Info is not null && paths.Any(path =>
                string.Equals(System.IO.Path.GetFullPath(path), job.Source, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (ready.Length == 0) throw new IOException("没有读到可用素材，请重新选择视频、图片或声音。");
        await AddToTrackAsync(ready);
    }
}
