/*
 * Keeps the auto-mix window's controls, its saved option state and its report view in step. The
 * edit handlers return early while `binding` or `Busy` is set; otherwise they copy a control's
 * value into a `selected*` field and call `DraftEdited`. `ApplyOptionsToControls` runs the other
 * way, loading saved options into the controls with `binding` raised so those handlers ignore the
 * programmatic changes. `ReadOptions` builds a new `V4AutoMixOptions` from the controls and
 * fields. `VisualRequiresNarration` is the shared lock rule: for cards, timeline or illustrated it
 * forces or freezes the audio, narration, transition and strategy choices. `RefreshChrome`
 * recomputes enabled states and labels, and `BindReport` fills the report tabs once per distinct
 * report.
 */
#pragma warning disable CS0169,CS0414,CS0649,CS1591,CS8625,CS8632
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed partial class V4AutoMixWindow
{
    /// <summary>
    /// Recomputes enabled state, visibility, captions and tooltips from `Busy`, `job`, `pageIndex`,
    /// `draftChanged` and the visual lock, then refreshes the hint panels and step buttons.
    /// </summary>
    private void RefreshChrome()
    {
        RefreshTrayStatus();
        foreach (var item in idleButtons) item.IsEnabled = !Busy;
        sourceGrid.IsEnabled = !Busy;
        targetSeconds.IsEnabled = aspect.IsEnabled = !Busy;
        durationPreset.IsEnabled = !Busy;
        episodesConfirmed.IsEnabled = !Busy;
        var visualLocked = VisualRequiresNarration();
        audioMode.IsEnabled = !Busy && !visualLocked;
        // The clamp keeps an unselected combo (SelectedIndex -1) from indexing out of range by
        // falling back to the first audio mode id.
        var effectiveAudio = AudioModeIds[Math.Clamp(audioMode.SelectedIndex,0,AudioModeIds.Length-1)];
        // Narration counts as requested when the visual lock forces it, when the user picked
        // "narration", or when "server" defers to a job recipe whose audio strategy is narration.
        // With no job, the server case is false.
        var requestsNarration = visualLocked || effectiveAudio=="narration" || (effectiveAudio=="server" && job?.RecipeSnapshot.Recipe.AudioStrategy=="narration");
        aiNarration.IsEnabled = !Busy && !visualLocked;
        enhancementChoices.IsEnabled = deliveryChoices.IsEnabled = !Busy && !visualLocked;
        // Original sound only applies alongside narration; `ReadOptions` also drops
        // `OriginalSound` whenever `aiNarration` is off.
        originalSound.IsEnabled = !Busy && requestsNarration;
        originalSound.Visibility = requestsNarration ? Visibility.Visible : Visibility.Collapsed;
        RefreshMusicSelection(requestsNarration);
        transition.IsEnabled = !Busy&&!visualLocked;
        mixStrategy.IsEnabled = !Busy&&!visualLocked;
        transition.ToolTip = visualLocked ? "历史静态画面任务保留原设置；请新建真实动态任务后选择镜头转场。" : "开启画面增强中的按内容转场后，对话和连续动作直切，可靠的时空变化才短淡入淡出；旧任务按保存的转场设置执行。不叠片、不缩短时长、不改声音。";
        aiNarration.ToolTip = visualLocked ? "这份历史任务已锁定图说或漫绘及解说，恢复时保留原设置；请点击“新建”开始真实动态混剪。" : "关闭时保留原对白；开启才生成新的剧情解说和配音。";
        var randomMode = selectedMixStrategy == "random";
        // The random strategy skips highlight analysis, so the cloud toggle is frozen. While
        // narration is requested, both toggles stay frozen because the audio and narration
        // handlers force them on.
        useCloud.IsEnabled = !Busy && !requestsNarration && !randomMode;
        recognizeDialogue.IsEnabled = !Busy && !requestsNarration;
        useCloud.Content = randomMode ? "高光分析（随机模式跳过）" : requestsNarration ? "高光分析 · 随解说自动启用" : "云端分析高光（可关闭）";
        recognizeDialogue.Content = requestsNarration ? "对白识别 · 随解说自动启用" : "识别对白，保留完整句子（云端）";
        useCloud.ToolTip = randomMode ? "随机方案不进行高光分析；解说和所选增强仍按需调用相应服务。" : requestsNarration ? "当前AI解说需要剧情依据，分析随解说联动。关闭AI解说后可单独调整。" : "分析候选剧情高光，按所选云端服务用量计费。";
        recognizeDialogue.ToolTip = requestsNarration ? "开启AI解说时自动识别对白，作为剧情与完整句子的依据；保存的成功识别会复用。" : "识别真实对白，用于避免切断句子；按识别服务用量计费。";
        originalSound.Visibility = requestsNarration ? Visibility.Visible : Visibility.Collapsed;
        RefreshAudioHint();
        RefreshVisualHint();
        RefreshMixStrategyHint();
        RefreshCommonWorkflow();
        for (var i = 0; i < stepButtons.Count; i++)
        {
            stepButtons[i].Background = i == pageIndex ? Paint("#EAEFFF") : System.Windows.Media.Brushes.Transparent;
            stepButtons[i].Foreground = i == pageIndex ? Paint("#5361B7") : Paint("#8893AA");
            stepButtons[i].BorderBrush = i == pageIndex ? Paint("#D9E0F8") : System.Windows.Media.Brushes.Transparent;
            // `&&` binds tighter than `||`. So step 0 is open whenever idle, step 1 needs a job,
            // and step 2 needs a report not invalidated by a later draft edit.
            stepButtons[i].IsEnabled = !Busy && (i == 0 || job != null && i == 1 || i == 2 && HasReport && !draftChanged);
        }
        pause.Visibility = Busy && running != null ? Visibility.Visible : Visibility.Collapsed;
        pause.IsEnabled = running != null && !running.IsCancellationRequested;
        previous.Visibility = pageIndex == 0 ? Visibility.Collapsed : Visibility.Visible;
        previous.IsEnabled = !Busy;
        primary.Content = pageIndex == 2 ? "确认并导出 →" : pageIndex == 1 ? "继续制作并检测 →" : "查看费用并开始 →";
        // On the report page the user's confirmation tick is also required; on the other pages an
        // existing job is enough.
        primary.IsEnabled = !Busy && job != null && (pageIndex != 2 || HasReport && !draftChanged && reportConfirmed.IsChecked == true);
        reportConfirmed.IsEnabled = !Busy && HasReport && !draftChanged;
        if (desktopExport != null) desktopExport.IsEnabled = !Busy && HasReport && !draftChanged && reportConfirmed.IsChecked == true;
        progressBar.IsIndeterminate = Busy;
        progressBar.Visibility = Busy ? Visibility.Visible : Visibility.Hidden;
        if (!Busy && !string.IsNullOrWhiteSpace(job?.ExportPath))
        {
            exportedPath.Text = "已导出：" + job.ExportPath;
            exportedPath.ToolTip = job.ExportPath;
        }
    }

    /// <summary>
    /// Rebuilds the report page from `job.Report`; `job` and its report must be non-null. The
    /// receipt joins candidate hash, report path and round-trip creation time. An unchanged receipt
    /// returns early, so the user's tick and tab survive repeated refreshes. A new receipt clears
    /// the tick, forcing confirmation of the new report.
    /// </summary>
    private void BindReport()
    {
        var snapshot=job!; var report=snapshot.Report!;
        var receipt=snapshot.CandidateHash+"|"+snapshot.ReportPath+"|"+report.CreatedAt.ToString("O",CultureInfo.InvariantCulture);
        if(receipt==reportReceipt) return;
        reportReceipt=receipt; reportConfirmed.IsChecked=false;
        reportSummary.Text=FriendlyReportText(report.Summary); reportConclusion.Text=FriendlyReportText(report.Conclusion);
        reportScope.Text = $"检测成片 {report.ComparedSeconds:0.##} 秒 · 导入素材 {report.SourceSeconds:0.##} 秒 · {report.CreatedAt.ToLocalTime():yyyy-MM-dd HH:mm}";
        reportTabs.Items.Clear();

        var findingPanel = List();
        foreach (var finding in report.Findings)
        {
            var stack = new StackPanel();
            stack.Children.Add(Copy(finding.Dimension + " · " + finding.Status, 14, "#40548A", true));
            stack.Children.Add(Copy(FriendlyReportText(finding.Evidence), 12, "#52617D"));
            if (!string.IsNullOrWhiteSpace(finding.Suggestion)) stack.Children.Add(Copy("建议：" + FriendlyReportText(finding.Suggestion), 12, "#7C683E"));
            findingPanel.Items.Add(Card(stack));
        }
        // A placeholder keeps the tab from appearing blank when the report has no findings.
        if(report.Findings.Count==0) findingPanel.Items.Add(Copy("本次没有可展示的判断事实，请查看完整报告。",12,"#687794"));
        reportTabs.Items.Add(new TabItem { Header="画面与声音", Content=findingPanel });

        var actions = List();
        foreach (var item in report.CompletedActions) actions.Items.Add(Card(Copy(FriendlyReportText(item),12,"#455E75")));
        if(report.CompletedActions.Count==0) actions.Items.Add(Copy("尚未记录已完成的处理动作。",12,"#687794"));
        reportTabs.Items.Add(new TabItem { Header="已完成", Content=actions });

        var limits = List();
        foreach (var item in report.Warnings) limits.Items.Add(Card(Copy("需留意："+FriendlyReportText(item),12,"#846432")));
        foreach (var item in report.Limitations) limits.Items.Add(Card(Copy("未处理或无法判断："+FriendlyReportText(item),12,"#6B7186")));
        // The count is checked after both loops, so the placeholder appears only when warnings and
        // limitations are both empty.
        if(limits.Items.Count==0) limits.Items.Add(Copy("本次报告没有附加提醒。检测范围仍以报告记录为准。",12,"#687794"));
        reportTabs.Items.Add(new TabItem { Header="局限与提醒", Content=limits });

        // These tabs are appended after the three fixed ones, so index 0 below still selects the
        // findings tab.
        AddQuickPublishTab(snapshot);
        AddEnhancementTabs(snapshot);

        reportTabs.SelectedIndex=0;
        candidatePoster.Source=LoadPoster(report.CandidatePoster);
        // A null poster from `LoadPoster` collapses the image, and the notice text below switches
        // to the wording without a cover.
        candidatePoster.Visibility=candidatePoster.Source!=null?Visibility.Visible:Visibility.Collapsed;
        playbackNotice.Text=candidatePoster.Source!=null?"封面来自本次完整候选画面；成片尚未播放。":"完整待检成片尚未播放。";
        exportedPath.Text=string.IsNullOrWhiteSpace(snapshot.ExportPath)?"确认报告后，右下角选择保存位置。":"已导出："+snapshot.ExportPath;
    }

    /// <summary>
    /// The longer phrase contains the shorter one, so it is replaced first. Reversing the order
    /// would turn it into the generic cloud wording instead of the plan wording.
    /// </summary>
    private static string FriendlyReportText(string value) => value.Replace("服务器方案", "制作方案", StringComparison.Ordinal).Replace("服务器", "云端", StringComparison.Ordinal);

    private void BindOptions()
    {
        // With no job loaded, `FreshOptions` supplies the starting values.
        ApplyOptionsToControls(job?.Options ?? FreshOptions());
    }

    /// <summary>
    /// Pushes options into the controls. `binding` stays true during the writes so each `*Edited`
    /// handler returns at once; the finally clears it even if reflection throws. The hints and cost
    /// estimate are refreshed only after the flag is cleared.
    /// </summary>
    private void ApplyOptionsToControls(V4AutoMixOptions options)
    {
        binding = true;
        try
        {
            selectedEnhancements = V5MixOptions.Clone(options.Enhancements);
            // Each checkbox id names a bool property found by reflection. A missing property
            // throws through the `!`, and a null or non-true value leaves the box unchecked; null
            // enhancements uncheck every box.
            foreach (var (id, box) in enhancementBoxes) box.IsChecked = selectedEnhancements is { } enhancements && typeof(V5MixOptions).GetProperty(id)!.GetValue(enhancements) is true;
            foreach (var (id, box) in pictureBoxes) box.IsChecked = selectedEnhancements?.Picture is { } picture && typeof(V5PictureOptions).GetProperty(id)!.GetValue(picture) is true;
            // `IndexOf` gives -1 for a null or unknown id and `Math.Max` maps that to the first
            // entry; the combos below use the same fallback.
            pictureLook.SelectedIndex = Math.Max(0, Array.IndexOf(LookIds, selectedEnhancements?.Picture?.Look));

            // These are remembered so that switching narration off in `NarrationChoiceEdited` can
            // restore the user's earlier cloud and dialogue choices.
            originalCloudChoice = options.UseCloudAnalysis; originalDialogueChoice = options.RecognizeDialogue;
            // A blank box means server defaults, which `ReadOptions` maps back to
            // `UseServerDefaults`. For example, 12.5 shows as "12.5" and one third as "0.333".
            targetSeconds.Text = options.UseServerDefaults ? "" : options.TargetSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            BindDurationChoice();
            aspect.SelectedIndex = Math.Max(0, Array.IndexOf(AspectIds, options.OutputAspect));
            audioMode.SelectedIndex = Math.Max(0, Array.IndexOf(AudioModeIds, options.AudioMode));
            visualMode.SelectedIndex = Math.Max(0, Array.IndexOf(VisualModeIds, options.VisualMode));
            selectedTransitionMode = options.TransitionMode;
            transition.IsChecked = selectedTransitionMode == "fade";
            // Only "random" maps to index 1. Any other value, null included, shows index 0, but
            // the field keeps the saved value until the user edits the combo.
            selectedMixStrategy=options.MixStrategy; mixStrategy.SelectedIndex = selectedMixStrategy=="random" ? 1 : 0;
            selectedEpisodesConfirmed=options.EpisodesConfirmed;
            episodesConfirmed.IsChecked = selectedEpisodesConfirmed == true;
            selectedMusic = V4AutoMixMusic.Clone(options.Music);
            // Checked only when music exists with a source other than "none"; null `Music` leaves
            // it unchecked.
            musicEnabled.IsChecked = options.Music is { Source: not "none" };
            selectedOriginalSound = V4OriginalSound.Clone(options.OriginalSound);
            selectedNarrationOptions=V5TransitionNarration.Clone(options.NarrationOptions);
            selectedSpeechProvider=options.SpeechProvider;
            // Only `Normalize` is copied. When `AudioFinish` is null the field stays null, and the
            // box below then shows checked because null is not false.
            selectedAudioFinish=options.AudioFinish is null?null:new V5AudioFinishOptions{Normalize=options.AudioFinish.Normalize};
            normalizeAudio.IsChecked = options.AudioFinish?.Normalize != false;
            selectedDelivery = V5Delivery.Clone(options.Delivery);
            outputLanguage.SelectedIndex = Math.Max(0, Array.IndexOf(OutputLanguageIds, selectedDelivery?.OutputLanguage));
            eraseSubtitles.IsChecked = selectedDelivery?.EraseOriginalSubtitles == true; narrationCaptions.IsChecked = selectedDelivery?.NarrationCaptions == true;
            originalSound.IsChecked = selectedOriginalSound != null;
            useCloud.IsChecked = options.UseCloudAnalysis;
            recognizeDialogue.IsChecked = options.RecognizeDialogue;
            // Mirrors the `requestsNarration` rule in `RefreshChrome`, but reads the saved
            // `AudioMode` instead of the combo.
            aiNarration.IsChecked = VisualRequiresNarration() || options.AudioMode == "narration" || (options.AudioMode == "server" && job?.RecipeSnapshot.Recipe.AudioStrategy == "narration");
        }
        finally { binding = false; }

        RefreshAudioHint();
        RefreshVisualHint();
        RefreshMixStrategyHint();
        ScheduleCostEstimate();
        RefreshCommonWorkflow();
    }

    /// <summary>
    /// Builds options from the current controls and `selected*` fields. It throws `IOException` for
    /// an unusable target time, so callers must handle that. A blank field yields 30 seconds with
    /// `UseServerDefaults` set.
    /// </summary>
    private V4AutoMixOptions ReadOptions()
    {
        var useDefaults = string.IsNullOrWhiteSpace(targetSeconds.Text);
        var seconds = 30.0;
        if (!useDefaults)
        {
            // Invariant culture means "12,5" fails to parse. `V5DurationPolicy.Valid` decides the
            // accepted range.
            if(!double.TryParse(targetSeconds.Text.Trim(),NumberStyles.Float,CultureInfo.InvariantCulture,out seconds)||!V5DurationPolicy.Valid(seconds)) throw new IOException("目标时长请留空使用默认方案，或填写有效秒数（至少一帧）。长任务会先估算完整费用。");
        }
        // When music is ticked and either narration is on or an audio finish exists, the music
        // selection is cloned. Otherwise an existing audio finish gets an explicit "none" source,
        // and otherwise `Music` is null. `NarrationOptions`, `OriginalSound` and
        // `NarrationCaptions` are cleared when narration is off, while the fields keep their
        // values for re-enabling.
        return new V4AutoMixOptions
        {
            AudioFinish=selectedAudioFinish is null ? null : new V5AudioFinishOptions{Normalize=normalizeAudio.IsChecked==true},
            SpeechProvider=selectedSpeechProvider,
            NarrationOptions = aiNarration.IsChecked==true ? V5TransitionNarration.Clone(selectedNarrationOptions) : null,
            Enhancements=V5MixOptions.Clone(selectedEnhancements),
            TargetSeconds = seconds,
            UseServerDefaults = useDefaults,
            OutputAspect = AspectIds[Math.Clamp(aspect.SelectedIndex, 0, AspectIds.Length - 1)],
            AudioMode = AudioModeIds[Math.Clamp(audioMode.SelectedIndex, 0, AudioModeIds.Length - 1)],
            VisualMode = VisualModeIds[Math.Clamp(visualMode.SelectedIndex,0,VisualModeIds.Length-1)],
            TransitionMode = selectedTransitionMode,
            MixStrategy=selectedMixStrategy,
            EpisodesConfirmed=selectedEpisodesConfirmed,
            UseCloudAnalysis = useCloud.IsChecked == true,
            RecognizeDialogue = recognizeDialogue.IsChecked == true,
            Music = musicEnabled.IsChecked == true&&(aiNarration.IsChecked==true||selectedAudioFinish is not null) ? V4AutoMixMusic.Clone(selectedMusic) : selectedAudioFinish is null ? null : new V4AutoMixMusicOptions{Source="none"},
            OriginalSound = aiNarration.IsChecked==true ? V4OriginalSound.Clone(selectedOriginalSound) : null,
            Delivery = selectedDelivery is null ? null : new V5DeliveryOptions{OutputLanguage=selectedDelivery.OutputLanguage,EraseOriginalSubtitles=selectedDelivery.EraseOriginalSubtitles,NarrationCaptions=aiNarration.IsChecked==true&&selectedDelivery.NarrationCaptions,Layout=selectedDelivery.Layout}
        };
    }

    /// <summary>
    /// Ticking builds new ducking settings whose shape depends on whether narration options exist;
    /// unticking sets null.
    /// </summary>
    private void OriginalSoundEdited()
    {
        if (binding||Busy) return;
        selectedOriginalSound=originalSound.IsChecked==true?
            (selectedNarrationOptions==null
                ? new V4OriginalSoundOptions{Ducking="voice-v1"}
                : new V4OriginalSoundOptions{Gain=1,Ducking="voice-v2"})
            :null;
        DraftEdited();
    }
    private void MixStrategyEdited()
    {
        if(binding||Busy) return;
        // Under the visual lock the combo is reverted to the stored strategy with `binding`
        // raised, so the revert does not re-enter; nothing is recorded as a draft edit.
        if(VisualRequiresNarration())
        {
            binding=true;
            try{mixStrategy.SelectedIndex=selectedMixStrategy=="random"?1:0;}
            finally{binding=false;}
            return;
        }
        selectedMixStrategy=MixStrategyIds[Math.Clamp(mixStrategy.SelectedIndex,0,MixStrategyIds.Length-1)];
        DraftEdited();
    }

    private void RefreshMixStrategyHint()
    {
        // A null strategy on an existing job means a historical task, and gets its own hint.
        mixStrategyHint.Text = selectedMixStrategy=="random"
            ? "随机抽取真实镜头，不做高光分析；结果随任务固定。解说与对白识别可单独开关，启用时仍有云端费用。"
            : selectedMixStrategy == null && job != null ? "历史任务保留原有高光选段与缓存；主动切换方案会创建新任务。" : "高光混剪：根据对白与画面选段，无法判断的内容会写入报告。";
        mixStrategyHint.ToolTip = mixStrategyHint.Text;
    }

    private void EpisodesConfirmationEdited()
    {
        if(binding||Busy) return;
        selectedEpisodesConfirmed=episodesConfirmed.IsChecked==true;
        DraftEdited();
    }

    private void TransitionEdited()
    {
        if(binding||Busy)return;
        // Applies the same revert-under-lock pattern as `MixStrategyEdited`, restoring the
        // checkbox from `selectedTransitionMode`.
        if(VisualRequiresNarration()){binding=true;try{transition.IsChecked=selectedTransitionMode=="fade";}finally{binding=false;}return;}
        selectedTransitionMode=transition.IsChecked==true?"fade":"none";DraftEdited();
    }

    /// <summary>
    /// `selected` is read before any forced change. Under the lock, `aiNarration` still ends up
    /// checked because the lock term comes first.
    /// </summary>
    private void AudioModeEdited()
    {
        if (binding || Busy) return;
        var selected = AudioModeIds[Math.Clamp(audioMode.SelectedIndex, 0, AudioModeIds.Length - 1)];
        binding = true;
        try
        {
            if(VisualRequiresNarration())
            {
                // Forces the same index that `VisualModeEdited` forces under the lock.
                audioMode.SelectedIndex=1;
                useCloud.IsChecked=true; recognizeDialogue.IsChecked=true;
            }
            else if (selected == "narration") { useCloud.IsChecked=true; recognizeDialogue.IsChecked=true; }
            else if (selected == "server" && job?.RecipeSnapshot.Recipe.AudioStrategy == "narration") recognizeDialogue.IsChecked=true;
            aiNarration.IsChecked = VisualRequiresNarration() || selected == "narration" || (selected == "server" && job?.RecipeSnapshot.Recipe.AudioStrategy == "narration");
        }
        finally { binding = false; }
        DraftEdited(); RefreshAudioHint();
    }

    private void NarrationChoiceEdited()
    {
        if (binding || Busy) return;
        var narrate = aiNarration.IsChecked == true;
        binding = true;
        try
        {
            // A return inside try still runs the finally, so `binding` is reset, but `DraftEdited`
            // and the hint refresh are skipped.
            if(VisualRequiresNarration()){aiNarration.IsChecked=true;return;}
            if (narrate)
            {
                if(selectedMusic==null)selectedMusic=V4AutoMixMusic.NewSelection();
                // Music and narration defaults are created only when absent, so toggling narration
                // off and on keeps earlier choices.
                if(selectedNarrationOptions==null)selectedNarrationOptions=new V5NarrationOptions{Ratio=.30,VoiceId="auto-male",SpeechRate=-10};
                // The current toggles are saved before being forced on, so the off branch can
                // restore them.
                originalCloudChoice = useCloud.IsChecked == true; originalDialogueChoice = recognizeDialogue.IsChecked == true;
                audioMode.SelectedIndex = Array.IndexOf(AudioModeIds, "narration");
                useCloud.IsChecked = true; recognizeDialogue.IsChecked = true;
            }
            else
            {
                audioMode.SelectedIndex = Array.IndexOf(AudioModeIds, "original");
                useCloud.IsChecked = originalCloudChoice;
                recognizeDialogue.IsChecked = originalDialogueChoice;
            }
        }
        finally { binding = false; }
        DraftEdited(); RefreshAudioHint();
    }

    /// <summary>
    /// A null entry in `VisualModeIds` falls back to the job recipe's `NewVisualStrategy`. With no
    /// job, a null entry yields false, and a job recipe of "illustrated" yields true.
    /// </summary>
    private bool VisualRequiresNarration()=>(VisualModeIds[Math.Clamp(visualMode.SelectedIndex,0,VisualModeIds.Length-1)]??job?.RecipeSnapshot.Recipe.NewVisualStrategy) is "cards" or "timeline" or "illustrated";

    private void VisualModeEdited()
    {
        if(binding||Busy)return;
        binding=true;
        // Only forces settings on; leaving a locked mode does not reset the audio toggles.
        try{if(VisualRequiresNarration()){audioMode.SelectedIndex=1;useCloud.IsChecked=true;recognizeDialogue.IsChecked=true;aiNarration.IsChecked=true;}}
        finally{binding=false;}
        DraftEdited();RefreshAudioHint();RefreshVisualHint();
    }
    private void RefreshVisualHint()
    {
        // The lock prefix appears only when the combo defers (null id) to an existing job's
        // strategy.
        var chosen=VisualModeIds[Math.Clamp(visualMode.SelectedIndex,0,VisualModeIds.Length-1)];var effective=chosen??job?.RecipeSnapshot.Recipe.NewVisualStrategy;var locked=chosen==null&&job!=null?"锁定画面方案：":"";
        visualModeTitle.Text = effective is "cards" or "timeline" or "illustrated" ? "历史任务画面 · 保留已保存方案" : "画面 · 保留真实动态原片";
        // In the illustrated case the planned segment count is used only while the draft is
        // unchanged. After any edit it passes 0, giving the per-clip maximum wording; the limit
        // defaults to 6 images when there is no job.
        visualModeHint.Text=effective switch{
            "cards"=>locked+"旧任务采用剧情图说，恢复原设置和缓存。新入口仅提供真实动态原片，请点击“新建”切换。",
            "timeline"=>locked+"旧任务采用事件时间线，恢复原设置和缓存。新入口仅提供真实动态原片，请点击“新建”切换。",
            "illustrated"=>locked+"旧任务采用剧情漫绘。"+IllustratedBudgetText(job?.RecipeSnapshot.Recipe.MaxIllustrationImages??6,draftChanged?0:job?.Session.Plan.Count??0)+"不含分析与配音，实际以账单为准；插画运镜不生成连续肢体动作。请新建真实动态任务。",
            "source"=>locked+"保留原动作，按选段剪辑；不保证平台去重通过。",
            _=>job==null?"保留真实动态原片，按选段组织成片，不使用静态图说或漫绘代替人物动作。":"锁定方案保留原片画面。旧任务未设置新画面策略，继续使用原有处理方式。"};
        visualModeHint.ToolTip=visualModeHint.Text;
        // These settings matter only for the illustrated strategy.
        volcSettings.Visibility = effective == "illustrated" ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// Caps planned segments at the image limit and prices at 0.6 per image using decimal. With
    /// limit 6 and 4 planned: 4 images, 2.4. With 10 planned: 6 images, 3.6. With 0 planned: "at
    /// most" wording with 6 images, 3.6.
    /// </summary>
    private static string IllustratedBudgetText(int maximumImages,int plannedSegments)
    {
        var actual=plannedSegments>0?Math.Min(plannedSegments,maximumImages):maximumImages;
        var basis=plannedSegments>0?$"本片计划{actual}张2K云端重绘图":$"每片最多{actual}张2K云端重绘图";
        return basis+"，约0.6元/张，"+(plannedSegments>0?"预计约":"最多约")+(actual*.6m).ToString("0.##",CultureInfo.InvariantCulture)+"元；";
    }
}
