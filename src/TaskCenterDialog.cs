/*
 * Shows saved studio tasks, newest first, and refreshes whenever StudioTasks reports a change.
 * Resume, apply and open-folder work on the single selected row. The queue button pauses or
 * restarts the shared StudioQueue and updates its own caption.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

/// <summary>
/// Lists the saved studio tasks. A task is continued through the caller's resume, a finished
/// project result is applied through applyFile, and the background queue can be started or paused.
/// </summary>
internal sealed class TaskCenterDialog : StudioDialog
{
    private readonly StudioQueue queue;
    private readonly Func<StudioTask, Task> resume;
    private readonly Func<string, Task> applyFile;
    private readonly DataGrid grid = Table(340);
    private readonly Button queueToggle;

    /// <summary>
    /// While set, continuing a utility task closes the task center and leaves the task in
    /// DeferredTask, so the caller resumes it once this modal window is gone.
    /// </summary>
    internal bool DeferUtilityResume { get; init; }
    internal StudioTask? DeferredTask { get; private set; }

    internal TaskCenterDialog(StudioQueue queue, Func<StudioTask, Task> resume, Func<string, Task> applyFile)
        : base("任务中心", "查看制作任务的进度。未完成的任务可以继续，已完成的任务可以应用结果；原素材和已生成的文件都会保留。")
    {
        this.queue = queue;
        this.resume = resume;
        this.applyFile = applyFile;
        Width = 860; Height = 640;
        Column(grid, "任务", nameof(StudioTask.Name), width: 2);
        Column(grid, "状态", nameof(StudioTask.State));
        Column(grid, "阶段", nameof(StudioTask.Stage), width: 1.5);
        Column(grid, "说明", nameof(StudioTask.Error), width: 2);
        grid.SelectionMode = DataGridSelectionMode.Single;
        Body.Children.Add(grid);
        Command("打开文件夹", OpenFolderAsync);
        // The caption starts from the queue's current state.
        queueToggle = Command(queue.Paused ? "继续队列" : "暂停队列", ToggleQueueAsync);
        Command("应用结果", ApplyAsync);
        Command("继续任务", ResumeAsync, true);
        Loaded += async (_, _) => await RefreshAsync();
        // Unsubscribed on Closed, so a closed dialog no longer refreshes.
        StudioTasks.Changed += OnTasksChanged;
        Closed += (_, _) => StudioTasks.Changed -= OnTasksChanged;
    }

    /// <summary>
    /// Queued on the dialog's Dispatcher, so the refresh touches the grid on the dialog's thread.
    /// </summary>
    private void OnTasksChanged() => Dispatcher.InvokeAsync(RefreshAsync);

    private async Task RefreshAsync()
    {
        // The new list holds new objects, so the selection is restored by Id. If that task is
        // gone, nothing is selected.
        var selected = (grid.SelectedItem as StudioTask)?.Id;
        var tasks = (await StudioTasks.ListAsync()).OrderByDescending(t => t.Updated).ToList();
        grid.ItemsSource = tasks;
        grid.SelectedItem = tasks.FirstOrDefault(t => t.Id == selected);
        // For example, 5 tasks with 1 running and 2 waiting give "共 5 个任务 · 进行中 1 · 等待 2".
        Message.Text = tasks.Count == 0 ? "还没有制作任务。" :
            $"共 {tasks.Count} 个任务 · 进行中 {tasks.Count(t => t.State == "进行中")} · 等待 {tasks.Count(t => t.State == "等待")}" +
            (queue.Paused ? " · 队列已暂停" : "");
    }

    private StudioTask Selected() => grid.SelectedItem as StudioTask ?? throw new ArgumentException("请先选择一个任务。");

    private async Task ResumeAsync()
    {
        var task = Selected();
        // Completed and running tasks cannot be continued.
        if (task.State is "已完成" or "进行中") throw new ArgumentException(task.State == "已完成" ? "任务已完成，可直接应用结果。" : "任务正在进行，请等待完成。");
        if (DeferUtilityResume && task.Kind == "utility")
        {
            DeferredTask = task;
            // Setting DialogResult closes the modal task center, and the caller then reads
            // DeferredTask.
            DialogResult = true;
            return;
        }
        await resume(task);
        await RefreshAsync();
    }

    private async Task ApplyAsync()
    {
        var task = Selected();
        // Only a completed task whose result is an existing .vwbproject file can be applied.
        if (task.State != "已完成" || !task.Result.EndsWith(".vwbproject", StringComparison.OrdinalIgnoreCase) || !File.Exists(task.Result))
            throw new IOException("这个任务没有可应用的项目结果。");
        await applyFile(task.Result);
        Message.Text = "结果已应用到当前项目，可撤销。";
    }

    private Task ToggleQueueAsync()
    {
        if (queue.Paused) queue.Start(); else queue.PauseAll();
        queueToggle.Content = queue.Paused ? "继续队列" : "暂停队列";
        return RefreshAsync();
    }

    private Task OpenFolderAsync()
    {
        var task = Selected();
        if (!Directory.Exists(task.Folder)) throw new IOException("任务文件夹已不存在。");
        Process.Start(new ProcessStartInfo { FileName = task.Folder, UseShellExecute = true });
        return Task.CompletedTask;
    }
}
