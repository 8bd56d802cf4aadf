/*
 * Keeps a list of tasks in a JSON file under the storage root and runs each task's work under its
 * own cancellation source, so the task can be paused. RunAsync registers the task in Active, saves
 * it as running, awaits the work and then records completion, pause or failure in a final save;
 * Pause only cancels a registered source. SaveAsync serializes every read-modify-write through one
 * semaphore and raises Changed afterwards. RecoverAsync repairs records left running, and
 * ImportAdvancedAsync adds entries for task files found on disk.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class StudioTasks
{
    /// <summary>
    /// One permit, so only one SaveAsync at a time reads, edits and rewrites the file; two
    /// interleaved saves would otherwise each write a list missing the other's change.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    /// <summary>
    /// Maps the id of each task whose work is running to its cancellation source; every access
    /// locks on this dictionary.
    /// </summary>
    private static readonly Dictionary<Guid, CancellationTokenSource> Active = [];

    internal static event Action? Changed;

    internal static string FileName => Path.Combine(StudioStorage.Root, "tasks.json");

    internal static async Task ManualAsync(string name, string kind, string request,
        CancellationTokenSource cancellation, Func<CancellationToken, Task> work)
    {
        // Outside interactive mode the work runs with no task record, no duplicate-run check and
        // no pause support.
        if (!Spending.Interactive) { await work(cancellation.Token); return; }
        // A record with the same request and kind is reused, so a rerun updates it instead of
        // adding another entry.
        var existing = (await ListAsync()).FirstOrDefault(t => t.Request == request && t.Kind == kind);
        var task = existing ?? new StudioTask { Name = name, Kind = kind, Request = request,
            Folder = Path.GetDirectoryName(request) };
        task.Stage = name;
        await RunAsync(task, cancellation, work);
    }

    internal static async Task<List<StudioTask>> ListAsync() =>
        await StudioStorage.ReadAsync(FileName, () => new List<StudioTask>());

    internal static async Task SaveAsync(StudioTask task)
    {
        await Gate.WaitAsync();
        try
        {
            var items = await ListAsync();
            task.Updated = DateTimeOffset.UtcNow;
            var index = items.FindIndex(t => t.Id == task.Id);
            if (index >= 0) items[index] = task; else items.Add(task);
            // Past 1000 entries the least recently updated are dropped; with 1001 entries, the one
            // with the oldest Updated goes.
            if (items.Count > 1000) items = items.OrderByDescending(t => t.Updated).Take(1000).ToList();
            Directory.CreateDirectory(StudioStorage.Root);
            await JsonStore.SaveAsync(FileName, items);
        }
        finally { Gate.Release(); }
        // Raised after the gate is released, so a handler can save again without blocking; a
        // failed save skips it.
        Changed?.Invoke();
    }

    internal static async Task RecoverAsync()
    {
        // A task still recorded as running is marked paused with a note that finished results are
        // kept; each is saved separately.
        foreach (var task in (await ListAsync()).Where(t => t.State == "进行中"))
        {
            task.State = "已暂停";
            task.Error = "上次运行中断，已完成的结果保留。";
            await SaveAsync(task);
        }
    }

    internal static async Task ImportAdvancedAsync(string? sourceRoot = null)
    {
        var root = sourceRoot ?? Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.MyVideos), "短剧剪辑助手");
        if (!Directory.Exists(root)) return;
        // Reparse points are skipped so linked folders are not walked, and unreadable folders are
        // ignored rather than ending the scan.
        var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint };
        var items = await ListAsync();
        // Imported entries store the source file path as Request, so this set, ignoring case,
        // keeps later imports from adding a file twice.
        var existing = items.Select(t => t.Request).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var file in Directory.EnumerateFiles(root, "本机处理任务.json", options).Take(500))
        {
            if (existing.Contains(file)) continue;
            try
            {
                var old = await StudioStorage.ReadAsync<AdvancedTask>(file,
                    () => throw new IOException("任务文件缺失。"));
                old.Validate();
                var entry = new StudioTask { Name = AdvancedProduction.Name(old.Entry), Kind = "advanced",
                    State = old.Prepared == null ? "已暂停" : "已完成",
                    Stage = old.Prepared == null ? "可恢复制作" : "结果已保留", Request = file,
                    Folder = Path.GetDirectoryName(file) };
                // With a prepared result the entry is completed and its project is written to the
                // imported folder, named by the entry id as 32 hex digits.
                if (old.Prepared != null)
                {
                    var folder = Path.Combine(StudioStorage.Root, "imported");
                    Directory.CreateDirectory(folder);
                    entry.Result = Path.Combine(folder, entry.Id.ToString("N") + ".vwbproject");
                    await JsonStore.SaveAsync(entry.Result,
                        StudioStorage.Document(old.Prepared, old.Ratio, 0));
                }
                await SaveAsync(entry);
                existing.Add(file);
            }
            // 文件不可读/JSON 不合规（含 Validate 的 ArgumentException）算坏记录跳过；其余异常向上传播。
            catch (Exception exception) when (exception is IOException or JsonException
                or ArgumentException or UnauthorizedAccessException)
            { Trace.TraceWarning("旧任务读取失败：{0}", exception.Message); }
        }
    }

    internal static bool Pause(Guid id)
    {
        // Returns true only for work running now; the paused state itself is written by RunAsync
        // when the work observes the cancellation.
        lock (Active)
            if (Active.TryGetValue(id, out var cancellation))
            { cancellation.Cancel(); return true; }
        return false;
    }

    internal static async Task RunAsync(StudioTask task, CancellationTokenSource cancellation,
        Func<CancellationToken, Task> work)
    {
        lock (Active)
        {
            // Throws before registering, so the running entry and its source are left untouched.
            if (Active.ContainsKey(task.Id)) throw new IOException("任务已在运行。");
            Active.Add(task.Id, cancellation);
        }
        using var scope = Spending.Scope(task.Id);
        try
        {
            task.State = "进行中";
            task.Error = "";
            await SaveAsync(task);
            await work(cancellation.Token);
            // Work that returns normally after a pause request is still recorded as paused.
            cancellation.Token.ThrowIfCancellationRequested();
            task.State = "已完成";
            task.Stage = "处理完成";
        }
        catch (OperationCanceledException)
        {
            task.State = "已暂停";
            task.Error = "已暂停，完成的结果保留。";
            throw;
        }
        catch (Exception exception)
        {
            // A failure that arrives after cancellation counts as a pause; otherwise the task is
            // unfinished, with a user-facing reason.
            task.State = cancellation.IsCancellationRequested ? "已暂停" : "未完成";
            task.Error = StudioUserText.Reason(exception);
            throw;
        }
        finally
        {
            // Unregistered before the final save, which records the outcome on every path before
            // the exception is rethrown.
            lock (Active) Active.Remove(task.Id);
            await SaveAsync(task);
        }
    }
}
