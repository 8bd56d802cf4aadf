using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>
/// 火山 AI 服务开通引导: one card per service (Ark, speech, music, MediaKit) telling whether the
/// current task needs it, whether this computer has it configured, and how to open it. Nothing
/// here sends a key or a billable request.
/// </summary>
internal sealed class V5AiSetupAssistant : Window
{
    private readonly IV5AiSetupEnvironment environment;
    private readonly V4AutoMixOptions? options;
    private readonly StackPanel cards = new();

    internal V5AiSetupAssistant(Window owner, V4AutoMixOptions? options = null, IV5AiSetupEnvironment? environment = null)
    {
        this.environment = environment ?? new V5AiSetupEnvironment();
        this.options = options;
        Owner = owner;
        Title = "火山 AI 服务开通引导";
        Width = 660;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF5, 0xFC));
        var content = new StackPanel { Margin = new(24) };
        content.Children.Add(Text("火山 AI 服务开通引导", 21, "#263452", true));
        content.Children.Add(Text(options == null ? "按要使用的功能开通对应服务。各服务的凭据不能互换；配置只保存在本机，不会在这里发出计费请求。"
            : "下面标出当前任务会用到的服务。各服务的凭据不能互换；配置只保存在本机，不会在这里发出计费请求。", 12, "#687794"));
        cards.Margin = new(0, 12, 0, 0);
        content.Children.Add(cards);
        var guide = new Button { Content = "查看完整申请引导", MinHeight = 34, Padding = new(12, 3, 12, 3), Margin = new(0, 0, 8, 0) };
        var close = new Button { Content = "关闭", MinWidth = 78, MinHeight = 34 };
        guide.Click += (_, _) => Open(V5AiGuide.WebUrl);
        close.Click += (_, _) => Close();
        var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 14, 0, 0) };
        buttons.Children.Add(guide);
        buttons.Children.Add(close);
        content.Children.Add(buttons);
        Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Refresh();
    }

    /// <summary>Which services the task's options will call, and why.</summary>
    internal static V5AiSetupRequirement Requirement(V5AiSetupStep step, V4AutoMixOptions? options) => step switch
    {
        V5AiSetupStep.Ark => new(step, "火山方舟（豆包 Seed 2.1 Pro）",
            options == null || (options.UseCloudAnalysis && options.MixStrategy != "random") || options.AudioMode == "narration" || options.Enhancements?.NeedsSemantic == true,
            "高光选段、剧情衔接、短解说文案与所选画面建议"),
        V5AiSetupStep.Speech => new(step, "豆包语音（录音文件识别 2.0 · 语音合成 2.0）",
            options == null || options.RecognizeDialogue || options.AudioMode == "narration",
            "原片对白识别、短解说配音与字幕时间"),
        V5AiSetupStep.Music => new(step, "火山 AI 纯音乐", options?.Music?.Source == "ai", "为成片生成无歌词配乐；选择本地音乐时不需要"),
        _ => new(step, "火山 AI MediaKit",
            options?.Delivery?.EraseOriginalSubtitles == true || options?.Enhancements?.Picture?.CloudRestore == true,
            "精细化原字幕擦除与弱画质片段修复；两项都关闭时不需要")
    };

    private static string Help(V5AiSetupStep step) => step switch
    {
        V5AiSetupStep.Ark => "① 登录火山方舟，开通豆包 Seed 2.1 Pro 模型并核对用量计费。\n② 在方舟 API Key 管理中创建 Key。\n③ 点“打开设置”，填入方舟 Key 后保存。",
        V5AiSetupStep.Speech => "① 在豆包语音控制台开通录音文件识别 2.0 与语音合成 2.0。\n② 在 API Key 管理中创建语音专用 Key。\n③ 点“打开设置”，在豆包语音一栏填入后保存。",
        V5AiSetupStep.Music => "① 开通火山 AI 纯音乐生成并核对计费。\n② 在访问控制中创建 AK / SK。\n③ 点“打开设置”，在配乐凭据弹窗中确认保存。",
        _ => V5AiGuide.Steps(AiService.MediaKit)
    };

    private static string Official(V5AiSetupStep step) => step switch
    {
        V5AiSetupStep.Ark => V5AiGuide.WebUrl,
        V5AiSetupStep.Speech => V5AiGuide.SpeechQuickStart,
        V5AiSetupStep.Music => V5AiGuide.MusicHelp,
        _ => V5AiGuide.MediaKitConsole
    };

    private void Refresh()
    {
        cards.Children.Clear();
        foreach (V5AiSetupStep step in Enum.GetValues<V5AiSetupStep>())
        {
            V5AiSetupRequirement requirement = Requirement(step, options);
            V5AiSetupLocalState state;
            try { state = environment.Inspect(step); }
            catch (Exception exception) { state = new(false, "暂时无法读取本机配置", StudioUserText.Reason(exception)); }
            var card = new StackPanel();
            card.Children.Add(Text($"{(int)step + 1}. {requirement.Title}", 15, "#263452", true));
            card.Children.Add(Text((requirement.Required ? "当前任务需要 · " : "按需开通 · ") + requirement.Reason, 12, requirement.Required ? "#33456B" : "#687794"));
            card.Children.Add(Text((state.Configured ? "✓ " : "○ ") + state.Title + (state.Detail.Length > 0 ? "：" + state.Detail : ""), 12, state.Configured ? "#2F7A55" : "#9A6B1F"));
            card.Children.Add(Text(Help(step), 12, "#43577C"));
            var actions = new WrapPanel { Margin = new(0, 8, 0, 0) };
            var official = new Button { Content = "打开官方说明", MinHeight = 30, Padding = new(10, 2, 10, 2), Margin = new(0, 0, 8, 0) };
            var settings = new Button { Content = "打开设置", MinHeight = 30, Padding = new(10, 2, 10, 2) };
            official.Click += (_, _) => Open(Official(step));
            settings.Click += (_, _) =>
            {
                try { environment.OpenSettings(this, step); }
                catch (Exception exception) { MessageBox.Show(this, StudioUserText.Reason(exception), Title); }
                Refresh();
            };
            actions.Children.Add(official);
            actions.Children.Add(settings);
            card.Children.Add(actions);
            cards.Children.Add(new Border
            {
                Child = card, Padding = new(14), Margin = new(0, 0, 0, 10), CornerRadius = new(8),
                Background = Brushes.White, BorderThickness = new(1),
                BorderBrush = (Brush)new BrushConverter().ConvertFromString(requirement.Required && !state.Configured ? "#E2B661" : "#DCE2F0")!
            });
        }
    }

    private void Open(string url)
    {
        try { environment.OpenOfficial(url); }
        catch (Exception exception) { MessageBox.Show(this, StudioUserText.Reason(exception), Title); }
    }

    private static TextBlock Text(string value, double size, string color, bool bold = false) => new()
    {
        Text = value, FontSize = size, TextWrapping = TextWrapping.Wrap, Margin = new(0, 3, 0, 0),
        Foreground = (Brush)new BrushConverter().ConvertFromString(color)!, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal
    };
}
