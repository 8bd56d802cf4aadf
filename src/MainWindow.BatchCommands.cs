/*
 * Runs the main window's batch export workflow. It imports media into the job list, plans each job
 * against the current transcode options and lets the user choose export options. It then creates
 * and saves a batch folder with its queue file, reopens saved batches and shows results and
 * reports. Long operations go through WorkAsync, which holds the single cancellation source in
 * current, mirrors status text into a progress session, saves the open batch or trackBatch to
 * queuePath when the work ends, and rethrows the outcome for SafeAsync to report.
 * RunExportCommandAsync guards re-entry with primaryPending before PrimaryAsync branches to
 * composition, main-track or plain-batch export, and SetBusy and UpdatePrimary keep button states
 * in step with these flags. A failed license check cancels running work, waits for it to end and
 * asks the user to log in again.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Windows;
using Microsoft.Win32;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Adds a text column bound to the named property; cells trim with an ellipsis and show the
    /// full bound value as a tooltip. A width of 120 gives a fixed 120-unit column, while 0 or any
    /// negative width gives a star column that shares the remaining space.
    /// </summary>
    static void Column(System.Windows.Controls.DataGrid grid, string label, string property, double width = 0)
    {
        Style core = new(typeof(System.Windows.Controls.TextBlock));
        core.Setters.Add(new Setter(System.Windows.Controls.TextBlock.TextTrimmingProperty, System.Windows.TextTrimming.CharacterEllipsis));
        core.Setters.Add(new Setter(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(property)));
        grid.Columns.Add(new System.Windows.Controls.DataGridTextColumn { Header = label, Binding = new System.Windows.Data.Binding(property), ElementStyle = core, Width = width > 0 ? new System.Windows.Controls.DataGridLength(width) : new System.Windows.Controls.DataGridLength(1, System.Windows.Controls.DataGridLengthUnitType.Star) });
    }

    /// <summary>
    /// Shell execution lets a folder or file path open in its associated program instead of being
    /// started as an executable.
    /// </summary>
    static void Open(string path) => Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    /// <summary>
    /// Picks the job to inspect in this order: the result-grid selection, the first job of the
    /// track batch, the first job with "已完成" status, then the first job of any status; with no jobs
    /// it throws, so the caller's error handling shows the message.
    /// </summary>
    TranscodeJob SelectedResult() => resultGrid.SelectedItem as TranscodeJob ?? trackBatch?.Jobs.FirstOrDefault() ?? jobs.FirstOrDefault(j => j.Status == "已完成") ?? jobs.FirstOrDefault() ?? throw new ArgumentException("请先添加素材。");

    async Task ShowReportAsync()
    {
        TranscodeJob job = SelectedResult();
        // The verification report is the JSON file written next to the output with this suffix; an
        // unfinished job or a missing report shows the job's error, or a not-finished message,
        // instead.
        string check = job.Output + ".校验.json";
        if (job.Status != "已完成" || !File.Exists(check))
        {
            MessageBox.Show(this, job.Error.Length > 0 ? job.Error : "这条视频尚未完成。", "转码状态");
            return;
        }
        // A JSON body that deserializes to null becomes an IOException rather than a null report.
        TranscodeReport report = System.Text.Json.JsonSerializer.Deserialize<TranscodeReport>(await File.ReadAllTextAsync(check), JsonStore.Options) ?? throw new IOException("校验报告不完整。");
        MessageBox.Show(this, $"原片：{report.Source.SizeLabel} · {report.Source.RateLabel}\n成品：{report.Output.SizeLabel} · {report.Output.RateLabel}\n编码：{report.Source.Codec} → {report.Output.Codec}\n实际变化：{report.VerifiedChanges} 项\n\n原片 MD5：\n{report.SourceMd5}\n成品 MD5：\n{report.OutputMd5}\n\n{report.Note}", "转码校验结果");
    }
    void SelectPage(int index)
    {
        // Page 2 selects editor tab 1 and every other index selects tab 0; only page 0 also moves
        // focus to the source grid.
        if (index == 0) sourceGrid.Focus();
        if (editorTabs is not null) editorTabs.SelectedIndex = index == 2 ? 1 : 0;
        UpdatePrimary();
    }
    void UpdatePrimary()
    {
        // A track batch takes precedence over a plain batch: the button offers export with no
        // batch, viewing output when every job is complete, and continuing otherwise.
        TranscodeBatch? active = trackBatch ?? batch;
        primary.Content = active is null ? "导出视频" : active.Jobs.All(j => j.Status == "已完成") ? "查看成品" : "继续导出";
        // The count shows tracks and clips for a composition with clips, segments for a main
        // track, and otherwise the number of media files and how many are complete.
        queueCount.Text = composition?.Clips.Any() == true ? $"{composition.Tracks.Count} 条轨道 · {composition.Clips.Count()} 个片段" : trackSegments.Count > 0 ? $"{trackSegments.Count} 个片段 · 1 个主轨道成品" : $"{jobs.Count} 个素材 · {jobs.Count(j => j.Status == "已完成")} 个完成";
        emptyLibrary.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        emptyQueue.Visibility = jobs.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateToolDetails();
        RefreshWorkspaceGuide();
        // Requires no running work, no pending primary command and no logout or exit; a
        // composition also needs clips or a track batch, and an active track workspace needs
        // segments or a track batch.
        primary.IsEnabled = current is null && !primaryPending && !loggingOut && !exiting && (composition is not null ? composition.Clips.Any() || trackBatch is not null : !trackWorkspaceActive || trackSegments.Count > 0 || trackBatch is not null);
    }
    TranscodeOptions ReadOptions()
    {
        // Options come from the open track batch, then the open batch, then the editable settings.
        // The field-by-field copy returned here is a new object, so setting its fields leaves the
        // source unchanged.
        TranscodeOptions source = trackBatch?.Options ?? batch?.Options ?? settings;
        return new TranscodeOptions { AspectRatio = source.AspectRatio, ShortSide = source.ShortSide, FrameRate = source.FrameRate, BitrateMbps = source.BitrateMbps, Output = source.Output, HighQuality = source.HighQuality, Platform = source.Platform, SafeAreas = source.SafeAreas };
    }
    bool ChooseExportOptions(bool toolEntry = false)
    {
        TranscodeJob[]? compositionJobs = trackBatch?.Jobs.ToArray();
        if (compositionJobs is null)
        {
            // Without a track batch, the dialog lists a single job for the composition or the main
            // track, or else every job in the library.
            compositionJobs = composition is not null ? [CreateCompositionJob()] : trackSegments.Count > 0 ? [CreateTrackJob()] : [.. jobs];
        }
        // When a batch is open, the dialog is told so and receives the batch folder taken from
        // queuePath; otherwise it gets null.
        ExportDialog dialog = new(compositionJobs, ReadOptions(), batch is not null || trackBatch is not null, batch is not null || trackBatch is not null ? Path.GetDirectoryName(queuePath) : null, toolEntry, false) { Owner = this };
        activeExportDialog = dialog;
        // The license timer and preview playback stop while the modal dialog is open; finally
        // restarts the timer unless in diagnostic mode, logging out or exiting.
        licenseTimer.Stop();
        media.Pause();
        previewPlaying = false;
        previewPendingPlay = false;
        play.Content = "▶";
        try
        {
            if (dialog.ShowDialog() != true || dialog.Options is null) return false;
            // The chosen options replace settings only when no batch is open; an open batch keeps
            // its saved options, which ReadOptions goes on returning.
            if (batch is null && trackBatch is null) settings = dialog.Options;
            return true;
        }
        finally
        {
            activeExportDialog = null;
            if (!diagnostic && !loggingOut && !exiting) licenseTimer.Start();
        }
    }
    void Replan()
    {
        // Replanning is skipped while a batch is open, so saved jobs keep their plans and
        // statuses.
        if (batch is not null || trackBatch is not null) return;
        foreach (TranscodeJob job in jobs.Where(j => j.Info is not null))
        {
            // A job whose plan fails is marked "需调整" with the message, and the loop goes on to the
            // other jobs.
            try { job.Plan = TranscodePlan.Create(job.Info!, ReadOptions()); job.Status = "已就绪"; job.Error = ""; }
            catch (Exception ex) { job.Plan = null; job.Status = "需调整"; job.Error = ex.Message; }
        }
        Refresh();
        status.Text = jobs.Count == 0 ? "先添加素材，原文件始终保留。" : $"共 {jobs.Count} 个素材，{jobs.Count(j => j.Plan is not null)} 个已就绪。";
    }

    void Refresh()
    {
        sourceGrid.Items.Refresh(); resultGrid.Items.Refresh(); mediaLibrary.Items.Refresh();
        UpdateResultDetails();
        UpdatePrimary();
    }
    async Task RunExportCommandAsync(bool toolEntry = false)
    {
        // Returns early while a command or work is running or the window is closing.
        // primaryPending is set before any await, so a second click cannot enter, and
        // SetBusy(false) then disables the action buttons through that flag.
        if (primaryPending || current is not null || loggingOut || exiting) return;
        primaryPending = true;
        SetBusy(false);
        try { await SafeAsync(() => PrimaryAsync(toolEntry)); }
        finally { primaryPending = false; SetBusy(current is not null); }
    }
    void UpdateResultDetails()
    {
        // Uses the same fallback as SelectedResult, minus the completed-job preference, and shows
        // a placeholder instead of throwing when there are no jobs.
        TranscodeJob? job = resultGrid.SelectedItem as TranscodeJob ?? trackBatch?.Jobs.FirstOrDefault() ?? jobs.FirstOrDefault();
        resultDetails.Text = job is null ? "完成后生成 MP4、逐条校验报告和日志。" : job.File + " · " + job.Status + (job.Error.Length > 0 ? "\n" + job.Error : "\n" + job.Target);
    }

    Task AddFilesAsync()
    {
        OpenFileDialog dialog = new() { Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma", Multiselect = true };
        return dialog.ShowDialog(this) != true ? Task.CompletedTask : AddPathsAsync(dialog.FileNames);
    }
    Task AddFolderAsync()
    {
        OpenFolderDialog dialog = new();
        return dialog.ShowDialog(this) != true ? Task.CompletedTask : AddPathsAsync(new[] { dialog.FolderName });
    }
    async Task AddPathsAsync(IEnumerable<string> paths)
    {
        // New material cannot be added to an open batch; the user must start a new batch first.
        if (batch is not null || trackBatch is not null) throw new ArgumentException("请先在批量任务右上角选择“新建批次”，再添加素材。");
        await WorkAsync(async token =>
        {
            HashSet<string> extensions = MediaFileTypes.Supported;
            // Folders expand recursively, skipping inaccessible entries and reparse points; plain
            // file paths pass through unchanged before the extension filter.
            IEnumerable<string> files = paths.SelectMany(p => Directory.Exists(p)
                ? Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint })
                : [p]);
            Transcoder engine = new();
            foreach (string file in files.Where(f => extensions.Contains(Path.GetExtension(f))))
            {
                token.ThrowIfCancellationRequested();
                string path = Path.GetFullPath(file);
                // A file already present as the Source or OriginalSource of any job, compared
                // without case, is skipped.
                if (jobs.Any(j => string.Equals(j.Source, path, StringComparison.OrdinalIgnoreCase) || string.Equals(j.OriginalSource, path, StringComparison.OrdinalIgnoreCase))) continue;
                // The limit is checked before adding, so the 501st new file throws while the 500
                // already added stay in the list.
                if (jobs.Count >= 500) throw new ArgumentException("每批最多500个素材，请分批导入。");
                // The job is added before probing so it shows in the list while its information is
                // being read.
                TranscodeJob job = new() { Source = path }; jobs.Add(job); status.Text = "读取素材：" + job.File;
                // Probing gets a 20-second deadline; on success the job is planned and its
                // thumbnail queued.
                try { job.Info = await MediaReadDeadline.RunAsync(t => engine.ProbeAsync(path, t), TimeSpan.FromSeconds(20), "素材信息读取超时，请将文件复制到本机后重新添加。", token); Replan(); QueueImportThumbnail(job, false); }
                catch (OperationCanceledException) { jobs.Remove(job); throw; }
                catch (Exception ex) { job.Error = ex.Message; job.Status = "无法读取"; }
                Replan();
            }
            Replan();
            if (sourceGrid.SelectedItem is null && jobs.Count > 0) sourceGrid.SelectedIndex = 0;
        }, "处理当前工程");
    }
    async Task PrimaryAsync(bool toolEntry = false)
    {
        if (current is not null) return;
        // Composition export takes precedence over the main track, which takes precedence over the
        // plain batch path.
        if (composition is not null) { await PrimaryCompositionAsync(toolEntry); return; }
        if (trackWorkspaceActive && trackSegments.Count == 0 && trackBatch is null)
            throw new ArgumentException("主轨道为空，请从媒体库重新加入片段后导出。");
        if (trackSegments.Count > 0 || trackBatch is not null) { await PrimaryTrackAsync(toolEntry); return; }
        // A plain batch needs at least one job, and every job must have been probed successfully.
        if (jobs.Count == 0 || jobs.Any(j => j.Info is null)) throw new ArgumentException("请先导入视频，并移除无法读取的素材。");
        // A reopened batch that is already complete just opens its folder, unless the command came
        // from a tool entry.
        if (!toolEntry && batch is not null && jobs.All(j => j.Status == "已完成")) { Open(Path.GetDirectoryName(queuePath)!); return; }
        if (!ChooseExportOptions(toolEntry) || loggingOut || exiting) return;
        if (batch is null)
        {
            Replan();
            if (jobs.Count == 0 || jobs.Any(j => j.Info is null || j.Plan is null)) throw new ArgumentException("请先添加视频，并处理列表中的未就绪项目。可改用自动参数或移除无法读取的文件。");
            // The license is validated before any files are written, except in diagnostic mode.
            if (!diagnostic) await AccountClient.ValidateAsync(CancellationToken.None);
            if (loggingOut || exiting) return;
            TranscodeOptions options = ReadOptions(); options.Validate();
            // The folder name joins a timestamp with the first six hex characters of a new GUID,
            // so two exports started in the same second get different folders.
            string folder = Path.Combine(options.Output, "转码_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6]); Directory.CreateDirectory(folder);
            // Output names use the 1-based index padded to three digits plus the source name, cut
            // to 70 characters, with invalid file-name characters replaced by '_'; the third job
            // from "clip.mov" becomes "003_clip_转码.mp4".
            for (int i = 0; i < jobs.Count; i++) { string name = Path.GetFileNameWithoutExtension(jobs[i].Source); if (name.Length > 70) name = name[..70]; foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_'); jobs[i].Output = Path.Combine(folder, $"{i + 1:D3}_{name}_转码.mp4"); }
            // The batch gets a new list holding the same job objects, so status updates made
            // during transcoding show in the library too.
            batch = new TranscodeBatch { Options = options, Jobs = [.. jobs] };
            // The queue file is saved and its path recorded in the recent file, so the batch can
            // be reopened later.
            queuePath = Path.Combine(folder, "转码任务.json"); await JsonStore.SaveAsync(queuePath, batch);
            Directory.CreateDirectory(TranscodeBatch.StateDirectory);
            await File.WriteAllTextAsync(TranscodeBatch.RecentFile, queuePath);
        }
        SelectPage(2);
        // A batch that is already complete opens its output folder instead of transcoding again.
        if (jobs.All(j => j.Status == "已完成")) { Open(Path.GetDirectoryName(queuePath)!); return; }
        if (!diagnostic) await AccountClient.ValidateAsync(CancellationToken.None);
        if (loggingOut || exiting) return;
        await WorkAsync(async token =>
        {
            await RunTranscodeWithUiAsync(batch!, queuePath, "", token);
            status.Text = $"本批已完成 {jobs.Count(j => j.Status == "已完成")}/{jobs.Count} 条。" + (jobs.Any(j => j.Status != "已完成") ? "选中未完成项可查看原因。" : "可播放成品或查看校验结果。");
        }, "处理当前工程");
    }

    async Task LoadBatchAsync(string path) => await WorkAsync(async token =>
    {
        TranscodeBatch loaded = await TranscodeBatch.LoadAsync(path, token);
        ClearTrack();
        // One job holding a composition is a multi-track project and one job holding segments is a
        // main-track export; both load into trackBatch, and anything else loads as a plain batch.
        bool multi = loaded.Jobs.Count == 1 && loaded.Jobs[0].Composition is not null;
        bool merged = multi || loaded.Jobs.Count == 1 && loaded.Jobs[0].Segments is not null;
        batch = merged ? null : loaded; trackBatch = merged ? loaded : null; queuePath = Path.GetFullPath(path);
        // The edit history, search and preview are cleared so nothing from the previous project
        // carries over.
        jobs.Clear(); undoEdits.Clear(); redoEdits.Clear(); mediaSearch.Clear(); ClearPreview();
        composition = multi ? loaded.Jobs[0].Composition!.Clone() : null;
        // Library entries are rebuilt from the distinct clip or segment sources, compared without
        // case, and a plain batch reuses its own jobs.
        List<TranscodeJob> restored = multi ? [.. composition!.Clips.DistinctBy(c => c.Source, StringComparer.OrdinalIgnoreCase).Select(c => new TranscodeJob { Source = c.Source, Info = c.Info, Status = "已就绪" })]
            : merged ? [.. loaded.Jobs[0].Segments!.DistinctBy(s => s.Source, StringComparer.OrdinalIgnoreCase).Select(s => new TranscodeJob { Source = s.Source, Info = s.Info, Status = "已就绪" })]
            : loaded.Jobs;
        if (merged)
        {
            if (!multi) trackSegments.AddRange(loaded.Jobs[0].Segments!);
            trackWorkspaceActive = true;
            // For merged projects, the result grid lists the loaded single job, not the library
            // entries.
            resultGrid.ItemsSource = loaded.Jobs;
        }
        foreach (TranscodeJob job in restored)
        {
            job.InTrack = merged; jobs.Add(job);
            // Thumbnails are rebuilt only for files still on disk; a failure is traced and
            // skipped, but cancellation propagates.
            if (job.Info is not null && File.Exists(job.Source)) { try
                {
                    job.Thumbnail = await MediaAssets.ThumbnailAsync(job.Info, token);
                    if (multi) job.Filmstrip = await MediaAssets.FilmstripAsync(job.Info, token);
                } catch (OperationCanceledException) { throw; } catch (Exception ex) { Trace.TraceWarning("恢复素材缩略图失败：{0}", ex.Message); } }
        }
        Directory.CreateDirectory(TranscodeBatch.StateDirectory); await File.WriteAllTextAsync(TranscodeBatch.RecentFile, queuePath);
        // A multi-track project selects its first track and first clip, redraws the timeline and
        // queues a preview at position 0.
        if (multi) { compositionSelectedTrack = composition!.Tracks[0].Id; compositionSelectedClip = composition.Clips.FirstOrDefault()?.Id; DrawTimeline(); QueueCompositionPreview(0); }
        Refresh(); SelectPage(2);
        status.Text = "任务已打开，点击继续：已完成项校验后跳过，未完成项继续转码。";
    }, "处理当前工程");
    /// <summary>
    /// Cancellation is reported as a pause; any other exception is turned into user text and shown
    /// both in the status line and in a warning box.
    /// </summary>
    async Task SafeAsync(Func<Task> action)
    {
        try { await action(); }
        catch (OperationCanceledException) { status.Text = "已暂停，已完成成品保留；可继续任务。"; }
        catch (Exception ex) { string message = StudioUserText.Reason(ex); status.Text = "未完成：" + message; MessageBox.Show(this, message, "操作未完成", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    async Task WorkAsync(Func<CancellationToken, Task> action, string title = "处理当前工程")
    {
        // Only one work item runs at a time; current doubles as the running flag and the cancel
        // source.
        if (current is not null || loggingOut || exiting) return;
        // completion runs its continuations asynchronously, so code awaiting it, such as
        // VerifyLicenseAsync, does not resume inside this method's finally block.
        current = new CancellationTokenSource(); completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously); SetBusy(true);
        Exception? failure = null; bool paused = false;
        System.ComponentModel.DependencyPropertyDescriptor descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(System.Windows.Controls.TextBlock.TextProperty, typeof(System.Windows.Controls.TextBlock));
        // Every change to the status text is forwarded to the progress session through this
        // handler; the handler is removed first in finally.
        EventHandler changed = (_, _) => activeWorkProgress?.Report(status.Text);
        try
        {
            activeWorkProgress = OperationProgressSession.Start(this, title, current.Cancel);
            activeWorkProgress.Report("正在准备" + title);
            descriptor.AddValueChanged(status, changed);
            await action(current.Token);
        }
        catch (OperationCanceledException) { paused = true; }
        catch (Exception ex) { failure = ex; }
        finally
        {
            descriptor.RemoveValueChanged(status, changed);
            // The open batch is saved even after a failure or pause so completed items persist; a
            // failed save replaces any earlier failure.
            try
            {
                activeWorkProgress?.Report("正在保存任务与已完成内容");
                if (trackBatch is not null) await JsonStore.SaveAsync(queuePath, trackBatch);
                else if (batch is not null) await JsonStore.SaveAsync(queuePath, batch);
            }
            catch (Exception ex) { failure = new IOException("当前任务未能保存，请保留工程窗口并检查保存目录。", ex); }
            finally
            {
                // A failure outranks a pause, which outranks normal completion, when the progress
                // session is closed.
                if (failure is not null) activeWorkProgress?.Fail(failure);
                else if (paused) activeWorkProgress?.Paused("已暂停，保存的任务和已完成内容保留，可继续处理。");
                else activeWorkProgress?.Complete("当前处理已完成。" + (string.IsNullOrWhiteSpace(status.Text) ? "" : "\n" + StudioUserText.Stage(status.Text)));
                activeWorkProgress?.Dispose(); activeWorkProgress = null;
                // current is cleared before completion is signalled, so code waiting on it sees no
                // running work.
                current.Dispose(); current = null; SetBusy(false); completion.TrySetResult();
                // An exit requested during the work is finished only after the work and its save
                // have ended.
                if (exiting) await FinishStudioExitAsync();
            }
        }
        // The captured failure is rethrown with its original stack trace, and a pause is raised
        // again as a cancellation for SafeAsync.
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        if (paused) throw new OperationCanceledException();
    }
    void SetBusy(bool busy)
    {
        // Action buttons stay disabled while busy or while a primary command is pending; cancel is
        // enabled only while busy.
        bool exclusions = busy || primaryPending; foreach (System.Windows.Controls.Button button in actions) button.IsEnabled = !exclusions;
        primary.IsEnabled = !exclusions && (composition is not null ? composition.Clips.Any() || trackBatch is not null : !trackWorkspaceActive || trackSegments.Count > 0 || trackBatch is not null); cancel.IsEnabled = busy;
        DrawTimeline(); UpdatePreviewFrame();
        UpdateToolDetails();
    }
    /// <summary>
    /// Queues UpdateAccount on the window's dispatcher, so it runs on the UI thread whichever
    /// thread raises the change.
    /// </summary>
    void AccountChanged() => Dispatcher.InvokeAsync(UpdateAccount);
    void UpdateAccount()
    {
        menuWorkbench?.RefreshIdentity();
        AccountUser? user = AccountClient.User;
        if (user is null) { account.Text = "V3 · 本地转码"; Title = "马上爆量 V5"; return; }
        // Administrators show their role; other users show the expiry date, converted from Unix
        // seconds to a local date.
        string plan = user.Administrator ? "管理员" : "有效至 " + DateTimeOffset.FromUnixTimeSeconds(user.ExpiresAt).ToLocalTime().ToString("yyyy-MM-dd");
        account.Text = user.Username + "\n" + plan;
        Title = "马上爆量 V5  ·  " + user.Username + "  |  " + plan;
    }
    async Task VerifyLicenseAsync()
    {
        // checkingLicense stops overlapping checks, for example from the timer and an export
        // starting at the same time.
        if (checkingLicense || loggingOut || exiting) return;
        checkingLicense = true;
        try { await AccountClient.ValidateAsync(CancellationToken.None); }
        catch (Exception ex)
        {
            if (loggingOut || exiting) return;
            // On failure, running work is cancelled and awaited, and utility workspaces are
            // drained; if they cannot close, no login prompt is shown.
            current?.Cancel();
            if (completion is not null) await completion.Task;
            if (!await DrainUtilityWorkspacesAsync(false)) { status.Text = "任务尚未保存关闭，请检查任务提示后重新登录。"; return; }
            if (loggingOut || exiting) return;
            Trace.TraceWarning("登录验证未完成：{0}", ex);
            status.Text = "登录状态需要重新确认，请检查网络后重新登录。";
            LoginWindow login = new(status.Text, false, true);
            if (IsVisible) login.Owner = this;
            // Declining the login dialog requests exit.
            if (login.ShowDialog() != true) { RequestExit(); return; }
            UpdateAccount();
        }
        finally { checkingLicense = false; }
    }
}
