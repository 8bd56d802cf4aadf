/*
 * Estimates and confirms spending, queues background creation and multi-role dubbing work, and
 * keeps autosave history, all saved as JSON under one storage root. The Add methods write a
 * request file and a task record to disk. Start then runs a single pump that re-reads the task
 * list before each task and runs the oldest waiting one. PauseAll and the pump share the Paused
 * flag and the active cancellation source. ProjectHistory writes each saved version to its own
 * file plus a session index. On startup, that index tells whether the previous session ended
 * without a clean close.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace VideoWorkbench;

/// <summary>
/// Budget dialog: edits the budget settings and lists the estimated spending records newest first,
/// with a running total for today below them.
/// </summary>
sealed class SpendingDialog : StudioDialog
{
    /// <summary>
    /// Replaced by the loaded settings once the window loads. Saving writes the three edited values
    /// back into that same instance, so any other settings it carries keep their loaded values.
    /// </summary>
    BudgetSettings settings = new();
    readonly CheckBox enabled;
    readonly TextBox taskLimit;
    readonly TextBox dailyLimit;
    readonly DataGrid records;

    internal SpendingDialog()
        : base("费用与预算", "开始生成前查看预计费用，接近预算时提醒，超过预算停止新的提交。已生成内容优先复用；费用待确认的项目会先询问。这里显示估算记录，实际费用以服务平台账单为准。")
    {
        enabled = new CheckBox { Content = "开启预算保护", IsChecked = true };
        taskLimit = new TextBox { Text = "30" };
        dailyLimit = new TextBox { Text = "100" };
        records = Table(230);
        Body.Children.Add(enabled);
        UniformGrid grid = new() { Columns = 2 };
        Field(grid, "单次预算（元）", taskLimit);
        Field(grid, "今日预算（元）", dailyLimit);
        Body.Children.Add(grid);
        Column(records, "项目", "Name");
        Column(records, "预计费用（元）", "Estimated");
        Column(records, "状态", "State");
        Column(records, "时间", "Time");
        Body.Children.Add(records);
        Body.Children.Add(Text("失败或中断的提交可能已经扣费，会保留估算占用。请先在平台核对，再标记“确认未扣费”；不会自动再次提交费用不明的任务。"));
        Command("确认所选未扣费", async () =>
        {
            // A missing selection surfaces as an ArgumentException carrying the prompt text,
            // instead of silently doing nothing.
            SpendingEntry entry = records.SelectedItem as SpendingEntry ?? throw new ArgumentException("请选择记录。");
            if (MessageBox.Show(this, "请确认已在服务平台核对，这条提交没有扣费。", "核对费用", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                await Spending.MarkAsync(entry, "确认未扣费");
                // Reloads so the table and today's total both reflect the changed state.
                await LoadAsync();
            }
        });
        Command("关闭", () => { Close(); return Task.CompletedTask; });
        Command("保存预算", async () =>
        {
            // Both amounts are parsed with the current culture and have no range check, so zero or
            // negative limits are accepted as typed.
            if (!decimal.TryParse(taskLimit.Text, out decimal task) || !decimal.TryParse(dailyLimit.Text, out decimal daily)) throw new ArgumentException("请填写预算金额。");
            settings.TaskLimit = task;
            settings.DailyLimit = daily;
            settings.Enabled = enabled.IsChecked == true;
            await Spending.SaveSettingsAsync(settings);
            Message.Text = "预算已保存。";
        }, true);
        // Runs as an async event handler, so load failures are caught and shown in the message
        // line instead of escaping the handler.
        Loaded += async (_, _) =>
        {
            try
            {
                settings = await Spending.SettingsAsync();
                enabled.IsChecked = settings.Enabled;
                taskLimit.Text = settings.TaskLimit.ToString();
                dailyLimit.Text = settings.DailyLimit.ToString();
                await LoadAsync();
            }
            catch (Exception error) { Message.Text = error.Message; }
        };
    }

    /// <summary>
    /// Replaces the table contents and recomputes today's estimated total from the same entry list.
    /// </summary>
    async Task LoadAsync()
    {
        List<SpendingEntry> entries = await Spending.EntriesAsync();
        records.ItemsSource = entries.OrderByDescending(e => e.Time).ToList();
        DateTimeOffset time = DateTimeOffset.UtcNow;
        // "Today" is the calendar day at a fixed UTC+8 offset, whatever the machine's time zone.
        // For example, an entry at 17:00 UTC on one day falls on the next day's date.
        DateTime today = time.ToOffset(TimeSpan.FromHours(8)).Date;
        // Entries marked as confirmed uncharged drop out of the total, but failed or interrupted
        // ones still count. The format shows at most four decimals, so 12.5 prints as "12.5".
        Message.Text = $"今日预计已提交 {entries.Where(e => e.Time.ToOffset(TimeSpan.FromHours(8)).Date == today && e.State != "确认未扣费").Sum(e => e.Estimated):0.####} 元。";
    }
}

internal sealed class SpendingConfirmDialog : StudioDialog
{
    readonly TextBox amount;
    readonly CheckBox remember;
    /// <summary>
    /// Stays "not confirmed, cost 0" unless the confirm button succeeds, so closing or cancelling
    /// reads as a refusal.
    /// </summary>
    internal SpendingDecision Decision { get; private set; } = new(false, 0, false);
    internal SpendingConfirmDialog(SpendingQuote quote, decimal? estimate, decimal available)
        : base("费用确认", estimate == null ? "这一步暂时无法可靠估算费用。输入预计费用后继续；留空或取消将停止提交。" : "这一步预计将使用你的额度。确认后才会提交；路线或内容变化后需要重新确认。")
    {
        // With no estimate the box starts empty, and the user must type an amount before
        // continuing.
        amount = new TextBox { Text = estimate?.ToString("0.####") ?? "" };
        remember = new CheckBox { Content = "暂时记住到预算变化为止" };
        UniformGrid grid = new() { Columns = 1 };
        Field(grid, estimate == null ? "输入预计费用（元）" : "预计费用（元）", amount);
        Body.Children.Add(Text($"{quote.Name}：{quote.Basis}\n当前剩余预算 {available:0.####} 元。"));
        Body.Children.Add(grid);
        // The remember option is offered only when the cost could not be estimated.
        if (estimate == null) Body.Children.Add(remember);
        Command("取消", () => { DialogResult = false; return Task.CompletedTask; });
        Command("确认并继续", () =>
        {
            // Text that does not parse, zero or a negative value throws and leaves the dialog
            // open.
            if (!decimal.TryParse(amount.Text, out decimal cost) || cost <= 0) throw new ArgumentException("请填写大于0的预计费用。");
            // Remember is true only if there was no estimate and the box is checked, so an unseen
            // checkbox can never set it.
            Decision = new SpendingDecision(true, cost, estimate == null && remember.IsChecked == true);
            DialogResult = true;
            return Task.CompletedTask;
        }, true);
    }
}

/// <summary>
/// Runs queued tasks one at a time on a single pump loop. Completion exposes the current pump so
/// callers can await it.
/// </summary>
sealed class StudioQueue
{
    /// <summary>
    /// Set while PumpAsync is running, so Start never launches a second loop.
    /// </summary>
    bool pumping;
    CancellationTokenSource? active;
    internal Task Completion { get; private set; } = Task.CompletedTask;
    internal bool Paused { get; private set; }
    /// <summary>
    /// Stops the loop after the current task and cancels that task's token. A later Start clears
    /// Paused again.
    /// </summary>
    internal void PauseAll()
    {
        Paused = true;
        active?.Cancel();
    }
    /// <summary>
    /// Validates both inputs, then creates a task folder holding the request file and saves the
    /// task record.
    /// </summary>
    internal static async Task<StudioTask> AddCreationAsync(CompositionDocument document, CreationRecipe recipe)
    {
        document.Validate();
        recipe.Validate();
        StudioTask task = New("一键创作 · " + recipe.Name, "creation");
        task.Request = Path.Combine(task.Folder, "制作任务.json");
        CreationRequest request = new()
        {
            Original = document,
            Working = StudioStorage.Document(document.Project, document.AspectRatio),
            Recipe = JsonSerializer.Deserialize<CreationRecipe>(JsonSerializer.Serialize(recipe, JsonStore.Options), JsonStore.Options)!
        };
        request.Validate();
        // The request file is written before the task record, so a saved task never points to a
        // request file that does not exist yet.
        await JsonStore.SaveAsync(task.Request, request);
        await StudioTasks.SaveAsync(task);
        return task;
    }
    internal static async Task<StudioTask> AddRolesAsync(MultiRoleTask value)
    {
        value.Validate();
        // Reuses an existing dubbing task for the same request file if it is neither finished nor
        // in progress; otherwise a new record is made.
        StudioTask task = (await StudioTasks.ListAsync()).FirstOrDefault(t => t.Kind == "roles" && t.Request == value.FileName && t.State is not "已完成" and not "进行中") ?? new StudioTask { Name = "多角色配音", Kind = "roles", Folder = value.Folder, Request = value.FileName };
        // Checked before the request is saved, so a duplicate enqueue throws without overwriting
        // the file of a task that is already queued or running.
        if ((await StudioTasks.ListAsync()).Any(t => t.Request == value.FileName && t.State is "进行中" or "等待")) throw new IOException("这个配音任务已经在队列中。");
        await value.SaveAsync();
        task.State = "等待"; task.Error = "";
        await StudioTasks.SaveAsync(task);
        return task;
    }
    internal static StudioTask New(string name, string kind)
    {
        StudioTask task = new() { Name = name, Kind = kind };
        // Each task gets its own folder under jobs, named by its Id in 32-digit hex.
        task.Folder = Path.Combine(StudioStorage.Root, "jobs", task.Id.ToString("N"));
        Directory.CreateDirectory(task.Folder);
        return task;
    }
    internal void Start()
    {
        Paused = false;
        // If a pump is still running, only Paused is cleared and that loop keeps going.
        if (!pumping) Completion = PumpAsync();
    }
    async Task PumpAsync()
    {
        pumping = true;
        try
        {
            while (!Paused)
            {
                List<StudioTask> tasks = await StudioTasks.ListAsync();
                // The oldest waiting task of either kind goes first. The list is re-read each
                // pass, so tasks added meanwhile are seen, and the loop ends when none are
                // waiting.
                StudioTask? task = tasks.Where(t => t.Kind is "creation" or "roles" && t.State == "等待").OrderBy(t => t.Created).FirstOrDefault();
                if (task == null) break;
                using CancellationTokenSource cancellation = new();
                // Published so PauseAll can cancel this task. It is cleared in finally before the
                // source is disposed at the end of the iteration.
                active = cancellation;
                try
                {
                    await StudioTasks.RunAsync(task, cancellation, async token =>
                    {
                        // Shared by the stage callback to limit progress saves to about one per
                        // second per task.
                        DateTimeOffset last = DateTimeOffset.MinValue;
                        if (task.Kind == "creation")
                        {
                            await CreationPipeline.RunAsync(task, stage =>
                                {
                                    task.Stage = StudioUserText.Stage(stage);
                                    // The save is fire-and-forget. For example, stages reported at
                                    // 0.2 s and 0.8 s after a save trigger no new save, and the
                                    // first one after 1 s does.
                                    if (DateTimeOffset.UtcNow - last > TimeSpan.FromSeconds(1)) { last = DateTimeOffset.UtcNow; _ = SaveProgressAsync(task); }
                                }, token);
                        }
                        else
                        {
                            MultiRoleTask roles = await MultiRoleTask.LoadAsync(task.Request);
                            CompositionProject project = await MultiRoleProduction.GenerateAsync(roles, new DubbingSpeech(), stage =>
                            {
                                task.Stage = StudioUserText.Stage(stage);
                                if (DateTimeOffset.UtcNow - last > TimeSpan.FromSeconds(1)) { last = DateTimeOffset.UtcNow; _ = SaveProgressAsync(task); }
                            }, token);
                            // The dubbing result is saved into the task folder as a project
                            // document at the ratio stored in the request.
                            task.Result = Path.Combine(task.Folder, "配音结果.vwbproject");
                            await JsonStore.SaveAsync(task.Result, StudioStorage.Document(project, roles.Ratio), token);
                        }
                    });
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception error)
                {
                    // A failing task is only logged here, so the loop goes on to the next waiting
                    // task.
                    Trace.TraceWarning("队列任务未完成：{0}", error.Message);
                }
                finally
                {
                    active = null;
                }
            }
        }
        catch (Exception error)
        {
            // Reached when reading the task list fails; the pump stops and the pumping flag is
            // cleared.
            Trace.TraceError("任务队列读取失败：{0}", error.Message);
        }
        finally
        {
            pumping = false;
        }
    }

    /// <summary>
    /// Swallows and logs errors, since its callers discard the returned task and nothing would
    /// observe a failure.
    /// </summary>
    static async Task SaveProgressAsync(StudioTask task)
    {
        try { await StudioTasks.SaveAsync(task); }
        catch (Exception error) { Trace.TraceWarning("进度保存失败：{0}", error.Message); }
    }
}

static class StudioStorage
{
    internal static string? TestRoot { get; set; }
    /// <summary>
    /// TestRoot, when set, redirects all storage, including jobs and history.
    /// </summary>
    internal static string Root => TestRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1", "studio");

    /// <summary>
    /// Returns create() for a missing file. It throws IOException for files over 20,000,000 bytes
    /// and for JSON that deserializes to null.
    /// </summary>
    internal static async Task<T> ReadAsync<T>(string path, Func<T> create)
    {
        if (!File.Exists(path)) return create();
        FileInfo info = new(path);
        if (info.Length > 20_000_000) throw new IOException("保存记录过大，请检查文件。");
        return await Task.Run(async () =>
        {
            string text = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            T? value = JsonSerializer.Deserialize<T>(text, JsonStore.Options);
            return value ?? throw new IOException("保存记录不完整。");
        }).ConfigureAwait(false);
    }

    internal static CompositionDocument Document(CompositionProject project, string ratio, double cursor = 0, IEnumerable<VideoInfo>? library = null)
    {
        CompositionDocument document = new() { Project = project.Clone(), AspectRatio = ratio, Cursor = cursor };
        // Joins the given library with each clip's video info and drops repeats by path, ignoring
        // case. The first entry wins, so given library items take precedence over clip infos.
        document.Library = (library ?? []).Concat(project.Clips.Select(c => c.Info)).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase).ToList();
        document.Validate();
        return document;
    }
}

sealed class HistoryVersion
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "自动保存";
    public DateTimeOffset Time { get; set; } = DateTimeOffset.UtcNow;
    public string File { get; set; } = "";
    public string Hash { get; set; } = "";
    public double Duration { get; set; }
    /// <summary>
    /// Shows the time in local time with month and day but no year, followed by the name.
    /// </summary>
    public override string ToString() => Time.ToLocalTime().ToString("MM-dd HH:mm:ss") + " · " + Name;
}

sealed class HistorySession
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public List<HistoryVersion> Versions { get; set; } = [];
    public bool CleanExit { get; set; }
}

sealed class ProjectHistory
{
    internal HistorySession Session { get; private set; } = new();
    /// <summary>
    /// Each ProjectHistory instance writes to a folder of its own, named after its session Id.
    /// </summary>
    internal string Folder => Path.Combine(StudioStorage.Root, "history", Session.Id.ToString("N"));
    internal static string Recent => Path.Combine(StudioStorage.Root, "history", "recent.json");
    internal static async Task<HistorySession?> InterruptedAsync()
    {
        if (!File.Exists(Recent)) return null;
        HistorySession value = await StudioStorage.ReadAsync(Recent, () => new HistorySession());
        // A session counts as interrupted only if it saved at least one version and never reached
        // CloseAsync.
        return !value.CleanExit && value.Versions.Count > 0 ? value : null;
    }
    internal async Task SaveAsync(CompositionDocument document, string name, bool force = false)
    {
        await gate.WaitAsync();
        try
        {
            string hash = await Task.Run(() =>
            {
                document.Validate();
                // The hash covers only project, library and aspect ratio, so a change to the
                // cursor alone does not create a new version.
                return DubbingProject.Hash(JsonSerializer.Serialize(new { document.Project, document.Library, document.AspectRatio }, JsonStore.Options));
            });
            // Unless forced, a state identical to the last version is skipped.
            if (!force && Session.Versions.LastOrDefault()?.Hash == hash) return;
            Directory.CreateDirectory(Folder);
            HistoryVersion version = new() { Name = name, Hash = hash, Duration = document.Project.Duration };
            version.File = Path.Combine(Folder, version.Id.ToString("N") + ".vwbproject");
            await Task.Run(() => JsonStore.SaveAsync(version.File, document));
            Session.Versions.Add(version);
            Session.CleanExit = false;
            // Keeps the newest 60 versions. With 61 entries, the oldest one is removed from the
            // index, and its file is deleted after both indexes are saved.
            HistoryVersion[] old = Session.Versions.Take(Math.Max(0, Session.Versions.Count - 60)).ToArray();
            Session.Versions.RemoveAll(old.Contains);
            await JsonStore.SaveAsync(Path.Combine(Folder, "history.json"), Session);
            await JsonStore.SaveAsync(Recent, Session);
            // Only files inside this session's own folder are deleted.
            foreach (HistoryVersion item in old)
                if (Path.GetDirectoryName(Path.GetFullPath(item.File)) == Folder && File.Exists(item.File)) File.Delete(item.File);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Marks a clean exit so InterruptedAsync will not offer this session. Nothing is written if no
    /// version was saved.
    /// </summary>
    internal async Task CloseAsync()
    {
        await gate.WaitAsync();
        try
        {
            Session.CleanExit = true;
            if (Session.Versions.Count > 0)
            {
                await JsonStore.SaveAsync(Path.Combine(Folder, "history.json"), Session);
                await JsonStore.SaveAsync(Recent, Session);
            }
        }
        finally { gate.Release(); }
    }
    internal static async Task<List<HistoryVersion>> AllAsync()
    {
        string folder = Path.Combine(StudioStorage.Root, "history");
        if (!Directory.Exists(folder)) return [];
        List<HistoryVersion> result = [];
        // Matches only files named history.json, so recent.json is not read twice. An unreadable
        // session is logged and skipped.
        foreach (string path in Directory.EnumerateFiles(folder, "history.json", SearchOption.AllDirectories))
        {
            try
            {
                HistorySession value = await StudioStorage.ReadAsync(path, () => new HistorySession());
                result.AddRange(value.Versions.Where(v => File.Exists(v.File)));
            }
            catch (Exception error) when (error is IOException or JsonException)
            {
                Trace.TraceWarning("历史记录读取失败：{0}", error.Message);
            }
        }
        // Versions from all sessions, newest first, capped at 600, and only those whose file still
        // exists.
        return result.OrderByDescending(v => v.Time).Take(600).ToList();
    }
    /// <summary>
    /// Serializes SaveAsync and CloseAsync so the version list and index files are never written
    /// concurrently.
    /// </summary>
    readonly SemaphoreSlim gate = new(1);
}

/// <summary>
/// Queue record saved by StudioTasks. Kind picks the runner, and the pump starts only records in
/// the waiting state.
/// </summary>
sealed class StudioTask
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "制作任务";
    public string Kind { get; set; } = "operation";
    public string State { get; set; } = "等待";
    public string Stage { get; set; } = "";
    public string Error { get; set; } = "";
    public string Folder { get; set; } = "";
    public string Request { get; set; } = "";
    public string Result { get; set; } = "";
    public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow;
    public DateTimeOffset Updated { get; set; } = DateTimeOffset.UtcNow;
    public override string ToString() => $"{Name} · {State}";
}
