/*
 * Runs the dialog's commands: each handler checks the current selection, then hands the work to
 * DramaMixProduction through RunOperationAsync. RunOperationAsync saves pending edits and the task
 * file first. It then runs the work through Begin on a cloned options snapshot and reloads the
 * session from the folder, whatever the outcome. After reloading the UI it rethrows that outcome.
 * The flags Busy, operating, joining, loadingResult and holding act as shared guards that keep
 * these flows from overlapping. Because the session object is replaced after each operation,
 * handlers capture ids beforehand and look plans up by id inside the work.
 */
using Microsoft.Win32;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

// 界面入口：只负责分集、方案、分析和会话状态编排，资料生成与媒体边界在独立模块中。
internal sealed partial class DramaMixDialog : UtilityDialog
{
    /// <summary>
    /// Wraps one background step. It refuses to run while another flow is active, locks the body
    /// and stops both players. It saves every pending edit, runs the action, restores the session
    /// from disk and reloads the UI. Only then does it rethrow failure, pause or an unfinished step
    /// to the caller. The production flag makes ApplyProgress show completed counts instead of the
    /// stage fraction.
    /// </summary>
    private async Task RunOperationAsync(Func<CancellationToken, Task> action, bool production = false)
    {
        // A second request is rejected with an error, not queued behind the current one.
        if (Busy || operating || joining || loadingResult) throw new IOException("请先暂停或等待当前处理。");
        operating = true;
        productionProgress = production;
        progress.Value = 0;
        Body.IsEnabled = false;
        sentencePlayback.Stop();
        resultPlayback.Stop();
        UpdateStatus();
        try
        {
            // Options are read before the saves so that both the saved task and the snapshot below
            // reflect the current control values.
            ReadOptions();
            await SaveCurrentEpisodeAsync().ConfigureAwait(true);
            await SaveSentenceEditsAsync().ConfigureAwait(true);
            await SaveLoadedReviewAsync().ConfigureAwait(true);
            await SaveTaskCoreAsync(false).ConfigureAwait(true);
            // The work sees options fixed at this moment, so edits made in the UI while it runs do
            // not reach it.
            DramaMixOptions snapshot = options.Clone();
            Exception? failure = null;
            bool succeeded = false;
            bool paused = false;
            // The wrapper records success, failure and pause in locals so the outcome can be
            // reported after the reload below.
            Begin(snapshot, async token =>
            {
                try
                {
                    await action(token).ConfigureAwait(false);
                    succeeded = true;
                }
                catch (Exception exception)
                {
                    failure = exception;
                    throw;
                }
                finally
                {
                    // A pause is recorded whenever the token was cancelled, even if the action
                    // still completed or threw.
                    paused = token.IsCancellationRequested;
                    try
                    {
                        // The in-memory session is always replaced by what is stored in the
                        // folder. The restore uses CancellationToken.None so it still runs after a
                        // pause.
                        session = await DramaMixProduction.RestoreAsync(Folder, CancellationToken.None).ConfigureAwait(false);
                    }
                    catch (Exception restoreFailure)
                    {
                        // When both the action and the restore fail, the action's exception is
                        // kept as the one reported.
                        failure ??= restoreFailure;
                        throw;
                    }
                }
            });
            await Completion.ConfigureAwait(true);
            // Once the dialog's lifetime has ended, the reload is skipped and no controls are
            // touched.
            if (uiLifetime.IsCancellationRequested) return;
            // The stage message is captured before ReloadAsync can change it and becomes the
            // fallback error text for an unfinished step.
            string operationMessage = Message.Text;
            Body.IsEnabled = false;
            progressUpdates.Clear();
            await ReloadAsync().ConfigureAwait(true);
            await SaveTaskCoreAsync(false).ConfigureAwait(true);
            // Failure is checked first, then pause, then missing success. An action that throws
            // after cancellation therefore reports its own exception, with its original stack
            // trace, not a cancellation.
            if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
            if (paused) throw new OperationCanceledException();
            if (!succeeded) throw new IOException(string.IsNullOrWhiteSpace(operationMessage) ? "当前步骤没有完成，请检查任务状态后重试。" : operationMessage);
        }
        finally
        {
            // The flags are cleared even when an outcome is rethrown. The body is re-enabled only
            // while the UI is still alive.
            operating = false;
            productionProgress = false;
            if (!uiLifetime.IsCancellationRequested)
            {
                Body.IsEnabled = true;
                UpdateStatus();
            }
        }
    }

    /// <summary>
    /// Counts are forwarded only when Total is positive. In production mode with Completed 3 of
    /// Total 12, the bar shows 25 and the message adds 3/12. Otherwise a Fraction of 0.4 gives 40.
    /// Both values are clamped to 0–100.
    /// </summary>
    private void ApplyProgress(DramaMixProgress value)
    {
        ReportOperationProgress(value.Stage, value.Fraction, value.Total > 0 ? value.Completed : null, value.Total > 0 ? value.Total : null);
        Message.Text = value.Stage +
            (productionProgress && value.Total > 0 ? $" · 本轮完成 {value.Completed}/{value.Total}" : "") +
            (value.Unconfirmed > 0 ? $" · 需核对提交 {value.Unconfirmed}" : "");
        progress.Value = productionProgress && value.Total > 0 ? Math.Clamp(value.Completed * 100d / value.Total, 0, 100) : Math.Clamp(value.Fraction * 100, 0, 100);
        // The tooltip always shows the stage fraction, even when the bar shows counts.
        progress.ToolTip = $"当前阶段进度 {value.Fraction * 100:0}%";
        // The grids are refreshed so their rows show status changes made during the step.
        sourceGrid.Items.Refresh();
        planGrid.Items.Refresh();
        resultGrid.Items.Refresh();
    }

    /// <summary>
    /// Moves to the next page after saving all pending edits. It will not leave the episode page
    /// with no episodes, or the plan page with no plans.
    /// </summary>
    private async Task NextAsync()
    {
        RequireIdle();
        if (Busy || operating || joining || loadingResult || !ready) throw new IOException("请等待当前处理完成。");
        if (pages.SelectedIndex == 0 && session.Episodes.Count == 0) throw new IOException("先添加分集视频。");
        if (pages.SelectedIndex == 1 && session.Plans.Count == 0) throw new IOException("先建立手动方案或分析剧情后查看结果。");
        // Only the outermost caller sets and clears holding, so a nested call cannot re-enable the
        // body early.
        bool held = !holding;
        if (held)
        {
            holding = true;
            Body.IsEnabled = false;
            UpdateStatus();
        }
        try
        {
            ReadOptions();
            await SaveCurrentEpisodeAsync().ConfigureAwait(true);
            await SaveSentenceEditsAsync().ConfigureAwait(true);
            await SaveLoadedReviewAsync().ConfigureAwait(true);
            await SaveTaskCoreAsync(false).ConfigureAwait(true);
            BindSources();
            // The index is clamped at 2, so calling this on the last page keeps it there.
            pages.SelectedIndex = Math.Min(2, pages.SelectedIndex + 1);
        }
        finally
        {
            if (held)
            {
                holding = false;
                if (!uiLifetime.IsCancellationRequested)
                {
                    Body.IsEnabled = true;
                    UpdateStatus();
                }
            }
        }
    }

    private async Task AddFilesAsync()
    {
        // The filter lists every visual extension except image ones.
        OpenFileDialog dialog = new() { Title = "添加短剧混剪视频", Multiselect = true, Filter = "视频文件|" + string.Join(';', MediaFileTypes.Visual.Except(MediaFileTypes.Images).Select(extension => "*" + extension)) };
        if (dialog.ShowDialog(DialogOwner) == true) await ImportAsync(dialog.FileNames).ConfigureAwait(true);
    }

    private async Task AddFolderAsync()
    {
        OpenFolderDialog dialog = new() { Title = "添加视频目录", Multiselect = true };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        string[] folders = dialog.FolderNames;
        // Only the top level of each folder is scanned, reparse points are skipped and
        // inaccessible entries raise an error. Files are kept when their lowercased extension is a
        // non-image visual type. Duplicates are dropped case-insensitively and the rest sorted by
        // path.
        string[] files = await Task.Run(() =>
            folders.SelectMany(path => Directory.EnumerateFiles(path, "*", new EnumerationOptions { RecurseSubdirectories = false, IgnoreInaccessible = false, AttributesToSkip = FileAttributes.ReparsePoint })
                .Where(file => MediaFileTypes.Visual.Contains(Path.GetExtension(file).ToLowerInvariant()) && !MediaFileTypes.Images.Contains(Path.GetExtension(file).ToLowerInvariant())))
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                .Take(101)
                .ToArray(), uiLifetime.Token).ConfigureAwait(true);
        if (files.Length == 0) throw new IOException("所选目录第一层没有可添加的视频，请选择包含视频的目录。");
        // The limit counts episodes already in the task. With 3 existing episodes and 98 found
        // files, 101 exceeds 100 and the whole import is refused.
        if (files.Length + session.Episodes.Count > 100) throw new IOException("每任务最多100集视频，目录中的视频超过本任务剩余名额，请分目录或选择具体文件。");
        await ImportAsync(files).ConfigureAwait(true);
    }

    private async Task ImportAsync(IEnumerable<string> paths)
    {
        DramaMixImportResult? imported = null;
        await RunOperationAsync(async token => imported = await DramaMixProduction.ImportAsync(session, paths, Folder, progressUpdates.Report, token).ConfigureAwait(false)).ConfigureAwait(true);
        // The summary is shown only when the import returned a result. Each reported issue goes on
        // its own line as source and reason.
        if (imported is not null) Message.Text = $"已添加 {imported.Episodes.Count} 集。导入集号是建议，请核对名称、集号和当前顺序，再确认集序。"
            + (imported.Issues.Count == 0 ? "可识别对白或导入字幕。" : "\n" + string.Join('\n', imported.Issues.Select(issue => issue.Source + "：" + issue.Reason)));
    }

    private async Task RemoveSourceAsync()
    {
        // The id is taken before the operation because the session, and with it the episode
        // object, is replaced afterwards.
        Guid id = (editingEpisode ?? throw new IOException("请选择分集。")).Id;
        await RunOperationAsync(token => DramaMixProduction.RemoveEpisodeAsync(session, id, Folder, token)).ConfigureAwait(true);
        Message.Text = "未引用的分集已从任务移除，原文件保留。已用于方案或分析的分集需要保留依据，可以跳过。";
    }

    private async Task RecognizeAsync(bool all)
    {
        // When all is true, skipped episodes are excluded. With no selected episode, the
        // single-episode form throws instead.
        Guid[] ids = all
            ? session.Episodes.Where(source => !source.Source.Skipped).Select(source => source.Id).ToArray()
            : [(editingEpisode ?? throw new IOException("请选择视频。")).Id];
        if (ids.Length == 0) throw new IOException("先添加视频或恢复需要识别的来源。");
        await RunOperationAsync(async token => await DramaMixProduction.RecognizeAsync(session, ids, Folder, progressUpdates.Report, token).ConfigureAwait(false)).ConfigureAwait(true);
        ShowCompletedStep(1);
    }

    private async Task ImportSubtitlesAsync()
    {
        Guid sourceId = (editingEpisode ?? throw new IOException("请选择字幕对应的视频。")).Id;
        OpenFileDialog dialog = new() { Title = "导入对应原视频时间的字幕", Filter = "字幕文件|*.srt" };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        string selected = dialog.FileName;
        // The subtitle file is parsed before the operation, so a parse error surfaces before
        // anything is saved or locked.
        List<CaptionCue> cues = await VideoMixDialog.ReadSubtitlesAsync(selected, uiLifetime.Token).ConfigureAwait(true);
        await RunOperationAsync(token => DramaMixProduction.ImportSubtitlesAsync(session, sourceId, cues, Folder, token)).ConfigureAwait(true);
        ShowCompletedStep(1);
        Message.Text = "已导入对应视频的字幕，请回看原画面和句子范围后组合。";
    }

    private async Task SkipAsync(bool skip)
    {
        Guid id = (editingEpisode ?? throw new IOException("请选择分集。")).Id;
        await RunOperationAsync(token => DramaMixProduction.SkipEpisodeAsync(session, id, skip, Folder, token)).ConfigureAwait(true);
        Message.Text = skip ? "已跳过这集，旧句子与方案保留。恢复后可重新选入新方案和分析。" : "已恢复这集，可以继续识别、提供字幕或选入方案。";
    }

    private async Task PreviewPickAsync()
    {
        ContentExtractPick pick = (pickGrid.SelectedItem as PickRow)?.Pick ?? throw new IOException("请选择方案片段。");
        Guid id = SelectedPlan().Id;
        string? file = null;
        await RunOperationAsync(async token => file = await DramaMixProduction.ExportPreviewAsync(session, id, pick, Folder, token).ConfigureAwait(false)).ConfigureAwait(true);
        // The preview is shown only when a file was produced and the dialog is still open.
        if (file is not null && !uiLifetime.IsCancellationRequested)
        {
            ShowCompletedStep(3, 1);
            sentencePreview.IsExpanded = true;
            await sentencePlayback.ShowAsync(file, uiLifetime.Token).ConfigureAwait(true);
            Message.Text = "回看片段：" + EpisodeLabel(SelectedPlan(), pick.SourceId) + $" · 原片 {pick.Start:0.##}—{pick.End:0.##} 秒。请核对对白对象与前后衔接。";
        }
    }

    private async Task PreviewEvidenceAsync()
    {
        EvidenceRow evidence = evidenceGrid.SelectedItem as EvidenceRow ?? throw new IOException("请选择剧情依据。");
        // The pick is matched by sentence id. SingleOrDefault throws if the plan holds more than
        // one pick for the same sentence.
        ContentExtractPick pick = SelectedPlan().Picks.SingleOrDefault(value => value.SentenceId == evidence.SentenceId)
            ?? throw new IOException("此依据已经不在当前方案，请重新选择对应片段。");
        // Selecting the row lets PreviewPickAsync read the pick from the grid, as it does for a
        // direct preview.
        pickGrid.SelectedItem = pickGrid.Items.Cast<PickRow>().Single(row => row.Pick.SentenceId == pick.SentenceId);
        await PreviewPickAsync().ConfigureAwait(true);
    }

    private async Task InspectAsync()
    {
        DramaMixInspection? inspected = null;
        await RunOperationAsync(async token => inspected = await DramaMixProduction.InspectAsync(session, Folder, progressUpdates.Report, token).ConfigureAwait(false)).ConfigureAwait(true);
        if (inspected is not null) Message.Text = $"已添加{inspected.Episodes}集，已识别{inspected.ReadyEpisodes}集；本次{inspected.SelectedSentences}条分段，共{inspected.SelectedSeconds:0.##}秒，需整理{inspected.AnalysisParts}段资料。" + (inspected.Issues.Count == 0 ? "可分析剧情，结果仍需回看。" : "\n" + string.Join('\n', inspected.Issues.Select(issue => issue.Source + "：" + issue.Reason)));
    }

    private async Task CreatePlanAsync()
    {
        ReadOptions();
        string name = planName.Text.Trim();
        // The length is checked after trimming, so a name of only spaces fails as empty.
        if (name.Length is < 1 or > 100) throw new ArgumentException("方案名称需为1至100字。");
        Guid[] ids = options.SelectedSentenceIds.ToArray();
        // The selection is validated before any saving. Invalid sentences stop the command without
        // running an operation.
        ContentExtractSelection selection = DramaMixProduction.CheckSelection(session, ids);
        if (!selection.CanCreate) throw new IOException("请先选择有效的完整句子：" + string.Join("；", selection.Issues.Select(issue => issue.Reason)));
        DramaMixPlan? created = null;
        await RunOperationAsync(async token => created = await DramaMixProduction.CreateManualPlanAsync(session, name, ids, Folder, token).ConfigureAwait(false)).ConfigureAwait(true);
        if (created is not null)
        {
            // The plan is looked up again in the restored session so editingPlan refers to the new
            // object, not the one returned before the restore.
            editingPlan = session.Plans.Single(plan => plan.Id == created.Id);
            BindPlans();
            ShowCompletedStep(3, 1);
            Message.Text = $"已建立方案：目标 {created.TargetSeconds:0.##} 秒，实际 {created.Seconds:0.##} 秒。可继续补选或调整顺序。";
        }
    }

    private async Task RecommendAsync() => await AnalyzeAsync(false).ConfigureAwait(true);

    // 主动生成新方案：确认集序和计费范围，逐份追加，不提交未知异常后的旧未确认请求。
    private async Task StartVersionedAsync()
    {
        // The same order check is repeated in AnalyzeAsync, because the recommend path reaches it
        // without this dialog.
        if (!DramaMixProduction.OrderConfirmed(session)) throw new IOException("先在分集素材页核对名称、集号和上下顺序，并点击确认集序。");
        ReadOptions();
        StudioDialog dialog = new("逐份分析", "保留原分析记录和成功方案，复用符合当前内容的成功分集资料，按当前要求分别组合每一份。新组合可能产生费用；不会自动重新提交原来未确认的整套答复。") { Owner = DialogOwner, Width = 640, Height = 440 };
        CheckBox confirmed = new() { Content = "知道新组合可能计费，并确认开始逐份分析", Margin = new Thickness(0, 12, 0, 16) };
        dialog.Body.Children.Add(confirmed);
        dialog.Command("取消", () => { dialog.DialogResult = false; return Task.CompletedTask; });
        Button begin = dialog.Command("开始逐份", () =>
        {
            if (confirmed.IsChecked != true) throw new IOException("请确认新组合可能计费后，再开始逐份分析。");
            dialog.DialogResult = true;
            return Task.CompletedTask;
        }, primary: true);
        // Start is enabled only while the box is checked. The handler checks the box again before
        // closing with true.
        begin.IsEnabled = false;
        confirmed.Checked += (_, _) => begin.IsEnabled = true;
        confirmed.Unchecked += (_, _) => begin.IsEnabled = false;
        // Only the start command closes the dialog with true, so cancelling or closing it runs
        // nothing.
        if (dialog.ShowDialog() == true) await AnalyzeAsync(true).ConfigureAwait(true);
    }

    private async Task AnalyzeAsync(bool versioned)
    {
        if (!DramaMixProduction.OrderConfirmed(session)) throw new IOException("先在分集素材页核对名称、集号和上下顺序，并点击确认集序。");
        DramaMixAnalysis? recommended = null;
        // Versioned mode runs the per-copy analysis; otherwise the standard analysis runs. Both
        // report progress and return the analysis shown in the summary.
        await RunOperationAsync(async token => recommended = versioned
            ? await DramaMixProduction.StartVersionedAnalysisAsync(session, Folder, progressUpdates.Report, token).ConfigureAwait(false)
            : await DramaMixProduction.AnalyzeAsync(session, Folder, progressUpdates.Report, token).ConfigureAwait(false)).ConfigureAwait(true);
        if (recommended is not null)
        {
            ShowCompletedStep(2);
            Message.Text = AnalysisSummary(recommended);
        }
    }

    private DramaMixPlan SelectedPlan() => editingPlan ?? throw new IOException("请选择方案。");

    private async Task RenamePlanAsync()
    {
        Guid id = SelectedPlan().Id;
        string name = selectedPlanName.Text.Trim();
        await RunOperationAsync(token => DramaMixProduction.RenamePlanAsync(session, session.Plans.Single(plan => plan.Id == id), name, Folder, token)).ConfigureAwait(true);
        Message.Text = "方案名称已保存，选句、原声、设置和已完成成品保持。";
    }

    private async Task AppendSelectionAsync()
    {
        Guid planId = SelectedPlan().Id;
        // Existing picks come first and Distinct keeps first occurrences. For existing A, B plus
        // selected B, C, the list becomes A, B, C, preserving the current order.
        Guid[] ids = SelectedPlan().Picks.Select(pick => pick.SentenceId).Concat(options.SelectedSentenceIds).Distinct().ToArray();
        await RunOperationAsync(token => DramaMixProduction.UpdatePlanSelectionAsync(session, session.Plans.Single(plan => plan.Id == planId), ids, Folder, token)).ConfigureAwait(true);
        Message.Text = "所选句子已补入方案，原句仍保留；请检查新的顺序与实际时长。";
    }

    private async Task ApplySentenceEditsAsync()
    {
        Guid id = SelectedPlan().Id;
        await RunOperationAsync(token => DramaMixProduction.ApplySentenceEditsAsync(session, session.Plans.Single(plan => plan.Id == id), Folder, token)).ConfigureAwait(true);
        Message.Text = "当前方案已使用最新字幕文字，原声和句子范围保持；需重新制作，旧成片保留。";
    }

    private async Task RemovePlanAsync()
    {
        Guid id = SelectedPlan().Id;
        StudioDialog confirmation = new("删除方案", "只从方案列表移除这份方案，原视频、原句、视频、草稿和成功分析文件都保留。再次主动推荐相同内容时，可以复用成功分析补回方案。") { Owner = DialogOwner, Width = 640, Height = 350 };
        confirmation.Command("保留方案", () => { confirmation.DialogResult = false; return Task.CompletedTask; });
        confirmation.Command("确认删除", () => { confirmation.DialogResult = true; return Task.CompletedTask; }, primary: true);
        if (!confirmation.ShowDialog().GetValueOrDefault()) return;
        await RunOperationAsync(token => DramaMixProduction.DeletePlanAsync(session, session.Plans.Single(plan => plan.Id == id), Folder, token)).ConfigureAwait(true);
        Message.Text = "已从方案列表移除，原文件、成品和成功分析保留；再次推荐相同内容可以复用分析补回。";
    }

    private async Task ApplyOutputAsync()
    {
        ReadOptions();
        Guid id = SelectedPlan().Id;
        // The output settings are cloned before the prompt, so the values applied are those read
        // just now.
        ContentExtractOutput snapshot = options.Output.Clone();
        if (MessageBox.Show(DialogOwner, "把新方案默认设置中的原声、音乐、字幕、画幅、画面调整和保存方式应用到当前方案。句子与顺序会保留，旧成片保留供比较。是否应用？", "应用设置", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await RunOperationAsync(token => DramaMixProduction.ApplyOutputAsync(session, session.Plans.Single(plan => plan.Id == id), snapshot, Folder, token)).ConfigureAwait(true);
        Message.Text = "当前方案输出设置已更新，其他方案保留原选择。请重新准备并预览。";
    }

    private async Task PickMusicAsync()
    {
        OpenFileDialog dialog = new() { Title = "选择背景音乐", Filter = "声音文件|" + string.Join(';', MediaFileTypes.Audio.Select(extension => "*" + extension)) };
        if (dialog.ShowDialog(DialogOwner) != true) return;
        // Probing runs outside RunOperationAsync and only updates the options and path box, with
        // no session save.
        VideoInfo info = await new Transcoder().ProbeAsync(dialog.FileName, uiLifetime.Token).ConfigureAwait(true);
        // A file with no audio track, or with zero or negative duration, is rejected before any
        // option changes.
        if (info.AudioTracks < 1 || info.Duration <= 0) throw new IOException("请选择有声音的音乐文件。");
        options.Output.Music = info;
        // The hash is stored with the probe result; the path box is updated only after hashing
        // succeeds.
        options.Output.MusicHash = await ProjectTransport.HashAsync(info.Path, uiLifetime.Token).ConfigureAwait(true);
        paths["music"].Text = info.Path;
    }
}
