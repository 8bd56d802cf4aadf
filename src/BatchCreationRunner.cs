/*
 * Runs a batch one item at a time. Each pending or paused item becomes a stored creation request,
 * runs through the creation pipeline as a studio task, and its video, project and cover are copied
 * to a folder under the batch's output location. The item's state is saved to the batch record
 * around each step, so a crash or cancellation leaves a record that can be resumed.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

sealed class BatchCreationRunner
{
    /// <summary>
    /// A single-slot gate. RunAsync tries it with a zero timeout, so a second concurrent run on
    /// this instance fails at once instead of queuing.
    /// </summary>
    readonly SemaphoreSlim gate = new(1, 1);

    internal async Task RunAsync(BatchCreationJob job, Action<string> progress,
        CancellationToken token, Guid? onlyItem = null)
    {
        if (!await gate.WaitAsync(0, token))
            throw new IOException("这一批视频正在制作，请等待或暂停。");
        try
        {
            job.Validate();
            await job.SaveAsync(token);
            Directory.CreateDirectory(job.OutputFolder);
            // Only pending or paused items run, optionally narrowed to one item. ToArray takes a
            // snapshot before the loop changes item states.
            foreach (var item in job.Items.Where(i => i.State is "待处理" or "已暂停" &&
                      (!onlyItem.HasValue || i.Id == onlyItem)).ToArray())
            {
                token.ThrowIfCancellationRequested();
                item.State = "进行中"; item.Error = "";
                var folder = Path.Combine(job.Folder, item.Id.ToString("N"));
                Directory.CreateDirectory(folder);
                var task = new StudioTask
                {
                    Id = item.TaskId,
                    Name = "批量制作 · " + item.Title,
                    Kind = "batch-item",
                    Folder = folder,
                    Request = Path.Combine(folder, "制作任务.json")
                };
                try
                {
                    // Saving the in-progress state first means an interrupted process leaves the
                    // item in progress, which LoadAsync turns into paused.
                    await job.SaveAsync();
                    // An existing request file means an earlier attempt already probed and
                    // prepared this source, so that request is reused.
                    if (!File.Exists(task.Request))
                    {
                        VideoInfo source = await new Transcoder().ProbeAsync(item.Source, token);
                        // Durations from 1 through 600 pass; for example, 0.5 and 601 are
                        // rejected.
                        if (source.Kind != MediaKind.Video || source.Duration is < 1 or > 600)
                            throw new IOException("每个视频支持1秒至10分钟；长素材请先剪短。");
                        source = await PhoneCompatibility.PrepareAsync(source, progress, token, false);
                        var project = new CompositionProject { Engaged = true };
                        project.Tracks[0].Clips.Add(new(Guid.NewGuid(), source.Path, source, 0, 0,
                            source.Duration, false, null, false, 1, 0, 0, 1, "none", null));
                        // The serialize and deserialize round trip gives each item its own copy of
                        // the recipe. Setting its title and forcing export therefore leaves the
                        // shared job recipe unchanged.
                        var recipe = JsonSerializer.Deserialize<CreationRecipe>(
                            JsonSerializer.Serialize(job.Recipe, JsonStore.Options), JsonStore.Options)!;
                        recipe.Title = item.Title;
                        recipe.Export = true;
                        var doc = StudioStorage.Document(project, recipe.Output.AspectRatio);
                        doc.ExportOptions = recipe.Output;
                        var request = new CreationRequest { Original = doc, Working = doc, Recipe = recipe };
                        request.Validate();
                        await JsonStore.SaveAsync(task.Request, request, token);
                    }
                    using var itemCancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
                    await StudioTasks.RunAsync(task, itemCancellation,
                        cancellation => CreationPipeline.RunAsync(task, stage =>
                        {
                            item.Stage = StudioUserText.Stage(stage);
                            // Shows the item's 1-based position; for example, the third of five
                            // items reads "3/5".
                            progress($"{job.Items.IndexOf(item) + 1}/{job.Items.Count} · {item.Name} · {item.Stage}");
                        }, cancellation));
                    token.ThrowIfCancellationRequested();
                    // Keep every finished item's files under the chosen save location.
                    var destination = Path.Combine(job.OutputFolder,
                        SafeName(item.Title) + "_" + item.Id.ToString("N")[..8]);
                    Directory.CreateDirectory(destination);
                    await CopyAsync(Path.Combine(folder, "成品.mp4"),
                        Path.Combine(destination, "视频.mp4"), token);
                    var finished = await StudioStorage.ReadAsync<CreationRequest>(task.Request,
                        () => throw new IOException("制作结果记录未找到。"));
                    await JsonStore.SaveAsync(Path.Combine(destination, "项目.vwbproject"), finished.Working, token);
                    await CoverProduction.ExportAsync(finished.Working.Project.Cover,
                        Path.Combine(destination, "视频.mp4"), token);
                    item.Result = destination;
                    item.State = "已完成";
                    item.Stage = "视频、项目与封面已保存";
                }
                catch (OperationCanceledException)
                {
                    // Cancellation marks the item paused and saves; a cancelled batch token rethrows,
                    // ending the whole batch; other failures mark only this item and continue.
                    item.State = "已暂停"; item.Stage = "已完成步骤保留，可继续";
                    // This save takes no token, so the paused state is stored even while the batch
                    // token is cancelled.
                    await job.SaveAsync(); if (token.IsCancellationRequested) throw;
                }
                catch (Exception exception)
                {
                    item.State = "未完成"; item.Error = StudioUserText.Reason(exception);
                    item.Stage = item.Error;
                }
                // Saved after every item, failed ones included, so the record shows each outcome
                // before the next item starts.
                await job.SaveAsync();
                progress($"已完成 {job.Items.Count(i => i.State == "已完成")}/{job.Items.Count} · {item.Name} · {item.State}");
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Replaces control characters and characters not allowed in file names with underscores; for
    /// example, "a/b" becomes "a_b".
    /// </summary>
    static string SafeName(string value) => new(value.Select(c =>
        Path.GetInvalidFileNameChars().Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
    static async Task CopyAsync(string source, string destination, CancellationToken token)
    {
        // If the destination already has the same hash as the source, it is left alone, so a
        // resumed run does not copy again.
        if (File.Exists(destination) && await ProjectTransport.HashAsync(source, token) ==
            await ProjectTransport.HashAsync(destination, token)) return;
        // The copy is written to a .partial file and then moved over the destination, so the final
        // name only receives a complete file. The finally block removes the partial file after a
        // failure or cancellation.
        var temporary = destination + ".partial";
        try
        {
            await using (var input = File.OpenRead(source))
            await using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None,
                             81920, true))
                await input.CopyToAsync(output, token);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
