/*
 * Builds a window for replacing the picture of chosen time ranges in a project while its original
 * sound is kept. The user picks a source video, adds alternative media, fills time ranges (from
 * speech recognition or typed by hand), then matches, reviews, confirms and exports. All of this
 * is state on one BrollSession in the session field, which is written to disk by SaveAsync after
 * every change. Long work goes through RunAsync, which saves before and after and sets the
 * starting flag so other buttons and closing wait. Refresh rebuilds the material and range lists
 * from the session after each change.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MessageBox = System.Windows.MessageBox;

namespace VideoWorkbench;

/// <summary>
/// Dialog whose task document is whatever Original the current session holds, so choosing a new
/// source video changes it.
/// </summary>
sealed class BrollDialog : UtilityDialog
{
    /// <summary>
    /// Replaced as a whole when a source video is picked, so anything that reads it must read the
    /// field again rather than keep an old reference.
    /// </summary>
    private BrollSession session;
    /// <summary>
    /// Set once a save has finished during closing, or once the result has been handed back, so the
    /// Closing handler lets the window close instead of saving again.
    /// </summary>
    private bool closingSaved;
    /// <summary>
    /// True for the whole RunAsync span, including both saves; AddButton clicks and closing check
    /// it so nothing starts or closes mid-save.
    /// </summary>
    private bool starting;
    protected override CompositionDocument TaskDocument => session.Original;
    private readonly StackPanel materials = new();
    private readonly StackPanel windows = new();
    private readonly TextBlock summary = new()
    {
        TextWrapping = TextWrapping.Wrap,
        Foreground = ProductVisuals.Muted,
        Margin = new(0, 12, 0, 14)
    };

    /// <summary>
    /// Default range is 0 to 3 seconds; both boxes are parsed with the current culture when a range
    /// is added.
    /// </summary>
    private readonly TextBox start = new()
    {
        Width = 80,
        Text = "0"
    }, end = new()
    {
        Width = 80,
        Text = "3"
    }, description = new()
    {
        MinWidth = 200,
        MaxLength = 1000,
        Text = ""
    };

    private readonly CheckBox repeat = new()
    {
        Content = "允许辅镜素材重复",
        Margin = new(0, 12, 0, 12)
    };
    /// <summary>
    /// One permit, so checkbox clicks that fire quickly await each other and write the options one
    /// after another.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);

    internal BrollDialog(CompositionDocument document, string? folder = null)
        : base("原声辅镜",
              "保留当前项目的原声、配音及字幕，在选定的时间段用不同画面替换。先按描述匹配，再逐段确认；原项目与画面始终保留。",
              "broll", document, folder)
    {
        Width = 1160; Height = 880; MinWidth = 760; Background = ProductVisuals.Background;
        Resources.MergedDictionaries.Add(new() { Source = new("ProductHomeTheme.xaml", UriKind.Relative) });
        session = LoadOptions(() =>
        {
            return BrollWorkflow.Create(document);
        });
        // Validate is called with false here and in SaveAsync; only adding a manual range calls it
        // with true.
        session.Validate(false);
        Body.Children.Add(summary);
        var file = new WrapPanel();
        AddButton(file, "选择原视频", () => RunAsync(async token =>
        {
            // Once the original project has clips, a new source is refused, so a task never swaps
            // its source video.
            if (session.Original.Project.Clips.Any())
                throw new IOException("本任务已经保存原工程，请另建任务选择其他原视频，避免覆盖手动选择。");
            var dialog = new OpenFileDialog
            {
                Filter = "视频|*.mp4;*.mkv;*.mov;*.avi;*.webm"
            };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            var info = await new Transcoder().ProbeAsync(dialog.FileName, token);
            // Only SDR video passes; audio, images and HDR sources are rejected with a message.
            if (info.Kind != MediaKind.Video || info.Hdr)
                throw new IOException("请选择SDR原视频。");
            var project = new CompositionProject();
            // A single clip covering the whole probed duration, from 0 to info.Duration, on the
            // first track.
            project.Tracks[0].Clips.Add(new(Guid.NewGuid(), info.Path, info,
                0, 0, info.Duration, false, null, false, 1, 0, 0, 1, "none", null, default));
            // The new session drops any earlier materials and ranges; RunAsync's trailing
            // SaveAsync then saves this new session.
            session = BrollWorkflow.Create(StudioStorage.Document(project, "source", 0,
                [info]));
        }));
        // The file picker opens before RunAsync, so cancelling it starts no job and does no save.
        AddButton(file, "添加不同画面素材", async () =>
        {
            var picker = new OpenFileDialog { Multiselect = true };
            picker.Filter = "视频、图片与音频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.wmv;*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.mp3;*.wav;*.m4a;*.flac;*.aac;*.ogg;*.wma";
            if (picker.ShowDialog(DialogOwner) != true) return;
            await RunAsync(token => BrollWorkflow.ImportAsync(
                session, picker.FileNames, token));
        });
        AddButton(file, "识别原声时间段", () => RunAsync(async token =>
        {
            // Recognition only fills an empty range list, so ranges that already exist are never
            // mixed with fresh ones.
            if (session.Windows.Count > 0)
                throw new IOException("已有字幕或手动范围保留，请直接选择范围；新识别不会覆盖它们。");
            var timeline = await StandaloneTimelineInput.PrepareAsync(
                session.Original, Progress, token);
            // Sentences longer than 1000 characters are skipped, matching the 1000-character limit
            // of the description box.
            foreach (var sentence in await SmartMixAudio.RecognizeAsync(
                timeline.Library.Single(), Folder, Progress, token))
                if (sentence.Text.Length <= 1000)
                    session.Windows.Add(new()
                    {
                        Start = sentence.Start,
                        End = sentence.End,
                        Text = sentence.Text
                    });
        }));
        Body.Children.Add(file);
        Body.Children.Add(materials);
        repeat.IsChecked = session.AllowRepeat;
        // The flag is changed first and saved; if the save throws, both the session value and the
        // checkbox are flipped back so they stay in step with what was saved.
        repeat.Click += async (_, _) =>
        {
            session.AllowRepeat = repeat.IsChecked == true;
            try { await SaveAsync(); }
            catch (Exception ex)
            {
                session.AllowRepeat = !session.AllowRepeat;
                repeat.IsChecked = session.AllowRepeat;
                Message.Text = StudioUserText.Reason(ex);
            }
        };
        Body.Children.Add(repeat);
        var form = new WrapPanel { Margin = new(0, 8, 0, 12) };
        AddField(form, "开始秒数", start);
        AddField(form, "结束秒数", end);
        AddField(form, "画面描述", description);
        AddButton(form, "添加辅镜范围", async () =>
        {
            // Parsing uses the current culture, so with a comma-decimal culture "1,5" reads as
            // 1.5; a failed parse throws, and AddButton shows the message.
            if (!double.TryParse(start.Text, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out var s) ||
                !double.TryParse(end.Text, NumberStyles.Float,
                    CultureInfo.CurrentCulture, out var e))
                throw new IOException("请填写开始和结束秒数。");
            var window = new BrollWindow
            {
                Start = s,
                End = e,
                Text = description.Text.Trim(),
                Selected = true
            };
            // The range is added before Validate(true) checks it, and removed again if the check
            // throws, so a rejected range never stays in the session.
            session.Windows.Add(window);
            try { session.Validate(true); }
            catch { session.Windows.Remove(window); throw; }
            Refresh(); await SaveAsync();
        });
        Body.Children.Add(form);
        Body.Children.Add(windows);
        Command("保存选择", async () =>
        {
            RequireIdle();
            await SaveAsync();
        }, false);
        Command("匹配辅镜画面", () => RunAsync(token =>
            BrollWorkflow.MatchAsync(session, Folder, Progress, token)));
        // Provider is set only after UseLocalAsync succeeds; RunAsync's final save then stores it.
        Command("使用本机CPU继续", () => RunAsync(async token =>
        {
            await TornerexVisualSearch.UseLocalAsync(
                Path.Combine(Folder, "辅镜匹配"), token);
            session.Provider = "local";
            Message.Text = "本任务已显式选择CPU匹配，已有镜头及确认保留。";
        }), false);
        Command("核对后重新分析", () => RunAsync(async token =>
        {
            // Answering No returns early, but RunAsync still runs its saves.
            if (MessageBox.Show(DialogOwner,
                    "请先在典名核对未确认分析的费用记录。再次分析可能产生费用，是否已经核对并允许重做未确认请求？",
                    "核对在线分析",
                    MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                return;
            await TornerexVisualSearch.AllowReviewedRetryAsync(
                Path.Combine(Folder, "辅镜匹配"), token);
        }), false);
        Command("生成辅镜成片", () => RunAsync(token =>
            BrollWorkflow.ExportAsync(session, Folder, Progress, token)), false);
        Command("加入当前编辑", () => RunAsync(async token =>
        {
            // Setting closingSaved after the result is stored lets the window close without
            // another save.
            Result = await BrollWorkflow.SaveResultAsync(session, Folder, token);
            closingSaved = true;
        }));
        Command("打开输出", () =>
        {
            // Nothing is opened until the output folder exists.
            if (Directory.Exists(Folder))
                _ = Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
            return Task.CompletedTask;
        }, false);
        // While a job is Busy, closing goes ahead. Otherwise the close is cancelled; during a save
        // nothing more happens. In all other cases the body is disabled, the session is saved, and
        // Close is called again, which passes now that closingSaved is true. A failed save turns
        // the body back on and shows the reason.
        Closing += async (_, e) =>
        {
            if (closingSaved || Busy) return;
            e.Cancel = true;
            if (starting) return;
            Body.IsEnabled = false;
            try
            {
                await SaveAsync();
                closingSaved = true;
                Close();
            }
            catch (Exception ex)
            {
                Body.IsEnabled = true;
                Message.Text = StudioUserText.Reason(ex);
            }
        };
        Refresh();
    }

    /// <summary>
    /// Puts the caption above the control and uses the same caption as the control's automation
    /// name.
    /// </summary>
    private static void AddField(Panel panel, string name, Control control)
    {
        var stack = new StackPanel { Margin = new(0, 0, 12, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = name,
            Margin = new(0, 0, 0, 5),
            Foreground = ProductVisuals.Muted
        });
        stack.Children.Add(control);
        System.Windows.Automation.AutomationProperties.SetName(control, name);
        panel.Children.Add(stack);
    }

    /// <summary>
    /// Every exception from the action is caught and shown in Message, so handlers report bad input
    /// by throwing.
    /// </summary>
    private void AddButton(Panel panel, string name, Func<Task> action)
    {
        var button = new Button
        {
            Content = name,
            Margin = new(0, 4, 8, 4),
            Padding = new(12, 8, 12, 8)
        };
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        button.Click += async (_, _) =>
        {
            try
            {
                RequireIdle();
                if (starting) throw new IOException("正在保存选择，请稍候。");
                await action();
            }
            catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); }
        };
        panel.Children.Add(button);
    }

    /// <summary>
    /// Uses CancellationToken.None so a save is never cancelled halfway, and creates the folder
    /// first so the write has a place to go.
    /// </summary>
    private async Task SaveAsync()
    {
        await saveGate.WaitAsync();
        try
        {
            session.Validate(false);
            Directory.CreateDirectory(Folder);
            await PersistOptionsAsync(session, CancellationToken.None);
        }
        finally { saveGate.Release(); }
    }

    /// <summary>
    /// Order: refuse while busy or starting, save the current choices, start the job, wait for it,
    /// then save again so the job's results are kept.
    /// </summary>
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        if (starting) throw new IOException("正在保存选择，请稍候。");
        starting = true;
        try
        {
            await SaveAsync();
            // Refresh runs in finally so the lists show partial results even when the action fails
            // or is cancelled.
            Begin(session, async token =>
            {
                try { await action(token); }
                finally { Refresh(); }
            });
            await Completion;
            await SaveAsync();
        }
        finally { starting = false; }
    }

    /// <summary>
    /// Clears and rebuilds both lists from the session, so every handler below captures the current
    /// BrollWindow and its own controls.
    /// </summary>
    private void Refresh()
    {
        // The range count includes only selected ranges, not every range in the session.
        summary.Text =
            $"{session.Original.Project.Duration:0.##} 秒原工程 · " +
            $"{session.Materials.Count} 份不同画面 · " +
            $"{session.Windows.Count(window => window.Selected)} 个辅镜范围\n" +
            $"{TornerexVisualSearch.ProviderLabel(session.Provider)}；不生成新配音。" +
            "选定范围完全覆盖画面，保留底层原声；未选择的时段保持原样。";
        materials.Children.Clear();
        windows.Children.Clear();
        foreach (var material in session.Materials)
            materials.Children.Add(new TextBlock
            {
                Text = Path.GetFileName(material.Info.Path) +
                    (material.Info.Kind == MediaKind.Image
                        ? " · 图片"
                        : $" · {material.Info.Duration:0.##} 秒"),
                Margin = new(0, 4, 0, 4),
                Foreground = ProductVisuals.Muted
            });
        foreach (var window in session.Windows)
        {
            var stack = new StackPanel { Margin = new(0, 8, 0, 8) };
            var choose = new CheckBox
            {
                Content = $"{window.Start:0.##}–{window.End:0.##} 秒 · {window.Text}",
                IsChecked = window.Selected
            };
            System.Windows.Automation.AutomationProperties.SetName(
                choose, "选择辅镜范围 " + window.Id);
            // Same save-or-revert pattern as the repeat checkbox, applied to this range's Selected
            // flag.
            choose.Click += async (_, _) =>
            {
                window.Selected = choose.IsChecked == true;
                try { await SaveAsync(); }
                catch (Exception ex)
                {
                    window.Selected = !window.Selected;
                    choose.IsChecked = window.Selected;
                    Message.Text = StudioUserText.Reason(ex);
                }
            };
            stack.Children.Add(choose);
            foreach (var piece in window.Pieces)
            {
                var row = new WrapPanel();
                row.Children.Add(new TextBlock
                {
                    Text = $"{Path.GetFileName(piece.Source)}  " +
                        $"{piece.Start:0.##}–{piece.End:0.##} 秒 · 内容判断 {piece.Score:P0}",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new(0, 0, 12, 0)
                });
                // Images are opened as they are. For video, the matched part from Start to End is
                // written under the output folder at 回看/range id/At and then opened; At is
                // formatted with the invariant culture and up to six decimals, so 12.5 gives the
                // folder name "12.5".
                AddButton(row, "预览辅镜范围", () => RunAsync(async token =>
                {
                    if (piece.Info.Kind == MediaKind.Image)
                    {
                        _ = Process.Start(new ProcessStartInfo(piece.Source)
                        {
                            UseShellExecute = true
                        });
                        return;
                    }
                    var clip = new CompositionClip(
                        Guid.NewGuid(), piece.Source, piece.Info, 0,
                        piece.Start, piece.End, true, null, false,
                        1, 0, 0, 1, "none", null, default);
                    _ = Process.Start(new ProcessStartInfo(
                        await AdvancedProduction.VideoAsync(clip,
                            Path.Combine(Folder, "回看", window.Id.ToString("N"),
                                piece.At.ToString("0.######",
                                    CultureInfo.InvariantCulture)),
                            token))
                    {
                        UseShellExecute = true
                    });
                }));
                stack.Children.Add(row);
            }
            // Confirming is only possible once the range has matched pieces.
            var confirm = new CheckBox
            {
                Content = "已看过辅镜，确认覆盖这个时间段",
                IsChecked = window.Confirmed,
                IsEnabled = window.Pieces.Count > 0,
                Margin = new(0, 8, 0, 4)
            };
            System.Windows.Automation.AutomationProperties.SetName(
                confirm, "确认辅镜范围 " + window.Id);
            confirm.Click += async (_, _) =>
            {
                window.Confirmed = confirm.IsChecked == true;
                try { await SaveAsync(); }
                catch (Exception ex)
                {
                    window.Confirmed = !window.Confirmed;
                    confirm.IsChecked = window.Confirmed;
                    Message.Text = StudioUserText.Reason(ex);
                }
            };
            stack.Children.Add(confirm);
            var row2 = new WrapPanel();
            // Clearing the pieces also clears the confirmation, so a range has to be reviewed
            // again after it is matched again.
            AddButton(row2, "重新匹配这段", async () =>
            {
                window.Pieces.Clear(); window.Confirmed = false;
                Refresh(); await SaveAsync();
            });
            // Removes the range from the session; the next Refresh drops its controls.
            AddButton(row2, "移除这段", async () =>
            {
                session.Windows.Remove(window);
                Refresh(); await SaveAsync();
            });
            stack.Children.Add(row2);
            windows.Children.Add(new Border
            {
                CornerRadius = new(12),
                Padding = new(16),
                Margin = new(0, 6, 0, 6),
                Background = ProductVisuals.Brush("#F3F4FA"),
                BorderBrush = ProductVisuals.Brush("#DADFEF"),
                BorderThickness = new(1),
                Child = stack
            });
        }
    }
}

/// <summary>
/// An imported material: its probed media info and a string named Sha256.
/// </summary>
sealed record BrollMaterial(VideoInfo Info, string Sha256);

/// <summary>
/// One time range in seconds with its description, whether it is used (Selected), whether the user
/// has checked its match (Confirmed), and the pieces matched for it.
/// </summary>
sealed class BrollWindow
{
    /// <summary>
    /// New for each range; it appears in automation names and in the preview folder path.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public double Start { get; set; }
    public double End { get; set; }
    public string Text { get; set; } = "";
    public bool Selected { get; set; }
    public bool Confirmed { get; set; }
    public List<SmartMixPlannedPiece> Pieces { get; set; } = new();
}
