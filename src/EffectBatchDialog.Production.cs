/*
 * Checks the plan, runs processing, makes previews, joins a result into the timeline, and shows
 * results in the dialog. Each long action follows the same order: RequireWindowIdle, ReadOptions,
 * a cloned snapshot handed to Begin, an await of Completion, then an early return if the window
 * has closed. session holds the prepared jobs, and CurrentJobs limits them to the session's
 * current batch. resultSelectionVersion lets late asynchronous results detect that the selection
 * changed. The player and the cover image share one area, and ShowVideo, ShowCover and StopPlayer
 * switch between them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

internal sealed partial class EffectBatchDialog
{
    private EffectBatchJob SelectedJob() => resultGrid.SelectedItem as EffectBatchJob ?? throw new IOException("请选择一项处理结果。");
    /// <summary>
    /// Only jobs whose Batch matches session.Batch count, so jobs from earlier batches are ignored
    /// here.
    /// </summary>
    private IEnumerable<EffectBatchJob> CurrentJobs => session.Jobs.Where(job => job.Batch == session.Batch);

    /// <summary>
    /// Previews and joining need the plan that was last prepared; any change to the options changes
    /// their fingerprint.
    /// </summary>
    private void EnsurePrepared()
    {
        if (options.Fingerprint() != session.PreparedFingerprint) throw new IOException("处理方案或素材已改变，请重新检查方案并开始处理。之前的成品会保留。");
    }

    /// <summary>
    /// Loads the saved session from the folder. When "制作任务.json" doesn't exist there yet and the
    /// session has sources, the dialog adopts the session's options and rebinds all controls.
    /// </summary>
    private async Task ReloadResultsAsync()
    {
        session = await EffectBatchSession.LoadAsync(Folder);
        if (!File.Exists(Path.Combine(Folder, "制作任务.json")) && session.Options.Sources.Count > 0)
        {
            options = session.Options.Clone();
            BindOptions();
        }
        RefreshResults();
    }

    private void RefreshResults()
    {
        // The selection is kept by job Id across the refresh; it falls back to the first job, or
        // to none when the list is empty.
        Guid? selected = (resultGrid.SelectedItem as EffectBatchJob)?.Id;
        List<EffectBatchJob> jobs = [.. CurrentJobs];
        resultGrid.ItemsSource = jobs;
        resultGrid.SelectedItem = jobs.FirstOrDefault(job => job.Id == selected) ?? jobs.FirstOrDefault();
        issueGrid.ItemsSource = session.Issues;
        UpdateSelectedResult();
    }

    private void UpdateSelectedResult()
    {
        EffectBatchJob[] jobs = [.. CurrentJobs];
        // A job counts as successful only when its state is "已完成", its video exists and OutputInfo
        // is set. With 10 jobs, 6 successful and 1 "未完成", 3 are pending; Math.Max keeps that count
        // from going negative.
        int completed = jobs.Count(job => job.State == "已完成" && File.Exists(job.Video) && job.OutputInfo != null);
        int waiting = jobs.Count(job => job.State == "未完成");
        resultHint.Text = $"共 {jobs.Length} 项 · 成功 {completed} 项 · 未完成 {waiting} 项 · 待处理 {Math.Max(0, jobs.Length - completed - waiting)} 项";
        EffectBatchJob selected = resultGrid.SelectedItem as EffectBatchJob;
        selectedHint.Text = selected == null ? "先添加素材并检查方案，再开始处理。"
            : selected.Name + $" · {selected.Seconds:0.##} 秒" + (selected.Error.Length == 0 ? "" : "\n" + selected.Error)
            + (selected.Warnings.Count == 0 ? "" : "\n" + string.Join("\n", selected.Warnings));
        // Output commands are enabled only when the window is idle, not joining, and the selected
        // job passes the same success test.
        foreach (Button button in outputButtons) button.IsEnabled = !Busy && !joining && selected?.State == "已完成"
            && File.Exists(selected.Video) && selected.OutputInfo != null;
    }

    /// <summary>
    /// The version and the session are captured before the await, and the document is cleared at
    /// once. A result that arrives after the selection or session changed, or after the window
    /// closed, is dropped.
    /// </summary>
    private async Task LoadSelectedDocumentAsync()
    {
        int version = resultSelectionVersion;
        EffectBatchSession currentSession = session;
        EffectBatchJob job = resultGrid.SelectedItem as EffectBatchJob;
        selectedDocument = null; loadedJob = null;
        if (job?.State != "已完成" || job.OutputInfo == null || !File.Exists(job.Video) || uiLifetime.IsCancellationRequested) return;
        try
        {
            CompositionDocument document = await EffectBatchProduction.ReadResultAsync(currentSession, job, uiLifetime.Token);
            if (version != resultSelectionVersion || session != currentSession || uiLifetime.IsCancellationRequested) return;
            selectedDocument = document; loadedJob = job;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            if (version == resultSelectionVersion && !uiLifetime.IsCancellationRequested)
            {
                selectedHint.Text = job.Name + "\n" + StudioUserText.Reason(e);
                Trace.TraceWarning("效果处理已保存结果读取失败：{0}", e);
            }
        }
    }

    /// <summary>
    /// Applies a progress report to the window: the progress bar, the message and, when needed, the
    /// result grid.
    /// </summary>
    private void ApplyProgress(EffectBatchProgress value)
    {
        ReportOperationProgress(value.Stage, value.Fraction, value.Total > 0 ? value.Completed : null,
            value.Total > 0 ? value.Total : null);
        Message.Text = value.Stage + $" · 成功 {value.Completed} / {value.Total}" +
            (value.Failed > 0 ? $" · 未完成 {value.Failed}" : "") + (value.Skipped > 0 ? $" · 已忽略 {value.Skipped}" : "");
        // With a total, the bar is (completed + failed + skipped + fraction) / total × 100,
        // clamped: 3 + 1 + 0 + 0.5 over 8 gives 56.25. Without a total it is fraction × 100.
        taskProgress.Value = value.Total > 0
            ? Math.Clamp((value.Completed + value.Failed + value.Skipped + value.Fraction) / value.Total * 100, 0, 100)
            : Math.Clamp(value.Fraction * 100, 0, 100);
        // The grid is refreshed only when the job, the completed count or the stage changes, not
        // on every fraction update.
        if (lastProgressJob != value.JobId || lastProgressCompleted != value.Completed || lastProgressStage != value.Stage)
        {
            lastProgressJob = value.JobId;
            lastProgressCompleted = value.Completed;
            lastProgressStage = value.Stage;
            resultGrid.Items.Refresh();
            UpdateSelectedResult();
        }
    }

    /// <summary>
    /// Saves the options, then the session, then the task-centre entry found by its request path,
    /// creating the entry if missing. The state is "已完成" only when there is at least one job and
    /// all of them succeeded.
    /// </summary>
    private async Task SaveTaskAsync()
    {
        RequireWindowIdle();
        ReadOptions(false);
        await PersistOptionsAsync(options, default);
        session.Options = options.Clone();
        await session.SaveAsync(Folder, default);
        string request = Path.Combine(Folder, "制作任务.json");
        StudioTask task = (await StudioTasks.ListAsync()).FirstOrDefault(item => item.Request == request)
            ?? new StudioTask { Name = "效果处理", Kind = "utility", Folder = Folder, Request = request };
        EffectBatchJob[] jobs = [.. CurrentJobs];
        int completed = jobs.Count(job => job.State == "已完成" && File.Exists(job.Video) && job.OutputInfo != null);
        task.State = jobs.Length > 0 && completed == jobs.Length ? "已完成" : "已暂停";
        task.Stage = $"成功 {completed} 项 / 共 {jobs.Length} 项，可继续制作";
        await StudioTasks.SaveAsync(task);
        Message.Text = "任务与全部选择已保存。";
    }

    private async Task CheckPlanAsync()
    {
        RequireWindowIdle();
        ReadOptions(true);
        StopPlayer();
        EffectBatchOptions snapshot = options.Clone();
        bool prepared = false;
        // The snapshot is a clone, so edits made while the check runs don't change what is
        // prepared. session is replaced inside the operation.
        Begin(snapshot, async token =>
        {
            session = await EffectBatchProduction.PrepareAsync(snapshot, Folder,
                progressUpdates.Report, token);
            prepared = true;
            RefreshResults();
        });
        await Completion;
        if (uiLifetime.IsCancellationRequested) return;
        progressUpdates.Clear(); UpdateSelectedResult();
        if (prepared)
        {
            // Only a successful preparation moves to the review page and saves the task.
            pages.SelectedIndex = 1; await SaveTaskAsync();
            Message.Text = CurrentJobs.Any()
                ? $"方案已检查，共 {CurrentJobs.Count()} 项。先预览效果，再点击开始处理。"
                : "当前方案没有可处理的片段，请查看忽略原因并调整裁头尾或最短时长。";
        }
    }

    private async Task StartProcessingAsync()
    {
        RequireWindowIdle();
        ReadOptions(true);
        StopPlayer();
        EffectBatchOptions snapshot = options.Clone();
        bool prepared = false, ended = false;
        // Prepares and then runs in one operation. The finally block reloads results from disk
        // even after a failure or cancellation, and ended becomes true only if RunAsync returns.
        Begin(snapshot, async token =>
        {
            session = await EffectBatchProduction.PrepareAsync(snapshot, Folder,
                progressUpdates.Report, token);
            prepared = true; RefreshResults(); pages.SelectedIndex = 1;
            if (!CurrentJobs.Any()) throw new IOException("当前方案没有可处理的片段，请查看忽略原因并调整方案。");
            try
            {
                await EffectBatchProduction.RunAsync(session, Folder, progressUpdates.Report, token);
                ended = true;
            }
            finally { await ReloadResultsAsync(); }
        });
        await Completion;
        if (uiLifetime.IsCancellationRequested) return;
        progressUpdates.Clear(); UpdateSelectedResult();
        if (!prepared) return;
        await SaveTaskAsync();
        await LoadSelectedDocumentAsync();
        EffectBatchJob[] jobs = [.. CurrentJobs];
        int completed = jobs.Count(job => job.State == "已完成" && File.Exists(job.Video) && job.OutputInfo != null);
        int waiting = jobs.Count(job => job.State == "未完成");
        // Pending covers jobs that neither succeeded nor ended as "未完成".
        int pending = jobs.Length - completed - waiting;
        // For example, 5 jobs with ended true and all 5 successful give the finished message. 4
        // successful and 1 "未完成" give the retry message. A stop part way through gives the paused
        // message.
        Message.Text = jobs.Length == 0 ? "当前方案没有可处理的片段，请查看忽略原因并调整方案。"
            : !ended || pending > 0 ? $"已暂停或尚未全部完成：成功 {completed} 项，待处理 {pending} 项，未完成 {waiting} 项。可点击开始处理继续。"
            : waiting > 0 ? $"成功 {completed} 项，{waiting} 项未完成。选中结果查看原因，调整后可继续。"
            : $"已完成 {completed} 项，可播放成品、查看封面或加入轨道。";
    }

    private async Task PreviewSourceAsync()
    {
        RequireWindowIdle();
        ReadOptions(true);
        VideoInfo source = SelectedSource();
        EffectBatchOptions snapshot = options.Clone();
        StopPlayer();
        string preview = null;
        Begin(snapshot, async token =>
        {
            preview = await EffectBatchProduction.PreviewAsync(snapshot, source, Folder,
                0, 5, progressUpdates.Report, token);
        });
        await Completion;
        if (!uiLifetime.IsCancellationRequested && preview != null)
        {
            pages.SelectedIndex = 1; ShowVideo(preview);
            Message.Text = "正在预览所选素材的当前方案效果。确认后可开始处理全部素材。";
        }
        UpdateSelectedResult();
    }

    private async Task PreviewResultAsync()
    {
        RequireWindowIdle();
        ReadOptions(true);
        EnsurePrepared();
        EffectBatchJob job = SelectedJob();
        // The version is captured so that a preview finishing after the user picked another result
        // isn't shown.
        int version = resultSelectionVersion;
        StopPlayer();
        string preview = null;
        Begin(options.Clone(), async token =>
        {
            preview = await EffectBatchProduction.PreviewJobAsync(session, job, Folder,
                0, 5, progressUpdates.Report, token);
        });
        await Completion;
        if (!uiLifetime.IsCancellationRequested && preview != null && resultSelectionVersion == version)
        {
            ShowVideo(preview); Message.Text = "正在预览该结果的处理方案。";
        }
        UpdateSelectedResult();
    }

    /// <summary>
    /// Saves the task, disables the body, and reads the job's document. A clone of it becomes
    /// Result.
    /// </summary>
    private async Task JoinAsync()
    {
        RequireWindowIdle();
        ReadOptions(true);
        EnsurePrepared();
        EffectBatchJob job = SelectedJob();
        await SaveTaskAsync();
        joining = true;
        Body.IsEnabled = false;
        UpdateSelectedResult();
        try
        {
            Result = (await EffectBatchProduction.ReadResultAsync(session, job, uiLifetime.Token)).Clone();
            // closingSaved is set before DialogResult closes the window, so the Closing handler
            // lets the close through instead of cancelling it to save again.
            closingSaved = true;
            DialogResult = true;
        }
        finally
        {
            joining = false;
            // The body is re-enabled only while the window is still open; once Closed has run,
            // uiLifetime is cancelled.
            if (!uiLifetime.IsCancellationRequested)
            {
                Body.IsEnabled = true;
                UpdateSelectedResult();
            }
        }
    }

    private void ShowVideo(string file)
    {
        StopPlayer();
        coverImage.Visibility = Visibility.Collapsed;
        player.Visibility = Visibility.Visible;
        // The path is made absolute because the Uri constructor rejects relative file paths.
        player.Source = new Uri(Path.GetFullPath(file));
        player.Play(); playing = true; pages.SelectedIndex = 1;
    }

    private void ShowCover(string file)
    {
        StopPlayer();
        BitmapImage image = new();
        image.BeginInit();
        // OnLoad reads the whole file during EndInit, so the file isn't kept open.
        // DecodePixelWidth of 1200 limits the decoded size, and Freeze makes the image read-only.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 1200;
        image.UriSource = new Uri(Path.GetFullPath(file));
        image.EndInit();
        image.Freeze();
        coverImage.Source = image;
        coverImage.Visibility = Visibility.Visible;
        player.Visibility = Visibility.Collapsed;
    }

    private void StopPlayer()
    {
        // Also clears the cover image, so the player and the cover never show leftovers from an
        // earlier selection.
        player.Stop(); player.Source = null; playing = false; coverImage.Source = null;
    }
}
