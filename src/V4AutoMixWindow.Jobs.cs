/*
 * Handles the task lifecycle for the auto-mix window: importing, reordering and removing episode
 * sources, restoring a saved task, running production, reviewing the report and exporting. Every
 * long step goes through RunBusyAsync, which switches to the progress page, links cancellation to
 * the window lifetime, streams progress into the log and then either moves to the page the caller
 * asked for or rethrows. The methods share the fields job, pageIndex and draftChanged and the
 * reportConfirmed checkbox. The report page and export are reachable only while HasReport holds
 * and draftChanged is false. Option changes pass through CommitOptionsAsync, which saves the
 * current job and then either updates its music in place or creates a new job from the same source
 * paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;
using NAudio.Wave;

namespace VideoWorkbench
{
    internal sealed partial class V4AutoMixWindow : Window
    {
        /// <summary>
        /// Replaces the current job with one built from the given paths, then rebinds the options,
        /// clears the draft flag and drops any report acknowledgement. The completed page of 0
        /// returns the user to preparation, because the new job has no report yet.
        /// </summary>
        private async Task ReplaceSourcesAsync(
            string[] files,
            V4AutoMixOptions options,
            string title,
            string message,
            string root = null,
            V4AutoMixRecipeSnapshot snapshot = null)
        {
            await RunBusyAsync(title, async (progress, token) =>
            {
                // The existing job is saved before the next line overwrites the field, so the
                // previous task stays on disk.
                if (job != null) await V4AutoMix.SaveAsync(job, token);
                job = await V4AutoMix.CreateAsync(
                    files,
                    options,
                    progress,
                    token,
                    root,
                    snapshot);
                BindOptions();
                draftChanged = false;
                InvalidateAcknowledgement();
                await RememberAsync(token);
            }, 0, message);
        }
        internal async Task LoadJobAsync(string file)
        {
            RequireIdle();
            await RunBusyAsync("恢复一键任务", async (progress, token) =>
            {
                if (job != null) await CommitOptionsAsync(ReadOptions(), progress, token);
                job = await V4AutoMix.LoadAsync(file, token);
                BindOptions();
                draftChanged = false;
                InvalidateAcknowledgement();
                await RememberAsync(token);
            }, null, "任务已恢复。已生成的报告会重新展示，请查看后确认导出。");
            // Reached only if loading did not throw. The restored task opens on the report page
            // only when both its candidate and report files still exist; otherwise it opens on
            // preparation.
            pageIndex = HasReport ? 2 : 0;
            Refresh();
        }
        internal async Task RunCurrentAsync(IV4ShortDramaAnalysisService service = null)
        {
            RequireIdle();
            if (job == null) throw new IOException("请先导入视频。");
            // Options are read once, before the busy state starts, and that same snapshot is
            // committed inside the operation.
            var options = ReadOptions();
            InvalidateAcknowledgement();
            StopPlayer();
            try
            {
            await RunBusyAsync("核对范围与预估费用", async (progress, token) =>
            {
                await CommitOptionsAsync(options, progress, token);
                var current = job!;
                // Account validation runs only inside this branch. A run that needs no cost
                // confirmation skips it, and diagnostic mode also skips the service check below.
                if (NeedsCostConfirmation(current))
                {
                    await ConfirmCostBeforeRunAsync(current, token);
                    if (!diagnostic && RequiresCloudAccount(current.Options))
                        await AccountClient.ValidateAsync(token);
                }
                if (!diagnostic) V5Delivery.EnsureServices(
                    current.Options,
                    token,
                    current.Session.NarrationRequested);
                await V4AutoMix.RunAsync(
                    current,
                    progress,
                    token,
                    service);
                await RememberAsync(token);
            }, 2, "完整成片与报告已准备。请先查看报告和视频，再确认导出。");
            }
            catch (CostConsentCancelledException)
            {
                pageIndex = 0;
                footerNotice.Text = "已取消费用确认，本次未调用 AI；素材和旧结果保留。";
                Refresh();
            }
        }
        /// <summary>
        /// Accepts pages 0 to 2 only. Page 1 needs a job, and page 2 needs a report on disk with no
        /// unsaved draft. Leaving page 2 stops playback.
        /// </summary>
        internal Task NavigateToAsync(int page)
        {
            RequireIdle();
            if (page is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(page));
            if (page == 1 && job == null) throw new IOException("请先导入视频。");
            // Preparation controls edit the saved report-free job. Returning
            // from a verified report must not leave older numbers attached to
            // a stopped worker or accidentally become the next export.
            if (page == 2 && (!HasReport || draftChanged)) throw new IOException("请先按当前设置完成一键制作和检测。");
            if (page != 2) StopPlayer();
            pageIndex = page;
            Refresh();
            return Task.CompletedTask;
        }
        internal void AcknowledgeReport(bool acknowledged)
        {
            // The box can be checked only while a current report exists and no draft edits are
            // pending. Every other case unchecks it, even if true was requested.
            reportConfirmed.IsChecked = acknowledged && HasReport && !draftChanged;
        }
        /// <summary>
        /// Exporting needs four things: the report page is showing, a report exists, no draft edits
        /// are pending, and the confirmation box is checked.
        /// </summary>
        internal async Task<string> ExportCurrentAsync(string directory)
        {
            RequireIdle();
            var current = job ?? throw new IOException("请先导入视频。");
            if (pageIndex != 2 || !HasReport || draftChanged
                || reportConfirmed.IsChecked != true)
                throw new IOException("请先查看本次导出报告，并勾选确认后导出。");
            // The lambda assigns the path because RunBusyAsync returns no value. Any failure is
            // rethrown, so this method never returns the empty initial value after a failed
            // export.
            var result = "";
            await RunBusyAsync("保存已检测成片", async (progress, token) =>
            {
                StopPlayer();
                result = await V4AutoMix.ExportAsync(current, directory, progress, token);
                await RememberAsync(token);
            }, 2, "成片已导出，报告中的实际结果与局限已保留。");
            return result;
        }

        private async Task PickVideosAsync()
        {
            RequireIdle();
            var dialog = new OpenFileDialog
            {
                Title = "选择同一部短剧的1至10集，导入后可调整集序",
                Filter = "视频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.ts;*.m4v|所有文件|*.*",
                Multiselect = true
            };
            if (dialog.ShowDialog(this) == true)
                await ImportPaths(dialog.FileNames);
        }
        /// <summary>
        /// Collects the Ids of the selected rows and keeps the paths of the other sources in
        /// episode-number order. For example, with episodes 1, 2 and 3 and episode 2 selected, the
        /// paths of 1 and 3 remain.
        /// </summary>
        private async Task RemoveSelectedAsync()
        {
            RequireIdle();
            if (job == null) return;
            var removed = sourceGrid.SelectedItems.Cast<SourceRow>().Select(value => value.Value.Id).ToHashSet();
            if (removed.Count == 0) throw new IOException("请选择要移除的视频。");
            var remaining = job.Session.Sources
                .Where(value => !removed.Contains(value.Id))
                .OrderBy(value => value.Number)
                .Select(value => value.Info.Path)
                .ToArray();
            // Removing every episode falls through to a fresh workspace instead of creating an
            // empty job.
            if (remaining.Length == 0)
            {
                await NewAsync();
                return;
            }
            var options = ReadOptions();
            // Asks for episode confirmation only when several episodes remain and the current
            // options have not already confirmed them. Declining leaves the job unchanged.
            if (remaining.Length > 1
                && options.EpisodesConfirmed != true
                && !ConfirmEpisodeSources(remaining, null))
                return;
            // A single remaining episode stores false, and two or more store true.
            options.EpisodesConfirmed = remaining.Length > 1;
            // The recipe snapshot is passed on so the new job keeps the previous recipe. The old
            // task is saved inside ReplaceSourcesAsync.
            await ReplaceSourcesAsync(
                remaining,
                options,
                "更新分集列表",
                "分集列表已更新。上一份任务、原片和成片保留。",
                snapshot: job.RecipeSnapshot);
        }
        private Task MoveSelectedSourceAsync(int direction)
        {
            RequireIdle();
            if (job == null || sourceGrid.SelectedItems.Count != 1
                || sourceGrid.SelectedItem is not SourceRow selected)
                throw new IOException("请只选中一集，再点击上移或下移。");
            // This ordering matches the one MoveSourceAsync builds, so the index found here points
            // to the same source there. If the Id is not found, FindIndex gives -1, and
            // ReorderSources rejects that.
            var relations = job.Session.Sources
                .OrderBy(source => source.Number)
                .ToArray();
            var selectedIndex = Array.FindIndex(
                relations,
                source => source.Id == selected.Value.Id);
            return MoveSourceAsync(selectedIndex, direction);
        }

        internal async Task MoveSourceAsync(
            int index,
            int direction,
            bool? confirmedEpisodes = null)
        {
            RequireIdle();
            if (job == null) throw new IOException("请先导入分集。");
            var ordered = job.Session.Sources.OrderBy(source => source.Number).ToArray();
            var files = ReorderSources(
                ordered.Select(source => source.Info.Path).ToArray(),
                index,
                direction);
            // Moving the first episode up or the last one down returns an unchanged copy. That
            // case is detected here and creates no new job.
            if (files.SequenceEqual(ordered.Select(source => source.Info.Path)))
            {
                footerNotice.Text = "这一集已在列表边界，无需移动。";
                return;
            }
            var options = ReadOptions();
            // The same confirmation rule as for removal. The optional confirmedEpisodes value is
            // forwarded to ConfirmEpisodeSources.
            if (files.Length > 1 && !options.EpisodesConfirmed.GetValueOrDefault()
                && !ConfirmEpisodeSources(files, confirmedEpisodes))
                return;
            options.EpisodesConfirmed = files.Length > 1;
            // The path is captured from the old ordering before the job is replaced, because the
            // row objects are rebuilt by the Refresh that RunBusyAsync performs.
            var selectedPath = ordered[index].Info.Path;
            await ReplaceSourcesAsync(
                files,
                options,
                "调整分集顺序",
                "集序已调整并保存为新任务。原分析、成片和报告保留；再次制作可能产生分析与配音费用。",
                snapshot: job.RecipeSnapshot);
            // Selection is restored by a case-insensitive path match. Single requires exactly one
            // row to match, and this line is skipped if the replacement threw.
            sourceGrid.SelectedItem = sourceGrid.Items.Cast<SourceRow>()
                .Single(source => string.Equals(
                    source.Value.Info.Path,
                    selectedPath,
                    StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Swaps the entry at index with its neighbour in a copy, leaving the input untouched. For
        /// [A,B,C], index 1 with direction -1 gives [B,A,C], while index 2 with direction 1 targets
        /// 3, which is out of range, so an unchanged copy is returned.
        /// </summary>
        private static string[] ReorderSources(
            IReadOnlyList<string> files,
            int index,
            int direction)
        {
            // Only steps of -1 or 1 and indexes inside the list are accepted.
            if (index < 0 || index >= files.Count || direction is not (-1 or 1))
                throw new IOException("集序移动参数无效，请重新选择一集。");
            var target = index + direction;
            var result = files.ToArray();
            if (target >= 0 && target < result.Length)
                (result[index], result[target]) = (result[target], result[index]);
            return result;
        }
        private async Task PickTaskAsync()
        {
            RequireIdle();
            var dialog = new OpenFileDialog
            {
                Title = "打开一键混剪任务",
                Filter = "一键混剪任务|*.v4auto|所有文件|*.*"
            };
            if (dialog.ShowDialog(this) == true)
                await LoadJobAsync(dialog.FileName);
        }

        /// <summary>
        /// SaveCurrentAsync runs its own busy operation. If it throws, the workspace is not cleared
        /// and the previous job remains open.
        /// </summary>
        private async Task NewAsync()
        {
            RequireIdle();
            // Clearing the visible project must not discard the previous
            // proof. Persist first, then present a fresh editable workspace.
            if (job != null) await SaveCurrentAsync();
            StopPlayer();
            job = null;
            draftChanged = false;
            InvalidateAcknowledgement();
            pageIndex = 0;
            progressLog.Items.Clear();
            BindOptions();
            footerNotice.Text = "新任务已准备，上一份任务和结果保留。";
            Refresh();
        }
        private async Task SaveCurrentAsync()
        {
            RequireIdle();
            if (job == null) throw new IOException("还没有视频任务，请先导入视频。");
            var options = ReadOptions();
            // The return page is decided before committing. Differing options may create a
            // report-free job, so the user returns to preparation. For example, editing the target
            // length while on page 2 lands on page 0 after saving.
            var returnPage = OptionsMatch(job.Options, options) ? pageIndex : 0;
            await RunBusyAsync("保存一键任务", async (progress, token) =>
            {
                await CommitOptionsAsync(options, progress, token);
                await RememberAsync(token);
            }, returnPage, "任务已保存，可用“打开任务”恢复。");
        }
        /// <summary>
        /// Always saves the current job first. When the options differ, a narration job whose only
        /// change is a non-null music selection is updated in place. Any other change creates a new
        /// job from the same source paths, with no root or recipe snapshot.
        /// </summary>
        private async Task CommitOptionsAsync(
            V4AutoMixOptions options,
            Action<string> progress,
            CancellationToken token)
        {
            var current = job ?? throw new IOException("请先导入视频。");
            await V4AutoMix.SaveAsync(current, token);
            if (!OptionsMatch(current.Options, options))
            {
                // This branch needs a narration request, a matching core option set and a music
                // value. A cleared music selection therefore takes the new-job path below.
                if (current.Session.NarrationRequested
                    && OptionsCoreMatch(current.Options, options)
                    && options.Music != null)
                {
                    await V4AutoMix.UpdateMusicAsync(current, options.Music, progress, token);
                    BindOptions();
                    InvalidateAcknowledgement();
                    draftChanged = false;
                    return;
                }
                // Source analysis, music and copywriting are baked into one
                // delivery task. Changing the recipe therefore forks from the
                // saved sources and leaves the previous report/video intact
                // for accountable review.
                progress("更改方案会创建新任务，分析与配音可能重新计费；上一份结果保留。");
                job = await V4AutoMix.CreateAsync(
                    current.Session.Sources
                        .Select(value => value.Info.Path)
                        .ToArray(),
                    options,
                    progress,
                    token);
                BindOptions();
                InvalidateAcknowledgement();
            }
            // Reached when the options match or a new job was created. Both paths leave no pending
            // draft.
            draftChanged = false;
        }

        /// <summary>
        /// Full equality is the core options plus the music selection fingerprint. When the core
        /// matches but this fails, only the music differs, which is the case CommitOptionsAsync can
        /// update in place.
        /// </summary>
        private static bool OptionsMatch(V4AutoMixOptions left, V4AutoMixOptions right)
        {
            return OptionsCoreMatch(left, right)
                && V4AutoMixMusic.SelectionFingerprint(left.Music)
                    == V4AutoMixMusic.SelectionFingerprint(right.Music);
        }

        /// <summary>
        /// Nested option objects are compared through their hash or fingerprint helpers, not by
        /// reference.
        /// </summary>
        private static bool OptionsCoreMatch(
            V4AutoMixOptions left,
            V4AutoMixOptions right)
        {
            return V5Delivery.Hash(left.AudioFinish)
                == V5Delivery.Hash(right.AudioFinish)
                && left.SpeechProvider == right.SpeechProvider
                && V5TransitionNarration.OptionsHash(left.NarrationOptions)
                    == V5TransitionNarration.OptionsHash(right.NarrationOptions)
                && left.UseServerDefaults == right.UseServerDefaults
                && (left.UseServerDefaults
                    || left.TargetSeconds.Equals(right.TargetSeconds))
                && left.OutputAspect == right.OutputAspect
                && left.AudioMode == right.AudioMode
                && left.VisualMode == right.VisualMode
                && left.TransitionMode == right.TransitionMode
                && left.MixStrategy == right.MixStrategy
                && left.EpisodesConfirmed == right.EpisodesConfirmed
                && left.UseCloudAnalysis == right.UseCloudAnalysis
                && left.RecognizeDialogue == right.RecognizeDialogue
                && V4OriginalSound.SelectionFingerprint(left.OriginalSound)
                    == V4OriginalSound.SelectionFingerprint(right.OriginalSound)
                && V5Delivery.Hash(left.Delivery)
                    == V5Delivery.Hash(right.Delivery)
                && V5MixEnhancements.Hash(left.Enhancements)
                    == V5MixEnhancements.Hash(right.Enhancements);
        }
        /// <summary>
        /// True when any listed feature needs the cloud account. Cloud analysis counts only for
        /// strategies other than "random".
        /// </summary>
        private static bool RequiresCloudAccount(V4AutoMixOptions options)
            => options.Music?.Source == "ai"
                || options.AudioMode == "narration"
                || options.RecognizeDialogue
                || (options.MixStrategy != "random" && options.UseCloudAnalysis)
                || options.Enhancements?.NeedsSemantic == true;

        /// <summary>
        /// The primary button runs production from the preparation and progress pages and exports
        /// from the report page.
        /// </summary>
        private Task PrimaryAsync()
        {
            if (pageIndex != 2) return RunCurrentAsync();
            return PickExportAsync();
        }

        private async Task PickExportAsync()
        {
            RequireIdle();
            var dialog = new OpenFolderDialog
            {
                Title = "选择成片与导出报告的保存目录"
            };
            if (dialog.ShowDialog(this) == true)
                await ExportCurrentAsync(dialog.FolderName);
        }

        /// <summary>
        /// Cancelling the token only asks the running operation to stop. The paused state is
        /// written later by RunBusyAsync when the OperationCanceledException arrives. With nothing
        /// running, only the texts change.
        /// </summary>
        private Task PauseAsync()
        {
            running?.Cancel();
            currentProgress.Text = "正在暂停，请等待当前操作安全结束";
            progressHint.Text = "已经保存的素材、云端答复和成片会保留；云端在途任务不会被假装取消。";
            return Task.CompletedTask;
        }

        /// <summary>
        /// Runs one operation at a time, with a token linked to the window lifetime so that closing
        /// also cancels the work. It reports progress through a latest-value reporter, restores the
        /// UI in every outcome, and rethrows failures after writing their reason.
        /// </summary>
        private async Task RunBusyAsync(
            string title,
            Func<Action<string>, CancellationToken, Task> action,
            int? completedPage,
            string completed)
        {
            // Refuses to start a second operation while one is already busy.
            if (Busy) throw new IOException("当前操作仍在进行，请等待或暂停。");
            // Once the user commits to work, no later text-field edit may
            // leave an older quote armed to start a duplicate paid request.
            CancelCostPreview();
            using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            using var updates = new UiLatestProgress<string>(message =>
            {
                currentProgress.Text = message;
                footerNotice.Text = message;
                AppendProgress(message);
            });
            try
            {
                // Published here so that PauseAsync can cancel this run. It is reset to null in
                // the finally block.
                running = cancellation;
                pageIndex = 1;
                currentProgress.Text = title;
                progressHint.Text = "处理过程不会自动导出。完成后会先展示完整成片与检测报告。";
                clock.Restart();
                clockTimer.Start();
                elapsed.Text = "本次已用时 00:00:00";
                AppendProgress(title);
                Refresh();
                // The task is kept in the operation field before it is awaited, so other code can
                // observe it.
                operation = action(updates.Report, cancellation.Token);
                await operation;
                // In each outcome, the pending progress is flushed before the final status text is
                // written.
                updates.Flush();
                currentProgress.Text = completed;
                footerNotice.Text = completed;
                AppendProgress(completed);
                // A null completed page leaves the window on the progress page, so the caller
                // decides where to go.
                if (completedPage.HasValue) pageIndex = completedPage.Value;
                // The tray notice is shown only when the window is hidden and no tray exit is
                // under way.
                if (!IsVisible && !trayExitRequested)
                    NotifyTray("处理已完成", completed);
            }
            catch (OperationCanceledException)
            {
                updates.Flush();
                currentProgress.Text = "已暂停";
                footerNotice.Text = "已暂停，已保存的结果保留。点击“继续制作并检测”恢复。";
                progressHint.Text = "对状态不明的云端请求会先核对已保存答复，避免盲目重复提交。";
                AppendProgress(footerNotice.Text);
                throw;
            }
            catch (Exception ex)
            {
                updates.Flush();
                currentProgress.Text = "当前步骤尚未完成";
                footerNotice.Text = StudioUserText.Reason(ex);
                progressHint.Text = footerNotice.Text;
                AppendProgress(footerNotice.Text);
                throw;
            }
            finally
            {
                // The reporter, the clock and the timer are stopped, and the cost estimate is
                // rescheduled, whether the operation succeeded, paused or failed.
                updates.Clear();
                clock.Stop();
                clockTimer.Stop();
                running = null;
                Refresh();
                ScheduleCostEstimate();
                // A close requested during the operation is posted through the dispatcher, so it
                // runs after this method has finished unwinding.
                if (closeRequested && !closingAfterSave)
                    Dispatcher.BeginInvoke(new Action(Close));
            }
        }

        private void AppendProgress(string message)
        {
            // The timestamp uses the invariant culture, so its format does not depend on the
            // system locale.
            var line = Copy(
                $"{DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture)}  {message}",
                12,
                "#687794",
                false);
            // The width follows the window size but never drops below 650.
            line.MaxWidth = Math.Max(650, ActualWidth - 150);
            progressLog.Items.Add(line);
            while (progressLog.Items.Count > 120) progressLog.Items.RemoveAt(0);
            progressLog.ScrollIntoView(line);
        }

        /// <summary>
        /// Holding a report in memory is not enough: the candidate video and the report file must
        /// both still exist on disk. Deleting either one hides the report page and blocks export.
        /// </summary>
        private bool HasReport
            => job?.Report != null && !string.IsNullOrWhiteSpace(job.CandidatePath)
                && File.Exists(job.CandidatePath)
                && !string.IsNullOrWhiteSpace(job.ReportPath)
                && File.Exists(job.ReportPath);

        private void Refresh()
        {
            // Exactly one page, the one at pageIndex, stays visible.
            for (var i = 0; i < pages.Count; i++)
                pages[i].Visibility = i == pageIndex ? Visibility.Visible : Visibility.Collapsed;
            currentTask.Text = job == null
                ? "短剧混剪工作台"
                : "短剧混剪 · " + job.Session.Sources.Count.ToString(CultureInfo.InvariantCulture) + " 集素材";
            currentTask.ToolTip = job?.FileName ?? "新的一键混剪任务";
            // Rows are rebuilt in episode-number order on every refresh, which replaces any
            // current selection. With no job, the grid has no items source.
            sourceGrid.ItemsSource = job?.Session.Sources
                .OrderBy(value => value.Number)
                .Select(value => new SourceRow(value))
                .ToArray();
            // With no job the count is null, the comparison is false, and the empty placeholder
            // shows.
            emptySources.Visibility = job?.Session.Sources.Count > 0
                ? Visibility.Collapsed
                : Visibility.Visible;
            sourceGrid.Visibility = emptySources.Visibility == Visibility.Visible
                ? Visibility.Collapsed
                : Visibility.Visible;
            importSummary.Text = job == null
                ? "导入1至10集同一部短剧。按列表集序混剪，原片保留。"
                : $"已导入 {job.Session.Sources.Count} 集 · 共 {job.Session.Sources.Sum(value => value.Info.Duration):0.##} 秒";
            // The report is bound only when the report page is current and its files exist.
            if (pageIndex == 2 && HasReport) BindReport();
            RefreshChrome();
            RefreshRecognitionFailureEntry();
        }
    }
}
