/*
 * A resumable workbench dialog that takes videos through shot detection, manual review, plan
 * preparation and export. All steps read and change one shared session object, and after each
 * change the dialog saves it to the working folder. The `Refresh` method rebuilds every list from
 * the session. The `binding` flag stops control events fired during a rebuild from changing the
 * session. Long steps go through `RunAsync`, which reads the fields, saves, runs the step through
 * `Begin` and then refreshes. Closing the window is cancelled once so the session can be saved,
 * then closing is requested again.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VideoWorkbench;

/// <summary>分镜、合并、勾选、自动粗剪、导出串联的可续跑编排工作台。</summary>
internal sealed class ShotWorkflowDialog : UtilityDialog
{
    /// <summary>
    /// The single mutable state for the whole dialog. Every handler edits it in place, and
    /// `SaveAsync` persists a copy of it.
    /// </summary>
    private readonly ShotWorkflowSession session;
    private readonly StackPanel sources = new(), pairs = new(), recipes = new(), results = new();
    private readonly UniformGrid shots = new() { Columns = 4 };
    private readonly TextBlock summary = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = ProductVisuals.Muted,
        Margin = new Thickness(0, 0, 0, 16)
    };
    private readonly TextBox target = new() { Width = 90, MinHeight = 38 };
    private readonly TextBox seed = new() { Width = 140, MinHeight = 38 };
    private readonly ComboBox count = new()
    {
        Width = 100,
        MinHeight = 38,
        ItemsSource = Enumerable.Range(1, 5).ToArray()
    };
    private readonly ComboBox sensitivity = new()
    {
        Width = 125,
        MinHeight = 38,
        ItemsSource = new[] { "细致 · 2.0", "均衡 · 3.0", "稳健 · 4.5" }
    };
    private readonly CheckBox confirmed = new()
    {
        Content = "已复核镜头范围与相近候选，按我的保留选择编排",
        Margin = new Thickness(0, 14, 0, 14)
    };
    private readonly MediaElement player = new()
    {
        Height = 230,
        LoadedBehavior = MediaState.Manual,
        UnloadedBehavior = MediaState.Close,
        ScrubbingEnabled = true,
        Stretch = Stretch.Uniform,
        Visibility = Visibility.Collapsed
    };
    /// <summary>
    /// Polls the preview position every 100 ms so the tick handler can pause playback once it
    /// passes the previewed shot's end time.
    /// </summary>
    private readonly DispatcherTimer playback = new() { Interval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// One permit, so concurrent saves from clicks, steps and closing are written one after
    /// another, not interleaved.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);
    /// <summary>
    /// The shot being previewed. The `MediaOpened` and tick handlers read its start and end
    /// seconds.
    /// </summary>
    private WorkflowShot? playing;
    /// <summary>
    /// `binding` is set while `Refresh` assigns control values. `starting` covers a `RunAsync` call
    /// from start to finish. `closingSaved` lets the next close go through without another save.
    /// </summary>
    private bool binding, starting, closingSaved;

    /// <summary>初始化工作目录中的镜头编排会话。</summary>
    internal ShotWorkflowDialog(CompositionDocument document, string? folder = null) : base(
        "镜头智组",
        "1 自适应分镜   /   2 画面复核   /   3 确认编排   /   4 成片与重复度报告",
        "shotflow",
        document,
        folder)
    {
        Width = 1180;
        Height = 940;
        MinWidth = 790;
        Background = ProductVisuals.Background;
        // Restores the saved session, or starts from a fresh one when the factory is used.
        session = LoadOptions(() => new ShotWorkflowSession());
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("ProductHomeTheme.xaml", UriKind.Relative) });

        Body.Children.Add(summary);
        var sourcesToolbar = new WrapPanel();
        ActionButton(sourcesToolbar, "添加视频", async () =>
        {
            var picker = new OpenFileDialog { Multiselect = true, Filter = "视频|*.mp4;*.mov;*.mkv;*.avi;*.webm" };
            if (picker.ShowDialog(DialogOwner) is true)
                await RunAsync(token => ShotWorkflow.ImportAsync(session, picker.FileNames, token));
        });
        // Prepares the current document, stores it as a separate project file, then imports only
        // the video entries from the prepared library.
        ActionButton(sourcesToolbar, "载入当前编辑视频", () => RunAsync(async token =>
        {
            var prepared = await StandaloneTimelineInput.PrepareAsync(Document, Progress, token);
            await JsonStore.SaveAsync(Path.Combine(Folder, "原始编辑工程.vwbproject"), Document, token);
            await ShotWorkflow.ImportAsync(session, prepared.Library.Where(info => info.Kind == MediaKind.Video).Select(info => info.Path), token);
        }));
        Body.Children.Add(sourcesToolbar);
        Body.Children.Add(sources);

        var controls = new WrapPanel { Margin = new Thickness(0, 14, 0, 18) };
        OptionField(controls, "分镜灵敏度", sensitivity);
        OptionField(controls, "目标秒数", target);
        OptionField(controls, "版本数量", count);
        OptionField(controls, "编排种子", seed);
        Body.Children.Add(controls);
        Body.Children.Add(shots);
        Body.Children.Add(player);
        Body.Children.Add(pairs);
        Body.Children.Add(confirmed);
        Body.Children.Add(recipes);
        Body.Children.Add(results);

        // Only a real user click reaches the session here, because clicks during `Refresh` return
        // early. The change is saved at once, and a failure is shown in the message line.
        confirmed.Click += async (_, _) =>
        {
            if (binding) return;
            session.Confirmed = confirmed.IsChecked == true;
            try { await SaveAsync(); }
            catch (Exception failure) { Message.Text = StudioUserText.Reason(failure); }
        };
        sensitivity.SelectionChanged += (_, _) =>
        {
            if (binding) return;
            // Maps list position to a threshold: 0 gives 2, 2 gives 4.5, and anything else gives
            // 3.0. Detection and confirmation are cleared because the current shots came from the
            // old threshold. Nothing is saved here.
            session.Threshold = sensitivity.SelectedIndex switch { 0 => 2, 2 => 4.5, _ => 3.0 };
            session.Detected = false;
            session.Confirmed = false;
            confirmed.IsChecked = false;
        };
        // Editing target, seed or count drops the prepared results and clears the recipe and
        // result lists. The new values are read only when a step or save runs.
        target.TextChanged += (_, _) => InvalidatePlan();
        seed.TextChanged += (_, _) => InvalidatePlan();
        count.SelectionChanged += (_, _) => InvalidatePlan();
        // Uses strict `ReadSettings`, so invalid fields stop the save with a message instead of
        // saving old values.
        Command("保存任务", async () => { RequireIdle(); ReadSettings(); await SaveAsync(); }, false);
        Command("自适应分镜", () => RunAsync(token => ShotWorkflow.DetectAsync(session, Folder, Progress, token)), true);
        Command("更新相近候选", () => RunAsync(token => ShotWorkflow.RefreshCandidatesAsync(session, Folder, Progress, token)), false);
        Command("准备编排", () => RunAsync(token => ShotWorkflow.PreparePlanAsync(session, Folder, token)), false);
        Command("制作并复核", () => RunAsync(async token =>
        {
            await ShotWorkflow.ExportAsync(session, Document, Folder, Progress, token);
            Message.Text = "成片、可编辑工程和重复度报告已保存，可继续编辑。";
        }), false);
        Command("打开输出", () =>
        {
            if (Directory.Exists(session.OutputFolder)) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(session.OutputFolder) { UseShellExecute = true });
            return Task.CompletedTask;
        }, false);
        // Once the new source has opened, seeks again to the shot start and restarts playback and
        // polling. A seek made before the media is open may not hold.
        player.MediaOpened += (_, _) =>
        {
            if (playing != null)
            {
                player.Position = TimeSpan.FromSeconds(playing.Start);
                player.Play();
                playback.Start();
            }
        };
        player.MediaFailed += (_, args) => Message.Text = "预览未能播放：" + StudioUserText.Reason(args.ErrorException);
        playback.Tick += (_, _) =>
        {
            // Stops at the first tick where the position reaches or passes the shot end, so
            // playback can run up to about 100 ms past it.
            if (playing != null && player.Position.TotalSeconds >= playing.End)
            {
                player.Pause();
                playback.Stop();
            }
        };
        // Releases the timer and the media once the window is really gone.
        Closed += (_, _) =>
        {
            playback.Stop();
            player.Close();
        };
        // While a step is running (`Busy`), the window closes without saving. Otherwise the first
        // close is cancelled and the session saved, then `Close` is called again and passes
        // through because `closingSaved` is set. `ReadSettings(true)` keeps the previous session
        // values when fields are invalid, so bad input cannot block closing. If the save fails,
        // the body is re-enabled and the window stays open.
        Closing += async (_, args) =>
        {
            if (closingSaved || Busy) return;
            args.Cancel = true;
            if (starting)
            {
                Message.Text = "正在保存选择，请稍候。";
                return;
            }
            Body.IsEnabled = false;
            try
            {
                ReadSettings(true);
                await SaveAsync();
                closingSaved = true;
                Close();
            }
            catch (Exception failure) { Body.IsEnabled = true; Message.Text = StudioUserText.Reason(failure); }
        };
        Refresh();
    }

    /// <summary>
    /// Wraps a control under a muted caption and gives it the same accessible name.
    /// </summary>
    private static void OptionField(Panel panel, string name, Control control)
    {
        var field = new StackPanel { Margin = new Thickness(0, 0, 18, 0) };
        field.Children.Add(new TextBlock { Text = name, Foreground = ProductVisuals.Muted, Margin = new Thickness(0, 0, 0, 6) });
        field.Children.Add(control);
        AutomationProperties.SetName(control, name);
        panel.Children.Add(field);
    }

    /// <summary>
    /// Every button made here checks that the dialog is idle first. Any exception from the action
    /// ends up in the message line instead of escaping the async handler.
    /// </summary>
    private void ActionButton(Panel panel, string title, Func<Task> action)
    {
        var button = new Button { Content = title, Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 0, 8, 8) };
        AutomationProperties.SetName(button, title);
        button.Click += async (_, _) =>
        {
            try
            {
                RequireIdle();
                await action();
            }
            catch (Exception failure) { Message.Text = StudioUserText.Reason(failure); }
        };
        panel.Children.Add(button);
    }

    private void InvalidatePlan()
    {
        // Skipped during `Refresh`, whose own assignments to these controls would otherwise wipe
        // the results it is about to show.
        if (binding) return;
        session.Results = null;
        recipes.Children.Clear();
        results.Children.Clear();
    }

    /// <summary>
    /// All three values must be valid before any is written, so the session is never partly
    /// updated. The target uses invariant parsing without thousands separators: "12.5" is accepted,
    /// "12,5" is rejected. The seed must be at least 1.
    /// </summary>
    private void ReadSettings(bool allowInvalid = false)
    {
        if (double.TryParse(target.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var requestedTarget)
            && int.TryParse(seed.Text, out var requestedSeed) && requestedSeed >= 1
            && count.SelectedItem is int requestedCount)
        {
            session.Target = requestedTarget;
            session.Seed = requestedSeed;
            session.Count = requestedCount;
            return;
        }
        if (allowInvalid) return;
        throw new IOException("请填写有效目标秒数、正整数种子及版本数量。");
    }

    /// <summary>同一文件上的保存必须串行；复制快照避免播放、拖曳回调修改正序列化的列表。</summary>
    private async Task SaveAsync()
    {
        // Held until the write finishes, including when it fails.
        await saveGate.WaitAsync();
        try
        {
            Directory.CreateDirectory(Folder);
            // A JSON round trip makes a deep copy, so callbacks that change the live lists cannot
            // alter what is being serialized.
            var snapshot = JsonSerializer.Deserialize<ShotWorkflowSession>(JsonSerializer.Serialize(session, JsonStore.Options), JsonStore.Options)!;
            await PersistOptionsAsync(snapshot);
        }
        finally { saveGate.Release(); }
    }

    /// <summary>
    /// Runs a long step: settings must be valid and are saved first. The step then runs inside
    /// `Begin`, and its `finally` refreshes the view after success, failure or cancellation.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        // A second request that arrives while the first is still saving is refused with a message
        // instead of starting twice.
        if (starting) throw new IOException("正在保存选择，请稍候。");
        starting = true;
        Body.IsEnabled = false;
        // Stops the preview so playback does not run on while the step changes the shots.
        playback.Stop();
        player.Pause();
        try
        {
            ReadSettings();
            await SaveAsync();
            Begin(session, async token =>
            {
                try { await action(token); } finally { Refresh(); }
            });
            // Waits for the started work before re-enabling the body and clearing `starting`.
            await Completion;
        }
        finally { starting = false; Body.IsEnabled = true; }
    }

    /// <summary>
    /// Rebuilds every list from the session. Handlers on the new controls capture the item or shot
    /// they were created for.
    /// </summary>
    private void Refresh()
    {
        binding = true;
        try
        {
            sources.Children.Clear();
            shots.Children.Clear();
            pairs.Children.Clear();
            recipes.Children.Clear();
            results.Children.Clear();
            target.Text = session.Target.ToString("0.###", CultureInfo.InvariantCulture);
            seed.Text = session.Seed.ToString(CultureInfo.InvariantCulture);
            count.SelectedItem = session.Count;
            // The reverse of the sensitivity mapping. Any threshold other than 2 or 4.5 shows the
            // middle option.
            sensitivity.SelectedIndex = session.Threshold == 2 ? 0 : session.Threshold == 4.5 ? 2 : 1;
            confirmed.IsChecked = session.Confirmed;
            // Confirmation can only be ticked after detection has produced shots.
            confirmed.IsEnabled = session.Detected;
            summary.Text = $"{session.Sources.Count} 个视频 · {session.Shots.Count} 个镜头 · {session.Shots.Where(shot => shot.Keep).Sum(shot => shot.Seconds):0.##} 秒可用\n"
                + (session.Detected ? "点击画面预览原声镜头。可合并误切，取消勾选不需要的镜头；相近候选请逐对核对。"
                    : "添加视频，或载入含剪切、字幕与配音的完整编辑结果。原始工程独立保留。分镜在本机处理。");
            foreach (var item in session.Sources)
            {
                var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
                var remove = new Button { Content = "移除", Padding = new Thickness(8, 4, 8, 4) };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                row.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(item.Info.Path) + $" · {item.Info.Duration:0.##} 秒",
                    ToolTip = item.Info.Path
                });
                remove.Click += async (_, _) =>
                {
                    // Shots, recipes, results and both flags are derived from the sources, so
                    // removing any source resets them all. The view is refreshed before the save
                    // is awaited.
                    session.Sources.Remove(item);
                    session.Shots.Clear();
                    session.Detected = false;
                    session.Confirmed = false;
                    session.Recipes.Clear();
                    session.Results = null;
                    Refresh();
                    try { await SaveAsync(); }
                    catch (Exception failure) { Message.Text = StudioUserText.Reason(failure); }
                };
                sources.Children.Add(row);
            }
            foreach (var shot in session.Shots)
            {
                var panel = new StackPanel { Margin = new Thickness(8), MinHeight = 155 };
                // The number shown comes from the shot's position in the list, 1-based with two
                // digits, so the third shot reads "03" and renumbers after a merge.
                var keep = new CheckBox { IsChecked = shot.Keep, Content = $"镜头 {session.Shots.IndexOf(shot) + 1:D2}  ·  {shot.Seconds:0.##} 秒" };
                AutomationProperties.SetName(keep, "保留镜头 " + shot.Id);
                // Changing which shots are kept makes the earlier confirmation and results stale,
                // so both are cleared.
                keep.Click += async (_, _) =>
                {
                    shot.Keep = keep.IsChecked == true;
                    session.Confirmed = false;
                    session.Results = null;
                    Refresh();
                    try { await SaveAsync(); }
                    catch (Exception failure) { Message.Text = StudioUserText.Reason(failure); }
                };
                panel.Children.Add(keep);
                var image = new Image { Height = 90, Stretch = Stretch.Uniform, Margin = new Thickness(0, 8, 0, 6) };
                // A missing thumbnail file leaves the button with an empty image instead of
                // failing the rebuild.
                if (File.Exists(shot.Image)) image.Source = EngineeringSnapshot.LoadImage(shot.Image);
                var preview = new Button
                {
                    Content = image,
                    Style = (Style)Resources["SoundPackToolButton"],
                    Padding = new Thickness(5),
                    ToolTip = "预览原声与实际画面"
                };
                // Switches the single player to this shot's source and seeks to its start. The
                // `MediaOpened` handler repeats the seek once loading completes.
                preview.Click += (_, _) =>
                {
                    playing = shot;
                    player.Visibility = Visibility.Visible;
                    player.Source = new Uri(shot.Source);
                    player.Position = TimeSpan.FromSeconds(shot.Start);
                    player.Play();
                    playback.Start();
                };
                panel.Children.Add(preview);
                panel.Children.Add(new TextBlock
                {
                    Text = Path.GetFileName(shot.Source) + $"\n{shot.Start:0.##} → {shot.End:0.##} 秒",
                    Foreground = ProductVisuals.Muted,
                    FontSize = 11,
                    TextWrapping = TextWrapping.Wrap
                });
                // Merges this shot with the following one, then recomputes near-duplicate
                // candidates for the changed list.
                ActionButton(panel, "合并后一个镜头", () => RunAsync(async token =>
                {
                    ShotWorkflow.Merge(session, shot);
                    await ShotWorkflow.RefreshCandidatesAsync(session, Folder, Progress, token);
                }));
                shots.Children.Add(panel);
            }
            foreach (var pair in session.Candidates.Pairs)
            {
                // Preview paths are matched to shots ignoring case. A pair is listed only when
                // both paths still belong to current shots.
                var first = session.Shots.FindIndex(shot => shot.Preview.Equals(pair.First, StringComparison.OrdinalIgnoreCase));
                var second = session.Shots.FindIndex(shot => shot.Preview.Equals(pair.Second, StringComparison.OrdinalIgnoreCase));
                if (first >= 0 && second >= 0) pairs.Children.Add(new TextBlock { Text = $"镜头 {first + 1:D2} ↔ 镜头 {second + 1:D2} · {(pair.Exact ? "相同预览画面" : "相近参考 " + pair.Score)}", Foreground = ProductVisuals.Accent, Margin = new Thickness(0, 5, 0, 5) });
            }
            // Each recipe lists shot numbers found by id in the current list. An id that is not
            // found prints "00". The total is the sum of the recipe's shot seconds.
            foreach (var recipe in session.Recipes) recipes.Children.Add(new TextBlock
            {
                Text = $"方案 {session.Recipes.IndexOf(recipe) + 1:D2} · " + string.Join(" → ", recipe.Select(shot => (session.Shots.FindIndex(item => item.Id == shot.Id) + 1).ToString("D2"))) + $" · {recipe.Sum(shot => shot.Seconds):0.##} 秒",
                Margin = new Thickness(0, 6, 0, 6),
                TextWrapping = TextWrapping.Wrap
            });
            // A null result set gives an empty list.
            foreach (var result in session.Results?.Results ?? [])
            {
                var row = new WrapPanel();
                row.Children.Add(new TextBlock { Text = result.Title, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });
                ActionButton(row, "打开成片", () =>
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(result.Video) { UseShellExecute = true });
                    return Task.CompletedTask;
                });
                // Saves strict settings, then marks the dialog as saved so the close raised by
                // setting `DialogResult` does not save again. It then hands the chosen result's
                // document back as the dialog result.
                ActionButton(row, "继续编辑", async () =>
                {
                    ReadSettings();
                    await SaveAsync();
                    closingSaved = true;
                    Result = result.Document;
                    DialogResult = true;
                });
                results.Children.Add(row);
            }
        }
        finally { binding = false; }
    }
}
