/*
 * Builds the setup and review layouts of the effect batch dialog and moves values between the
 * options object and its controls. The Build methods create each section, register the number and
 * path boxes by key, and attach the handlers that enable or disable dependent fields. BindOptions
 * fills every control from options while the binding flag is set. ReadOptions reads the controls
 * back into a clone, validates it, and replaces options only when every step succeeds. The overlay
 * and watermark editors each reuse one set of boxes: editingOverlay and editingWatermark record
 * which row the editor shows, and the Save methods write the editor back into that row before the
 * selection moves. Fractional values are shown multiplied by 100 and divided by 100 again when
 * read.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed partial class EffectBatchDialog
{
    /// <summary>
    /// Lays out the import section. The source grid uses the shared sources collection as its
    /// ItemsSource, so the add, remove and import code change the grid only through that
    /// collection. The grid itself is created in the constructor before this method runs.
    /// </summary>
    private void BuildSources()
    {
        StackPanel panel = Section("01  添加视频", "导入单个视频或整个文件夹。选中素材后可预览原片，也能先查看当前方案的效果。");
        WrapPanel actions = new();
        actions.Children.Add(Action("添加视频", AddFilesAsync));
        actions.Children.Add(Action("添加目录", AddFolderAsync));
        actions.Children.Add(Action("移除所选", () =>
        {
            // The selection is copied with ToArray before any row is removed, because removing
            // rows from sources changes SelectedItems while it is being enumerated.
            foreach (EffectSourceRow row in sourceGrid.SelectedItems.Cast<EffectSourceRow>().ToArray()) sources.Remove(row);
            UpdateSourceHint();
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action("预览原片", () =>
        {
            // SelectedSource throws when no row is selected, and the Action wrapper shows that
            // message instead of opening a player.
            VideoInfo source = SelectedSource();
            ShowVideo(source.Path);
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action("预览效果", PreviewSourceAsync));
        panel.Children.Add(actions);
        // The thumbnail cell is built in code with FrameworkElementFactory: a 78×46 Image bound to
        // the row's Thumbnail, which LoadThumbnailsAsync fills in after import.
        DataTemplate thumbnail = new();
        FrameworkElementFactory image = new(typeof(Image));
        image.SetValue(WidthProperty, 78.0);
        image.SetValue(HeightProperty, 46.0);
        image.SetValue(Image.StretchProperty, Stretch.Uniform);
        image.SetBinding(Image.SourceProperty, new Binding(nameof(EffectSourceRow.Thumbnail)));
        thumbnail.VisualTree = image;
        sourceGrid.Columns.Add(new DataGridTemplateColumn { Header = "画面", CellTemplate = thumbnail, Width = 92 });
        StudioDialog.Column(sourceGrid, "素材", nameof(EffectSourceRow.Name), true, 3);
        StudioDialog.Column(sourceGrid, "时长", nameof(EffectSourceRow.Duration), true, 1);
        StudioDialog.Column(sourceGrid, "尺寸", nameof(EffectSourceRow.Size), true, 1);
        sourceGrid.ItemsSource = sources;
        sourceGrid.SelectionMode = DataGridSelectionMode.Extended;
        sourceGrid.SelectionUnit = DataGridSelectionUnit.FullRow;
        panel.Children.Add(sourceGrid);
        sourceHint.Style = (Style)Resources["EffectHelpText"];
        panel.Children.Add(sourceHint);
        wizardSources.Children.Add(Card(panel));
        setup.Children.Add(wizardSources);
    }

    /// <summary>
    /// Each NumberBox call adds its key to the numbers dictionary through Dictionary.Add, so a key
    /// used twice would throw. The Build methods must therefore run exactly once, and before
    /// BindOptions looks boxes up by key.
    /// </summary>
    private void BuildBasic()
    {
        StackPanel stack = Section("02  处理方案", "先确定切分与保存方式。更多效果可以按需展开，预览和成品会使用同一套方案。");
        stack.Children.Add(Fields(
            ("切分方式", split),
            ("每个片段制作份数", copies),
            ("裁去开头（秒）", NumberBox("trimHead", "裁去开头秒数")),
            ("裁去结尾（秒）", NumberBox("trimTail", "裁去结尾秒数")),
            ("切分间隔（秒）", NumberBox("interval", "固定间隔秒数")),
            ("忽略短于（秒）", NumberBox("minimum", "变速后最短片段秒数"))));
        stack.Children.Add(bySource);
        stack.Children.Add(variations);
        stack.Children.Add(Fields(("变化强度（1至100）", NumberBox("variation", "多个版本的变化强度")), ("镜头敏感度（10至80）", NumberBox("sensitivity", "镜头切分敏感度"))));
        stack.Children.Add(Fields(
            ("画面比例", ratio),
            ("输出尺寸", size),
            ("画面帧率", frameRate),
            ("文件类型", container),
            ("画质选择", quality),
            ("填充方式", fill)));
        stack.Children.Add(TitleText("保存位置"));
        stack.Children.Add(FilePicker("output", "选择目录", () =>
        {
            Microsoft.Win32.OpenFolderDialog dialog = new() { Title = "选择成品保存目录" };
            // ShowDialog returns a nullable bool, and only an explicit true writes the chosen
            // folder into the output box.
            if (dialog.ShowDialog(DialogOwner) == true) paths["output"].Text = dialog.FolderName;
            return Task.CompletedTask;
        }));
        planHint.Style = (Style)Resources["EffectHelpText"];
        stack.Children.Add(planHint);
        wizardRecipe.Children.Add(Card(stack, true));
        setup.Children.Add(wizardRecipe);
        // Only "固定间隔" enables the interval box and only "按镜头" enables sensitivity. SavedNumber
        // relies on this: a disabled box with unreadable text keeps the previous value instead of
        // failing.
        split.SelectionChanged += (_, _) =>
        {
            numbers["interval"].IsEnabled = Equals(split.SelectedItem, "固定间隔");
            numbers["sensitivity"].IsEnabled = Equals(split.SelectedItem, "按镜头");
        };
        // The variation strength box is enabled only while the variations checkbox is ticked,
        // which makes SavedNumber keep the earlier strength while it is off.
        variations.Checked += (_, _) => numbers["variation"].IsEnabled = true;
        variations.Unchecked += (_, _) => numbers["variation"].IsEnabled = false;
    }

    /// <summary>
    /// Each AdvancedSection call appends one collapsed expander to wizardEffects, so the order of
    /// these calls is the order on screen. The overlay and watermark sections are added last.
    /// </summary>
    private void BuildAdvanced()
    {
        wizardEffects.Children.Add(TitleText("更多效果"));
        wizardEffects.Children.Add(Help("以下设置均可选。保持默认即可只做切分与保存；已有选择会随任务保留。"));
        setup.Children.Add(wizardEffects);
        StackPanel audio = new();
        audio.Children.Add(muted);
        audio.Children.Add(normalize);
        audio.Children.Add(Fields(("原声音量（0至200）", NumberBox("originalVolume", "原声音量百分比")), ("音乐音量（0至200）", NumberBox("musicVolume", "背景音乐音量百分比"))));
        // Clearing resets the musicSource field as well as the shown path. ReadOptions takes the
        // music from musicSource and never from the text box.
        audio.Children.Add(FilePicker("music", "选择音乐", PickMusicAsync, () => { musicSource = null; paths["music"].Text = ""; }));
        AdvancedSection("声音", "保留或关闭原声，统一音量，也可添加背景音乐。音乐较短时会循环到片段结尾。", audio);
        StackPanel cover = new();
        cover.Children.Add(exportCover);
        cover.Children.Add(Fields(("取封面的位置（秒）", NumberBox("coverAt", "封面位置秒数"))));
        AdvancedSection("封面", "从处理后的画面单独保存封面，发布时可另行选择。位置按成品时间计算，完成后可以查看。", cover);
        AdvancedSection("入场", "选择进入画面的方式，并调整首尾过渡。实际时间会结合每个片段长度处理。", Fields(("入场方式", motion), ("淡入时长（秒）", NumberBox("fadeIn", "淡入时长秒数")), ("淡出时长（秒）", NumberBox("fadeOut", "淡出时长秒数"))));
        StackPanel frames = new();
        frames.Children.Add(Fields(("画面取帧", frameStep)));
        frames.Children.Add(denoise);
        AdvancedSection("视频帧", "间隔保留画面，形成跳切感；减少颗粒可开启画面降噪。请先预览是否适合素材。", frames);
        AdvancedSection("画面调整", "调整明暗、色彩与冷暖，也可裁掉边缘。每个片段都会使用这里的设置。", Fields(("亮度（-30至30）", NumberBox("brightness", "画面亮度")), ("对比度（50至150）", NumberBox("contrast", "画面对比度")), ("饱和度（0至200）", NumberBox("saturation", "画面饱和度")), ("冷暖（-100至100）", NumberBox("warmth", "画面冷暖")), ("左侧裁剪（%）", NumberBox("left", "左侧裁剪百分比")), ("右侧裁剪（%）", NumberBox("right", "右侧裁剪百分比")), ("顶部裁剪（%）", NumberBox("top", "顶部裁剪百分比")), ("底部裁剪（%）", NumberBox("bottom", "底部裁剪百分比"))));
        StackPanel blendStack = new();
        blendStack.Children.Add(Fields(("混合方式", blend), ("混合强度（0至100）", NumberBox("blendStrength", "像素融合强度"))));
        blendStack.Children.Add(FilePicker("blendSource", "选择画面", PickBlendAsync, () => { blendSource = null; paths["blendSource"].Text = ""; }));
        AdvancedSection("画面混合", "相邻帧会合并前后画面；正片叠底偏暗，滤色偏亮，后两种需要选择用于混合的图片或视频。", blendStack);
        StackPanel shape = new();
        shape.Children.Add(mirrored);
        shape.Children.Add(Fields(("旋转方向", rotation), ("画面缩放（10至300）", NumberBox("scale", "画面缩放百分比"))));
        AdvancedSection("旋转镜像", "翻转方向、旋转画面或调整整体大小。结果仍按所选比例和填充方式制作。", shape);
        AdvancedSection("变速", "调整画面与原声的播放速度。最短片段检查使用变速后的实际时长。", Fields(("播放速度（0.25至4倍）", NumberBox("speed", "播放速度倍数"))));
        AdvancedSection("动态缩放", "让画面从一个大小平滑变化到另一个大小。两项相同表示保持固定大小。", Fields(("开始大小（100至150）", NumberBox("startScale", "动态缩放开始百分比")), ("结束大小（100至150）", NumberBox("endScale", "动态缩放结束百分比"))));
        BuildOverlays();
        BuildWatermarks();
    }

    /// <summary>
    /// Builds the overlay list with its add and remove actions, plus the single editor that shows
    /// whichever row editingOverlay points to.
    /// </summary>
    private void BuildOverlays()
    {
        StackPanel panel = new();
        panel.Children.Add(Fields(("添加类型", overlayKind)));
        WrapPanel actions = new();
        actions.Children.Add(Action("添加画面", AddOverlayAsync));
        actions.Children.Add(Action("移除画面", () =>
        {
            if (overlayList.SelectedItem is EffectOverlayRow row)
            {
                // editingOverlay is cleared before the row is removed. When removal changes the
                // selection, the handler's SaveOverlayEditor then returns at once and does not
                // write the editor into the row being dropped.
                editingOverlay = null;
                overlays.Remove(row);
                // Selects the first remaining overlay, or clears the selection with -1 when none
                // are left.
                overlayList.SelectedIndex = overlays.Count > 0 ? 0 : -1;
                BindOverlay();
            }
            return Task.CompletedTask;
        }));
        panel.Children.Add(actions);
        overlayList.ItemsSource = overlays;
        panel.Children.Add(overlayList);
        overlayEditor.Children.Add(FilePicker("overlaySource", "更换画面", ReplaceOverlayAsync));
        overlayEditor.Children.Add(Fields(("画面宽度（10至80%）", NumberBox("overlayWidth", "叠加画面宽度百分比")), ("画面高度（10至80%）", NumberBox("overlayHeight", "叠加画面高度百分比")), ("左右位置（0至100）", NumberBox("overlayX", "叠加画面左右位置")), ("上下位置（0至100）", NumberBox("overlayY", "叠加画面上下位置")), ("透明度（5至100）", NumberBox("overlayOpacity", "叠加画面透明度")), ("声音音量（0至200）", NumberBox("overlayVolume", "叠加画面声音音量")), ("开始位置（秒）", NumberBox("overlayStart", "叠加画面开始位置")), ("结束位置（0为到结尾）", NumberBox("overlayEnd", "叠加画面结束位置"))));
        overlayEditor.Children.Add(loopOverlay);
        overlayEditor.Children.Add(mixOverlayAudio);
        panel.Children.Add(overlayEditor);
        // Switching rows first saves the editor into the previously edited row. If that save
        // throws (a bad number or a failed Validate), the message is shown and the list goes back
        // to editingOverlay. binding is set during that reset so this handler returns immediately
        // instead of running again.
        overlayList.SelectionChanged += (_, _) =>
        {
            if (binding) return;
            try
            {
                SaveOverlayEditor();
                editingOverlay = overlayList.SelectedItem as EffectOverlayRow;
                BindOverlay();
            }
            catch (Exception e)
            {
                Message.Text = StudioUserText.Reason(e);
                binding = true;
                try { overlayList.SelectedItem = editingOverlay; } finally { binding = false; }
            }
        };

        AdvancedSection("画中画与贴画", "最多添加4个画中画、图片贴画或视频水印。位置0为左侧或顶部，100为右侧或底部；结束位置0表示到片段结尾。", panel);
    }

    /// <summary>
    /// Mirrors BuildOverlays for watermarks: the same four-item limit, the same remove behaviour,
    /// and one shared editor kept in step through editingWatermark.
    /// </summary>
    private void BuildWatermarks()
    {
        StackPanel panel = new();
        WrapPanel actions = new();
        actions.Children.Add(Action("添加文字", () =>
        {
            // The current editor is saved before the limit check, so an invalid value in it throws
            // before a new row is added.
            SaveWatermarkEditor();
            if (watermarks.Count >= 4) throw new IOException("每个方案最多4个文字或图片水印。");
            EffectWatermarkRow row = new();
            watermarks.Add(row);
            // Setting SelectedItem raises SelectionChanged, which saves the editor again and then
            // binds the new empty row into it.
            watermarkList.SelectedItem = row;
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action("添加图片", AddImageWatermarkAsync));
        actions.Children.Add(Action("移除水印", () =>
        {
            if (watermarkList.SelectedItem is EffectWatermarkRow row)
            {
                editingWatermark = null;
                watermarks.Remove(row);
                watermarkList.SelectedIndex = watermarks.Count > 0 ? 0 : -1;
                BindWatermark();
            }
            return Task.CompletedTask;
        }));
        panel.Children.Add(actions);
        watermarkList.ItemsSource = watermarks;
        panel.Children.Add(watermarkList);
        watermarkEditor.Children.Add(Fields(("水印类型", watermarkKind), ("文字颜色", watermarkColor), ("水印文字", watermarkText)));
        watermarkEditor.Children.Add(FilePicker("watermarkImage", "更换图片", ReplaceWatermarkImageAsync));
        watermarkEditor.Children.Add(Fields(("大小（3至40%）", NumberBox("watermarkWidth", "水印大小百分比")), ("透明度（5至100）", NumberBox("watermarkOpacity", "水印透明度")), ("左右位置（0至100）", NumberBox("watermarkX", "水印左右位置")), ("上下位置（0至100）", NumberBox("watermarkY", "水印上下位置")), ("开始位置（秒）", NumberBox("watermarkStart", "水印开始位置")), ("结束位置（0为到结尾）", NumberBox("watermarkEnd", "水印结束位置"))));
        panel.Children.Add(watermarkEditor);
        watermarkList.SelectionChanged += (_, _) =>
        {
            if (binding) return;
            try
            {
                SaveWatermarkEditor();
                editingWatermark = watermarkList.SelectedItem as EffectWatermarkRow;
                BindWatermark();
            }
            catch (Exception e)
            {
                Message.Text = StudioUserText.Reason(e);
                binding = true;
                try { watermarkList.SelectedItem = editingWatermark; } finally { binding = false; }
            }
        };
        AdvancedSection("添加水印", "最多添加4个文字或图片水印。设置显示范围后，先预览位置、大小与清晰度。", panel);
    }

    /// <summary>
    /// Builds the review page: the result and issue grids, the shared video/cover area, and actions
    /// that act on the selected job.
    /// </summary>
    private void BuildResults()
    {
        StackPanel results = Section("03  检查与成品", "检查方案后会列出实际任务。处理完成一项即可查看；暂停时已完成的结果会保留。");
        resultHint.Style = (Style)Resources["EffectHelpText"];
        results.Children.Add(resultHint);
        results.Children.Add(taskProgress);
        StudioDialog.Column(resultGrid, "结果", nameof(EffectBatchJob.Name), true, 3);
        StudioDialog.Column(resultGrid, "状态", nameof(EffectBatchJob.State), true, 1);
        StudioDialog.Column(resultGrid, "时长（秒）", nameof(EffectBatchJob.Seconds), true, 1);
        ((DataGridBoundColumn)resultGrid.Columns.Last()).Binding = new Binding(nameof(EffectBatchJob.Seconds))
        { StringFormat = "0.##" };
        resultGrid.SelectionChanged += async (_, _) =>
        {
            // The version is bumped first so that a LoadSelectedDocumentAsync still running for an
            // earlier selection throws its result away. The player is stopped and the hints are
            // updated before the new document is loaded.
            resultSelectionVersion++; StopPlayer(); UpdateSelectedResult(); await LoadSelectedDocumentAsync();
        };
        results.Children.Add(resultGrid);
        selectedHint.Style = (Style)Resources["EffectHelpText"];
        results.Children.Add(selectedHint);
        Grid visual = new();
        visual.Children.Add(player);
        visual.Children.Add(coverImage);
        results.Children.Add(new Border
        {
            Background = Brushes.Black,
            CornerRadius = new CornerRadius(9),
            ClipToBounds = true,
            Child = visual
        });
        WrapPanel actions = new();
        actions.Children.Add(Action("预览效果", PreviewResultAsync));
        actions.Children.Add(Action("播放成品", () =>
        {
            EffectBatchJob job = SelectedJob();
            // File.Exists covers both a job that hasn't run and a video that is missing on disk.
            if (!File.Exists(job.Video)) throw new IOException("这项还没有完成，请先开始处理。");
            ShowVideo(job.Video);
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action("播放暂停", () =>
        {
            if (player.Source != null)
            {
                // The playing flag tracks the player state itself. StopPlayer and MediaEnded reset
                // it, so the toggle stays correct after playback ends.
                if (playing) player.Pause(); else player.Play();
                playing = !playing;
            }
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action("停止播放", () => { StopPlayer(); return Task.CompletedTask; }));
        actions.Children.Add(Action("查看封面", () =>
        {
            EffectBatchJob job = SelectedJob();
            if (!File.Exists(job.Cover)) throw new IOException("这项没有封面，请在方案中开启保存封面后处理。");
            ShowCover(job.Cover);
            return Task.CompletedTask;
        }));
        actions.Children.Add(Action("打开成品", () =>
        {
            EffectBatchJob job = SelectedJob();
            if (!File.Exists(job.Video)) throw new IOException("请先完成这一项处理。");
            // With UseShellExecute the finished video opens in the program the system associates
            // with its file type.
            Process.Start(new ProcessStartInfo(job.Video) { UseShellExecute = true });
            return Task.CompletedTask;
        }));
        results.Children.Add(actions);
        review.Children.Add(Card(results));
        StackPanel issues = Section("需要处理的素材", "这里会说明未处理或忽略的原因。可用结果仍能继续查看和使用。");
        StudioDialog.Column(issueGrid, "素材", nameof(EffectBatchIssue.Source), true, 2);
        StudioDialog.Column(issueGrid, "原因", nameof(EffectBatchIssue.Reason), true, 3);
        issues.Children.Add(issueGrid);
        review.Children.Add(Card(issues));
    }

    /// <summary>
    /// Writes with up to eight decimals, no trailing zeros, in the current culture, so binding 0.07
    /// × 100 (7.000000000000001 as a double) shows "7".
    /// </summary>
    private void Put(string key, double value)
        => numbers[key].Text = value.ToString("0.########", CultureInfo.CurrentCulture);

    /// <summary>
    /// Parses in the same culture that Put writes in, so a value round-trips. NaN and infinity are
    /// rejected. The error names the field through the box's tooltip text.
    /// </summary>
    private double Number(string key)
    {
        if (!double.TryParse(numbers[key].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) || !double.IsFinite(value))
            throw new ArgumentException("请填写有效的" + numbers[key].ToolTip + "。");
        return value;
    }

    /// <summary>
    /// An enabled box always goes through Number and throws on bad text. A disabled box whose text
    /// can't be parsed returns previous. For example, an empty interval box in "按镜头" mode keeps the
    /// stored interval, while valid text in a disabled box is still read.
    /// </summary>
    private double SavedNumber(string key, double previous)
    {
        if (!numbers[key].IsEnabled && (!double.TryParse(numbers[key].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) || !double.IsFinite(value))) return previous;
        return Number(key);
    }

    /// <summary>
    /// binding stays true while every control is filled, so the editor saves and selection handlers
    /// skip their work. The finally block clears it even if a step throws, and the hints are
    /// refreshed only afterwards.
    /// </summary>
    private void BindOptions()
    {
        binding = true;
        try
        {
            sources.Clear();
            foreach (VideoInfo info in options.Sources) sources.Add(new EffectSourceRow { Info = info });
            sourceGrid.SelectedIndex = sources.Count > 0 ? 0 : -1;
            split.SelectedItem = options.SplitMode;
            copies.SelectedItem = options.Copies;
            Put("trimHead", options.TrimHead);
            Put("trimTail", options.TrimTail);
            Put("interval", options.IntervalSeconds);
            Put("minimum", options.MinimumSeconds);
            // Sensitivity and variation are stored as fractions and shown on a 0–100 scale, so 0.3
            // is shown as "30".
            Put("sensitivity", options.SceneSensitivity * 100);
            Put("variation", options.VariationStrength * 100);
            bySource.IsChecked = options.BySourceFolder;
            variations.IsChecked = options.VaryVersions;
            ratio.SelectedValue = options.Output.Ratio;
            size.SelectedValue = options.Output.ShortSide;
            frameRate.SelectedItem = options.Output.FrameRate;
            container.SelectedItem = options.Output.Container;
            fill.IsChecked = options.Output.Fill;
            paths["output"].Text = options.Output.Folder;
            // When a saved bitrate isn't one of the five presets (for example 6), it is appended
            // as "已保存画质". SelectedValue then still finds a match instead of leaving the box empty.
            List<Choice<int>> qualities =
            [
                new(2, "最小文件"), new(4, "节省空间"), new(8, "均衡"), new(12, "清晰优先"), new(20, "最高画质")
            ];
            if (qualities.All(value => value.Value != options.Output.BitrateMbps))
                qualities.Add(new Choice<int>(options.Output.BitrateMbps, "已保存画质"));
            quality.ItemsSource = qualities;
            quality.SelectedValue = options.Output.BitrateMbps;
            EffectBatchStyle style = options.Style;
            muted.IsChecked = style.Muted;
            normalize.IsChecked = style.NormalizeAudio;
            Put("originalVolume", style.OriginalVolume * 100);
            Put("musicVolume", style.MusicVolume * 100);
            musicSource = style.Music;
            paths["music"].Text = style.Music?.Path ?? "";
            exportCover.IsChecked = style.ExportCover;
            Put("coverAt", style.CoverAt);
            motion.SelectedValue = style.Motion;
            Put("fadeIn", style.Animation.FadeIn);
            Put("fadeOut", style.Animation.FadeOut);
            frameStep.SelectedValue = style.FrameStep;
            denoise.IsChecked = style.Denoise;
            Put("brightness", style.Color.Brightness * 100);
            Put("contrast", style.Color.Contrast * 100);
            Put("saturation", style.Color.Saturation * 100);
            Put("warmth", style.Color.Warmth * 100);
            Put("left", style.Frame.Left * 100);
            Put("right", style.Frame.Right * 100);
            Put("top", style.Frame.Top * 100);
            Put("bottom", style.Frame.Bottom * 100);
            Put("scale", style.Frame.Scale * 100);
            mirrored.IsChecked = style.Frame.Mirrored;
            rotation.SelectedValue = style.Frame.Rotation;
            blend.SelectedItem = style.PixelBlend.Mode;
            Put("blendStrength", style.PixelBlend.Strength * 100);
            blendSource = style.PixelBlend.Source;
            paths["blendSource"].Text = blendSource?.Path ?? "";
            Put("speed", style.Speed);
            Put("startScale", style.Animation.StartScale * 100);
            Put("endScale", style.Animation.EndScale * 100);
            // editingOverlay is cleared before the list is emptied so that nothing is written into
            // old rows. It is then set by hand because the selection handler returns early while
            // binding is true.
            editingOverlay = null;
            overlays.Clear();
            foreach (EffectBatchOverlay overlay in style.Overlays) overlays.Add(new EffectOverlayRow { Value = overlay });
            overlayKind.SelectedItem = "画中画";
            overlayList.SelectedIndex = overlays.Count > 0 ? 0 : -1;
            editingOverlay = overlayList.SelectedItem as EffectOverlayRow;
            BindOverlay();
            editingWatermark = null;
            watermarks.Clear();
            foreach (WatermarkOptions watermark in style.Watermarks) watermarks.Add(new EffectWatermarkRow { Value = watermark });
            watermarkList.SelectedIndex = watermarks.Count > 0 ? 0 : -1;
            editingWatermark = watermarkList.SelectedItem as EffectWatermarkRow;
            BindWatermark();
            // Enabled states are set directly here, since Checked and Unchecked fire only when the
            // value actually changes and would miss a value that is already equal.
            numbers["interval"].IsEnabled = options.SplitMode == "固定间隔";
            numbers["sensitivity"].IsEnabled = options.SplitMode == "按镜头";
            numbers["variation"].IsEnabled = options.VaryVersions;
        }
        finally { binding = false; }
        UpdateSourceHint();
        UpdateSelectedResult();
    }

    private void ReadOptions(bool requireSources)
    {
        SaveOverlayEditor();
        SaveWatermarkEditor();
        EffectBatchOptions next = options.Clone();
        next.Sources = sources.Select(row => row.Info).ToList();
        next.SplitMode = split.SelectedItem as string ?? "";
        // An empty selection falls back to 0, -1 or "" rather than throwing here, leaving the
        // check to Validate.
        next.Copies = copies.SelectedItem is int fragmentCopies ? fragmentCopies : 0;
        next.TrimHead = Number("trimHead");
        next.TrimTail = Number("trimTail");
        next.IntervalSeconds = SavedNumber("interval", next.IntervalSeconds);
        next.MinimumSeconds = Number("minimum");
        // A disabled box round-trips the stored fraction through the 0–100 scale: 0.3 becomes 30,
        // which divided by 100 is 0.3 again.
        next.SceneSensitivity = SavedNumber("sensitivity", next.SceneSensitivity * 100) / 100;
        next.VariationStrength = SavedNumber("variation", next.VariationStrength * 100) / 100;
        next.BySourceFolder = bySource.IsChecked == true;
        next.VaryVersions = variations.IsChecked == true;
        next.Output.Folder = paths["output"].Text.Trim();
        next.Output.Ratio = ratio.SelectedValue as string ?? "";
        next.Output.ShortSide = size.SelectedValue is int outputSize ? outputSize : -1;
        next.Output.FrameRate = frameRate.SelectedItem as string ?? "";
        next.Output.Container = container.SelectedItem as string ?? "";
        next.Output.BitrateMbps = quality.SelectedValue is int bitrate ? bitrate : 0;
        next.Output.Fill = fill.IsChecked == true;
        EffectBatchStyle style = next.Style;
        style.Muted = muted.IsChecked == true;
        style.NormalizeAudio = normalize.IsChecked == true;
        style.OriginalVolume = Number("originalVolume") / 100;
        style.MusicVolume = Number("musicVolume") / 100;
        style.Music = musicSource;
        style.ExportCover = exportCover.IsChecked == true;
        style.CoverAt = Number("coverAt");
        style.Motion = motion.SelectedValue as string ?? "";
        style.FrameStep = frameStep.SelectedValue is int step ? step : 0;
        style.Denoise = denoise.IsChecked == true;
        style.Color = new ColorTreatment(Number("brightness") / 100, Number("contrast") / 100,
            Number("saturation") / 100, Number("warmth") / 100);
        // The argument order is scale, mirrored, rotation, left, top, right, bottom, which differs
        // from the left, right, top, bottom order of the boxes.
        style.Frame = new FrameAdjustment(Number("scale") / 100, mirrored.IsChecked == true,
            rotation.SelectedValue is int quarterTurn ? quarterTurn : 0,
            Number("left") / 100, Number("top") / 100, Number("right") / 100, Number("bottom") / 100);
        style.Speed = Number("speed");
        // The with expression copies the animation record, replaces only the two scales and the
        // two fades, and keeps every other member.
        style.Animation = style.Animation with
        {
            StartScale = Number("startScale") / 100,
            EndScale = Number("endScale") / 100, FadeIn = Number("fadeIn"), FadeOut = Number("fadeOut")
        };
        style.PixelBlend.Mode = blend.SelectedItem as string ?? "";
        style.PixelBlend.Strength = Number("blendStrength") / 100;
        style.PixelBlend.Source = blendSource;
        style.Overlays = [.. overlays.Select(row => row.Value)];
        style.Watermarks = [.. watermarks.Select(row => row.Value)];
        // Validation runs once every field has been read. requireSources is false for imports and
        // saving, and true for checking, processing, previews and joining.
        next.Validate(requireSources);
        options = next;
        planHint.Text = $"{options.Sources.Count} 份素材 · {options.SplitMode} · 每个片段 {options.Copies} 份结果。点击检查方案查看实际数量。";
    }

    /// <summary>
    /// Hides and disables the editor when no overlay is being edited. Width, height, position,
    /// opacity and volume are shown ×100, while start and end are in seconds and unscaled.
    /// </summary>
    private void BindOverlay()
    {
        EffectOverlayRow row = editingOverlay;
        overlayEditor.IsEnabled = row != null;
        overlayEditor.Visibility = row == null ? Visibility.Collapsed : Visibility.Visible;
        if (row == null) return;
        EffectBatchOverlay overlay = row.Value;
        paths["overlaySource"].Text = overlay.Source.Path;
        Put("overlayWidth", overlay.Width * 100);
        Put("overlayHeight", overlay.Height * 100);
        Put("overlayX", overlay.X * 100);
        Put("overlayY", overlay.Y * 100);
        Put("overlayOpacity", overlay.Opacity * 100);
        Put("overlayVolume", overlay.Volume * 100);
        Put("overlayStart", overlay.Start);
        Put("overlayEnd", overlay.End);
        loopOverlay.IsChecked = overlay.Loop;
        mixOverlayAudio.IsChecked = overlay.MixAudio;
    }

    /// <summary>
    /// Does nothing while binding or when no row is being edited. Otherwise it divides the
    /// percentage boxes by 100 back into the row's Value and then runs the overlay's Validate,
    /// whose exception reaches the caller.
    /// </summary>
    private void SaveOverlayEditor()
    {
        if (binding || editingOverlay == null) return;
        EffectBatchOverlay overlay = editingOverlay.Value;
        overlay.Width = Number("overlayWidth") / 100;
        overlay.Height = Number("overlayHeight") / 100;
        overlay.X = Number("overlayX") / 100;
        overlay.Y = Number("overlayY") / 100;
        overlay.Opacity = Number("overlayOpacity") / 100;
        overlay.Volume = Number("overlayVolume") / 100;
        overlay.Start = Number("overlayStart");
        overlay.End = Number("overlayEnd");
        overlay.Loop = loopOverlay.IsChecked == true;
        overlay.MixAudio = mixOverlayAudio.IsChecked == true;
        overlay.Validate();
    }

    /// <summary>
    /// Unlike overlays, watermark values are held in the same units the boxes show, so nothing is
    /// scaled.
    /// </summary>
    private void BindWatermark()
    {
        EffectWatermarkRow row = editingWatermark;
        watermarkEditor.IsEnabled = row != null;
        watermarkEditor.Visibility = row == null ? Visibility.Collapsed : Visibility.Visible;
        if (row == null) return;
        WatermarkOptions watermark = row.Value;
        watermarkKind.SelectedItem = watermark.Kind;
        watermarkText.Text = watermark.Text;
        watermarkColor.SelectedValue = watermark.Color;
        paths["watermarkImage"].Text = watermark.Image;
        Put("watermarkWidth", watermark.Width);
        Put("watermarkOpacity", watermark.Opacity);
        Put("watermarkX", watermark.X);
        Put("watermarkY", watermark.Y);
        Put("watermarkStart", watermark.Start);
        Put("watermarkEnd", watermark.End);
    }

    /// <summary>
    /// Writes the editor into the edited watermark. Validation runs on a copy so that the stored
    /// watermark keeps its own End value.
    /// </summary>
    private void SaveWatermarkEditor()
    {
        if (binding || editingWatermark == null) return;
        WatermarkOptions watermark = editingWatermark.Value;
        watermark.Kind = watermarkKind.SelectedItem as string ?? "";
        watermark.Text = watermarkText.Text;
        watermark.Color = watermarkColor.SelectedValue as string ?? "";
        watermark.Image = paths["watermarkImage"].Text;
        watermark.Width = Number("watermarkWidth");
        watermark.Opacity = Number("watermarkOpacity");
        watermark.X = Number("watermarkX");
        watermark.Y = Number("watermarkY");
        watermark.Start = Number("watermarkStart");
        watermark.End = Number("watermarkEnd");
        // An End of 0 ("到结尾") is replaced by 7200 only in the checked copy, so it passes
        // validation while the saved watermark keeps 0.
        WatermarkOptions checked_ = watermark.Clone();
        if (checked_.End == 0) checked_.End = 7200;
        checked_.Validate();
    }
}
