/*
 * Builds the smart mix dialog's cards and commands and runs each command. Every command follows
 * the same pattern: check the dialog is idle, read the options, save the current review, then
 * start one cancellable operation with Begin and await Completion. After that it returns early if
 * uiLifetime is cancelled, and otherwise reloads results and reports. Matching replaces the shared
 * session field. The export and join commands read that session through CurrentJob.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed partial class SmartMixDialog
{
    private const string HelpText = "添加文案或已有声音，再添加视频和图片素材。匹配画面后逐份检查镜头与字幕，确认后生成视频、导出剪映草稿或加入轨道；暂停后可从任务中心继续，已完成的声音和结果会保留。";

    private static TextBlock Dim(string text) => new() { Text = text, Foreground = DubbingDialog.Paint("#A9B0B8"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 4, 0, 10) };
    private static CheckBox Check(string text, bool isChecked = false) => new() { Content = text, IsChecked = isChecked, Margin = new(0, 6, 0, 8) };

    /// <summary>
    /// Builds the four cards in the order ArrangePages takes them (after the feature header), then
    /// the commands, each tied to its wizard step.
    /// </summary>
    private void Build()
    {
        Width = 1180; Height = 900; MinWidth = 720;
        AutomationProperties.SetName(this, "智能混剪制作窗口");
        // The copies picker offers whole numbers from 1 to 5.
        copies.ItemsSource = Enumerable.Range(1, 5).ToArray();
        ratio.ItemsSource = CanvasRatios.Values;
        fonts.ItemsSource = CoverProduction.Fonts;
        BuildInputs();
        BuildMaterials();
        BuildSettings();
        BuildReview();
        ArrangePages();
        Command("保存任务", SaveTaskAsync);
        Command("核对后重新分析", RetryReviewedAsync);
        Command("使用本机CPU继续", UseLocalAsync);
        Command("匹配画面", MatchAsync, true);
        OutputCommand("生成视频", ExportVideoAsync);
        OutputCommand("导出草稿", ExportDraftAsync);
        OutputCommand("加入轨道", JoinAsync, true);
        // Runs after every command button exists, so the wizard setup covers all of them.
        ConfigureWizardCommands();
        reviewHint.Text = VisualMatchingHint();
    }

    private async Task MatchAsync()
    {
        RequireIdle();
        ReadOptions();
        // Review edits are saved before the new match replaces session.
        await SaveReviewAsync();
        options.Validate(true);
        StopPlayer();
        // The session field is assigned inside the background operation, so it is read only after
        // Completion.
        Begin(options, async token => session = await SmartMixProduction.PrepareAsync(options, Folder, Progress, token));
        await Completion;
        // Once uiLifetime is cancelled, the remaining UI updates are skipped.
        if (uiLifetime.IsCancellationRequested) return;
        await ReloadResultsAsync();
        // Only jobs of the current batch are counted. For example, 3 jobs in the batch with 2
        // project files on disk give "已匹配 2 份，共 3 份".
        var jobs = session!.Jobs.Where(job => job.Batch == session.Batch).ToArray();
        if (jobs.Length > 0)
            Message.Text = $"已匹配 {jobs.Count(job => File.Exists(job.ProjectFile))} 份，共 {jobs.Length} 份。请逐份检查镜头和字幕，再生成视频、导出草稿或加入轨道。";
    }

    /// <summary>
    /// The selected row may be an older copy, so the job with the same Id in session is preferred,
    /// falling back to the selection itself.
    /// </summary>
    private SmartMixJob CurrentJob()
    {
        EnsurePreparedInputs();
        var selected = SelectedJob();
        return session!.Jobs.FirstOrDefault(job => job.Id == selected.Id) ?? selected;
    }

    private async Task ExportVideoAsync()
    {
        RequireIdle();
        ReadOptions();
        await SaveReviewAsync();
        // The job and session are captured before Begin, so the background export works on these
        // objects even if the field changes later.
        var job = CurrentJob();
        var current = session!;
        StopPlayer();
        Begin(options, token => SmartMixProduction.ExportVideoAsync(current, job, Folder, Progress, token));
        await Completion;
        if (uiLifetime.IsCancellationRequested) return;
        await ReloadResultsAsync();
        // The success message appears only when the video file really exists.
        if (File.Exists(job.Video)) Message.Text = "视频已生成：" + job.Video;
    }

    /// <summary>
    /// The draft folder is named after the result and its content, so an unchanged result reuses
    /// its draft and an edited one gets a new folder beside it.
    /// </summary>
    private async Task ExportDraftAsync()
    {
        RequireIdle();
        ReadOptions();
        await SaveReviewAsync();
        var job = CurrentJob();
        var current = session!;
        Begin(options, async token =>
        {
            var document = await SmartMixProduction.ReadDocumentAsync(job, token);
            // The fingerprint covers the serialized document, so an identical document gives the
            // same 12-character suffix and the same folder.
            var fingerprint = DubbingProject.Hash(JsonSerializer.Serialize(document, JsonStore.Options));
            // "N" formats the Id as 32 hex digits without hyphens, and the first 10 of them are
            // used.
            var name = "混剪_" + job.Id.ToString("N")[..10];
            var target = Path.Combine(current.Options.Output, "剪映草稿", name + "_" + fingerprint[..12]);
            // An existing folder is reused only when both draft files are present; otherwise the
            // export stops and leaves the folder untouched.
            if (Directory.Exists(target))
            {
                if (!File.Exists(Path.Combine(target, "draft_content.json")) || !File.Exists(Path.Combine(target, "draft_meta_info.json")))
                    throw new IOException("已有草稿记录不完整，请选择新的保存位置；原文件保留。");
            }
            else
                await JianyingDraft.ExportAsync(document, target, new JianyingDraftOptions { Name = name },
                    (stage, _) => Progress(StudioUserText.Stage(stage)), token);
            // Both the reused and the new folder are recorded on the job and saved with the
            // session.
            job.Draft = target;
            await current.SaveAsync(Folder, token);
        });
        await Completion;
        if (uiLifetime.IsCancellationRequested) return;
        if (Directory.Exists(job.Draft)) Message.Text = "草稿已保存，可在剪映中继续编辑：" + job.Draft;
    }

    private async Task JoinAsync()
    {
        RequireIdle();
        ReadOptions();
        await SaveReviewAsync();
        var job = CurrentJob();
        // The document is read directly with uiLifetime's token, not through Begin.
        var document = await SmartMixProduction.ReadDocumentAsync(job, uiLifetime.Token);
        await SaveTaskAsync();
        Result = document.Clone();
        // Set before DialogResult, which closes the modal dialog.
        closingSaved = true;
        DialogResult = true;
    }

    /// <summary>
    /// Online analyses that were interrupted or rejected may already be charged, so they are only
    /// allowed again after the user confirms the service records.
    /// </summary>
    private async Task RetryReviewedAsync()
    {
        RequireIdle();
        // Any answer other than Yes ends the command without contacting the service.
        if (MessageBox.Show(DialogOwner, "请先到典名核对上次分析记录。再次分析可能产生新费用。确认已核对并允许重新分析未确认或未通过检查的请求？",
                "核对在线分析", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        ReadOptions();
        var allowed = 0;
        // allowed is written inside the background operation and read only after Completion.
        Begin(options, async token => allowed = await TornerexVisualSearch.AllowReviewedRetryAsync(Path.Combine(Folder, "素材匹配"), token));
        await Completion;
        if (uiLifetime.IsCancellationRequested) return;
        Message.Text = allowed > 0 ? $"已允许重新分析 {allowed} 个请求，点击“匹配画面”继续。" : "没有等待核对的分析请求，可以直接匹配画面。";
    }

    private async Task UseLocalAsync()
    {
        RequireIdle();
        ReadOptions();
        Begin(options, async token =>
        {
            await TornerexVisualSearch.UseLocalAsync(Path.Combine(Folder, "素材匹配"), token);
            // The provider switches to local only after the service call finished without
            // throwing.
            options.VisualMatchProvider = "local";
        });
        await Completion;
        if (uiLifetime.IsCancellationRequested) return;
        // The hint is recomputed so it reflects the local provider.
        reviewHint.Text = VisualMatchingHint();
        Message.Text = "本任务改用本机CPU匹配，点击“匹配画面”继续；已完成的声音和结果保留。";
    }
}
