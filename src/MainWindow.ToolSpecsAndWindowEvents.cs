/*
 * Holds the main window's static catalogs (sound tool specs, workflow tool specs, and per-tool
 * search keywords) and its palette brushes. It also has the handlers for window lifetime,
 * selection and key events, plus helpers that open guided tools and the modal workspace plan.
 * Selection handlers refresh detail panels before starting a preview. Loading initializes the
 * studio before the home view, updates and support. Closing cancels background work before
 * disposing the preview. The plan dialog borrows the guide's scroll content and hands it back when
 * closed.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private async Task AddOnboardingSelectionAsync()
    {
        // Jobs whose Info is null are dropped from the selection.
        var selected = mediaLibrary.SelectedItems.Cast<TranscodeJob>()
            .Where(job => job.Info != null).ToArray();
        // If the filtered selection is empty, every job with Info is used instead, so an empty
        // array is still possible when no job has Info.
        await AddToTrackAsync(selected.Length > 0
            ? selected : jobs.Where(job => job.Info != null).ToArray());
    }

    private Task OpenOnboardingToolAsync(string name)
    {
        UpdateToolDetails();
        var button = guidedTools[name];
        // A disabled button's tooltip text becomes the exception message, with a fixed prompt when
        // it has no tooltip, and its open action is never run.
        if (!button.Original.IsEnabled)
            throw new IOException(button.Original.ToolTip?.ToString() ?? "请先添加素材。");
        return button.Open();
    }

    private async Task OpenWorkspacePlanAsync()
    {
        // Creation modes are initialized only on first use, while beginnerReady is still false.
        if (!beginnerReady)
            await InitializeCreationModesAsync(true);
        // A WPF element can have only one logical parent, so the content is detached from the
        // scroll viewer before the dialog body adopts it.
        var content = beginnerGuideScroll.Content;
        beginnerGuideScroll.Content = null;
        var dialog = new StudioDialog("制作方案", "按方案逐项处理和核对。不需要的项目可以跳过，关闭后仍在当前工作区继续编辑。")
        { Owner = this };
        // Stage names follow the order of BeginnerStages.All, so a SelectedIndex is also a step
        // index, and the current beginnerStep is preselected.
        var stage = new ComboBox
        {
            ItemsSource = BeginnerStages.All.Select(value => value.Name).ToArray(),
            SelectedIndex = beginnerStep,
            MinHeight = 40
        };
        StudioDialog.Field(dialog.Body, "制作环节", stage);
        stage.SelectionChanged += (_, _) =>
        {
            // SelectedIndex is -1 when the selection is cleared, and that case is ignored.
            if (stage.SelectedIndex >= 0) ShowBeginnerStep(stage.SelectedIndex);
        };
        dialog.Body.Children.Add((UIElement)content);
        // The command only closes the dialog, so it returns an already completed task.
        dialog.Command("返回工作区", () =>
        {
            dialog.Close();
            return Task.CompletedTask;
        }, true);
        // The open dialog is exposed through this field only while it is modal, and the finally
        // block clears it.
        workspacePlanDialog = dialog;
        // ShowDialog blocks until the dialog closes. The finally block runs even if it throws: it
        // removes the content from the body, puts it back into the scroll viewer, then saves the
        // draft.
        try { dialog.ShowDialog(); }
        finally
        {
            workspacePlanDialog = null;
            dialog.Body.Children.Remove((UIElement)content);
            beginnerGuideScroll.Content = content;
            await SaveBeginnerDraftSafelyAsync();
        }
    }

    private static readonly Brush Accent = ColorBrush("#42D7CE");
    private static readonly Brush Muted = ColorBrush("#AAB0BB");
    private static readonly Brush Panel = ColorBrush("#17191D");
    private static readonly Brush Line = ColorBrush("#343434");
    /// <summary>
    /// RequiresEdit defaults to null, leaving three states: required, not required and unspecified.
    /// </summary>
    private sealed record GuidedTool(Button Original, Func<Task> Open, bool? RequiresEdit = null);
    /// <summary>
    /// Fourteen sound tools, grouped into three sections by their third argument.
    /// </summary>
    internal static IReadOnlyList<SoundToolSpec> SoundToolSpecs { get; } =
    [
        new("短剧解说", "短剧解说", "配音与解说", "整理剧情与解说稿，校对台词后制作旁白。"),
        new("对白改编", "对白改编", "配音与解说", "核对改编对白后逐句生成新声音，保留原画面。"),
        new("替换配音", "替换配音", "配音与解说", "为当前工程重新配音，逐句试听并调整。"),
        new("多角色配音", "角色配音", "配音与解说", "按角色分配声音，核对每句台词与时长。"),
        new("配音口型调整", "口型调整", "配音与解说", "让人物口型匹配新配音，先看短段效果。"),
        new("人声分离", "人声分离", "人声与音乐", "分开原片人声和背景，选择保留的声音。"),
        new("人声净化", "人声净化", "人声与音乐", "减轻杂音和混响，也可单独导入声音样本。"),
        new("说话人分离", "角色分离", "人声与音乐", "识别不同说话人的发言，按人物整理音轨。"),
        new("智能音乐", "智能音乐", "人声与音乐", "铺设背景音乐，跟随人声调低伴奏音量。"),
        new("节奏音调", "节奏音调", "人声与音乐", "调整选定片段的速度、音调及声音节奏。"),
        new("音量统一", "音量统一", "听感与录制", "统一选中片段或整个工程的声音响度。"),
        new("轨道波形", "轨道波形", "听感与录制", "显示时间轴声音波形，更容易定位停顿。"),
        new("直接录音", "直接录音", "听感与录制", "使用麦克风录制旁白，加入当前时间轴。"),
        new("口播精简", "口播精简", "听感与录制", "根据字幕检查重复表达，试听后勾选删减。")
    ];
    /// <summary>
    /// Maps a tool name to extra space-separated keywords under which that tool can also be found.
    /// </summary>
    private static readonly Dictionary<string, string> ToolSearchAliases = new()
    {
        ["替换配音"] = "换声音 换配音 克隆声音 录音 朗读", ["硬字幕清除"] = "去字幕 去除字幕 删除字幕 清除字幕",
        ["画面字幕提取"] = "识字 识别字幕 提取字幕", ["字幕编辑"] = "加字幕 自动字幕 识别语音 台词",
        ["基础裁剪"] = "剪短 剪掉 片头 片尾 裁切", ["画面改编"] = "比例 横屏 竖屏 画幅",
        ["智能混剪"] = "文案配视频 文案配画面 音频配视频 音频配画面 已有声音 旁白 内容匹配 关键词目录 替换画面 校对字幕 剪映草稿 混剪",
        ["效果处理"] = "批量效果 统一处理 画中画 贴画 水印 旋转 镜像 变速 画面混合 裁头尾 切分 多个版本 封面",
        ["视频混剪"] = "随机组合 顺序抽取 素材目录 文案模式 音频模式 自定义模式 不重复素材 批量成片 剪映草稿",
        ["分类混剪"] = "分类顺序 多个分类 文件夹 开头 场景 结尾 分类组合 文案模式 音频模式 自定义模式 不重复素材 剪映草稿",
        ["文案改写"] = "文字 原文 保守型 创作型 批量改写 多个版本 对照 复制 导出TXT 保护词 事实核对",
        ["内容提炼"] = "长视频 原声 句子 选句 字幕 目标时长 语义提炼 内容摘取 多个方案 提炼 剪映草稿",
        ["短剧混剪"] = "多集短剧 分集顺序 剧情精剪 高光提取 原声 原句 多个剧情方案 上下文 剪映草稿",
        ["重复检查"] = "相同文件 相近素材 两片对比 图片对比 视频对比 图片查重 视频查重 去重检测 局部差异 对比范围 相似片段 报告 保存对照",
        ["规则混剪"] = "卡点 节奏卡点 剧情混剪 批量混剪 拼接 合并视频 随机组合 混剪",
        ["短剧解说"] = "解说 旁白 讲故事", ["人声净化"] = "去噪 降噪 杂音", ["人声分离"] = "伴奏 背景音乐 分离声音",
        ["智能换人"] = "换脸 换人物 替换人物", ["人物抠像"] = "去背景 换背景 抠图", ["画面防抖"] = "抖动 稳定",
        ["添加水印"] = "标志 logo 标识", ["去水印"] = "动态水印 移动水印 漂移水印 清除水印 去除水印 固定水印 框选 在线处理 余额 充值",
        ["项目打包"] = "换电脑 搬家 备份", ["手机兼容"] = "手机 导入 方向 颜色 播放 兼容", ["智能构图"] = "横屏转竖屏 主角 主体 居中 裁切 构图",
        ["平台预设"] = "抖音 视频号 小红书 哔哩哔哩 安全区 发布", ["音量统一"] = "声音忽大忽小 音量 响度", ["轨道波形"] = "声音强弱 音波 波形 时间轴",
        ["直接录音"] = "麦克风 录制声音 自己配音 录音", ["包装模板"] = "片头 片尾 标题条 角标 包装", ["曲线变速"] = "渐快 渐慢 速度 慢放 变速",
        ["批量制作"] = "批量 多个视频 流水作业 统一方案 重试", ["章节导航"] = "章节 长视频 定位 标记 重点 待剪 待检查", ["局部重做"] = "单句 单段 重做 替换画面 重做封面",
        ["口播精简"] = "口头禅 重复表达 精简口播 删除语气词", ["字幕动效"] = "字幕动画 淡入 上移 轻弹",
        ["屏幕录制"] = "录屏 录制屏幕 桌面 电脑声音",
        ["审片批注"] = "审片 意见 批注 反馈 待处理"
    };
    private sealed record BeginnerRatio(string Id, string Name)
    {
        /// <summary>
        /// Returns only Name, so controls that display the record as text show the readable label.
        /// </summary>
        public override string ToString() => Name;
    }
    private sealed record PlaybackWindow(string Path, double Start, double End, double Offset,
        bool Native, bool Muted, double Volume);
    private sealed partial record CompositionDragSource(MainWindow Owner, Guid Clip, double Offset);
    /// <summary>
    /// Seven workflow tools, each with an id, title, four tag strings, a description and a button
    /// label.
    /// </summary>
    internal static readonly WorkflowToolSpec[] WorkflowToolSpecs =
    [
        new("dramamix", "短剧混剪", ["多集短剧", "剧情精剪", "高光提取", "原声成片"],
            "导入多集短剧，确认分集顺序，逐份准备剧情或高光方案，核对原句后制作成片。", "开始创作  →"),
        new("smartmix", "智能混剪", ["文案配片", "音频配片", "字幕校对", "批量成片"],
            "添加文案或音频，从素材中匹配画面。核对组合和字幕后，制作成片或继续编辑。", "开始创作  →"),
        new("effects", "效果处理", ["批量处理", "画面效果", "自动切分", "多个版本"],
            "为一批素材统一设置画面效果、切分与输出版本，先查看预览，再处理整批素材。", "开始创作  →"),
        new("videomix", "视频混剪", ["随机组合", "目录规则", "配音字幕", "批量混剪"],
            "从素材目录组合视频，选择自定义、文案或音频模式，核对镜头后批量制作。", "开始创作  →"),
        new("categorymix", "分类混剪", ["分类顺序", "独立规则", "完整配音", "多个版本"],
            "按自定义分类顺序组织素材，每类保留独立规则，生成结构清晰的不同组合。",
            "开始创作  →"),
        new("textrewrite", "文案改写", ["保守改写", "创作改写", "版本对照", "事实核对"],
            "保留原文，按要求生成不同文字版本。对照、编辑并核对事实后，可接续制作。",
            "开始创作  →"),
        new("contentextract", "内容提炼", ["原句选段", "长片提炼", "来源定位", "多个方案"],
            "从视频原句中选出有价值的内容，保留来源位置，按手动选择或推荐形成不同方案。",
            "开始创作  →")
    ];

    private async void OnSourceSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateToolDetails();
        await PreviewJobAsync((sourceGrid.SelectedItem as TranscodeJob), false, false);
    }
    private async void OnResultSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateResultDetails();
        // Branches are checked in order. An unfinished composition previews from 0, and an
        // unfinished segment job shows the track at 0. Everything else, including no selection
        // (null), goes to PreviewJobAsync, whose second argument is true only for a finished job.
        if (resultGrid.SelectedItem is TranscodeJob selected && selected.Composition != null && selected.Status != "已完成")
            QueueCompositionPreview(0);
        else if (resultGrid.SelectedItem is TranscodeJob job && job.Segments != null && job.Status != "已完成")
            await ShowTrackAtAsync(0, false);
        else await PreviewJobAsync(resultGrid.SelectedItem as TranscodeJob,
            resultGrid.SelectedItem is TranscodeJob { Status: "已完成" }, false);
    }
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // In diagnostic mode the home view, update check and support assistant are all skipped.
        await InitializeStudioAsync();
        if (!diagnostic)
        {
            ShowProductHome();
            await InitializeUpdatesAsync(true);
            InitializeSupportAssistant();
        }
    }
    private async void OnLicenseTick(object? sender, EventArgs e) => await VerifyLicenseAsync();

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Background work is cancelled and the timer stopped before the preview is disposed.
        importThumbnailLifetime.Cancel();
        StopCompositionPrefetch();
        smoothPreviewCancellation?.Cancel();
        licenseTimer.Stop();
        AccountClient.Changed -= AccountChanged;
        DisposePreview();
    }
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Escape leaves fullscreen first and cancels the current operation only when not
        // fullscreen. Setting Handled stops further routing of the key.
        if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; return; }
        if (e.Key == Key.Escape && isFullscreen) { ToggleFullscreen(); e.Handled = true; return; }
        if (e.Key == Key.Escape && current != null) { current.Cancel(); e.Handled = true; }
    }
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // While fullscreen, the saved size comes from normalBounds and the earlier maximized
        // state, not from the fullscreen geometry.
        if (isFullscreen && !diagnostic)
            new WindowPreferences(normalBounds.Width, normalBounds.Height, previousWindowState == WindowState.Maximized)
                .Save(WindowPreferences.PathFor("studio"));
    }
    private bool NativeSourceIsCurrent() => isFullscreen;
    private void Window_SourceInitialized(object? sender, EventArgs e)
        => EditorWindowChrome.Apply(this);
    private List<TrackSegment> SplitSelectedClipAtPlayhead(List<TrackSegment> segments)
    {
        // Finds the clip under editCursor, giving its index in the list and the local time within
        // it.
        var cut = TrackEditing.At(segments, editCursor);
        var original = segments[cut.Index];
        // Snaps the cut to a frame boundary. For example, Local 2.47 s at 25 fps gives
        // Round(61.75) = 62, which is 2.48 s.
        var frame = System.Math.Round(cut.Local * original.Info.Fps) / original.Info.Fps;
        var min = 1 / original.Info.Fps;
        // Each side must keep at least one frame, with a 0.001 s tolerance; at 25 fps that minimum
        // is 0.04 s.
        if (frame - original.Start < min - .001 || original.End - frame < min - .001)
            throw new ArgumentException("请将播放头移到片段内部，两侧至少保留一帧。");
        // A reversed clip plays its source backwards, so the first piece on the timeline keeps the
        // source tail (Start = frame) and the second keeps the head.
        segments[cut.Index] = original.Reversed ? original with { Start = frame } : original with { End = frame };
        segments.Insert(cut.Index + 1, original.Reversed ? original with { End = frame } : original with { Start = frame });
        // The selection moves to the new second piece. The list passed in is changed in place and
        // returned.
        selectedClip = cut.Index + 1;
        return segments;
    }
}
