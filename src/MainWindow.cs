/*
 * Runs the guided step-by-step production wizard in the main window. It moves the production plan
 * between wizard controls and `beginnerSession.Plan`, saves drafts, changes and skips steps,
 * embeds the editor view inline, and draws cards for the added media. `ReadBeginnerPlan` builds a
 * plan from the controls, and `LoadBeginnerPlan` does the reverse while `beginnerLoadingPlan` is
 * set, so `SaveBeginnerDraftAsync` returns early during loading. `ShowBeginnerStep` changes
 * `beginnerStep` and then refreshes the summary, the enabled states and the document guide.
 * Actions that change the plan or the media first check `beginnerTask` and the running state, and
 * throw an `IOException` with user-facing text when either blocks them.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

public sealed partial class MainWindow
{
    /// <summary>
    /// Checkbox values are looked up by the six option names, and an unchecked or indeterminate box
    /// reads as false. `Profile`, the intro fields, `OriginalTarget` and `HighQuality` are carried
    /// over from the stored plan. The skipped set and both requirement dictionaries are built as
    /// new collections, so the returned plan does not share them with the stored one.
    /// </summary>
    private BeginnerPlan ReadBeginnerPlan() => new()
    {
        Step = beginnerStep,
        Skipped = [.. beginnerSession.Plan.Skipped],
        Crop = beginnerAutoOptions["Crop"].IsChecked ?? false,
        Scenes = beginnerAutoOptions["Scenes"].IsChecked ?? false,
        Creative = beginnerAutoOptions["Creative"].IsChecked ?? false,
        Captions = beginnerAutoOptions["Captions"].IsChecked ?? false,
        Cover = beginnerAutoOptions["Cover"].IsChecked ?? false,
        Retranscode = beginnerAutoOptions["Retranscode"].IsChecked ?? false,
        Viewpoint = beginnerViewpoint.Text,
        Account = beginnerBrandName.Text,
        Profile = beginnerSession.Plan.Profile,
        RequirementStates = new(beginnerSession.Plan.RequirementStates),
        RequirementPositions = new(beginnerSession.Plan.RequirementPositions),
        OriginalTarget = beginnerSession.Plan.OriginalTarget,
        IntroSeconds = beginnerSession.Plan.IntroSeconds,
        IntroStyle = beginnerSession.Plan.IntroStyle,
        HighQuality = beginnerSession.Plan.HighQuality
    };
    private void LoadBeginnerPlan()
    {
        // While this flag is set, saves triggered by the control assignments below return early
        // instead of storing a half-restored plan. The finally block clears it even if a step
        // throws.
        beginnerLoadingPlan = true;
        try
        {
            // A plan, or any of its collections, that is missing from the session is filled in
            // here. Later code can then call `Add` and `Contains` on them without null checks.
            beginnerSession.Plan ??= new();
            var plan = beginnerSession.Plan;
            plan.Skipped ??= [];
            plan.RequirementStates ??= [];
            plan.RequirementPositions ??= [];
            // An unknown or empty profile id falls back to the first profile.
            beginnerDocumentProfile.SelectedItem = DocumentGuide.Profiles.FirstOrDefault(p => p.Id == plan.Profile)
                ?? DocumentGuide.Profiles[0];
            // Any key other than the six known option names is set to unchecked.
            foreach (var (key, checkbox) in beginnerAutoOptions)
                checkbox.IsChecked = key switch
                {
                    "Crop" => plan.Crop,
                    "Scenes" => plan.Scenes,
                    "Creative" => plan.Creative,
                    "Captions" => plan.Captions,
                    "Cover" => plan.Cover,
                    "Retranscode" => plan.Retranscode,
                    _ => false
                };
            beginnerViewpoint.Text = plan.Viewpoint;
            beginnerBrandName.Text = plan.Account;
            // A stored step outside the stage range is clamped. For example, with 6 stages a saved
            // 9 opens index 5 and a saved -1 opens index 0.
            ShowBeginnerStep(Math.Clamp(plan.Step, 0, BeginnerStages.All.Length - 1));
        }
        finally { beginnerLoadingPlan = false; }
    }
    private async Task SaveBeginnerDraftAsync()
    {
        // Nothing is saved before the wizard is ready or while a plan is loading.
        if (!beginnerReady || beginnerLoadingPlan) return;
        // The gate lets only one save run at a time, so overlapping calls cannot interleave their
        // snapshot and write. It is released in finally even when the write fails.
        await beginnerPlanSaveGate.WaitAsync();
        try
        {
            beginnerSession.Plan = ReadBeginnerPlan();
            beginnerSession.Title = beginnerTitle.Text;
            // Recipe index 1 means the voice is replaced; `UpdateGuidedSummary` uses the same
            // test.
            beginnerSession.ReplaceVoice = beginnerRecipe.SelectedIndex == 1;
            // If nothing is selected, or the item is of another type, the voice id becomes empty
            // and the ratio becomes "source".
            beginnerSession.VoiceId = (beginnerVoice.SelectedItem as DubbingVoice)?.Id ?? "";
            beginnerSession.Ratio = (beginnerRatio.SelectedItem as BeginnerRatio)?.Id ?? "source";
            // Workspace plan sessions are written to a fixed `workspace-plan.json` under the
            // storage root; other sessions save themselves.
            if (workspacePlanSession)
                await JsonStore.SaveAsync(Path.Combine(StudioStorage.Root, "workspace-plan.json"), beginnerSession);
            else await beginnerSession.SaveAsync();
        }
        finally { beginnerPlanSaveGate.Release(); }
    }
    /// <summary>
    /// This is for callers that must not throw: any save failure becomes a notice instead of being
    /// passed on.
    /// </summary>
    private async Task SaveBeginnerDraftSafelyAsync()
    {
        try { await SaveBeginnerDraftAsync(); }
        catch (Exception exception) { beginnerNotice.Text = "制作选择暂未保存：" + StudioUserText.Reason(exception); }
    }
    private void ShowBeginnerStep(int index)
    {
        // Changing steps always leaves the inline editor first, which restores the wizard content
        // before the page is swapped.
        if (beginnerInlineEditor) CloseBeginnerEditor();
        beginnerStep = Math.Clamp(index, 0, BeginnerStages.All.Length - 1);
        var stage = BeginnerStages.All[beginnerStep];
        beginnerStepTitle.Text = stage.Name;
        beginnerStepHelp.Text = stage.Description;
        // Only one prebuilt page, indexed by step, is hosted at a time.
        beginnerPageBody.Children.Clear();
        beginnerPageBody.Children.Add(beginnerPages[beginnerStep]);
        foreach (var panel in beginnerCustomPanels) panel.IsExpanded = false;
        beginnerDocumentDetails.IsExpanded = true;
        beginnerWizardScroll.ScrollToTop();
        beginnerNotice.Text = "";
        // These calls must come after `beginnerStep` is set, because the summary and control
        // updates read it.
        UpdateGuidedSummary();
        UpdateGuidedControls();
        RefreshDocumentGuide();
    }
    private async Task SkipBeginnerStepAsync()
    {
        // The skipped set cannot change while a task exists or is running.
        if (beginnerTask != null || BeginnerRunning)
            throw new IOException("请先新建制作，再修改本次处理步骤。已保存的任务会保留。");
        var stage = BeginnerStages.All[beginnerStep];
        // This toggles the stage: `Add` returns false when the id is already present, and the id
        // is then removed.
        if (!beginnerSession.Plan.Skipped.Add(stage.Id)) beginnerSession.Plan.Skipped.Remove(stage.Id);
        var skipped = beginnerSession.Plan.Skipped.Contains(stage.Id);
        beginnerNotice.Text = skipped
            ? $"已跳过“{stage.Name}”。已有素材和处理结果保留，可随时返回恢复。"
            : $"已恢复“{stage.Name}”，可以继续设置。";
        // Skipping moves on to the next step unless this is the last one. Restoring stays on the
        // step and only redraws the summary.
        if (skipped && beginnerStep < BeginnerStages.All.Length - 1) ShowBeginnerStep(beginnerStep + 1);
        else UpdateGuidedSummary();
        // Save failures here pass on to the caller.
        await SaveBeginnerDraftAsync();
    }

    private void UpdateGuidedSummary()
    {
        // Waits until all six option boxes exist, because `ReadBeginnerPlan` indexes them by name.
        if (beginnerAutoOptions.Count != 6) return;
        var plan = ReadBeginnerPlan();
        var actions = new List<string>();
        // An action is listed only when `plan.Includes` accepts its stage id and its option is on,
        // and export is always added last. For example, with Crop and Captions checked and both
        // stages included, the summary reads 基础裁剪 → 整理字幕 → 导出成品.
        if (plan.Includes("visual"))
        {
            if (plan.Crop) actions.Add("基础裁剪");
            if (plan.Creative) actions.Add("画面改编");
            if (plan.Scenes) actions.Add("镜头分段");
        }
        if (plan.Includes("voice") && beginnerRecipe.SelectedIndex == 1) actions.Add("改写文案与配音");
        if (plan.Includes("captions") && plan.Captions) actions.Add("整理字幕");
        if (plan.Includes("packaging") && plan.Cover) actions.Add("制作封面");
        if (plan.Includes("output") && plan.Retranscode) actions.Add("重新转码");
        actions.Add("导出成品");
        beginnerPlanSummary.Text = "一键制作将执行：" + string.Join(" → ", actions);
        // Skipped names are listed in stage order, not in the order they were skipped.
        var skippedNames = BeginnerStages.All.Where(s => plan.Skipped.Contains(s.Id)).Select(s => s.Name).ToArray();
        beginnerSummary.Text = beginnerPlanSummary.Text +
            (skippedNames.Length > 0 ? "\n已跳过：" + string.Join("、", skippedNames) : "\n每一步都可跳过；已处理的素材会继续保留。");
        var current = BeginnerStages.All[beginnerStep];
        var skippedStep = plan.Skipped.Contains(current.Id);
        beginnerSkipHint.Text = skippedStep
            ? "这一步已跳过。一键制作不会新增本步骤的处理；已有内容保留。点击“恢复这一步”可重新启用。"
            : "下方功能按需使用；勾选的自动处理会在一键制作时执行。";
        // A skipped step offers "restore". Otherwise the "output" and "source" stages get their
        // own skip labels.
        beginnerSkip.Content = skippedStep ? "恢复这一步" : current.Id == "output" ? "跳过额外转码" :
            current.Id == "source" ? "跳过，使用当前素材" : "跳过这一步";
        // On the output stage this hint replaces whichever text was set above, including the
        // skipped text.
        if (current.Id == "output")
            beginnerSkipHint.Text = "导出会保留。这里可跳过额外转码，也可直接导出已经编辑好的项目。";
        beginnerNavigationStatus.Text = $"步骤 {beginnerStep + 1} / {BeginnerStages.All.Length} · " + (skippedStep ? "已跳过，可恢复" : current.Name);
        RefreshWizardPresentation();
    }
    private void UpdateGuidedControls()
    {
        // Idle means ready, no busy action, not running, and editing unlocked. Most inputs also
        // require that no task exists.
        var idle = beginnerReady && !beginnerActionBusy && !BeginnerRunning && EditUnlocked;
        beginnerSkip.IsEnabled = idle && beginnerTask == null && !beginnerInlineEditor;
        // Back and Next stay enabled inside the inline editor even at the first or last step, so
        // the editor can always be left. Only a busy action disables them.
        beginnerBack.IsEnabled = !beginnerActionBusy && (beginnerStep > 0 || beginnerInlineEditor);
        beginnerNext.IsEnabled = !beginnerActionBusy && (beginnerStep < BeginnerStages.All.Length - 1 || beginnerInlineEditor);
        beginnerBack.Content = beginnerInlineEditor ? "返回制作步骤" : "上一步";
        foreach (var checkbox in beginnerAutoOptions.Values) checkbox.IsEnabled = idle && beginnerTask == null;
        beginnerViewpoint.IsEnabled = beginnerBrandName.IsEnabled = idle && beginnerTask == null;
        beginnerDocumentProfile.IsEnabled = idle && beginnerTask == null;
        foreach (var action in documentGuideActions) action.IsEnabled = idle && beginnerTask == null;
        foreach (var button in beginnerToolButtons) button.IsEnabled = idle && beginnerTask == null;
        RefreshWizardPresentation();
    }
    private void OpenBeginnerEditor()
    {
        // Outside beginner mode this only closes the workspace plan dialog.
        if (!beginnerMode) { workspacePlanDialog?.Close(); return; }
        RequireBeginnerIdle();
        if (beginnerTask != null) throw new IOException("请先新建制作再编辑，已保存的任务会保留。");
        // Moves the shared editor view out of its normal host into the wizard content host. It
        // hides the wizard's first child and the editor's first child, and lets the first row
        // collapse. `CloseBeginnerEditor` undoes each of these steps.
        creationModeHost!.Children.Remove(editorModeView!);
        beginnerContentHost.Children[0].Visibility = Visibility.Collapsed;
        editorModeView!.Children[0].Visibility = Visibility.Collapsed;
        editorModeView.RowDefinitions[0].MinHeight = 0;
        editorModeView.Visibility = Visibility.Visible;
        beginnerContentHost.Children.Add(editorModeView);
        beginnerInlineEditor = true;
        UpdateGuidedControls();
        beginnerNotice.Text = "可调整片段、轨道和画面。完成后点击“返回制作步骤”，更改会继续保留。";
    }
    private void CloseBeginnerEditor()
    {
        if (!beginnerInlineEditor) return;
        // Preview playback is stopped and the play button reset before the editor is moved back.
        media.Pause(); previewPlaying = previewPendingPlay = false; play.Content = "▶";
        beginnerContentHost.Children.Remove(editorModeView!);
        // The editor view is reinserted as the first child of its normal host, and its first row
        // minimum height returns to 52.
        creationModeHost!.Children.Insert(0, editorModeView!);
        editorModeView!.Children[0].Visibility = Visibility.Visible;
        editorModeView.RowDefinitions[0].MinHeight = 52;
        editorModeView.Visibility = Visibility.Collapsed;
        beginnerContentHost.Children[0].Visibility = Visibility.Visible;
        beginnerInlineEditor = false;
        // After editing, the ratio selection is re-read from `settings.AspectRatio`.
        SyncBeginnerRatio();
        UpdateGuidedControls();
    }
    private void SyncBeginnerRatio()
    {
        // The previous flag value is restored rather than cleared, so a call made during
        // `LoadBeginnerPlan` keeps loading in effect. Any save triggered by this selection returns
        // early, and an unknown ratio falls back to the first item.
        var old = beginnerLoadingPlan; beginnerLoadingPlan = true;
        try { beginnerRatio.SelectedItem = beginnerRatio.Items.OfType<BeginnerRatio>().FirstOrDefault(r => r.Id == settings.AspectRatio) ?? beginnerRatio.Items[0]; }
        finally { beginnerLoadingPlan = old; }
    }
    private async Task AddGuidedMediaAsync(string[] paths)
    {
        RequireBeginnerIdle();
        if (beginnerTask != null) throw new IOException("请先点击“新建制作”再添加素材，原任务会保留。");
        // The studio is saved both before and after the media is added.
        await SaveStudioAsync("小白模式添加素材前", true);
        await AddPathsAsync(paths);
        // Keeps the jobs with loaded info whose source equals the full path of a given file that
        // exists, ignoring case. Paths that do not exist match nothing.
        var selected = jobs.Where(j => j.Info != null && paths.Any(p => File.Exists(p) &&
            string.Equals(Path.GetFullPath(p), j.Source, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (selected.Length == 0) throw new IOException("没有找到可添加的视频、图片或声音。");
        await AddToCompositionAsync(selected);
        // An empty title takes the first file name without extension, cut to 40 characters; a
        // 55-character name keeps its first 40.
        if (beginnerTitle.Text.Length == 0)
            beginnerTitle.Text = Path.GetFileNameWithoutExtension(selected[0].Source)[..Math.Min(40, Path.GetFileNameWithoutExtension(selected[0].Source).Length)];
        await SaveBeginnerDraftAsync();
        await SaveStudioAsync("小白模式添加素材后", true);
        await RefreshBeginnerAsync();
    }
    private void RefreshBeginnerMaterialCards()
    {
        // Each source gets one card, even if it appears in several clips, with sources compared
        // ignoring case. The thumbnail comes from the first job with the same source.
        var clips = composition?.Clips.DistinctBy(c => c.Source, StringComparer.OrdinalIgnoreCase).ToArray() ?? [];
        var images = clips.Select(c => jobs.FirstOrDefault(j => string.Equals(j.Source, c.Source, StringComparison.OrdinalIgnoreCase))?.Thumbnail).ToArray();
        // The key joins source, duration and thumbnail hash code for each card. When it matches
        // the last key, the cards are left as they are instead of being rebuilt.
        var key = string.Join("|", clips.Select((c, i) => $"{c.Source}:{c.Info.Duration}:{images[i]?.GetHashCode()}"));
        if (key == beginnerMaterialKey) return;
        beginnerMaterialKey = key;
        beginnerMaterialCards.Children.Clear();
        beginnerMaterialCards.Visibility = clips.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        for (var i = 0; i < clips.Length; i++)
        {
            var clip = clips[i];
            var stack = new StackPanel();
            var preview = new Grid { Height = 108, Background = ColorBrush("#0D0D0D"), ClipToBounds = true };
            if (images[i] is { } image)
                preview.Children.Add(new Image { Source = image, Stretch = Stretch.Uniform });
            else preview.Children.Add(new TextBlock
            {
                Text = clip.Info.Kind == MediaKind.Audio ? "♫" : "画面预览", FontSize = 24,
                Foreground = ColorBrush("#B9B9B9"), HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            });
            preview.Children.Add(new Border
            {
                Background = ColorBrush("#E6404040"), CornerRadius = new(5), Padding = new(7, 3, 7, 3),
                Margin = new(6), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock { Text = "✓ 已添加", FontSize = 11, Foreground = Brushes.White }
            });
            preview.Children.Add(new Border
            {
                Background = ColorBrush("#D9151515"), CornerRadius = new(4), Padding = new(5, 2, 5, 2),
                Margin = new(6), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom,
                Child = new TextBlock
                {
                    Text = clip.Info.Kind == MediaKind.Image ? "图片" : TimeSpan.FromSeconds(clip.Info.Duration).ToString(@"mm\:ss"),
                    FontSize = 11, Foreground = Brushes.White
                }
            });
            stack.Children.Add(preview);
            stack.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(clip.Source), ToolTip = clip.Source, TextTrimming = TextTrimming.CharacterEllipsis,
                TextWrapping = TextWrapping.NoWrap, FontSize = 12, Foreground = ColorBrush("#E8E8E8"), Margin = new(8, 9, 8, 9)
            });
            beginnerMaterialCards.Children.Add(new Border
            {
                Child = stack, Width = 188, Margin = new(0, 0, 12, 10), CornerRadius = new(10), BorderThickness = new(2),
                BorderBrush = Accent, Background = ColorBrush("#2B2B2B"), ClipToBounds = true
            });
        }
    }
    /// <summary>
    /// Each panel is registered so that `ShowBeginnerStep` can collapse all of them on every step
    /// change.
    /// </summary>
    private Expander WizardCustomPanel(StackPanel content, string title)
    {
        var panel = new Expander
        {
            Header = title, Content = content, IsExpanded = false,
            Margin = new(0, 18, 0, 0), Padding = new(4), HorizontalContentAlignment = HorizontalAlignment.Stretch
        };
        beginnerCustomPanels.Add(panel);
        return panel;
    }
    /// <summary>
    /// Wraps the content under a "处理方案" header with an accent left border, and records the stack in
    /// `beginnerTreatmentPanels`.
    /// </summary>
    private FrameworkElement BuildTreatmentPanel(UIElement content)
    {
        var stack = new StackPanel { Margin = new(0, 26, 0, 0) };
        var header = StartupModeDialog.Copy("处理方案", 18, "#F2F2F2");
        header.FontWeight = FontWeights.SemiBold; header.Margin = new(0, 0, 0, 14);
        stack.Children.Add(new Border { Child = header, BorderBrush = Accent, BorderThickness = new(3, 0, 0, 0), Padding = new(12, 0, 0, 0) });
        stack.Children.Add(content);
        beginnerTreatmentPanels.Add(stack);
        return stack;
    }
}
