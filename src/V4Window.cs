/*
 * Builds the people workbench window and routes every button made by Command through GuardAsync,
 * which turns failures into status text and re-enables the controls afterwards. Paid or slow work
 * runs through RunAsync, which holds a single CancellationTokenSource in running. That field is
 * the busy flag checked by RequireIdle, Refresh, the pause button and Closing. The current
 * V4Session is shared by all handlers. Handlers that edit it save it and then hand it back to the
 * people panel, so the panel always shows the saved state.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace VideoWorkbench;

/// <summary>
/// 人物四步工作台: one original video as a V4Session, the cloud people panel, the reference photo,
/// and the four steps of V4Workflow (换人, 换声音, 字幕, 转码导出), run one at a time or all in
/// order. The last task reopens from recent.json.
/// </summary>
internal sealed class V4Window : Window
{
    /// <summary>
    /// Indices 0 to 3 are the step numbers passed to the workflow; ShowSessionAsync treats a next
    /// step of 4 or more as all done, and Report clamps stages into this range.
    /// </summary>
    private static readonly string[] StepNames = ["换人", "换声音", "字幕", "转码导出"];
    private readonly bool diagnostic;
    private readonly V4Workflow workflow;
    private readonly V4PeoplePanel people;
    private readonly TextBlock taskName = new() { FontSize = 19, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock photoName = new() { FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly ProgressBar progress = new() { Height = 6, Maximum = 1, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Every button created through Command is kept here so Refresh can disable them all while work
    /// is running; the pause button is added separately so it stays usable.
    /// </summary>
    private readonly List<Button> commands = [];
    private readonly Button cancel = new() { Content = "暂停", MinWidth = 78, MinHeight = 34, IsEnabled = false };
    private V4Session? session;
    /// <summary>
    /// Non-null only while RunAsync's work is in progress; it is disposed and cleared in RunAsync's
    /// finally block.
    /// </summary>
    private CancellationTokenSource? running;

    internal V4Window(bool diagnostic)
    {
        this.diagnostic = diagnostic;
        // The workflow may ask for the caption review while a step runs, so the dialog is opened
        // through the dispatcher on the UI thread and its task is handed back to the workflow.
        workflow = new V4Workflow(reviewCaptions: (value, _) => Dispatcher.Invoke(() => ReviewCaptionsAsync(value)));
        Title = "人物四步工作台";
        Width = 1_100; Height = 760; MinWidth = 860; MinHeight = 600;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        V5StudioVisuals.Apply(this);
        people = new V4PeoplePanel(SelectPersonAsync, ScanPeopleAsync, ReviewPeopleAsync);
        var root = new DockPanel { Margin = new Thickness(20) };
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var tools = new WrapPanel();
        tools.Children.Add(Command("导入视频", ImportAsync));
        tools.Children.Add(Command("打开任务", OpenAsync));
        DockPanel.SetDock(tools, Dock.Right);
        header.Children.Add(tools);
        header.Children.Add(taskName);
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        var footer = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var steps = new WrapPanel();
        for (var index = 0; index < StepNames.Length; index++)
        {
            // A per-iteration copy is needed because the for variable is shared by all lambdas;
            // without it every step button would see 4 and index past StepNames.
            var step = index;
            steps.Children.Add(Command($"{index + 1}. {StepNames[index]}", () => RunStepAsync(step)));
        }
        steps.Children.Add(Command("一键执行全部步骤", RunAllAsync));
        // Pausing only signals the token; the running work stops where it observes it, and
        // GuardAsync reports the resulting OperationCanceledException as a pause.
        cancel.Click += (_, _) => running?.Cancel();
        steps.Children.Add(cancel);
        footer.Children.Add(steps);
        footer.Children.Add(progress);
        footer.Children.Add(status);
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        var photoRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var photo = Command("选择参考照片", PickPhotoAsync);
        DockPanel.SetDock(photo, Dock.Left);
        photoRow.Children.Add(photo);
        var roles = Command("角色声音", RolesAsync);
        DockPanel.SetDock(roles, Dock.Right);
        photoRow.Children.Add(roles);
        // ReviewCaptionsAsync has no idle check of its own because the workflow also calls it
        // mid-step, so the button checks here.
        var captions = Command("字幕核对", async () => { RequireIdle(); await ReviewCaptionsAsync(Current); });
        DockPanel.SetDock(captions, Dock.Right);
        photoRow.Children.Add(captions);
        var srt = Command("导出字幕", ExportCaptionsAsync);
        DockPanel.SetDock(srt, Dock.Right);
        photoRow.Children.Add(srt);
        var watermark = Command("去水印", WatermarkAsync);
        DockPanel.SetDock(watermark, Dock.Right);
        photoRow.Children.Add(watermark);
        photoRow.Children.Add(photoName);
        DockPanel.SetDock(photoRow, Dock.Top);
        root.Children.Add(photoRow);
        root.Children.Add(people);
        Content = root;
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
        // Restoring runs after the window loads so any warning box has a visible owner, and its
        // errors take the same GuardAsync path as button clicks.
        Loaded += async (_, _) => await GuardAsync(RestoreRecentAsync);
        // Closing is refused while running is set; the user must pause first, and the message
        // explains why.
        Closing += (_, args) => { if (running is not null) { args.Cancel = true; status.Text = "请先暂停当前步骤，再关闭工作台。"; } };
        Refresh();
    }

    private Button Command(string text, Func<Task> action)
    {
        var button = new Button { Content = text, MinHeight = 34, Padding = new Thickness(12, 3, 12, 3), Margin = new Thickness(0, 0, 8, 6) };
        button.Click += async (_, _) => await GuardAsync(action);
        commands.Add(button);
        return button;
    }

    private async Task GuardAsync(Func<Task> action)
    {
        // Cancellation gives a pause message, and other exceptions give a reason text. A warning
        // box is shown only outside diagnostic mode and while the window is visible. The finally
        // Refresh re-enables the buttons once RunAsync has cleared running.
        try { await action(); }
        catch (OperationCanceledException) { status.Text = "已暂停，已经完成的步骤保留。"; }
        catch (Exception exception)
        {
            status.Text = StudioUserText.Reason(exception);
            if (!diagnostic && IsVisible) MessageBox.Show(this, status.Text, "操作尚未完成", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally { Refresh(); }
    }

    private void RequireIdle()
    {
        // Throwing lets GuardAsync show the message instead of starting a second task on the same
        // session.
        if (running is not null) throw new IOException("当前步骤仍在进行，请等待完成或先暂停。");
    }

    /// <summary>
    /// Handlers that need a task read it here, so having no imported video ends in the same
    /// GuardAsync message path.
    /// </summary>
    private V4Session Current => session ?? throw new IOException("请先导入一段 2 秒至 2 分钟的视频。");

    private void Refresh()
    {
        var idle = running is null;
        foreach (var button in commands) button.IsEnabled = idle;
        cancel.IsEnabled = !idle;
        people.Busy = !idle;
        // The count is the number of non-empty WizardFingerprints entries; for example "a", "b",
        // "", "" reads as 2 steps done.
        taskName.Text = session is null ? "人物四步工作台 · 请先导入视频" : session.Name + $" · 已完成到第 {session.WizardFingerprints.Count(value => value.Length > 0)} 步";
        photoName.Text = session is null || session.Photo.Length == 0 ? "尚未选择参考照片" : Path.GetFileName(session.Photo);
        progress.Visibility = idle ? Visibility.Hidden : Visibility.Visible;
    }

    private async Task RestoreRecentAsync()
    {
        var recent = Path.Combine(V4Session.Root, "recent.json");
        // Diagnostic mode never restores. recent.json holds one JSON string path, and a missing
        // file or path leaves the window empty without an error.
        if (diagnostic || !File.Exists(recent)) return;
        var path = JsonSerializer.Deserialize<string>(await File.ReadAllTextAsync(recent), JsonStore.Options);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return;
        await ShowSessionAsync(await V4Session.LoadAsync(path));
    }

    private async Task ShowSessionAsync(V4Session value)
    {
        session = value;
        people.SetSession(value);
        // The workflow reports the index of the next step; for example 2 gives "下一步：3. 字幕".
        var next = await workflow.RestoreStepAsync(value, CancellationToken.None);
        status.Text = next >= 4 ? "四步均已完成，可重新导出或调整后重做。" : $"下一步：{next + 1}. {StepNames[next]}";
    }

    private async Task ImportAsync()
    {
        RequireIdle();
        var dialog = new OpenFileDialog { Title = "选择一段 2 秒至 2 分钟的视频", Filter = "视频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.ts;*.m4v|所有文件|*.*" };
        if (dialog.ShowDialog(this) != true) return;
        status.Text = "正在导入视频";
        // Import runs with CancellationToken.None outside RunAsync, so the pause button cannot
        // stop it.
        await ShowSessionAsync(await V4Session.ImportAsync(dialog.FileName, CancellationToken.None));
        status.Text = "已导入。请先识别人物并核对出场片段，再选择参考照片。";
    }

    private async Task OpenAsync()
    {
        RequireIdle();
        var dialog = new OpenFileDialog { Title = "打开人物工作流任务", Filter = "工作流任务|*.v4task", InitialDirectory = Path.Combine(V4Session.Root, "tasks") };
        if (dialog.ShowDialog(this) != true) return;
        await ShowSessionAsync(await V4Session.LoadAsync(dialog.FileName));
    }

    private async Task PickPhotoAsync()
    {
        RequireIdle();
        var current = Current;
        var dialog = new OpenFileDialog { Title = "选择清晰的单人参考照片", Filter = "图片|*.jpg;*.jpeg;*.png;*.webp;*.bmp" };
        if (dialog.ShowDialog(this) != true) return;
        current.Photo = Path.GetFullPath(dialog.FileName);
        await current.SaveAsync();
        status.Text = "参考照片已更新；换人需要重新生成。";
    }

    private async Task SelectPersonAsync(string id)
    {
        RequireIdle();
        var current = Current;
        V4People.Select(current, id);
        await current.SaveAsync();
        people.SetSession(current);
    }

    private Task ScanPeopleAsync() => RunAsync("识别人物", async token =>
    {
        var current = Current;
        await V4People.ScanAsync(current, message => Dispatcher.Invoke(() => status.Text = message), token);
        people.SetSession(current);
    });

    private async Task ReviewPeopleAsync()
    {
        RequireIdle();
        var current = Current;
        new V4PeopleDialog(current) { Owner = this }.ShowDialog();
        await current.SaveAsync();
        people.SetSession(current);
    }

    /// <summary>Recognises the speakers once (paid, confirmed by the spending rules), then opens the role editor; a confirmed edit replaces the session's roles.</summary>
    private async Task RolesAsync()
    {
        RequireIdle();
        var current = Current;
        // The pattern is also true when RoleVoices is null, so recognition runs only when no lines
        // exist yet; running is cleared again before the dialog opens.
        if (current.RoleVoices is not { Lines.Count: > 0 })
            await RunAsync("识别角色与台词", async token => await V4RoleVoices.RecognizeAsync(current, message => Dispatcher.Invoke(() => status.Text = message), token));
        var dialog = new V4RolesDialog(current, diagnostic) { Owner = this };
        // A cancelled dialog or a null result leaves the session's roles as they were.
        if (dialog.ShowDialog() != true || dialog.Result is null) return;
        current.RoleVoices = dialog.Result;
        await current.SaveAsync();
        status.Text = "角色与音色已确认；换声音需要重新生成。";
    }

    /// <summary>
    /// Opens the caption review on the session's captions; recognition from the dialog goes
    /// through V4Captions. A result the user applies is saved, and true means it is confirmed.
    /// </summary>
    private async Task<bool> ReviewCaptionsAsync(V4Session value)
    {
        var dialog = new V4CaptionsDialog(value, diagnostic, (_, report, token) => V4Captions.RecognizeAsync(value, report, token)) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null) return false;
        // If saving fails, the previous captions are put back so the session in memory matches the
        // saved file, and the exception still reaches the caller.
        var previous = value.Captions;
        value.Captions = dialog.Result;
        try { await value.SaveAsync(); }
        catch { value.Captions = previous; throw; }
        status.Text = dialog.Result.Confirmed ? "字幕已确认。" : "字幕已保存，尚待确认。";
        return dialog.Result.Confirmed;
    }

    /// <summary>Exports the confirmed captions of the task as SRT.</summary>
    private async Task ExportCaptionsAsync()
    {
        RequireIdle();
        var current = Current;
        var dialog = new Microsoft.Win32.SaveFileDialog { Title = "导出字幕", Filter = "SRT 字幕|*.srt", FileName = current.Name + ".srt" };
        if (dialog.ShowDialog(this) != true) return;
        await V4Captions.ExportSrtAsync(current, dialog.FileName, CancellationToken.None);
        status.Text = "字幕已导出：" + dialog.FileName;
    }

    /// <summary>
    /// Resumes one of this workflow's watermark tasks or prepares one for the current edit, works on
    /// its input in the cloud dialog inside the task folder, and accepts a returned result; it
    /// becomes the export's picture only while the edit is unchanged.
    /// </summary>
    private async Task WatermarkAsync()
    {
        RequireIdle();
        var current = Current;
        // Without a signed-in user an empty name is passed to every V4Watermark call.
        var username = AccountClient.User?.Username ?? "";
        var picker = new V4WatermarkTasksDialog(current.WatermarkTasks, V4Watermark.BaseFingerprint(current)) { Owner = this };
        if (picker.ShowDialog() != true) return;
        var task = picker.SelectedTask;
        CompositionDocument? input = null;
        // task and input are set inside the work; if it throws or is paused the exception leaves
        // this method, so the dialog below opens only after both were filled.
        await RunAsync("准备去水印", async token =>
        {
            task ??= await V4Watermark.PrepareAsync(current, username, message => Dispatcher.Invoke(() => status.Text = message), token);
            input = await V4Watermark.TaskInputAsync(current, task, username, token);
        });
        var dialog = new WatermarkRemovalDialog(input!, task!.Folder, null) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null) return;
        // The returned flag chooses the message: true means the result now feeds the export, false
        // means it was kept only in the task history.
        status.Text = await V4Watermark.AcceptAsync(current, task, dialog.Result, username, CancellationToken.None)
            ? "去水印结果已应用，导出将使用这份结果。"
            : "去水印结果已保存在任务历史中；编辑已改变，导出仍使用当前编辑。";
    }

    private Task RunStepAsync(int step) => RunAsync(StepNames[step], async token =>
    {
        // A null output marks a step without a file; a non-null value is the exported path.
        var output = await workflow.RunStepAsync(Current, step, Report, token);
        status.Text = output is null ? $"{StepNames[step]}已完成。" : "已导出：" + output;
    });

    private Task RunAllAsync() => RunAsync("一键执行", async token =>
    {
        var output = await workflow.RunAsync(Current, Report, token);
        status.Text = "四步已完成，成片：" + output;
    });

    private void Report(V4Progress value) => Dispatcher.Invoke(() =>
    {
        // The number shows Stage + 1 while the name index is clamped, so stage 5 would read "6.
        // 转码导出".
        status.Text = $"{value.Stage + 1}. {StepNames[Math.Clamp(value.Stage, 0, 3)]} · {value.Message}";
        // A missing fraction makes the bar indeterminate; a given one is clamped, so 1.2 shows as
        // full.
        progress.IsIndeterminate = value.Fraction is null;
        if (value.Fraction is { } fraction) progress.Value = Math.Clamp(fraction, 0, 1);
    });

    private async Task RunAsync(string title, Func<CancellationToken, Task> work)
    {
        RequireIdle();
        // Reading Current first throws before running is set, so a missing session never leaves
        // the window marked busy.
        _ = Current;
        running = new CancellationTokenSource();
        status.Text = "正在" + title;
        // Refresh here disables every command and enables pause before the work starts.
        Refresh();
        try { await work(running.Token); }
        finally
        {
            // Clearing running in finally holds even on failure or pause; the people panel is
            // refreshed because the work may have changed the session.
            running.Dispose();
            running = null;
            if (session is not null) people.SetSession(session);
        }
    }
}
