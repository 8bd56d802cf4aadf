/*
 * Describes the workflow pages: a table of shortcuts, each with a display name, a short
 * description and drawing path data for its symbol. Name reads the display name from that table,
 * except for Overview, which has a fixed name of its own. Help returns longer guidance text for
 * each entry and falls back to a general text for any entry without its own case.
 */
namespace VideoWorkbench;

internal sealed record WorkflowShortcut(WorkflowEntry Entry, string Name, string Description, string Symbol);

internal static class WorkflowEntries
{
    /// <summary>
    /// Name uses Single on this table, so each entry other than Overview must appear exactly once.
    /// </summary>
    internal static readonly WorkflowShortcut[] Shortcuts =
    [
        new(WorkflowEntry.Captions, "字幕编辑", "识别、导入、编辑字幕，设置样式和校对词时间；可按台词剪视频。", "M29,33 L99,33 L99,91 L29,91 Z M39,52 L60,52 M70,52 L89,52 M39,70 L76,70"),
        new(WorkflowEntry.Shots, "镜头分段", "本机检测镜头切换，分成可编辑片段，设置画面动效。", "M27,35 L53,35 L53,92 L27,92 Z M75,35 L101,35 L101,92 L75,92 Z M64,26 L64,102"),
        new(WorkflowEntry.Keyword, "关键词批注", "观点卡、高亮条和箭头按字幕关键词出现，并随剪辑移动。", "M29,32 L99,32 L99,82 L65,82 L47,100 L47,82 L29,82 Z M44,49 L83,49 M44,65 L70,65"),
        new(WorkflowEntry.Overlay, "补充素材", "添加视频、图片或音效，支持按字幕关键词跟随。", "M29,29 L85,29 L85,85 L29,85 Z M42,67 L54,53 L67,65 L77,52 M63,95 L99,95 M81,77 L81,113"),
        new(WorkflowEntry.Translation, "字幕翻译", "选择典名模型翻译字幕，随后可用译文替换配音。", "M26,36 L70,36 M48,26 L48,36 M37,44 C39,63 52,72 72,77 M64,36 C60,60 43,73 25,80 M76,101 L93,57 L111,101 M82,87 L105,87"),
        new(WorkflowEntry.Templates, "编排模板", "保存或载入字幕样式、画幅、动效和镜头检测参数。", "M31,27 L70,27 L96,53 L96,101 L31,101 Z M70,27 L70,53 L96,53 M43,68 L83,68 M43,84 L72,84"),
        new(WorkflowEntry.Batch, "批量版本", "每个新开头生成独立成品，支持暂停、恢复和校验。", "M41,39 L100,39 L100,98 L41,98 Z M28,86 L28,27 L87,27 M53,57 L88,57 M53,75 L77,75"),
        new(WorkflowEntry.Story, "AI编排建议", "典名分析少量画面与字幕，生成新开头和补充画面建议。", "M29,35 L91,35 L91,97 L29,97 Z M43,54 L76,54 M43,72 L67,72 M96,19 L96,41 M85,30 L107,30")
    ];
    internal static string Name(WorkflowEntry entry)
    {
        // Overview is handled first because it has no row in Shortcuts. Any other entry missing
        // from the table, or listed twice, makes Single throw InvalidOperationException.
        return entry == WorkflowEntry.Overview ? "智能编排" : Shortcuts.Single(s => s.Entry == entry).Name;
    }

    internal static string Help(WorkflowEntry entry)
    {
        // Every entry without an arm, including Overview, gets the last text, which describes the
        // workbench as a whole.
        return entry switch
        {
            WorkflowEntry.Captions => "识别或导入字幕，逐句修改文字、时间和样式；也可按台词剪视频。检查预览后应用到轨道，字幕随片段移动并参与导出。精确字词时间可在“精确对齐”中生成。",
            WorkflowEntry.Shots => "检测视频中的镜头切换，将长片段分成可独立编辑的镜头。调整检测灵敏度、查看分段结果并设置画面动效，确认后应用到轨道。",
            WorkflowEntry.Keyword => "按字幕关键词添加观点卡、高亮条或箭头。设置文字、出现位置和时长，核对对应台词后应用；批注会跟随字幕和剪辑位置变化。",
            WorkflowEntry.Overlay => "添加补充视频、图片或音频，设置出现时间、时长和大小。可以绑定字幕关键词，让补充素材随对应内容移动；应用后在多轨道中继续编辑。",
            WorkflowEntry.Translation => "选择典名模型及目标语言，翻译当前字幕并逐句校对。确认后可应用译文字幕或用译文替换配音；翻译会调用所选 AI 模型。",
            WorkflowEntry.Templates => "保存或载入字幕样式、画幅、动效和镜头检测参数，方便复用制作方式。载入模板保留当前素材与字幕正文，检查效果后应用到项目。",
            WorkflowEntry.Batch => "输入多个新开头，为同一项目生成不同版本。先检查各版本的编排与输出参数，再批量导出；处理中可暂停并恢复已保存的任务。",
            WorkflowEntry.Story => "让典名根据少量抽样画面和现有字幕，提出新开头及补充画面建议。填写内容要点、选择模型后分析，核对建议再采用；建议不会自动当作已验证事实。",
            _ => "集中处理镜头分段、字幕、动态批注、补充素材、模板和批量版本。选择相应页面设置并预览，确认后应用到时间轴；AI 识别和生成沿用已配置的典名及 MiniMax。"
        };
    }
}
