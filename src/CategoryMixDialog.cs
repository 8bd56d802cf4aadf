/*
 * A WPF dialog for building ordered category video mixes. The user arranges categories and their
 * source videos, sets per-category rules and global settings, then checks capacity, prepares jobs,
 * runs production and reviews results. Control values flow into the editable options through
 * ReadCurrent, which validates a cloned copy before committing. BindCurrent pushes options back
 * into the controls while the binding flag silences change handlers. Long work hands a cloned
 * snapshot to the inherited Begin, awaits Completion and reports through progressUpdates. The
 * production session is then reloaded from Folder. Preview, export and join refuse to run unless
 * the options fingerprint still matches the prepared session.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace VideoWorkbench;

/// <summary>
/// Sealed dialog on top of UtilityDialog. It owns every editor control and keeps the in-memory
/// options and session in step with them.
/// </summary>
internal sealed class CategoryMixDialog : UtilityDialog
{
    /// <summary>
    /// options is the live editable state that the controls read from and write into. session is
    /// the persisted production state, which is replaced whenever it is reloaded from Folder.
    /// </summary>
    CategoryMixOptions options; CategoryMixSession session = new();
    readonly ObservableCollection<CategoryMixCategory> categories = [];
    readonly ObservableCollection<SmartMixMaterialRow> materials = [];
    readonly ListBox categoryList = new() { Height = 140 };
    readonly ListBox inputList = new() { Height = 110 };
    readonly DataGrid sourceGrid = StudioDialog.Table(170), resultGrid = StudioDialog.Table(200), capacityGrid = StudioDialog.Table(140), issueGrid = StudioDialog.Table(110), captionGrid = StudioDialog.Table(160), pickGrid = StudioDialog.Table(130);
    readonly TabControl pages = new();
    readonly StackPanel wizardSources = new(), wizardRules = new(), wizardContent = new(), wizardOutput = new();
    readonly TextBlock wizardContext = new();
    readonly StackPanel setup = new(), review = new(), globalEditor = new(), customEditor = new(), inputEditor = new(), textEditor = new(), audioEditor = new(), voiceEditor = new(), captionEditor = new(), effectsEditor = new();
    readonly TextBlock categoryHint = new(), modeHint = new(), inputHint = new(), voiceHint = new(), captionHint = new(), resultHint = new(), selectedHint = new(), capacityHint = new(), issueHint = new(), inspectionHint = new();
    /// <summary>
    /// numbers is keyed by the short keys passed to NumberBox, which Put, Number and Integer use.
    /// paths holds the read-only boxes for "audio", "music", "output" and "draft".
    /// </summary>
    readonly Dictionary<string, TextBox> numbers = new(); readonly Dictionary<string, TextBox> paths = [];
    readonly TextBox script = new() { AcceptsReturn = true, Height = 155, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxLength = 24000, VerticalContentAlignment = VerticalAlignment.Top };
    readonly TextBox inputName = new() { MaxLength = 80 }, categoryName = new() { MaxLength = 80 }, voiceSearch = new() { MaxLength = 100 }, textColor = new() { MaxLength = 7 }, outlineColor = new() { MaxLength = 7 };
    /// <summary>
    /// The mode strings are compared literally throughout the class, so changing an item here also
    /// needs every comparison changed. The ratio combo shows the first CanvasRatios label as a
    /// follow-source entry and stores the matching CanvasRatios value through SelectedValuePath.
    /// </summary>
    readonly ComboBox mode = new() { ItemsSource = new[] { "自定义", "文案", "音频" } }, order = new() { ItemsSource = new[] { "随机", "顺序" } }, copies = new() { ItemsSource = Enumerable.Range(1, 5).ToArray() }, subtitleMode = new() { ItemsSource = new[] { "自动", "提供字幕", "关闭" } }, outputMode = new() { ItemsSource = new[] { "视频", "草稿", "同时两种" } }, ratio = new() { ItemsSource = CanvasRatios.Labels.Select((name, index) => new Choice<string>(CanvasRatios.Values[index], index == 0 ? "跟随原片" : name)).ToArray(), SelectedValuePath = "Value" }, voice = new(), inputVoice = new(), voiceLanguage = new() { ItemsSource = DubbingVoiceCatalog.Languages }, voiceUse = new() { ItemsSource = DubbingVoiceCatalog.Uses }, font = new() { ItemsSource = CoverProduction.Fonts }, rotation = new() { ItemsSource = new[] { new Choice<int>(0, "不旋转"), new Choice<int>(90, "右转 90°"), new Choice<int>(180, "旋转 180°"), new Choice<int>(270, "左转 90°") }, SelectedValuePath = "Value" }, motion = new() { ItemsSource = new[] { new Choice<string>("none", "无入场"), new Choice<string>("fade", "淡入"), new Choice<string>("slide", "滑入"), new Choice<string>("pan", "平移") }, SelectedValuePath = "Value" };
    readonly CheckBox repeat = new() { Content = "允许同一素材重复使用", Margin = new Thickness(0, 4, 0, 14) }, fill = new() { Content = "铺满画面" }, randomVoices = new() { Content = "每份文案随机选择声音", Margin = new Thickness(0, 8, 0, 16) }, enabledEffects = new() { Content = "开启画面效果", Margin = new Thickness(0, 4, 0, 16) }, mirrored = new() { Content = "左右镜像" };
    readonly MixPreviewPlayback playback = new();
    readonly StackPanel categoryRuleEditor = new(), customRuleEditor = new();
    MediaElement player => playback.Media;
    readonly ProgressBar taskProgress = new() { Minimum = 0, Maximum = 100, Height = 5, Margin = new Thickness(0, 10, 0, 8) };
    /// <summary>
    /// editingCategory and editingInput are the items the rule and content editors currently show.
    /// currentVoice is the global voice picked in the voice list until settings are bound.
    /// </summary>
    CategoryMixCategory editingCategory; VideoMixInput editingInput; DubbingVoice currentVoice = new("male-qn-qingse", "清澈男声", false);
    VideoInfo musicSource; CompositionDocument selectedDocument; CategoryMixJob loadedJob;
    /// <summary>
    /// binding is raised while code fills controls, so SelectionChanged and TextChanged handlers
    /// return early instead of reading half-filled values. selectionVersion lets slow result loads
    /// and previews detect that the selection moved on. reviewFingerprint is the serialized loaded
    /// document, used to spot caption edits. closingSaved lets the second Close pass through the
    /// Closing handler.
    /// </summary>
    string reviewFingerprint = ""; bool binding, closingSaved, joining, loadingResult; int selectionVersion;
    bool playing => playback.Playing;
    /// <summary>
    /// Sentinel voice placed first in each content's voice list. ReadCurrent turns it into a null
    /// voice, meaning the content follows the global voice.
    /// </summary>
    static readonly DubbingVoice FollowVoice = new("__follow__", "跟随全局声音", false);
    /// <summary>
    /// Output commands, such as joining the track, are kept here so UpdateSelectedResult can enable
    /// them only when the loaded document matches the selected result.
    /// </summary>
    readonly List<Button> outputButtons = [];
    /// <summary>
    /// Cancelled in the Closed handler. Every awaited load, probe and save passes its token, so
    /// work started by the window stops once it closes.
    /// </summary>
    readonly CancellationTokenSource uiLifetime = new();
    /// <summary>
    /// Allows one review save at a time, so overlapping selection changes cannot write the same job
    /// concurrently.
    /// </summary>
    readonly SemaphoreSlim reviewSaveGate = new(1, 1);
    /// <summary>
    /// Receives progress from production calls through Report and applies it with ApplyProgress. It
    /// is cleared after each finished operation and disposed when the window closes.
    /// </summary>
    readonly UiLatestProgress<CategoryMixProgress> progressUpdates;

    internal CategoryMixDialog(CompositionDocument document, string? folder = null)
        : base("分类混剪","按分类安排素材和顺序，每个分类独立设置组合规则。统一选择文案、声音或自定义制作，再检查完整声音和分类容量；所有分类都会按顺序进入成片。",
            "categorymix", document, folder)
    {
        // The theme dictionary must be merged before any Resources["..."] lookup below. Otherwise
        // the style casts receive null.
        Width=1180; Height=900; MinWidth=720; FontSize=13;
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("CategoryMixTheme.xaml", UriKind.Relative) });
        taskProgress.Style = (Style)Resources["CategoryMixProgress"];
        AutomationProperties.SetName(this, "分类混剪制作窗口"); progressUpdates = new UiLatestProgress<CategoryMixProgress>(ApplyProgress);
        // The Build methods create the NumberBox entries that BindDirectories and BindCurrent read
        // later, so they must run first. A missing key would throw from the dictionary. Advanced
        // appends expanders in call order, which fixes their order on the wizard steps.
        options = LoadOptions(() => new CategoryMixOptions()); BuildDirectories(); BuildRecipe(); BuildInputs(); BuildVoices(); BuildCaptions(); BuildSound(); BuildPicture(); BuildColor(); BuildAnimation(); BuildOutput(); BuildResults();
        pages.Items.Add(new TabItem { Header="1  添加与设置", Content=setup }); pages.Items.Add(new TabItem { Header="2  检查与成品", Content=review }); Body.Children.Add(pages);
        // The context line showing the current category sits directly above the tab control, so
        // every wizard step can see which category is being edited.
        wizardContext.Style=(Style)Resources["CategoryMixHelp"]; Body.Children.Insert(Body.Children.IndexOf(pages),wizardContext);
        // The first four wizard steps all live on tab 0 and the last one on tab 1. Moving forward
        // goes through ValidateWizardNavigationAsync.
        StudioWizard.Configure(this,pages,[new WizardPage("分类与顺序",0,wizardSources,false),new WizardPage("分类独立规则",0,wizardRules,false),new WizardPage("内容与声音字幕",0,wizardContent,false),new WizardPage("画面与输出设置",0,wizardOutput,false),new WizardPage("分类检查与制作",1)],validateForward:ValidateWizardNavigationAsync);
        // SelectionChanged bubbles up from inner lists and combos, so the Source check keeps
        // playback from stopping on every nested selection. Playback stops only when the tab
        // control itself leaves the review tab.
        pages.SelectionChanged += (_, e) => { if (Equals(e.Source, pages) && pages.SelectedIndex != 1) StopPlayer(); }; Command("保存任务", SaveTaskAsync, false); Command("检查数量", CheckCapacityAsync, false); Command("准备方案", PrepareAsync, false); Command("开始制作", StartAsync, true); OutputCommand("加入轨道", JoinAsync);
        // Buttons are found by caption text, so renaming one of these commands also needs the
        // matching name changed here.
        foreach (var reviewCommand in Commands.Children.OfType<Button>().Where(button => (button.Content as string) is "检查数量" or "准备方案" or "开始制作" or "加入轨道")) StudioWizard.CommandSteps(reviewCommand,4);
        BindDirectories();
        // Once loaded, the saved session is restored, category sources are rescanned with
        // progress, the lists are rebound and thumbnails are fetched. Any failure is only shown in
        // the message line.
        Loaded += async (_, _) => { try { await ReloadSessionAsync(); await CategoryMixProduction.RescanAsync(options.Categories, progressUpdates.Report, uiLifetime.Token); BindDirectories(); await LoadThumbnailsAsync(); } catch (Exception error) { Message.Text = StudioUserText.Reason(error); } };
        // The first close request is cancelled so the task can be saved asynchronously. Close is
        // then called again with closingSaved set, so this handler returns early. A busy window
        // closes without saving. Joining or loading a result blocks the close with a message, and
        // a failed save keeps the window open.
        Closing += async (_, e) => { if (closingSaved || Busy) return; e.Cancel = true; if (joining || loadingResult) { Message.Text = "正在保存或读取所选结果，请稍候再关闭。"; return; } try { await SaveTaskAsync(); closingSaved = true; Close(); } catch (Exception error) { Message.Text = "任务保存未完成，请检查填写内容和保存位置后重试。"; Trace.TraceWarning("分类混剪关闭保存：{0}", error); } };
        // Closing cancels all window-scoped work, stops progress delivery and releases playback.
        Closed += (_, _) => { uiLifetime.Cancel(); progressUpdates.Dispose(); StopPlayer(); }; playback.Failed += error => { Message.Text = "这个文件暂时无法在窗口内播放，可以点击打开成品检查，或重新预览。"; Trace.TraceWarning("分类混剪播放失败：{0}",error); };
    }

    TextBlock Help(string text) => new() { Text = text, Style = (Style)Resources["CategoryMixHelp"] };
    StackPanel Section(string title, string help) { var panel = new StackPanel { Children = { new TextBlock { Text = title, Style = (Style)Resources["CategoryMixTitle"] } } }; if (help.Length > 0) panel.Children.Add(Help(help)); return panel; }
    Border Card(UIElement content, bool primary = false) => new() { Child = content, Style = (Style)Resources[primary ? "CategoryMixPrimaryCard" : "CategoryMixCard"] };
    /// <summary>
    /// Each action button first checks that the window is idle. Cancellation is reported as a pause
    /// that keeps finished work, and any other error is turned into user text instead of escaping
    /// the async click handler.
    /// </summary>
    Button Action(string name, Func<Task> action) { var b = new Button { Content=name, Style=(Style)Resources["CategoryMixAction"] }; AutomationProperties.SetName(b,name); b.Click += async (_,_) => { try { RequireWindowIdle(); await action(); } catch (OperationCanceledException) { Message.Text = "已暂停，完成的内容保留。"; } catch(Exception error){ Message.Text = StudioUserText.Reason(error); } }; return b; }
    /// <summary>
    /// Output commands start disabled. UpdateSelectedResult enables them once a matching result
    /// document has loaded.
    /// </summary>
    Button OutputCommand(string name, Func<Task> action) { var button = Command(name, action, false); outputButtons.Add(button); button.IsEnabled=false; return button; }
    /// <summary>
    /// Adds the window's own join and result-load flags to the base idle check.
    /// </summary>
    void RequireWindowIdle() { RequireIdle(); if (joining||loadingResult) throw new IOException("正在保存或读取结果，请稍候。"); }
    /// <summary>
    /// Moving backward only needs the idle check. Moving forward needs a selected category and
    /// every category holding at least one video. The current fields are then committed, and steps
    /// at index 3 or later also run the stricter settings validation.
    /// </summary>
    Task ValidateWizardNavigationAsync(int from,int to)
    {
        RequireWindowIdle();
        if(to <= from) return Task.CompletedTask;
        if(editingCategory==null || categories.Count==0 || categories.Any(category => category.Sources.Count==0)) throw new IOException("请先为每个必要分类添加视频并选择当前分类，再继续下一步。");
        ReadOptions(false);
        if(to >= 3) options.Settings.Validate(true);
        return Task.CompletedTask;
    }
    /// <summary>
    /// Lays out labelled fields in one column, or in two once the grid is at least 650 px wide, and
    /// reflows on every size change.
    /// </summary>
    Grid Fields(params (string Name, FrameworkElement Control)[] fields)
    {
        var grid = new Grid(); grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        foreach (var field in fields) { var panel = new StackPanel(); panel.Children.Add(new TextBlock { Text=field.Name, Foreground=DubbingDialog.Paint("#BDC7CD"), TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,7) }); if (field.Control is TextBox t) t.Style=(Style)Resources["CategoryMixBox"]; if (field.Control is ComboBox k) k.Style=(Style)Resources["CategoryMixChoice"]; field.Control.HorizontalAlignment=HorizontalAlignment.Stretch; panel.Children.Add(field.Control); grid.Children.Add(panel); }
        grid.SizeChanged += (_,_) => Arrange(); Arrange(); return grid;
        // With 5 fields and 2 columns, (5+2-1)/2 gives 3 rows. Field index 3 lands in row 1,
        // column 1. Rows are only ever added, so a narrowing grid keeps any extra rows at auto
        // height. The 10 px inner margins give a gap only between the two columns.
        void Arrange() { int columns = grid.ActualWidth >= 650 ? 2 : 1; grid.ColumnDefinitions[1].Width = columns == 1 ? new(0) : new(1, GridUnitType.Star); while (grid.RowDefinitions.Count < (fields.Length + columns - 1) / columns) grid.RowDefinitions.Add(new() { Height = GridLength.Auto }); for (int i = 0; i < grid.Children.Count; i++) { var e=(FrameworkElement)grid.Children[i]; Grid.SetRow(e, i / columns); Grid.SetColumn(e, i % columns); e.Margin = new(i % columns == 1 ? 10 : 0,0,columns == 2 && i % columns == 0 ? 10 : 0,16);} }
    }
    /// <summary>
    /// The ToolTip text doubles as the field name in Number and Integer error messages. A repeated
    /// key throws from Dictionary.Add.
    /// </summary>
    TextBox NumberBox(string key,string purpose) { var box=new TextBox { ToolTip=purpose }; AutomationProperties.SetName(box,purpose); numbers.Add(key,box); return box; }
    /// <summary>
    /// Path boxes are read-only. Only pickers and BindCurrent write their text, and ReadCurrent
    /// reads it back.
    /// </summary>
    TextBox PathBox(string key) { var box = new TextBox { IsReadOnly = true, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, Style = (Style)Resources["CategoryMixBox"] }; paths.Add(key, box); return box; }
    UIElement PathPicker(string key,string choose,Func<Task> pick,Action? clear=null) { var box=new StackPanel{Children={PathBox(key)}};var row=new WrapPanel();row.Children.Add(Action(choose,pick));if(clear!=null)row.Children.Add(Action("清除选择",()=>{clear();return Task.CompletedTask ; }));box.Children.Add(row);return box;}
    /// <summary>
    /// The target step is chosen by the title string. Voice, caption and sound mixing go to the
    /// content step and everything else to the output step, so renaming one of those three titles
    /// moves its expander.
    /// </summary>
    void Advanced(string title,string help,UIElement content) { (title == "配音声音" || title == "字幕设置" || title == "声音混合" ? wizardContent : wizardOutput).Children.Add(new Expander { Header = title, Content = Card(new StackPanel { Children = { Help(help), content } }), Style=(Style)Resources["CategoryMixExpander"] }); }
    void BuildDirectories()
    {
        var panel=Section("01  分类与顺序","每个分类都是成片的必要部分，从上到下依次组合。分类名称可以自定义；移动或改名会保留原素材和独立规则。");
        var row=new WrapPanel(); row.Children.Add(Action("添加目录",AddFolderAsync)); row.Children.Add(Action("新增分类",AddCategoryAsync)); row.Children.Add(Action("添加视频",AddFilesAsync)); row.Children.Add(Action("上移分类",()=>MoveCategoryAsync(-1))); row.Children.Add(Action("下移分类",()=>MoveCategoryAsync(1))); row.Children.Add(Action("移除分类",RemoveDirectoryAsync)); panel.Children.Add(row);
        // The order badge binds to the ListBoxItem's AlternationIndex through
        // CategoryOrdinalConverter. The second line shows the source count of each category.
        var template=new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(DockPanel)), }; var badge=new FrameworkElementFactory(typeof(Border)); badge.SetValue(DockPanel.DockProperty,Dock.Left); badge.SetValue(StyleProperty,(Style)Resources["CategoryMixOrderBadge"]); var number=new FrameworkElementFactory(typeof(TextBlock)); number.SetValue(HorizontalAlignmentProperty,HorizontalAlignment.Center); number.SetValue(VerticalAlignmentProperty,VerticalAlignment.Center); number.SetValue(TextBlock.FontWeightProperty,FontWeights.SemiBold); number.SetBinding(TextBlock.TextProperty,new Binding("(ItemsControl.AlternationIndex)") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(ListBoxItem), 1), Converter=new CategoryOrdinalConverter() }); badge.AppendChild(number); template.VisualTree.AppendChild(badge); var text=new FrameworkElementFactory(typeof(StackPanel)); var name=new FrameworkElementFactory(typeof(TextBlock)); name.SetBinding(TextBlock.TextProperty,new Binding(nameof(CategoryMixCategory.Name))); name.SetBinding(FrameworkElement.ToolTipProperty,new Binding(nameof(CategoryMixCategory.Name))); name.SetValue(TextBlock.FontWeightProperty,FontWeights.SemiBold); name.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis); text.AppendChild(name); var count=new FrameworkElementFactory(typeof(TextBlock)); count.SetValue(FrameworkElement.MarginProperty,new Thickness(0,5,0,0));count.SetValue(TextBlock.ForegroundProperty,DubbingDialog.Paint("#ACC1C5"));count.SetBinding(TextBlock.TextProperty,new Binding(nameof(CategoryMixCategory.Sources)+".Count") { StringFormat="{0} 份视频 · 必要分类" });text.AppendChild(count);template.VisualTree.AppendChild(text);
        // AlternationIndex restarts at 0 after AlternationCount items, so badge ordinals are
        // distinct only while the list holds fewer than 100 categories.
        categoryList.AlternationCount = 100; categoryList.ItemsSource=categories;categoryList.ItemTemplate=template;categoryList.ItemContainerStyle=(Style)Resources["CategoryMixItem"]; panel.Children.Add(categoryList); categoryHint.Style=(Style)Resources["CategoryMixHelp"]; panel.Children.Add(categoryHint);
        categoryRuleEditor.Children.Add(Fields(("分类名称",categoryName),("抽取顺序",order)));
        // Minimum and maximum clip lengths sit in customRuleEditor, which UpdateModeVisibility
        // shows only in custom mode. The materials count is shown in every mode.
        customRuleEditor.Children.Add(Fields(("片段最短（0.5至30秒）",NumberBox("min","分类最短片段时长")),("片段最长（不超过60秒）",NumberBox("max","分类最长片段时长")))); categoryRuleEditor.Children.Add(customRuleEditor); categoryRuleEditor.Children.Add(Fields(("每条本类必要素材数（1至100）",NumberBox("materials","每条本类必要素材数"))));
        categoryRuleEditor.Children.Add(repeat); categoryRuleEditor.Children.Add(Help("关闭重复时，本分类本轮的多个成片之间，同一文件内容只用一次；复制改名计同一份。不同分类分别计算，相同内容跨分类时会提示，不能保证整片没有重复。")); categoryRuleEditor.Children.Add(Action("应用全部",ApplyAllAsync)); wizardRules.Children.Add(Card(categoryRuleEditor));
        var sourceTemplate=new DataTemplate(); var image=new FrameworkElementFactory(typeof(System.Windows.Controls.Image)); image.SetValue(WidthProperty,78d); image.SetValue(HeightProperty,46d); image.SetValue(System.Windows.Controls.Image.StretchProperty,Stretch.Uniform); image.SetBinding(System.Windows.Controls.Image.SourceProperty,new Binding(nameof(SmartMixMaterialRow.Thumbnail))); sourceTemplate.VisualTree=image;
        sourceGrid.Columns.Add(new DataGridTemplateColumn { Header="画面", CellTemplate=sourceTemplate, Width=92 }); StudioDialog.Column(sourceGrid,"素材","Name",true,3); StudioDialog.Column(sourceGrid,"时长","Duration",true);sourceGrid.ItemsSource=materials;panel.Children.Add(sourceGrid);
        var actions=new WrapPanel(); actions.Children.Add(Action("预览原片",()=>ShowVideoAsync(SelectedSource().Path))); actions.Children.Add(Action("预览画面",PreviewSourceAsync)); actions.Children.Add(Action("移除素材",RemoveSourceAsync)); panel.Children.Add(actions);
        wizardSources.Children.Add(Card(panel));
        setup.Children.Add(wizardSources); setup.Children.Add(globalEditor); globalEditor.Children.Add(wizardRules); globalEditor.Children.Add(wizardContent); globalEditor.Children.Add(wizardOutput);
        wizardContent.Children.Add(Help("完整内容会按顺序经过全部分类。自定义模式可以保留默认声音与字幕设置；文案或音频模式在这里添加完整内容。"));
        wizardOutput.Children.Add(Help("画面和保存方式统一用于全部分类。返回第一步可选择其他分类，再修改它的独立规则。"));
        // Edits shown for the previous category are committed before editingCategory moves. If
        // that commit fails, the old selection is put back under binding, so this handler does not
        // run again.
        categoryList.SelectionChanged += async (_,_) => { if(binding) return; var next=categoryList.SelectedItem as CategoryMixCategory;try { RequireWindowIdle();ReadCurrent(); editingCategory=next;BindCurrent();await LoadThumbnailsAsync();} catch(Exception error){ binding=true;categoryList.SelectedItem=editingCategory;binding=false;Message.Text=StudioUserText.Reason(error);} };
    }
    void BuildRecipe()
    {
        var panel=Section("02  全局制作方案","声音、字幕、画幅与保存方式统一用于全部分类。画面按分类顺序组合，不会自动判断文案与画面的语义对应。"); panel.Children.Add(Fields(("制作模式",mode))); customEditor.Children.Add(Fields(("制作视频数量（1至30）",NumberBox("videos","制作视频数量")))); panel.Children.Add(customEditor);
        modeHint.Style=(Style)Resources["CategoryMixHelp"]; panel.Children.Add(modeHint); wizardRules.Children.Add(Card(panel,true));
        // Fields are read under the old mode before SwitchMode, so that mode's values are kept. On
        // error the combo is reset to the settings' mode with handlers silenced.
        mode.SelectionChanged += (_,_) => { if(binding) return; var next=mode.SelectedItem as string; try { RequireWindowIdle();ReadCurrent(); options.Settings.SwitchMode(next ?? ""); BindCurrent(); } catch(Exception error) { binding=true; mode.SelectedItem=options.Settings.Mode; binding=false; Message.Text = StudioUserText.Reason(error); } };
    }
    void BuildInputs()
    {
        var panel=Section("03  文案与声音","一份内容会完整经过全部分类，可以制作多份不同画面。更换制作模式会保留原文与已选声音，返回时可继续使用。"); panel.Children.Add(inputList); var buttons=new WrapPanel(); buttons.Children.Add(Action("新增内容",AddInputAsync)); buttons.Children.Add(Action("删除内容",RemoveInputAsync)); panel.Children.Add(buttons);
        panel.Children.Add(Fields(("内容名称",inputName),("每份制作数量",copies))); textEditor.Children.Add(Fields(("这份文案的声音",inputVoice))); textEditor.Children.Add(script); panel.Children.Add(textEditor);
        audioEditor.Children.Add(PathPicker("audio","选择声音",PickAudioAsync)); audioEditor.Children.Add(Help("可选择声音文件，或含原声的视频。使用原声音，不会重新配音。")); panel.Children.Add(audioEditor); inputHint.Style=(Style)Resources["CategoryMixHelp"]; panel.Children.Add(inputHint); inputEditor.Children.Add(Card(panel)); wizardContent.Children.Add(inputEditor);
        // ReadCurrent replaces options.Settings with a validated clone, so the selected list item
        // may be a stale object. The input is therefore found again by Id in the new settings.
        inputList.SelectionChanged += (_,_) => { if(binding) return; var next=inputList.SelectedItem as VideoMixInput; try { RequireWindowIdle();ReadCurrent();editingInput=next is null?null:options.Settings.Inputs.FirstOrDefault(input=>input.Id==next.Id);BindInput(); } catch(Exception error) { binding=true;inputList.SelectedItem=editingInput;binding=false;Message.Text = StudioUserText.Reason(error); } };
    }
    void BuildVoices()
    {
        voiceEditor.Children.Add(Fields(("搜索声音",voiceSearch),("声音语言",voiceLanguage),("用途推荐",voiceUse),("默认声音",voice))); voiceHint.Style=(Style)Resources["CategoryMixHelp"]; voiceEditor.Children.Add(voiceHint);
        // Filter controls are reset with binding raised to avoid three separate refilters.
        // FilterVoices then runs once.
        voiceEditor.Children.Add(Action("清除筛选",()=>{binding=true;voiceSearch.Text="";voiceLanguage.SelectedItem="全部";voiceUse.SelectedItem="全部";binding=false;FilterVoices();return Task.CompletedTask;}));voiceEditor.Children.Add(randomVoices);voiceEditor.Children.Add(Fields(("配音速度（0.5至2）",NumberBox("speed","配音速度"))));Advanced("配音声音","仅文案模式需要在线配音。用途推荐是本软件的选择建议，请按自己的内容试听确认；未标注的声音不代表已验证语言能力。",voiceEditor);
        // currentVoice changes only when a real entry is picked. A filter that hides every entry
        // leaves the previous voice in place.
        voiceSearch.TextChanged += (_,_) => { if(!binding) FilterVoices(); }; voiceLanguage.SelectionChanged += (_,_) => { if(!binding) FilterVoices(); };voiceUse.SelectionChanged += (_,_) => { if(!binding) FilterVoices(); }; voice.SelectionChanged += (_,_) => { if(!binding && voice.SelectedItem is DubbingVoiceEntry pair) { currentVoice=pair.Voice; UpdateVoiceHint(); } };
    }
    void BuildCaptions()
    {
        // Provided cues are stored on the global settings in custom mode and on the selected
        // content in text or audio mode, matching ImportSubtitlesAsync. Style fields are hidden
        // when captions are off, and the import buttons appear only for provided captions.
        var panel=new StackPanel(); panel.Children.Add(Fields(("字幕来源",subtitleMode))); var provided=new WrapPanel(); provided.Children.Add(Action("导入字幕",ImportSubtitlesAsync)); provided.Children.Add(Action("清空字幕",()=>{ReadCurrent();if(editingCategory==null)throw new IOException("请先添加分类。");if(options.Settings.Mode=="自定义")options.Settings.ProvidedCues.Clear();else (editingInput ?? throw new IOException("请选择内容。")).ProvidedCues.Clear();UpdateCaptionHint();return Task.CompletedTask;}));panel.Children.Add(provided);captionHint.Style=(Style)Resources["CategoryMixHelp"];panel.Children.Add(captionHint);
        captionEditor.Children.Add(Fields(("字幕字体",font),("字体大小（24至100）",NumberBox("fontSize","字幕字体大小")),("距底部（20至800）",NumberBox("captionBottom","字幕距底部距离")),("文字颜色",textColor),("描边颜色",outlineColor),("描边宽度（0至10）",NumberBox("outline","字幕描边宽度")),("不透明度（0至100）",NumberBox("opacity","字幕不透明度"))));panel.Children.Add(captionEditor);Advanced("字幕设置","自动字幕会按实际声音识别；提供字幕使用你导入的成品时间字幕。关闭字幕可跳过识别，也不会要求安装识别组件。文案自动字幕跟随实际配音时间。",panel);subtitleMode.SelectionChanged += (_, _) => { captionEditor.Visibility=Equals(subtitleMode.SelectedItem,"关闭")?Visibility.Collapsed:Visibility.Visible;provided.Visibility=Equals(subtitleMode.SelectedItem,"提供字幕")?Visibility.Visible:Visibility.Collapsed; };
    }
    void BuildSound()
    {
        // Volumes are edited as percentages and stored as fractions. Clearing music drops both the
        // probed source and the shown path.
        var panel=new StackPanel(); panel.Children.Add(Fields(("素材原声（0至200）",NumberBox("originalVolume","素材原声音量")),("文案或音频音量（0至200）",NumberBox("voiceVolume","文案或音频音量")),("音乐音量（0至200）",NumberBox("musicVolume","背景音乐音量")))); panel.Children.Add(PathPicker("music","选择音乐",PickMusicAsync,()=>{musicSource=null;paths["music"].Text="";})); Advanced("声音混合","100代表原音量，0代表静音。背景音乐是可选项，较长成片会循环铺满；素材原声和文案声音可以分别调整。",panel);
    }
    void BuildPicture()
    {
        var panel=new StackPanel(); panel.Children.Add(Fields(("画面比例",ratio),("填充方式",fill))); Advanced("画面比例","留边会保留完整画面；铺满可能裁掉边缘。跟随原片会使用第一份素材的比例。",panel);
        // The effect fields stay visible but are disabled until the effects checkbox is ticked.
        var effects=new StackPanel(); effects.Children.Add(enabledEffects); effectsEditor.Children.Add(Fields(("画面缩放（10至300）",NumberBox("scale","画面缩放")),("旋转方向",rotation),("裁去左侧（0至90）",NumberBox("left","裁去左侧比例")),("裁去右侧（0至90）",NumberBox("right","裁去右侧比例")),("裁去顶部（0至90）",NumberBox("top","裁去顶部比例")),("裁去底部（0至90）",NumberBox("bottom","裁去底部比例"))));effectsEditor.Children.Add(mirrored);effects.Children.Add(effectsEditor);Advanced("画面裁剪","开启画面效果后，裁剪、颜色和入场设置一起用于预览与成品。更复杂的叠加、水印或画面处理，可先使用效果处理制作素材。",effects);enabledEffects.Checked += (_,_) => UpdateEffectVisibility(); enabledEffects.Unchecked += (_,_) => UpdateEffectVisibility();
    }
    /// <summary>
    /// Color values are entered as percentages and divided by 100 in ReadCurrent.
    /// </summary>
    void BuildColor() => Advanced("画面颜色","画面效果开启时使用。100代表原对比度与饱和度，亮度和色温以0为原画面。",Fields(("亮度（−30至30）",NumberBox("brightness","画面亮度")),("对比度（50至150）",NumberBox("contrast","画面对比度")),("饱和度（0至200）",NumberBox("saturation","画面饱和度")),("色温（−100至100）",NumberBox("warmth","画面色温"))));
    /// <summary>
    /// Fade lengths are in seconds. The scale values are percentages divided by 100.
    /// </summary>
    void BuildAnimation() => Advanced("入场缩放","画面效果开启时使用。动态缩放不会改变声音长度；淡入淡出不得超过片段时长，请先预览。",Fields(("入场方式",motion),("淡入（秒）",NumberBox("fadeIn","淡入时长")),("淡出（秒）",NumberBox("fadeOut","淡出时长")),("开始缩放（100至150）",NumberBox("startScale","开始动态缩放")),("结束缩放（100至150）",NumberBox("endScale","结束动态缩放"))));
    void BuildOutput()
    {
        var panel=new StackPanel(); panel.Children.Add(Fields(("制作结果",outputMode))); panel.Children.Add(PathPicker("output","视频位置",()=>PickFolderAsync("output","选择视频保存目录")));panel.Children.Add(PathPicker("draft","草稿位置",()=>PickFolderAsync("draft","选择独立草稿保存目录")));Advanced("保存位置","视频可直接播放，草稿可到剪映继续编辑。只选草稿无需先生成视频。这里保存完整分类组合结果；原素材不会覆盖。未选择草稿位置时保存到视频位置下的剪映草稿目录。",panel);
    }
    void BuildResults()
    {
        // The capacity hint shows the full reason for the selected category, because the grid cell
        // may be trimmed.
        var top=Section("04  分类检查","逐类核对必要素材和完整声音是否足够。每份结果须包含全部分类；先解决缺口，再准备方案。检查后可预览、校对或导出草稿。"); inspectionHint.Style=(Style)Resources["CategoryMixHelp"]; top.Children.Add(inspectionHint); StudioDialog.Column(capacityGrid,"分类","DirectoryName",true,2); StudioDialog.Column(capacityGrid,"有效素材","EligibleFiles",true); StudioDialog.Column(capacityGrid,"预计使用","NeededFiles",true); StudioDialog.Column(capacityGrid,"本次份数","RequestedVideos",true); StudioDialog.Column(capacityGrid,"容量","CapacityText",true,2); StudioDialog.Column(capacityGrid,"说明","Reason",true,4); top.Children.Add(capacityGrid); capacityHint.Style=(Style)Resources["CategoryMixHelp"]; top.Children.Add(capacityHint); capacityGrid.SelectionChanged += (_, _) => capacityHint.Text = capacityGrid.SelectedItem is CapacityRow row ? $"{row.DirectoryName}：{row.Reason}" : "选中分类查看完整容量说明。"; review.Children.Add(Card(top));
        // The last column's binding is replaced so durations show at most two decimals.
        var results=Section("05  检查与成品","每份结果独立保存。暂停后已完成的结果可继续使用；修改方案需要重新准备，原成品会保留。"); resultHint.Style=(Style)Resources["CategoryMixHelp"]; results.Children.Add(resultHint); results.Children.Add(taskProgress); StudioDialog.Column(resultGrid,"结果","Name",true,3); StudioDialog.Column(resultGrid,"状态","State",true);StudioDialog.Column(resultGrid,"视频","VideoState",true);StudioDialog.Column(resultGrid,"草稿","DraftState",true);StudioDialog.Column(resultGrid,"时长（秒）","Seconds",true);((DataGridTextColumn)resultGrid.Columns[^1]).Binding=new Binding("Seconds"){StringFormat="0.##"}; results.Children.Add(resultGrid); selectedHint.Style=(Style)Resources["CategoryMixHelp"]; results.Children.Add(selectedHint); results.Children.Add(playback);
        // Playing a finished result needs its video file to exist already. Before that, only a job
        // preview is possible.
        var preview=new WrapPanel(); preview.Children.Add(Action("预览方案",PreviewJobAsync));preview.Children.Add(Action("播放成品",async()=>{var job=SelectedJob();if(!File.Exists(job.Video))throw new IOException("这份结果还没有生成视频，可以先预览方案。");await ShowVideoAsync(job.Video);}));preview.Children.Add(Action("播放暂停",TogglePlaybackAsync));preview.Children.Add(Action("停止播放",()=>{StopPlayer();return Task.CompletedTask;}));preview.Children.Add(Action("打开成品",()=>OpenAsync(SelectedJob().Video)));preview.Children.Add(Action("导出草稿",ExportDraftAsync));preview.Children.Add(Action("打开草稿",()=>OpenAsync(SelectedJob().Draft)));results.Children.Add(preview);
        var caption=Section("校对字幕","直接修改文字后点击保存校对。修改后的方案可以重新制作视频或草稿；旧文件保留供你比较。"); StudioDialog.Column(captionGrid,"开始","Start",true); StudioDialog.Column(captionGrid,"结束","End",true); StudioDialog.Column(captionGrid,"字幕文字","Text",false,5); caption.Children.Add(captionGrid);caption.Children.Add(Action("保存校对",SaveReviewAsync)); results.Children.Add(new Expander { Header="校对字幕",Content=Card(caption),Style=(Style)Resources["CategoryMixExpander"] });
        StudioDialog.Column(pickGrid,"分类","Category",true,2);StudioDialog.Column(pickGrid,"素材","Name",true,3);StudioDialog.Column(pickGrid,"成片位置","At",true);StudioDialog.Column(pickGrid,"素材起点","Start",true);StudioDialog.Column(pickGrid,"时长","Seconds",true);results.Children.Add(new Expander { Header="查看镜头",Content=pickGrid,Style=(Style)Resources["CategoryMixExpander"] });review.Children.Add(Card(results));
        var issues=Section("需要处理","数量检查、素材读取或制作未完成的原因会列在这里。已完成结果仍可查看。"); StudioDialog.Column(issueGrid,"素材或内容","Source",true,2); StudioDialog.Column(issueGrid,"原因","Reason",true,4); issues.Children.Add(issueGrid);issueHint.Style=(Style)Resources["CategoryMixHelp"];issues.Children.Add(issueHint); issueGrid.SelectionChanged += (_,_) => issueHint.Text = issueGrid.SelectedItem is CategoryMixIssue i ? i.Source + "\n" + i.Reason : ""; issues.Children.Add(Action("核对提交",ConfirmSubmissionsAsync));review.Children.Add(Card(issues));
        // Every read-only text column gets ellipsis trimming and a tooltip bound to the same path.
        // captionGrid is left out, so its editable text column keeps the default cell style.
        foreach(var grid in new[]{sourceGrid,resultGrid,capacityGrid,issueGrid,pickGrid})foreach(var column in grid.Columns.OfType<DataGridTextColumn>())if(column.Binding is Binding text)column.ElementStyle=new Style(typeof(TextBlock)){Setters={new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis),new Setter(ToolTipProperty,new Binding(text.Path.Path))}};
        // Pending caption edits of the previously loaded job are saved before the new selection
        // loads. If saving or loading fails, the grid goes back to the job that is still loaded.
        resultGrid.SelectionChanged += async (_,_) => { if(binding)return; selectionVersion++;StopPlayer();try { await SaveLoadedReviewAsync();await LoadSelectedDocumentAsync(); } catch(Exception error){ binding=true;resultGrid.SelectedItem=loadedJob;binding=false;UpdateSelectedResult();Message.Text=StudioUserText.Reason(error); } };
    }

    /// <summary>
    /// Written with the current culture and up to eight decimals, matching what Number parses. For
    /// example, 0.85*100 is 85.00000000000001 and shows as "85".
    /// </summary>
    void Put(string key,double value)=>numbers[key].Text=value.ToString("0.########",System.Globalization.CultureInfo.CurrentCulture);
    double Number(string key)
    {
        // NaN and infinity pass TryParse but are rejected by IsFinite. The error names the field
        // through its ToolTip.
        if(!double.TryParse(numbers[key].Text,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.CurrentCulture,out double value) || !double.IsFinite(value)) throw new ArgumentException("请填写有效的"+numbers[key].ToolTip+"。");
        return value;
    }
    int Integer(string key)
    {
        double value=Number(key);
        // 3 passes and 3.5 is rejected. The range check comes before the cast, so huge values
        // cannot overflow into a wrong int.
        if(value!=Math.Truncate(value) || value>int.MaxValue || value<int.MinValue) throw new ArgumentException(numbers[key].ToolTip+"必须是整数。");
        return (int)value;
    }
    void BindDirectories()
    {
        // The category list is rebuilt from options while keeping the previous selection by Id, or
        // falling back to the first category. binding stops the list's SelectionChanged from
        // committing fields in the middle of a rebuild.
        binding=true;try{Guid? selected=editingCategory?.Id;categories.Clear();foreach(var directory in options.Categories)categories.Add(directory);editingCategory=categories.FirstOrDefault(value=>value.Id==selected)??categories.FirstOrDefault();categoryList.SelectedItem=editingCategory;}finally{binding=false;}BindCurrent();
    }
    void BindCurrent()
    {
        binding=true;try
        {
            categoryRuleEditor.Visibility = editingCategory==null ? Visibility.Collapsed : Visibility.Visible;
            // A default rule keeps the rule fields filled when no category exists.
            materials.Clear();var rule=editingCategory?.Rule ?? new();
            wizardContext.Text = editingCategory==null ? "请在第一步添加分类与视频。" : $"当前分类：{editingCategory.Name} · {editingCategory.Sources.Count} 份视频 · 返回第一步可切换分类，独立规则会保留。";
            if(editingCategory!=null) foreach(var source in editingCategory.Sources) materials.Add(new SmartMixMaterialRow{Info=source});
            sourceGrid.SelectedIndex=materials.Count>0?0:-1;
            categoryName.Text=editingCategory?.Name??"";
            categoryHint.Text = editingCategory==null ? "先添加分类目录，或新增分类后选择视频。" : $"第 {categories.IndexOf(editingCategory)+1} 类 · {editingCategory.Name} · {materials.Count} 份视频\n{editingCategory.Path}";
            // Fractions are shown as percentages, for example 0.8 volume as 80. The language and
            // use filters get "all" only when they have no selection yet, so filters set by the
            // user survive a rebind.
            var s=options.Settings;mode.SelectedItem=s.Mode;order.SelectedItem=rule.Order;Put("min",rule.MinSeconds);Put("max",rule.MaxSeconds);Put("materials",rule.MaterialsPerVideo);Put("videos",s.Videos);repeat.IsChecked=rule.AllowRepeat;copies.SelectedItem=s.Copies;ratio.SelectedValue=s.Ratio;fill.IsChecked=s.Fill;outputMode.SelectedItem=s.OutputMode;paths["output"].Text=s.OutputFolder;paths["draft"].Text=s.DraftFolder;currentVoice=s.Speech.Voice;randomVoices.IsChecked=s.RandomVoices;Put("speed",s.Speech.Speed);voiceLanguage.SelectedItem ??= "全部";voiceUse.SelectedItem ??= "全部";musicSource=s.Music;paths["music"].Text=musicSource?.Path??"";Put("originalVolume",s.OriginalVolume*100);Put("voiceVolume",s.VoiceVolume*100);Put("musicVolume",s.MusicVolume*100);subtitleMode.SelectedItem=s.SubtitleMode;font.SelectedItem=s.Captions.Font;Put("fontSize",s.Captions.Size);Put("captionBottom",s.Captions.Bottom);textColor.Text=s.Captions.TextColor;outlineColor.Text=s.Captions.OutlineColor;Put("outline",s.Captions.OutlineSize);Put("opacity",s.Captions.Opacity*100);
            var visual=s.VisualEffects;enabledEffects.IsChecked=visual.Enabled;Put("scale",visual.Frame.Scale*100);rotation.SelectedValue=visual.Frame.Rotation;mirrored.IsChecked=visual.Frame.Mirrored;Put("left",visual.Frame.Left*100);Put("right",visual.Frame.Right*100);Put("top",visual.Frame.Top*100);Put("bottom",visual.Frame.Bottom*100);Put("brightness",visual.Color.Brightness*100);Put("contrast",visual.Color.Contrast*100);Put("saturation",visual.Color.Saturation*100);Put("warmth",visual.Color.Warmth*100);motion.SelectedValue=visual.Motion;Put("fadeIn",visual.Animation.FadeIn);Put("fadeOut",visual.Animation.FadeOut);Put("startScale",visual.Animation.StartScale*100);Put("endScale",visual.Animation.EndScale*100);
            var id=editingInput?.Id;
            // The content list is bound straight to the settings' input list, which ReadCurrent
            // later swaps for its clone.
            inputList.ItemsSource=s.Inputs;
            editingInput=s.Inputs.FirstOrDefault(input=>input.Id==id)??s.Inputs.FirstOrDefault();
            inputList.SelectedItem=editingInput;
        }
        finally { binding=false; }
        // These run after binding is cleared because each manages the flag itself or only updates
        // visibility and hints.
        BindInput();FilterVoices();UpdateModeVisibility();UpdateEffectVisibility();UpdateSelectedResult();
    }
    void BindInput()
    {
        // The current global voice and the content's own voice are passed to the catalog with the
        // selected entries. FollowVoice is prepended and selected when the content has no voice of
        // its own.
        binding=true;try{var input=editingInput;inputName.Text=input?.Name??"";script.Text=input?.Text??"";paths["audio"].Text=input?.Audio??"";var voices=DubbingVoiceCatalog.Available(input?.Voice is null ? [currentVoice] : [currentVoice,input.Voice]);
        inputVoice.ItemsSource=new[]{FollowVoice}.Concat(voices.Select(entry=>entry.Voice)).ToArray();inputVoice.SelectedItem=input?.Voice is null?FollowVoice:inputVoice.Items.Cast<DubbingVoice>().FirstOrDefault(value=>value==input.Voice);textEditor.IsEnabled=input!=null;audioEditor.IsEnabled=input!=null;inputName.IsEnabled=input!=null;inputHint.Text=input==null?"请新增一份内容。":"当前内容："+input.Name+(input.AudioInfo==null?"":$" · 声音 {input.AudioInfo.Duration:0.##} 秒");UpdateCaptionHint();}finally{binding=false;}
    }
    void ReadCurrent()
    {
        // Nothing is read while controls are being filled. All edits go into clones, so a
        // validation error leaves options unchanged and the commit happens only at the end.
        if(binding)return;var candidate=options.Settings.Clone();var rule=editingCategory?.Rule.Clone();string name=categoryName.Text.Trim();
        // Category names must be 1 to 80 characters without control characters. Clip lengths are
        // read only in custom mode, so other modes keep the rule's earlier values.
        if(rule!=null){if(name.Length<1||name.Length>80||name.Any(char.IsControl))throw new ArgumentException("分类名称需为1至80字。");rule.Order=order.SelectedItem as string??"";rule.MaterialsPerVideo=Integer("materials");rule.AllowRepeat=repeat.IsChecked==true;if(candidate.Mode=="自定义"){rule.MinSeconds=Number("min");rule.MaxSeconds=Number("max");}rule.Validate();}
        if(candidate.Mode=="自定义")candidate.Videos=Integer("videos");
        // Copies fall back to 0 when nothing is selected. ExportDraft is always cleared here, and
        // the output choice is carried by OutputMode.
        candidate.Copies=copies.SelectedItem is int value?value:0;candidate.Ratio=ratio.SelectedValue as string??"";candidate.Fill=fill.IsChecked==true;candidate.OutputMode=outputMode.SelectedItem as string??"";candidate.ExportDraft=false;candidate.OutputFolder=paths["output"].Text.Trim();candidate.DraftFolder=paths["draft"].Text.Trim();
        // Speech speed is read only in text mode. Volumes are stored as fractions, so 150 becomes
        // 1.5.
        candidate.Speech.Voice=currentVoice;if(candidate.Mode=="文案")candidate.Speech.Speed=Number("speed");candidate.RandomVoices=randomVoices.IsChecked==true;candidate.OriginalVolume=Number("originalVolume")/100d;candidate.VoiceVolume=Number("voiceVolume")/100d;candidate.MusicVolume=Number("musicVolume")/100d;candidate.Music=musicSource;
        candidate.SubtitleMode=subtitleMode.SelectedItem as string??"";candidate.Captions.Font=font.SelectedItem as string??"";candidate.Captions.Size=Number("fontSize");candidate.Captions.Bottom=Number("captionBottom");candidate.Captions.TextColor=textColor.Text.Trim();candidate.Captions.OutlineColor=outlineColor.Text.Trim();candidate.Captions.OutlineSize=Number("outline");candidate.Captions.Opacity=Number("opacity")/100d;
        // Percentages become fractions, for example scale 120 becomes 1.2 and left crop 10 becomes
        // 0.1. A missing rotation choice is stored as -1.
        var visual=candidate.VisualEffects;visual.Enabled=enabledEffects.IsChecked==true;var frame=visual.Frame with{Scale=Number("scale")/100d,Mirrored=mirrored.IsChecked==true,Rotation=rotation.SelectedValue is int degrees?degrees:-1};frame.Left=Number("left")/100d;frame.Right=Number("right")/100d;frame.Top=Number("top")/100d;frame.Bottom=Number("bottom")/100d;visual.Frame=frame;visual.Color=new(Number("brightness")/100d,Number("contrast")/100d,Number("saturation")/100d,Number("warmth")/100d);visual.Motion=motion.SelectedValue as string??"";visual.Animation=visual.Animation with{FadeIn=Number("fadeIn"),FadeOut=Number("fadeOut"),StartScale=Number("startScale")/100d,EndScale=Number("endScale")/100d};
        // Content edits apply only in text and audio modes, and script and voice only in text
        // mode. FollowVoice becomes null, and no selection keeps the voice the input already had.
        if(editingInput!=null && candidate.Mode!="自定义"){var input=candidate.Inputs.Single(value=>value.Id==editingInput.Id);input.Name=inputName.Text.Trim();if(candidate.Mode=="文案"){input.Text=script.Text;input.Voice=(inputVoice.SelectedItem as DubbingVoice)==FollowVoice?null:((inputVoice.SelectedItem as DubbingVoice) ?? input.Voice);}}
        // The candidate is validated before it replaces options.Settings, then the rule and name
        // are applied to the category by Id. The content list is rebound to the new input objects,
        // and the category list is refreshed so a renamed category shows at once.
        candidate.Validate(false);options.Settings=candidate;if(editingCategory!=null && rule!=null){editingCategory.Rule=rule;options.Rename(editingCategory.Id,name);}if(editingInput!=null)editingInput=candidate.Inputs.FirstOrDefault(input=>input.Id==editingInput.Id);binding=true;try{inputList.ItemsSource=candidate.Inputs;inputList.SelectedItem=editingInput;categoryList.Items.Refresh();}finally{binding=false;}
    }
    /// <summary>
    /// Commits the fields, copies the list order back into options, then validates everything.
    /// Production paths pass true so empty categories are rejected.
    /// </summary>
    void ReadOptions(bool requireSources) { ReadCurrent(); options.Categories = categories.ToList(); options.Validate(requireSources); }
    void UpdateModeVisibility()
    {
        string current = options.Settings.Mode;
        customEditor.Visibility = current == "自定义" ? Visibility.Visible : Visibility.Collapsed;customRuleEditor.Visibility=customEditor.Visibility;
        inputEditor.Visibility = current == "文案" || current == "音频" ? Visibility.Visible : Visibility.Collapsed;
        textEditor.Visibility = current == "文案" ? Visibility.Visible : Visibility.Collapsed; audioEditor.Visibility = current == "音频" ? Visibility.Visible : Visibility.Collapsed;voiceEditor.Visibility=current=="文案"?Visibility.Visible:Visibility.Collapsed;
        // The whole voice expander is hidden outside text mode by walking up the StackPanel,
        // Border and Expander chain that Advanced builds. If that wrapping changes, the match
        // fails and the expander simply stays visible.
        if(StudioWizard.BusinessParent(voiceEditor) is StackPanel voicePanel&&StudioWizard.BusinessParent(voicePanel) is Border voiceCard&&StudioWizard.BusinessParent(voiceCard) is Expander voiceStep)voiceStep.Visibility=current=="文案"?Visibility.Visible:Visibility.Collapsed;
        foreach(string key in new[]{"min","max","videos"})numbers[key].IsEnabled=current=="自定义";
        numbers["materials"].IsEnabled=editingCategory!=null;
        // The mode hint explains that text and audio modes size clips from the full voice, while
        // custom mode uses the per-category lengths.
        modeHint.Text=current=="自定义"?"按每类的数量和时长组合，每份结果包含全部分类。先检查各分类数量，再准备方案。":current=="文案"?"按完整配音给每类必要镜头分配时长。每类素材数量仍有效，自定义时长不参与；过短声音放不下全部镜头时会提示。准备时会生成声音，开始前会核对服务设置和费用。":"按已有完整声音给每类必要镜头分配时长，全部分类均保留。每类素材数量仍有效，自定义时长不参与。关闭字幕无需在线配音或字幕识别。";
    }
    void UpdateEffectVisibility()
    {
        // Effect-only fields are disabled while effects are off. The values are still read and
        // validated in ReadCurrent.
        bool enabled=enabledEffects.IsChecked==true;effectsEditor.IsEnabled=enabled;foreach(string key in new[]{"brightness","contrast","saturation","warmth","fadeIn","fadeOut","startScale","endScale"})numbers[key].IsEnabled=enabled;motion.IsEnabled=enabled;
    }
    void FilterVoices()
    {
        // The previous binding value is saved and restored, so calls made during binding keep it
        // raised. Candidates are the global voice, every content voice and currentVoice, narrowed
        // by search, language and use. currentVoice is reselected when it survives the filter.
        bool was=binding;binding=true;try{var setup=options.Settings;var filtered=DubbingVoiceCatalog.Available(new[]{setup.Speech.Voice}.Concat(setup.Inputs.Where(input=>input.Voice!=null).Select(input=>input.Voice!)).Append(currentVoice)).Where(entry=>DubbingVoiceCatalog.Matches(entry,voiceSearch.Text,voiceLanguage.SelectedItem as string??"全部",voiceUse.SelectedItem as string??"全部")).ToArray();voice.ItemsSource=filtered;voice.SelectedItem=filtered.FirstOrDefault(entry=>entry.Voice==currentVoice);}finally{binding=was;}UpdateVoiceHint();
    }
    /// <summary>
    /// Three states are reported: no match, current voice hidden by the filter, or current voice
    /// shown.
    /// </summary>
    void UpdateVoiceHint()=>voiceHint.Text="当前声音："+currentVoice.Name+(voice.Items.Count==0 ? "。当前筛选没有结果，可清除搜索或选择全部；已保存声音仍保留。" : voice.SelectedItem==null ? "。当前筛选暂时隐藏了它；选择新声音前仍沿用当前声音。" : "。");
    /// <summary>
    /// Counts global cues in custom mode and the selected content's cues otherwise.
    /// </summary>
    void UpdateCaptionHint()=>captionHint.Text=$"当前已提供 {(options.Settings.Mode=="自定义"?options.Settings.ProvidedCues.Count:editingInput?.ProvidedCues.Count??0)} 条字幕。字幕时间从成片开头计算，每份文案或声音分别保存。";

    async Task AddFolderAsync() { var dialog=new OpenFolderDialog { Title="添加分类目录",Multiselect=true};if(dialog.ShowDialog(DialogOwner)==true)await ImportAsync(dialog.FolderNames); }
    /// <summary>
    /// Image extensions are excluded. With a category selected, the files are imported into it;
    /// otherwise categories come from each file's folder.
    /// </summary>
    async Task AddFilesAsync() { var chooser=new OpenFileDialog { Title=editingCategory==null?"添加视频，按所在目录创建分类":"向当前分类添加视频",Multiselect=true,Filter="视频文件|"+string.Join(';',MediaFileTypes.Visual.Except(MediaFileTypes.Images).Select(@extension=>"*"+@extension))};if(chooser.ShowDialog(DialogOwner)==true)await ImportAsync(chooser.FileNames,editingCategory!=null); }
    /// <summary>
    /// Pending edits are committed first, and the target category Id is captured when importing
    /// into the current category. The import runs through Begin on a clone of options.
    /// </summary>
    async Task ImportAsync(string[] files,bool intoSelected=false)
    {
        ReadOptions(false);
        Guid? selected = intoSelected ? editingCategory?.Id : null;CategoryMixImportResult? imported=null;var baseOptions=options.Clone();
        Begin(baseOptions, async token => imported = await CategoryMixProduction.ImportCategoriesAsync(files, progressUpdates.Report, token)); await Completion;
        // Stops if the window closed, or if the import ended without a result because it was
        // cancelled or failed.
        if(uiLifetime.IsCancellationRequested || imported is null) return;
        progressUpdates.Clear();
        // Results merge into a fresh clone of the current options. Importing into a category
        // merges every imported category into that one; otherwise categories match by path
        // ignoring case. Sources are deduplicated by path, and a pathless category adopts the
        // imported path.
        var next=options.Clone();foreach(var category in imported.Categories){var existing=selected!=null?next.Categories.Single(value=>value.Id==selected):next.Categories.FirstOrDefault(value=>value.Path.Length > 0 && value.Path.Equals(category.Path,StringComparison.OrdinalIgnoreCase));
            if(existing==null)next.Categories.Add(category);else {existing.Sources=existing.Sources.Concat(category.Sources).DistinctBy(info=>info.Path,StringComparer.OrdinalIgnoreCase).ToList();if(existing.Path.Length==0)existing.Path=category.Path;}}
        // The merged options are validated before replacing the live ones, then rebound and saved,
        // and thumbnails load for the newly shown rows.
        next.Validate(false);options=next;BindDirectories();issueGrid.ItemsSource=imported.Issues;await SaveTaskAsync();await LoadThumbnailsAsync();
        Message.Text=$"已添加 {categories.Count} 个分类、{categories.Sum(category=>category.Sources.Count)} 份视频。"+(imported.Issues.Count>0?"部分素材需要检查，原因已列在检查页。":"可调整分类顺序和独立规则。");
    }
    Task AddCategoryAsync()
    {
        // At most 20 categories can be added this way. With 3 existing categories the new one is
        // named "分类 4" and becomes the edited category.
        ReadOptions(false);if(categories.Count>=20)throw new IOException("每批最多20个分类。");var category=new CategoryMixCategory { Name="分类 "+(categories.Count+1) };options.Categories.Add(category);editingCategory=category;BindDirectories();Message.Text="已新增分类，请添加视频并设置本类的必要素材数量。";return Task.CompletedTask;
    }
    Task MoveCategoryAsync(int delta)
    {
        // The target index is the current position plus delta. Moving past either end only shows a
        // message.
        ReadOptions(false);var selected=editingCategory??throw new IOException("请选择分类。");int index=options.Categories.IndexOf(selected)+delta;
        if(index<0 || index>=options.Categories.Count) { Message.Text=delta<0?"这个分类已在最上方。":"这个分类已在最下方。"; return Task.CompletedTask; }
        options.Move(selected.Id,index);BindDirectories();Message.Text="分类顺序已调整，成片将按从上到下的顺序组合。";return Task.CompletedTask;
    }
    Task RemoveDirectoryAsync()
    {
        // Only the visible fields are committed before removal. Clearing editingCategory makes
        // BindDirectories select the first remaining category.
        ReadCurrent();var selected=editingCategory??throw new IOException("请选择分类。");options.Categories.Remove(selected);editingCategory=null;BindDirectories();return Task.CompletedTask;
    }
    Task RemoveSourceAsync()
    {
        // SelectedSource throws when no row is chosen. A chosen row comes from editingCategory's
        // sources, so the category is non-null here.
        ReadCurrent();var source=SelectedSource();editingCategory!.Sources.Remove(source);BindCurrent();return Task.CompletedTask;
    }

    async Task LoadThumbnailsAsync()
    {
        // At most two thumbnails load at once. The row set is copied first, so later changes to
        // materials do not disturb the enumeration.
        using var gate=new SemaphoreSlim(2);
        await Task.WhenAll(materials.Where(row=>row.Thumbnail is null).ToArray().Select(async row =>
        {
            // The wait is outside try, so a cancelled wait never releases a slot it did not take.
            // Cancellation during a load is ignored, and other failures are only logged so one bad
            // file does not stop the rest.
            await gate.WaitAsync(uiLifetime.Token);try{row.Thumbnail=await MediaAssets.ThumbnailAsync(row.Info,uiLifetime.Token);}catch(OperationCanceledException){}catch(Exception error){Trace.TraceWarning("分类混剪缩略图：{0}",error);}finally{gate.Release();}
        }));
    }
    VideoInfo SelectedSource() => (sourceGrid.SelectedItem as SmartMixMaterialRow)?.Info ?? throw new IOException("请选择一份视频素材。");
    Task AddInputAsync()
    {
        // Contents exist only in text and audio modes and are capped at 20. New ones are numbered
        // from the current count.
        ReadCurrent();var setup=options.Settings;if(setup.Mode=="自定义")throw new IOException("文案或音频模式可添加内容。");if(setup.Inputs.Count>=20)throw new IOException("每批最多20份内容。");var input=new VideoMixInput{Name="内容 "+(setup.Inputs.Count+1)};setup.Inputs.Add(input);editingInput=input;BindCurrent();return Task.CompletedTask;
    }
    Task RemoveInputAsync()
    {
        ReadCurrent();if(editingInput==null)throw new IOException("请选择内容。");options.Settings.Inputs.Remove(editingInput);editingInput=null;BindCurrent();return Task.CompletedTask;
    }
    async Task PickAudioAsync()
    {
        ReadCurrent();var input=editingInput??throw new IOException("请先新增或选择内容。");var chooser=new OpenFileDialog{Title="选择声音文件或含原声的视频",Filter="声音与视频|"+string.Join(';',MediaFileTypes.Audio.Concat(MediaFileTypes.Visual.Except(MediaFileTypes.Images)).Distinct().Select(@extension=>"*"+@extension))};if(chooser.ShowDialog(DialogOwner)!=true)return;
        // The file is probed before use. It needs at least one audio track and a length between
        // 0.034 and 7200 seconds, so a 2.5-hour file is refused.
        var info=await new Transcoder().ProbeAsync(chooser.FileName,uiLifetime.Token);if(info.AudioTracks<1 || info.Duration is<0.034 or>7200)throw new IOException("请选择有声音且不超过2小时的文件。");input.Audio=info.Path;input.AudioInfo=info;BindInput();
    }
    async Task PickMusicAsync()
    {
        var chooser=new OpenFileDialog{Title="选择背景音乐",Filter="声音文件|"+string.Join(';',MediaFileTypes.Audio.Select(@extension=>"*"+@extension))};if(chooser.ShowDialog(DialogOwner)!=true)return;
        // Background music only needs an audio track. Its length is not limited here.
        var info=await new Transcoder().ProbeAsync(chooser.FileName,uiLifetime.Token);if(info.AudioTracks<1)throw new IOException("所选文件没有声音。");musicSource=info;paths["music"].Text=info.Path;
    }
    Task PickFolderAsync(string key,string title)
    {
        // A cancelled folder chooser leaves the existing path unchanged.
        var chooser=new OpenFolderDialog{Title=title};if(chooser.ShowDialog(DialogOwner)==true)paths[key].Text=chooser.FolderName;return Task.CompletedTask;
    }

    Task ApplyAllAsync()
    {
        // With a single category nothing is copied. Otherwise the user must confirm before the
        // selected category's rule overwrites the others.
        ReadOptions(false); var selected=editingCategory??throw new IOException("请选择作为样本的分类。");if(categories.Count<2){Message.Text="只有一个分类，无需应用到其他分类。";return Task.CompletedTask;}
        if(MessageBox.Show(DialogOwner,"将当前分类的片段时长、必要素材数、抽取顺序和重复规则应用到其他分类。\n\n分类名称、原素材和分类排列顺序会保留；全局声音、文案、字幕与保存设置不受影响。确定覆盖这些分类规则吗？","应用全部",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return Task.CompletedTask;
        options.ApplyToAll(selected.Id);BindDirectories();Message.Text="分类规则已应用到其他分类。素材、名称、排列顺序与全局设置均已保留。";return Task.CompletedTask;
    }
    async Task ImportSubtitlesAsync()
    {
        ReadCurrent();if(editingCategory==null)throw new IOException("请先添加分类。");var chooser=new OpenFileDialog{Title="导入成片时间字幕",Filter="字幕文件|*.srt"};if(chooser.ShowDialog(DialogOwner)!=true)return;
        // Imported cues replace the existing ones for the current mode's owner, either the global
        // settings or the selected content.
        var cues=await ReadSubtitlesAsync(chooser.FileName,uiLifetime.Token);if(options.Settings.Mode=="自定义")options.Settings.ProvidedCues=cues;else(editingInput??throw new IOException("请选择内容。")).ProvidedCues=cues;UpdateCaptionHint();Message.Text=$"已导入 {cues.Count} 条字幕，准备时会核对字幕与成片时长。";
    }
    internal static Task<List<CaptionCue>> ReadSubtitlesAsync(string file,CancellationToken token) => VideoMixDialog.ReadSubtitlesAsync(file,token);

    /// <summary>
    /// Only jobs from the session's current batch are shown. Jobs from earlier batches stay in the
    /// session but are hidden.
    /// </summary>
    IEnumerable<CategoryMixJob> CurrentJobs => session.Jobs.Where(job => job.Batch == session.Batch);
    CategoryMixJob SelectedJob() => resultGrid.SelectedItem as CategoryMixJob ?? throw new IOException("请选择一份制作结果。");
    /// <summary>
    /// A fingerprint mismatch means options changed after preparation, so previews, exports and
    /// joins would use a stale plan.
    /// </summary>
    void EnsurePrepared() { if(options.Fingerprint()!=session.PreparedFingerprint)throw new IOException("素材或方案已变化，请重新准备方案。原成品会保留。"); CategoryMixProduction.ValidatePrepared(session); }
    async Task ReloadSessionAsync()
    {
        // Session options are adopted only when Folder has no task request file yet and the
        // session holds categories. Otherwise the options loaded in the constructor win.
        session = await CategoryMixSession.LoadAsync(Folder); if(!File.Exists(Path.Combine(Folder,"制作任务.json")) && session.Options.Categories.Count>0) { options=session.Options.Clone(); BindDirectories(); }
        RefreshResults(); await LoadSelectedDocumentAsync();
    }
    void RefreshResults()
    {
        var selected=(resultGrid.SelectedItem as CategoryMixJob)?.Id;var rows=CurrentJobs.ToList();
        // Reselects the same job by Id, or the first row, with handlers silenced so no review save
        // or load starts.
        binding=true;resultGrid.ItemsSource=rows;resultGrid.SelectedItem=rows.FirstOrDefault(job=>job.Id==selected)??rows.FirstOrDefault();binding=false;
        issueGrid.ItemsSource=session.Issues;UpdateSelectedResult();
    }
    void UpdateSelectedResult()
    {
        // Pending jobs are those neither finished nor unfinished, clamped at zero. For example, 10
        // jobs with 6 finished and 1 unfinished leave 3 pending.
        var jobs=CurrentJobs.ToArray();int success=jobs.Count(job=>job.State=="已完成"),failed=jobs.Count(job=>job.State=="未完成"),pending=Math.Max(0,jobs.Length-success-failed);
        resultHint.Text=$"共 {jobs.Length} 份 · 成功 {success} 份 · 未完成 {failed} 份 · 待处理 {pending} 份";
        var selected=resultGrid.SelectedItem as CategoryMixJob;selectedHint.Text=selected==null?"先添加素材并检查数量，再准备方案。":$"{selected.Name} · {selected.Seconds:0.##} 秒"+(selected.Error.Length==0?"":"\n"+selected.Error)+(selected.DraftError.Length==0?"":"\n"+selected.DraftError)+(selected.Warnings.Count==0?"":"\n"+string.Join('\n',selected.Warnings));
        // Output commands need an idle window and a loaded document that belongs to the currently
        // selected job.
        foreach(var button in outputButtons)button.IsEnabled=!Busy && !joining && !loadingResult && selectedDocument!=null && loadedJob?.Id==selected?.Id;
    }
    async Task LoadSelectedDocumentAsync()
    {
        // The version and session are captured first, so a later selection or session swap can
        // detect that this load is stale.
        int version=++selectionVersion;var sessionSnapshot=session;var job=resultGrid.SelectedItem as CategoryMixJob;
        selectedDocument=null;loadedJob=null;reviewFingerprint="";captionGrid.ItemsSource=null;pickGrid.ItemsSource=null;
        // A missing project file is not an error; it means the job has not been prepared yet.
        if(job==null||!File.Exists(job.ProjectFile)||uiLifetime.IsCancellationRequested){loadingResult=false;UpdateSelectedResult();return;}
        loadingResult=true;UpdateSelectedResult();
        try
        {
            var document=await CategoryMixProduction.ReadResultAsync(sessionSnapshot,job,uiLifetime.Token);
            // A newer selection or a closed window discards this result without touching the
            // grids.
            if(version!=selectionVersion||uiLifetime.IsCancellationRequested)return;
            // The serialized document is the baseline that SaveLoadedReviewAsync compares with to
            // detect caption edits.
            selectedDocument=document;loadedJob=job;reviewFingerprint=JsonSerializer.Serialize(document,JsonStore.Options);
            captionGrid.ItemsSource=document.Project.Captions.Cues.Select(cue=>new SmartMixCaptionRow{Cue=cue}).ToList();
            pickGrid.ItemsSource=job.Picks.OrderBy(pick=>pick.At).Select(pick=>new PickRow(pick)).ToList();
        }
        catch(OperationCanceledException){}
        catch(Exception error){if(version==selectionVersion)Message.Text=StudioUserText.Reason(error);}
        finally{if(version==selectionVersion){loadingResult=false;UpdateSelectedResult();}}
    }
    async Task SaveLoadedReviewAsync()
    {
        // Open cell and row edits are committed first, so the serialized comparison sees them.
        captionGrid.CommitEdit(DataGridEditingUnit.Cell,true);captionGrid.CommitEdit(DataGridEditingUnit.Row,true);var document=selectedDocument;var job=loadedJob;
        if(document==null||job==null||JsonSerializer.Serialize(document,JsonStore.Options)==reviewFingerprint)return;
        // The project is validated before taking the gate, so invalid edits throw without waiting.
        // A clone is saved.
        document.Project.Validate(false);await reviewSaveGate.WaitAsync(uiLifetime.Token);
        // The baseline is updated only if the same document is still loaded, so a selection change
        // during the save does not mark the new document as saved.
        try{await CategoryMixProduction.SaveReviewAsync(session,job,document.Clone(),Folder,uiLifetime.Token);if(ReferenceEquals(selectedDocument,document))reviewFingerprint=JsonSerializer.Serialize(document,JsonStore.Options);resultGrid.Items.Refresh();UpdateSelectedResult();}finally{reviewSaveGate.Release();}
    }
    async Task SaveReviewAsync()
    {
        // Saving a review needs a current prepared plan and a loaded result, and the task record
        // is saved afterwards.
        ReadOptions(true); EnsurePrepared(); if(selectedDocument==null)throw new IOException("先准备并选择一份结果。"); await SaveLoadedReviewAsync();await SaveTaskCoreAsync();Message.Text="字幕校对已保存。可重新制作视频或草稿，旧文件保留供你比较。";
    }
    async Task SaveTaskAsync()
    {
        RequireWindowIdle();
        ReadOptions(false);await SaveLoadedReviewAsync();await SaveTaskCoreAsync();Message.Text="任务、分类顺序、独立规则和全局选择已保存。";
    }
    async Task SaveTaskCoreAsync()
    {
        // Options are persisted, copied into the session and saved to Folder. A task entry is then
        // found by its request path, or created, so the task list shows progress.
        await PersistOptionsAsync(options);session.Options=options.Clone();await session.SaveAsync(Folder);
        string request=Path.Combine(Folder,"制作任务.json");var task=(await StudioTasks.ListAsync()).FirstOrDefault(value=>value.Request==request)??new StudioTask { Name="分类混剪",Kind="utility",Folder=Folder,Request=request };
        // The task counts as finished only when the current batch has at least one job and every
        // job succeeded; otherwise it is paused.
        var jobs=CurrentJobs.ToArray();int success=jobs.Count(job=>job.State=="已完成");task.State=jobs.Length>0&&success==jobs.Length?"已完成":"已暂停";task.Stage=$"成功 {success} 份 / 共 {jobs.Length} 份，可继续制作";await StudioTasks.SaveAsync(task);
    }
    void ApplyProgress(CategoryMixProgress value)
    {
        ReportOperationProgress(value.Stage,value.Fraction,value.Total>0?value.Completed:null,value.Total>0?value.Total:null);Message.Text=value.Stage+(value.Total>0?$" · 成功 {value.Completed}/{value.Total} · 未完成 {value.Failed}":"");
        // With totals, the bar counts completed and failed jobs plus the running fraction. For
        // example, 1 done, 1 failed and 0.5 of 4 gives 62.5. Without totals the fraction alone is
        // used.
        taskProgress.Value=value.Total>0?Math.Clamp((value.Completed+value.Failed+value.Fraction)/value.Total*100,0,100):Math.Clamp(value.Fraction*100,0,100);resultGrid.Items.Refresh();UpdateSelectedResult();
    }
    void ShowInspection(CategoryMixInspection inspection)
    {
        // Capacity rows get category names by Id. The capacity column shows the maximum video
        // count only when repeats are off. The review tab opens and the longest full voice is
        // noted when known.
        capacityGrid.ItemsSource=inspection.Capacities.Select(capacity=>{var category=options.Categories.FirstOrDefault(value=>value.Id==capacity.CategoryId);string repeat=category?.Rule.AllowRepeat==true?"按设置":$"最多 {capacity.MaximumVideos} 份";return new CapacityRow(category?.Name??"分类",capacity.EligibleFiles,capacity.NeededFiles,capacity.RequestedVideos,repeat,capacity.Reason);}).ToList();capacityGrid.SelectedIndex=capacityGrid.Items.Count>0?0:-1;issueGrid.ItemsSource=inspection.Issues;pages.SelectedIndex=1;inspectionHint.Text=inspection.Reason+(inspection.LongestSoundSeconds>0?$"\n最长完整声音约 {inspection.LongestSoundSeconds:0.##} 秒；全部必要分类都须有足够画面。":"");
    }
    async Task CheckCapacityAsync()
    {
        // Sources are required and caption edits are saved first, then the inspection runs on a
        // snapshot.
        RequireWindowIdle();ReadOptions(true);await SaveLoadedReviewAsync();CategoryMixInspection? inspection=null;var snapshot=options.Clone();StopPlayer();
        Begin(snapshot, async token => inspection = await CategoryMixProduction.InspectAsync(snapshot, Folder, progressUpdates.Report, token)); await Completion;
        if(uiLifetime.IsCancellationRequested || inspection is null) return;
        progressUpdates.Clear();ShowInspection(inspection);await SaveTaskCoreAsync();Message.Text=inspection.CanCreate?"数量检查通过。可准备方案，再预览和校对；文案配音会在准备时开始。":"当前数量还不足，请查看分类说明，减少结果数量或补充素材后重新检查。";
    }
    async Task PrepareAsync()
    {
        // Inspection runs inside the background step. A failed inspection throws before attempted
        // is set, so nothing is rebound afterwards.
        RequireWindowIdle();ReadOptions(true);await SaveLoadedReviewAsync();StopPlayer();var snapshot=options.Clone();bool prepared=false,attempted=false;
        Begin(snapshot, async token =>
        {
            var inspection=await CategoryMixProduction.InspectAsync(snapshot,Folder,progressUpdates.Report,token);ShowInspection(inspection);if(!inspection.CanCreate)throw new IOException("分类容量或完整声长不足，请按数量检查说明调整后继续。");
            attempted=true;
            try
            {
                session = await CategoryMixProduction.PrepareAsync(snapshot,Folder,progressUpdates.Report,token);prepared=true;
            }
            finally
            {
                // The session is always reloaded from Folder, so partial results show even after a
                // failure or pause.
                session = await CategoryMixSession.LoadAsync(Folder);RefreshResults();
            }
        });
        await Completion;
        if(uiLifetime.IsCancellationRequested)return;
        progressUpdates.Clear();if(!attempted)return;
        // Options come from the reloaded session, but each category's sources are taken from the
        // snapshot by Id. Categories missing from the snapshot end up with an empty list.
        options=session.Options.Clone();foreach(var category in options.Categories)category.Sources=snapshot.Categories.FirstOrDefault(value=>value.Id==category.Id)?.Sources.ToList()??[];BindDirectories();
        await SaveTaskCoreAsync();await LoadSelectedDocumentAsync();
        // Readiness is counted by which jobs have a project file on disk.
        if(prepared){var jobs=CurrentJobs.ToArray();int ready=jobs.Count(job=>File.Exists(job.ProjectFile));Message.Text=ready==0?"还没有准备完成的方案，请选中未完成结果查看原因，处理后继续准备。已成功声音会保留。":ready<jobs.Length?$"已准备 {ready} 份方案，{jobs.Length-ready} 份尚未完成。可以先检查可用结果，也可查看原因后继续。":$"方案已准备，共 {ready} 份。可预览、校对、导出草稿或加入轨道，也可开始制作视频。";}
    }
    async Task StartAsync()
    {
        // Same flow as PrepareAsync, followed by the run. ended is set only when the run returns
        // normally.
        RequireWindowIdle();ReadOptions(true);await SaveLoadedReviewAsync();StopPlayer();var snapshot=options.Clone();bool prepared=false,attempted=false,ended=false;
        Begin(snapshot, async token =>
        {
            var inspection=await CategoryMixProduction.InspectAsync(snapshot,Folder,progressUpdates.Report,token);ShowInspection(inspection);if(!inspection.CanCreate)throw new IOException("分类容量或完整声长不足，请按数量检查说明调整后继续。");
            attempted=true;
            try
            {
                session = await CategoryMixProduction.PrepareAsync(snapshot,Folder,progressUpdates.Report,token);prepared=true;RefreshResults();
                await CategoryMixProduction.RunAsync(session,Folder,progressUpdates.Report,token);ended=true;
            }
            finally
            {
                session = await CategoryMixSession.LoadAsync(Folder);RefreshResults();
            }
        });
        await Completion;
        if(uiLifetime.IsCancellationRequested)return;
        progressUpdates.Clear();if(!attempted)return;
        options=session.Options.Clone();foreach(var category in options.Categories)category.Sources=snapshot.Categories.FirstOrDefault(value=>value.Id==category.Id)?.Sources.ToList()??[];BindDirectories();
        await SaveTaskCoreAsync();await LoadSelectedDocumentAsync();
        if(!prepared) return;
        var jobs=CurrentJobs.ToArray();int success=jobs.Count(job=>job.State=="已完成"),failed=jobs.Count(job=>job.State=="未完成"),unfinished=jobs.Length-success-failed;
        // An interrupted run or leftover jobs report as paused. Otherwise any unfinished jobs are
        // named as failed, or everything is reported done.
        Message.Text=!ended||unfinished>0?$"已暂停或尚未全部完成：成功 {success} 份，待处理 {unfinished} 份，未完成 {failed} 份。可点击开始制作继续。":failed>0?$"成功 {success} 份，{failed} 份未完成。选中结果查看原因。":$"已完成 {success} 份。可以播放视频、打开草稿或加入轨道。";
    }
    async Task PreviewSourceAsync()
    {
        // The preview uses a snapshot of options and the matching category found by Id, so the
        // background work does not see later edits.
        ReadOptions(false);var category=editingCategory??throw new IOException("请选择分类。");var source=SelectedSource();var snapshot=options.Clone();var selected=snapshot.Categories.Single(value=>value.Id==category.Id);StopPlayer();string? file=null;
        Begin(snapshot, async token => file = await CategoryMixProduction.PreviewSourceAsync(snapshot,selected,source,Folder,0,5,progressUpdates.Report,token)); await Completion;
        if(!uiLifetime.IsCancellationRequested && file != null) { progressUpdates.Clear();await ShowVideoAsync(file);Message.Text="正在预览当前分类的画面方案，没有生成配音。"; }
    }
    async Task PreviewJobAsync()
    {
        // The selection version is captured so the preview is not shown if another result was
        // picked meanwhile.
        ReadOptions(true);EnsurePrepared();await SaveLoadedReviewAsync();var job=SelectedJob();int version=selectionVersion;StopPlayer();string? file=null;
        Begin(options.Clone(), async token => file = await CategoryMixProduction.PreviewJobAsync(session,job,Folder,0,5,progressUpdates.Report,token)); await Completion;
        if(!uiLifetime.IsCancellationRequested && file != null && selectionVersion==version) { progressUpdates.Clear();await ShowVideoAsync(file);Message.Text="正在预览分类方案，可暂停播放、校对字幕或继续制作。"; }UpdateSelectedResult();
    }
    async Task ExportDraftAsync()
    {
        ReadOptions(true);EnsurePrepared();await SaveLoadedReviewAsync();var job=SelectedJob();string? draft=null;
        Begin(options.Clone(), async token => draft = await CategoryMixProduction.ExportDraftAsync(session,job,Folder,progressUpdates.Report,token)); await Completion;
        if(uiLifetime.IsCancellationRequested)return;
        // Export results are persisted before the grid refreshes to show the new draft state.
        progressUpdates.Clear();await SaveTaskCoreAsync();resultGrid.Items.Refresh();UpdateSelectedResult();if(draft!=null)Message.Text="草稿已保存，可点击打开草稿查看保存位置，然后在剪映中继续编辑。";
    }
    async Task JoinAsync()
    {
        // The body is disabled and joining is set so no other command or close runs while the
        // result is read.
        RequireWindowIdle();ReadOptions(true);EnsurePrepared();var job=SelectedJob();joining=true;Body.IsEnabled=false;UpdateSelectedResult();
        try
        {
            // The output is cloned into Result and closingSaved is set, so the DialogResult close
            // skips the save-on-close handler.
            await SaveLoadedReviewAsync();await SaveTaskCoreAsync();var output=await CategoryMixProduction.ReadResultAsync(session,job,uiLifetime.Token);Result=output.Clone();closingSaved=true;DialogResult=true;
        }
        finally
        {
            // Once the window has closed, Closed has cancelled uiLifetime, so the body is not
            // re-enabled.
            joining=false;if(!uiLifetime.IsCancellationRequested){Body.IsEnabled=true;UpdateSelectedResult();}
        }
    }

    async Task ConfirmSubmissionsAsync()
    {
        // Lists voice submissions whose outcome is unconfirmed. With none pending, production can
        // continue.
        ReadOptions(false);var pending=await CategoryMixProduction.PendingSubmissionsAsync(session,Folder,uiLifetime.Token);if(pending.Count==0){Message.Text="没有需要核对的声音提交，可以继续制作。";return;}
        var dialog=new StudioDialog("核对提交","中断时可能已经生成声音或扣费。请先在服务平台检查所选内容；确认没有生成可用声音且未扣费后，才允许重新提交。"){Owner=DialogOwner,Width=720,Height=480};var list=new ListBox{ItemsSource=pending,DisplayMemberPath="Name",Height=160,SelectedIndex=0};var confirmed=new CheckBox{Content="我已核对：所选内容没有生成可用声音，且没有扣费",Margin=new Thickness(0,16,0,12)};dialog.Body.Children.Add(list);dialog.Body.Children.Add(confirmed);CategoryMixSubmission? selected=null;
        // Retry needs both a selected submission and the confirmation checkbox; otherwise the
        // dialog stays open with an error.
        dialog.Command("取消",()=>{dialog.DialogResult=false;return Task.CompletedTask;},false);dialog.Command("允许重试",()=>{if(confirmed.IsChecked!=true||list.SelectedItem is not CategoryMixSubmission value)throw new IOException("请先在平台核对所选内容，并勾选确认。");selected=value;dialog.DialogResult=true;return Task.CompletedTask;},true);
        // Only the one confirmed submission is released for resubmission; the others stay pending.
        if(dialog.ShowDialog()==true&&selected!=null){await CategoryMixProduction.ResumeUnconfirmedAsync(session,selected.InputId,Folder,uiLifetime.Token);Message.Text="所选内容已允许重新提交。其他待确认内容仍保留，请逐项核对。";}
    }

    Task OpenAsync(string file)
    {
        // Accepts an existing file or folder and opens it through the shell.
        if(string.IsNullOrWhiteSpace(file)||(!File.Exists(file)&&!Directory.Exists(file)))throw new IOException("这份结果还没有保存，请先制作或导出。");
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(file){UseShellExecute=true});return Task.CompletedTask;
    }
    /// <summary>
    /// Switches to the review tab before playing, since the player lives there.
    /// </summary>
    async Task ShowVideoAsync(string file){ pages.SelectedIndex=1; await playback.ShowAsync(file,uiLifetime.Token); }

    Task TogglePlaybackAsync() => playback.ToggleAsync(uiLifetime.Token);
    void StopPlayer() => playback.Stop();

    /// <summary>
    /// ToString supplies the combo's display text, while SelectedValuePath reads Value.
    /// </summary>
    sealed record Choice<T>(T Value,string Name) { public override string ToString()=>Name; }
    sealed record CapacityRow(string DirectoryName,int EligibleFiles,int NeededFiles,int RequestedVideos,string CapacityText,string Reason);
    /// <summary>
    /// Pick times and lengths are rounded to two decimals for display, and the sort in
    /// LoadSelectedDocumentAsync uses the unrounded At.
    /// </summary>
    sealed record PickRow(CategoryMixPick Pick){public string Category=>Pick.CategoryName;public string Name=>Path.GetFileName(Pick.Source.Path);public double At=>Math.Round(Pick.At,2);public double Start=>Math.Round(Pick.Start,2);public double Seconds=>Math.Round(Pick.Seconds,2);}
}
