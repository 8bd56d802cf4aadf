/*
 * Edits one DiagramSession through a WPF dialog: the constructor loads the saved session, or seeds
 * its source text from the project's caption cues in start order, and copies it into the controls.
 * Save copies the controls back and persists them under a semaphore. Each long operation goes
 * through Run, which saves, hands the work to Begin, awaits Completion and saves again, while the
 * starting flag blocks re-entry and window closing. Refresh rebuilds one editable card per
 * storyboard panel. Any edit to the source, focus or a panel field clears the confirmation, and
 * closing the window first forces a save.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// Dialog for editing a diagram storyboard session; state lives in one DiagramSession saved as the
/// task's options (制作任务.json) in the folder.
/// </summary>
internal sealed class DiagramNarrativeDialog : UtilityDialog
{
    /// <summary>
    /// The one mutable state shared by control handlers, Save, the panel cards and the background
    /// actions passed to Begin.
    /// </summary>
    private readonly DiagramSession session;
    private readonly TextBox source = StudioDialog.Multi("视频口播或文章原文", 350, true);
    private readonly TextBox focus = StudioDialog.Line("讲什么（可选）", "核心结构和因果");
    private readonly ComboBox ratio = new() { ItemsSource = new[] { "9:16", "16:9", "1:1" }, SelectedItem = "9:16" };
    private readonly CheckBox confirmed = new() { Content = "我核对了完整原文、典名记录和全部图解口播" };
    private readonly StackPanel panels = new();
    /// <summary>
    /// Serializes Save, which can be reached from closing, the save button, the preview button and
    /// both ends of Run, so copying and persisting never interleave.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1);
    /// <summary>
    /// Once true, the Closing handler lets the window close without saving again; it is set after a
    /// successful save-on-close and by the timeline action.
    /// </summary>
    private bool closingSaved;
    /// <summary>
    /// True for the whole of Run, including its saves before and after the job; while set, Run
    /// throws and closing is cancelled without saving.
    /// </summary>
    private bool starting;
    private readonly TextBlock Tips = StudioDialog.Text("先准备完整原文，再交给 AI 拟定图解；逐页核对标题、节点与口播，勾选确认后才能生成视频。");

    /// <summary>
    /// Only asks the running job to pause; the completed task satisfies the button's async callback
    /// signature.
    /// </summary>
    private Task Cancel()
    {
        RequestPause();
        return Task.CompletedTask;
    }

    public DiagramNarrativeDialog(CompositionDocument document, string? folder = null)
        : base("图解口播", "把口播或文章交给 AI 拟定图解剧情，逐页核对图解标题、节点和口播，确认后生成图解口播视频或放入时间线。AI 只整理原文内容，请核对原文证据。", "diagram", document, folder)
    {
        // Resumes the session saved with this task (Save writes it as the task's options), so
        // reopening the task continues it instead of starting a new one.
        session = LoadOptions(() => new DiagramSession
        {
            SourceText = string.Join("\n", CaptionTiming.Project(document.Project).OrderBy(cue => cue.Start).Select(cue => cue.Cue.Text)),
        });
        // Keeps an existing path; otherwise it names a new file in Folder with the local time as
        // yyyyMMdd-HHmmss, and the rendered video later reuses this name.
        session.ProjectFile = session.ProjectFile.Length == 0 ? Path.Combine(Folder, "图解口播_" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".iprovdiagram") : session.ProjectFile;
        source.Text = session.SourceText;
        focus.Text = session.Focus;
        ratio.SelectedItem = session.Ratio;
        confirmed.IsChecked = session.Confirmed;
        // Save reads the checkbox back, so both the session flag and the checkbox are cleared to
        // keep them in step.
        source.TextChanged += (_, _) => { session.Confirmed = false; confirmed.IsChecked = false; };
        focus.TextChanged += (_, _) => { session.Confirmed = false; confirmed.IsChecked = false; };
        Closing += async (_, args) =>
        {
            if (closingSaved || Busy)
            {
                return;
            }

            // Set before the first await, because WPF reads Cancel when the async handler yields;
            // afterwards the handler saves and calls Close again, which passes the closingSaved
            // check.
            args.Cancel = true;
            if (starting)
            {
                return;
            }

            try
            {
                await Save();
                closingSaved = true;
                Close();
            }
            catch (Exception exception)
            {
                // If saving fails, the window stays open and shows the reason.
                Message.Text = StudioUserText.Reason(exception);
            }
        };

        var panel = new DockPanel();
        DockPanel.SetDock(Tips, Dock.Top);
        panel.Children.Add(Tips);
        var content = new StackPanel { Margin = new(0, 4, 0, 0) };
        var recognize = StudioDialog.Button("识别当前配音", () => Run(async token =>
        {
            // Run has already saved, so this checks the current trimmed text box content, and it
            // refuses to overwrite any non-empty text.
            if (session.SourceText.Length > 0)
            {
                throw new IOException("已有原文保留，请先复制保存后手动清空，才能重新读取。");
            }

            var document = await StandaloneTimelineInput.PrepareAsync(Document, Progress, token);
            // Single throws unless the prepared document's library holds exactly one item.
            var cues = await SmartMixAudio.RecognizeAsync(document.Library.Single(), Folder, Progress, token);
            // Only the text box is set here; Run's closing Save copies it into the session.
            source.Text = string.Join("\n", cues.Select(cue => cue.Text));
        }));
        var create = StudioDialog.Button("交给 AI 拟定", () => Run(token => DiagramNarrative.AnalyzeAsync(session, Folder, token)));
        var save = StudioDialog.Button("保存", async () =>
        {
            RequireIdle();
            await Save();
        });
        var edit = StudioDialog.Button("重新生成剧情", async () =>
        {
            RequireIdle();
            if (MessageBox.Show(DialogOwner, "请先核对典名记录。重新分析未确认的请求可能产生费用，已有图解保留。确认已核对并需要重试？", "核对分析", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // On Yes it only bumps Retry, blanks PreparedHash and persists; no analysis runs
                // until the AI button is pressed.
                session.Retry++;
                session.PreparedHash = "";
                await Save();
            }
        });
        var generate = StudioDialog.Button("生成图解口播视频", () => Run(async token =>
        {
            var result = await DiagramNarrative.BuildAsync(session, Folder, Progress, token);
            // The video sits beside the project file with its extension swapped, so X.iprovdiagram
            // renders to X.mp4.
            session.Video = Path.ChangeExtension(session.ProjectFile, ".mp4");
            // Progress shows the stage with the fraction as a whole percent, so 0.5 reads as 50
            // percent.
            await CompositionRenderer.RenderAsync(result.Project, CreationPipeline.PreviewPlan(result.Project, result.AspectRatio), session.Video, (stage, value) => Progress($"{stage} · {value:P0}"), token);
        }));
        var apply = StudioDialog.Button("放入时间线", () => Run(async token =>
        {
            // The built composition becomes the dialog's result for the caller.
            Result = await DiagramNarrative.BuildAsync(session, Folder, Progress, token);
            closingSaved = true;
        }));
        var cancel = StudioDialog.Button("暂停", Cancel);
        var folderButton = StudioDialog.Button("打开文件夹", () =>
        {
            // Opens the folder through the shell only if it already exists.
            if (Directory.Exists(Folder)) Process.Start(new ProcessStartInfo(Folder) { UseShellExecute = true });
            return Task.CompletedTask;
        });
        content.Children.Add(StudioDialog.Field("拟剧情依据的关键词（可选）", focus));
        content.Children.Add(StudioDialog.Buttons(recognize));
        content.Children.Add(StudioDialog.Field("完整原文（保存到本地项目）", source));
        content.Children.Add(StudioDialog.Buttons(create, edit, save));
        content.Children.Add(StudioDialog.Buttons(ratio));
        content.Children.Add(StudioDialog.Buttons(confirmed));
        content.Children.Add(StudioDialog.Buttons(generate, apply, cancel, folderButton));
        content.Children.Add(panels);
        panel.Children.Add(StudioDialog.Scroll(content));
        Body.Children.Add(panel);
        Refresh();
    }

    private async Task Save()
    {
        // Waits without a timeout or token, so a caller already holding the gate would deadlock.
        await saveGate.WaitAsync();
        try
        {
            session.SourceText = source.Text.Trim();
            session.Focus = focus.Text.Trim();
            // Falls back to 9:16 when nothing is selected.
            session.Ratio = ratio.SelectedItem as string ?? "9:16";
            session.Confirmed = confirmed.IsChecked == true;
            // A new task's folder may not exist yet, so it is created before the options are
            // written.
            Directory.CreateDirectory(Folder);
            await PersistOptionsAsync(session);
        }
        finally
        {
            saveGate.Release();
        }
    }

    private async Task Run(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        // This covers the awaits before Begin and after Completion, which RequireIdle alone may
        // not.
        if (starting) throw new IOException("正在保存，请稍候。");
        starting = true;
        try
        {
            await Save();
            Begin(session, async token =>
            {
                try { await action(token); }
                finally { Refresh(); }
            });
            await Completion;
            // Saves again so values the job wrote, such as the source text or Video, persist; if
            // Completion throws, this save is skipped and the finally block still clears starting.
            await Save();
        }
        finally { starting = false; }
    }

    private void Refresh()
    {
        // Old text boxes are discarded, which loses nothing, because each edit was already written
        // into its panel object by the handlers.
        panels.Children.Clear();
        confirmed.IsChecked = session.Confirmed;
        // A null board or one with no panels produces no cards.
        foreach (var panel in session.Board?.Panels ?? [])
        {
            var stack = new StackPanel();
            var heading = new TextBox { Text = panel.Heading, MaxLength = 40 };
            var narration = new TextBox { Text = panel.Narration, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 90, MaxLength = 1000 };
            var nodes = new TextBox { Text = string.Join("\n", panel.Nodes), AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 100 };
            StudioDialog.Field(stack, "图解标题", heading);
            StudioDialog.Field(stack, "完整口播", narration);
            StudioDialog.Field(stack, "图解节点（按顺序，每行一个）", nodes);
            heading.TextChanged += (_, _) =>
            {
                panel.Heading = heading.Text;
                session.Confirmed = false;
                confirmed.IsChecked = false;
            };
            narration.TextChanged += (_, _) =>
            {
                panel.Narration = narration.Text;
                session.Confirmed = false;
                confirmed.IsChecked = false;
            };
            nodes.TextChanged += (_, _) =>
            {
                // Lines are trimmed and blanks dropped, so "A\n\n B \r\n" becomes ["A", "B"], and
                // TrimEntries also removes the carriage return.
                panel.Nodes = nodes.Text.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).ToList();
                session.Confirmed = false;
                confirmed.IsChecked = false;
            };
            stack.Children.Add(new TextBlock
            {
                Text = "依据原文段落：" + string.Join("、", panel.EvidenceIds.Select(id => session.Sources.FindIndex(item => item.Id == id) + 1)),
                TextWrapping = TextWrapping.Wrap,
                Foreground = ProductVisuals.Muted,
            });
            var preview = new Button { Content = "预览图解", Margin = new(0, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
            preview.Click += async (_, _) =>
            {
                try
                {
                    RequireIdle();
                    await Save();
                    // Saves and validates the whole session before rendering only this panel at
                    // the session ratio, and it uses no token, so Pause cannot stop a preview.
                    DiagramNarrative.Validate(session, true);
                    // A fresh GUID in N format gives every preview its own PNG in Folder.
                    var file = Path.Combine(Folder, "预览_" + Guid.NewGuid().ToString("N") + ".png");
                    await DiagramNarrative.RenderAsync(panel, session.Ratio, file, CancellationToken.None);
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                }
                catch (Exception exception) { Message.Text = StudioUserText.Reason(exception); }
            };
            stack.Children.Add(preview);
            panels.Children.Add(new Border
            {
                Child = stack,
                Padding = new(16),
                Margin = new(0, 10, 0, 10),
                CornerRadius = new(12),
                Background = ProductVisuals.Brush("#F3F4FA"),
                BorderBrush = ProductVisuals.Brush("#DADFEF"),
                BorderThickness = new(1),
            });
        }
    }
}
