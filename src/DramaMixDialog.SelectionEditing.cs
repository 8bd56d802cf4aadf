/*
 * Dialog handlers that edit which source sentences a mix plan uses and in what order, prepare a
 * plan, preview one sentence, and bulk select or clear a source video's sentences, plus the option
 * and episode data they work with. Plan edits capture the plan Id first, then look the plan up
 * again by Id in session.Plans inside RunOperationAsync. That way DramaMixProduction gets the
 * session's entry for that Id together with the dialog's Folder.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed partial class DramaMixDialog : UtilityDialog
{
    private async Task GoUpAsync(int delta)
    {
        var planId = SelectedPlan().Id;
        var id = (pickGrid.SelectedItem as PickRow ?? throw new IOException("请选择方案片段。")).Pick.SentenceId;
        // Order comes from each pick's At value, not from the grid. With [A,B,C], B selected and
        // delta -1, current is 1 and target 0, giving [B,A,C].
        var ids = SelectedPlan().Picks.OrderBy(pick => pick.At).Select(pick => pick.SentenceId).ToList();
        var current = ids.IndexOf(id);
        var target = current + delta;
        // Checked against the full count before removal, so a valid target is always a legal
        // insert index once the list is one shorter.
        if (target < 0 || target >= ids.Count)
        {
            Message.Text = "该片段已在方案边界。";
            return;
        }
        ids.RemoveAt(current);
        ids.Insert(target, id);
        await RunOperationAsync(token => DramaMixProduction.UpdatePlanSelectionAsync(session, session.Plans.Single(plan => plan.Id == planId), ids, Folder, token));
        // Selects the moved sentence's row again once the updated picks are shown.
        pickGrid.SelectedItem = pickGrid.Items.Cast<PickRow>().First(row => row.Pick.SentenceId == id);
    }

    private async Task PrepareAsync()
    {
        var id = SelectedPlan().Id;
        await RunOperationAsync(token => DramaMixProduction.PrepareAsync(session, [id], Folder, progressUpdates.Report, token));
        ShowCompletedStep(5, 2);
        var plan = session.Plans.Single(item => item.Id == id);
        // The ready message needs a project file on disk and this plan loaded with a document.
        // Otherwise any plan error is shown, and if there is none the message stays as it was.
        if (File.Exists(plan.ProjectFile) && selectedDocument is not null && loadedPlan?.Id == id) Message.Text = "方案已准备，可预览、校对字幕、独立导出草稿或加入轨道。";
        else if (plan.Error.Length > 0) Message.Text = "方案尚未准备完成：" + plan.Error;
    }

    private async Task PreviewSentenceAsync()
    {
        var id = (sentenceGrid.SelectedItem as DramaMixSentenceRow ?? throw new IOException("请选择要回看的句子。")).Id;
        string? previewFile = null;
        // previewFile stays null unless the operation completes and assigns it, and then nothing
        // is shown.
        await RunOperationAsync(async token => previewFile = await DramaMixProduction.PreviewSentenceAsync(session, id, Folder, progressUpdates.Report, token));
        if (previewFile is not null && !uiLifetime.IsCancellationRequested)
        {
            ShowCompletedStep(1, 1);
            sentencePreview.IsExpanded = true;
            await sentencePlayback.ShowAsync(previewFile, uiLifetime.Token);
            Message.Text = "正在回看所选范围的原画面与原声，请核对分段并按需补选。";
        }
    }

    private async Task RemoveSentencePreviewSelectionAsync()
    {
        var planId = SelectedPlan().Id;
        var selected = (pickGrid.SelectedItem as PickRow ?? throw new IOException("请选择方案片段。")).Pick.SentenceId;
        // Drops every pick with the selected sentence Id and keeps the rest in Picks order.
        var ids = SelectedPlan().Picks.Where(pick => pick.SentenceId != selected).Select(pick => pick.SentenceId).ToArray();
        if (ids.Length == 0) throw new IOException("方案至少保留一句，或直接删除这个方案。");
        await RunOperationAsync(token => DramaMixProduction.UpdatePlanSelectionAsync(session, session.Plans.Single(plan => plan.Id == planId), ids, Folder, token));
    }

    private async Task SelectSourceSentencesAsync(CancellationToken _, bool selected)
    {
        var ids = editingEpisode?.Source.Sentences.Select(sentence => sentence.Id).ToArray() ?? throw new IOException("请选择来源视频。");
        // With existing [a,b] and episode [b,c], selecting gives [a,b,c] and clearing gives [a].
        var next = selected ? options.SelectedSentenceIds.Concat(ids).Distinct().ToList() : options.SelectedSentenceIds.Except(ids).ToList();
        // The limit is checked before anything is saved, so options stay unchanged when it is
        // exceeded.
        if (next.Count > 10000) throw new IOException("每批最多10000句，请分组选择。");
        // Pending sentence edits are saved before the buffers are cleared and the rows are
        // rebound.
        await SaveSentenceEditsAsync();
        options.SelectedSentenceIds = next;
        sentenceBuffers.Clear();
        BindSentences();
    }
}

internal sealed class DramaMixOptions
{
    public string Purpose { get; set; } = "剧情精剪";
    public double TargetSeconds { get; set; } = 5 * 60;
    public int Versions { get; set; } = 1;
    public string RequirementMode { get; set; } = "通用";
    public string Requirements { get; set; } = "";
    public string Model { get; set; } = TextRewriteDefaults.Model();
    public List<Guid> SelectedSentenceIds { get; set; } = [];
    public ContentExtractOutput Output { get; set; } = new() { OutputFolder = Path.Combine(ProductPreferences.Load().OutputFolder, "短剧混剪") };
    internal DramaMixOptions Clone() => ContentExtractSession.Copy(this);
    internal void Validate()
    {
        // TargetSeconds must be finite and between 1 and 7200 (the default is 300), with 1 to 5
        // versions. The model must resolve to a catalog entry whose Purpose is "analysis".
        // Sentence Ids may not be empty or repeated, and there can be at most 10000 of them.
        if (Purpose is not ("剧情精剪" or "高光提取") || !double.IsFinite(TargetSeconds) || TargetSeconds is < 1 or > 7200 || Versions is < 1 or > 5 || RequirementMode is not ("通用" or "自定义") || Requirements is null || Requirements.Length > 2000 || TornerexCatalog.Resolve(Model) is not { Purpose: "analysis" } || SelectedSentenceIds is null || SelectedSentenceIds.Count > 10000 || SelectedSentenceIds.Any(id => id == Guid.Empty) || SelectedSentenceIds.Distinct().Count() != SelectedSentenceIds.Count || Output is null) throw new ArgumentException("请选择剧情精剪或高光提取、可用的分析服务，目标时长1秒至2小时，每次1至5套方案，要求最多2000字，选段最多10000条。");
        Output.Validate();
    }
}

internal sealed record DramaMixEpisodeSnapshot(
    Guid Id,
    int Number,
    int Position,
    string Name,
    VideoInfo Info,
    string Sha256);

internal sealed record DramaMixEpisodeContext(Guid Id, int Number, int Position, string Name);

/// <summary>
/// SourceId and Source are marked JsonIgnore and are not serialized. Source is therefore null after
/// deserialization until it is assigned, and ToString gives the label "第N集 · Name".
/// </summary>
internal sealed class DramaMixEpisode
{
    public Guid Id { get; set; }
    public int Number { get; set; }
    [System.Text.Json.Serialization.JsonIgnore]
    public Guid SourceId => Id;
    [System.Text.Json.Serialization.JsonIgnore]
    public ContentExtractSource? Source { get; set; }
    public override string ToString() => $"第{Number}集 · {Name}";
    public string Name { get; set; } = "剧集";
}
