/*
 * Keeps the window's main editing track (a list of segments cut from imported jobs) and handles
 * its preview, its export and the startup update flow. Most editing commands hand off to the
 * composition version when a composition exists, or to the source-clip version when the track is
 * empty. Adding jobs and every track edit record a snapshot on the undo stack and clear redo.
 * Edits go through ApplyTrackEdit, which validates a copy of the list before replacing it, and
 * TrackEditsChanged then resyncs library flags, selection, cursor, timeline and preview.
 * ShowTrackAtAsync runs one preview switch at a time and replays only the latest queued seek.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Turns the selected jobs into track segments and appends them after the current end of the
    /// track. Every check runs before any state changes, so a rejected selection leaves the track
    /// as it was.
    /// </summary>
    private async Task AddToTrackAsync(IEnumerable<TranscodeJob> selected)
    {
        var jobs = selected.ToArray();
        // An existing composition, or any image in the selection, sends the whole selection to the
        // composition path instead of the main track.
        if (composition is not null ||
            jobs.Any(j => j.Info?.Kind is MediaKind.Image))
        {
            await AddToCompositionAsync(jobs);
            return;
        }
        if (!EditUnlocked) throw new ArgumentException("导出批次已固定，请先新建批次再加入轨道。");
        var additions = new List<TrackSegment>();
        // Duplicate selections are dropped so each job's ranges are added once.
        var originals = selected.Distinct().ToArray();
        foreach (var job in originals)
        {
            if (job.Info is null) throw new ArgumentException("素材未读取成功，请重新导入。");
            if (job.Info.Hdr || job.Info.AudioTracks > 16)
                throw new ArgumentException("主轨道使用 SDR 素材，最多支持 16 条音轨。");
            // Each range from ClipEditing becomes one segment that carries the job's source and
            // info, plus the range's mute, frame and reverse flags.
            additions.AddRange(ClipEditing.Ranges(job).Select(c => new TrackSegment(
                job.Source, job.Info, c.Start, c.End, c.Muted, c.Frame, c.Reversed)));
        }
        if (additions.Count == 0) return;
        // The limit counts existing and new segments together: 190 on the track plus 15 new ones
        // is rejected as a whole, not partly added.
        if (trackSegments.Count + additions.Count > 200)
            throw new ArgumentException("主轨道最多 200 个片段，请分项目制作。");
        // The snapshot and offset are taken before the background work. Undo then restores the
        // track without these additions, and the cursor lands at the start of the first new
        // segment.
        var before = TrackState();
        var offset = TrackDuration;
        await WorkAsync(async token =>
        {
            // A failed filmstrip only logs a warning, and the segment is still added. Cancellation
            // propagates and stops the add before the track is touched.
            foreach (var new_job in originals.Where(j => j.Filmstrip is null))
            {
                try
                {
                    new_job.Filmstrip = await MediaAssets.FilmstripAsync(new_job.Info!, token);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex)
                {
                    Trace.TraceWarning("轨道缩略图生成失败：{0}", ex.Message);
                }
            }
            // This check comes after the thumbnails, so a cancel during the last one leaves no
            // undo entry and no new segments.
            token.ThrowIfCancellationRequested();
            trackUndo.Push(before);
            trackRedo.Clear();
            // The old count is the index of the first added segment, so that segment becomes the
            // selection.
            selectedClip = trackSegments.Count;
            trackSegments.AddRange(additions);
            editCursor = offset;
            trackWorkspaceActive = true;
            // InTrack is recomputed for every library job against all segments, not only the new
            // ones.
            foreach (var library in this.jobs) library.InTrack = trackSegments.Any(s => s.Source == library.Source);
            if (editorTabs is not null) editorTabs.SelectedIndex = 0;
            DrawTimeline();
            Refresh();
            await ShowTrackAtAsync(offset, false);
            status.Text = $"已加入主轨道 · {trackSegments.Count} 个片段 · 合计 {ClockText(TrackDuration)}";
        }, "处理当前工程");
    }

    /// <summary>
    /// Runs change on a copy of the segment list, so the live list is untouched if change or
    /// validation throws. Only after success is undo pushed, redo cleared and the list replaced.
    /// </summary>
    private void ApplyTrackEdit(Func<List<TrackSegment>, List<TrackSegment>> change)
    {
        if (!EditUnlocked) throw new ArgumentException("该批次已锁定，请新建批次再剪辑。");
        var before = TrackState();
        List<TrackSegment> updated;
        try
        {
            updated = change([.. trackSegments]);
            // Validation wraps the result in a throwaway job keyed to the first segment. An empty
            // result skips validation, so deleting the last segment is allowed.
            if (updated.Count > 0)
                TrackEditing.Validate(new TranscodeJob
                {
                    Source = updated[0].Source,
                    Info = updated[0].Info,
                    Segments = updated
                });
        }
        catch
        {
            // The split and move lambdas change selectedClip themselves, so a failure rolls
            // selection and cursor back to the snapshot.
            selectedClip = before.Selected;
            editCursor = before.Cursor;
            throw;
        }
        trackUndo.Push(before);
        trackRedo.Clear();
        trackSegments.Clear();
        trackSegments.AddRange(updated);
        trackWorkspaceActive = true;
        TrackEditsChanged();
    }

    /// <summary>
    /// Refreshes everything derived from the segment list; in composition mode it calls
    /// CompositionChanged instead. Selection is clamped to the last index (0 when empty) and the
    /// cursor to the track length. Example: deleting the final 3 s segment of a 10 s track pulls a
    /// cursor at 9 s back to 7 s.
    /// </summary>
    private void TrackEditsChanged()
    {
        if (composition is not null) { CompositionChanged(); return; }
        CancelTrackSeek();
        foreach (var job in jobs) job.InTrack = trackSegments.Any(s => s.Source == job.Source);
        selectedClip = Math.Clamp(selectedClip, 0, Math.Max(0, trackSegments.Count - 1));
        editCursor = Math.Clamp(editCursor, 0, TrackDuration);
        DrawTimeline();
        Refresh();
        // The preview reloads at the clamped cursor; an empty track clears it instead.
        if (trackSegments.Count > 0) SafeAsync(() => ShowTrackAtAsync(editCursor, false));
        else if (trackSegments.Count == 0) ClearPreview();
    }

    /// <summary>
    /// Splits the selected segment at the cursor into two segments that meet at one source point,
    /// then selects the right-hand part.
    /// </summary>
    private void SplitClip()
    {
        if (composition is not null) SplitCompositionClip();
        else if (trackSegments.Count == 0) SplitSourceClip();
        else ApplyTrackEdit(segments =>
        {
            var segment = segments[selectedClip];
            // The track cursor is converted to an offset inside the selected segment. Each part must be
            // longer than MinimumDuration. Example: a 5 s segment accepts cursors strictly between
            // the minimum and 5 s minus the minimum.
            var local = editCursor - segments.Take(selectedClip).Sum(s => s.Duration);
            if (local <= TrackEditing.MinimumDuration ||
                local >= segment.Duration - TrackEditing.MinimumDuration)
                throw new ArgumentException("分割点必须在片段内部，且前后至少 0.1 秒。");
            // Both halves keep all other fields. With Start 2 s and local 1.5 s, the left part
            // ends and the right part starts at source time 3.5 s.
            segments[selectedClip] = segment with { End = segment.Start + local };
            segments.Insert(selectedClip + 1, segment with { Start = segment.Start + local });
            selectedClip++;
            return segments;
        });
    }

    private void TrimClip(bool keepRight)
    {
        if (composition is not null) TrimCompositionClip(keepRight);
        else if (trackSegments.Count == 0) TrimSourceClip(keepRight);
        else ApplyTrackEdit(segments =>
        {
            var segment = segments[selectedClip];
            // This uses the same cursor-to-offset conversion and the same bounds as SplitClip.
            var local = editCursor - segments.Take(selectedClip).Sum(s => s.Duration);
            if (local <= TrackEditing.MinimumDuration ||
                local >= segment.Duration - TrackEditing.MinimumDuration)
                throw new ArgumentException("分割点必须在片段内部，且前后至少 0.1 秒。");
            // keepRight drops the part before the cursor by moving Start; otherwise End moves to
            // the cursor and the rest is dropped. The segment count stays the same, and
            // TrackEditsChanged clamps the cursor afterwards.
            segments[selectedClip] = keepRight
                ? segment with { Start = segment.Start + local }
                : segment with { End = segment.Start + local };
            return segments;
        });
    }

    /// <summary>
    /// When the track is empty, the source clip is deleted only while the track workspace is
    /// inactive, so an emptied track does not fall through to deleting source material.
    /// </summary>
    private void DeleteClip()
    {
        if (composition is not null)
        {
            if (SelectedCompositionClip is not null) DeleteCompositionClip();
        }
        else if (trackSegments.Count == 0) { if (!trackWorkspaceActive) DeleteSourceClip(); }
        else ApplyTrackEdit(segments =>
        {
            // Removing the last segment leaves selectedClip one past the end until
            // TrackEditsChanged clamps it.
            segments.RemoveAt(selectedClip);
            return segments;
        });
    }

    private void ToggleClipMute()
    {
        if (composition is not null)
            ChangeCompositionClip(c => c with { Muted = !c.Muted });
        else if (trackSegments.Count == 0) ToggleSourceClipMute();
        else ApplyTrackEdit(segments =>
        {
            var segment = segments[selectedClip];
            segments[selectedClip] = segment with { Muted = !segment.Muted };
            return segments;
        });
    }

    /// <summary>
    /// Swaps the selected segment with the segment at selectedClip + direction and moves the
    /// selection with it. A move off either end returns without an undo entry.
    /// </summary>
    private void MoveTrackClip(int direction)
    {
        if (composition is not null) MoveCompositionClip(direction);
        else if (trackSegments.Count == 0) return;
        else
        {
            var target = selectedClip + direction;
            if (target < 0 || target >= trackSegments.Count) return;
            ApplyTrackEdit(segments =>
            {
                (segments[target], segments[selectedClip]) = (segments[selectedClip], segments[target]);
                selectedClip = target;
                return segments;
            });
        }
    }

    /// <summary>
    /// Undo and redo share this path with the two stacks swapped. With no composition, both stacks
    /// empty and an empty track, it hands off to source-clip restore instead.
    /// </summary>
    private void RestoreEdit(bool redo)
    {
        if (composition is null && trackUndo.Count == 0 && trackRedo.Count == 0 &&
            trackSegments.Count == 0) { RestoreSourceEdit(redo); return; }
        if (!EditUnlocked) return;
        var from = redo ? trackRedo : trackUndo;
        var to = redo ? trackUndo : trackRedo;
        if (from.Count == 0) return;
        var state = from.Pop();
        // The current state goes onto the opposite stack first, including the library only when
        // the popped snapshot has one, so that a library change can be replayed in reverse. The
        // preview path is recorded so a later restore can reselect that job.
        to.Push(TrackState() with
        {
            Library = state.Library is null ? null : [.. jobs], Preview = previewPath
        });
        CancelTrackSeek();
        if (state.AspectRatio is not null) settings.AspectRatio = state.AspectRatio;
        composition = state.Composition?.Clone();
        compositionSelectedClip = state.CompositionClip;
        compositionSelectedTrack = state.CompositionTrack;
        if (state.Library is not null)
        {
            jobs.Clear();
            foreach (var item in state.Library) jobs.Add(item);
        }
        trackSegments.Clear();
        trackSegments.AddRange(state.Segments);
        selectedClip = state.Selected;
        editCursor = state.Cursor;
        trackWorkspaceActive = state.Active;
        TrackEditsChanged();
        // After a library snapshot restores a state with the track inactive, the preview goes back
        // to the job shown then, or to the first job if that one is gone.
        if (composition is null && state.Library is not null && !state.Active && jobs.Count > 0)
            SafeAsync(() => PreviewJobAsync(
                jobs.FirstOrDefault(j => j.Source == state.Preview) ?? jobs[0], false, false));
    }

    /// <summary>
    /// Resets track and composition state and both undo stacks. It drops the export batch, so the
    /// next export builds a new one. In diagnostic mode, a missing composition stays missing.
    /// </summary>
    private void ClearTrack()
    {
        CancelCompositionPreview();
        if (!diagnostic || composition is not null) composition = new CompositionProject();
        compositionSelectedClip = compositionSelectedTrack = null;
        CancelTrackSeek();
        trackSegments.Clear();
        trackUndo.Clear();
        trackRedo.Clear();
        trackBatch = null;
        trackPreviewActive = false;
        trackWorkspaceActive = false;
        foreach (var job in jobs) job.InTrack = false;
        // The result grid goes back to the library after showing a track batch.
        resultGrid.ItemsSource = jobs;
    }

    /// <summary>
    /// Shows the track at a time by previewing the source job of the segment there and seeking
    /// inside it. Calls that arrive during a switch only overwrite the pending seek, so the finally
    /// block replays just the latest one. The captured version lets this run give up after each
    /// await once trackPreviewVersion has changed.
    /// </summary>
    private async Task ShowTrackAtAsync(double time, bool playing)
    {
        if (trackSegments.Count == 0 || loggingOut || exiting) return;
        if (trackPreviewSwitching)
        {
            pendingTrackSeek = time;
            pendingTrackPlaying = playing;
            return;
        }
        var version = trackPreviewVersion;
        trackPreviewSwitching = true;
        try
        {
            time = Math.Clamp(time, 0, TrackDuration);
            var (index, local) = TrackEditing.At(trackSegments, time);
            var segment = trackSegments[index];
            // A segment whose source is no longer in the library is previewed through a temporary
            // job built from the segment.
            var representative = jobs.FirstOrDefault(j => j.Source == segment.Source) ??
                                 new TranscodeJob { Source = segment.Source, Info = segment.Info };
            await PreviewJobAsync(representative, false, true);
            // An await can let another switch, a logout or an exit happen. previewPath is also
            // checked so that a preview which loaded a different file does not take on track
            // state.
            if (version != trackPreviewVersion || loggingOut || exiting ||
                previewPath != segment.Source) return;
            await EnsureReverseModeAsync(segment);
            if (version != trackPreviewVersion || loggingOut || exiting ||
                previewPath != segment.Source) return;
            trackPreviewActive = true;
            trackPlayingIndex = index;
            editCursor = time;
            // The seek bar spans the whole track, not the single source; the 0.1 floor keeps its
            // range above zero.
            previewDuration = TrackDuration;
            seek.Maximum = Math.Max(.1, previewDuration);
            // For a player that is not ready yet, the offset is kept in pendingPosition and
            // flagged for restore; a ready player is seeked directly below.
            pendingPosition = local;
            restorePreviewPosition = !previewReady;
            // Per-clip mute overrides the preview mute for the current segment.
            media.IsMuted = previewUserMuted || segment.Muted;
            previewTitle.Text = "主轨道 · " + Path.GetFileName(segment.Source);
            previewPendingPlay = playing;
            if (playing && previewReady) StartPlayback();
            else
            {
                media.Pause();
                previewPlaying = false;
                play.Content = "▶";
            }
            if (previewReady)
            {
                SetSourcePosition(local);
                poster.Visibility = Visibility.Collapsed;
            }
            UpdatePreviewFrame();
            UpdateTimecode();
            UpdatePlayhead();
        }
        finally
        {
            // Only a run whose version is still current clears the switching flag and replays the
            // queued seek.
            if (version == trackPreviewVersion) trackPreviewSwitching = false;
            if (version == trackPreviewVersion && pendingTrackSeek is { } pending)
            {
                var resumePlaying = pendingTrackPlaying;
                pendingTrackSeek = null;
                // A queued request within 5 ms of the time just shown, with the same play state,
                // is dropped. For example, 12.003 after 12.000 is ignored.
                if (Math.Abs(pending - time) > .005 || resumePlaying != playing)
                    SafeAsync(() => ShowTrackAtAsync(pending, resumePlaying));
            }
        }
    }

    /// <summary>
    /// Exports the main track, or with createJob the job it makes (the composition), as a one-job
    /// batch; name heads the file, the progress and the outcome, folder the output folder.
    /// </summary>
    private async Task PrimaryTrackAsync(bool toolEntry, Func<TranscodeJob>? createJob = null, string folder = "轨道_", string name = "主轨道")
    {
        // A complete batch is already output, not a reason to re-export.
        if (!toolEntry && trackBatch is not null &&
            trackBatch.Jobs.All(j => j.Status == "已完成"))
        {
            Open(Path.GetDirectoryName(queuePath!));
            return;
        }
        // The options dialog can cancel the export. Account validation is skipped in diagnostic
        // mode, and logout or exit is checked again after it.
        if (!ChooseExportOptions(toolEntry) || loggingOut || exiting) return;
        if (!diagnostic) await AccountClient.ValidateAsync(default);
        if (loggingOut || exiting) return;
        // The batch is created once and then reused, so a repeated export resumes the same folder
        // and queue file.
        if (trackBatch is null)
        {
            var job = (createJob ?? CreateTrackJob)();
            var exportOptions = ReadOptions();
            // Timestamp alone can collide in a fast loop; break the tie.
            var output = Path.Combine(exportOptions.Output,
                folder + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
                Guid.NewGuid().ToString("N")[..6]);
            Directory.CreateDirectory(output);
            job.Output = Path.Combine(output, name + "成品.mp4");
            trackBatch = new TranscodeBatch { Options = exportOptions, Jobs = [job] };
            queuePath = Path.Combine(output, "转码任务.json");
            await JsonStore.SaveAsync(queuePath, trackBatch);
            Directory.CreateDirectory(TranscodeBatch.StateDirectory);
            // The queue path is written as the most recent batch file.
            await File.WriteAllTextAsync(TranscodeBatch.RecentFile, queuePath);
        }
        resultGrid.ItemsSource = trackBatch.Jobs;
        SelectPage(2);
        // A batch whose job is already finished only opens its folder.
        if (trackBatch.Jobs.All(j => j.Status == "已完成"))
        {
            Open(Path.GetDirectoryName(queuePath)!);
            return;
        }
        await WorkAsync(async token =>
        {
            await RunTranscodeWithUiAsync(trackBatch, queuePath!, name, token);
            status.Text = trackBatch.Jobs[0].Status == "已完成"
                ? name + "成品已完成，可播放或打开文件夹。"
                : name + "未完成：" + trackBatch.Jobs[0].Error;
        }, "处理当前工程");
    }

    /// <summary>
    /// Runs the batch through Transcoder and routes each progress report through UiLatestProgress
    /// into the status text, progress bar and progress window. An unfinished job after the run
    /// becomes an IOException.
    /// </summary>
    private async Task RunTranscodeWithUiAsync(
        TranscodeBatch work, string path, string label, CancellationToken token)
    {
        var clock = Stopwatch.StartNew();
        // −500 means no timed refresh has happened yet. The first update while a job runs
        // therefore refreshes at once, and file or stage changes cause no extra refresh until
        // then.
        long refreshedAt = -500;
        var previousFile = "";
        var previousStage = "";
        using var updates = new UiLatestProgress<TranscodeUiUpdate>(update =>
        {
            var changedFile = update.File != previousFile;
            var changedStage = update.Stage != previousStage;
            var now = clock.ElapsedMilliseconds;
            // Preserve ordered file/stage snapshots while throttling rapid
            // percentage updates; render the newest position at most twice/s.
            if ((changedFile || changedStage) && refreshedAt >= 0)
            {
                Refresh();
                previousFile = update.File;
                previousStage = update.Stage;
            }
            // The timed refresh happens only while some job is running. For example, updates at 0,
            // 200 and 600 ms refresh at 0 and 600.
            if (work.Jobs.Any(j => j.Status is not ("已就绪" or "已完成" or "未完成" or "已暂停")) &&
                (refreshedAt < 0 || now - refreshedAt >= 500L))
            {
                Refresh();
                refreshedAt = now;
                previousFile = update.File;
                previousStage = update.Stage;
            }
            var active = work.Jobs.FirstOrDefault(j => j.Status is not ("已就绪" or "已完成" or "未完成" or "已暂停"));
            var queued = work.Jobs.FirstOrDefault(j => j.Status == "已就绪");
            var stack = work.Jobs.FirstOrDefault()?.Composition is { Tracks.Count: > 1 } composition
                ? $"多层薄片叠加 · {composition.Tracks.Count} 层"
                : null;
            // Three forms: the running job with its percentage; otherwise the next queued job with
            // the finished count; otherwise an overall percentage. With 2 of 4 done and a value of
            // 0.4, the overall form shows 60%.
            status.Text = active is not null
                ? $"{label} · 正在保存《{active.Name}》 · {update.Value * 100:0}% · {update.Stage}" +
                    (stack is null ? "" : $" · {stack}")
                : queued is not null
                    ? $"{label} · 已完成 {work.Jobs.Count(j => j.Status == "已完成")}/{work.Jobs.Count}" +
                        $" · 下一项《{queued.Name}》 · {update.Stage}" +
                        (stack is null ? "" : $" · {stack}")
                    : $"{label} · {100d * (update.Completed + (update.Stage == "已完成" ? 0 : update.Value)) / work.Jobs.Count:0}% · {update.Stage}" +
                        (stack is null ? "" : $" · {stack}");
            // The bar and the progress window follow the finished jobs plus the running one's
            // share: 1 of 3 done and the next at half shows 50%. An empty batch shows 0.
            double? fraction = work.Jobs.Count == 0 ? null : Math.Min(work.Jobs.Count, update.Completed + (update.Stage == "已完成" ? 0 : update.Value)) / work.Jobs.Count;
            progress.Value = 100 * (fraction ?? 0);
            activeWorkProgress?.Report(status.Text, fraction, update.Completed, work.Jobs.Count);
        });
        try
        {
            // Each report counts the finished jobs at that moment.
            await new Transcoder().RunBatchAsync(
                work, path, (job, progress) =>
                    updates.Report(new TranscodeUiUpdate(job.File, job.Status, progress,
                        work.Jobs.Count(j => j.Status == "已完成"))), token);
            updates.Flush();
            // The message gives the saved count and the first unfinished file with its error.
            if (work.Jobs.Any(job => job.Status != "已完成"))
            {
                var saved = work.Jobs.Count(job => job.Status == "已完成");
                var failed = work.Jobs.FirstOrDefault(job => job.Status != "已完成");
                throw new IOException($"本批已保存 {saved}/{work.Jobs.Count} 条成品。" +
                    (failed is null ? "请检查任务状态。" : "未完成项 " + failed.File + "：" + failed.Error));
            }
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the grid is refreshed from the
            // final job states.
            updates.Clear();
            Refresh();
        }
    }

    /// <summary>
    /// Marker file holding the path of a project saved under the update root; it is read at
    /// startup.
    /// </summary>
    private static string UpdateResume => Path.Combine(UpdateService.Root, "resume-project.txt");

    // ===== Updates =====
    private async Task CheckUpdateAsync()
    {
        startupUpdate.Dismiss();
        updatePromptTimer.Stop();
        await ShowUpdateAsync(null, automatic: false);
    }

    /// <summary>
    /// Skipped in diagnostic mode. Steps run in order: read the last update outcome, reopen a saved
    /// project, then show the outcome, which replaces the resume message. A startup check follows
    /// when enabled.
    /// </summary>
    private async Task InitializeUpdatesAsync(bool checkRelease = true)
    {
        if (diagnostic) return;
        string? updateOutcome = null;
        try
        {
            updateOutcome = await IncrementalUpdate.ReadOutcomeAsync(UpdateService.Root);
        }
        catch (Exception ex)
        {
            Trace.TraceWarning("更新结果读取失败：{0}", ex);
        }
        if (File.Exists(UpdateResume))
        {
            try
            {
                var resumeFile = (await File.ReadAllTextAsync(UpdateResume)).Trim();
                // Only an existing file inside the update root is reopened. The marker is deleted
                // after the attempt unless reading throws, so it is normally tried once.
                if (File.Exists(resumeFile) && resumeFile.StartsWith(
                    UpdateService.Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    await ReadCompositionProjectAsync(resumeFile);
                    status.Text = "已恢复更新前保存的项目。";
                }
                File.Delete(UpdateResume);
            }
            catch (Exception ex)
            {
                status.Text = "更新前项目恢复未完成，可从更新目录手动打开：" + ex.Message;
            }
        }
        if (updateOutcome is not null)
        {
            status.Text = updateOutcome;
        }
        if (checkRelease)
        {
            var check = true;
            // If the preference cannot be read, the check still runs.
            try { check = (await GeneralPreferences.LoadAsync()).CheckUpdatesAtStartup; }
            catch (Exception ex) { Trace.TraceWarning("读取更新偏好失败：{0}", ex); }
            if (check) await CheckUpdateNoticeAsync();
        }
    }

    /// <summary>
    /// Checks once, then puts the version and notes on the update button and starts the timer that
    /// retries the prompt until the workspace is ready. Cancellation caused by closing the window
    /// is ignored; other errors are only logged.
    /// </summary>
    private async Task CheckUpdateNoticeAsync()
    {
        if (diagnostic) return;
        try
        {
            await startupUpdate.CheckOnceAsync(
                UpdateService.Current, UpdateService.CheckAsync, updateLifetime.Token);
            var available = startupUpdate.Pending;
            if (available is null) return;
            updateButton.Content = "更新 " + available.Version;
            updateButton.ToolTip = available.Notes;
            updatePromptTimer.Start();
            await TryShowStartupUpdateAsync();
        }
        catch (OperationCanceledException) when (updateLifetime.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Trace.TraceWarning("更新检查未完成：{0}", ex.Message);
        }
    }

    /// <summary>
    /// Runs right after a check and on each timer tick. The timer stops when the window is closing
    /// or a pending update has been taken. Errors from the update flow go to the status bar.
    /// </summary>
    private async Task TryShowStartupUpdateAsync()
    {
        if (exiting || loggingOut || closingStudio)
        {
            updatePromptTimer.Stop();
            return;
        }
        var pending = startupUpdate.TakeWhenReady(IsWorkspaceReadyForUpdate());
        if (pending is null) return;
        updatePromptTimer.Stop();
        try
        {
            await ShowUpdateAsync(pending, automatic: true);
        }
        catch (Exception ex)
        {
            status.Text = "更新未完成：" + StudioUserText.Reason(ex);
        }
    }

    /// <summary>
    /// Ready only when the window is visible and active (or the support assistant is), and not
    /// minimized. Editing, utility shutdowns, studio queue work, the beginner flow and the update
    /// flow must all be idle, and no owned window other than the assistant may be visible.
    /// </summary>
    private bool IsWorkspaceReadyForUpdate() =>
        IsVisible && (IsActive || supportAssistant?.IsActive == true) &&
        WindowState != WindowState.Minimized &&
        EditorOperationIdle && !UtilityWorkspacesStopping &&
        studioQueue.Completion.IsCompleted && !BeginnerRunning &&
        !updateFlowRunning && !OwnedWindows.OfType<Window>().Any(window =>
            window.IsVisible && window != supportAssistant);

    /// <summary>
    /// Connects the timer to the prompt. On close it stops the timer and cancels updateLifetime,
    /// which ends a running check.
    /// </summary>
    private void ConnectStartupUpdates()
    {
        updatePromptTimer.Tick += async (_, _) => await TryShowStartupUpdateAsync();
        Closed += (_, _) =>
        {
            updatePromptTimer.Stop();
            updateLifetime.Cancel();
        };
    }
}
