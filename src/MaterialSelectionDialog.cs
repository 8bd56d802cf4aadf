/*
 * A WPF dialog that collects local video and image files into a persisted selection session, runs
 * a duplicate and near-duplicate check, and lets the user compare candidate pairs side by side.
 * The user marks which files to keep and which pairs are not duplicates, then exports the result
 * or hands it to the mix editor. Edits that change the session save through SaveAsync, which
 * writes a detached snapshot while holding a one-slot semaphore. Long operations go through
 * RunSessionAsync, which saves first, then starts the base class's run and awaits Completion.
 * Refresh rebuilds every row from the session, under a binding flag so its own checkbox updates
 * are not taken as user choices.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed class MaterialSelectionDialog : UtilityDialog
{
    private readonly MaterialSelectionSession session;
    private readonly StackPanel files = new(), candidates = new();
    private readonly CheckBox confirmed = new() { Content = "我已核对候选及保留选择", Margin = new Thickness(0, 12, 0, 8) };
    private readonly TextBlock summary = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = ProductVisuals.Muted,
        Margin = new Thickness(0, 0, 0, 16)
    };
    private readonly MediaElement firstPlayer = Player(), secondPlayer = Player();
    private readonly Image firstImage = new() { Height = 185, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed },
        secondImage = new() { Height = 185, Stretch = Stretch.Uniform, Visibility = Visibility.Collapsed };
    /// <summary>
    /// binding suppresses saves while Refresh sets controls. closingSaved lets the second Close
    /// call through. starting covers the save-then-run span of RunSessionAsync. playing records the
    /// last play or pause command, so media that opens later follows it.
    /// </summary>
    private bool binding, closingSaved, starting, playing;
    /// <summary>
    /// A single slot keeps overlapping click handlers from writing snapshots at the same time; they
    /// queue instead.
    /// </summary>
    private readonly SemaphoreSlim saves = new(1, 1);

    /// <summary>
    /// Set only by the handoff command. The dialog returns true only when HandoffFolder came back
    /// non-null.
    /// </summary>
    internal CompositionDocument? HandoffDocument { get; private set; }
    internal string? HandoffFolder { get; private set; }

    internal MaterialSelectionDialog(CompositionDocument document, string? folder = null)
        : base("素材净选", "检查本地素材的相同文件和相近画面。逐对复核，选择要保留的素材，再交给混剪继续制作。", "materialpick", document, folder)
    {
        Width = 1140;
        Height = 900;
        MinWidth = 760;
        Background = ProductVisuals.Background;
        session = LoadOptions(() => new MaterialSelectionSession());
        Body.Children.Add(summary);
        var commands = new WrapPanel();
        Add(commands, "添加视频/图片", async () =>
        {
            var dialog = new OpenFileDialog { Multiselect = true, Filter = "视频与图片|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.jpg;*.jpeg;*.png;*.webp;*.bmp" };
            if (dialog.ShowDialog(DialogOwner) == true)
                await ImportAsync(dialog.FileNames);
        });
        Add(commands, "添加目录", async () =>
        {
            var dialog = new OpenFolderDialog();
            if (dialog.ShowDialog(DialogOwner) == true)
                await ImportAsync(Directory.EnumerateFiles(dialog.FolderName).Where(IsMedia));
        });
        // Library entries and clip infos are concatenated and audio is dropped, so the same path
        // can be passed more than once.
        Add(commands, "载入工程素材库", () => ImportAsync(Document.Library.Concat(Document.Project.Clips.Select(clip => clip.Info))
            .Where(info => info.Kind != MediaKind.Audio).Select(info => info.Path)));
        Body.Children.Add(commands);
        Body.Children.Add(files);
        var preview = new Grid { Margin = new Thickness(0, 18, 0, 8), Background = ProductVisuals.Brush("#E3E7F4"), Visibility = Visibility.Collapsed };
        preview.ColumnDefinitions.Add(new());
        preview.ColumnDefinitions.Add(new());
        preview.Children.Add(firstPlayer);
        Grid.SetColumn(secondPlayer, 1);
        preview.Children.Add(secondPlayer);
        Body.Children.Add(preview);
        // Each image shares its grid column with a player. LoadPreview shows one of the two and
        // collapses the other.
        preview.Children.Add(firstImage);
        Grid.SetColumn(secondImage, 1);
        preview.Children.Add(secondImage);
        var transport = new WrapPanel();
        Add(transport, "播放对照", () =>
        {
            playing = true;
            firstPlayer.Play();
            secondPlayer.Play();
            return Task.CompletedTask;
        });
        Add(transport, "暂停对照", () =>
        {
            playing = false;
            firstPlayer.Pause();
            secondPlayer.Pause();
            return Task.CompletedTask;
        });
        Body.Children.Add(transport);
        Body.Children.Add(candidates);
        Body.Children.Add(confirmed);
        // Refresh sets IsChecked, which raises Checked/Unchecked. The binding guard keeps that
        // rebuild from being treated as a user choice and saved.
        // SaveAsync has already shown the failure message, so the handlers only stop it here.
        confirmed.Checked += async (_, _) => { if (!binding) { session.Confirmed = true; try { await SaveAsync(); } catch (Exception) { } } };
        confirmed.Unchecked += async (_, _) => { if (!binding) { session.Confirmed = false; try { await SaveAsync(); } catch (Exception) { } } };
        Command("保存任务", () => { RequireIdle(); return SaveAsync(); }, false);
        Command("检查素材", () => RunSessionAsync(async token =>
        {
            // Refresh runs in finally, so partial results show even when the scan throws or is
            // cancelled. The completion message is set only on success.
            try { await MaterialSelection.ScanAsync(session, Folder!, Progress, token); }
            finally { Refresh(); }
            Message.Text = "检查完成，请逐对核对画面并确认保留选择。";
        }), true);
        Command("导出净选清单", () => RunSessionAsync(async token =>
        {
            var output = await MaterialSelection.ExportAsync(session, Path.Combine(Folder!, "输出"), token);
            Message.Text = "已保存 JSON、CSV、保留路径和工程清单：" + output;
        }), false);
        Command("交给视频混剪", async () =>
        {
            // The tuple is assigned inside the run, so a failed run leaves HandoffFolder unset.
            // Setting DialogResult closes the window, which then goes through the Closing save.
            await RunSessionAsync(async token => (HandoffDocument, HandoffFolder) = await MaterialSelection.HandoffAsync(session, token));
            if (HandoffFolder != null)
                DialogResult = true;
        }, false);
        Command("打开输出", () =>
        {
            // Nothing happens until an export has created the folder. UseShellExecute opens the
            // folder with the shell instead of running it.
            if (Directory.Exists(session.ExportFolder))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(session.ExportFolder) { UseShellExecute = true });
            return Task.CompletedTask;
        }, false);
        Closed += (_, _) => { firstPlayer.Close(); secondPlayer.Close(); };
        firstPlayer.MediaOpened += (_, _) =>
        {
            // With ScrubbingEnabled, seeking to 0.1 s renders a frame even when paused.
            // LoadPreview clears playing, so a new pair opens paused on that frame.
            firstPlayer.Position = TimeSpan.FromSeconds(.1);
            if (playing) firstPlayer.Play(); else firstPlayer.Pause();
        };
        secondPlayer.MediaOpened += (_, _) =>
        {
            secondPlayer.Position = TimeSpan.FromSeconds(.1);
            if (playing) secondPlayer.Play(); else secondPlayer.Pause();
        };
        firstPlayer.MediaFailed += (_, args) => Message.Text = "左侧预览未能播放：" + StudioUserText.Reason(args.ErrorException);
        secondPlayer.MediaFailed += (_, args) => Message.Text = "右侧预览未能播放：" + StudioUserText.Reason(args.ErrorException);
        // The preview appears only after the left player has a source. A pair where both sides are
        // images leaves the left Source null, so this handler keeps the preview collapsed.
        candidates.IsVisibleChanged += (_, _) => preview.Visibility = firstPlayer.Source == null ? Visibility.Collapsed : Visibility.Visible;
        // The handler is async, so args.Cancel must be set before the first await; WPF reads it
        // when the handler returns. After a successful save, closingSaved is set and Close raises
        // Closing again, which then passes. If the save fails, the body is re-enabled and the
        // window stays open.
        Closing += async (_, args) =>
        {
            if (closingSaved) return;
            if (starting) { args.Cancel = true; Message.Text = "正在保存选择，请稍后关闭。"; return; }
            if (Busy) return;
            args.Cancel = true;
            Body.IsEnabled = false;
            try { await SaveAsync(); closingSaved = true; Close(); }
            catch (Exception exception) { Body.IsEnabled = true; Message.Text = StudioUserText.Reason(exception); }
        };
        Refresh();
    }

    /// <summary>
    /// Manual loading means only Play, Pause and Close drive playback. Volume 0 keeps the two
    /// previews silent.
    /// </summary>
    private static MediaElement Player() => new()
    {
        Height = 185,
        Margin = new Thickness(5),
        LoadedBehavior = MediaState.Manual,
        UnloadedBehavior = MediaState.Close,
        ScrubbingEnabled = true,
        Stretch = Stretch.Uniform,
        Volume = 0
    };

    /// <summary>
    /// GetExtension keeps the dot, and the comparison ignores case, so "clip.MP4" matches ".mp4".
    /// </summary>
    private static bool IsMedia(string path) => new[] { ".mp4", ".mov", ".mkv", ".avi", ".webm", ".jpg", ".jpeg", ".png", ".webp", ".bmp" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private void Add(Panel panel, string label, Func<Task> action)
    {
        var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(13, 8, 13, 8) };
        AutomationProperties.SetName(button, label);
        button.Click += async (_, _) =>
        {
            // RequireIdle runs inside the try, so a busy refusal shows in Message like any action
            // failure instead of escaping the async void handler.
            try { RequireIdle(); await action(); }
            catch (Exception exception) { Message.Text = StudioUserText.Reason(exception); }
        };
        panel.Children.Add(button);
    }

    private Task ImportAsync(IEnumerable<string> paths)
    {
        // Materialised now, so a directory enumeration runs and can fail before any save or
        // background run starts.
        var inputs = paths.ToArray();
        return RunSessionAsync(async token =>
        {
            try { await MaterialSelection.ImportAsync(session, inputs, Progress, token); }
            finally { Refresh(); }
        });
    }

    private async Task RunSessionAsync(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        // Refuses a second start while a save-then-run is still in progress.
        if (starting)
            throw new IOException("正在保存选择，请稍候。");
        starting = true;
        Body.IsEnabled = false;
        try
        {
            // Saving before Begin means a save failure stops the run before it starts. The finally
            // still clears starting and re-enables the body.
            await SaveAsync();
            Begin(session, action);
            await Completion;
        }
        finally
        {
            starting = false;
            Body.IsEnabled = true;
        }
    }

    private async Task SaveAsync()
    {
        await saves.WaitAsync();
        try
        {
            // The serialize-deserialize round trip produces a separate copy, so edits made during
            // the awaited write cannot change what is being written.
            var snapshot = JsonSerializer.Deserialize<MaterialSelectionSession>(
                JsonSerializer.Serialize(session, JsonStore.Options), JsonStore.Options)!;
            await PersistOptionsAsync(snapshot);
        }
        catch (Exception exception)
        {
            Message.Text = "保存未完成：" + StudioUserText.Reason(exception);
            // The message is set here, then the exception is rethrown so callers can stop. Most
            // handlers then swallow it.
            throw;
        }
        finally { saves.Release(); }
    }

    private void Refresh()
    {
        binding = true;
        try
        {
            files.Children.Clear();
            candidates.Children.Clear();
            // Confirmation can only be checked once the session reports a complete check.
            confirmed.IsEnabled = session.Complete;
            confirmed.IsChecked = session.Confirmed;
            // Example: 5 items, 3 in state "已检查", 2 pairs and 4 kept give "5 份素材 · 3 份已检查 · 2 对候选
            // · 4 份保留".
            summary.Text = $"{session.Items.Count} 份素材 · {session.Items.Count(item => item.State == "已检查")} 份已检查 · {session.Report.Pairs.Count} 对候选 · {session.Items.Count(item => item.Keep)} 份保留\n"
                + (session.Complete
                    ? "以下是本次检查结果。相近画面请结合真实内容判断；可保留多份。"
                    : "先添加素材再检查；暂停或失败的本轮不能导出完成清单。");
            foreach (var item in session.Items)
            {
                var row = new DockPanel { Margin = new Thickness(0, 7, 0, 7) };
                var remove = new Button { Content = "移除", Padding = new Thickness(9, 4, 9, 4) };
                DockPanel.SetDock(remove, Dock.Right);
                row.Children.Add(remove);
                remove.Click += async (_, _) =>
                {
                    session.Items.Remove(item);
                    // Removing a file invalidates both the completed check and the confirmation,
                    // so a new check is needed before a complete export.
                    session.Complete = session.Confirmed = false;
                    Refresh();
                    try { await SaveAsync(); } catch (Exception) { }
                };
                // Items in state "未完成" show their keep box but cannot change it. The tooltip adds
                // the reason line only when a reason is present.
                var box = new CheckBox { IsChecked = item.Keep, IsEnabled = item.State != "未完成", Content = Path.GetFileName(item.Info.Path) + "  ·  " + item.State, ToolTip = item.Info.Path + (item.Reason.Length == 0 ? "" : "\n" + item.Reason), VerticalContentAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(box, "保留 " + item.Info.Path);
                // This uses Click rather than Checked, so Refresh setting IsChecked does not fire
                // it. Unchecking confirmed raises Unchecked outside binding, which saves again;
                // the semaphore queues the two saves. The list is rebuilt only after a successful
                // save.
                box.Click += async (_, _) => { item.Keep = box.IsChecked == true; session.Confirmed = false; confirmed.IsChecked = false; try { await SaveAsync(); Refresh(); } catch (Exception) { } };
                row.Children.Add(box);
                files.Children.Add(row);
            }
            foreach (var pair in session.Report.Pairs)
            {
                // The key identifies the pair in RejectedPairs across rebuilds.
                var key = MaterialSelection.PairKey(pair);
                var row = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
                Add(row, pair.FirstName + " ↔ " + pair.SecondName, () =>
                {
                    LoadPreview(pair.First, firstPlayer, firstImage);
                    LoadPreview(pair.Second, secondPlayer, secondImage);
                    if (StudioWizard.BusinessParent(firstPlayer) is FrameworkElement frame)
                        frame.Visibility = Visibility.Visible;
                    return Task.CompletedTask;
                });
                row.Children.Add(new TextBlock { Text = pair.Exact ? "完整文件一致" : "画面相近参考 " + pair.Score, Foreground = ProductVisuals.Muted, Margin = new Thickness(0, 9, 15, 0) });
                var reject = new CheckBox { Content = "核对后认为不是重复", IsChecked = session.RejectedPairs.Contains(key), Margin = new Thickness(0, 9, 0, 0) };
                reject.Click += async (_, _) =>
                {
                    if (reject.IsChecked == true)
                    {
                        // The Contains check stops the same key being added twice.
                        if (!session.RejectedPairs.Contains(key)) session.RejectedPairs.Add(key);
                    }
                    else session.RejectedPairs.Remove(key);
                    // Changing a verdict invalidates the confirmation in the session and in the
                    // checkbox, just like a keep change.
                    session.Confirmed = false;
                    confirmed.IsChecked = false;
                    try { await SaveAsync(); } catch (Exception) { }
                };
                row.Children.Add(reject);
                candidates.Children.Add(row);
            }
        }
        finally { binding = false; }
    }

    private void LoadPreview(string path, MediaElement player, Image image)
    {
        playing = false;
        player.Close();
        // Single throws when no item, or more than one item, matches the path ignoring case. A
        // pair that outlives a removed file therefore throws, and Add's handler shows the error.
        var video = session.Items.Single(item => item.Info.Path.Equals(path, StringComparison.OrdinalIgnoreCase)).Info.Kind != MediaKind.Image;
        player.Visibility = video ? Visibility.Visible : Visibility.Collapsed;
        image.Visibility = video ? Visibility.Collapsed : Visibility.Visible;
        if (video)
        {
            player.Source = new Uri(path);
            player.Play();
        }
        else image.Source = EngineeringSnapshot.LoadImage(path);
    }
}
