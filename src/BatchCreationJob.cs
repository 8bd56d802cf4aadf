/*
 * Holds a batch of 1 to 100 source videos that share one creation recipe, stored as JSON in a
 * per-batch folder under the studio storage root. Validate runs on both save and load, so a stored
 * record passes the same checks each way. Loading also turns in-progress items into paused ones so
 * an interrupted run can resume.
 */
using System.IO;

namespace VideoWorkbench;

sealed class BatchCreationJob
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public CreationRecipe Recipe { get; set; } = new()
    {
        Name = "批量制作",
        Dubbing = false,
        Rewrite = false,
        Captions = true,
        Cover = true,
        Retranscode = true,
        Export = true,
        Title = "我的作品"
    };
    public string OutputFolder { get; set; } = "";
    public List<BatchCreationItem> Items { get; set; } = [];
    /// <summary>
    /// Each batch gets its own folder, named by its Id as 32 hex digits without hyphens; the runner
    /// nests per-item work folders inside it.
    /// </summary>
    internal string Folder => Path.Combine(StudioStorage.Root, "batches", Id.ToString("N"));
    internal string FileName => Path.Combine(Folder, "批量制作.json");

    internal void Validate()
    {
        Recipe.Validate();
        // Item Ids and TaskIds must each be unique across the batch, because the runner derives
        // each item's work folder and task from them.
        if (Id == Guid.Empty || Items.Count is < 1 or > 100 ||
            Items.Select(i => i.Id).Distinct().Count() != Items.Count ||
            Items.Select(i => i.TaskId).Distinct().Count() != Items.Count ||
            string.IsNullOrWhiteSpace(OutputFolder) || !Path.IsPathFullyQualified(OutputFolder))
            throw new IOException("请选择1至100个视频和成品保存位置。");
        if (Items.Any(i => i.Id == Guid.Empty || i.TaskId == Guid.Empty || !Path.IsPathFullyQualified(i.Source) ||
                           string.IsNullOrWhiteSpace(i.Title) || i.Title.Length > 40 ||
                           i.State is not ("待处理" or "进行中" or "已完成" or "未完成" or "已暂停")))
            throw new IOException("批量制作记录不完整，请检查视频与标题。");
    }

    internal Task SaveAsync(CancellationToken token = default)
    {
        Validate();
        Directory.CreateDirectory(Folder);
        return JsonStore.SaveAsync(FileName, this, token);
    }

    internal static async Task<BatchCreationJob> LoadAsync(string file)
    {
        var job = await StudioStorage.ReadAsync<BatchCreationJob>(file,
            () => throw new IOException("批量制作记录未找到。"));
        job.Validate();
        // A record saved mid-run still says in progress. Pausing it here lets the runner pick the
        // item up again, since the runner only processes pending and paused items.
        foreach (var item in job.Items.Where(i => i.State == "进行中"))
        {
            item.State = "已暂停";
            item.Stage = "上次处理已暂停，可继续";
        }
        return job;
    }
    internal static async Task<List<BatchCreationJob>> AllAsync()
    {
        var folder = Path.Combine(StudioStorage.Root, "batches");
        if (!Directory.Exists(folder)) return [];
        var result = new List<BatchCreationJob>();
        foreach (var file in Directory.EnumerateFiles(folder, "批量制作.json", SearchOption.AllDirectories))
        {
            try
            {
                result.Add(await LoadAsync(file));
            }
            catch (Exception exception) when (exception is IOException or System.Text.Json.JsonException)
            {
                System.Diagnostics.Trace.TraceWarning("批量记录读取未完成：{0}", exception.Message);
            }
        }
        // Returns the most recently written files first, and at most 100 batches.
        return result.OrderByDescending(j => File.GetLastWriteTimeUtc(j.FileName)).Take(100).ToList();
    }

    public override string ToString() =>
        $"{Items.FirstOrDefault()?.Title ?? "批量制作"} · {Items.Count(i => i.State == "已完成")}/{Items.Count}个已完成";
}
