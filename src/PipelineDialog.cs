/*
 * Builds a dialog that turns checked production steps, voice, model and subtitle-area choices into
 * a creation recipe, which can be saved for reuse or queued against either the current composition
 * or every video in the library. Read gathers the controls into a validated recipe, and LoadRecipe
 * pushes a saved recipe back into the same controls. Both map the step check boxes to recipe
 * properties by reflection, using the step keys. Toggling steps or batch mode, or changing the
 * voice or speech model, reruns EstimateAsync to rebuild the cost line. On load, saved recipes are
 * listed first, then any initial recipe is applied, then the estimate runs.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace VideoWorkbench;

internal sealed class PipelineDialog : StudioDialog {
    private readonly CompositionDocument document;
    private readonly IReadOnlyList<VideoInfo> library;
    private readonly ComboBox recipes = new();
    private readonly ComboBox voice = new();
    private readonly ComboBox ratio = new();
    private readonly ComboBox speechModel = new();
    private readonly ComboBox analysisModel = new();
    private readonly ComboBox videoModel = new();
    private readonly TextBox name = new() { Text = "我的制作方案" };
    private readonly TextBox title = new();
    private readonly TextBox viewpoint = new();
    private readonly TextBox account = new() { Text = "我的账号" };
    /// <summary>
    /// Keys must match bool property names on CreationRecipe exactly, because Read and LoadRecipe
    /// look them up by reflection and the null-forgiving access throws at runtime on a mismatch.
    /// </summary>
    private readonly Dictionary<string, CheckBox> steps = [];
    private readonly CheckBox batch = new() { Content = "素材库的视频分别制作，加入队列" };
    private readonly CheckBox confirmArea = new() { Content = "已确认字幕区域只包含需要清除的字幕" };
    /// <summary>
    /// Four comma-separated fractions: left, top, width, height. The default covers the bottom 35%
    /// of the frame, since top 0.65 plus height 0.35 reaches 1.
    /// </summary>
    private readonly TextBox area = new() { Text = "0,0.65,1,0.35" };
    /// <summary>
    /// Read maps index 0 to the online provider value and index 1 to "local"; LoadRecipe maps any
    /// other stored value back to index 1.
    /// </summary>
    private readonly ComboBox cleanProvider = new() { ItemsSource = new[] { "典名 AI · 在线处理（推荐）", "本机 CPU · 离线处理（可选）" }, SelectedIndex = 0 };
    private readonly Func<Task> queued;
    private readonly TextBlock estimate = Text("预计费用：准备估算");
internal PipelineDialog(CompositionDocument current, IReadOnlyList<VideoInfo> assets, Func<Task> onQueued, CreationRecipe? initialRecipe = null) : base("一键创作", "选择制作步骤，填好标题和声音后加入队列。可以保存常用方案，依次制作多个视频；中途暂停后继续，完成的步骤保留。清除原字幕前请确认字幕范围。") {
document = current; library = assets; queued = onQueued;
// Choosing a saved recipe overwrites every field the dialog shows.
Field(Body, "已保存方案", recipes); recipes.SelectionChanged += (_, _) => { if (recipes.SelectedItem is CreationRecipe chosen) LoadRecipe(chosen); };
var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 }; Field(grid, "方案名称", name); Field(grid, "新封面标题", title); Field(grid, "补充观点", viewpoint); Field(grid, "账号名称", account); Body.Children.Add(grid);
// The third tuple element is the initial checked state, so dubbing, rewrite, captions and cover
// start selected.
var choices = new WrapPanel(); foreach (var (key, label, low) in new[] { ("Crop", "基础裁剪", false), ("CleanSubtitles", "清除原字幕", false), ("Creative", "画面改编", false), ("Scenes", "镜头分段", false), ("Dubbing", "替换配音", true), ("Rewrite", "改写配音文案", true), ("Captions", "生成字幕", true), ("Cover", "制作封面", true), ("Retranscode", "重新转码", false), ("Export", "导出成品", false) }) { var box = new CheckBox { Content = label, IsChecked = low, Margin = new(0, 10, 18, 8) }; steps[key] = box; choices.Children.Add(box); }
Body.Children.Add(choices);
var settings = TornerexSettings.Load(); voice.ItemsSource = MultiRoleProduction.Voices(); voice.SelectedIndex = 0;
ratio.ItemsSource = CanvasRatios.Values; ratio.SelectedItem = current.AspectRatio;
speechModel.ItemsSource = TornerexCatalog.BuiltIn.Where(m => m.Purpose == "speech").ToArray(); speechModel.DisplayMemberPath = "Name";
// Prefers the built-in speech model matching the saved setting and falls back to the first
// built-in one; First throws if the catalog has no speech model.
speechModel.SelectedItem = TornerexCatalog.BuiltIn.Where(m => m.Purpose == "speech").ToArray().FirstOrDefault(m => m.Id == settings.SpeechModel) ?? TornerexCatalog.BuiltIn.Where(m => m.Purpose == "speech").ToArray().First();
// These two lists come from the saved settings and stay unselected if the saved id is absent; Read
// then keeps the settings' own id.
analysisModel.ItemsSource = settings.Models.Where(m => m.Purpose == "analysis").ToList(); analysisModel.DisplayMemberPath = "Name"; analysisModel.SelectedItem = settings.Models.FirstOrDefault(m => m.Id == settings.AnalysisModel);
videoModel.ItemsSource = settings.Models.Where(m => m.Purpose == "video").ToList(); videoModel.DisplayMemberPath = "Name"; videoModel.SelectedItem = settings.Models.FirstOrDefault(m => m.Id == settings.VideoModel);
var models = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 }; Field(models, "声音", voice); Field(models, "成品比例", ratio); Field(models, "配音模型", speechModel); Field(models, "文案模型", analysisModel); Field(models, "画面模型", videoModel); Body.Children.Add(models);
// Awaits the clone dialog's Completion even when it is cancelled, then reloads the voices. The new
// voice is selected only if the dialog returned true; otherwise the first voice in the reloaded
// list is used.
var cloneVoice = new Button { Content = "＋ 克隆声音", HorizontalAlignment = HorizontalAlignment.Left, Margin = new(0, 4, 0, 12), Background = DubbingDialog.Paint("#42D7CE"), Foreground = DubbingDialog.Paint("#082B29") }; cloneVoice.Click += async (_, _) => { var dialog = new VoiceCloneDialog() { Owner = this }; var ok = dialog.ShowDialog() == true; await dialog.Completion; voice.ItemsSource = MultiRoleProduction.Voices(); voice.SelectedItem = ((IEnumerable<DubbingVoice>)voice.ItemsSource).FirstOrDefault(v => v.Id == (ok ? dialog.Result?.Id : null)) ?? ((IEnumerable<DubbingVoice>)voice.ItemsSource).First(); }; Body.Children.Add(cloneVoice);
Field(Body, "去字幕处理方式", cleanProvider); Body.Children.Add(Text("新方案优先典名在线处理，上传所选片段并按量计费；人物细节可能改变，每个片段支持2秒至2分钟，建议先在“硬字幕清除”中预览。本机CPU为离线选项，首次需准备模型和空间，无需独立显卡。保存的旧方案保留原处理方式。"));
Field(Body, "字幕区域：左边距、顶部距离、宽度、高度（画面比例，0至1）", area); Body.Children.Add(confirmArea); batch.Margin = new(0, 18, 0, 4); Body.Children.Add(batch); Body.Children.Add(Text("默认清除范围为画面底部35%。需要精细框选时，请先使用“硬字幕清除”。队列不会替你判断画面和观点是否合适，完成后请检查成品。"));
// Handlers are async lambdas with no caller to observe errors, so EstimateAsync catches its own
// exceptions.
Body.Children.Add(estimate); foreach (var box in steps.Values) { box.Checked += async (_, _) => await EstimateAsync(); box.Unchecked += async (_, _) => await EstimateAsync(); }
voice.SelectionChanged += async (_, _) => await EstimateAsync(); speechModel.SelectionChanged += async (_, _) => await EstimateAsync(); batch.Checked += async (_, _) => await EstimateAsync(); batch.Unchecked += async (_, _) => await EstimateAsync();
// Saving goes through Read, so a missing voice or speech model, or a recipe that fails validation,
// throws before anything is written; the list is reloaded afterwards.
Command("关闭", () => { Close(); return Task.CompletedTask; }); Command("保存制作方案", async () => { await Read().SaveAsync(); await RefreshAsync(); Message.Text = "制作方案已保存。"; });
Command("加入制作队列", async () => {
var recipe = Read(); var inputs = new List<CompositionDocument>();
// Batch mode builds one single-clip project per library video, spanning the whole file, in the
// recipe's aspect ratio; the current document is not used.
if (batch.IsChecked == true) foreach (var item in library.Where(i => i.Kind == MediaKind.Video)) {
    var project = new CompositionProject { Engaged = true };
    project.Tracks[0].Clips.Add(new(Guid.NewGuid(), item.Path, item, 0, 0, item.Duration, false, null, false, 1, 0, 0, 1, "none", null, default, 0, 0, default, null));
    inputs.Add(StudioStorage.Document(project, recipe.Output.AspectRatio)); }
else inputs.Add(document);
// Batch mode with no library videos leaves the list empty and stops here.
if (inputs.Count == 0 || inputs.Any(i => !i.Project.Clips.Any())) throw new IOException("请导入视频并加入轨道，或选择素材库分别制作。");
foreach (var input in inputs) {
    // Every input is validated and cropped before any is queued, so one failing input stops the
    // whole batch. Crop changes the project in place.
    input.Project.Validate(); if (input.Project.Duration > 600) throw new IOException("一键创作单次支持10分钟，请先剪短素材。");
    if (recipe.Crop) CreationPipeline.Crop(input.Project);
    // Online subtitle cleaning only accepts video clips of 2 to 120 seconds with at most one audio
    // track; for example, a 150-second clip aborts the queueing here.
    if (recipe.CleanSubtitles && recipe.CleanProvider == "tornerex" && input.Project.Clips.Any(c => c.Info.Kind == MediaKind.Video && (c.Duration is < 2 or > 120 || c.Info.AudioTracks > 1))) throw new IOException("云端去字幕需要每段2秒至2分钟、至多一条声音。请先调整片段或选择本机AI。"); }
foreach (var item in inputs) await StudioQueue.AddCreationAsync(item, recipe);
await queued(); Message.Text = $"已加入{inputs.Count}个制作任务，可在任务中心暂停、继续和查看结果。";
}, true);
// The recipe list is filled before the initial recipe is loaded, and the estimate runs last so it
// reflects the loaded steps.
Loaded += async (_, _) => { try { await RefreshAsync(); if (initialRecipe != null) LoadRecipe(initialRecipe); await EstimateAsync(); } catch (Exception exception) { Message.Text = StudioUserText.Reason(exception); } };
}
/// <summary>
/// Adds a known cost only for dubbing and flags other priced steps as unknown instead of guessing
/// their cost.
/// </summary>
private async Task EstimateAsync() {
    try {
        var settings = await Spending.SettingsAsync(); decimal total = 0; var unknown = false;
        // Batch mode uses one duration per library video; otherwise it uses only the current
        // project's duration.
        var durations = batch.IsChecked == true ? library.Where(i => i.Kind == MediaKind.Video).Select(i => i.Duration).ToArray() : [document.Project.Duration];
        // Per video, adds duration/3600×2.5 plus the speech estimate for placeholder text of five
        // characters per second, clamped to 1..24000. For example, 120 s adds 0.0833 plus the
        // estimate for 600 characters. A null estimate, or a checked rewrite step, marks the total
        // as incomplete.
        if (steps["Dubbing"].IsChecked == true && voice.SelectedItem is DubbingVoice chosenVoice) { foreach (var duration in durations) { total += (decimal)duration / 3600m * 2.5m; var speech = Spending.Speech(new() { Voice = chosenVoice, Model = (speechModel.SelectedItem as TornerexModel)?.Id ?? "speech-2.8-hd" }, new string('字', (int)Math.Clamp(duration * 5, 1, 24000))).Estimate(settings); if (speech == null) unknown = true; else total += speech.Value; } if (steps["Rewrite"].IsChecked == true) unknown = true; }
        // && binds tighter than ||, so the creative step alone, or subtitle cleaning with the
        // online provider, marks the total unknown.
        if (steps["Creative"].IsChecked == true || steps["CleanSubtitles"].IsChecked == true && cleanProvider.SelectedIndex == 0) unknown = true;
        estimate.Text = $"预计制作 {durations.Length} 个视频 · 已知部分约 {total:0.####} 元" + (unknown ? " · 文案、画面或配音费用待确认，提交前会提示" : " · 实际费用以平台账单为准") + $"\n当前单次预算 {settings.TaskLimit:0.##} 元，今日预算 {settings.DailyLimit:0.##} 元；已有结果优先复用。";
    } catch (Exception exception) { estimate.Text = "费用估算暂不可用：" + StudioUserText.Reason(exception); }
}
private async Task RefreshAsync() => recipes.ItemsSource = await CreationRecipe.AllAsync();
private CreationRecipe Read() {
// Throws when no voice or speech model is selected, and a missing ratio becomes "source". Models
// start from freshly loaded settings and are overridden below.
var recipe = new CreationRecipe { Name = name.Text.Trim(), Title = title.Text.Trim(), Viewpoint = viewpoint.Text.Trim(), Account = account.Text.Trim(), Voice = new() { Voice = (voice.SelectedItem as DubbingVoice) ?? throw new IOException("请选择声音。"), Model = (speechModel.SelectedItem as TornerexModel)?.Id ?? throw new IOException("请选择配音模型。"), RequireRewrite = steps["Rewrite"].IsChecked == true }, Output = new() { AspectRatio = ratio.SelectedItem as string ?? "source" }, Models = TornerexSettings.Load(), ConfirmSubtitleArea = confirmArea.IsChecked == true };
// Copies each step check box onto the recipe property of the same name.
foreach (var item in steps) typeof(CreationRecipe).GetProperty(item.Key)!.SetValue(recipe, item.Value.IsChecked == true);
// Keeps the settings' model id when the combo box has no selection.
recipe.Models.AnalysisModel = (analysisModel.SelectedItem as TornerexModel)?.Id ?? recipe.Models.AnalysisModel;
// For official voices, the first catalog voice id is stored in the model settings instead of the
// chosen voice's own id.
recipe.Models.VideoModel = (videoModel.SelectedItem as TornerexModel)?.Id ?? recipe.Models.VideoModel; recipe.Models.SpeechModel = recipe.Voice.Model; recipe.Models.Voice = recipe.Voice.Voice.Official ? TornerexCatalog.Voices[0].Id : recipe.Voice.Voice.Id;
    // Parts that fail to parse become NaN rather than throwing here. Invariant culture means '.'
    // is always the decimal point, matching how LoadRecipe writes the values.
    recipe.CleanProvider = cleanProvider.SelectedIndex == 0 ? "tornerex" : "local"; recipe.SubtitleBox = area.Text.Split(',').Select(v => double.TryParse(v.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var n) ? n : double.NaN).ToArray(); recipe.Validate(); return recipe;
}
private void LoadRecipe(CreationRecipe value) {
    // If the saved voice or speech model is not in the current lists, the selection becomes null
    // and Read throws until the user picks one.
    name.Text = value.Name; title.Text = value.Title; viewpoint.Text = value.Viewpoint; account.Text = value.Account; ratio.SelectedItem = value.Output.AspectRatio; voice.SelectedItem = ((IEnumerable<DubbingVoice>)voice.ItemsSource).FirstOrDefault(v => v.Id == value.Voice.Voice.Id); speechModel.SelectedItem = TornerexCatalog.BuiltIn.Where(m => m.Purpose == "speech").ToArray().FirstOrDefault(m => m.Id == value.Voice.Model); cleanProvider.SelectedIndex = value.CleanProvider == "tornerex" ? 0 : 1;
    analysisModel.SelectedItem = ((IEnumerable<TornerexModel>)analysisModel.ItemsSource).FirstOrDefault(m => m.Id == value.Models.AnalysisModel); videoModel.SelectedItem = ((IEnumerable<TornerexModel>)videoModel.ItemsSource).FirstOrDefault(m => m.Id == value.Models.VideoModel);
    // Reverse of Read's reflection loop; the cast throws if a step key has no bool property.
    foreach (var step in steps) step.Value.IsChecked = (bool)typeof(CreationRecipe).GetProperty(step.Key)!.GetValue(value)!; confirmArea.IsChecked = value.ConfirmSubtitleArea;
    // Written with invariant culture so that Read parses the same numbers back.
    area.Text = string.Join(",", value.SubtitleBox.Select(v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));
}
}
