/*
 * Keeps the drama-mix dialog's hint texts, grids and buttons in step with the session, and
 * restores and saves that session. ReloadAsync restores the session from Folder, reselects the
 * remembered episode and plan, then rebinds options, sources and plans. BindPlans and BindPlan
 * push plan data into the grids and finish in UpdateStatus, which rebuilds the hints and button
 * states from window flags such as binding, holding, operating, joining and loadingResult.
 * SelectPlanAsync and SaveTaskAsync take a hold by setting holding and disabling Body, save
 * pending edits first, and release the hold in finally unless the UI lifetime was cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;

namespace VideoWorkbench;

internal sealed partial class DramaMixDialog : UtilityDialog
{
    /// <summary>
    /// Matches the selected sentence ids against the sentences of every episode and drops ids that
    /// no longer exist, so the count and the seconds total only cover sentences still in the
    /// session. ToDictionary throws if two episodes share a sentence id.
    /// </summary>
    private void UpdateSelection()
    {
        Dictionary<Guid, ContentExtractSentence> known =
            session.Episodes.SelectMany(static source => source.Source.Sentences)
            .ToDictionary(static sentence => sentence.Id);
        ContentExtractSentence[] selected = options.SelectedSentenceIds
            .Where(known.ContainsKey)
            .Select(id => known[id])
            .ToArray();
        // The total is formatted with at most two decimals, so 3.5 and 2.25 show as 5.75 and a
        // total of 4.0 shows as 4.
        selectionHint.Text = $"已勾选 {selected.Length} 段，所选范围合计 {selected.Sum(static sentence => sentence.Seconds):0.##} 秒。手动建立方案按勾选顺序组合，之后可重新排列。";
        sourceHint.Text = $"共 {session.Episodes.Count} 集、{session.Episodes.Sum(static source => source.Source.Sentences.Count)} 条分段。"
            + (editingEpisode == null
                ? "添加分集后识别或导入字幕。"
                : $"\n第{editingEpisode.Number}集 · {editingEpisode.Name} · {(editingEpisode.Source.Skipped ? "已跳过来源，恢复后可选入新方案" : editingEpisode.Source.State)}"
                    + (editingEpisode.Source.Error.Length == 0 ? "" : $"\n{editingEpisode.Source.Error}"));
        orderHint.Text = DramaMixProduction.OrderConfirmed(session)
            ? "当前集序已确认。集号不等于列表位置；已有方案保留建立时的分集资料。"
            : "当前集序尚未确认。导入编号只是建议，请核对集号和名称、调整上下顺序，再点击确认集序。修改分集信息后需要重新确认；未提供的剧情与结局不会推断。";
    }

    /// <summary>
    /// Gives each grid its own list copy of session.Plans. The edited plan is kept if its id still
    /// exists; otherwise the first plan is used, or null when there are no plans.
    /// </summary>
    private void BindPlans()
    {
        Guid? selected = editingPlan?.Id;
        // binding is raised while the grids change, and its old value is restored rather than set
        // to false, so a call made while binding was already raised leaves it raised.
        bool previous = binding;
        binding = true;
        planGrid.ItemsSource = session.Plans.ToList();
        resultGrid.ItemsSource = session.Plans.ToList();
        editingPlan = session.Plans.FirstOrDefault(plan => plan.Id == selected) ?? session.Plans.FirstOrDefault();
        planGrid.SelectedItem = resultGrid.SelectedItem = editingPlan;
        binding = previous;
        BindPlan();
    }

    /// <summary>
    /// Pushes editingPlan into the selection, the name box, the picks grid and the evidence grid.
    /// Picks are ordered by At and labelled from the plan's own episode records.
    /// </summary>
    private void BindPlan()
    {
        bool previous = binding;
        binding = true;
        planGrid.SelectedItem = resultGrid.SelectedItem = editingPlan;
        selectedPlanName.Text = editingPlan?.Name ?? "";
        selectedPlanName.IsEnabled = editingPlan != null;
        pickGrid.ItemsSource = editingPlan?.Picks.OrderBy(pick => pick.At)
            .Select(pick => new PickRow(pick, EpisodeLabel(editingPlan, pick.SourceId))).ToList();
        // Copies editingPlan into a local so the nested lambdas all read one fixed plan.
        DramaMixPlan? selected = editingPlan;
        evidenceGrid.ItemsSource = selected?.Beats.SelectMany(beat => beat.Quotes.Select(quote =>
        {
            // Each beat quote is matched to the first pick with the same sentence id. Quotes with
            // no pick yield null and are removed by OfType, so evidence rows only show sentences
            // still in the plan.
            ContentExtractPick? pick = selected.Picks.FirstOrDefault(item => item.SentenceId == quote.SentenceId);
            return pick == null ? null : new EvidenceRow(
                quote.SentenceId, beat.Title, beat.Summary, EpisodeLabel(selected, pick.SourceId),
                pick.Start, pick.End, quote.Quote);
        })).OfType<EvidenceRow>().ToList();
        binding = previous;
        planHint.Text = editingPlan == null
            ? "先回看分集对白，再建立手动方案或分析剧情。"
            : $"{editingPlan.Name} · {editingPlan.Purpose} · 目标 {editingPlan.TargetSeconds:0.##} 秒 · 实际 {editingPlan.Seconds:0.##} 秒 · {editingPlan.Picks.Count} 个片段\n"
                + editingPlan.Storyline;
        storylineHint.Text = editingPlan == null
            ? "选中方案后查看剧情依据。"
            : editingPlan.Storyline
                + (editingPlan.Links.Count == 0
                    ? ""
                    : "\n" + string.Join("\n", editingPlan.Links.Select(static link => link.Explanation)))
                + "\n以上关系说明仍需结合对应分集、对白对象和前后画面人工核对。";
        UpdateStatus();
    }

    /// <summary>
    /// Looks the id up in the plan's stored episode list, not in the session, so renumbered session
    /// episodes do not change old plans' labels. An unknown id gives the unconfirmed-source label.
    /// </summary>
    private static string EpisodeLabel(DramaMixPlan plan, Guid id)
    {
        var source = plan.Episodes.FirstOrDefault(episode => episode.Id == id);
        return source == null ? "来源未确认" : $"第{source.Number}集 · {source.Name}";
    }

    /// <summary>
    /// Returns a 1-based position, checked in this order: the plan's place in the current analysis,
    /// then its place in the latest analysis listing it (marked as original), else a label chosen
    /// by Purpose. For example, index 2 in the current analysis gives 第3份.
    /// </summary>
    private string PlanVersionLabel(DramaMixPlan plan)
    {
        int current = DramaMixProduction.CurrentAnalysis(session)?.PlanIds.IndexOf(plan.Id) ?? -1;
        if (current >= 0) return $"第{current + 1}份";
        DramaMixAnalysis? source = session.Analyses.LastOrDefault(analysis => analysis.PlanIds.Contains(plan.Id));
        if (source != null) return $"原第{source.PlanIds.IndexOf(plan.Id) + 1}份";
        return plan.Purpose == "手动选段" ? "手动" : "独立";
    }

    /// <summary>
    /// Episode-analysis stages are numbered by their 1-based position among that analysis's
    /// episode-analysis stages. Other stages use VersionNumber, and zero or less gives the
    /// whole-combination label.
    /// </summary>
    private static string StageLabel(DramaMixAnalysis analysis, DramaMixStage stage)
    {
        if (stage.Request.Stage == "分集分析")
            return $"分集分析 · 第{analysis.Stages.Where(item => item.Request.Stage == "分集分析").ToList().IndexOf(stage) + 1}段";
        return stage.VersionNumber <= 0 ? "原整套组合" : $"第{stage.VersionNumber}份组合";
    }

    /// <summary>
    /// Counts distinct non-empty ids that still exist in session.Plans. For example, ids [A, A,
    /// Empty, B] with only A saved gives 1.
    /// </summary>
    private int SavedPlanCount(DramaMixAnalysis analysis)
    {
        var known = session.Plans.Select(plan => plan.Id).ToHashSet();
        return analysis.PlanIds
            .Where(id => id != Guid.Empty && known.Contains(id))
            .Distinct()
            .Count();
    }

    /// <summary>
    /// True when fewer plans are saved than Options.Versions asks for, or when any stage is still
    /// pending, submitting or awaiting a check.
    /// </summary>
    private bool CurrentAnalysisOutstanding()
    {
        DramaMixAnalysis? analysis = DramaMixProduction.CurrentAnalysis(session);
        return analysis != null && (SavedPlanCount(analysis) < analysis.Options.Versions || analysis.Stages.Any(
            stage => stage.State is "待处理" or "提交中" or "待核对提交" or "需核对结果"));
    }

    /// <summary>
    /// When no analysis is passed, the current one is used. A null result gives the fixed
    /// no-analysis text.
    /// </summary>
    private string AnalysisSummary(DramaMixAnalysis? analysis = null)
    {
        analysis ??= DramaMixProduction.CurrentAnalysis(session);
        if (analysis == null)
            return "尚未建立自动分析。手动方案可以独立检查和输出。";
        var saved = session.Plans.Select(plan => plan.Id).ToHashSet();
        var outstanding = new List<string>();
        // In FlowVersion 2, each version 1..Versions gets one state, checked in this order: plan
        // saved, stage awaiting a check, submitting, stage finished, else pending analysis.
        if (analysis.FlowVersion == 2)
        {
            for (int number = 1; number <= analysis.Options.Versions; number++)
            {
                // PlanIds can be shorter than Versions. A missing position counts as Guid.Empty
                // and is never saved. For example, with Versions 3 and two ids, version 3 takes
                // its state only from its stage.
                Guid id = number - 1 < analysis.PlanIds.Count ? analysis.PlanIds[number - 1] : Guid.Empty;
                DramaMixStage? stage = analysis.Stages.FirstOrDefault(item => item.VersionNumber == number);
                string state = id != Guid.Empty && saved.Contains(id)
                    ? "已建立"
                    : stage?.State is "待核对提交" or "需核对结果"
                        ? "需核对"
                        : stage?.State == "提交中" ? "正在组合" : stage?.State == "已完成" ? "可继续建立" : "待分析";
                outstanding.Add($"第{number}份{state}");
            }
        }
        else if (analysis.Stages.Any(stage =>
            stage.Request.Stage == "剧情组合" && stage.State is "提交中" or "待核对提交" or "需核对结果"))
            outstanding.Add("原整套组合需核对");
        // This episode-analysis check applies whatever the flow version.
        if (analysis.Stages.Any(stage =>
                stage.Request.Stage == "分集分析"
                && stage.State is "提交中" or "待核对提交" or "需核对结果"))
            outstanding.Add("部分分集资料需核对");
        return $"当前{analysis.Options.Purpose}：已建立 {SavedPlanCount(analysis)}/{analysis.Options.Versions} 份"
            + (outstanding.Count == 0 ? "。" : " · " + string.Join("；", outstanding) + "。")
            + "已建立的方案可先检查、编辑和输出；待核对部分不会自动重提。";
    }

    /// <summary>
    /// Rebuilds every status text and the enabled state of next and join. It then refreshes the
    /// three grids so their rows show changed plan and episode properties.
    /// </summary>
    private void UpdateStatus()
    {
        DramaMixAnalysis? analysis = DramaMixProduction.CurrentAnalysis(session);
        // The button is only touched when it exists. It is shown only for a FlowVersion 1 analysis
        // that has a story-combination stage still submitting or awaiting a check.
        if (versionedAnalysisButton != null)
            versionedAnalysisButton.Visibility = analysis?.FlowVersion == 1 && analysis.Stages.Any(stage =>
                    stage.Request.Stage == "剧情组合"
                    && stage.State is "提交中" or "待核对提交" or "需核对结果")
                ? Visibility.Visible : Visibility.Collapsed;
        int done = session.Plans.Count(plan => plan.State == "已完成");
        analysisHint.Text = AnalysisSummary();
        // The analysis summary is appended only while the current analysis is outstanding.
        resultHint.Text = $"现有 {session.Plans.Count} 个方案 · 已完成 {done} 份 · 待处理 {session.Plans.Count - done} 份"
            + (CurrentAnalysisOutstanding() ? "\n" + analysisHint.Text : "");
        selectedHint.Text = editingPlan == null
            ? "先建立方案，再准备和检查输出。"
            : $"{editingPlan.Name} · {PlanVersionLabel(editingPlan)} · {editingPlan.Purpose} · 目标 {editingPlan.TargetSeconds:0.##} 秒 · 实际 {editingPlan.Seconds:0.##} 秒 · {editingPlan.Picks.Count} 个片段"
              + (editingPlan.Error.Length == 0 ? "" : "\n" + editingPlan.Error)
              + (editingPlan.DraftError.Length == 0 ? "" : "\n" + editingPlan.DraftError)
              + "\n" + string.Join('\n', DramaMixProduction.Warnings(session, editingPlan));
        defaultHint.Text = editingPlan == null ? "这些设置用于新方案。"
            : "当前方案已保存："
              + editingPlan.Output.OutputMode
              + (editingPlan.Output.Subtitles ? " · 显示字幕" : " · 关闭字幕")
              + "。默认设置不会自动覆盖它。";
        // next works only on pages 0 and 1, and only while no hold, operation, join or result load
        // is running.
        next.IsEnabled = ready && !Busy && !holding && !operating && !joining
            && !loadingResult && pages.SelectedIndex < 2;
        // join also needs a loaded document that belongs to the plan being edited.
        join.IsEnabled = ready && !Busy && !holding && !operating && !joining && !loadingResult
            && selectedDocument != null && loadedPlan?.Id == editingPlan?.Id;
        sourceGrid.Items.Refresh();
        planGrid.Items.Refresh();
        resultGrid.Items.Refresh();
    }

    /// <summary>
    /// Remembers the current episode and plan ids so the same items can be reselected after the
    /// restore. On the first call only, ids from the saved window-selection file take precedence; a
    /// null saved id keeps the in-memory one.
    /// </summary>
    private async Task ReloadAsync()
    {
        Guid? sourceId = editingEpisode?.Id;
        Guid? planId = editingPlan?.Id;
        WindowSelection? saved = null;
        if (!windowSelectionLoaded)
        {
            string windowPath = System.IO.Path.Combine(Folder, "窗口选择.json");
            if (File.Exists(windowPath))
                saved = await StudioStorage.ReadAsync(
                    windowPath, static () => new WindowSelection(null, null, "", 0));
            windowSelectionLoaded = true;
            sourceId = saved?.SourceId ?? sourceId;
            planId = saved?.PlanId ?? planId;
        }
        session = await DramaMixProduction.RestoreAsync(Folder, uiLifetime.Token);
        // If the UI lifetime ended, returns straight after the restore, with only session
        // replaced.
        if (uiLifetime.IsCancellationRequested) return;
        // If 短剧混剪.json exists in Folder, the restored session options replace the dialog's
        // options. Otherwise the dialog's options are copied into the new session.
        if (File.Exists(System.IO.Path.Combine(Folder, "短剧混剪.json")))
            options = session.Options.Clone();
        else
            session.Options = options.Clone();
        // The edit buffers hold rows of the old session's sentences, so they are dropped before
        // rebinding.
        sentenceBuffers.Clear();
        editingEpisode = session.Episodes.FirstOrDefault(source => source.Id == sourceId);
        editingPlan = session.Plans.FirstOrDefault(plan => plan.Id == planId);
        await RefreshUsageAsync();
        BindOptions();
        BindSources();
        BindPlans();
        if (saved != null)
        {
            // The saved name is restored only when it is at most 100 characters. The page index is
            // clamped, so a saved 5 becomes 2.
            if (saved.ProposedName.Length <= 100) planName.Text = saved.ProposedName;
            pages.SelectedIndex = Math.Clamp(saved.Page, 0, 2);
        }
        await LoadThumbnailsAsync();
        await LoadSelectedDocumentAsync();
    }

    /// <summary>
    /// Switches plans only after saving the loaded review and stopping playback. Any failure
    /// restores the previous plan and shows the reason. held is set only once RequireWindowIdle has
    /// passed, so a failure there leaves holding and Body untouched.
    /// </summary>
    private async Task SelectPlanAsync(DramaMixPlan next)
    {
        DramaMixPlan? previous = editingPlan;
        bool held = false;
        try
        {
            RequireWindowIdle();
            holding = held = true;
            Body.IsEnabled = false;
            await SaveLoadedReviewAsync();
            resultPlayback.Stop();
            editingPlan = next;
            BindPlan();
            await LoadSelectedDocumentAsync();
        }
        catch (Exception exception)
        {
            editingPlan = previous;
            BindPlan();
            Message.Text = StudioUserText.Reason(exception);
        }
        finally
        {
            if (held)
            {
                holding = false;
                if (!uiLifetime.IsCancellationRequested) { Body.IsEnabled = true; UpdateStatus(); }
            }
        }
    }

    private async Task LoadThumbnailsAsync()
    {
        // The semaphore allows at most two thumbnail loads at a time. Only episodes without a
        // cache entry are loaded.
        var gate = new SemaphoreSlim(2);
        try
        {
            await Task.WhenAll(session.Episodes.Where(source => !thumbnails.ContainsKey(source.Id))
                .Select(async source =>
                {
                    // A cancellation while waiting here propagates out of WhenAll before Release
                    // is reached, and no slot was taken.
                    await gate.WaitAsync(uiLifetime.Token);
                    try { thumbnails[source.Id] = await MediaAssets.ThumbnailAsync(source.Source.Info, uiLifetime.Token); }
                    catch (OperationCanceledException) { }
                    catch (Exception exception)
                    {
                        // Caching null marks a failed thumbnail, so the ContainsKey filter skips
                        // that episode on later calls. A cancelled load stores nothing and is
                        // retried.
                        thumbnails[source.Id] = null;
                        Trace.TraceWarning("短剧混剪缩略图：{0}", exception);
                    }
                    finally { gate.Release(); }
                }));
            if (!uiLifetime.IsCancellationRequested) BindSources();
        }
        finally { gate.Dispose(); }
    }

    private async Task SaveSentenceEditsAsync()
    {
        // Commits the pending cell edit, then the row edit, so the buffered rows hold the typed
        // text. Every changed row is validated before any is saved, so one bad row stops all
        // saves; for example, blank text or 161 characters throws.
        sentenceGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        sentenceGrid.CommitEdit(DataGridEditingUnit.Row, true);
        DramaMixSentenceRow[] changed = sentenceBuffers.Values
            .Where(row => row.EditedText != row.Sentence.EditedText).ToArray();
        foreach (DramaMixSentenceRow row in changed)
            if (string.IsNullOrWhiteSpace(row.EditedText) || row.EditedText.Length > 160)
                throw new ArgumentException("每句字幕需有完整文字，最多160字，请先修正当前修改。");
        foreach (DramaMixSentenceRow row in changed)
            await DramaMixProduction.SaveSentenceEditAsync(
                session, row.Id, row.EditedText, Folder, uiLifetime.Token);
    }

    /// <summary>
    /// Saves only when the document's JSON differs from reviewFingerprint, which holds the JSON
    /// recorded at the last save. A clone is saved.
    /// </summary>
    private async Task SaveLoadedReviewAsync()
    {
        captionGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        captionGrid.CommitEdit(DataGridEditingUnit.Row, true);
        CompositionDocument? document = selectedDocument;
        DramaMixPlan? plan = loadedPlan;
        if (document == null || plan == null
            || JsonSerializer.Serialize(document, JsonStore.Options) == reviewFingerprint) return;
        await DramaMixProduction.SaveReviewAsync(
            session, plan, document.Clone(), Folder, uiLifetime.Token);
        // The fingerprint is updated only if the same document is still selected after the await.
        // This keeps a document loaded during the save from receiving a stale fingerprint.
        if (ReferenceEquals(document, selectedDocument))
            reviewFingerprint = JsonSerializer.Serialize(document, JsonStore.Options);
        UpdateStatus();
    }

    /// <summary>
    /// full chooses a whole-session save over an options-only save. Either way, the options and the
    /// window selection (episode, plan, proposed name and page) are persisted.
    /// </summary>
    private async Task SaveTaskCoreAsync(bool full = false)
    {
        session.Options = options.Clone();
        if (full)
            await session.SaveAsync(Folder);
        else
            await session.SaveOptionsAsync(Folder);
        await PersistOptionsAsync(options);
        await JsonStore.SaveAsync(System.IO.Path.Combine(Folder, "窗口选择.json"), new WindowSelection(
            editingEpisode?.Id,
            editingPlan?.Id,
            planName.Text,
            pages.SelectedIndex));
        string request = System.IO.Path.Combine(Folder, "制作任务.json");
        // The task record is found by its request path or created new. Its state is finished only
        // when there is at least one plan, every plan is finished and nothing in the current
        // analysis is outstanding. For example, 3 plans with 2 finished gives paused.
        StudioTask? saved = (await StudioTasks.ListAsync()).FirstOrDefault(value => value.Request == request);
        saved ??= new StudioTask { Name = "短剧混剪", Kind = "utility", Folder = Folder, Request = request };
        int done = session.Plans.Count(plan => plan.State == "已完成");
        saved.State = session.Plans.Count > 0 && done == session.Plans.Count
                                          && !CurrentAnalysisOutstanding()
            ? "已完成" : "已暂停";
        saved.Stage = $"已保存 {session.Episodes.Sum(static source => source.Source.Sentences.Count)} 条分段、{session.Plans.Count} 个方案，完成 {done} 份"
            + (DramaMixProduction.CurrentAnalysis(session) == null ? "" : "\n" + AnalysisSummary());
        await StudioTasks.SaveAsync(saved);
    }

    /// <summary>
    /// Saves in this order: options read from the controls, the current episode, sentence edits,
    /// the loaded review, then options and the task record. A throw skips the later steps and the
    /// success message. The hold is released in finally because RequireWindowIdle runs before the
    /// try.
    /// </summary>
    private async Task SaveTaskAsync()
    {
        RequireWindowIdle();
        holding = true;
        Body.IsEnabled = false;
        try
        {
            ReadOptions();
            await SaveCurrentEpisodeAsync();
            await SaveSentenceEditsAsync();
            await SaveLoadedReviewAsync();
            await SaveTaskCoreAsync();
            Message.Text = "分集、集序确认、原句、字幕、方案和手动设置已保存。";
        }
        finally
        {
            holding = false;
            if (!uiLifetime.IsCancellationRequested) { Body.IsEnabled = true; UpdateStatus(); }
        }
    }
}
