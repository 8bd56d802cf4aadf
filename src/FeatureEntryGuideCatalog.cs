/*
 * Holds a fixed, in-memory catalog of help guides for the workbench's feature entries, and looks a
 * guide up by its entry key. The guides are built once as a read-only list. A dictionary keyed by
 * each guide's entry string is then built from that same list, so every listed guide can be found
 * by key and every key leads to a listed guide. For checks the key, reads the dictionary, and
 * turns a miss into an exception instead of returning null. Both collections are static and
 * nothing here changes them after type initialization. The only order that matters is the textual
 * order of the two static initializers.
 */
namespace VideoWorkbench;

/// <summary>
/// The class has no instance state. Its data lives in two static members whose initializers run
/// when the class is first used. If either initializer throws, for example on a duplicate entry
/// key, the class becomes unusable: that first access and every later one throw
/// TypeInitializationException, not the original error.
/// </summary>
internal static class FeatureEntryGuideCatalog
{
    /// <summary>
    /// The match on the key is exact and case-sensitive because the dictionary uses ordinal
    /// comparison. "dramamix" finds the short-drama mix guide. "DramaMix" or " dramamix" (with a
    /// leading space) passes the argument check but misses the lookup and throws. A successful call
    /// never returns null. Any caller that asks for guidance on a key not in Entries gets an
    /// exception, so a new feature entry needs a matching catalog item before it is looked up here.
    /// </summary>
    internal static EntryGuide For(string entry)
    {
        // A null key throws ArgumentNullException. An empty or all-whitespace key such as "   "
        // throws ArgumentException. Both happen before any lookup, so the out-of-range branch
        // below only sees keys that contain a visible character. The check does not trim, so
        // padded keys reach the lookup unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(entry);

        // TryGetValue is used instead of the indexer. A missing key therefore surfaces as
        // ArgumentOutOfRangeException, which names the parameter and carries the rejected value,
        // instead of the dictionary's KeyNotFoundException.
        if (!ByEntry.TryGetValue(entry, out var guide))
        {
            // The message is Chinese, like the rest of the catalog's text, and says no feature
            // description is configured for this entry. The rejected key is passed as the actual
            // value, so it appears in the exception text when it is logged or shown.
            throw new ArgumentOutOfRangeException(nameof(entry), entry, "未配置这个入口的功能说明。");
        }

        // The result is whatever the dictionary stored for this key, taken from the matching item
        // in Entries.
        return guide;
    }

    /// <summary>
    /// Ten guides, in this order: dramamix, smartmix, effects, videomix, categorymix, soundpack,
    /// character, angle, drama, editor. Each guide passes these values positionally: its entry key,
    /// a display title, a summary, who it suits and what to prepare. Then come five or six
    /// capabilities (name and text), six ordered steps (title and instruction) and three or four
    /// cautionary notes. VideoFilename is passed by name and, in every item, equals the key plus
    /// ".mp4". Array.AsReadOnly wraps the array built by the collection expression, so callers
    /// cannot add, remove or replace items through Entries.
    /// </summary>
    internal static IReadOnlyList<EntryGuide> Entries { get; } = Array.AsReadOnly<EntryGuide>(
    [
        new EntryGuide(
            "dramamix",
            "短剧混剪",
            "把同一部短剧的多集素材整理成剧情精剪或高光作品。先核对集序和对白，再建立独立方案、回看来源，最后制作保留原画面与对白的成片。",
            "适合已有分集短剧，希望整理剧情、筛选高光或制作多个独立版本的创作者。",
            "准备分集视频；已有字幕可一起导入。剧情分析使用典名 AI，首次使用时按提示配置 Token；手动选段可以先整理方案。",
            [
                new EntryGuideCapability("分集与集序管理", "添加视频或目录，逐集核对集号、名称和排列顺序；不参与的集可以跳过，原资料仍保留。"),
                new EntryGuideCapability("对白识别与校对", "识别本集、批量识别或导入字幕，回看原句和准确来源，修改字幕文字；字幕修改不会改变原声音。"),
                new EntryGuideCapability("剧情精剪与高光提取", "选择内容方向、目标时长和方案数量，分析已识别的资料，也可以勾选原句后手动建立方案。"),
                new EntryGuideCapability("逐份独立方案", "每份分别保存片段与来源，可改名、补句、移除、调整次序，逐份检查实际时长和对白衔接。"),
                new EntryGuideCapability("声音与字幕包装", "保留原对白，调整原声音量、背景音乐、画幅和字幕样式；已有方案需主动应用新设置。"),
                new EntryGuideCapability("成片与可编辑输出", "预览当前方案、制作视频、导出剪映草稿，或加入主时间轴继续编辑；每份结果单独保存。"),
            ],
            [
                new EntryGuideStep("添加分集，确认集序", "进入后添加分集视频或文件夹。选中每集核对集号和名称，按实际播放顺序排列，再点击“确认集序”。"),
                new EntryGuideStep("识别对白，回看校对", "选择“识别本集”“批量识别”或“导入字幕”。点选对白回看原片，修正文字，必要时补选相邻对白，避免漏掉前因后果。"),
                new EntryGuideStep("选择方向，分析剧情", "选择剧情精剪或高光提取，填写目标时长、数量和要求，再“分析剧情”。也可勾选对白，点击“新建方案”手动整理。"),
                new EntryGuideStep("逐份检查片段", "选中一个方案核对来源、人物与实际时长。使用“补入选句”“移除片段”和上下移动整理顺序，回看片段后点击“检查方案”。"),
                new EntryGuideStep("设置声音与画幅", "确认原声、音乐、字幕和保存位置。修改来源字幕后，主动“更新字幕”；修改已有方案的输出选择时，主动“应用设置”。"),
                new EntryGuideStep("预览，再制作输出", "点击“预览方案”，核对完整对白和字幕后“开始制作”。需要继续精修可导出草稿或“加入轨道”；临时离开前保存任务，从任务中心恢复。"),
            ],
            [
                "每任务最多 100 集、10000 条识别分段；每集最多 2 小时、1500 条分段。大量素材建议按剧情分批整理。",
                "目标时长是参考，实际时长由选段决定。识别和 AI 分析仍需回看，软件不会把未提供的情节当作已知事实。",
                "暂停会保留成功资料。分析提交状态不明时先“核对提交”或“核对答复”，再决定是否重试，避免重复付费。",
                "重新安排内容有助于创作独立作品，不能据此保证原创认定或任何平台的重复检测结果。",
            ],
            VideoFilename: "dramamix.mp4"),
        new EntryGuide(
            "smartmix",
            "智能混剪",
            "以文案或已有音频为主线，从视频与图片素材中匹配画面。逐段检查镜头、声音和字幕，替换不合适的画面，再输出可继续编辑的作品。",
            "适合先有解说稿、口播文案或配音，再为内容寻找画面的创作者。",
            "准备文案或已有声音，以及视频、图片素材。默认画面分析使用典名 AI；文字配音按所选声音使用典名或 MiniMax，服务设置分别配置。",
            [
                new EntryGuideCapability("文案或已有声音", "可添加多份文案，或切换到已有音频；切换制作方式会保留之前的内容与声音选择。"),
                new EntryGuideCapability("画面语义匹配", "从素材代表帧中分析并排序适合文案的画面，目录关键词也会参与匹配；结果可逐段替换。"),
                new EntryGuideCapability("多版本与复用控制", "为每份内容制作多个版本，选择是否允许同一片段重复；已有避让参考的任务保留确认过的避开范围。"),
                new EntryGuideCapability("配音与声音混合", "选择声音和语速，分别调整素材原声、旁白与背景音乐，也可直接使用已有声音。"),
                new EntryGuideCapability("字幕与镜头校对", "查看成片位置、画面来源和来源起点，双击修改字幕，保存人工检查结果。"),
                new EntryGuideCapability("视频、草稿与时间轴", "检查后生成视频、导出剪映草稿，或把匹配结果加入轨道继续调整。"),
            ],
            [
                new EntryGuideStep("选择内容方式", "添加文案并填入完整文字，或勾选已有声音后添加音频。多份内容分别命名，检查每份的声音选择。"),
                new EntryGuideStep("加入画面素材", "添加视频、图片或目录。删除不适合的素材，检查素材数量，并决定是否允许不同结果重复使用同一段画面。"),
                new EntryGuideStep("设置声音与输出", "选择每份版本数量、画幅、语速、字幕和保存位置。调整原声、旁白、音乐音量，避免多个人声同时抢话。"),
                new EntryGuideStep("匹配画面", "点击“匹配画面”。缺少 AI Token 时按弹窗配置对应服务，保存后继续；处理过程中查看进度，暂停后保留成功内容。"),
                new EntryGuideStep("逐段回看校对", "选择结果，点选镜头查看所选画面。不合适时“替换所选画面”，双击校对字幕，再“保存检查修改”。"),
                new EntryGuideStep("选择输出方式", "检查无误后“生成视频”“导出草稿”或“加入轨道”。离开前“保存任务”，之后从任务中心继续未完成部分。"),
            ],
            [
                "典名分析采用代表帧，最多 96 帧、256 句。匹配排序分不是重复度，不能代替播放整段核对。",
                "可显式选择“使用本机 CPU 继续”，首次需准备 CLIP 组件；已完成声音、字幕与手动镜头会保留。",
                "典名的画面分析、文字模型和 MiniMax 配音使用各自设置。已有音频不需要重新提交文字配音。",
                "提交状态不明时先到对应服务核对，再使用窗口里的恢复或重试操作，避免重复生成和收费。",
            ],
            VideoFilename: "smartmix.mp4"),
        new EntryGuide(
            "effects",
            "效果处理",
            "为一批视频统一设置切分、画面效果、声音和输出版本。先预览一个素材的变化，再批量处理，完成后检查成品或送入时间轴。",
            "适合批量准备素材、统一画面规格，以及制作不同画面处理版本的创作者。",
            "准备本地视频和成品保存位置。基础切分、调色、叠加与转码在本机处理，不需要先配置 AI Token。",
            [
                new EntryGuideCapability("批量素材与切分", "添加视频或整个目录，按所选切分规则准备输出，统一管理本批素材。"),
                new EntryGuideCapability("画面与运动效果", "调整画幅、裁剪、颜色、镜像、旋转及入场变化，先查看实际效果。"),
                new EntryGuideCapability("叠加与水印", "加入画中画、贴画、视频水印，或设置文字和图片水印，分别核对位置、大小及遮挡。"),
                new EntryGuideCapability("声音与多份变化", "选择是否关闭原声、统一音量及加入音乐；多份结果可以采用不同变化。"),
                new EntryGuideCapability("输出规格与封面", "选择封装、画质、保存目录和是否同时保存封面，可按原文件分目录整理。"),
                new EntryGuideCapability("预览与恢复", "预览原片和当前效果，批量完成后查看结果；暂停保留成功文件，可以继续处理未完成部分。"),
            ],
            [
                new EntryGuideStep("添加视频", "点击“添加视频”或“添加目录”。选中素材查看原片，移除不需要的文件，确认素材列表正确。"),
                new EntryGuideStep("设置切分与输出", "按用途选择切分方式、输出数量、画幅、画质和保存目录。保留默认选项也可以先处理一份试试看。"),
                new EntryGuideStep("选择声音与效果", "设置原声、音乐和画面变化，需要叠加或水印时添加自己的图片、视频或文字，并检查位置和范围。"),
                new EntryGuideStep("先看一份预览", "选中素材点击“预览效果”。比较人物构图、字幕遮挡和声音，效果不合适时返回修改，再“检查方案”。"),
                new EntryGuideStep("开始批量处理", "确认设置后“开始处理”。进度窗口会显示当前工作，暂时离开可暂停；不要反复点击开始提交相同任务。"),
                new EntryGuideStep("检查与继续编辑", "播放已完成成品、查看封面或打开目录。要精修时选中结果“加入轨道”；保存任务后可以从任务中心恢复。"),
            ],
            [
                "画面参数变化和重新编码只改变视频表达或文件，不保证降低内容重复程度，也不保证平台审核结果。",
                "镜像、裁剪、叠加和抽帧可能影响字幕、动作和观感；以实际预览为准，建议先处理一份。",
                "原视频保留。修改方案后按新设置重新处理，成功结果和旧成片仍可用于比较。",
            ],
            VideoFilename: "effects.mp4"),
        new EntryGuide(
            "videomix",
            "视频混剪",
            "从不同素材目录中按规则组合视频。各目录独立设置抽取方式、声音和输出数量，先检查容量，再准备方案和制作成品。",
            "适合素材已经按目录整理，需要按规则批量组合多个视频的创作者。",
            "准备素材目录；文案模式需要文字和配音服务，音频模式准备完整声音。自定义模式可先用本地素材制作。",
            [
                new EntryGuideCapability("目录独立规则", "每个目录分别保留名称、素材、抽取顺序、制作方式和数量，不会自动覆盖其他目录的手动选择。"),
                new EntryGuideCapability("三种制作方式", "自定义按素材数量与时长组合；文案生成配音；音频沿用已有完整声音。"),
                new EntryGuideCapability("顺序与随机抽取", "选择随机或顺序组合、是否允许重复使用素材，按实际可用数量检查制作容量。"),
                new EntryGuideCapability("完整声音与字幕", "文案或音频模式铺满完整声音，设置自动字幕、提供字幕或关闭字幕，分别调节原声和音乐。"),
                new EntryGuideCapability("画幅与效果", "设置画幅、裁剪、入场缩放和保存方式；较复杂的叠加可先用效果处理准备素材。"),
                new EntryGuideCapability("逐份检查与输出", "预览每份方案、校对字幕、制作视频或草稿，也可加入时间轴；成功声音与成品可恢复使用。"),
            ],
            [
                new EntryGuideStep("加入素材目录", "添加目录或视频，选择当前要设置的目录，检查名称和素材列表。需要调整其他目录时返回选择，已有规则会保留。"),
                new EntryGuideStep("设置目录规则", "选择自定义、文案或音频模式，设置随机或顺序抽取、片段数量及输出份数，再确认是否允许素材重复。"),
                new EntryGuideStep("准备内容与声音", "文案模式填写完整文字、选择声音；音频模式选择已有声音。设置字幕方式、音乐和各路音量。"),
                new EntryGuideStep("设置画面与输出", "确认画幅、画面效果和保存位置。先预览当前目录的画面，不合适时返回修改规则。"),
                new EntryGuideStep("检查数量并准备", "点击“检查数量”，按提示补素材或减少份数，再“准备方案”。文字配音在准备时发生，先核对服务和费用。"),
                new EntryGuideStep("逐份检查后制作", "选择结果“预览方案”，核对字幕和完整声音后“开始制作”。也可导出草稿或加入轨道；保存后从任务中心继续。"),
            ],
            [
                "本功能按目录规则组合画面，不判断文案与画面的语义对应；需要语义匹配时使用智能混剪。",
                "典名与 MiniMax 配音设置独立。首次使用所选 AI 服务时会提示配置 Token，已有音频不会重新配音。",
                "修改素材或方案后要重新准备；旧成片保留。暂停后已成功的组合、声音和结果不会自动随机替换。",
            ],
            VideoFilename: "videomix.mp4"),
        new EntryGuide(
            "categorymix",
            "分类混剪",
            "按自定义分类顺序组织素材，每个分类保留独立规则，每份成片依次经过全部分类。统一设置文案、声音和画幅，制作结构清楚的组合视频。",
            "适合按开场、主体、细节、结尾等分类准备素材，需要每份作品都包含完整结构的创作者。",
            "准备分类文件夹或视频。每个必要分类都应有足够素材；文案或音频模式还需完整文字或声音。",
            [
                new EntryGuideCapability("分类与顺序", "添加目录或新建分类后加入视频，分类可改名、上移、下移；移动分类会保留素材和独立规则。"),
                new EntryGuideCapability("每类独立规则", "设置每类所需素材数量、抽取方式和自定义时长，全部分类按列表顺序进入每份结果。"),
                new EntryGuideCapability("全局内容与声音", "统一选择自定义、文案或音频模式，完整声音经过全部分类，分别调整原声、旁白和音乐。"),
                new EntryGuideCapability("统一字幕与画面", "设置自动或提供字幕、关闭字幕、画幅、裁剪及入场变化，一套选择用于全部分类。"),
                new EntryGuideCapability("分类容量检查", "逐类检查缺口和声音是否容得下必要镜头，素材不足时先补充或调整规则。"),
                new EntryGuideCapability("独立结果与恢复", "逐份预览、校对、生成视频、导出草稿或加入轨道，保留成功组合与手动选择。"),
            ],
            [
                new EntryGuideStep("整理分类与顺序", "添加分类目录，或新建分类后添加视频。给分类命名，按成片所需顺序上下移动，确认每类都有素材。"),
                new EntryGuideStep("逐类设置规则", "选中分类设置抽取顺序、数量和时长。检查每类规则，不需要把同一套规则强行应用到所有分类。"),
                new EntryGuideStep("选择全局内容", "选择自定义、文案或音频。文案填写完整内容并选声音；音频选择完整声音；设置字幕、音乐及音量。"),
                new EntryGuideStep("确定画面与保存", "选择画幅、是否铺满、画面效果和输出目录，先预览素材构图。全局设置统一用于全部分类。"),
                new EntryGuideStep("检查分类容量", "点击“检查数量”，解决缺少素材或声音太短等提示，再“准备方案”。文案配音在准备阶段开始。"),
                new EntryGuideStep("预览完整结构", "选中方案“预览方案”，确认全部分类按顺序出现、声音和字幕完整，再制作视频。需要精修可导出草稿或加入轨道，保存任务后可恢复。"),
            ],
            [
                "本功能保留分类结构，不会自动判断文案与画面的语义对应。画面不合适时需要调整素材和分类规则。",
                "文案或音频模式按完整声音分配必要镜头时长，每类素材数量仍有效，自定义时长不参与。",
                "只有主动“应用全部”才复制分类规则，名称、素材和顺序仍保留。暂停与恢复不会覆盖已成功的人工选择。",
                "文字配音根据所选声音使用典名或 MiniMax。关闭字幕可跳过字幕识别，不会要求准备识别组件。",
            ],
            VideoFilename: "categorymix.mp4"),
        new EntryGuide(
            "soundpack",
            "声音工坊",
            "把配音、原声整理、音乐和录制放在一起。根据当前工程的声音问题选择对应工具，先试听，再把结果用于时间轴。",
            "适合制作旁白、替换原配音、改善人声听感，或给作品整理音乐与音量的创作者。",
            "多数声音工具需要先把素材加入时间轴。人声净化可单独导入音频，直接录音可从麦克风开始；口播精简需要字幕。",
            [
                new EntryGuideCapability("配音与解说", "短剧解说、对白改编、替换配音、角色配音和口型调整，分别服务于旁白、对白和人物配音。"),
                new EntryGuideCapability("人声与音乐", "人声分离、人声净化、角色分离、智能音乐与节奏音调，用于整理人声、背景和声音节奏。"),
                new EntryGuideCapability("听感与录制", "音量统一、轨道波形、直接录音和口播精简，帮助检查响度、定位停顿、录制旁白和核对重复表达。"),
                new EntryGuideCapability("沿用当前工程", "工具按当前工程或选中的片段处理；打开前会检查所需视频、可听声音或字幕是否齐备。"),
                new EntryGuideCapability("试听后应用", "根据具体工具先试听或看短段，核对声音、口型与时长，确认后应用到轨道；任务和结果保留供继续处理。"),
            ],
            [
                new EntryGuideStep("准备当前工程", "在自由编辑导入视频或声音，并点击素材的加入按钮放到时间轴。确认需要处理的片段和声音轨道没有误静音。"),
                new EntryGuideStep("找到对应工具", "进入声音工坊，按“配音与解说”“人声与音乐”“听感与录制”切换步骤，选择与你要解决的问题对应的图标。"),
                new EntryGuideStep("核对处理范围", "打开工具后核对当前片段、时间范围或输入声音。提示缺少字幕时先识别或导入字幕，提示缺少声音时检查轨道静音。"),
                new EntryGuideStep("设置与生成", "根据工具选择声音、模型、分离方式或音量。云端服务缺少 Token 时按弹窗配置对应服务；需要本机组件时先准备。"),
                new EntryGuideStep("试听与对比", "完整试听人声、音乐、停顿和尾音，检查口型及字幕。效果不自然时调整设置或换样本，再决定是否应用。"),
                new EntryGuideStep("应用并保存", "使用工具的应用或加入轨道操作回到工程，预览声音与画面的组合。保存工程和工具任务，暂停后从任务中心恢复。"),
            ],
            [
                "声音工坊包含 14 项工具；各工具的输入和输出不同，打开时以对应向导中的范围及说明为准。",
                "典名与 MiniMax 是分别配置的服务；选择 MiniMax 声音不代表文字分析也使用 MiniMax。云端处理按所选服务计费。",
                "云端 AI 为优先选择，本机处理或组件仅在对应工具需要时准备。不是所有声音功能都需要显卡。",
                "配音超出画面时长时，应缩短文案、调整语速或延长画面；不应通过截掉最后一句解决。",
            ],
            VideoFilename: "soundpack.mp4"),
        new EntryGuide(
            "character",
            "智能换人",
            "用参考人物照片修改视频里的面容或整体形象。先框选人物、生成短段效果，再确认完整结果，把满意的画面用于原工程。",
            "适合清晰人物短镜头，希望调整人物形象，并保留原动作、原声和字幕的创作者。",
            "先将视频加入时间轴，准备清晰参考人物照片；处理片段为 2 秒至 2 分钟。生成使用典名 AI，按提示配置 Token。",
            [
                new EntryGuideCapability("两种替换范围", "选择保留服装只替换面容，或替换人物整体形象，按照片与镜头情况决定。"),
                new EntryGuideCapability("人物范围框选", "在原画面框选要替换的人物；范围需覆盖整段位置，框内应只有一个清晰人物。"),
                new EntryGuideCapability("短段先行预览", "设置预览位置先生成短段，核对面部、动作、背景和字幕后再进行完整生成。"),
                new EntryGuideCapability("原工程内容保留", "应用修改画面时保留原声音、轨道次序与可编辑字幕，生成结果需确认后才用于工程。"),
                new EntryGuideCapability("结果恢复与复核", "保存的短段或完整结果可以恢复播放；照片、片段或范围变化后重新核对，防止把旧结果误用于新选择。"),
            ],
            [
                new EntryGuideStep("选中视频与参考人物", "先在自由编辑把视频加入时间轴。进入智能换人后选择要处理的视频片段，再选择清晰的参考人物照片。"),
                new EntryGuideStep("设置替换范围", "选择只换面容或整体形象，填写片段内的预览秒数，点击“刷新原画面”。在画面框选要处理的人物。"),
                new EntryGuideStep("先生成短段", "点击“生成短段效果”，按提示完成典名 Token 与费用检查。等待进度完成，播放核对面部、动作、背景及字幕。"),
                new EntryGuideStep("确认后生成完整结果", "短段效果合适再点击“生成完整结果”。如果更改了照片、人物框或视频片段，先重新生成短段检查。"),
                new EntryGuideStep("比较原片与效果", "使用“播放原片”“播放效果”检查整段，确认遮挡、出框和切镜处是否自然，避免只看预览位置。"),
                new EntryGuideStep("应用到轨道并保存", "满意后点击“应用到轨道”，返回时间轴播放检查，再保存工程。暂时离开先保存工具任务，恢复后可继续查询或检查已有结果。"),
            ],
            [
                "遮挡、人物出框或快速切镜会影响效果，建议先分段；只替换面容时可框选头部，减少对服装和文字的影响。",
                "本功能使用典名云端生成，不需要为了生成结果另行准备高性能显卡；本机仍需完成视频读取和合成。",
                "生成可能改变人物或画面细节。完整结果必须播放确认，软件不会凭短段效果自动替你应用。",
                "参考照片与原素材需在你可使用的范围内；人物替换效果不代表任何平台的原创或审核结论。",
            ],
            VideoFilename: "character.mp4"),
        new EntryGuide(
            "angle",
            "视角重拍",
            "为当前工程的一段画面尝试新的拍摄角度。云端生成后保留原声音与字幕，把确认过的短段放回时间轴，也可生成整条成片。",
            "适合希望改变局部镜头视角，并愿意逐段核对人物、动作与镜头连续性的创作者。",
            "准备当前工程或原视频，选择 2 至 30 秒范围。本入口使用 Runway 官方云端服务，需要单独配置 Runway 服务凭据，不能用典名或 MiniMax Token 代替。",
            [
                new EntryGuideCapability("拍摄视角预设", "选择低机位仰拍、高机位俯拍、侧面 45 度或人物反打，也可自己描述具体画面要求。"),
                new EntryGuideCapability("局部短段生成", "只修改所选时间范围，其他部分沿用原工程；逐段处理适合核对生成变化。"),
                new EntryGuideCapability("声音与字幕保留", "原配音和可编辑字幕独立保存，生成后的画面在本机 CPU 上与原工程合成。"),
                new EntryGuideCapability("时长对齐与预览", "可选择小幅变速对齐原时长，最多允许 0.5 秒偏差；先播放生成结果，再确认用于工程。"),
                new EntryGuideCapability("查询恢复与输出", "保存云端任务编号以继续查询，确认后加入当前编辑，或输出包含原工程其他部分的整条视频。"),
            ],
            [
                new EntryGuideStep("载入原工程", "有当前时间轴时沿用工程；空任务可“选择原视频”。先播放素材，决定要重拍的短段位置。"),
                new EntryGuideStep("设置短段与视角", "填写开始和结束秒数，范围为 2 至 30 秒，建议使用 0.1 秒的倍数。选视角预设，再补充人物、动作和镜头要求。"),
                new EntryGuideStep("生成或继续查询", "点击“生成或继续短段”，按提示配置 Runway 官方服务并检查费用。已有任务编号会继续查询，避免重复提交。"),
                new EntryGuideStep("预览并确认", "点击“预览改绘结果”，检查人物身份、动作方向和前后镜头。需要时选择小幅变速对齐，确认合适后勾选已预览。"),
                new EntryGuideStep("放回当前工程", "点击“加入当前编辑”，或“生成整条成片”。返回时间轴后检查前后衔接、原声及字幕，再保存工程。"),
                new EntryGuideStep("保存与恢复任务", "点击“保存任务”。暂停后从任务中心继续；若手头有本次任务编号，可填回编号继续查询，重新付费生成前先核对旧提交。"),
            ],
            [
                "Runway 官方、典名和 MiniMax 是独立服务，分别需要对应凭据。本入口不能用其他服务的 Token 代替。",
                "重拍可能改变人物和细节，结果不能视作忠实复制原镜头；请完整观看并确认后应用。",
                "时长对齐使用轻微变速，不通过冻结补帧凑时长。范围或要求改变后需要重新核对生成结果。",
                "本机 CPU 负责工作副本和合成，主要画面生成在云端进行；不提供平台去重通过率承诺。",
            ],
            VideoFilename: "angle.mp4"),
        new EntryGuide(
            "drama",
            "短剧解说",
            "从选中的短剧片段整理剧情、编写解说、匹配画面并生成旁白视频。先设定解说方向，再核对生成的文案、声音与人物关系，最后继续精修。",
            "适合从原短剧素材制作新的旁白解说，而不是直接保留原对白拼接的创作者。",
            "先将至少 3 秒、正常播放的视频加入时间轴。剧情解读使用典名 AI；配音根据所选声音使用典名或 MiniMax，两套服务分别配置。",
            [
                new EntryGuideCapability("片段与处理范围", "选择时间轴视频，在片段内设置开始与结束位置，核对原视频缩略图和实际时长。"),
                new EntryGuideCapability("解说风格与目标", "选择悬念解说、客观讲述或轻松点评，设置目标时长和画面比例。"),
                new EntryGuideCapability("剧情到成片流程", "整理剧情、编写解说、匹配画面、生成配音与字幕，最终输出视频和可编辑工程。"),
                new EntryGuideCapability("声音与包装", "选择解说声音，也可克隆可使用的声音；按需添加轻背景音乐和生成新封面。"),
                new EntryGuideCapability("文案核对与继续编辑", "完成后查看逐句解说文案、播放成品、打开结果目录，或应用到轨道继续校对和调整。"),
            ],
            [
                new EntryGuideStep("准备短剧片段", "在自由编辑导入视频并加入时间轴。进入短剧解说，选择至少 3 秒且正常播放的片段，确认缩略图与素材一致。"),
                new EntryGuideStep("设置声音与方向", "选择解说声音、目标时长、解说风格和画面比例。需要其他声音时克隆已获使用许可的声音，再试听确认。"),
                new EntryGuideStep("确定范围与包装", "在处理范围中设置片段内开始和结束秒数，选择剧情解读方式，决定是否添加轻音乐和制作新封面。"),
                new EntryGuideStep("生成解说视频", "点击“一键生成解说视频”。缺少 Token 时按提示配置典名，所选声音需要 MiniMax 时另外配置；核对服务与费用后继续。"),
                new EntryGuideStep("核对文案和成品", "查看逐句解说，播放完整视频，核对人物身份、剧情依据、对白含义、声音、字幕和画面对应，发现问题时继续编辑。"),
                new EntryGuideStep("应用与保存", "点击“应用到轨道”继续修改，或打开结果文件夹保存成品。保留工具任务，恢复时可查看已完成视频，无需重复生成。"),
            ],
            [
                "目标时长为参考，成片会完整保留解说，实际时长可能不同。",
                "AI 可能误判人物关系和剧情，生成后必须核对文案与原片；不要把没有素材依据的结论直接用于发布。",
                "典名文字分析与 MiniMax 语音合成分别配置。选择 MiniMax 声音不会把剧情分析模型改成语音模型。",
                "和短剧混剪的区别：本功能生成新的解说旁白；短剧混剪主要重组原片并保留对白。",
            ],
            VideoFilename: "drama.mp4"),
        new EntryGuide(
            "editor",
            "自由编辑",
            "在时间轴精细调整镜头、声音和字幕。把素材加入轨道，完成剪切与组合，搭配右侧工具处理局部内容，预览后导出自己的作品。",
            "适合需要手动决定每个镜头、修改自动方案，或进一步完善配音字幕的创作者。",
            "准备本地视频、图片或音频。基础时间轴编辑无需 AI Token；使用云端 AI 工具时再按提示配置对应服务。",
            [
                new EntryGuideCapability("素材与多轨时间轴", "导入文件或文件夹，把视频、图片和声音加入对应轨道；导入素材后需要主动加入时间轴。"),
                new EntryGuideCapability("镜头剪切与排列", "定位播放位置进行分割、保留左右部分、删除、复制及调整次序，按自己的结构组合内容。"),
                new EntryGuideCapability("画面与声音调整", "调整比例、画面适配、裁剪、位置、速度和音量，检查视频轨与声音轨的静音及可见状态。"),
                new EntryGuideCapability("字幕和旁白", "识别或导入字幕并校对，使用声音工具生成或录制旁白，检查文字与声音是否同步。"),
                new EntryGuideCapability("搭配工具处理", "右侧工具按分类选择，处理当前工程或所选片段；可继续修改自动工作流加入轨道的结果。"),
                new EntryGuideCapability("工程与视频输出", "保存可编辑工程、打开旧工程、预览时间轴，再选择输出参数导出视频；退出编辑可回到创作工作台。"),
            ],
            [
                new EntryGuideStep("导入素材", "点击素材库“导入”或“文件夹”，选择视频、图片或声音。确认文件名称和缩略图，原文件仍保留在原位置。"),
                new EntryGuideStep("加入时间轴", "点击素材的加入按钮，或拖到合适轨道。视频和图片放视频轨，声音放音频轨，按故事顺序安排位置。"),
                new EntryGuideStep("剪切与调整镜头", "把播放位置移到要剪的位置，选中片段后分割、保留或删除。调整画面比例和适配，检查片段起止及前后衔接。"),
                new EntryGuideStep("完善声音和字幕", "使用字幕工具识别或导入文字，逐句校对；使用配音、音乐或录音工具补充声音，调整各路音量和静音状态。"),
                new EntryGuideStep("完整预览并保存", "从头播放时间轴，检查黑场、字幕、音量与片尾。修改后“保存项目”，需要返回工作台时点击顶部“退出编辑”。"),
                new EntryGuideStep("导出与复核", "点击“导出视频”，确认画幅、分辨率、画质和保存位置，查看处理进度。完成后播放成品；保留工程便于继续修改或恢复素材。"),
            ],
            [
                "素材库中的文件不会仅因为导入就出现在成片中，必须加入时间轴。空轨道可以保留。",
                "云端工具会在首次需要时检查对应服务设置；典名、MiniMax、Runway 分别配置，基础剪切不用先填写 Token。",
                "移动原素材前先打包或保存工程，避免工程引用找不到文件；遇到素材缺失可使用素材找回。",
                "保存工程保留可编辑状态，导出视频生成播放文件，两者用途不同。发布前仍需完整观看成品和检查内容。",
            ],
            VideoFilename: "editor.mp4"),
    ]);

    /// <summary>
    /// This must stay declared after Entries. Static initializers run in textual order, so if this
    /// came first, Entries would still be null and ToDictionary would throw during type
    /// initialization. ToDictionary also throws on a duplicate Entry key, for example a second
    /// "drama" item. That would make the whole class fail on first use, including Entries.
    /// StringComparer.Ordinal makes lookups exact byte-for-byte string matches with no culture or
    /// case folding, which fits keys that are plain lowercase ASCII identifiers.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, EntryGuide> ByEntry = Entries.ToDictionary(
        guide => guide.Entry,
        StringComparer.Ordinal);
}
