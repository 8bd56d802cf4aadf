/*
 * Builds the drama-mix dialog's pages: an episode source list, a dialogue review grid with
 * selection, a playback preview, analysis settings, and a section for independent plans with their
 * picks and storyline evidence. Each builder creates controls, binds grids to shared collections
 * such as sources and sentences, and wires buttons to async handlers. The shared flags binding,
 * holding and operating coordinate selection handlers: binding suppresses reactions to
 * programmatic updates, and holding marks a selection-driven save in progress. Every section
 * except the first is appended to sentencePage, so their order on screen follows the order the
 * builders are called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed partial class DramaMixDialog : UtilityDialog
{
    /// <summary>
    /// Lays out the episode section and wires episode switching so that pending edits are saved
    /// before another episode is bound.
    /// </summary>
    private void BuildSources()
    {
        var page = Section("01  分集素材", "导入同一部剧的分集视频，再逐集核对集号、名称和顺序。每任务最多100集、10000条分段；每集最多2小时、1500条分段，超限请分组，未提供的剧情不会自动补造。");
        var sourceActions = new WrapPanel();
        sourceActions.Children.Add(Action("添加分集", () => AddFilesAsync(), true));
        sourceActions.Children.Add(Action("添加目录", () => AddFolderAsync(), true));
        sourceActions.Children.Add(Action("移除分集", () => RemoveSourceAsync(), true));
        sourceActions.Children.Add(Action("识别本集", () => RecognizeAsync(false), true));
        sourceActions.Children.Add(Action("批量识别", () => RecognizeAsync(true), true));
        sourceActions.Children.Add(Action("导入字幕", () => ImportSubtitlesAsync(), true));
        sourceActions.Children.Add(Action("跳过分集", () => SkipAsync(true), true));
        sourceActions.Children.Add(Action("恢复分集", () => SkipAsync(false), true));
        page.Children.Add(sourceActions);
        // A DataGridTemplateColumn needs a template, so the thumbnail cell is built from a
        // factory: a 70×44 image scaled uniformly inside an 80-wide column and bound to each row's
        // Thumbnail.
        var thumbnail = new FrameworkElementFactory(typeof(System.Windows.Controls.Image));
        thumbnail.SetValue(System.Windows.FrameworkElement.WidthProperty, 70.0);
        thumbnail.SetValue(System.Windows.FrameworkElement.HeightProperty, 44.0);
        thumbnail.SetValue(System.Windows.Controls.Image.StretchProperty, System.Windows.Media.Stretch.Uniform);
        thumbnail.SetBinding(System.Windows.Controls.Image.SourceProperty, new System.Windows.Data.Binding(nameof(SourceRow.Thumbnail)));
        sourceGrid.Columns.Add(new DataGridTemplateColumn { Header = "画面", Width = 80, CellTemplate = new DataTemplate { VisualTree = thumbnail } });
        StudioDialog.Column(sourceGrid, "顺序", nameof(SourceRow.Position), true, 1);
        StudioDialog.Column(sourceGrid, "分集", nameof(SourceRow.Name), true, 3);
        StudioDialog.Column(sourceGrid, "时长", nameof(SourceRow.Duration), true, 1);
        StudioDialog.Column(sourceGrid, "状态", nameof(SourceRow.State), true, 1);
        StudioDialog.Column(sourceGrid, "分段", nameof(SourceRow.Sentences), true, 1);
        // The same sources collection also feeds sourceSelector, so both controls show the same
        // row objects and selecting in one can be mirrored in the other.
        sourceGrid.ItemsSource = sources;
        page.Children.Add(sourceGrid);
        page.Children.Add(Fields(("当前集号（1至9999）", episodeNumber), ("当前集名（最多100字）", episodeName)));
        var orderActions = new WrapPanel();
        // ReadOptions runs first so the option fields are captured before the episode fields, the
        // sentence edits and the task are saved in turn; BindSources then rebuilds the grid so
        // changed names or order appear.
        orderActions.Children.Add(Action("保存分集", async () =>
        {
            ReadOptions();
            await SaveCurrentEpisodeAsync();
            await SaveSentenceEditsAsync();
            await SaveTaskCoreAsync(false);
            BindSources();
            Message.Text = "分集信息已保存，请核对当前顺序并确认集序。";
        }, true));
        orderActions.Children.Add(Action("上移分集", () => MoveEpisodeAsync(-1), true));
        orderActions.Children.Add(Action("下移分集", () => MoveEpisodeAsync(1), true));
        orderActions.Children.Add(Action("确认集序", () => ConfirmOrderAsync(), true));
        page.Children.Add(orderActions);
        orderHint.Style = (Style)Resources["DramaMixHelp"];
        page.Children.Add(new Border { Style = (Style)Resources["DramaMixOrderNotice"], Child = orderHint });
        sourceHint.Style = (Style)Resources["DramaMixHelp"];
        page.Children.Add(sourceHint);
        sourcePage.Children.Add(Card(page, false));
        sourcePage.Children.Add(Action("查看分段", () => NextAsync(), true));
        // Both saves run before editingEpisode is reassigned, so they apply to the episode being
        // left rather than the newly selected one.
        sourceGrid.SelectionChanged += async (_, _) =>
        {
            // The catch below sets binding while it restores the selection, so this guard stops
            // that reset from starting another save-and-switch.
            if (binding) return;
            // The target row is read before any await, so later selection changes cannot alter
            // which episode this call switches to.
            var next = sourceGrid.SelectedItem as SourceRow;
            var held = false;
            try
            {
                // If this throws, or any save fails, the catch puts the grid back on the row whose
                // Source.Id matches editingEpisode and shows the reason; the finally re-enables
                // Body only when the UI lifetime is still live and no other hold or operation is
                // active.
                RequireWindowIdle();
                // held records that this handler set holding, so the finally clears only a hold it
                // took itself.
                held = holding = true; Body.IsEnabled = false;
                await SaveCurrentEpisodeAsync();
                await SaveSentenceEditsAsync();
                // Playback is stopped because any preview belongs to the episode being left.
                sentencePlayback.Stop();
                // A cleared selection gives null here, which leaves no episode in editing.
                editingEpisode = next?.Source;
                BindEpisode();
                BindSentences();
                UpdateStatus();
            }
            catch (Exception exception) { binding = true; sourceGrid.SelectedItem = sources.FirstOrDefault(row => row.Source.Id == editingEpisode?.Id); binding = false; Message.Text = StudioUserText.Reason(exception); }
            finally { if (held) holding = false; if (!uiLifetime.IsCancellationRequested && !holding && !operating) { Body.IsEnabled = true; UpdateStatus(); } }
        };
    }

    /// <summary>
    /// Lays out the dialogue review section, where sentences are checked, their subtitle text is
    /// edited and their use by plans is shown.
    /// </summary>
    private void BuildSentences()
    {
        var page = Section("02  分集对白与选用记录", "回看准确分集和原始范围，检查人物、对白对象与前后文。识别分段可能不完整，请补选相邻片段；修改文字只修改字幕，不改变原声。选用记录显示全部现有方案，删除或调整方案后随之更新。");
        page.Children.Add(Fields(("查看来源", sourceSelector)));
        sourceSelector.ItemsSource = sources;
        // Choosing a source here only sets the episode grid's selection, which sends the switch
        // through the save-and-rebind handler there.
        sourceSelector.SelectionChanged += (_, _) => { if (!binding) sourceGrid.SelectedItem = sourceSelector.SelectedItem; };
        sentenceGrid.Style = (Style)Resources["DramaMixSentenceGrid"];
        // TwoWay with a PropertyChanged trigger writes the tick straight into Selected instead of
        // waiting for the cell edit to commit.
        sentenceGrid.Columns.Add(new DataGridCheckBoxColumn { Header = "选用", Width = 48, Binding = new System.Windows.Data.Binding(nameof(DramaMixSentenceRow.Selected)) { Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged } });
        TimeColumn(sentenceGrid, "开始（秒）", nameof(DramaMixSentenceRow.Start));
        TimeColumn(sentenceGrid, "结束（秒）", nameof(DramaMixSentenceRow.End));
        StudioDialog.Column(sentenceGrid, "原句", nameof(DramaMixSentenceRow.OriginalText), true, 3);
        StudioDialog.Column(sentenceGrid, "字幕文字", nameof(DramaMixSentenceRow.EditedText), false, 3);
        StudioDialog.Column(sentenceGrid, "已用方案", nameof(DramaMixSentenceRow.UsedBy), true, 3);
        sentenceGrid.ItemsSource = sentences;
        page.Children.Add(sentenceGrid);
        // The original text is shown read-only; only editedSentence carries changes back to the
        // row.
        originalSentence.IsReadOnly = true;
        page.Children.Add(Fields(("选中原句（保留不改）", originalSentence), ("字幕文字（最多160字）", editedSentence)));
        sentenceHint.Style = (Style)Resources["DramaMixHelp"];
        page.Children.Add(sentenceHint);
        var actions = new WrapPanel();
        actions.Children.Add(Action("回看句子", () => PreviewSentenceAsync(), true));
        // Both buttons share one handler: true ticks the current source's sentences and false
        // clears them, and no cancellation token is passed.
        actions.Children.Add(Action("选中本源", () => SelectSourceSentencesAsync(CancellationToken.None, true), true));
        actions.Children.Add(Action("清除本源", () => SelectSourceSentencesAsync(CancellationToken.None, false), true));
        actions.Children.Add(Action("保存句子", async () =>
        {
            await SaveSentenceEditsAsync();
            await SaveTaskCoreAsync(false);
            Message.Text = "字幕文字已保存。已有方案保持原字幕；需要更新时，可选中方案点击更新字幕。";
        }, true));
        page.Children.Add(actions);
        selectionHint.Style = (Style)Resources["DramaMixHelp"];
        page.Children.Add(selectionHint);
        sentencePage.Children.Add(Card(page, false));
        // Detail fields follow the grid selection except while the code itself is rebinding.
        sentenceGrid.SelectionChanged += (_, _) => { if (!binding) BindSentenceDetail(); };
        // Each keystroke is copied into the selected row's EditedText and the grid is refreshed to
        // show it; the binding guard keeps programmatic fills of the box from counting as edits.
        editedSentence.TextChanged += (_, _) => { if (!binding && sentenceGrid.SelectedItem is DramaMixSentenceRow row) { row.EditedText = editedSentence.Text; sentenceGrid.Items.Refresh(); } };
    }

    /// <summary>
    /// Adds a collapsible player to sentencePage; play/pause runs with uiLifetime.Token so it stops
    /// when the dialog's lifetime is cancelled.
    /// </summary>
    private void BuildSentencePlayback()
    {
        var player = new StackPanel();
        player.Children.Add(Help("回看对白、方案片段或剧情依据时，原画面与原声会显示在这里。切换对白、分析或方案步骤仍可查看当前预览。"));
        player.Children.Add(sentencePlayback);
        var controls = new WrapPanel();
        controls.Children.Add(Action("播放暂停", () => sentencePlayback.ToggleAsync(uiLifetime.Token), false));
        // Stop is synchronous, so it returns a completed task to fit the async action signature.
        controls.Children.Add(Action("停止播放", () => { sentencePlayback.Stop(); return Task.CompletedTask; }, false));
        player.Children.Add(controls);
        sentencePreview.Style = (Style)Resources["DramaMixExpander"];
        sentencePreview.Content = Card(player, false);
        sentencePage.Children.Add(sentencePreview);
    }
    /// <summary>
    /// When a wizard state is attached, navigation goes through the wizard's business step;
    /// otherwise the tab at originalTab is selected.
    /// </summary>
    private void ShowCompletedStep(int step, int originalTab)
    {
        if (StudioWizard.State(this) is { } wizard) wizard.ShowBusinessStep(step);
        else pages.SelectedIndex = originalTab;
    }
    /// <summary>
    /// Passes the current tab, so without a wizard the visible tab does not change.
    /// </summary>
    private void ShowCompletedStep(int step) => ShowCompletedStep(step, pages.SelectedIndex);

    /// <summary>
    /// Lays out the analysis section: purpose, target length, analysis mode, plan count, manual
    /// plan name and an optional custom requirement box.
    /// </summary>
    private void BuildRecommendations()
    {
        var page = Section("03  剧情分析与方案", "剧情精剪用于整理主要情节；高光提取用于挑选冲突、情绪或关键转折。自动分析需要已确认集序，只使用已提供的对白和范围，人物关系、因果和结局仍需人工核对。手动方案明确标注未自动分析剧情。");
        page.Children.Add(Fields(("用途", purpose), ("目标时长（1至7200秒）", NumberBox("target")), ("分析方式", requirementMode), ("生成方案数量（1至5份）", recommendationCount), ("手动方案名称", planName)));
        requirements.Style = (Style)Resources["DramaMixBox"];
        customRequirement.Children.Add(Help("自定义要求（最多2000字），例如突出关键观点、保留问答或整理完整步骤。"));
        customRequirement.Children.Add(requirements);
        page.Children.Add(customRequirement);
        var actions = new WrapPanel();
        actions.Children.Add(Action("检查剧情", () => InspectAsync(), true));
        actions.Children.Add(Action("分析剧情", () => RecommendAsync(), true));
        // Unlike the other buttons this one is kept in a field, so it can be reached after
        // construction.
        versionedAnalysisButton = Action("逐份分析", () => StartVersionedAsync(), true);
        actions.Children.Add(versionedAnalysisButton);
        actions.Children.Add(Action("新建方案", () => CreatePlanAsync(), true));
        actions.Children.Add(Action("核对提交", () => ConfirmSubmissionsAsync(), true));
        page.Children.Add(actions);
        page.Children.Add(Help("有勾选时，分析限定这些分段；没有勾选时，分析全部未跳过且已识别的分段。目标时长是期望，实际时长按完整范围计算，不能为了凑秒数截断对白。已建立的方案可以先检查和输出，其他份数需分别核对。"));
        analysisHint.Style = (Style)Resources["DramaMixHelp"];
        page.Children.Add(analysisHint);
        var advanced = new StackPanel();
        advanced.Children.Add(Fields(("文字分析服务", model)));
        // Options are read before the modal settings dialog opens, and BindModels runs after it
        // closes so the service list reflects any changes.
        advanced.Children.Add(Action("服务设置", () => { ReadOptions(); new TornerexSettingsDialog(null, null, false, AiService.None) { Owner = DialogOwner }.ShowDialog(); BindModels(); return Task.CompletedTask; }, true));
        page.Children.Add(new Expander { Header = "更多设置", Content = advanced, Style = (Style)Resources["DramaMixExpander"] });
        sentencePage.Children.Add(Card(page, true));
        // The custom requirement box shows only when the selected mode is exactly the string 自定义;
        // any other item, or a non-string item, collapses it.
        requirementMode.SelectionChanged += (_, _) => customRequirement.Visibility = requirementMode.SelectedItem as string == "自定义" ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Lays out the plan section: a plan grid, the selected plan's picks, editing actions, and an
    /// expandable list of storyline evidence.
    /// </summary>
    private void BuildPlans()
    {
        var page = Section("04  独立剧情方案", "每个方案保留独立的分集依据、范围顺序、字幕和输出设置。手动调序可能改变剧情关系，需回看确认；调整后重新制作，其他方案和旧成品保留。");
        StudioDialog.Column(planGrid, "方案", nameof(DramaMixPlan.Name), true, 3);
        // Binding to the whole plan through PlanVersionConverter, which receives this dialog, lets
        // the version text be computed from the dialog's state rather than from a single property.
        planGrid.Columns.Add(new DataGridTextColumn { Header = "份次", IsReadOnly = true, Width = 72, Binding = new System.Windows.Data.Binding(".") { Converter = new PlanVersionConverter(this) } });
        TimeColumn(planGrid, "目标（秒）", nameof(DramaMixPlan.TargetSeconds));
        TimeColumn(planGrid, "实际（秒）", nameof(DramaMixPlan.Seconds));
        // The path resolves to Picks.Count, so the column shows how many picks each plan holds.
        StudioDialog.Column(planGrid, "片段", $"{nameof(DramaMixPlan.Picks)}.{nameof(List<ContentExtractPick>.Count)}", true, 1);
        StudioDialog.Column(planGrid, "用途", nameof(DramaMixPlan.Purpose), true, 2);
        page.Children.Add(planGrid);
        planHint.Style = (Style)Resources["DramaMixHelp"];
        page.Children.Add(planHint);
        page.Children.Add(Fields(("当前方案名称", selectedPlanName)));
        TimeColumn(pickGrid, "成片位置", nameof(PickRow.At));
        StudioDialog.Column(pickGrid, "来源视频", nameof(PickRow.Source), true, 2);
        TimeColumn(pickGrid, "原片开始", nameof(PickRow.Start));
        TimeColumn(pickGrid, "原片结束", nameof(PickRow.End));
        StudioDialog.Column(pickGrid, "所选字幕", nameof(PickRow.Text), true, 4);
        page.Children.Add(pickGrid);
        var actions = new WrapPanel();
        actions.Children.Add(Action("方案改名", () => RenamePlanAsync(), true));
        actions.Children.Add(Action("补入选句", () => AppendSelectionAsync(), true));
        actions.Children.Add(Action("移除片段", () => RemoveSentencePreviewSelectionAsync(), true));
        // The same handler moves picks up with -1 and down with 1.
        actions.Children.Add(Action("上移片段", () => GoUpAsync(-1), true));
        actions.Children.Add(Action("下移片段", () => GoUpAsync(1), true));
        actions.Children.Add(Action("回看片段", () => PreviewPickAsync(), true));
        actions.Children.Add(Action("更新字幕", () => ApplySentenceEditsAsync(), true));
        actions.Children.Add(Action("删除方案", () => RemovePlanAsync(), true));
        actions.Children.Add(Action("检查方案", () => PrepareAsync(), true));
        page.Children.Add(actions);
        var storyline = new StackPanel();
        storylineHint.Style = (Style)Resources["DramaMixHelp"];
        storyline.Children.Add(storylineHint);
        StudioDialog.Column(evidenceGrid, "事件", nameof(EvidenceRow.Event), true, 2);
        StudioDialog.Column(evidenceGrid, "分集", nameof(EvidenceRow.Episode), true, 2);
        TimeColumn(evidenceGrid, "开始（秒）", nameof(EvidenceRow.Start));
        TimeColumn(evidenceGrid, "结束（秒）", nameof(EvidenceRow.End));
        StudioDialog.Column(evidenceGrid, "对应对白", nameof(EvidenceRow.Quote), true, 4);
        storyline.Children.Add(evidenceGrid);
        evidenceHint.Style = (Style)Resources["DramaMixHelp"];
        storyline.Children.Add(evidenceHint);
        // With no evidence row selected, the hint falls back to a prompt to pick one.
        evidenceGrid.SelectionChanged += (_, _) => evidenceHint.Text = evidenceGrid.SelectedItem is EvidenceRow row ? $"{row.Event}：{row.Description}\n引用对白：{row.Quote}\n关系说明仍需结合画面和上下文回看确认。" : "选中一条依据，查看说明并回看真实范围。";
        storyline.Children.Add(Action("回看依据", () => PreviewEvidenceAsync(), true));
        page.Children.Add(new Expander { Header = "剧情依据", Content = storyline, Style = (Style)Resources["DramaMixExpander"] });
        sentencePage.Children.Add(Card(page, false));
        // A cleared selection passes null to SelectPlanAsync, and programmatic rebinding is
        // ignored.
        planGrid.SelectionChanged += async (_, _) => { if (!binding) await SelectPlanAsync(planGrid.SelectedItem as DramaMixPlan); };
    }
}
