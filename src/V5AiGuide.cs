/*
 * Holds setup help links and returns step-by-step setup text for each AI service. Open passes a
 * link to the shell, and Show opens the setup assistant as a modal dialog. The two records
 * describe whether a setup step is required and the local configuration state.
 */
namespace VideoWorkbench;

/// <summary>E2：独立 V5 的AI服务开通说明。</summary>
internal static class V5AiGuide
{
    internal const string WebUrl = "https://guide.example/assets/ai-guide.html";
    internal const string MediaKitConsole = "https://docs.volcengine.com/docs/Intelligentprocessing/Subtitleerasure?lang=zh";
    internal const string MediaKitHelp = "https://docs.volcengine.com/docs/Intelligentprocessing/Subtitleerasure?lang=zh";
    internal const string MusicHelp = "https://docs.volcengine.com/docs/Audiovideounderstandingandprocessing/Generatepuremusic?lang=zh";
    internal const string SpeechQuickStart = "https://docs.volcengine.com/docs/DoubaoVoice/QuickStartNewConsole?lang=zh";
    internal const string SpeechKeys = "https://console.volcengine.com/speech/new/setting/apikeys?projectName=default";
    internal const string SpeechTtsHelp = "https://docs.volcengine.com/docs/DoubaoVoice/unidirectional-streaming-text-to-speech-http?lang=zh";
    internal const string SpeechAsrHelp = "https://docs.volcengine.com/docs/DoubaoVoice/task-submission-http-1?lang=zh";

    internal static string Steps(AiService service)
    {
        // Subtracting 1 and casting to uint makes this true only for the numeric values 1 and 2. A
        // value of 0 wraps to the largest uint, and 3 gives 2, so both fail.
        if ((uint)((int)service - 1) <= 1u) return "当前混剪统一使用火山服务。请在“火山 AI 服务”配置方舟、豆包语音、配乐及所需的 MediaKit；已保存的历史成功结果会保留。";
        if (service == AiService.MediaKit) return "① 进入火山AI MediaKit，按需开通精细化字幕擦除、画质增强（极速版）并核对计费。\n② 在MediaKit的API Key管理中创建专用Key。\n③ 粘贴后保存。此Key与方舟Ark Key、音乐AK/SK不同；擦字幕和云端画质修复可各自关闭。极速修复1080p30基准0.4元/分钟，只处理少量较弱片段；实际费用以火山账单为准。";
        if (service == AiService.VolcArk) return "① 登录火山方舟，开通豆包 Seed 2.1 Pro 模型并核对用量计费。\n② 在方舟 API Key 管理中创建 Key。\n③ 打开软件“火山 AI 服务”，填入方舟 Key 后保存。用途：高光选段、剧情衔接、短解说文案与所选画面建议；不使用这把 Key 合成语音。";
        // Any service not matched above gets this general text.
        return "请按所选功能开通对应火山服务；方舟、豆包语音、AI音乐和MediaKit的凭据不能互换。";
    }

    /// <summary>
    /// UseShellExecute makes the system's default handler open the link instead of starting it as a
    /// program.
    /// </summary>
    internal static void Open(string url) => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });

    /// <summary>
    /// Throws on a null owner. ShowDialog blocks until the assistant is closed.
    /// </summary>
    internal static void Show(System.Windows.Window owner, V4AutoMixOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // V5 直接提供可执行说明与验证入口；不转入共享 v4 页面。
        new V5AiSetupAssistant(owner, options).ShowDialog();
    }
}

/// <summary>V5 AI 安装教练判断某一步是否属于当前会发出的媒体操作。</summary>
internal sealed record V5AiSetupRequirement(V5AiSetupStep Step, string Title, bool Required, string Reason);

/// <summary>不上传密钥、不签名、不发出账单请求的本地配置状态。</summary>
internal sealed record V5AiSetupLocalState(bool Configured, string Title, string Detail);
