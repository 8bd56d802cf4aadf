/*
 * Lets the user pick a target output duration and keeps a cost estimate for the loaded job up to
 * date. The preset combo box and the targetSeconds text box mirror each other: index 0 means the
 * default (empty text), indexes 1 to CommonDurations.Length pick a fixed duration, and the last
 * index is custom and shows the text box. The binding flag stops programmatic changes from
 * re-entering the handlers. Each cost preview or details request captures costRevision, and a
 * result is shown only if that revision and the job are still current. ConfirmCostBeforeRunAsync
 * gates a run by estimating, asking for consent, re-estimating and comparing fingerprints before
 * saving the approval.
 */
using System.Globalization;
using System.Text.Json;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using IoPath = System.IO.Path;

namespace VideoWorkbench;

internal sealed partial class V4AutoMixWindow : Window
{
    private readonly ComboBox durationPreset;
    private readonly TextBlock durationHint;
    private CancellationTokenSource? costPreviewCancellation;
    /// <summary>
    /// Holds Task.CompletedTask when no preview is pending, so awaiting CostPreviewCompletion never
    /// blocks on a stale task.
    /// </summary>
    private Task costPreviewCompletion = Task.CompletedTask;
    private V4AutoMixCostEstimateResult? displayedCost;
    private Button? costDetails;
    /// <summary>
    /// Bumped by every CancelCostPreview; async estimates compare their captured value against it
    /// to discard superseded results.
    /// </summary>
    private long costRevision;
    /// <summary>
    /// Incremented only after a confirmation has been bound and saved.
    /// </summary>
    private int costConfirmationCount;

    internal Task CostPreviewCompletion => costPreviewCompletion;
    internal V4AutoMixCostEstimateResult? DisplayedCost => displayedCost;
    internal int CostConfirmationCount => costConfirmationCount;

    private static bool NeedsCostConfirmation(V4AutoMixJob current) =>
        current.Report is null;

    /// <summary>
    /// The preset combo sits in row 0 and the custom seconds box in row 1, collapsed until the
    /// custom item is chosen.
    /// </summary>
    private FrameworkElement BuildDurationChoice()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.Children.Add(durationPreset);
        targetSeconds.Visibility = Visibility.Collapsed;
        targetSeconds.Margin = new Thickness(0, 6, 0, 0);
        targetSeconds.HorizontalAlignment = HorizontalAlignment.Stretch;
        Grid.SetRow(targetSeconds, 1);
        grid.Children.Add(targetSeconds);

        AutomationProperties.SetName(durationPreset, "成片目标时长");
        AutomationProperties.SetName(targetSeconds, "自定义目标秒数，不设固定时长上限");
        durationPreset.SelectionChanged += (_, _) =>
        {
            // Skipped while binding so that BindDurationChoice setting SelectedIndex does not loop
            // back into edits, and while Busy so a running step keeps its options.
            if (binding || Busy) return;
            var selected = durationPreset.SelectedIndex;
            binding = true;
            try
            {
                // With three common durations, index 0 clears the text, 1 to 3 copy a duration,
                // and 4 (custom) keeps existing text or falls back to the job's TargetSeconds or
                // 30.
                if (selected == 0) targetSeconds.Text = "";
                else if (selected >= 1 && selected <= CommonDurations.Length)
                    targetSeconds.Text = CommonDurations[selected - 1]
                        .ToString(CultureInfo.InvariantCulture);
                else if (string.IsNullOrWhiteSpace(targetSeconds.Text))
                    targetSeconds.Text = (job?.Options.TargetSeconds ?? 30)
                        .ToString("0.###", CultureInfo.InvariantCulture);
                targetSeconds.Visibility = selected == CommonDurations.Length + 1
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
            finally { binding = false; }
            // Runs after binding is reset so the draft change is handled as a normal user edit.
            DraftEdited();
        };
        return grid;
    }

    private void BindDurationChoice()
    {
        // Restores the caller's binding value instead of forcing false, because this may run
        // inside an outer binding section.
        var previous = binding;
        binding = true;
        try
        {
            // Only whole-number text equal to a common duration maps to a preset; "30.5" fails int
            // parsing and selects custom.
            var recognized = int.TryParse(targetSeconds.Text, out var seconds)
                ? Array.IndexOf(CommonDurations, seconds)
                : -1;
            var selected = string.IsNullOrWhiteSpace(targetSeconds.Text)
                ? 0
                : recognized >= 0 ? recognized + 1 : CommonDurations.Length + 1;
            targetSeconds.Visibility = selected == CommonDurations.Length + 1
                ? Visibility.Visible
                : Visibility.Collapsed;
            var recipeDefault = job?.RecipeSnapshot.Recipe.DefaultTargetSeconds;
            // The list is rebuilt on each bind so the first item reflects the current recipe
            // default; item order must match the index scheme used above.
            durationPreset.ItemsSource = new[]
            {
                recipeDefault is { } value
                    ? $"默认（{value:0.##}秒）"
                    : "使用默认时长"
            }
            .Concat(CommonDurations.Select(value => value + " 秒"))
            .Append("自定义（秒）")
            .ToArray();
            // Assigned after ItemsSource because replacing the items resets the selection; the
            // resulting SelectionChanged is ignored while binding.
            durationPreset.SelectedIndex = selected;
            durationHint.Text = "自定义成片秒数，新任务不设固定时长上限。保留完整句子；长任务分段处理、先估费用，素材不足不重复画面凑时长。";
        }
        finally { binding = previous; }
    }

    private void TargetDurationEdited()
    {
        if (binding || Busy) return;
        // Typing into the box while a preset is selected rebinds, which switches the combo to the
        // matching preset or to custom.
        if (durationPreset.SelectedIndex != CommonDurations.Length + 1
            && !string.IsNullOrWhiteSpace(targetSeconds.Text))
            BindDurationChoice();
        DraftEdited();
    }

    private FrameworkElement BuildCostPreview(TextBlock sourceFoot)
    {
        var container = new StackPanel
        {
            Margin = new Thickness(0, 9, 0, 0),
            Children = { sourceFoot }
        };
        var row = new DockPanel();
        costDetails = IdleButton("费用明细", ShowCostDetailsAsync, false);
        costDetails.MinHeight = 31;
        costDetails.Padding = new Thickness(10, 4, 10, 4);
        costDetails.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(costDetails, Dock.Right);
        row.Children.Add(costDetails);
        costNotice.Text = "费用估算未开始：请先导入视频。不会提前调用 AI。";
        costNotice.Margin = new Thickness(0);
        costNotice.FontSize = 12;
        row.Children.Add(costNotice);
        var card = Card(row, 11);
        card.Background = Paint("#F0F3FF");
        container.Children.Add(card);
        return container;
    }

    private void CancelCostPreview()
    {
        // The revision is bumped before cancelling so an estimate finishing between these steps
        // still sees itself as stale.
        costRevision++;
        costPreviewCancellation?.Cancel();
        costPreviewCancellation?.Dispose();
        costPreviewCancellation = null;
    }

    private void ScheduleCostEstimate()
    {
        CancelCostPreview();
        displayedCost = null;
        if (costDetails is not null) costDetails.IsEnabled = !Busy && job is not null;
        if (job is null)
        {
            costNotice.Text = "费用估算未开始：请先导入视频。不会提前调用 AI。";
            costPreviewCompletion = Task.CompletedTask;
            return;
        }
        V4AutoMixOptions options;
        // Only IOException and ArgumentException are reported as invalid input here; any other
        // exception propagates to the caller.
        try { options = ReadOptions(); }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            costNotice.Text = "费用估算未完成：请先填写有效目标时长。";
            costNotice.ToolTip = StudioUserText.Reason(exception);
            costPreviewCompletion = Task.CompletedTask;
            return;
        }
        costNotice.Text = Busy
            ? "费用范围待本步完成后更新；调用 AI 前仍需确认预算。"
            : "正在按当前素材、时长和方案估价；旧报价已失效。";
        // No estimate starts while a step is running; the notice only says the range will refresh
        // later.
        if (Busy)
        {
            costPreviewCompletion = Task.CompletedTask;
            return;
        }
        // Linked to the window lifetime so closing the window also cancels the preview.
        costPreviewCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
        costPreviewCompletion = UpdateCostPreviewAsync(job, options, costRevision,
            costPreviewCancellation.Token);
    }

    private async Task UpdateCostPreviewAsync(V4AutoMixJob current,
        V4AutoMixOptions options, long revision, CancellationToken token)
    {
        try
        {
            // The 300 ms delay debounces edits: a new schedule within that window cancels this one
            // before any estimate runs.
            await Task.Delay(300, token);
            var estimate = await V4AutoMixCostEstimate.EstimateAsync(
                current,
                OptionsMatch(current.Options, options) ? null : options,
                token);
            token.ThrowIfCancellationRequested();
            // Drops the result if another schedule ran or a different job was loaded meanwhile.
            if (revision != costRevision || current != job) return;
            PresentCostEstimate(estimate);
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            // Errors from a superseded preview or a closing window are silent, so they cannot
            // overwrite a newer notice.
            if (revision != costRevision || lifetime.IsCancellationRequested) return;
            displayedCost = null;
            costNotice.Text = "费用估算未完成；请打开费用明细重试。未启动 AI。";
            costNotice.ToolTip = StudioUserText.Reason(exception);
        }
    }

    private void PresentCostEstimate(V4AutoMixCostEstimateResult estimate)
    {
        displayedCost = estimate;
        // With unknown prices only the known minimum and maximum are shown, since the total cannot
        // be complete.
        var total = estimate.HasUnknownPrices
            ? "已知剩余约 " + MoneyRange(estimate.KnownMinimumCny, estimate.KnownMaximumCny)
              + "；另有未知价，总价尚不完整。"
            : "本任务总预留范围 " + MoneyRange(estimate.TotalMinimumCny, estimate.TotalMaximumCny) + "。";
        costNotice.Text = total + $"\n目标 {estimate.RequestedOutputSeconds:0.##} 秒 · 开始前确认费用与总上限。";
        if (!estimate.CanConfirm)
            costNotice.Text = "暂不能开始：" + CostBlockReason(estimate, false) + "\n" + total;
        costNotice.ToolTip = "此前预留 " + Money(estimate.AlreadyReservedCny)
            + "，不是实扣账单。\n" + string.Join("\n", estimate.Warnings);
    }

    /// <summary>
    /// Unlike the preview, this runs at once, is not debounced, and rethrows failures so the button
    /// handler can report them.
    /// </summary>
    private async Task ShowCostDetailsAsync()
    {
        RequireIdle();
        var current = job ?? throw new IOException("请先导入视频，再查看费用范围。");
        CancelCostPreview();
        costNotice.Text = "正在重新核对本次费用明细，不调用 AI。";
        var revision = costRevision;
        var options = ReadOptions();
        try
        {
            var estimate = await V4AutoMixCostEstimate.EstimateAsync(
                current,
                OptionsMatch(current.Options, options) ? null : options,
                lifetime.Token);
            if (revision != costRevision || current != job) return;
            PresentCostEstimate(estimate);
            ShowCostDialog(estimate, false);
        }
        catch (Exception exception)
        {
            // The notice is reset only if no newer estimate has started; the exception is rethrown
            // either way.
            if (revision == costRevision)
            {
                displayedCost = null;
                costNotice.Text = "费用估算未完成，不能视为零费用。";
                costNotice.ToolTip = StudioUserText.Reason(exception);
            }
            throw;
        }
    }

    private async Task ConfirmCostBeforeRunAsync(V4AutoMixJob current, CancellationToken token)
    {
        // Saved speech results are recovered first so the estimate can count them as reusable.
        await V4AutoMix.RecoverSavedSpeechAsync(current,
            message => AppendProgress(message), token);
        var estimate = await V4AutoMixCostEstimate.EstimateAsync(current, null, token);
        PresentCostEstimate(estimate);
        // An approval that still matches this estimate skips the dialog entirely.
        if (V4AutoMixCostEstimate.IsApprovalCurrent(current, estimate)) return;
        if (!estimate.CanConfirm)
            throw new BudgetNotSubmittedException("暂不能开始制作：\n" + CostBlockReason(estimate, true)
                + "\n本次未新增AI请求；既有识别答复和费用记录保留。");
        var consent = ShowCostDialog(estimate, true);
        token.ThrowIfCancellationRequested();
        if (!consent.Accepted) throw new CostConsentCancelledException();
        // Re-estimating after the dialog and comparing fingerprints catches material, price or
        // reuse changes made while the user was deciding.
        var candidate = await V4AutoMixCostEstimate.EstimateAsync(current, null, token);
        if (!ReferenceEquals(job, current) || candidate.Fingerprint != estimate.Fingerprint)
        {
            PresentCostEstimate(candidate);
            throw new BudgetNotSubmittedException("确认期间素材、价格或可复用结果发生变化，原报价失效。请查看新明细后再次开始；未调用 AI。");
        }
        V4AutoMixCostEstimate.Confirm(current, candidate, consent.MaximumCny,
            consent.AcknowledgeUnknownPrices);
        // The approval is checked again after Confirm, and the job is saved only once it binds.
        if (!V4AutoMixCostEstimate.IsApprovalCurrent(current, candidate))
            throw new BudgetNotSubmittedException("当前费用确认绑定未通过，请重新核对；未调用 AI。");
        await V4AutoMix.SaveAsync(current, token);
        costConfirmationCount++;
    }

    private static string CostBlockReason(V4AutoMixCostEstimateResult estimate, bool detail)
    {
        // Speech lines awaiting verification take priority as reasons, because resubmitting them
        // is forbidden.
        var reasons = estimate.Lines.Where(line => line.Id.StartsWith("asr-", StringComparison.Ordinal)
            && line.State == "待核对提交，禁止重发").Select(line => line.Name
            + "的上次提交尚待核对，请恢复已有识别答复；不会再次提交").ToArray();
        var values = reasons.Length > 0 ? reasons
            : estimate.Warnings.Take(detail ? 6 : 1).ToArray();
        return values.Length == 0 ? "素材或制作方案尚未通过可执行性检查，请打开费用明细查看。"
            : string.Join(detail ? "\n" : "；", values);
    }
}
