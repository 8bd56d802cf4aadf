/*
 * Drives the result stage of the drama mix dialog. It runs production for every plan, previews or
 * exports one plan, loads a plan's result for caption review, resolves analysis submissions left
 * unconfirmed, and hands the finished result back through Result. Production work goes through
 * RunOperationAsync, which supplies a cancellation token, and progress is reported through
 * progressUpdates; each production action calls DramaMixProduction.PrepareAsync before its own
 * job. The window handlers control access: Loaded enables Body after ReloadAsync, Closing blocks
 * the close until the task is saved, and Closed cancels uiLifetime and stops both players.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;
using Microsoft.Win32;
using WpfPointConverter = System.Windows.Point;

namespace VideoWorkbench;

/// <summary>短剧混剪。</summary>
sealed partial class DramaMixDialog : UtilityDialog
{
    private Task PickFolderAsync(string key, string title)
    {
        var d = new OpenFolderDialog { Title = title };
        // If the picker is cancelled, the path box keeps its old text.
        if (d.ShowDialog(DialogOwner) == true) paths[key].Text = d.FolderName;
        return Task.CompletedTask;
    }

    private async Task StartAsync()
    {
        RequireWindowIdle();

        // Plan ids are captured before the operation starts, so plans added during the run are not
        // included.
        var ids = session.Plans.Select(plan => plan.Id).ToArray();
        if (ids.Length == 0) throw new IOException("先建立方案。");

        // This stays false unless both PrepareAsync and RunAsync return inside the delegate, so
        // the summary below is written only after a full pass.
        var ended = false;

        await RunOperationAsync(async token =>
        {
            await DramaMixProduction.PrepareAsync(session, ids, Folder, progressUpdates.Report, token);
            await DramaMixProduction.RunAsync(session, ids, Folder, progressUpdates.Report, token);
            ended = true;
        }, true);

        ShowCompletedStep(5, 2);

        // Completion is counted after the run. For example, with 3 plans of which 2 reach "已完成",
        // the second message reports 2 finished and 1 outstanding.
        var completed = session.Plans.Count(plan => plan.State == "已完成");

        if (ended)
        {
            Message.Text = (completed == session.Plans.Count
            ? $"现有方案视频已完成 {completed} 份，请播放检查画面、原声与字幕。"
            : $"现有方案已完成 {completed} 份，{session.Plans.Count - completed} 份尚未完成，请查看各项原因。")
                + (CurrentAnalysisOutstanding() ? "\n" + AnalysisSummary() : "");
        }

        return;
    }

    /// <summary>将当前方案结果载入独立校对，避免显示旧字幕。</summary>
    private async Task LoadSelectedDocumentAsync()
    {
        // Every call increments the version. A slower earlier load that finishes after a newer one
        // has started sees a mismatch and drops its result.
        var version = Interlocked.Increment(ref selectionVersion);
        var plan = editingPlan;

        // Clearing everything first means the grid never shows captions from the previously
        // selected plan while the new one loads.
        selectedDocument = null;
        loadedPlan = null;
        reviewFingerprint = string.Empty;
        captionGrid.ItemsSource = null;

        // With no plan, no project file, or the window shutting down, the grid stays empty and the
        // loading flag is cleared immediately.
        if (plan == null || !File.Exists(plan.ProjectFile) || uiLifetime.IsCancellationRequested)
        {
            loadingResult = false;
            UpdateStatus();
            return;
        }

        loadingResult = true;
        UpdateStatus();

        try
        {
            var document = await DramaMixProduction.ReadResultAsync(session, plan, uiLifetime.Token);

            // Both the selection and the window may have changed while the read was awaited.
            if (version != selectionVersion || uiLifetime.IsCancellationRequested) return;

            selectedDocument = document;
            loadedPlan = plan;
            // Stores a serialized snapshot of the document as it was loaded.
            reviewFingerprint = JsonSerializer.Serialize(document, JsonStore.Options);

            captionGrid.ItemsSource = document.Project.Captions.Cues
                .Select(cue => new SmartMixCaptionRow { Cue = cue })
                .ToList();
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            // Only the latest selection reports its error, so a stale failure cannot overwrite the
            // message for the current plan.
            if (version == selectionVersion) Message.Text = StudioUserText.Reason(ex);
            return;
        }
        finally
        {
            // Only the newest call clears loadingResult, so an outdated call cannot report loading
            // as finished while a newer read is still running.
            if (version == selectionVersion)
            {
                loadingResult = false;
                UpdateStatus();
            }
        }
    }

    private async Task PreviewResultAsync()
    {
        var id = SelectedPlan().Id;

        string? file = null;
        await RunOperationAsync(async token =>
        {
            // The plan is looked up again by id inside the operation. First throws if that plan no
            // longer exists.
            var plan = session.Plans.First(item => item.Id == id);
            await DramaMixProduction.PrepareAsync(session, [id], Folder, progressUpdates.Report, token);
            // Preview covers at most the first 5 s of the plan.
            file = await DramaMixProduction.PreviewJobAsync(session, plan, Folder, 0, Math.Min(5d, plan.Seconds), progressUpdates.Report, token);
        }, false);

        // file stays null if the operation did not reach PreviewJobAsync's result.
        if (file != null && !uiLifetime.IsCancellationRequested)
        {
            ShowCompletedStep(5, 2);
            await resultPlayback.ShowAsync(file, uiLifetime.Token);
            Message.Text = "正在预览当前方案，请检查完整句子、原声与字幕。";
            return;
        }
        return;
    }

    private async Task SaveReviewAsync()
    {
        // The loaded document must belong to the plan currently being edited. Otherwise the review
        // would be saved against the wrong plan.
        if (selectedDocument == null || loadedPlan?.Id != editingPlan?.Id) throw new IOException("先准备并选择一个方案。");
        // The review is saved before the task, so the task save includes the edited captions.
        await SaveLoadedReviewAsync();
        await SaveTaskCoreAsync(false);
        Message.Text = "该方案字幕校对已保存。需重新制作，旧视频和草稿保留。";
        return;
    }

    private async Task ExportDraftAsync()
    {
        var id = SelectedPlan().Id;

        string? folder = null;
        await RunOperationAsync(async token =>
        {
            await DramaMixProduction.PrepareAsync(session, [id], Folder, progressUpdates.Report, token);
            folder = await DramaMixProduction.ExportDraftAsync(session, session.Plans.First(plan => plan.Id == id), Folder, progressUpdates.Report, token);
        }, false);

        if (folder != null) Message.Text = "草稿已保存，可以打开草稿位置，再到剪映继续编辑。无需先制作视频。";
        return;
    }

    private async Task JoinAsync()
    {
        RequireWindowIdle();

        // The id is taken before the saves below run.
        var id = SelectedPlan().Id;

        // joining and a disabled Body block other actions during the join. The finally block
        // restores them unless the window is shutting down.
        joining = true;
        Body.IsEnabled = false;
        UpdateStatus();

        try
        {
            // Every pending edit is saved before the result is read, so the returned document
            // reflects the latest captions and sentences.
            ReadOptions();
            await SaveCurrentEpisodeAsync();
            await SaveSentenceEditsAsync();
            await SaveLoadedReviewAsync();
            await SaveTaskCoreAsync(false);

            // Single throws if the id is missing or appears more than once.
            var plan = session.Plans.Single(plan => plan.Id == id);
            if (!File.Exists(plan.ProjectFile)) throw new IOException("先准备所选方案，再加入轨道。");

            var document = await DramaMixProduction.ReadResultAsync(session, plan, uiLifetime.Token);

            Result = document.Clone();
            // This is set before DialogResult closes the window, so Dialog_Closing returns at once
            // instead of saving a second time.
            closingSaved = true;
            DialogResult = true;

            return;
        }
        finally
        {
            joining = false;
            if (!uiLifetime.IsCancellationRequested)
            {
                Body.IsEnabled = true;
                UpdateStatus();
            }
        }
    }

    private async Task ConfirmSubmissionsAsync()
    {
        ReadOptions();
        await SaveCurrentEpisodeAsync();
        await SaveSentenceEditsAsync();

        await SaveTaskCoreAsync(false);

        // Collects every stage, across all analyses, that is in one of the three unconfirmed
        // states. HasResponse is true when a non-blank raw response was kept.
        var pending = session.Analyses
            .SelectMany(job => job.Stages
                .Where(stage => stage.State is "待核对提交" or "提交中" or "需核对结果")
                .Select(stage => new PendingStage(job.Id, stage.Id, $"{job.Options.Purpose} · {StageLabel(job, stage)}", stage.Error, !string.IsNullOrWhiteSpace(stage.RawResponse))))
            .ToArray();

        if (pending.Length == 0)
        {
            Message.Text = "没有需要核对的剧情分析提交。";
            return;
        }

        var dialog = new StudioDialog("核对提交", "分析可能已经处理或计费。本机保留答复时，可先核对答复，这一步不会重新提交；没有答复时，请先在服务平台核对结果与费用，再决定是否重试。成功分析和已有方案会保留。")
        {
            Owner = DialogOwner,
            Width = 720,
            Height = 650,
        };

        var list = new ListBox
        {
            ItemsSource = pending,
            DisplayMemberPath = nameof(PendingStage.Name),
            Height = 150,
            SelectedIndex = 0,
            Style = (Style)Resources["DramaMixPendingList"],
            ItemContainerStyle = (Style)Resources["DramaMixPendingItem"]
        };

        // Reading pending[0] is valid here because the empty case has already returned.
        var detail = Help(pending[0].Error);

        var responseHint = Help("");

        var confirmed = new CheckBox
        {
            Content = "已在服务平台核对，知道重新分析可能计费",
            Margin = new Thickness(0, 14, 0, 14)
        };
        dialog.Body.Children.Add(list);
        dialog.Body.Children.Add(detail);
        dialog.Body.Children.Add(responseHint);
        dialog.Body.Children.Add(confirmed);

        PendingStage? selected = null;
        var recoverResponse = false;

        dialog.Command("取消", () => { dialog.DialogResult = false; return Task.CompletedTask; });

        var recover = dialog.Command("核对答复", () =>
        {
            selected = list.SelectedItem as PendingStage;
            recoverResponse = true;
            dialog.DialogResult = true; return Task.CompletedTask;
        }, false);

        // Retry is refused until the confirmation box is ticked. The exception keeps the dialog
        // open.
        dialog.Command("允许重试", () =>
        {
            if (confirmed.IsChecked != true) throw new IOException("先在服务平台核对，并勾选本次确认。");
            selected = list.SelectedItem as PendingStage;
            dialog.DialogResult = true; return Task.CompletedTask;
        }, true);

        void ShowSelection()
        {
            var item = list.SelectedItem as PendingStage;

            detail.Text = item?.Error ?? "";
            responseHint.Text = item?.HasResponse == true
                ? "本机已保留服务返回的答复。核对答复不会再次提交；能够采用时直接保存，不能采用时仍需要校对后重试。"
                : "";
            // Recovery is offered only for stages with a stored response. ShowSelection runs once
            // below so the initial selection sets this too.
            recover.IsEnabled = item?.HasResponse == true;
        }

        list.SelectionChanged += (_, _) => ShowSelection();

        ShowSelection();

        // Cancelling the dialog, or having no selected item, leaves all stages untouched.
        if (dialog.ShowDialog() != true || selected == null) return;

        if (recoverResponse)
        {
            await RunOperationAsync(
                token => DramaMixProduction.RecoverCapturedResponseAsync(session, selected.RecommendationId, selected.StageId, Folder, token),
                false);

            // The stage is read again after recovery. Only the state "已完成" counts as adopted; any
            // other state raises an error and nothing is resubmitted.
            var stage = session.Analyses.Single(job => job.Id == selected.RecommendationId)
                .Stages.Single(item => item.Id == selected.StageId);

            if (stage.State != "已完成")
                throw new IOException("保存的答复尚不能采用，请核对提示和服务结果；不会自动重新提交。");

            Message.Text = "已核对本机保存的答复，没有再次提交分析。请回看依据；需要继续时，再主动点击分析剧情。";
            return;
        }

        // The retry path calls the production layer directly with the window's lifetime token, not
        // through RunOperationAsync.
        await DramaMixProduction.ResumeUnconfirmedAsync(session, selected.RecommendationId, selected.StageId, Folder, uiLifetime.Token);

        Message.Text = "所选分析已允许重试。其余提交仍需核对，成功方案不会重做。";
        return;
    }

    private Task OpenAsync(string? file)
    {
        // && binds tighter than ||. The method fails when the path is blank, or when it names
        // neither an existing file nor an existing folder.
        if (string.IsNullOrWhiteSpace(file) || !File.Exists(file) && !Directory.Exists(file))
            throw new IOException("这份结果还没有保存，请先制作或导出。");

        // Shell execution opens a file with its associated program and a folder in the file
        // browser.
        Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });

        return Task.CompletedTask;
    }

    private void Pages_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the pages, so only changes raised by
        // pages itself are handled.
        if (!ReferenceEquals(e.Source, pages)) return;
        // Page 1 uses the sentence player and page 2 the result player. Leaving a page stops its
        // player.
        if (pages.SelectedIndex != 1) sentencePlayback.Stop();
        if (pages.SelectedIndex != 2) resultPlayback.Stop();
        UpdateStatus();
    }

    /// <summary>
    /// Because this handler is async void, exceptions are caught here. On failure ready stays false
    /// and Body stays disabled.
    /// </summary>
    private async void Dialog_Loaded(object? sender, RoutedEventArgs? e)
    {
        try
        {
            await ReloadAsync();
            if (!uiLifetime.IsCancellationRequested)
            {
                ready = true;
                Body.IsEnabled = true;
                UpdateStatus();
            }
        }
        catch (Exception ex)
        {
            Message.Text = StudioUserText.Reason(ex);
        }
    }

    private async void Dialog_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (closingSaved || Busy) return;
        // Before loading finishes there is nothing to save, so the close is allowed.
        if (!ready)
        {
            closingSaved = true;
            return;
        }
        // The close is cancelled first because it cannot wait for the async save. After a
        // successful save, Close is called again.
        e.Cancel = true;
        if (holding || operating || joining || loadingResult)
        {
            Message.Text = "正在保存或读取当前方案，请稍候再关闭。";
            return;
        }
        try
        {
            await SaveTaskAsync();
            // Set before Close, so the re-entered handler lets the second close through.
            closingSaved = true;
            Close();
        }
        catch (Exception ex)
        {
            Message.Text = "任务还没有保存，请检查填写内容和保存位置后重试。";
            Trace.TraceWarning("短剧混剪关闭保存：{0}", ex);
        }
    }

    /// <summary>
    /// Cancelling uiLifetime makes in-flight loads and previews drop their results.
    /// </summary>
    private void Dialog_Closed(object? sender, EventArgs e) { uiLifetime.Cancel(); progressUpdates.Dispose(); sentencePlayback.Stop(); resultPlayback.Stop(); }

    private sealed record Choice<T>(T Value, string Name)
    {
        /// <summary>
        /// Selectors and lists show the readable name instead of the record's default text.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed record SourceRow(DramaMixEpisode Source, BitmapSource? Thumbnail, int Position)
    {
        public string Name => $"第{Source.Number}集 · {Source.Name}";
        public string State => Source.Source.Skipped ? "已跳过来源" : Source.Source.State;
        /// <summary>
        /// The "hh" format drops whole days. For example, 90061 seconds (1 day, 1 h, 1 min, 1 s) is
        /// shown as 01:01:01.
        /// </summary>
        public string Duration => TimeSpan.FromSeconds(Source.Source.Info.Duration).ToString(@"hh\:mm\:ss", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>
        /// Any track count of zero or less is treated as a silent source.
        /// </summary>
        public string Speech => Source.Source.Info.AudioTracks <= 0 ? "无声，可导入字幕" : "有原声";
        public int Sentences => Source.Source.Sentences.Count;
        public override string ToString() => Name + " · " + State;
    }

    private sealed record PickRow(ContentExtractPick Pick, string Episode)
    {
        /// <summary>
        /// Source and the other properties expose the pick's fields as flat properties, one per
        /// column.
        /// </summary>
        public string Source => Episode;
        public string Text => Pick.Text;
        public double Start => Pick.Start;
        public double End => Pick.End;
        public double At => Pick.At;
        public double Seconds => Pick.Seconds;
    }

    private sealed partial record EvidenceRow(Guid SentenceId, string Event, string Description, string Episode, double Start, double End, string Quote);
}
