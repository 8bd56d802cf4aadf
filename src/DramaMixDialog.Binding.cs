/*
 * Builds the output-settings and results sections of the mix dialog and moves values between the
 * options object, the session and the on-screen controls. Methods that write controls set the
 * shared `binding` flag first, so handlers such as the result grid's selection handler ignore
 * changes made by code. BindModels and BindEpisode save and restore the previous flag value, which
 * lets them run inside BindOptions or BindSources. ReadOptions goes the other way: it fills a
 * clone from the controls and keeps it only if validation passes. Rebinding runs as a chain:
 * BindSources calls BindEpisode and BindSentences, and BindSentences calls BindSentenceDetail and
 * UpdateSelection.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

internal sealed partial class DramaMixDialog : UtilityDialog
{
    private void BuildDefaults()
    {
        var defaults = Section("05  新方案的输出设置", "以下默认设置用于之后新建的方案。已有方案保留原设置；要更改当前方案，请主动点击应用设置，并重新制作。原声按照所选画面保留，不会重新配音。");
        defaults.Children.Add(this.defaults);
        var audio = new StackPanel();
        audio.Children.Add(Fields(("原声音量（0至200%）", NumberBox("originalVolume")), ("音乐音量（0至200%）", NumberBox("musicVolume"))));
        // The clear callback writes straight to options.Output and empties both Music and
        // MusicHash, because ReadOptions never reads music from the controls and only carries it
        // over in the clone.
        audio.Children.Add(PathPicker("music", "选择音乐", PickMusicAsync, () => { options.Output.Music = null; options.Output.MusicHash = ""; paths["music"].Text = ""; }));
        AddDefaultGroup("原声与音乐", "可调低原声或添加背景音乐，生成前先预览确认。", audio);
        captionSettings.Children.Add(subtitles);
        captionSettings.Children.Add(Fields(
            ("字幕字体", font), ("字号（24至100）", NumberBox("fontSize")), ("底部距离（20至800）", NumberBox("captionBottom")),
            ("文字颜色", textColor), ("描边颜色", outlineColor), ("描边宽度（0至10）", NumberBox("outline")),
            ("透明度（0至100%）", NumberBox("opacity"))));
        AddDefaultGroup("字幕样式", "修改后的字幕文字仍需核对，原声不随字幕文字改变。草稿样式支持范围会在导出时说明。", captionSettings);
        var frame = new StackPanel();
        frame.Children.Add(Fields(
            ("输出画幅", ratio), ("画面缩放（10至300%）", NumberBox("scale")),
            ("左侧裁剪（0至90%）", NumberBox("left")), ("右侧裁剪（0至90%）", NumberBox("right")),
            ("顶部裁剪（0至90%）", NumberBox("top")), ("底部裁剪（0至90%）", NumberBox("bottom")), ("旋转方向", rotation)));
        frame.Children.Add(fill);
        frame.Children.Add(effects);
        frame.Children.Add(mirrored);
        AddDefaultGroup("画幅与裁剪", "选择画幅并调整画面范围，画面调整需要开启后才会用于输出。左右或上下裁剪之和不能超过90%。", frame);
        var delivery = new StackPanel();
        delivery.Children.Add(Fields(("输出方式", outputMode)));
        delivery.Children.Add(PathPicker("output", "视频位置", () => PickFolderAsync("output", "选择视频保存位置"), null));
        delivery.Children.Add(PathPicker("draft", "草稿位置", () => PickFolderAsync("draft", "选择剪映草稿保存位置"), null));
        AddDefaultGroup("保存位置", "视频与草稿可独立生成。软件自身视频不需要剪映；草稿供已安装剪映的用户继续编辑，原文件不覆盖。", delivery);
        defaultHint.Style = (Style)Resources["DramaMixHelp"];
        defaults.Children.Add(defaultHint);
        defaults.Children.Add(Action("应用设置", ApplyOutputAsync, true));
        outputPage.Children.Add(Card(defaults, false));
        // Tooltips are matched by the same keys passed to NumberBox; any key without a label in
        // the switch falls back to showing the key itself.
        foreach (var item in numbers)
            item.Value.ToolTip = item.Key switch { "target" => "目标时长", "originalVolume" => "原声音量", "musicVolume" => "音乐音量", "fontSize" => "字号", "captionBottom" => "字幕底部距离", "outline" => "描边宽度", "opacity" => "透明度", "scale" => "画面缩放", "left" => "左侧裁剪", "right" => "右侧裁剪", "top" => "顶部裁剪", "bottom" => "底部裁剪", _ => item.Key };
    }

    private void BuildResults()
    {
        var result = Section("06  检查与输出", "先准备方案并逐份回看来源、声音与字幕，再制作视频或草稿。已保存的方案可加入主轨道继续编辑，暂停后成功成品会复用。");
        progress.Style = (Style)Resources["DramaMixProgress"];
        result.Children.Add(progress);
        resultHint.Style = (Style)Resources["DramaMixHelp"];
        result.Children.Add(resultHint);
        StudioDialog.Column(resultGrid, "方案", nameof(DramaMixPlan.Name), true, 3);
        StudioDialog.Column(resultGrid, "状态", nameof(DramaMixPlan.State), true, 1);
        StudioDialog.Column(resultGrid, "视频", nameof(DramaMixPlan.VideoState), true, 1);
        StudioDialog.Column(resultGrid, "草稿", nameof(DramaMixPlan.DraftState), true, 1);
        TimeColumn(resultGrid, "实际（秒）", nameof(DramaMixPlan.Seconds));
        result.Children.Add(resultGrid);
        selectedHint.Style = (Style)Resources["DramaMixHelp"];
        result.Children.Add(selectedHint);
        result.Children.Add(resultPlayback);
        var results = new WrapPanel();
        results.Children.Add(Action("预览方案", PreviewResultAsync, true));
        // Playback and opening act on the plan that SelectedPlan returns at click time, not on the
        // plan selected when the button was built.
        results.Children.Add(Action("播放成品", () => resultPlayback.ShowAsync(SelectedPlan().Video, uiLifetime.Token), false));
        results.Children.Add(Action("暂停播放", () => resultPlayback.ToggleAsync(uiLifetime.Token), false));
        // Stop is synchronous, so it is wrapped in a completed task to fit the Task-returning
        // delegate that Action takes.
        results.Children.Add(Action("停止成品", () => { resultPlayback.Stop(); return Task.CompletedTask; }, false));
        results.Children.Add(Action("打开成品", () => OpenAsync(SelectedPlan().Video), true));
        results.Children.Add(Action("导出草稿", ExportDraftAsync, true));
        results.Children.Add(Action("打开草稿", () => OpenAsync(SelectedPlan().Draft), true));
        result.Children.Add(results);
        var review = new StackPanel();
        review.Children.Add(Help("对照显示的时间校对字幕文字。这里保留原句范围，保存修改后需重新制作，原成片会保留；更多时间调整可加入主轨道继续编辑。"));
        StudioDialog.Column(captionGrid, "开始", nameof(SmartMixCaptionRow.Start), true, 1);
        StudioDialog.Column(captionGrid, "结束", nameof(SmartMixCaptionRow.End), true, 1);
        StudioDialog.Column(captionGrid, "字幕文字", nameof(SmartMixCaptionRow.Text), false, 5);
        review.Children.Add(captionGrid);
        review.Children.Add(Action("保存校对", SaveReviewAsync, true));
        result.Children.Add(new Expander { Header = "校对字幕", Content = review, Style = (Style)Resources["DramaMixExpander"] });
        outputPage.Children.Add(Card(result, false));
        // The handler skips SelectPlanAsync while binding is set, so refilling the grid from code
        // does not reload a plan; only user selection changes do.
        resultGrid.SelectionChanged += async (_, _) =>
        {
            if (!binding)
                await SelectPlanAsync(resultGrid.SelectedItem as DramaMixPlan);
        };
    }

    private void BindOptions()
    {
        // The flag stays set for the whole method; the nested BindModels call keeps it set because
        // it restores the previous value instead of clearing it.
        binding = true;
        var output = options.Output;
        purpose.SelectedItem = options.Purpose;
        Put("target", options.TargetSeconds);
        requirementMode.SelectedItem = options.RequirementMode;
        recommendationCount.SelectedItem = options.Versions;
        requirements.Text = options.Requirements;
        BindModels();
        // Fractions are shown as percentages and ReadOptions divides them back by 100, so a stored
        // volume of 0.8 appears as 80 and 80 is read back as 0.8.
        Put("originalVolume", output.OriginalVolume * 100);
        Put("musicVolume", output.MusicVolume * 100);
        paths["music"].Text = output.Music?.Path ?? "";
        paths["output"].Text = output.OutputFolder;
        paths["draft"].Text = output.DraftFolder;
        subtitles.IsChecked = output.Subtitles;
        font.SelectedItem = output.Captions.Font;
        Put("fontSize", output.Captions.Size);
        Put("captionBottom", output.Captions.Bottom);
        textColor.Text = output.Captions.TextColor;
        outlineColor.Text = output.Captions.OutlineColor;
        Put("outline", output.Captions.OutlineSize);
        Put("opacity", output.Captions.Opacity * 100);
        ratio.SelectedValue = output.Ratio;
        fill.IsChecked = output.Fill;
        outputMode.SelectedItem = output.OutputMode;
        var frame = output.VisualEffects.Frame;
        effects.IsChecked = output.VisualEffects.Enabled;
        mirrored.IsChecked = frame.Mirrored;
        rotation.SelectedValue = frame.Rotation;
        Put("scale", frame.Scale * 100);
        Put("left", frame.Left * 100);
        Put("right", frame.Right * 100);
        Put("top", frame.Top * 100);
        Put("bottom", frame.Bottom * 100);
        // A default name is filled in only when the box is empty, so text typed by the user
        // survives rebinding; with two saved plans the default is "方案 3".
        if (planName.Text.Length == 0)
            planName.Text = "方案 " + (session.Plans.Count + 1);
        // This sets the flag to false outright rather than restoring an earlier value, so
        // BindOptions must not be called while another bind is in progress.
        binding = false;
    }

    private void BindModels()
    {
        // The previous flag value is saved so that a call from inside BindOptions does not end
        // that method's binding early.
        var old = binding;
        binding = true;
        // Settings are reloaded on each call and only models whose purpose is "analysis" are
        // offered.
        var models = TornerexSettings.Load().Models.Where(value => value.Purpose == "analysis").ToList();
        var saved = TornerexCatalog.Resolve(options.Model);
        // If the saved model is no longer among the analysis models, it is added back so that
        // SelectedValue can still match it and the choice is not lost.
        if (saved is not null && models.All(value => value.Id != saved.Id)) models.Add(saved);
        model.ItemsSource = models;
        model.SelectedValue = options.Model;
        binding = old;
    }

    private void ReadOptions()
    {
        // Edits go to a clone; options is replaced only after Validate returns, so if Validate
        // throws, the current options stay unchanged.
        var value = options.Clone();
        value.Purpose = purpose.SelectedItem as string ?? "";
        value.TargetSeconds = Number("target");
        value.RequirementMode = requirementMode.SelectedItem as string ?? "";
        // Any selection that is not an int becomes 0 versions.
        value.Versions = recommendationCount.SelectedItem is int count ? count : 0;
        value.Requirements = requirements.Text;
        // If nothing is selected, the previous model is kept.
        value.Model = model.SelectedValue as string ?? options.Model;
        // Music and MusicHash are not read from the controls; they come over unchanged from the
        // clone.
        var output = value.Output;
        output.OriginalVolume = Number("originalVolume") / 100;
        output.MusicVolume = Number("musicVolume") / 100;
        output.Subtitles = subtitles.IsChecked == true;
        output.Captions.Font = font.SelectedItem as string ?? "";
        output.Captions.Size = Number("fontSize");
        output.Captions.Bottom = Number("captionBottom");
        output.Captions.TextColor = textColor.Text.Trim();
        output.Captions.OutlineColor = outlineColor.Text.Trim();
        output.Captions.OutlineSize = Number("outline");
        output.Captions.Opacity = Number("opacity") / 100;
        output.Ratio = ratio.SelectedValue as string ?? "";
        output.Fill = fill.IsChecked == true;
        output.OutputMode = outputMode.SelectedItem as string ?? "";
        output.OutputFolder = paths["output"].Text.Trim();
        output.DraftFolder = paths["draft"].Text.Trim();
        output.VisualEffects.Enabled = effects.IsChecked == true;
        // The with expression copies the existing frame and overrides only the listed fields, so
        // any other frame settings are kept.
        output.VisualEffects.Frame = output.VisualEffects.Frame with
        {
            Scale = Number("scale") / 100,
            Mirrored = mirrored.IsChecked == true,
            Rotation = rotation.SelectedValue is int angle ? angle : -1,
            Left = Number("left") / 100,
            Right = Number("right") / 100,
            Top = Number("top") / 100,
            Bottom = Number("bottom") / 100
        };
        value.Validate();
        options = value;
    }

    private void BindSources()
    {
        // The edited episode's id is kept before the rows are cleared, so the same episode can be
        // selected again if it still exists.
        var selected = editingEpisode?.Id;
        binding = true;
        sources.Clear();
        foreach (var source in session.Episodes)
            sources.Add(new(source, thumbnails.GetValueOrDefault(source.Id), session.Episodes.IndexOf(source) + 1));
        // The selection goes to the same episode when it is still present, otherwise to the first
        // episode, or to null when the list is empty.
        editingEpisode = session.Episodes.FirstOrDefault(source => source.Id == selected) ?? session.Episodes.FirstOrDefault();
        sourceGrid.SelectedItem = sources.FirstOrDefault(row => row.Source.Id == editingEpisode?.Id);
        sourceSelector.SelectedItem = sourceGrid.SelectedItem;
        binding = false;
        // These calls come after the flag is cleared because BindSentences sets and clears binding
        // itself.
        BindEpisode();
        BindSentences();
    }

    private void BindEpisode()
    {
        var old = binding;
        binding = true;
        episodeNumber.Text = editingEpisode?.Number.ToString(CultureInfo.InvariantCulture) ?? "";
        episodeName.Text = editingEpisode?.Name ?? "";
        // Both fields are disabled when there is no episode, so nothing can be typed that has no
        // episode to save into.
        episodeName.IsEnabled = episodeNumber.IsEnabled = editingEpisode is not null;
        binding = old;
    }

    private async Task SaveCurrentEpisodeAsync()
    {
        if (editingEpisode is null) return;
        // NumberStyles.None rejects signs, spaces and separators, so "+3" or " 12" fails. The
        // 100-character limit is checked on the untrimmed name, and the exception is left for the
        // caller to report before switching episodes.
        if (!int.TryParse(episodeNumber.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number is < 1 or > 9999 || string.IsNullOrWhiteSpace(episodeName.Text) || episodeName.Text.Length > 100)
            throw new ArgumentException("当前集号需为1至9999，集名需为1至100字，请先修正再切换。");
        var name = episodeName.Text.Trim();
        // When nothing has changed, no write to the session or folder is made.
        if (number == editingEpisode.Number && name == editingEpisode.Name) return;
        await DramaMixProduction.SetEpisodeAsync(session, editingEpisode.Id, number, name, Folder, uiLifetime.Token);
    }

    private async Task MoveEpisodeAsync(int delta)
    {
        // The target index is the current index plus delta; for example, the first episode (index
        // 0) moved by -1 gives -1, which is out of range.
        var id = (editingEpisode ?? throw new IOException("请选择分集。")).Id;
        var from = session.Episodes.FindIndex(episode => episode.Id == id);
        var to = from + delta;
        if (to < 0 || to >= session.Episodes.Count)
        {
            Message.Text = "这一集已在当前顺序的边界。";
            return;
        }
        await RunOperationAsync(token => DramaMixProduction.MoveEpisodeAsync(session, id, to, Folder, token), false);
        Message.Text = "分集顺序已调整，请重新确认集序。已有方案保留当时的分集顺序。";
    }

    private async Task ConfirmOrderAsync()
    {
        await RunOperationAsync(token => DramaMixProduction.ConfirmOrderAsync(session, Folder, token), false);
        // The confirmation message appears only if the session reports the order as confirmed
        // after the operation.
        if (DramaMixProduction.OrderConfirmed(session)) Message.Text = "当前分集名称、集号和顺序已确认，可以检查并分析剧情。";
    }

    private async Task RefreshUsageAsync()
    {
        // Plan names and distinct sentence ids are copied on the UI thread before Task.Run, so the
        // background grouping never reads session.Plans. Distinct counts a plan once even if it
        // picks the same sentence twice.
        var snapshots = session.Plans.Select(plan => (plan.Name, plan.Picks.Select(pick => pick.SentenceId).Distinct().ToArray())).ToArray();
        // The map goes from sentence id to plan names. For example, plan A picking s1, s1, s2 and
        // plan B picking s1 gives s1 → [A, B] and s2 → [A].
        var result = await Task.Run(() => snapshots.SelectMany(plan => plan.Item2.Select(id => (id, plan.Name))).GroupBy(item => item.id).ToDictionary(group => group.Key, group => group.Select(item => item.Name).ToArray()), uiLifetime.Token);
        // The dictionary is replaced as a whole, and every cached row is refreshed, including rows
        // not currently shown.
        usages = result;
        foreach (var row in sentenceBuffers.Values) row.RefreshUsage();
    }

    private bool SelectSentence(Guid id, bool selected)
    {
        // Adding an id that is already selected changes nothing. The method returns false only
        // when the limit blocks a new selection, which lets the row undo the tick.
        if (selected && !options.SelectedSentenceIds.Contains(id))
        {
            if (options.SelectedSentenceIds.Count >= 10000)
            {
                Message.Text = "每批最多选择10000句，请分组建立任务。";
                return false;
            }
            options.SelectedSentenceIds.Add(id);
        }
        else if (!selected)
        {
            // Removing an id that is not in the list does nothing.
            options.SelectedSentenceIds.Remove(id);
        }
        UpdateSelection();
        return true;
    }

    private void BindSentences()
    {
        // The selected sentence's id is kept so the same sentence can be selected again after the
        // rows are rebuilt.
        var selected = (sentenceGrid.SelectedItem as DramaMixSentenceRow)?.Id;
        binding = true;
        sentences.Clear();
        var chosen = options.SelectedSentenceIds.ToHashSet();
        if (editingEpisode is not null) foreach (var value in editingEpisode.Source.Sentences)
        {
            // Rows are cached by sentence id and reused unless the stored sentence differs by !=
            // from the current one. This lets row state survive rebinding while picking up changed
            // sentences.
            if (!sentenceBuffers.TryGetValue(value.Id, out var row) || row.Sentence != value)
                sentenceBuffers[value.Id] = row = new(value, chosen.Contains(value.Id), SelectSentence, id => usages.GetValueOrDefault(id) ?? []);
            sentences.Add(row);
        }
        sentenceGrid.SelectedItem = sentences.FirstOrDefault(row => row.Id == selected) ?? sentences.FirstOrDefault();
        sourceSelector.SelectedItem = sources.FirstOrDefault(row => row.Source.Id == editingEpisode?.Id);
        binding = false;
        BindSentenceDetail();
        UpdateSelection();
    }

    private void BindSentenceDetail()
    {
        var row = sentenceGrid.SelectedItem as DramaMixSentenceRow;
        binding = true;
        originalSentence.Text = row?.OriginalText ?? "";
        editedSentence.Text = row?.EditedText ?? "";
        editedSentence.IsEnabled = row is not null;
        binding = false;
        // Times use the 0.## format, so 12.5 shows as "12.5" and 3 as "3". The counter compares
        // the edited text's length against 160.
        sentenceHint.Text = row is null ? "识别或导入字幕后，可选句并回看对应分集。" : $"第{editingEpisode?.Number}集 · {editingEpisode?.Name} · 原片 {row.Start:0.##}—{row.End:0.##} 秒\n原句保留 · 当前字幕 {row.EditedText.Length}/160字 · 已用方案：{row.UsedBy}";
    }
}
