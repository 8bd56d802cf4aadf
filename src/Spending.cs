/*
 * Prices and approves each paid AI request before it is sent, keeping a JSON ledger and budget
 * settings under the studio storage root. ReserveAsync checks the per-task and daily limits, asks
 * the Confirm callback for an amount when no price is known or the task has no approval yet, and
 * writes a ledger entry; MarkAsync later updates that entry's state. Gate serializes every ledger
 * read-modify-write, Current carries the task id through async calls set up by Scope, and Approved
 * remembers which task ids have been confirmed in this process.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VideoWorkbench;

/// <summary>
/// Ensures AI expenses are accounted for and approved before the request that could spend money is
/// submitted.
/// </summary>
internal static class Spending
{
    /// <summary>
    /// Flows with the async call chain, so nested awaits inside a Scope share one task id without
    /// passing it along.
    /// </summary>
    private static readonly AsyncLocal<Guid?> Current = new();
    /// <summary>
    /// Serializes ledger and settings rewrites so two concurrent reservations cannot both pass a
    /// limit or overwrite each other's entry.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    /// <summary>
    /// Held only in memory: after one confirmation, a task's later requests that already have an
    /// estimate skip the dialog.
    /// </summary>
    private static readonly HashSet<Guid> Approved = [];

    internal static bool Interactive { get; set; }
    internal static Func<SpendingQuote, decimal?, decimal, Task<SpendingDecision>>? Confirm { get; set; }
    internal static string SettingsFile => Path.Combine(StudioStorage.Root, "budget.json");
    internal static string LedgerFile => Path.Combine(StudioStorage.Root, "spending.json");

    /// <summary>
    /// The returned lease restores the previous id on dispose, so nested scopes unwind correctly.
    /// </summary>
    internal static IDisposable Scope(Guid id)
    {
        var previous = Current.Value;
        Current.Value = id;
        return new ScopeLease(previous);
    }
    internal static Task<BudgetSettings> SettingsAsync() => StudioStorage.ReadAsync(SettingsFile, () => new BudgetSettings());
    internal static Task<List<SpendingEntry>> EntriesAsync() => StudioStorage.ReadAsync(LedgerFile, () => new List<SpendingEntry>());

    internal static async Task SaveSettingsAsync(BudgetSettings settings)
    {
        settings.Validate();
        Directory.CreateDirectory(StudioStorage.Root);
        await JsonStore.SaveAsync(SettingsFile, settings);
    }

    /// <summary>
    /// Conservative estimate for mixed Chinese/English speech: CJK ideographs count twice. Normal
    /// punctuation and spaces count once, leaving headroom rather than under-estimating.
    /// </summary>
    internal static decimal BilledCharacters(string text) => text.EnumerateRunes().Sum(r =>
        r.Value is >= 0x3400 and <= 0x9FFF or >= 0x20000 and <= 0x323AF ? 2 : 1);

    /// <summary>
    /// Only official voices get a built-in per-character price, and a lower one for turbo models;
    /// the others pass null, which forces an estimate from the user or a saved price.
    /// </summary>
    internal static SpendingQuote Speech(DubbingOptions options, string text) => new(
        "配音生成",
        (options.Voice.Official ? "minimax:" : "tornerex:") + options.Model + ":speech",
        BilledCharacters(text),
        options.Voice.Official ? options.Model.Contains("turbo", StringComparison.Ordinal)
            ? 0.0002m
            : 0.00035m : null,
        options.Voice.Official
            ? "按官方公布价格估算，2026-10-10核对；实际费用以平台账单为准。"
            : "典名账户费用待确认，可填写本次估算并保存，实际费用以平台账单为准。");

    /// <summary>Throws before any request is sent when an estimate exceeds the configured limits.</summary>
    internal static async Task<SpendingEntry?> ReserveAsync(SpendingQuote quote, CancellationToken token)
    {
        // Cancellation is rethrown as a not-submitted budget error so callers show the pause
        // message rather than a generic cancel.
        try { return await ReserveCoreAsync(quote, token); }
        catch (OperationCanceledException)
        {
            throw new BudgetNotSubmittedException("已暂停，尚未提交本次生成。");
        }
    }

    private static async Task<SpendingEntry?> ReserveCoreAsync(SpendingQuote quote, CancellationToken token)
    {
        // Without a confirmation surface nothing is reserved; a linked one-key session is refused
        // rather than continuing without authority.
        if (!Interactive && Confirm is null)
        {
            if (V4AutoMixCostEstimate.HasActiveScope)
                throw new BudgetNotSubmittedException("当前一键任务没有可用的费用确认界面，尚未提交AI；不会绕过已确认的总预算。");
            return null;
        }
        // Units must lie in (0, 10,000,000]; zero or absurd counts mean the input could not be
        // measured.
        if (quote.Units <= 0 || quote.Units > 10_000_000)
            throw new IOException("无法估算本次用量，请检查内容长度。");

        await Gate.WaitAsync(token);
        try
        {
            var settings = await SettingsAsync();
            settings.Validate();
            var entries = await EntriesAsync();
            // Outside a Scope every call gets a fresh id, so task totals cover only this request
            // and no earlier approval applies.
            var task = Current.Value ?? Guid.NewGuid();
            // Failed calls can still have been billed by the provider; only entries confirmed as not
            // charged are left out of the totals.
            var inTask = entries.Where(e => e.TaskId == task && e.State != "确认未扣费").Sum(e => e.Estimated);
            // Days are counted in UTC+8: an entry at 17:00 UTC falls on the next local day.
            var now = DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8));
            var today = now.Date;
            var day = entries.Where(e => e.Time.ToOffset(TimeSpan.FromHours(8)).Date == today &&
                e.State != "确认未扣费").Sum(e => e.Estimated);
            // Example: task limit 10 with 3 spent and daily limit 20 with 15 spent gives min(7, 5)
            // = 5 remaining.
            var available = Math.Min(settings.TaskLimit - inTask, settings.DailyLimit - day);
            var estimate = quote.Estimate(settings);
            if (settings.Enabled && available <= 0)
                throw new BudgetNotSubmittedException("已达到预算上限，尚未提交。请在预算窗口核对记录或调整预算后继续。");
            // True when no price is known or the task has not been approved yet; either case shows
            // the confirmation.
            var approvalKept = !estimate.HasValue || !Approved.Contains(task);
            if (Confirm is not null && approvalKept)
            {
                // Require either a known unit price or an estimate from the user. A zero-cost entry
                // would otherwise erase an unknown dubbing or generation bill.
                var answer = await Confirm(quote, estimate, Math.Max(0, available));
                // The dialog can stay open for a long time, so a pause issued meanwhile is honored
                // before anything is recorded.
                token.ThrowIfCancellationRequested();
                if (!answer.Accepted) throw new BudgetNotSubmittedException("已取消费用确认，尚未提交生成。");
                // The amount the user confirms replaces any computed estimate and must lie in (0,
                // 100,000].
                if (answer.Estimate <= 0 || answer.Estimate > 100_000)
                    throw new BudgetNotSubmittedException("本次费用估算无效，尚未提交。");
                estimate = answer.Estimate;
                Approved.Add(task);
                if (answer.Remember)
                {
                    // Saves a per-unit price for this key; example: 0.5 for 1000 characters stores
                    // 0.0005.
                    settings.UnitPrices[quote.PriceKey] = estimate.Value / quote.Units;
                    await SaveSettingsAsync(settings);
                }
            }
            // Reached when a surface is interactive but has no Confirm callback and no price is
            // known.
            if (!estimate.HasValue)
                throw new BudgetNotSubmittedException("本项费用待确认，请打开预算设置后再开始。");
            // Checked after confirmation as well, because the user's amount can exceed what
            // remains.
            if (settings.Enabled && estimate > available)
                throw new BudgetNotSubmittedException($"本项预计 {estimate:0.####} 元，剩余预算 {Math.Max(0, available):0.####} 元，尚未提交。请调整内容或预算。");
            // Linked AI automix checks the stage while holding budget admission, before it becomes a
            // ledger record.
            await V4AutoMixCostEstimate.BeforeReserveAsync(task, quote, estimate.Value, entries, token);
            // Recorded before the request is sent; the caller passes this entry to MarkAsync once
            // the outcome is known.
            var entry = new SpendingEntry { TaskId = task, Name = quote.Name, PriceKey = quote.PriceKey, Estimated = estimate.Value };
            entries.Add(entry);
            Directory.CreateDirectory(StudioStorage.Root);
            await JsonStore.SaveAsync(LedgerFile, entries);
            return entry;
        }
        finally { Gate.Release(); }
    }

    internal static async Task MarkAsync(SpendingEntry? entry, string state)
    {
        // A null entry comes from ReserveAsync when there was no confirmation surface, so there is
        // nothing to update.
        if (entry is null) return;
        await Gate.WaitAsync();
        try
        {
            var entries = await EntriesAsync();
            // Throws if the entry id is no longer in the ledger, or appears more than once.
            entries.Single(e => e.Id == entry.Id).State = state;
            await JsonStore.SaveAsync(LedgerFile, entries);
        }
        finally { Gate.Release(); }
    }

    internal static SpendingQuote? TornerexQuote(string path, object? payload)
    {
        // Only these four endpoints are priced; any other path or a null payload returns null and
        // skips budgeting.
        if (payload is null || path is not ("chat/completions" or "audio/speech" or "audio/generation" or "video/generation")) return null;
        // A serialize-then-parse round trip lets any payload type be read through its JSON
        // property names.
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(payload));
        var root = json.RootElement;
        var model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "未知模型" : "未知模型";
        var speech = path is "audio/speech" or "audio/generation";
        var video = path == "video/generation";
        // Speech reads "text" and falls back to a string "input"; other calls read only a string
        // "input".
        var text = speech && root.TryGetProperty("text", out var t) ? t.GetString() ?? ""
            : root.TryGetProperty("input", out var i) && i.ValueKind == JsonValueKind.String ? i.GetString() ?? "" : "";
        // Speech bills characters, video bills its duration, and analysis counts as one unit; each
        // is at least 1.
        var units = speech ? Math.Max(1, BilledCharacters(text))
            : video && root.TryGetProperty("duration", out var d) ? Math.Max(1, d.GetDecimal()) : 1;
        // The price is always null, so every request priced here needs a user estimate or a saved
        // unit price.
        return new SpendingQuote(speech ? "配音生成" : video ? "画面生成" : "文案与分析", "tornerex:" + model + ":" + (speech ? "speech" : video ? "video" : "analysis"), units, null,
            "典名账户费用待确认；填写本次预计费用后，软件会计入预算。实际费用以平台账单为准。");
    }

    private sealed class ScopeLease(Guid? before) : IDisposable { public void Dispose() => Current.Value = before; }
}
