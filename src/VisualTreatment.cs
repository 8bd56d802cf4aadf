/*
 * Three editing dialogs share one pattern from UtilityDialog. Each constructor fills Body with
 * controls, restores saved choices through LoadOptions, and registers Command buttons whose
 * handlers call RequireIdle, read the controls into an options object, and pass that object with a
 * cancellable work delegate to Begin. The colour and animation dialog rewrites the chosen picture
 * clips on a copy of the project and stores the rebuilt document in Result. The preview dialog
 * saves, clears or prepares lighter playback media through PreviewMedia. The repair dialog first
 * renders a short before-and-after pair, then repairs the whole clip and applies the output to the
 * project.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VideoWorkbench;

internal sealed class VisualTreatmentDialog : UtilityDialog
{
    /// <summary>
    /// Sliders are keyed by their caption text, and Read looks them up by those exact strings, so a
    /// caption changed in the constructor must also be changed in Read.
    /// </summary>
    private readonly ListBox clips; readonly ComboBox presets; readonly CheckBox custom; readonly StackPanel controls; readonly Dictionary<string, Slider> sliders = new();
    private readonly MediaElement preview = new() { Height = 190, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = System.Windows.Media.Stretch.Uniform };
    /// <summary>
    /// Fixed for the dialog's lifetime, it picks the title, the preset list, the slider set and
    /// which clip field Apply replaces.
    /// </summary>
    private readonly bool animation;

    internal VisualTreatmentDialog(CompositionDocument document, bool animation, Guid selected = default, string? folder = null) : base(
        animation ? "动画转场" : "画面调色",
        animation ? "为所选画面片段加入推拉、平移和淡入淡出。可选用预设，或自定义起止位置、画面大小与过渡时长；应用后可撤销，原素材保留。"
            : "统一所选画面片段的亮度、对比、饱和度与冷暖。可选用预设，或自定义数值；应用后可撤销，原素材保留。",
        animation ? "animation" : "color", document, folder)
    {
        this.animation = animation;
        // The factory supplies defaults when no saved options are found.
        var saved = LoadOptions(() => new VisualOptions());
        // Only picture clips on unlocked tracks are offered; several may be chosen at once.
        var choices = Document.Project.Tracks.Where(t => !t.Locked).SelectMany(t => t.Clips).Where(c => c.Info.Kind != MediaKind.Audio)
            .Select(c => new CreatorClipChoice(c.Id, $"{Path.GetFileName(c.Source)} · {c.Duration:0.##} 秒")).ToArray();
        clips = new ListBox { ItemsSource = choices, SelectionMode = SelectionMode.Extended, MaxHeight = 180, Margin = new Thickness(0, 0, 0, 12) };
        // Saved clip ids win when there are any, and only those still among the choices get
        // selected; otherwise just the clip whose id equals selected is preselected.
        foreach (var choice in choices.Where(c => saved.Clips.Count > 0 ? saved.Clips.Contains(c.Id) : c.Id == selected)) clips.SelectedItems.Add(choice);
        // Colour preset names are the keys of VisualTreatments.Colors, which Apply indexes with
        // the chosen name; animation names go to VisualTreatments.Preset instead.
        string[] names = animation ? ["淡入淡出", "轻推近", "轻拉远", "横向移动", "无动画"] : [.. VisualTreatments.Colors.Keys];
        // A saved preset missing from the current list falls back to the first name, for example a
        // colour preset name opened in animation mode.
        presets = new ComboBox { ItemsSource = names, SelectedItem = names.Contains(saved.Preset) ? saved.Preset : names[0], MinHeight = 36 };
        custom = new CheckBox { Content = "自定义数值", IsChecked = saved.Custom, Margin = new Thickness(0, 10, 0, 10) };
        controls = new StackPanel();
        if (animation)
        {
            var a = saved.Animation;
            // Positions range from -1 to 1, scale from 1 to 1.5 and fades from 0 to 3 seconds; a
            // WPF Slider coerces a saved value outside its range to the nearest end.
            Add("起点横向位置", -1, 1, a.StartX); Add("终点横向位置", -1, 1, a.EndX);
            Add("起点纵向位置", -1, 1, a.StartY); Add("终点纵向位置", -1, 1, a.EndY);
            Add("起点画面大小", 1, 1.5, a.StartScale); Add("终点画面大小", 1, 1.5, a.EndScale);
            Add("淡入（秒）", 0, 3, a.FadeIn); Add("淡出（秒）", 0, 3, a.FadeOut);
        }
        else
        {
            var c = saved.Color;
            // Neutral colour is brightness 0, contrast 1, saturation 1, warmth 0, the same values
            // Read stores in animation mode.
            Add("亮度", -.3, .3, c.Brightness); Add("对比", .5, 1.5, c.Contrast); Add("饱和度", 0, 2, c.Saturation); Add("冷暖", -1, 1, c.Warmth);
        }
        Field(Body, "选择片段（可多选）", clips);
        Field(Body, animation ? "动画样式" : "调色预设", presets);
        Body.Children.Add(custom); Body.Children.Add(controls);
        // Visibility is set once from the restored state and then kept in step on every click;
        // hidden values are still read, but Apply uses them only when Custom is true.
        controls.Visibility = custom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        custom.Click += (_, _) => controls.Visibility = custom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        Command("应用到所选片段", () =>
        {
            // Read throws before any work starts if no clip is chosen.
            RequireIdle(); var options = Read();
            Begin(options, token =>
            {
                // Cancellation is checked once up front; Apply itself then runs to completion
                // synchronously.
                token.ThrowIfCancellationRequested();
                // The rebuilt document keeps the current aspect ratio, cursor and library, so only
                // the project changes.
                Result = StudioStorage.Document(Apply(options), Document.AspectRatio, Document.Cursor, Document.Library);
                return Task.CompletedTask;
            });
            return Task.CompletedTask;
        }, true);
    }

    /// <summary>
    /// Adds a caption and a row holding the slider and a two-decimal readout, then registers the
    /// slider under its caption; a repeated caption makes Dictionary.Add throw.
    /// </summary>
    private void Add(string label, double minimum, double maximum, double value)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, ToolTip = value.ToString("0.##") };
        var number = Text(value.ToString("0.##")); var row = new DockPanel();
        DockPanel.SetDock(number, System.Windows.Controls.Dock.Right); number.Width = 55; number.Margin = new Thickness(12, 0, 0, 0);
        // The readout is docked right and added first so that the slider, as the last child, fills
        // the remaining width.
        row.Children.Add(number); row.Children.Add(slider);
        controls.Children.Add(Text(label)); controls.Children.Add(row);
        // Keeps the readout and tooltip in step with the slider, for example 0.456 shows as 0.46.
        slider.ValueChanged += (_, _) => { number.Text = slider.Value.ToString("0.##"); slider.ToolTip = number.Text; };
        sliders.Add(label, slider);
    }

    /// <summary>
    /// Clip ids follow the selection order. The setting for the other mode gets neutral values,
    /// colour 0, 1, 1, 0 or a still animation with 0.3 second fades, because Apply ignores it.
    /// </summary>
    private VisualOptions Read() => clips.SelectedItems.Count == 0 ? throw new IOException("请先选择至少一个未锁定的画面片段。") : new VisualOptions
    {
        Clips = [.. clips.SelectedItems.Cast<CreatorClipChoice>().Select(c => c.Id)], Preset = presets.SelectedItem?.ToString() ?? string.Empty, Custom = custom.IsChecked == true,
        Color = animation ? new ColorTreatment(0, 1, 1, 0) : new ColorTreatment(sliders["亮度"].Value, sliders["对比"].Value, sliders["饱和度"].Value, sliders["冷暖"].Value),
        Animation = !animation ? new VisualAnimation(0, 0, 0, 0, 1, 1, 0.3, 0.3, true, 0, 0) : new VisualAnimation(sliders["起点横向位置"].Value, sliders["终点横向位置"].Value,
            sliders["起点纵向位置"].Value, sliders["终点纵向位置"].Value, sliders["起点画面大小"].Value, sliders["终点画面大小"].Value, sliders["淡入（秒）"].Value, sliders["淡出（秒）"].Value, true, 0, 0)
    };

    /// <summary>
    /// Works on a clone, so the open project stays unchanged if any check throws. Each listed clip
    /// is replaced in place by a copy carrying the new colour or animation, and the animation path
    /// also sets Motion to "none".
    /// </summary>
    internal CompositionProject Apply(VisualOptions options)
    {
        var result = Document.Project.Clone();
        foreach (var track in result.Tracks)
            for (var i = 0; i < track.Clips.Count; i++)
            {
                var clip = track.Clips[i]; if (!options.Clips.Contains(clip.Id)) continue;
                // The check runs again against the current project, and a single locked or audio
                // clip rejects the whole batch.
                if (track.Locked || clip.Info.Kind == MediaKind.Audio) throw new IOException("有片段无法应用，请解除锁定并选择画面片段。");
                track.Clips[i] = animation
                    ? clip with { Animation = options.Custom ? options.Animation : VisualTreatments.Preset(options.Preset, clip.Duration), Motion = "none" }
                    : clip with { Color = options.Custom ? options.Color : VisualTreatments.Colors[options.Preset] };
            }
        // Validate runs on the finished copy before it is returned.
        result.Validate(false); return result;
    }
}

internal sealed class SmoothPreviewDialog : UtilityDialog
{
    private readonly CheckBox enabled; readonly ComboBox quality;
    internal SmoothPreviewDialog(CompositionDocument document, string? folder = null) : base("流畅预览", "为较大的视频和多轨道项目自动准备更轻便的播放内容，让编辑时的预览更顺畅。最终导出始终使用原素材；可以随时暂停准备、调整清晰度或清理已准备的预览。", "proxy", document, folder)
    {
        // These hard-coded defaults are overwritten straight away by the settings that
        // PreviewMedia returns.
        enabled = new() { Content = "自动准备流畅预览", IsChecked = true }; quality = new();
        quality.ItemsSource = new[] { "流畅优先", "均衡", "清晰优先" }; quality.SelectedIndex = 0;
        var settings = PreviewMedia.Settings();
        enabled.IsChecked = settings.Enabled;
        // The short side maps to the list: 720 selects clarity first, 540 balanced, and any other
        // value, such as 360 or 1080, falls back to smooth first.
        quality.SelectedIndex = settings.ShortSide == 720 ? 2 : settings.ShortSide == 540 ? 1 : 0;
        Body.Children.Add(enabled); Field(Body, "编辑时的预览清晰度", quality);
        Body.Children.Add(Text("首次准备需要一些时间和空闲空间，完成后可重复使用。图片、字幕与声音仍按当前项目显示。"));
        Command("清理已准备的预览", () =>
        {
            RequireIdle();
            // Only prepared preview media is cleared; the message tells the user that the sources
            // and the project stay as they are.
            Begin(Promise(), async token => { await PreviewMedia.ClearAsync(token); Message.Text = "已清理预览内容，原素材与项目保持不变。"; }); return Task.CompletedTask;
        }, false);
        // Promise is built twice, once for Begin and once for the saved copy, and both read the
        // same control state.
        Command("保存偏好", () => { RequireIdle(); Begin(Promise(), async token => { await PreviewMedia.SaveAsync(Promise(), token); Message.Text = "预览偏好已保存。"; }); return Task.CompletedTask; }, false);
        Command("一键准备流畅预览", () =>
        {
            // Preparing forces the enabled flag on in both the options and the checkbox, saves,
            // then prepares the current project with progress reporting.
            RequireIdle(); var options = Promise(); options.Enabled = true; enabled.IsChecked = true;
            Begin(options, async token => { await PreviewMedia.SaveAsync(options, token); await PreviewMedia.PrepareAsync(Document.Project, Progress, token, true); });
            return Task.CompletedTask;
        });
    }
    /// <summary>
    /// This is the inverse of the constructor mapping: index 2 gives 720, 1 gives 540, and anything
    /// else 360.
    /// </summary>
    private SmoothPreviewOptions Promise() => new()
    {
        Enabled = enabled.IsChecked == true,
        ShortSide = quality.SelectedIndex == 2 ? 720 : quality.SelectedIndex == 1 ? 540 : 360
    };
}

internal sealed class PictureRepairDialog : UtilityDialog
{
    private readonly ComboBox clips; readonly ComboBox scale; readonly TextBox position; readonly Image before = new() { Height = 230, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly Image after = new() { Height = 230, Stretch = System.Windows.Media.Stretch.Uniform };
    private readonly MediaElement preview = new() { Height = 190, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = System.Windows.Media.Stretch.Uniform };
    /// <summary>
    /// Paths of the last short comparison render; null until one has been generated, and Play
    /// refuses to run before then.
    /// </summary>
    private (string Before, string After)? prepared;

    internal PictureRepairDialog(CompositionDocument document, Guid selected = default, string? folder = null) : base("低清画面修复", "改善较模糊画面的观感，可用于视频或图片。先看短段前后对比，再处理完整片段；处理较长视频需要时间。无法还原原本不存在的细节，重要内容请以原素材为准。", "repair", document, folder)
    {
        scale = new ComboBox { ItemsSource = new[] { "保持画面大小", "放大两倍", "放大四倍" }, SelectedIndex = 1 };
        position = new TextBox { Text = "0" };
        Height = 850;
        var saved = LoadOptions(() => new ClipProcessOptions());
        // Only non-audio clips are listed, and a non-empty saved clip id wins over selected.
        clips = CreatorControls.Clips(Document, c => c.Info.Kind != MediaKind.Audio, saved.ClipId != Guid.Empty ? saved.ClipId : selected);
        // Saved scale 1 selects keep size, 4 selects four times, and anything else selects two
        // times.
        scale.SelectedIndex = saved.Scale == 1 ? 0 : saved.Scale == 4 ? 2 : 1;
        position.Text = saved.PreviewAt.ToString("0.##");
        Field(Body, "要修复的片段", clips);
        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        Field(grid, "修复大小", scale); Field(grid, "预览位置（片段内秒数）", position);
        Body.Children.Add(grid);
        var images = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
        var beforePanel = new StackPanel(); beforePanel.Children.Add(Text("修复前")); beforePanel.Children.Add(before);
        var afterPanel = new StackPanel(); afterPanel.Children.Add(Text("修复后")); afterPanel.Children.Add(after);
        images.Children.Add(beforePanel); images.Children.Add(afterPanel); Body.Children.Add(images); Body.Children.Add(preview);
        Command("生成短段对比", () =>
        {
            RequireIdle(); var options = Read(); var clip = CreatorControls.Clip(Document, clips);
            Begin(options, async token =>
            {
                // The preview render starts at the entered offset, and both outputs are turned
                // into poster images written under a comparison folder inside Folder.
                prepared = await CreatorProduction.RepairAsync(clip, options.Scale, options.PreviewAt, true, Folder, Progress, token);
                before.Source = CreatorControls.Picture(await CreatorControls.PosterAsync(prepared.Value.Before, Path.Combine(Folder, "对比图"), token));
                after.Source = CreatorControls.Picture(await CreatorControls.PosterAsync(prepared.Value.After, Path.Combine(Folder, "对比图"), token));
                Message.Text = "短段对比已准备好，可以播放修复前后的效果。";
            }); return Task.CompletedTask;
        }, false);
        Command("播放修复前", () => Play(false), false); Command("播放修复后", () => Play(true), false);
        Command("停止预览", () => { preview.Stop(); return Task.CompletedTask; }, false);
        Command("修复完整片段并应用", () =>
        {
            RequireIdle(); var options = Read(); var clip = CreatorControls.Clip(Document, clips);
            Begin(options, async token =>
            {
                // The full render starts at offset 0 with preview off, ignoring the entered
                // position, and ApplyRepairAsync puts its output in place of the clip.
                var result = await CreatorProduction.RepairAsync(clip, options.Scale, 0, false, Folder, Progress, token);
                var project = await CreatorProduction.ApplyRepairAsync(Document.Project, clip.Id, result.Output, token);
                Result = StudioStorage.Document(project, Document.AspectRatio, Document.Cursor, Document.Library);
            }); return Task.CompletedTask;
        });
        // Closing the window closes the preview's media.
        Closed += (_, _) => preview.Close();
    }

    /// <summary>
    /// The position must parse, in the current culture, as a finite non-negative number, so "-1" or
    /// "NaN" is rejected; scale index 0 maps to 1, 2 maps to 4, and any other index to 2.
    /// </summary>
    private ClipProcessOptions Read() => double.TryParse(position.Text, out var at) && double.IsFinite(at) && at >= 0
        ? new() { ClipId = CreatorControls.Clip(Document, clips).Id, Scale = scale.SelectedIndex == 0 ? 1 : scale.SelectedIndex == 2 ? 4 : 2, PreviewAt = at }
        : throw new IOException("请填写片段内的有效预览位置。");

    /// <summary>
    /// Plays one side of the prepared comparison; a PNG output means the source is a picture, so
    /// the posters above already show it and nothing is played.
    /// </summary>
    private Task Play(bool processed)
    {
        if (prepared is null) throw new IOException("请先生成短段对比。");
        var path = processed ? prepared.Value.After : prepared.Value.Before;
        if (Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase))
        {
            Message.Text = "所选素材为图片，可直接查看上方对比。";
            return Task.CompletedTask;
        }
        preview.Source = new Uri(path); preview.Play(); return Task.CompletedTask;
    }
}
