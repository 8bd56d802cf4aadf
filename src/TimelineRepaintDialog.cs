/*
 * Edits a time range of a composition document through one of several generation modes, keeping
 * its settings in a persisted session that the dialog reloads when it opens. The text fields reach
 * the session only through Read, and Refresh writes the session back into the fields. Each long
 * action reads and saves the fields, runs the work through the base dialog's Begin and Completion,
 * then saves again. Each added or removed frame and each ratio change clears the generated clip,
 * its hash and the review. Saves run one at a time, and the window only closes after a final save
 * succeeds.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed class TimelineRepaintDialog : UtilityDialog
{
    /// <summary>
    /// Comes from LoadOptions, which is given a factory for a fresh session holding a clone of the
    /// document and the mode.
    /// </summary>
    private TimelineRepaintSession session;
    private readonly TextBox start;
    private readonly TextBox end;
    private readonly TextBox prompt;
    private readonly TextBox recoveredId;
    private readonly CheckBox align, reviewed;
    private readonly TextBlock summary;
    /// <summary>
    /// binding is true while Refresh writes the controls, so handlers that check it skip writing
    /// back. closingSaved lets the second Close pass. starting covers the whole of RunAsync and
    /// makes buttons and closing refuse with a wait message.
    /// </summary>
    private bool binding, closingSaved, starting;
    /// <summary>
    /// One slot, so saves from the review box, the ratio list, frame edits, RunAsync and closing
    /// cannot overlap, even though these async handlers can interleave.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);

    /// <summary>
    /// Any mode other than the four named here, repaint included, gets the last text.
    /// </summary>
    private static string Help(string mode) => mode switch
    {
        "keyframe" => "选择一段2–30秒的画面，按导入的关键帧改绘这一段。先抽取对照帧，修改后导入，再生成短段并回看；确认后替换该时段画面，原声与字幕保留。",
        "angle" => "选择一段2–30秒的画面，按描述换一个视角重新拍摄这一段。生成后回看确认，再替换该时段画面；原声与字幕保留。",
        "bridge" => "用所选范围的首尾帧生成一段过渡镜头，适合转场或插镜。先抽取首尾帧，生成后回看确认，再放入时间轴。",
        "reframe" => "把一段2–30秒的画面扩展到新的画幅，补出画面外的内容。选择目标画幅，生成后回看确认，再替换该时段画面。",
        _ => "选择一段4–30秒的画面，按描述重新绘制服装、道具或环境。可添加设计参考图；生成后回看确认，再替换该时段画面，原声与字幕保留。"
    };

    internal TimelineRepaintDialog(CompositionDocument document, string? folder, string mode) : base(TimelineRepaint.EditModeName(mode), Help(mode), mode, document, folder)
    {
        Height = 900;
        // The session must exist first, because the Refresh at the end of the constructor fills
        // every control from it.
        session = LoadOptions(() => new TimelineRepaintSession { Original = document.Clone(), Mode = mode });
        start = new TextBox { Width = 120 };
        end = new TextBox { Width = 120 };
        prompt = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MaxLength = 500 };
        recoveredId = new TextBox { Width = 320 };
        align = new CheckBox { Content = "生成结果与原时段时长对齐", Margin = new Thickness(0, 8, 0, 8) };
        reviewed = new CheckBox { Content = "我已回看生成结果，人物与细节可以使用", Margin = new Thickness(0, 8, 0, 8) };
        summary = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = ProductVisuals.Muted, Margin = new Thickness(0, 0, 0, 12) };
        Body.Children.Add(summary);
        WrapPanel range = new();
        OptionField(range, "开始（秒）", start);
        OptionField(range, "结束（秒）", end);
        if (mode == "reframe")
        {
            string[] ratios = ["9:16", "16:9", "1:1", "4:3", "3:4", "21:9", "9:21"];
            // A saved ratio outside this list shows the first entry, but session.TargetRatio keeps
            // the saved value until the user picks one.
            ComboBox target = new() { ItemsSource = ratios, SelectedItem = ratios.Contains(session.TargetRatio) ? session.TargetRatio : ratios[0], Width = 120 };
            target.SelectionChanged += async (_, _) =>
            {
                if (binding || target.SelectedItem is not string ratio) return;
                // A new ratio makes the current clip stale, so the output, its hash and the review
                // are cleared before the save.
                session.TargetRatio = ratio; session.Generated = ""; session.GeneratedHash = ""; session.Reviewed = false;
                Refresh();
                try { await SaveAsync(); } catch (Exception failure) { Message.Text = StudioUserText.Reason(failure); }
            };
            OptionField(range, "目标画幅", target);
        }
        Body.Children.Add(range);
        OptionField(Body, mode == "bridge" ? "过渡内容描述" : "改绘描述", prompt);
        // Angle and reframe get no extra panel; they use the range and prompt, and reframe also
        // uses the ratio box.
        if (mode == "bridge") BuildBoundaryControls();
        else if (mode == "keyframe") BuildKeyframes();
        else if (mode == "repaint") BuildDesignPresets();
        Body.Children.Add(align);
        WrapPanel actions = new();
        // Going through RunAsync means the fields are read and saved before generation, and the
        // dialog's Refresh runs afterwards even if generation throws.
        AddButton(actions, "生成并预览短段", () => RunAsync(async token =>
        {
            await TimelineRepaint.GenerateAsync(session, Folder, Progress, token);
            Message.Text = "短段已生成，请回看人物、动作与细节，确认后再应用。";
        }));
        AddButton(actions, "播放生成结果", () =>
        {
            // The IOException is caught by AddButton and shown in Message, like every check in
            // these handlers.
            if (!File.Exists(session.Generated)) throw new IOException("请先生成改绘短段。");
            Process.Start(new ProcessStartInfo(session.Generated) { UseShellExecute = true });
            return Task.CompletedTask;
        });
        Body.Children.Add(actions);
        Body.Children.Add(reviewed);
        // Ticking the review is saved at once; only a generated file can be reviewed.
        reviewed.Click += async (_, _) =>
        {
            if (binding) return;
            session.Reviewed = reviewed.IsChecked == true;
            try { await SaveAsync(); } catch (Exception failure) { Message.Text = StudioUserText.Reason(failure); }
        };
        WrapPanel recover = new();
        OptionField(recover, "云端任务编号（仅在提交结果不明时填写）", recoveredId);
        AddButton(recover, "按编号继续查询", () => RunAsync(async token =>
        {
            // The id text is passed exactly as typed, without trimming.
            await TimelineRepaint.RecoverTaskAsync(session, recoveredId.Text, token);
            Message.Text = "已记录任务编号，请点击生成继续查询结果；不会重新提交。";
        }));
        Body.Children.Add(recover);
        Command("应用到时间轴", () => RunAsync(async token =>
        {
            // Runs inside RunAsync, so the fields are read and saved before the build and the
            // session is saved again after it.
            Result = await TimelineRepaint.BuildAsync(session, Folder, token);
            Message.Text = "改绘结果已准备好，关闭后应用到时间轴。";
        }), true);
        Closing += async (_, args) =>
        {
            // A close while a task is busy, or the repeated Close after the final save, passes
            // straight through.
            if (closingSaved || Busy) return;
            // Cancel has to be set before the first await; once the handler yields, the window has
            // already acted on the event args.
            args.Cancel = true;
            if (starting) { Message.Text = "正在保存，请稍候。"; return; }
            Body.IsEnabled = false;
            try
            {
                // Fields that do not read keep the last valid values, which are saved as they are.
                var kept = (session.Start, session.End, session.Prompt, session.AlignDuration, session.Reviewed);
                // Read assigns Start, End and Prompt before calling Validate, so a Validate
                // failure can leave half-written values; the tuple puts them back. Exceptions
                // other than IOException skip the save and reach the outer catch.
                try { Read(false); } catch (IOException) { (session.Start, session.End, session.Prompt, session.AlignDuration, session.Reviewed) = kept; }
                await SaveAsync();
                closingSaved = true;
                // closingSaved is set first, so this Close re-enters the handler and returns at
                // once.
                Close();
            }
            catch (Exception failure) { Body.IsEnabled = true; Message.Text = StudioUserText.Reason(failure); }
        };
        Refresh();
    }

    private void BuildBoundaryControls()
    {
        StackPanel panel = new();
        TextBlock summaryFrames = new() { TextWrapping = TextWrapping.Wrap, Foreground = ProductVisuals.Muted };
        panel.Children.Add(new TextBlock { Text = "典名首尾帧生成 · 中间动作与剧情可能变化，请优先用于过渡或插镜，生成后回看确认。", TextWrapping = TextWrapping.Wrap });
        WrapPanel row = new();
        AddButton(row, "抽取当前首尾帧", () => RunAsync(async token =>
        {
            await BoundaryRepaint.ExtractAsync(session, Folder, token);
            // After extraction each line also shows the frame's time; the first fill below shows
            // file names only.
            summaryFrames.Text = string.Join("\n", session.Frames.Select(frame => Path.GetFileName(frame.Path) + $" · {frame.Seconds:0.###} 秒"));
        }));
        // Both view buttons need exactly two frames, the first and the last.
        AddButton(row, "查看首帧", () => { if (session.Frames.Count != 2) throw new IOException("请先抽取首尾帧。"); Process.Start(new ProcessStartInfo(session.Frames[0].Path) { UseShellExecute = true }); return Task.CompletedTask; });
        AddButton(row, "查看尾帧", () => { if (session.Frames.Count != 2) throw new IOException("请先抽取首尾帧。"); Process.Start(new ProcessStartInfo(session.Frames[1].Path) { UseShellExecute = true }); return Task.CompletedTask; });
        panel.Children.Add(row);
        summaryFrames.Text = string.Join("\n", session.Frames.Select(frame => Path.GetFileName(frame.Path)));
        panel.Children.Add(summaryFrames);
        Body.Children.Add(panel);
    }

    private void BuildKeyframes()
    {
        StackPanel panel = new();
        TextBox at = new() { Text = "0", Width = 100 };
        StackPanel list = new();
        panel.Children.Add(new TextBlock { Text = "关键帧引导 · Runway官方云端，使用独立Key。先抽取对照帧，再导入改好的帧图。最多5张，时间以选定短段开始位置为0秒。", TextWrapping = TextWrapping.Wrap, Foreground = ProductVisuals.Muted });
        WrapPanel row = new();
        OptionField(row, "短段内秒数", at);
        AddButton(row, "抽取原始对照帧", () => RunAsync(async token =>
        {
            // RunAsync has already called Read(false), so the bound comes from the range now typed
            // in the fields.
            double seconds = ReadSeconds();
            session.Validate(true);
            CompositionProject view = session.Original.Project.Clone();
            // The clone keeps the session's original untouched while captions are hidden, so the
            // reference still shows only the picture.
            view.Captions.Visible = false;
            string source = Path.Combine(Folder, "对照帧");
            Directory.CreateDirectory(source);
            // A new GUID for each still, so repeated extractions never overwrite one another.
            string output = Path.Combine(source, "帧_" + Guid.NewGuid().ToString("N") + ".png");
            // The offset is relative to the clip. For example, start 10 and offset 1.5 render at
            // 11.5 seconds of the original.
            await CompositionRenderer.RenderStillAsync(view, CreationPipeline.PreviewPlan(view, session.Original.AspectRatio, 720), output, session.Start + seconds, token);
            Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
        }));
        AddButton(row, "选择改好的关键帧", async () =>
        {
            // Not wrapped in RunAsync, so it reads the fields itself and runs outside Begin;
            // AddButton still blocks it while busy or saving.
            Read(false);
            double seconds = ReadSeconds();
            if (session.Frames.Count >= 5) throw new IOException("最多添加5张关键帧。");
            OpenFileDialog dialog = new() { Filter = "关键帧|*.png;*.jpg;*.jpeg;*.webp" };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            VideoInfo info = await new Transcoder().ProbeAsync(dialog.FileName, CancellationToken.None);
            // The size limit is 5,000,000 bytes, checked after the probe confirms the file is an
            // image.
            if (info.Kind != MediaKind.Image || new FileInfo(dialog.FileName).Length > 5000000L) throw new IOException("请选择5MB以内的关键帧图片。");
            var imported = session.Frames;
            string path = dialog.FileName;
            string hash = await ProjectTransport.HashAsync(dialog.FileName, CancellationToken.None);
            // Stored with its content hash and its offset within the clip.
            imported.Add(new RepaintFrame(path, hash, seconds));
            session.Generated = ""; session.GeneratedHash = ""; session.Reviewed = false;
            // Refresh here is the local list builder, which shadows the dialog's Refresh, so the
            // review box has to be reset by hand.
            reviewed.IsChecked = false; reviewed.IsEnabled = false;
            Refresh();
            await SaveAsync();
        });
        panel.Children.Add(row);
        panel.Children.Add(list);
        Body.Children.Add(panel);
        // Rebuilds the list from session.Frames; each remove button captures its own item, so it
        // removes exactly that frame.
        void Refresh()
        {
            list.Children.Clear();
            foreach (RepaintFrame item in session.Frames)
            {
                WrapPanel line = new();
                line.Children.Add(new TextBlock { Text = $"{item.Seconds:0.###} 秒 · {Path.GetFileName(item.Path)}", VerticalAlignment = VerticalAlignment.Center });
                AddButton(line, "移除关键帧", async () => { session.Frames.Remove(item); session.Generated = ""; session.GeneratedHash = ""; session.Reviewed = false; reviewed.IsChecked = false; reviewed.IsEnabled = false; Refresh(); await SaveAsync(); });
                list.Children.Add(line);
            }
        }
        double ReadSeconds()
        {
            // The offset must be in [0, End − Start). For example, with start 10 and end 14, 3.999
            // passes, 4 is rejected, and so are NaN and infinity.
            if (!double.TryParse(at.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) || !double.IsFinite(value) ||
                value < 0 || value >= session.End - session.Start) throw new IOException("关键帧秒数需要在所选短段内。");
            return value;
        }
        Refresh();
    }

    private void BuildDesignPresets()
    {
        StackPanel panel = new();
        StackPanel references = new();
        panel.Children.Add(new TextBlock { Text = "道具换装 · 可直接选择预设，再添加服装、道具或环境的参考设计图。最多4张，原声字幕保持。", TextWrapping = TextWrapping.Wrap, Foreground = ProductVisuals.Muted });
        WrapPanel presets = new();
        string[] catalog = ["替换人物服装", "替换手持道具", "重制场景环境"];
        foreach (string preset in catalog)
            AddButton(presets, preset, () => { prompt.Text = preset + "，采用参考图的设计，保留身份、表演和动作顺序"; return Task.CompletedTask; });
        AddButton(presets, "添加设计参考图", async () =>
        {
            Read(false);
            if (session.Frames.Count >= 4) throw new IOException("最多添加4张设计参考图。");
            OpenFileDialog dialog = new() { Filter = "设计参考|*.png;*.jpg;*.jpeg;*.webp" };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            VideoInfo info = await new Transcoder().ProbeAsync(dialog.FileName, CancellationToken.None);
            if (info.Kind != MediaKind.Image) throw new IOException("请选择图片。");
            // Design references have no time in the clip, so their offset is 0.
            RepaintFrame item = new(dialog.FileName, await ProjectTransport.HashAsync(dialog.FileName, CancellationToken.None), 0);
            // The result is discarded. Because the call comes before Add, an image it throws on is
            // never added.
            _ = await AssetRemake.ImageDataAsync(item.Path, item.Sha256, CancellationToken.None);
            session.Frames.Add(item);
            session.Generated = ""; session.GeneratedHash = ""; session.Reviewed = false;
            reviewed.IsChecked = false; reviewed.IsEnabled = false;
            Refresh();
            await SaveAsync();
        });
        panel.Children.Add(presets);
        panel.Children.Add(references);
        Body.Children.Add(panel);
        void Refresh()
        {
            references.Children.Clear();
            foreach (RepaintFrame item in session.Frames)
            {
                WrapPanel line = new();
                line.Children.Add(new TextBlock { Text = Path.GetFileName(item.Path), VerticalAlignment = VerticalAlignment.Center });
                AddButton(line, "移除设计参考", async () => { session.Frames.Remove(item); session.Generated = ""; session.GeneratedHash = ""; session.Reviewed = false; reviewed.IsChecked = false; reviewed.IsEnabled = false; Refresh(); await SaveAsync(); });
                references.Children.Add(line);
            }
        }
        Refresh();
    }

    /// <summary>
    /// Tasks run by the base dialog work on the session's copy of the document.
    /// </summary>
    protected override CompositionDocument TaskDocument => session.Original;

    private static void OptionField(Panel panel, string name, Control control)
    {
        StackPanel field = new() { Margin = new Thickness(0, 8, 14, 8) };
        field.Children.Add(new TextBlock { Text = name, Foreground = ProductVisuals.Muted, Margin = new Thickness(0, 0, 0, 6) });
        field.Children.Add(control);
        // The label doubles as the accessible name of the control.
        AutomationProperties.SetName(control, name);
        panel.Children.Add(field);
    }

    private void AddButton(Panel panel, string name, Func<Task> action)
    {
        Button button = new() { Content = name, Margin = new Thickness(0, 8, 8, 8), Padding = new Thickness(12, 8, 12, 8) };
        AutomationProperties.SetName(button, name);
        // Every exception thrown by an action becomes user text here, which is how the
        // IOExceptions in these handlers reach Message.
        button.Click += async (_, _) => { try { RequireIdle(); if (starting) throw new IOException("正在保存，请稍候。"); await action(); } catch (Exception failure) { Message.Text = StudioUserText.Reason(failure); } };
        panel.Children.Add(button);
    }

    private void Read(bool required = true)
    {
        // Parsed in the current culture, matching the formatting in Refresh, so values round-trip
        // where the decimal separator is a comma.
        if (!double.TryParse(start.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double a) ||
            !double.TryParse(end.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double b)) throw new IOException("请填写有效开始和结束秒数。");
        // The values are written to the session before Validate runs, so the session holds them
        // even if validation throws.
        session.Start = a; session.End = b; session.Prompt = prompt.Text.Trim();
        session.AlignDuration = align.IsChecked == true; session.Reviewed = reviewed.IsChecked == true;
        session.Validate(required);
    }
    private async Task SaveAsync()
    {
        await saveGate.WaitAsync();
        try
        {
            // Uses the same loose check as Read(false), so partly filled settings can still be
            // saved.
            session.Validate(false);
            Directory.CreateDirectory(Folder);
            await PersistOptionsAsync(session, CancellationToken.None);
        }
        finally { saveGate.Release(); }
    }
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        if (starting) throw new IOException("正在保存，请稍候。");
        // starting is set before the fields are read and cleared only after the last save,
        // covering the gap before Begin.
        starting = true;
        // The order is read, save, run through Begin, wait for Completion, save again. The inner
        // finally refreshes the controls even when the action fails.
        try { Read(false); await SaveAsync(); Begin(session, async token => { try { await action(token); } finally { Refresh(); } }); await Completion; await SaveAsync(); }
        finally { starting = false; }
    }

    private void Refresh()
    {
        binding = true;
        try
        {
            // Up to six decimals, so values parsed by Read show again nearly unchanged.
            start.Text = session.Start.ToString("0.######", CultureInfo.CurrentCulture);
            end.Text = session.End.ToString("0.######", CultureInfo.CurrentCulture);
            prompt.Text = session.Prompt;
            align.IsChecked = session.AlignDuration; reviewed.IsChecked = session.Reviewed;
            // The review box is enabled only while the generated file exists on disk.
            reviewed.IsEnabled = File.Exists(session.Generated);
            // The provider label in the summary depends on the mode.
            summary.Text = $"原工程 {session.Original.Project.Duration:0.##} 秒 · 处理范围 {session.Start:0.##}–{session.End:0.##} 秒\n" +
                $"{(session.Mode is "keyframe" or "angle" or "reframe" ? "Runway官方" : "典名AI")}云端生成，本机CPU合成。原工程及声音轨道保留；模型可能改变人物或细节，必须回看确认。费用在提交前检查，暂停后按已保存编号继续查询。";
        }
        finally { binding = false; }
    }
}
