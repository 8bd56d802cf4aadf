/*
 * Dialog that shows storage usage per save location, saves update and preview-retention
 * preferences, cleans previews through the cleanup delegate it is given, and opens a selected
 * location's folder. Refresh, clean and save go through StartAsync and RunAsync, which allow one
 * run at a time, disable the controls meanwhile and turn exceptions into message text. One
 * CancellationTokenSource serves the dialog's lifetime: closing cancels it, and it is disposed
 * either by OnClosed or, if a run is still going, by that run's finally block. Completion holds
 * the latest run.
 */
using System.Diagnostics;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class StorageManagementDialog : StudioDialog {
    private readonly DataGrid usage; private readonly CheckBox updates; private readonly ComboBox days; private readonly List<Button> actions;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Receives the cutoff and token only; the dialog never passes protected files itself.
    /// </summary>
    private readonly Func<DateTime, CancellationToken, Task<StorageCleanup>> cleanup;
    private string recordings = "";
    private bool busy, closed; internal Task Completion { get; private set; } = Task.CompletedTask;
    internal StorageManagementDialog(Func<DateTime, CancellationToken, Task<StorageCleanup>> cleanup) : base("存储管理", "查看本软件保存的预览、制作记录、本机功能、更新和屏幕录制各占多少空间。清理只删除闲置的流畅预览，不会删除原素材、项目或成品。") {
        this.cleanup = cleanup;
        usage = Table(220);
        Column(usage, "内容", nameof(StorageUsage.Name)); Column(usage, "大小", nameof(StorageUsage.Size)); Column(usage, "文件数", nameof(StorageUsage.Files)); Column(usage, "位置", nameof(StorageUsage.Folder), true, 3);
        usage.SelectionMode = DataGridSelectionMode.Single; Body.Children.Add(usage);
        updates = new CheckBox { Content = "启动时检查更新", Margin = new(0, 8, 0, 8) }; Body.Children.Add(updates);
        // The item order matches the index array {7, 14, 30, 0} used below, so "永久" maps to 0
        // days.
        days = new ComboBox { ItemsSource = new[] { "7 天", "14 天", "30 天", "永久" }, MinWidth = 160 }; Field(Body, "预览保留", days);
        // OpenAsync sits in actions so it is disabled while busy, but it is not routed through
        // StartAsync or RunAsync.
        actions = [Command("刷新", RequestRefresh), Command("清理预览", RequestClean), Command("保存偏好", RequestSave), Command("打开位置", OpenAsync)];
        // Closing stays possible while a count or cleanup runs; it stops the work.
        Command("关闭", Cancel, true);
        Loaded += OnLoaded; Closed += OnClosed;
    }

    private void SetBusy(bool value) {
        busy = value;
        foreach (var button in actions) button.IsEnabled = !value;
        updates.IsEnabled = days.IsEnabled = !value;
    }

    private Task StartAsync(Func<Task> action) {
        // A request made while busy or after closing is dropped and reports as already complete.
        if (busy || closed) return Task.CompletedTask;
        Completion = RunAsync(action);
        return Completion;
    }

    /// <summary>
    /// When the dialog closed mid-run, OnClosed saw busy and left the token source alone, so this
    /// run's finally disposes it instead of touching controls.
    /// </summary>
    private async Task RunAsync(Func<Task> action) {
        SetBusy(true);
        try { await action(); } catch (OperationCanceledException) { if (!closed) Message.Text = "已停止，完成的清理已保留。"; }
        catch (Exception ex) { if (!closed) Message.Text = StudioUserText.Reason(ex); Trace.TraceWarning("存储管理未完成：{0}", ex); }
        finally { if (closed) lifetime.Dispose(); else SetBusy(false); }
    }

    // 打开弹窗后，偏好和磁盘统计都在后台加载。
    private async Task InitializeAsync() => await RunAsync(async () => {
        // Neither load takes the lifetime token, so closing is noticed only by the check after
        // both finish.
        var preference = await GeneralPreferences.LoadAsync();
        var recording = await ScreenRecordingOptions.LoadAsync();
        if (closed) return;
        updates.IsChecked = preference.CheckUpdatesAtStartup;
        // A stored value outside {7, 14, 30, 0} gives index -1, which leaves the box with no
        // selection.
        days.SelectedIndex = Array.IndexOf(new[] { 7, 14, 30, 0 }, preference.PreviewDays);
        recordings = recording.OutputFolder;
        await RefreshAsync();
    });

    private async Task RefreshAsync() {
        Message.Text = "正在统计保存内容，可以随时关闭。";
        var rows = new List<StorageUsage>();
        // Locations are measured one at a time and a fresh array is bound after each, so rows
        // appear progressively and the grid sees a new source each time.
        foreach (var location in StorageManagement.Locations(recordings)) {
            rows.Add(await StorageManagement.MeasureAsync(location, lifetime.Token));
            if (!closed) usage.ItemsSource = rows.ToArray();
        }
        if (!closed) Message.Text = "统计完成。可选择一项打开保存位置；制作记录中也包含预览内容。";
    }

    private async Task SaveAsync() {
        GeneralPreferences preference = new() { CheckUpdatesAtStartup = updates.IsChecked == true, PreviewDays = new[] { 7, 14, 30, 0 }[days.SelectedIndex] };
        await preference.SaveAsync(lifetime.Token);
        if (!closed) Message.Text = "偏好已保存。清理只会在点击“清理预览”时执行。";
    }

    private async Task CleanAsync() {
        // The local days shadows the field, hence this.days for the combo box.
        var days = new[] { 7, 14, 30, 0 }[this.days.SelectedIndex];
        // Zero means keep forever: with the cutoff at MinValue, every file counts as recent and
        // none is deleted.
        var cutoff = days == 0 ? DateTime.MinValue : DateTime.UtcNow.AddDays(-days);
        Message.Text = "正在清理闲置预览";
        var result = await cleanup(cutoff, lifetime.Token);
        // Refreshing after cleanup lets the table show the freed space before the result message
        // replaces the status.
        await RefreshAsync();
        if (!closed) Message.Text = $"已清理 {result.Deleted:N0} 个文件，释放 {StorageManagement.Format(result.Bytes)}；{result.Skipped:N0} 项暂不可清理。";
    }

    private Task OpenAsync() {
        if (usage.SelectedItem is not StorageUsage row) throw new IOException("请选择一项保存内容。");
        if (!Directory.Exists(row.Folder)) throw new IOException("还没有保存这类内容。");
        // UseShellExecute is needed for a folder path to open in the system file browser instead
        // of being run as a program.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(row.Folder) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    private Task RequestRefresh() => StartAsync(RefreshAsync);

    private Task RequestClean() => StartAsync(CleanAsync);

    private Task RequestSave() => StartAsync(SaveAsync);

    private Task Cancel() { Close(); return Task.CompletedTask; }

    /// <summary>
    /// async void because it is an event handler; InitializeAsync goes through RunAsync, which
    /// catches its exceptions.
    /// </summary>
    private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e) {
        Completion = InitializeAsync();
        await Completion;
    }

    // 停止后台工作；仍在运行时由后台任务结束后释放。
    private void OnClosed(object? sender, EventArgs e) {
        // Set before cancelling so runs that finish afterward skip updating controls and dispose
        // the token source themselves.
        closed = true;
        lifetime.Cancel();
        if (!busy) lifetime.Dispose();
    }
}
