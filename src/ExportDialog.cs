/*
 * Builds a modal WPF dialog entirely in code that shows export or transcode settings for a list of
 * jobs, checks them, and hands the chosen TranscodeOptions back to the caller. The constructor
 * maps the initial options onto three combo boxes through fixed value arrays, lays out the panels,
 * and wires control events to UpdatePreview. UpdatePreview calls ReadOptions, which turns the
 * controls back into options with the same arrays. It then runs every job through validation and
 * TranscodePlan.Create, fills the preview grid, and enables the confirm button only when there are
 * no errors. Confirm repeats that check, stores Options and sets DialogResult, which closes the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Screen = System.Windows.Forms.Screen;


namespace VideoWorkbench;

internal sealed class ExportDialog : Window
{
    private readonly IReadOnlyList<TranscodeJob> jobs;
    /// <summary>
    /// Set from the resume flag; when true it disables the three combos, the quality checkbox and
    /// the folder button, and keeps the initial HighQuality value instead of forcing it on.
    /// </summary>
    private readonly bool locked;
    private readonly string aspectRatio;
    private readonly string platform;
    private readonly bool safeAreas;
    /// <summary>
    /// Computed once in the constructor; it decides whether the mode switcher is shown, whether
    /// UpdateMode does anything, and whether ReadOptions can take the quick branch.
    /// </summary>
    private readonly bool quickSupported;
    private readonly RadioButton quickMode = new() { Content = "一键转码", GroupName = "TranscodeMode", IsChecked = true, Margin = new Thickness(0, 0, 4, 0) };
    private readonly RadioButton customMode = new() { Content = "自定义", GroupName = "TranscodeMode" };
    /// <summary>
    /// Item order is parallel to the value arrays { 0, 1088, 1440, 1080 } used in the constructor
    /// and ReadOptions, so index 0 maps to 0 (automatic); reordering one without the others changes
    /// which value is exported.
    /// </summary>
    private readonly ComboBox resolution = new()
    {
        ItemsSource = new[] { "自动调整（推荐）", "1088P · 短边 1088", "2K · 短边 1440", "1080P · 短边 1080" }
    };
    /// <summary>
    /// Parallel to { "auto", "30000/1001", "25", "30" }; for example index 1 maps to the NTSC rate
    /// 30000/1001.
    /// </summary>
    private readonly ComboBox frameRate = new()
    {
        ItemsSource = new[] { "自动调整（推荐）", "29.97 帧", "25 帧", "30 帧" }
    };
    /// <summary>
    /// Parallel to { 0, 6, 10, 8 } Mbps, so index 3 means 8 Mbps even though it is listed after 10.
    /// </summary>
    private readonly ComboBox bitrate = new()
    {
        ItemsSource = new[] { "自动调整（推荐）", "6 Mbps", "10 Mbps", "8 Mbps" }
    };
    private readonly CheckBox highQuality = new() { Content = "较高清晰度（不低于较高画质标准）", IsChecked = true };
    private readonly TextBox output = new() { IsReadOnly = true, Height = 32, FontSize = 11 };
    private readonly TextBlock validation = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(0, 8, 0, 0) };
    private readonly DataGrid preview = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        RowHeaderWidth = 0,
        RowHeight = 52,
        ColumnHeaderHeight = 28,
        MaxHeight = 190,
        MinHeight = 110,
        BorderThickness = new Thickness(0),
        GridLinesVisibility = DataGridGridLinesVisibility.None
    };
    private readonly Button confirm = new() { IsDefault = true, Padding = new Thickness(24, 8, 24, 8), MinWidth = 110 };
    /// <summary>
    /// Holds the three combo groups and is collapsed in quick mode; it is assigned in the
    /// constructor before UpdateMode reads it.
    /// </summary>
    private readonly UniformGrid fields;
    /// <summary>
    /// Replaced only by Confirm after a successful check; if the dialog is cancelled it keeps its
    /// default-constructed value.
    /// </summary>
    internal TranscodeOptions Options { get; private set; } = new();

    internal ExportDialog(
        IReadOnlyList<TranscodeJob> sources,
        TranscodeOptions initial,
        bool resume = false,
        string? batchDirectory = null,
        bool toolEntry = false,
        bool standalone = false)
    {
        jobs = sources;
        locked = resume;
        aspectRatio = initial.AspectRatio;
        platform = initial.Platform;
        safeAreas = initial.SafeAreas;
        // Quick mode needs the tool entry point, a fresh run rather than a resume, and plain jobs
        // only; any job with a Composition or Segments turns it off.
        quickSupported = toolEntry && !resume && sources.All(j => j.Composition == null && j.Segments == null);
        var multiTrack = sources.Count == 1 && sources[0].Composition != null;
        // primaryTrack is also true in the multi-track case, so later ternaries test multiTrack
        // first and use primaryTrack for the remaining single-job segment case.
        var primaryTrack = multiTrack || (sources.Count == 1 && sources[0].Segments != null);
        // With resume set and an empty job list, All returns true, so completed is also true.
        var completed = resume && jobs.All(job => job.Status == "已完成");
        Title = standalone ? "转码工具 · 输出设置" : toolEntry ? "重新转码" : resume ? "继续导出" : "导出视频";
        Width = 600;
        Height = 620;
        MinWidth = 450;
        MinHeight = 360;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Background = Brush("#17191D");
        Foreground = Brush("#E6E8EE");
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 12;
        UseLayoutRounding = true;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });
        Icon = new BitmapImage(Brand.IconUri);
        // Looks up the position of the initial value in the same array ReadOptions uses; for
        // example ShortSide 1440 gives index 2, which selects the 2K entry.
        resolution.SelectedIndex = Array.IndexOf(new[] { 0, 1088, 1440, 1080 }, initial.ShortSide);
        frameRate.SelectedIndex = Array.IndexOf(new[] { "auto", "30000/1001", "25", "30" }, initial.FrameRate);
        bitrate.SelectedIndex = Array.IndexOf(new[] { 0, 6, 10, 8 }, initial.BitrateMbps);
        output.Text = initial.Output;
        // Binds the tooltip to the read-only text so a long output path can be read in full on
        // hover.
        output.SetBinding(ToolTipProperty, new Binding(nameof(TextBox.Text)) { Source = output });
        var root = new DockPanel { Margin = new Thickness(24) };
        var buttons = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        // completed takes priority over every other label; after that, toolEntry picks the
        // transcode wording and resume picks the continue variant.
        confirm.Content = completed ? "查看成品" : toolEntry ? resume ? "继续转码" : "开始转码" : resume ? "继续导出" : "开始导出";
        confirm.Background = Brush("#42D7CE");
        confirm.Foreground = Brush("#082B29");
        confirm.FontWeight = FontWeights.SemiBold;
        confirm.Click += (_, _) => Confirm();
        DockPanel.SetDock(confirm, Dock.Right);
        buttons.Children.Add(confirm);
        var cancel = new Button
        {
            Content = "取消",
            IsCancel = true,
            Margin = new Thickness(0, 0, 10, 0),
            MinWidth = 80,
            Padding = new Thickness(18, 8, 18, 8)
        };
        DockPanel.SetDock(cancel, Dock.Right);
        buttons.Children.Add(cancel);
        var note = Text(standalone ? "原片保留 · 每条独立输出" : toolEntry && !resume ? "自动保存工作文件 · 完成后继续编辑" : resume ? "本批次参数已固定" : multiTrack ? "叠放画面、混合音频，合成一个视频" : primaryTrack ? "按轨道顺序拼接为一个视频" : "原片保留 · 每条独立导出", 10);
        note.Foreground = Brush("#9B9B9B");
        note.VerticalAlignment = VerticalAlignment.Center;
        buttons.Children.Add(note);
        var content = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
        DockPanel.SetDock(content, Dock.Top);
        root.Children.Add(content);
        content.Children.Add(new FeatureHeader(
            Title,
            standalone ? "一键调整或自定义分辨率、帧率和码率，核对参数后开始。每批成品保存在独立文件夹中。" : toolEntry ? "重新处理轨道视频，可以一键完成，也可自定义画质、流畅度和文件大小。确认预览后开始，完成后回到原轨道继续编辑；软件会自动保存处理结果。" : "把时间轴上的视频、图片、声音和字幕制作成一个完整视频。选择画质与保存位置后开始导出；未完成的任务可以恢复。"));
        var count = Text(multiTrack
            ? $"多轨道 · {sources[0].Composition!.Tracks.Count} 条轨道 · {sources[0].Composition!.Clips.Count()} 个片段 · MP4 / H.264"
            : primaryTrack
                ? $"主轨道 · {sources[0].Segments!.Count} 个片段 · 1 个 MP4 / H.264 成品"
                : $"{jobs.Count} 个视频 · MP4 / H.264", 11);
        count.Foreground = Brush("#9B9B9B");
        count.Margin = new Thickness(0, 7, 0, 0);
        content.Children.Add(count);
        var panel = new StackPanel();
        if (quickSupported)
        {
            // The style comes from the theme dictionary merged earlier in the constructor, so this
            // lookup depends on that merge having happened first.
            quickMode.Style = customMode.Style = (Style)Resources["DubbingModeButton"];
            var switcher = new StackPanel { Orientation = Orientation.Horizontal };
            switcher.Children.Add(quickMode);
            switcher.Children.Add(customMode);
            panel.Children.Add(new Border
            {
                Child = switcher,
                Background = Brush("#282828"),
                Padding = new Thickness(4),
                CornerRadius = new CornerRadius(10),
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 16)
            });
            panel.Children.Add(Text("一键模式自动调整分辨率、帧率与码率，并先检查全部视频素材。", 11, new Thickness(0, 0, 0, 12)));
        }
        fields = new UniformGrid { Columns = 3, Margin = new Thickness(0, 0, 0, 16) };
        foreach (var (label, combo) in new[] {
            ("分辨率", resolution),
            ("帧率", frameRate),
            ("目标码率", bitrate)})
        {
            var group = new StackPanel { Margin = new Thickness(0, 0, 10, 0) };
            group.Children.Add(Text(label, 11));
            combo.Height = 34;
            combo.Margin = new Thickness(0, 7, 0, 0);
            combo.IsEnabled = !locked;
            group.Children.Add(combo);
            fields.Children.Add(group);
        }
        panel.Children.Add(fields);
        // Outside resume, the checkbox always starts checked whatever initial.HighQuality was.
        highQuality.IsChecked = locked ? initial.HighQuality : true;
        highQuality.IsEnabled = !locked;
        panel.Children.Add(highQuality);
        highQuality.Checked += (_, _) => UpdatePreview();
        highQuality.Unchecked += (_, _) => UpdatePreview();
        // Labels and Values in CanvasRatios are read as parallel arrays: the aspect ratio's
        // position in Values selects the label shown.
        panel.Children.Add(Text((toolEntry ? "素材比例：" : "成品比例：") + CanvasRatios.Labels[Array.IndexOf(CanvasRatios.Values, aspectRatio)] + " · 等比缩放，空白处补黑边", 11));
        var rule = Text(primaryTrack ? "相对主轨道首段，分辨率必须不同，至少确认两项参数变化。" : "分辨率必须不同，至少确认两项参数变化。", 11);
        rule.Foreground = Brush("#42D7CE");
        panel.Children.Add(rule);
        // The folder picker is shown only for normal export or the standalone tool; otherwise
        // output still holds initial.Output and ReadOptions passes it through unseen.
        if (!toolEntry || standalone)
        {
            panel.Children.Add(Text("保存位置", 11, new Thickness(0, 18, 0, 7)));
            var picker = new DockPanel();
            var choose = new Button { Content = "选择文件夹", IsEnabled = !locked, Margin = new Thickness(8, 0, 0, 0) };
            choose.Click += (_, _) =>
            {
                var dialog = new OpenFolderDialog
                {
                    Title = "选择成品保存文件夹",
                    InitialDirectory = Directory.Exists(output.Text) ? output.Text : ""
                };
                if (dialog.ShowDialog(this) == true)
                {
                    output.Text = dialog.FolderName;
                    // Re-runs the check so the preview and the validation message reflect the new
                    // folder.
                    UpdatePreview();
                }
            };
            DockPanel.SetDock(choose, Dock.Right);
            picker.Children.Add(choose);
            picker.Children.Add(output);
            panel.Children.Add(picker);
        }
        if (resume && batchDirectory != null)
        {
            panel.Children.Add(Text($"本批成品目录：{batchDirectory}", 10, new Thickness(0, 6, 0, 0)));
        }

        panel.Children.Add(Text(toolEntry ? "转码前核对" : "导出前核对", 12, new Thickness(0, 18, 0, 9)));
        // The pattern match takes the first job's composition cover only when the chain is
        // non-null, and the note appears only on the export path.
        if (!toolEntry && sources.FirstOrDefault()?.Composition?.Cover is { } coverAsset)
        {
            panel.Children.Add(Text($"封面：{coverAsset.Design.Title} · 导出视频时同时保存同名封面PNG", 11, new Thickness(0, 0, 0, 10)));
        }
        // Binding paths are the ExportPreview property names, so renaming a record member must go
        // through nameof to keep the columns filled.
        AddColumn("素材", nameof(ExportPreview.Name), 110);
        AddColumn(primaryTrack ? "首段参数" : "原片参数", nameof(ExportPreview.Original));
        AddColumn("输出参数", nameof(ExportPreview.Target));
        panel.Children.Add(preview);
        panel.Children.Add(validation);
        var note2 = Text(multiTrack
            ? "上层视频/图片覆盖下层画面，独立音频按时间混音为一条双声道音轨。应用片段位置、裁剪、静音、隐藏及音量设置。原文件保留，预览画质不影响导出。"
            : primaryTrack
                ? "按主轨道顺序导出一个成品，保留音轨数量，缺失音轨补静音；音频统一双声道。片段静音影响成品，预览画质仅影响播放。软字幕、封面与章节不写入成品。"
                : "按每条素材的时间轴片段拼接导出；保留全部音轨，应用片段静音。预览画质不影响成品。软字幕、封面与章节不写入成品。",
            10,
            new Thickness(0, 12, 0, 0));
        note2.Foreground = Brush("#9B9B9B");
        panel.Children.Add(note2);
        if (toolEntry && !resume)
        {
            // Replaces the note chosen above for a fresh tool-entry run, so the earlier
            // multi-track and primary-track wording is not used in that case.
            note2.Text = "转码视频素材后自动放回原轨道，保留片段顺序、裁剪、画面设置和独立音频。图片、音频及原文件保留。工作文件自动管理，最终成品请点击工作区“导出视频”。";
        }
        quickMode.Checked += UpdateMode;
        customMode.Checked += UpdateMode;
        // The direct call sets the initial visibility of the fields and the button label; when
        // quick mode is unsupported it returns at once, leaving the label set earlier.
        UpdateMode();

        root.Children.Add(new ScrollViewer
        {
            Content = panel,
            Style = (Style)Resources["EditorScrollViewer"],
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = new Border { Background = Background, Child = root };
        // SelectionChanged handlers are attached only after the initial SelectedIndex values are
        // set and the grid exists, so setup does not run extra checks.
        foreach (var combo in new[] { resolution, frameRate, bitrate })
        {
            combo.SelectionChanged += (_, _) => UpdatePreview();
        }
        // The handle exists only from SourceInitialized on, so the screen and DPI lookups happen
        // here. The limits are the working area in device-independent units minus 24. For example,
        // a 1366×728 working area at 125% scaling gives MaxWidth 1068.8 and MaxHeight 558.4, which
        // shrinks the 620 height, while MinHeight keeps the limit at least 360.
        SourceInitialized += (_, _) =>
        {
            EditorWindowChrome.Apply(this);
            var area = Screen.FromHandle(new WindowInteropHelper(Owner ?? this).Handle).WorkingArea;
            var scale = VisualTreeHelper.GetDpi(Owner ?? this);
            MaxWidth = Math.Max(MinWidth, area.Width / scale.DpiScaleX - 24);
            MaxHeight = Math.Max(MinHeight, area.Height / scale.DpiScaleY - 24);
            Width = Math.Min(Width, MaxWidth);
            Height = Math.Min(Height, MaxHeight);
        };
        UpdatePreview();
    }

    private static Brush Brush(string color)
        => ProductPalette.Paint(color);

    /// <summary>
    /// Every helper text uses the light foreground and a default 12-unit bottom margin unless a
    /// margin is passed.
    /// </summary>
    private static TextBlock Text(
        string value,
        double size,
        Thickness? margin = null) => UiSpacing.Copy(value, size, Brush("#E6E8EE"), margin ?? new Thickness(0, 0, 0, 12));

    /// <summary>
    /// A width of 0 or less makes the column share the leftover space (star sizing); only the name
    /// column gets a fixed 110.
    /// </summary>
    private void AddColumn(
        string label,
        string binding,
        double width = 0)
    {
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        style.Setters.Add(new Setter(TextBlock.FontSizeProperty, 10.0));
        preview.Columns.Add(new DataGridTextColumn
        {
            Header = label,
            Binding = new Binding(binding),
            ElementStyle = style,
            Width = width > 0 ? new DataGridLength(width) : new DataGridLength(1, DataGridLengthUnitType.Star)
        });
    }

    /// <summary>
    /// Quick mode sets AspectRatio to "source" and leaves ShortSide, FrameRate and BitrateMbps at
    /// whatever a new TranscodeOptions holds. Custom mode maps each combo index back through the
    /// value arrays used in the constructor. Output, HighQuality, Platform and SafeAreas are
    /// carried in both branches.
    /// </summary>
    private TranscodeOptions ReadOptions() =>
        quickSupported && quickMode.IsChecked == true
            ? new TranscodeOptions
            {
                AspectRatio = "source",
                Output = output.Text,
                HighQuality = highQuality.IsChecked == true,
                Platform = platform,
                SafeAreas = safeAreas
            }
            : new TranscodeOptions
            {
                AspectRatio = aspectRatio,
                ShortSide = new[] { 0, 1088, 1440, 1080 }[resolution.SelectedIndex],
                FrameRate = new[] { "auto", "30000/1001", "25", "30" }[frameRate.SelectedIndex],
                BitrateMbps = new[] { 0, 6, 10, 8 }[bitrate.SelectedIndex],
                Output = output.Text,
                HighQuality = highQuality.IsChecked == true,
                Platform = platform,
                SafeAreas = safeAreas
            };

    /// <summary>
    /// The optional parameters let it serve as a Checked handler for both radio buttons and also be
    /// called with no arguments from the constructor.
    /// </summary>
    private void UpdateMode(object? _ = null, RoutedEventArgs? __ = null)
    {
        if (!quickSupported)
        {
            return;
        }
        // Hides the resolution, frame-rate and bitrate pickers while quick mode is chosen, because
        // ReadOptions ignores them in that case.
        fields.Visibility = quickMode.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
        confirm.Content = quickMode.IsChecked == true ? "开始一键转码" : "开始转码";
        UpdatePreview();
    }

    /// <summary>
    /// Each job is checked on its own. A failure becomes that row's target text and an entry in
    /// errors rather than stopping the loop, so one bad job still lets the other rows show their
    /// plans. Returns true only when no error was collected.
    /// </summary>
    private bool UpdatePreview()
    {
        var previews = new List<ExportPreview>();
        var errors = new List<string>();
        var options = ReadOptions();
        foreach (var job in jobs)
        {
            try
            {
                // A job whose info could not be read is turned into an exception, so it is
                // reported like any other validation failure.
                var info = job.Info ?? throw new ArgumentException("素材未能读取，请返回主界面移除或重新导入。");
                ClipEditing.Validate(job);
                var plan = TranscodePlan.Create(info, options);
                // Segment jobs measure their render duration at the planned frame rate (plan.Fps);
                // other jobs use the clip duration.
                var duration = job.Segments == null
                    ? ClipEditing.Duration(job)
                    : TrackEditing.RenderDuration(job.Segments, plan.Fps);
                previews.Add(new(job.File, job.Original, $"{plan.Label} · 预计 {duration:0.###} 秒"));
            }
            catch (Exception ex)
            {
                previews.Add(new(job.File, job.Original, ex.Message));
                errors.Add($"{job.File}：{ex.Message}");
            }
        }
        // An empty list gives no rows from the loop, so this explicit error is what keeps confirm
        // disabled.
        if (jobs.Count == 0)
        {
            errors.Add("请先导入视频。");
        }
        preview.ItemsSource = previews;
        confirm.IsEnabled = errors.Count == 0;
        // Shows only the first error, plus a count line when there are more; for example three
        // failing jobs show the first message and then a line with the total of 3.
        validation.Text = errors.Count == 0
            ? $"{jobs.Count} 个视频已通过参数检查"
            : errors[0] + (errors.Count > 1 ? $"\n共 {errors.Count} 项需要调整。" : "");
        validation.Foreground = Brush(errors.Count == 0 ? "#42D7CE" : "#FF9EAA");
        return errors.Count == 0;
    }

    /// <summary>
    /// Re-checks with the controls as they are right now before accepting; Options is written only
    /// when that check passes, and setting DialogResult closes the modal dialog.
    /// </summary>
    private void Confirm()
    {
        if (!UpdatePreview()) return;
        Options = ReadOptions();
        DialogResult = true;
    }

    /// <summary>
    /// One grid row: job file name, the original parameters, and either the plan label with
    /// duration or an error message.
    /// </summary>
    private sealed record ExportPreview(string Name, string Original, string Target);
}
