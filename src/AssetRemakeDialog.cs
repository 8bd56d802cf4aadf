/*
 * Runs a staged asset remake over a session that holds its own copy of the composition. The user
 * sets a style text and up to four reference images, then runs the prepare, describe, draw and
 * animate steps from AssetRemake in that order. Each step goes through Run, which saves the
 * session, starts the work with Begin, awaits Completion and saves again. Refresh rebuilds the
 * reference and scene panels from session state after each change. Per-scene checkboxes record
 * confirmations, and editing a description or the references clears them. The final command builds
 * Result, which is applied after the dialog closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class AssetRemakeDialog : UtilityDialog
{
    /// <summary>
    /// Shared state that every handler reads and changes and that Save persists.
    /// </summary>
    private readonly AssetRemakeSession session;
    private readonly TextBox style;
    private readonly StackPanel scenes, references;
    /// <summary>
    /// One permit, so saves from checkbox clicks, reference edits and finishing steps write one at
    /// a time.
    /// </summary>
    private readonly SemaphoreSlim saveGate = new(1, 1);
    /// <summary>
    /// closingSaved lets the second Closing pass through after a successful save. starting is true
    /// from Run's first save to its last, and blocks other buttons and closing during that time.
    /// </summary>
    private bool closingSaved, starting;
    /// <summary>
    /// Holds the image and video checkboxes from the latest Refresh, two per scene.
    /// </summary>
    private readonly List<CheckBox> designFlags = [];

    protected override CompositionDocument TaskDocument => session.Original;

    internal AssetRemakeDialog(CompositionDocument document, string? folder = null) : base(
        "资产重制",
        "保留人物与事件，用统一风格重制场景、服装和道具。先准备分镜并核对描述，再生成设计图、确认后生成运动镜头；全部预览确认后才放入时间轴，原工程保留。",
        "assetremake", document, folder)
    {
        Height = 900;
        // The lambda supplies a new session whose Original comes from document.Clone().
        // LoadOptions decides whether that new session is used.
        session = LoadOptions(() => new AssetRemakeSession { Original = document.Clone() });
        style = new TextBox { Text = session.Style, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 70, MaxLength = 300 };
        scenes = new StackPanel();
        references = new StackPanel();
        Field(Body, "统一重制风格", style);
        Body.Children.Add(Text("统一设计参考图（最多4张）"));
        Body.Children.Add(references);
        WrapPanel tools = new();
        Add(tools, "添加设计参考图", async () =>
        {
            // At the fourth reference this throws before any file dialog opens, and Add's catch
            // shows the message.
            if (session.References.Count >= 4) throw new IOException("最多添加4张设计参考图。");
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "设计参考|*.png;*.jpg;*.jpeg;*.webp" };
            if (dialog.ShowDialog(DialogOwner) != true) return;
            // Probing rejects non-image files before any hashing or decoding is done.
            var info = await new Transcoder().ProbeAsync(dialog.FileName, CancellationToken.None);
            if (info.Kind != MediaKind.Image) throw new IOException("请选择图片。");
            RepaintFrame item = new(dialog.FileName, await ProjectTransport.HashAsync(dialog.FileName, CancellationToken.None), 0);
            // An image that cannot be read fails here, before the list changes.
            _ = await AssetRemake.ImageDataAsync(item.Path, item.Sha256, CancellationToken.None);
            session.References.Add(item);
            // New references change what every design must match.
            foreach (AssetScene scene in session.Scenes) scene.ImageConfirmed = false;
            await Save(); Refresh();
        });
        // Steps are numbered in the order they are meant to run. Each goes through Run, so the
        // session is saved both before and after the step.
        Add(tools, "1 准备分镜", () => Run(token => AssetRemake.PrepareAsync(session, Folder, token)));
        Add(tools, "2 生成分镜描述", () => Run(token => AssetRemake.DescribeAsync(session, Folder, Progress, token)));
        Add(tools, "3 生成设计图", () => Run(token => AssetRemake.DrawAsync(session, Folder, Progress, token)));
        Add(tools, "4 生成运动镜头", () => Run(token => AssetRemake.AnimateAsync(session, Folder, Progress, token)));
        Body.Children.Add(tools);
        Body.Children.Add(scenes);
        // This only sets Result. The timeline changes after the dialog closes, as the message
        // says.
        Command("放入时间轴", () => Run(async token =>
        {
            Result = await AssetRemake.BuildAsync(session, token);
            Message.Text = "资产重制结果已准备好，关闭后应用到时间轴。";
        }), true);
        // On the first attempt the close is cancelled and the session is saved; then Close is
        // called again, and closingSaved lets that call through. If work is Busy, the dialog
        // closes without saving. A failed save re-enables the body and keeps the dialog open.
        Closing += async (_, args) =>
        {
            if (closingSaved || Busy) return;
            // Cancel must be set before the first await, because the handler returns to WPF at
            // that point and only then is Cancel read.
            args.Cancel = true;
            if (starting) { Message.Text = "正在保存选择，请稍候。"; return; }
            Body.IsEnabled = false;
            try { await Save(); closingSaved = true; Close(); }
            catch (Exception ex) { Body.IsEnabled = true; Message.Text = StudioUserText.Reason(ex); }
        };
        Refresh();
    }

    /// <summary>
    /// Wraps each button action so that the idle check, the starting check and any exception end up
    /// as text in Message. Without this, an exception would escape the async void handler.
    /// </summary>
    private void Add(Panel panel, string title, Func<Task> action)
    {
        Button button = new() { Content = title, Margin = new(0, 6, 8, 6), Padding = new(12, 8, 12, 8) };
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
    /// Copies the trimmed style into the session and validates it before writing. The finally block
    /// releases the gate even when validation or the write fails.
    /// </summary>
    private async Task Save()
    {
        await saveGate.WaitAsync();
        try
        {
            session.Style = style.Text.Trim();
            session.Validate(false);
            Directory.CreateDirectory(Folder);
            await PersistOptionsAsync(session);
        }
        finally { saveGate.Release(); }
    }
    /// <summary>
    /// Busy or starting checks throw to the caller, before starting is set, so a rejected call
    /// leaves the flag unchanged.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> action)
    {
        RequireIdle();
        if (starting) throw new IOException("正在保存选择，请稍候。");
        starting = true;
        try
        {
            await Save();
            // Refresh sits inside the finally block of the work, so the panels show the session's
            // state even when a step fails or is cancelled.
            Begin(session, async token =>
            {
                try { await action(token); }
                finally { Refresh(); }
            });
            // The second save records whatever the step changed in the session.
            await Completion; await Save();
        }
        finally { starting = false; }
    }
    /// <summary>
    /// Throws away and rebuilds every control, so each handler captures the current scene or frame
    /// object. Handlers that change the list of references or scenes call this again afterwards.
    /// </summary>
    private void Refresh()
    {
        scenes.Children.Clear();
        references.Children.Clear();
        designFlags.Clear();
        foreach (RepaintFrame frame in session.References)
        {
            WrapPanel row = new();
            row.Children.Add(new TextBlock { Text = Path.GetFileName(frame.Path), VerticalAlignment = VerticalAlignment.Center });
            Add(row, "移除参考", async () =>
            {
                session.References.Remove(frame);
                foreach (AssetScene scene in session.Scenes) scene.ImageConfirmed = false;
                await Save(); Refresh();
            });
            references.Children.Add(row);
        }
        foreach (AssetScene scene in session.Scenes)
        {
            StackPanel panel = new();
            // Example: the first scene, from 1.5 to 3.25 seconds, is shown as "镜头 01 · 1.5–3.25
            // 秒".
            panel.Children.Add(new TextBlock { Text = $"镜头 {session.Scenes.IndexOf(scene) + 1:00} · {scene.Start:0.##}–{scene.End:0.##} 秒", FontWeight = FontWeights.SemiBold });
            TextBox description = new() { Text = scene.Description, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 80, MaxLength = 300 };
            panel.Children.Add(description);
            CheckBox scriptConfirmed = new() { Content = "已核对分镜中的角色、场景、道具和动作", IsChecked = scene.ScriptConfirmed, Margin = new(0, 8, 0, 8) };
            scriptConfirmed.Click += async (_, _) => { scene.ScriptConfirmed = scriptConfirmed.IsChecked == true; try { await Save(); } catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); } };
            panel.Children.Add(scriptConfirmed);
            WrapPanel actions = new();
            Add(actions, "查看来源帧", () => { if (!File.Exists(scene.SourceFrame)) throw new IOException("请先准备分镜。"); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(scene.SourceFrame) { UseShellExecute = true }); return Task.CompletedTask; });
            Add(actions, "查看设计图", () => { if (!File.Exists(scene.Image)) throw new IOException("请先生成设计图。"); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(scene.Image) { UseShellExecute = true }); return Task.CompletedTask; });
            Add(actions, "预览运动镜头", () => { if (scene.VideoTask == null || !File.Exists(scene.VideoTask.Generated)) throw new IOException("请先生成运动镜头。"); System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(scene.VideoTask.Generated) { UseShellExecute = true }); return Task.CompletedTask; });
            // The old video task is written to JSON under the scene Id plus a fresh Guid, so
            // repeated resets never overwrite each other. Then VideoTask is cleared.
            Add(actions, "按新设计另建镜头", async () => { if (scene.VideoTask != null) { string record = Path.Combine(Folder, "旧镜头记录", $"{scene.Id:N}_{Guid.NewGuid():N}.json"); Directory.CreateDirectory(Path.GetDirectoryName(record)!); await JsonStore.SaveAsync(record, scene.VideoTask); } scene.VideoTask = null; await Save(); Refresh(); });
            panel.Children.Add(actions);
            // Can only be confirmed once the design image file exists.
            CheckBox imageConfirmed = new() { Content = "设计图符合统一角色、场景和道具要求", IsChecked = scene.ImageConfirmed, IsEnabled = File.Exists(scene.Image), Margin = new(0, 8, 0, 8) };
            imageConfirmed.Click += async (_, _) => { scene.ImageConfirmed = imageConfirmed.IsChecked == true; try { await Save(); } catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); } };
            panel.Children.Add(imageConfirmed);
            CheckBox videoConfirmed = new() { Content = "已预览运动结果，确认人物与动作连续性", IsChecked = scene.VideoTask?.Reviewed == true, IsEnabled = File.Exists(scene.VideoTask?.Generated), Margin = new(0, 8, 0, 8) };
            videoConfirmed.Click += async (_, _) => { if (scene.VideoTask != null) scene.VideoTask.Reviewed = videoConfirmed.IsChecked == true; try { await Save(); } catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); } };
            panel.Children.Add(videoConfirmed);
            designFlags.Add(imageConfirmed); designFlags.Add(videoConfirmed);
            // Editing the text clears all three confirmations in both the session and the
            // checkboxes. Setting IsChecked in code raises no Click, so nothing is saved until the
            // next Save.
            description.TextChanged += (_, _) => { scene.Description = description.Text; scene.ScriptConfirmed = scene.ImageConfirmed = false; if (scene.VideoTask != null) scene.VideoTask.Reviewed = false; scriptConfirmed.IsChecked = imageConfirmed.IsChecked = videoConfirmed.IsChecked = false; };
            scenes.Children.Add(new Border { Child = panel, Padding = new(16), Margin = new(0, 10, 0, 10), CornerRadius = new(12), Background = ProductVisuals.Brush("#F3F4FA"), BorderBrush = ProductVisuals.Brush("#DADFEF"), BorderThickness = new(1) });
        }
    }
}
