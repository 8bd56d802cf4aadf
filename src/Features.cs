/*
 * Holds the checklist that walks a user through a chosen production plan, and the inputs for AI
 * drama commentary. DocumentGuide maps each plan profile to fixed requirement rows. It works out
 * each row's status from the plan's skipped stages and per-row states, and prints a review grouped
 * by stage. ApplyProfile resets a plan's defaults when the profile changes. DramaCommentaryOptions
 * checks a commentary request against the composition document. DramaUnderstanding passes
 * prompt-and-image analysis to the Tornerex client and turns a missing-model error into a message
 * for the user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal static class DocumentGuide
{
    /// <summary>
    /// These profile ids are the keys matched by Requirements rows, BeginnerPlan.Profile and the
    /// checks in ApplyProfile. No row belongs to "custom", so Review prints nothing for it.
    /// </summary>
    internal static readonly DocumentProfile[] Profiles = new DocumentProfile[] { new("custom", "自由制作"), new("guide", "完整创作方案"), new("matrix", "独立多版本方案"), new("remix", "重组剪辑方案"), new("drama", "短剧精细处理方案") };
    /// <summary>
    /// Each row holds, in order: a numeric Id, its profile id, a stage id, a title, instructions,
    /// the feature names it points to, and a last value that is empty or one of Creative, Crop,
    /// Captions, Voice, Cover or Retranscode. Ids run from 1 to 80 with no gaps, and each row
    /// belongs to one profile: matrix 1–21, remix 22–37, drama 38–56, guide 57–80. State looks rows
    /// up by Id, so a new row needs a fresh Id. A stage value that matches no BeginnerStages id is
    /// never printed by Review.
    /// </summary>
    internal static readonly DocumentRequirement[] Requirements = new DocumentRequirement[]
    {
        new(1, "matrix", "source", "素材来源核对", "请自行确认素材来源与可使用范围，本软件不要求登记或上传证明。", [], ""),
        new(2, "matrix", "source", "每条版本独立工程并保留创作材料", "制作独立版本后，分别打包项目、配音文案、封面与授权证明，确认每份都能打开。", ["项目打包", "独立多版"], ""),
        new(3, "matrix", "voice", "四类叙事模板轮换与不同观点切入", "按结果、痛点、结论、细节四种切入点规划版本，逐版检查观点与叙事次序。", ["语义改编", "独立多版"], ""),
        new(4, "matrix", "voice", "脚本完全重写，不只替换少数字词", "先写自己的观点和可核对的补充资料，再重新组织整段脚本。文字变化比例不能代替逐句核对。", ["语义改编"], ""),
        new(5, "matrix", "visual", "30／45／60秒版本与不同保留片段", "在精彩片段中选素材，再按需要制作30、45、60秒作品。分别检查保留镜头，不能只裁短相同片尾。", ["精彩片段", "轨道编辑"], ""),
        new(6, "matrix", "visual", "每条至少三种画面改造组合", "至少组合三类处理，例如构图、动态批注、原创画中画、调色和转场。完成后完整观看。", ["动画转场", "画面调色", "轨道编辑"], ""),
        new(7, "matrix", "visual", "动态推拉、摇移与局部裁剪", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["动画转场", "基础裁剪"], ""),
        new(8, "matrix", "visual", "原创画中画与15%至30%透明度", "加入自己制作的画面作为上层轨道，在片段设置中调整位置和透明度到15%至30%，确认不遮挡人物。", ["轨道编辑"], ""),
        new(9, "matrix", "visual", "原创画面占比至少30%", "在画面改编中选择至少30%的新内容，检查新增片段是否表达自己的观点。占比不能代替内容核对。", ["画面改编"], "Creative"),
        new(10, "matrix", "visual", "浮动文字、图形与动态蒙版", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["关键词批注", "轨道编辑"], ""),
        new(11, "matrix", "visual", "不同版本采用不同调色", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["画面调色"], ""),
        new(12, "matrix", "visual", "溶解、擦除、蒙版转场轮换", "逐个检查镜头之间的过渡。软件中没有的特定过渡样式，需要自己准备相应过渡画面后加入轨道。", ["动画转场"], ""),
        new(13, "matrix", "output", "各版本分辨率、帧率、码率、编码不同", "分别保存输出选择并核对成品。软件提供的可选格式以界面为准，缺少的格式不能记为已完成。", ["批量版本", "重新转码"], ""),
        new(14, "matrix", "voice", "每条独立配音及音色、语速、混响调整", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["替换配音", "多角色配音"], ""),
        new(15, "matrix", "voice", "每个版本完全更换不同背景音乐", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["智能音乐"], ""),
        new(16, "matrix", "voice", "添加音效、降噪及音量调整", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["人声净化", "替换配音"], ""),
        new(17, "matrix", "captions", "用新脚本重做字幕，每版样式与文字不同", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["字幕编辑"], "Captions"),
        new(18, "matrix", "packaging", "每版独立封面、标题、简介和标签", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["修改封面", "发布素材包"], ""),
        new(19, "matrix", "output", "发布前检查叙事、原声、跨版本结构和版权", "观看每条成品并与原片、其他版本对比，核对叙事、声音、画面、授权证明。", ["成品检查", "前后对比"], ""),
        new(20, "matrix", "output", "账号分组、设备安排、至少4小时错峰及播放监控", "请在使用的平台安排账号与设备、至少4小时间隔及发布后数据检查。软件不代替平台发布或判断审核结果。", [], ""),
        new(21, "matrix", "source", "原创声明、授权真实性及平台审核结果", "自行确认素材授权真实、原创声明准确及平台规则。使用前请自行核对，最终结果以平台审核为准。", [], ""),
        new(22, "remix", "output", "一份素材生成独立结构、音轨、文案的多个版本", "使用独立多版，为每版重新安排镜头、叙事和配音；生成后分别观看，并保留每版的项目。", ["独立多版"], ""),
        new(23, "remix", "visual", "拆成10至30个碎片且打散原时序", "先分镜，再在轨道中整理10至30个片段、调整次序并补充衔接。短素材不足时先补充素材，勿强行切碎。", ["镜头分段", "轨道编辑"], ""),
        new(24, "remix", "visual", "原片开头结尾各删除3秒", "在基础裁剪中确认片头片尾各3秒；过短素材请先换素材或明确跳过。", ["基础裁剪"], "Crop"),
        new(25, "remix", "output", "45／52／58／63秒等不同成品时长", "按45、52、58、63秒分别安排镜头与新口播。独立多版适用于等间隔时长，不等间隔版本请分别制作。", ["独立多版", "精彩片段"], ""),
        new(26, "remix", "visual", "上下左右裁掉5%边缘", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["基础裁剪", "轨道编辑"], ""),
        new(27, "remix", "visual", "结尾或中段亮点前置，不同切入点与原创过渡", "选择结尾或中段亮点作为开头，补上自己的引入与过渡，检查剧情连贯。", ["语义改编", "轨道编辑"], ""),
        new(28, "remix", "visual", "全程每3至5秒变化构图", "用动画转场安排构图变化，逐段播放核对每3至5秒是否有变化；长片段可先分段。", ["动画转场"], ""),
        new(29, "remix", "visual", "局部模糊、遮罩与渐变蒙版", "选择需要弱化的局部区域或加入自己的图层，预览边缘。没有对应样式时请自行准备图层，不要直接记为完成。", ["画面修复", "轨道编辑"], ""),
        new(30, "remix", "visual", "原创画中画替换率至少30%", "使用自己制作的画面，检查在成品中实际出现的时长至少占30%；不能按图层数量估算。", ["画面改编", "轨道编辑"], "Creative"),
        new(31, "remix", "visual", "移动贴纸、浮动文字、动态特效", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["关键词批注", "动画转场"], ""),
        new(32, "remix", "visual", "色温、饱和度、对比度、锐化微调", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["画面调色"], ""),
        new(33, "remix", "voice", "完全更换全部原配乐", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["智能音乐", "替换配音"], ""),
        new(34, "remix", "voice", "长句拆分、语序重组与字幕重写", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["替换配音", "字幕编辑"], ""),
        new(35, "remix", "visual", "部分片段加速、部分片段减速", "分段选择后分别加速和减速，核对口型、转场及整体时长。处理会同步调整所选时间段的画面和声音。", ["节奏音调"], ""),
        new(36, "remix", "output", "逐版时长、文件大小、封面与全套发布文字不同", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["独立多版", "发布素材包"], ""),
        new(37, "remix", "output", "15至30分钟错峰及同源素材每天最多8条", "请自行安排15至30分钟的发布间隔，记录同一来源当天发布数；达到8条时停止继续安排。", [], ""),
        new(38, "drama", "visual", "剪掉开头2秒、结尾3秒", "在轨道中精确裁掉开头2秒与结尾3秒，查看剩余内容是否连贯。过短素材不要强行处理。", ["基础裁剪", "轨道编辑"], ""),
        new(39, "drama", "visual", "前置1至2个高能片段，跨集插入1至2个过渡镜头", "加入1至2个亮点和1至2个有权使用的跨集过渡镜头，确保过渡不改变剧情事实。", ["精彩片段", "轨道编辑"], ""),
        new(40, "drama", "output", "各版本时长差3至8秒", "设置独立多版的时长差为3至8秒，生成后检查实际成品时长。", ["独立多版"], ""),
        new(41, "drama", "visual", "全片0.97倍或1.03倍", "在节奏音调中选择0.97倍或1.03倍。保持音调不变时选择0半音，先试听。", ["节奏音调"], ""),
        new(42, "drama", "visual", "100%到105%再回100%，每4秒循环", "把画面按4秒分段，安排从100%放大到105%再回到100%的动画，播放确认循环自然。", ["动画转场"], ""),
        new(43, "drama", "visual", "位置偏移2%至3%、裁边3%至5%并铺满", "在片段设置中调整位置、缩放与裁边，使用铺满画面并确认人物没有被挡住。", ["轨道编辑", "基础裁剪"], ""),
        new(44, "drama", "visual", "指定调色数值、锐化且每版不同", "按手册核对对比度+5、饱和度+3、色温约正负10与轻微锐化。界面量表不同不能直接照抄数字，需看实际效果。", ["画面调色"], ""),
        new(45, "drama", "visual", "10%至15%动态薄图层与不同宽度上下边栏", "加入动态薄图层，透明度10%至15%；分别设置上下栏宽度并检查主体无遮挡。", ["轨道编辑"], ""),
        new(46, "drama", "voice", "原音量精确调整正负2分贝", "在片段设置中调整音量，约增至126%对应提高2分贝、约降至79%对应降低2分贝；试听确认没有爆音。", ["轨道编辑"], ""),
        new(47, "drama", "voice", "原音调正负1半音且不改速度", "在节奏音调中保持速度1倍，选择升高或降低1半音，试听检查人声自然。", ["节奏音调"], ""),
        new(48, "drama", "voice", "轻微降噪、低混响", "先轻微降噪，再少量增加混响。试听弱音、尾音与背景音乐，避免人声发闷。", ["人声净化", "替换配音"], ""),
        new(49, "drama", "voice", "每版不同低音量BGM与冲突点1至2个音效", "各版本选择不同且有权使用的音乐，并在冲突点加入1至2个适量音效，确保对白清晰。", ["智能音乐", "替换配音"], ""),
        new(50, "drama", "captions", "覆盖或清除全部旧硬字幕", "框选原字幕，先预览清除效果再处理整段；逐段检查是否漏字、误伤人物或残留阴影。", ["硬字幕清除"], ""),
        new(51, "drama", "captions", "每版字幕样式、位置、动画和断句都不同", "重新断句并选择自己的字体、位置和出现方式，各版逐项对比；完成后校对文字与人声。", ["字幕编辑"], "Captions"),
        new(52, "drama", "output", "25／29.97／30帧、6／8／10Mbps及分辨率逐版变化", "打开对应功能，按本项要求逐一调整；完成后观看和试听成品，确认效果再标记为已核对。", ["批量版本", "重新转码"], ""),
        new(53, "drama", "output", "另存新的成品文件", "重新转码另存成品，保留原素材与项目。核对成品能完整播放。", ["重新转码"], ""),
        new(54, "drama", "visual", "每10秒插入1帧黑场", "在节奏音调中启用每10秒插入一帧黑场。插帧会略微延长时长，完成后检查声音衔接。", ["节奏音调"], ""),
        new(55, "drama", "packaging", "不超过5%角落水印且每账号不同", "加入自己的账号标识，选择角落位置并核对水印面积不超过5%；按各账号替换文字或图片。", ["添加水印"], ""),
        new(56, "drama", "visual", "首尾各1秒自制动态片头片尾", "准备自己的动态片头、片尾，分别裁成1秒并放到轨道两端，检查前后衔接。", ["轨道编辑", "动画转场"], ""),
        new(57, "guide", "output", "转码至少改变两项且分辨率必须改变", "打开重新转码，确认分辨率已改变，并至少再改变帧率或画质中的一项。", ["重新转码"], "Retranscode"),
        new(58, "guide", "visual", "首尾各至少3秒，每分钟裁掉1至2秒", "在基础裁剪中设置首尾各至少3秒、每分钟裁掉1至2秒，预览确认没有删去重要内容。", ["基础裁剪"], "Crop"),
        new(59, "guide", "visual", "左右30至50像素、特殊比例、上下10至20像素栏", "在画面改编中设置左右30至50像素、8.5:16或9.5:16画幅、上下栏10至20像素，检查主体。", ["画面改编"], "Creative"),
        new(60, "guide", "visual", "视频1.05至1.1倍，每20至30秒删帧或插定格", "设置1.05至1.1倍速度与每20至30秒调整一帧。检查人声、动作和批注的衔接。", ["画面改编"], "Creative"),
        new(61, "guide", "visual", "每分钟至少两次动态批注，每次2至3秒", "每分钟至少加入两次相关动态批注，每次2至3秒，变换位置并避免遮挡人物。", ["关键词批注", "画面改编"], "Creative"),
        new(62, "guide", "visual", "数据图示、观点总结和指定水印区域处理", "补充与观点相关的图示或总结。仅在有权编辑时处理指定区域，核对真实内容不被改变。", ["补充素材", "轨道编辑"], ""),
        new(63, "guide", "visual", "独立原创画面至少30%，开头3秒与结尾3至5秒", "生成新内容后，核对独立原创画面至少30%、开场至少3秒、结尾3至5秒。所选完整方案采用更高的70%目标。", ["画面改编"], "Creative"),
        new(64, "guide", "visual", "每个叙事段落后插入1至2秒观点总结", "检查每个叙事段落后是否有1至2秒自己的总结；固定间隔总结不能代替按段落核对。", ["语义改编", "画面改编"], "Creative"),
        new(65, "guide", "voice", "主音轨全部换成新配音", "选择声音或克隆已获授权的声音，替换全部原旁白；完成后试听确认没有残留人声。", ["替换配音"], "Voice"),
        new(66, "guide", "voice", "语速差超过10%，文案至少改30%", "开启文案修改检查并调整语速。软件的文字比例只是参考，逐句核对表达、语序和语气。", ["替换配音"], "Voice"),
        new(67, "guide", "voice", "引用每段不超过10秒并显示引用标注", "仅在需要且有权引用时保留原声，每段不超过10秒，并在对应画面加上“公开素材引用”。", ["替换配音"], ""),
        new(68, "guide", "voice", "人声80%、音乐15%、音效5%，音乐低15至20分贝", "在高级声音设置中分别调整人声、音乐、音效。比例仅供起点，试听确保音乐比人声低15至20分贝。", ["替换配音", "智能音乐"], "Voice"),
        new(69, "guide", "voice", "选新音乐且不能同款、热榜或无授权", "选择有授权的新音乐，避免沿用原片同款。热榜状态和授权使用范围需自行确认。", ["智能音乐"], ""),
        new(70, "guide", "voice", "停顿改为0.3或0.7秒，配音轻微降噪混响", "在自定义配音中把句间停顿调整为0.3或0.7秒，再轻微降噪与混响，逐句试听。", ["替换配音"], "Voice"),
        new(71, "guide", "voice", "结果前置、三条逻辑、回顾起因、自己的结论", "在语义改编中用结果引入，展开三条逻辑、回顾起因，最后给出自己的结论。先检查文案再生成。", ["语义改编"], ""),
        new(72, "guide", "voice", "删减至少10%，补充至少20%新内容", "补充可核对资料或自己的推论，删去冗余。核对删减至少10%、新增至少20%，不得编造事实。", ["语义改编"], ""),
        new(73, "guide", "packaging", "封面全新且标题、字体、配色不重复", "使用自己拍摄或重新制作的封面，改写标题，更换字体与配色；不使用原片截图直接充当新封面。", ["修改封面"], "Cover"),
        new(74, "guide", "packaging", "全新简介、3至5个标签及不同标签组合", "填写内容依据，生成并编辑简介、3至5个话题和首评；多个版本检查标题、简介和话题组合是否不同。", ["发布素材包"], ""),
        new(75, "guide", "output", "导出文件与源文件不同，遇重复上传停止", "检查输出与源文件不同且可完整播放。平台提示重复上传时，请停止并查看平台原因，文件变化不保证审核结果。", ["成品检查"], ""),
        new(76, "guide", "output", "跨平台绑定自己的账号", "请到各平台绑定自己的账号，核对授权与发布身份。软件不能替代平台账号操作。", [], ""),
        new(77, "guide", "visual", "整部剧导入，按目标成品时长自动选高光混剪", "导入可处理的片段并用精彩片段筛选，再按目标时长编排。长剧应分批处理；自动结果需检查前因后果，不能认定已理解整部剧情。", ["精彩片段", "智能编排"], ""),
        new(78, "guide", "visual", "根据题材剧情生成7秒动物或特效片头并衔接", "在画面改编中选择7秒片头和动物或特效开场，先核对剧情依据，再检查片头是否自然引出正片。", ["画面改编"], "Creative"),
        new(79, "guide", "output", "按清单采用较高清晰度", "打开重新转码并选择较高清晰度。完整创作方案默认采用较高画质，成品仍需查看清晰度与文件大小。", ["重新转码"], "Retranscode"),
        new(80, "guide", "visual", "末尾清单要求原创内容至少70%", "画面改编选择70%新内容目标，并检查新增片段是独立内容。所选方案会按这个目标制作，跳过画面改编则不再自动保证占比。", ["画面改编"], "Creative")
    };
    /// <summary>
    /// Filters by exact profile id and keeps array order. For "custom" or an unknown id the
    /// sequence is empty.
    /// </summary>
    internal static IEnumerable<DocumentRequirement> For(BeginnerPlan plan) => Requirements.Where(r => r.Profile == plan.Profile);
    /// <summary>
    /// A skipped stage wins over any per-row state. With Skipped holding "voice" and
    /// RequirementStates[4] set to "confirmed", row 4 still reads 已跳过整步. A missing Id, or any value
    /// other than "confirmed" or "skipped", falls to the pending label.
    /// </summary>
    internal static string State(BeginnerPlan plan, DocumentRequirement item) => plan.Skipped.Contains(item.Stage) ? "已跳过整步" : plan.RequirementStates.GetValueOrDefault(item.Id) switch { "confirmed" => "用户已核对", "skipped" => "已跳过此项", _ => "待处理 / 待核对" };
    internal static string Review(BeginnerPlan plan)
    {
        // A custom plan has no checklist, so the caller gets an empty string instead of a header
        // over empty stages.
        if (plan.Profile == "custom") return "";
        // An unknown profile id still gets a record, labelled with the fallback name.
        var text = new StringBuilder("制作向导核对记录\n方案：" + (Profiles.FirstOrDefault(p => p.Id == plan.Profile)?.Name ?? "未知方案") + "\n");
        text.AppendLine("本记录区分用户核对、跳过和待处理。打开功能或勾选自动制作不代表已经达标；作品生成后仍需观看和试听。\n");
        // Goes through stages in BeginnerStages.All order, not row order, so rows come out grouped
        // by stage. A stage with no rows for this profile still prints its name and a blank line.
        foreach (var stage in BeginnerStages.All)
        {
            text.AppendLine(stage.Name);
            foreach (var item in For(plan).Where(r => r.Stage == stage.Id)) text.AppendLine($"[{State(plan, item)}] {item.Title}");
            text.AppendLine();
        }
        text.AppendLine("不同方案要求可能不同，以所选方案为准。素材授权、事实准确、平台规则与最终审核结果需自行确认。");
        return text.ToString();
    }
    /// <summary>
    /// The id is checked before anything is written, so an invalid profile throws and leaves the
    /// plan as it was. Switching profiles clears the skipped stages and requirement positions, then
    /// sets every step flag from the profile. For example, custom turns Scenes and Creative off,
    /// and remix turns Scenes on but leaves Creative off.
    /// </summary>
    internal static void ApplyProfile(BeginnerPlan plan, string profile)
    {
        if (!Profiles.Any(item => item.Id == profile)) throw new IOException("请选择有效的制作方案。");
        plan.Profile = profile;
        plan.Skipped.Clear();
        plan.RequirementPositions.Clear();
        plan.Crop = false;
        plan.Scenes = profile != "custom";
        plan.Creative = profile is "guide" or "matrix";
        plan.Captions = true;
        plan.Cover = true;
        plan.Retranscode = profile == "guide";
        // The guide profile gets 0.7 and every other profile gets 0.3. Intro length and intro
        // style follow the same guide/other split.
        plan.OriginalTarget = profile == "guide" ? 0.7 : .3;
        plan.IntroSeconds = profile == "guide" ? 7 : 3;
        plan.IntroStyle = profile == "guide" ? "动物开场" : "自然引入";
        plan.HighQuality = profile == "guide";
        // A blank viewpoint is the only one replaced, so text the user already typed survives a
        // profile change.
        if (string.IsNullOrWhiteSpace(plan.Viewpoint)) plan.Viewpoint = "补充可核对的细节与自己的观点";
    }
}

/// <summary>
/// Request for one commentary run: the clip and its time range in seconds, the target length,
/// style, canvas ratio and analysis model. Validate checks these against a composition document.
/// </summary>
internal sealed class DramaCommentaryOptions
{
    public Guid ClipId { get; set; }
    public double Start { get; set; }
    public double End { get; set; }
    public double TargetSeconds { get; set; } = 60;
    public string Style { get; set; } = "悬念解说";
    public string Ratio { get; set; } = "source";
    public bool Music { get; set; } = true;
    public bool Cover { get; set; } = true;
    public DubbingOptions Voice { get; set; } = new();
    public string Model { get; set; } = "qwen3.5-plus";
    public string ResultFolder { get; set; } = "";
    /// <summary>
    /// Throws IOException with a message for the user at the first check that fails. The document,
    /// project and voice settings are checked before the clip and range, so their errors show
    /// first.
    /// </summary>
    internal void Validate(CompositionDocument document)
    {
        document.Validate(); document.Project.Validate(false);
        Voice.Validate();
        // SingleOrDefault also throws if two clips share the id. A missing clip is reported as no
        // video selected.
        var clip = document.Project.Clips.SingleOrDefault(c => c.Id == ClipId) ?? throw new IOException("请选择要解说的视频。");
        // The range is in seconds inside the clip's own Start..End, with 0.001 s of slack at the
        // end for rounding. IsFinite comes first because NaN fails every comparison and would slip
        // past the range checks. Example: clip 0–10 with Start 2 and End 4 has length 2 and is
        // rejected, while Start 2 and End 10.0005 passes. Reversed clips and non-video media are
        // refused outright.
        if (clip.Info.Kind != MediaKind.Video || clip.Reversed || !double.IsFinite(Start) || !double.IsFinite(End) || Start < clip.Start || End > clip.End + .001 || End - Start is < 3 or > 7200) throw new IOException("请选择3秒至2小时的正常播放视频范围；倒放片段请先恢复正常播放。");
        // The target length must be 5 to 180 seconds, the style one of the three fixed labels, the
        // ratio a value in CanvasRatios, and the model one the catalog marks for analysis. A model
        // that Resolve cannot find gives null and is rejected too.
        if (!double.IsFinite(TargetSeconds) || TargetSeconds is < 5 or > 180 || Style is not ("悬念解说" or "客观讲述" or "轻松点评") || !CanvasRatios.Values.Contains(Ratio) || TornerexCatalog.Resolve(Model)?.Purpose != "analysis") throw new IOException("请重新选择解说风格、时长和画面比例。");
    }
}

/// <summary>
/// Sends each analysis request straight to the Tornerex service behind the IDramaUnderstanding
/// interface.
/// </summary>
internal sealed class DramaUnderstanding : IDramaUnderstanding
{
    public async Task<T> AnalyzeAsync<T>(string model, string prompt, IReadOnlyList<string> images, CancellationToken token)
    {
        // A new client is built on every call from the stored Tornerex key. Only an
        // HttpRequestException whose message contains model_not_found, in any letter case, is
        // rewrapped as IOException, with the original kept as the inner exception. Cancellation
        // and all other failures pass through unchanged.
        try { return await new TornerexClient(AiAccountSetup.Key(AiService.Tornerex, default), null, null).AnalyzeAsync<T>(model, prompt, images, token, true); }
        catch (HttpRequestException ex) when (ex.Message.Contains("model_not_found", StringComparison.OrdinalIgnoreCase)) { throw new IOException("当前剧情解读方式暂不可用，请换一种解读方式后继续。已识别的对白保留。", ex); }
    }
}
