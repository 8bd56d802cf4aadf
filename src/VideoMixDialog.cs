/*
 * Builds a WPF dialog for making batches of mixed videos. The user adds folders or video files as
 * directories and edits separate settings for each one, then checks capacity, prepares plans,
 * renders, and reviews the results. BindCurrent pushes the selected directory's VideoMixSettings
 * into the controls, and ReadCurrent reads them back into a validated clone. A shared binding flag
 * mutes change handlers while the controls are being filled. Each long operation snapshots the
 * options, hands a VideoMixProduction call to Begin, awaits Completion, then reloads the session,
 * rebinds and saves the task record. The review page tracks a JSON fingerprint so caption edits
 * are saved only when they changed, and a selectionVersion counter discards result loads that a
 * newer selection has overtaken.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;

namespace VideoWorkbench; internal sealed class VideoMixDialog:UtilityDialog{
/// <summary>
/// Sentinel entry at the head of the per-input voice list. ReadCurrent stores null on the input
/// when it is chosen, so that input uses the directory's default voice. BindInput selects it again
/// whenever an input's Voice is null.
/// </summary>
static readonly DubbingVoice FollowVoice=new("__follow__","跟随目录声音",false);
/// <summary>
/// options is the directory list that is saved and validated. session holds the prepared jobs
/// loaded from Folder. directories is the observable copy of options.Directories that directoryList
/// shows, and it is rebuilt by BindDirectories.
/// </summary>
VideoMixOptions options;VideoMixSession session=new();readonly System.Collections.ObjectModel.ObservableCollection<VideoMixDirectory>directories=[];
/// <summary>
/// Rows for sourceGrid, rebuilt by BindCurrent from the directory being edited. Their Thumbnail
/// stays null until LoadThumbnailsAsync fills it.
/// </summary>
readonly System.Collections.ObjectModel.ObservableCollection<SmartMixMaterialRow>materials=[];
readonly ListBox directoryList=new(){Height=140},inputList=new(){Height=110};
readonly DataGrid sourceGrid=StudioDialog.Table(170),resultGrid=StudioDialog.Table(200),capacityGrid=StudioDialog.Table(140),issueGrid=StudioDialog.Table(110),captionGrid=StudioDialog.Table(160),pickGrid=StudioDialog.Table(130);
readonly TabControl pages=new();readonly StackPanel setup=new(),review=new();
readonly StackPanel directoryEditor=new(),customEditor=new(),inputEditor=new(),textEditor=new(),audioEditor=new(),voiceEditor=new(),captionEditor=new(),effectsEditor=new();
readonly StackPanel wizardSources=new(),wizardRules=new(),wizardContent=new(),wizardOutput=new();readonly TextBlock wizardContext=new();
readonly TextBlock directoryHint=new(),modeHint=new(),inputHint=new(),voiceHint=new(),captionHint=new(),resultHint=new(),selectedHint=new(),capacityHint=new(),issueHint=new();
/// <summary>
/// numbers maps a key to a TextBox that NumberBox registers, and Put, Number and Integer look
/// fields up by that key. A key registered twice would throw during construction. paths holds the
/// read-only "audio", "music", "output" and "draft" boxes.
/// </summary>
readonly Dictionary<string,TextBox>numbers=[],paths=[];
readonly TextBox script=new(){AcceptsReturn=true,Height=155,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,MaxLength=24000,VerticalContentAlignment=VerticalAlignment.Top};
readonly TextBox inputName=new(){MaxLength=80},voiceSearch=new(){MaxLength=100},textColor=new(){MaxLength=7},outlineColor=new(){MaxLength=7};
readonly ComboBox mode=new(){ItemsSource=new[]{"自定义","文案","音频"}},order=new(){ItemsSource=new[]{"随机","顺序"}},copies=new(){ItemsSource=Enumerable.Range(1,5).ToArray()},
subtitleMode=new(){ItemsSource=new[]{"自动","提供字幕","关闭"}},outputMode=new(){ItemsSource=new[]{"视频","草稿","同时两种"}},
ratio=new(){ItemsSource=CanvasRatios.Labels.Select((name,index)=>new Choice<string>(CanvasRatios.Values[index],index==0?"跟随原片":name)).ToArray(),SelectedValuePath=nameof(Choice<string>.Value)},
voice=new(),inputVoice=new(),voiceLanguage=new(){ItemsSource=DubbingVoiceCatalog.Languages},voiceUse=new(){ItemsSource=DubbingVoiceCatalog.Uses},font=new(){ItemsSource=CoverProduction.Fonts},
rotation=new(){ItemsSource=new Choice<int>[]{new(0,"不旋转"),new(90,"右转 90°"),new(180,"旋转 180°"),new(270,"左转 90°")},SelectedValuePath=nameof(Choice<int>.Value)},
motion=new(){ItemsSource=new Choice<string>[]{new("none","无入场"),new("fade","淡入"),new("slide","滑入"),new("pan","平移")},SelectedValuePath=nameof(Choice<string>.Value)};
readonly CheckBox repeat=new(){Content="允许同一素材重复使用"},fill=new(){Content="铺满画面"},randomVoices=new(){Content="每份文案随机选择声音"},enabledEffects=new(){Content="开启画面效果"},mirrored=new(){Content="左右镜像"};
readonly MediaElement player=new(){Height=260,LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Close,ScrubbingEnabled=true,Stretch=Stretch.Uniform};
readonly ProgressBar taskProgress=new(){Minimum=0,Maximum=100,Height=5,Margin=new(0,10,0,8)};readonly List<Button>outputButtons=[];
/// <summary>
/// uiLifetime is cancelled in Closed and stops thumbnail loads, probes, saves and result loads.
/// reviewSaveGate lets only one caption review save run at a time, and playbackGate does the same
/// for play/pause toggles.
/// </summary>
readonly CancellationTokenSource uiLifetime=new();readonly SemaphoreSlim reviewSaveGate=new(1,1),playbackGate=new(1,1);
/// <summary>
/// Reports from production calls go through progressUpdates, which applies them with ApplyProgress.
/// Operations call Clear when they finish.
/// </summary>
readonly UiLatestProgress<VideoMixProgress>progressUpdates;
/// <summary>
/// currentVoice is the directory's default voice as edited in the voice combo. BindCurrent replaces
/// it from the settings, and ReadCurrent writes it back into Speech.Voice.
/// </summary>
VideoMixDirectory?editingDirectory;VideoMixInput?editingInput;DubbingVoice currentVoice=new("male-qn-qingse","清澈男声",false);VideoInfo?musicSource;
/// <summary>
/// selectedDocument and loadedJob are the result shown in the caption and clip grids.
/// reviewFingerprint is the document's serialized JSON as last loaded or saved, and it is compared
/// to detect caption edits.
/// </summary>
CompositionDocument?selectedDocument;VideoMixJob?loadedJob;string reviewFingerprint="";
/// <summary>
/// binding mutes selection and text handlers during programmatic updates. closingSaved lets the
/// next Closing pass straight through. joining and loadingResult block commands and window closing.
/// playing records whether the player was last told to play. selectionVersion invalidates result
/// loads that are out of date.
/// </summary>
bool binding,closingSaved,joining,loadingResult,playing;int selectionVersion;
internal VideoMixDialog(CompositionDocument document,string?folder=null):base("视频混剪","把素材按目录添加，分别选择自定义、文案或声音制作。先检查实际数量，再制作视频或剪映草稿；每个目录的手动设置会独立保留。",
"videomix",document,folder){
// The theme dictionary must be merged before any Resources[...] style lookup below, because every
// Build method fetches its styles by key.
Width=1180;Height=900;MinWidth=720;FontSize=13;Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new("VideoMixTheme.xaml",UriKind.Relative)});
taskProgress.Style=(Style)Resources["VideoMixProgress"];AutomationProperties.SetName(this,"视频混剪制作窗口");
progressUpdates=new(ApplyProgress);
// Passes a factory that creates a new VideoMixOptions, used as the fallback for LoadOptions.
options=LoadOptions(()=>new VideoMixOptions());
// The order of these calls matters. Advanced appends expanders to wizardContent or wizardOutput in
// call order, and the Build methods register every number key that BindCurrent later fills through
// Put. A missing key would throw there.
BuildDirectories();BuildRecipe();BuildInputs();BuildVoices();BuildCaptions();BuildSound();BuildPicture();BuildColor();BuildAnimation();BuildOutput();BuildResults();
pages.Items.Add(new TabItem{Header="1  添加与设置",Content=setup});pages.Items.Add(new TabItem{Header="2  检查与成品",Content=review});
// Places the step context text directly above the tab control.
Body.Children.Add(pages);wizardContext.Style=(Style)Resources["VideoMixHelp"];Body.Children.Insert(Body.Children.IndexOf(pages),wizardContext);
// The first four wizard steps all point at page 0 and focus their own panel. The last step points
// at the review page. ValidateWizardNavigationAsync runs on each move.
StudioWizard.Configure(this,pages,[new("添加素材",0,wizardSources),new("当前目录规则",0,wizardRules),new("内容与声音字幕",0,wizardContent),new("画面与输出设置",0,wizardOutput),new("数量检查与制作",1)],null,ValidateWizardNavigationAsync);
// SelectionChanged is a routed event, so combo boxes and grids inside the tabs raise it too. The
// ReferenceEquals check reacts only to real tab changes, and the player stops whenever the review
// page is left.
pages.SelectionChanged+=(_,e)=>{if(ReferenceEquals(e.Source,pages)&&pages.SelectedIndex!=1)StopPlayer();};
Command("保存任务",SaveTaskAsync,false);Command("检查数量",CheckCapacityAsync,false);Command("准备方案",PrepareAsync,false);Command("开始制作",StartAsync);
OutputCommand("加入轨道",JoinAsync);
// Ties the four production buttons to step index 4, the fifth entry ("数量检查与制作") in the step list
// above.
foreach(Button button in Commands.Children.OfType<Button>()){var text=button.Content as string;if(text is"检查数量"or"准备方案"or"开始制作"or"加入轨道")StudioWizard.CommandSteps(button,4);}
// The Loaded handler is an async lambda, so failures are shown in Message rather than thrown. The
// session is loaded before thumbnails so that BindDirectories may first swap in the session's
// directories.
BindDirectories();Loaded+=async(_,_)=>{try{await ReloadSessionAsync();await LoadThumbnailsAsync();}catch(Exception ex){Message.Text=StudioUserText.Reason(ex);}};
// The first close request is cancelled, the task is saved asynchronously, and then Close is called
// again with closingSaved set so the second pass returns at once. While Busy, the window closes
// without saving. A failed save keeps it open.
Closing+=async(_,e)=>{if(closingSaved||Busy)return;e.Cancel=true;
 if(joining||loadingResult){Message.Text="正在保存或读取所选结果，请稍候再关闭。";return;}
 try{await SaveTaskAsync();closingSaved=true;Close();}catch(Exception ex){Message.Text="任务保存未完成，请检查填写内容和保存位置后重试。";Trace.TraceWarning("视频混剪关闭保存：{0}",ex);}};
// Cancels every pending token-based operation, disposes the progress relay and releases the
// playing file.
Closed+=(_,_)=>{uiLifetime.Cancel();progressUpdates.Dispose();StopPlayer();};
// Clears playing so TogglePlaybackAsync does not try to pause a failed source.
player.MediaFailed+=(_,e)=>{playing=false;Message.Text="这个文件暂时无法在窗口内播放，可以点击打开成品检查，或重新预览。";Trace.TraceWarning("视频混剪播放失败：{0}",e.ErrorException);};
player.MediaEnded+=(_,_)=>playing=false;
}
TextBlock Help(string text){return new(){Text=text,Style=(Style)Resources["VideoMixHelp"]};}
/// <summary>
/// The help line is left out when help is empty.
/// </summary>
StackPanel Section(string title,string help){var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,Style=(Style)Resources["VideoMixTitle"]});if(help.Length>0)panel.Children.Add(Help(help));return panel;}
Border Card(UIElement content,bool primary=false){return new(){Child=content,Style=(Style)Resources[primary?"VideoMixPrimaryCard":"VideoMixCard"]};}
Button Action(string name,Func<Task>action){var button=new Button{Content=name,Style=(Style)Resources["VideoMixAction"]};AutomationProperties.SetName(button,name);
 // Every action first checks that the window is idle. Cancellation is reported as a pause that
 // keeps finished work, and any other exception becomes a user-readable reason.
 button.Click+=async(_,_)=>{try{RequireWindowIdle();await action();}catch(OperationCanceledException){Message.Text="已暂停，完成的内容保留。";}catch(Exception ex){Message.Text=StudioUserText.Reason(ex);}};return button;}
/// <summary>
/// Output commands start disabled. UpdateSelectedResult enables them only when a loaded result
/// matches the selected job.
/// </summary>
Button OutputCommand(string name,Func<Task>action){var button=Command(name,action,false);outputButtons.Add(button);button.IsEnabled=false;return button;}
/// <summary>
/// Adds the dialog's own joining and loadingResult states to the base RequireIdle check.
/// </summary>
void RequireWindowIdle(){RequireIdle();if(joining||loadingResult)throw new IOException("正在保存或读取结果，请稍候。");}
/// <summary>
/// Moving back never validates. Moving forward needs a selected directory with at least one source,
/// and it commits the form through ReadOptions(false). Going to index 3 or later (output or the
/// final check) also runs the strict Validate(true) on that directory's settings.
/// </summary>
Task ValidateWizardNavigationAsync(int from,int to){RequireWindowIdle();if(to<=from)return Task.CompletedTask;
 if(editingDirectory is null||directories.Count==0||editingDirectory.Sources.Count==0)throw new IOException("请先添加视频并选择需要设置的目录，再继续下一步。");
 ReadOptions(false);if(to>=3)editingDirectory.Settings.Validate(true);return Task.CompletedTask;}
/// <summary>
/// ToString returns Name so combo boxes display the label, while SelectedValuePath reads Value. For
/// example, the rotation choice "右转 90°" yields 90.
/// </summary>
sealed record Choice<T>(T Value,string Name){public override string ToString()=>Name;}
sealed record CapacityRow(string DirectoryName,int EligibleFiles,int NeededFiles,int RequestedVideos,string CapacityText,string Reason);
/// <summary>
/// Lays out labelled fields in a grid that switches between two columns and one as the width
/// changes. Each field is a StackPanel that holds the label and the control.
/// </summary>
Grid Fields(params(string Label,FrameworkElement Control)[]fields){var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
 foreach(var field in fields){var b=new StackPanel();b.Children.Add(new TextBlock{Text=field.Label,Foreground=DubbingDialog.Paint("#BDC7CD"),TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,7)});
 if(field.Control is TextBox t)t.Style=(Style)Resources["VideoMixBox"];if(field.Control is ComboBox c)c.Style=(Style)Resources["VideoMixChoice"];field.Control.HorizontalAlignment=HorizontalAlignment.Stretch;b.Children.Add(field.Control);grid.Children.Add(b);}
 // Uses two columns at 650 px or wider, otherwise one. Rows needed = ceil(n/columns): 7 fields at
 // two columns gives (7+1)/2 = 4 rows. Rows are only ever added, so a later switch back to two
 // columns leaves the extra Auto rows empty.
 SizeChangedEventHandler layout=(_,_)=>{int columns=grid.ActualWidth>=650?2:1;grid.ColumnDefinitions[1].Width=columns==1?new(0):new(1,GridUnitType.Star);
  while(grid.RowDefinitions.Count<(fields.Length+columns-1)/columns)grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
  // Places child i at row i/columns, column i%columns. In two-column mode the left cell gets a 10
  // px right margin and the right cell a 10 px left margin, giving a 20 px gutter.
  for(int index=0;index<grid.Children.Count;index++){var field=(FrameworkElement)grid.Children[index];Grid.SetRow(field,index/columns);Grid.SetColumn(field,index%columns);field.Margin=new(index%columns==1?10:0,0,columns==2&&index%columns==0?10:0,16);}};
 // Run once immediately, when ActualWidth is still 0, so fields start in one column before the
 // first SizeChanged event.
 grid.SizeChanged+=layout;layout(null,null);return grid;}
/// <summary>
/// The purpose text doubles as the ToolTip, which Number and Integer quote in their error messages.
/// </summary>
TextBox NumberBox(string key,string purpose){var box=new TextBox{ToolTip=purpose};AutomationProperties.SetName(box,purpose);numbers.Add(key,box);return box;}
/// <summary>
/// Path boxes are read-only. Their text changes only through pickers, clear actions or
/// BindCurrent/BindInput.
/// </summary>
TextBox PathBox(string key){var box=new TextBox{IsReadOnly=true,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto,Style=(Style)Resources["VideoMixBox"]};paths.Add(key,box);return box;}
UIElement PathPicker(string key,string choose,Func<Task>pick,Action?clear=null){
 var panel=new StackPanel{Children={PathBox(key)}};var row=new WrapPanel();
 row.Children.Add(Action(choose,pick));if(clear!=null)row.Children.Add(Action("清除选择",()=>{clear();return Task.CompletedTask;}));panel.Children.Add(row);return panel;}
void Advanced(string title,string help,UIElement content){var stack=new StackPanel();stack.Children.Add(Help(help));stack.Children.Add(content);
 // Only the voice, caption and sound-mix expanders go to the content step. Every other Advanced
 // section lands in the output step.
 var target=title is "配音声音"or"字幕设置"or"声音混合" ? wizardContent.Children : wizardOutput.Children;
 target.Add(new Expander{Header=title,Content=Card(stack),Style=(Style)Resources["VideoMixExpander"]});}
void BuildDirectories(){var panel=Section("01  添加素材","每个目录是一份独立方案。切换目录会保留已填设置；复制或改名的同一素材，会按同一份计算容量。");
 var actions=new WrapPanel{Children={Action("添加目录",AddFolderAsync),Action("添加视频",AddFilesAsync),Action("移除目录",RemoveDirectoryAsync)}};panel.Children.Add(actions);
 var template=new DataTemplate();var container=new FrameworkElementFactory(typeof(StackPanel));
 var name=new FrameworkElementFactory(typeof(TextBlock));name.SetBinding(TextBlock.TextProperty,new Binding(nameof(VideoMixDirectory.Name)));name.SetValue(TextBlock.FontWeightProperty,FontWeights.SemiBold);name.SetValue(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis);container.AppendChild(name);
 var detail=new FrameworkElementFactory(typeof(TextBlock));detail.SetValue(FrameworkElement.MarginProperty,new Thickness(0,5,0,0));detail.SetValue(TextBlock.ForegroundProperty,DubbingDialog.Paint("#ACC1C5"));
 // Each list entry shows its source count and mode through bindings. After ReadCurrent replaces
 // Settings, directoryList.Items.Refresh is needed for the mode text to update.
 var info=new MultiBinding{StringFormat="{0} 份视频 · {1}模式"};info.Bindings.Add(new Binding($"{nameof(VideoMixDirectory.Sources)}.Count"));info.Bindings.Add(new Binding($"{nameof(VideoMixDirectory.Settings)}.{nameof(VideoMixSettings.Mode)}"));detail.SetBinding(TextBlock.TextProperty,info);container.AppendChild(detail);template.VisualTree=container;
 directoryList.ItemsSource=directories;directoryList.ItemTemplate=template;directoryList.ItemContainerStyle=(Style)Resources["VideoMixDirectoryItem"];panel.Children.Add(directoryList);
 directoryHint.Style=(Style)Resources["VideoMixHelp"];panel.Children.Add(directoryHint);
 var previewTemplate=new DataTemplate();var image=new FrameworkElementFactory(typeof(Image));image.SetValue(WidthProperty,78d);image.SetValue(HeightProperty,46d);image.SetValue(Image.StretchProperty,Stretch.Uniform);image.SetBinding(Image.SourceProperty,new Binding(nameof(SmartMixMaterialRow.Thumbnail)));previewTemplate.VisualTree=image;
 sourceGrid.Columns.Add(new DataGridTemplateColumn{Header="画面",CellTemplate=previewTemplate,Width=92});
 StudioDialog.Column(sourceGrid,"素材",nameof(SmartMixMaterialRow.Name),true,3);StudioDialog.Column(sourceGrid,"时长",nameof(SmartMixMaterialRow.Duration),true,1);sourceGrid.ItemsSource=materials;panel.Children.Add(sourceGrid);
 var sourceActions=new WrapPanel{Children={Action("预览原片",()=>ShowVideoAsync(SelectedSource().Path)),Action("预览画面",PreviewSourceAsync),Action("移除素材",RemoveSourceAsync)}};panel.Children.Add(sourceActions);
 // directoryEditor holds the three later wizard panels. BindCurrent collapses it while no
 // directory exists.
 wizardSources.Children.Add(Card(panel));setup.Children.Add(wizardSources);setup.Children.Add(directoryEditor);
 directoryEditor.Children.Add(wizardRules);directoryEditor.Children.Add(wizardContent);directoryEditor.Children.Add(wizardOutput);
 wizardContent.Children.Add(Help("自定义模式可以保留当前声音与字幕设置；文案或音频模式在这里添加完整内容。需要修改其他目录时，返回第一步选择目录，已有设置会保留。"));wizardOutput.Children.Add(Help("设置当前目录的画面和保存位置，保留默认也可以继续。原素材不会覆盖。"));
 // The form is committed to the previous directory before switching. If ReadCurrent rejects a
 // value, the selection is put back under binding so this handler does not run again, and the user
 // stays on the directory with the invalid input until it is fixed.
 directoryList.SelectionChanged+=async(_,_)=>{if(binding)return;var selected=directoryList.SelectedItem as VideoMixDirectory;try{RequireWindowIdle();ReadCurrent();editingDirectory=selected;BindCurrent();await LoadThumbnailsAsync();}catch(Exception ex){binding=true;directoryList.SelectedItem=editingDirectory;binding=false;Message.Text=StudioUserText.Reason(ex);}};}
void BuildRecipe(){var panel=Section("02  当前目录方案","自定义按素材数量制作；文案或音频会铺满完整声音，不截去尾段。这里负责组合画面，不会判断文案与画面的语义对应。");
 panel.Children.Add(Fields(("制作模式",mode),("抽取顺序",order)));
 customEditor.Children.Add(Fields(("片段最短（0.5至30秒）",NumberBox("min","最短片段时长")),("片段最长（不超过60秒）",NumberBox("max","最长片段时长")),("每条使用素材数（1至100）",NumberBox("materials","每条使用素材数")),("制作视频数量（1至30）",NumberBox("videos","制作视频数量"))));panel.Children.Add(customEditor);
 panel.Children.Add(repeat);panel.Children.Add(Help("关闭重复：本目录本轮相同文件内容只用一次，复制改名计同一份；不同目录分别计算。按完整素材计数，一份视频取过一个片段，也算已使用。"));
 modeHint.Style=(Style)Resources["VideoMixHelp"];panel.Children.Add(modeHint);panel.Children.Add(Action("应用全部",ApplyAllAsync));wizardRules.Children.Add(Card(panel,true));
 // ReadCurrent runs while the settings still carry the old mode, so that mode's fields are saved
 // before SwitchMode. On failure the combo is restored to the stored mode.
 mode.SelectionChanged+=(_,_)=>{if(binding||editingDirectory is null)return;var next=mode.SelectedItem as string;try{RequireWindowIdle();ReadCurrent();editingDirectory.Settings.SwitchMode(next??"");BindCurrent();}catch(Exception ex){binding=true;mode.SelectedItem=editingDirectory.Settings.Mode;binding=false;Message.Text=StudioUserText.Reason(ex);}};}
void BuildInputs(){var panel=Section("03  文案与声音","一份内容可制作多条不同画面。更换制作模式会保留原文与已选声音，返回时可继续使用。");
 panel.Children.Add(inputList);var actions=new WrapPanel{Children={Action("新增内容",AddInputAsync),Action("删除内容",RemoveInputAsync)}};panel.Children.Add(actions);
 panel.Children.Add(Fields(("内容名称",inputName),("每份制作数量",copies)));textEditor.Children.Add(Fields(("这份文案的声音",inputVoice)));textEditor.Children.Add(script);
 panel.Children.Add(textEditor);audioEditor.Children.Add(PathPicker("audio","选择声音",PickAudioAsync));audioEditor.Children.Add(Help("可选择声音文件，或含原声的视频。使用原声音，不会重新配音。"));panel.Children.Add(audioEditor);
 // ReadCurrent replaces Settings with a clone, so the VideoMixInput picked from the list may
 // belong to the old settings. It is matched by Id in the current settings and reselected.
 inputHint.Style=(Style)Resources["VideoMixHelp"];panel.Children.Add(inputHint);inputEditor.Children.Add(Card(panel));wizardContent.Children.Add(inputEditor);inputList.SelectionChanged+=(_,_)=>{if(binding)return;var next=inputList.SelectedItem as VideoMixInput;try{RequireWindowIdle();ReadCurrent();editingInput=next is null?null:editingDirectory?.Settings.Inputs.FirstOrDefault(input=>input.Id==next.Id);binding=true;inputList.SelectedItem=editingInput;binding=false;BindInput();}catch(Exception ex){binding=true;inputList.SelectedItem=editingInput;binding=false;Message.Text=StudioUserText.Reason(ex);}};}
void BuildVoices(){
 voiceEditor.Children.Add(Fields(("搜索声音",voiceSearch),("声音语言",voiceLanguage),("用途推荐",voiceUse),("目录默认声音",voice)));
 // Filters are reset under binding so the three change events do not each rebuild the list.
 // FilterVoices then runs once.
 voiceHint.Style=(Style)Resources["VideoMixHelp"];voiceEditor.Children.Add(voiceHint);voiceEditor.Children.Add(Action("清除筛选",()=>{binding=true;voiceSearch.Text="";voiceLanguage.SelectedItem="全部";voiceUse.SelectedItem="全部";binding=false;FilterVoices();return Task.CompletedTask;}));
 voiceEditor.Children.Add(randomVoices);
 voiceEditor.Children.Add(Fields(("配音速度（0.5至2）",NumberBox("speed","配音速度"))));
 Advanced("配音声音","仅文案模式需要在线配音。用途推荐是本软件的选择建议，请按自己的内容试听确认；未标注的声音不代表已验证语言能力。",voiceEditor);
 voiceSearch.TextChanged+=(_,_)=>{if(!binding)FilterVoices();};
 voiceLanguage.SelectionChanged+=(_,_)=>{if(!binding)FilterVoices();};voiceUse.SelectionChanged+=(_,_)=>{if(!binding)FilterVoices();};
 // Only a user selection updates currentVoice. While FilterVoices rebuilds the list the handler is
 // muted, so hiding a voice through filtering never changes the stored voice.
 voice.SelectionChanged+=(_,_)=>{if(!binding&&voice.SelectedItem is DubbingVoiceEntry entry){currentVoice=entry.Voice;UpdateVoiceHint();}};}
void BuildCaptions(){var panel=new StackPanel();panel.Children.Add(Fields(("字幕来源",subtitleMode)));
 var provided=new WrapPanel{Children={Action("导入字幕",ImportSubtitlesAsync),Action("清空字幕",()=>{ReadCurrent();if(editingDirectory is null)throw new IOException("请先添加目录。");
  // Custom mode keeps provided cues on the directory settings, and the other modes keep them on
  // the selected input. ReadCurrent runs first so this clears the current settings instance and
  // not one about to be replaced.
  if(editingDirectory.Settings.Mode=="自定义")editingDirectory.Settings.ProvidedCues.Clear();else(editingInput??throw new IOException("请选择内容。")).ProvidedCues.Clear();UpdateCaptionHint();return Task.CompletedTask;})}};
 panel.Children.Add(provided);captionHint.Style=(Style)Resources["VideoMixHelp"];panel.Children.Add(captionHint);
 captionEditor.Children.Add(Fields(("字幕字体",font),("字体大小（24至100）",NumberBox("fontSize","字幕字体大小")),("距底部（20至800）",NumberBox("captionBottom","字幕距底部距离")),("文字颜色",textColor),("描边颜色",outlineColor),("描边宽度（0至10）",NumberBox("outline","字幕描边宽度")),("不透明度（0至100）",NumberBox("opacity","字幕不透明度"))));panel.Children.Add(captionEditor);
 Advanced("字幕设置","自动字幕会按实际声音识别；提供字幕使用你导入的成品时间字幕。关闭字幕可跳过识别，也不会要求安装识别组件。文案自动字幕跟随实际配音时间。",panel);
 // The style fields hide when captions are "关闭", and the import/clear buttons appear only for
 // "提供字幕".
 subtitleMode.SelectionChanged+=(_,_)=>{captionEditor.Visibility=Equals(subtitleMode.SelectedItem,"关闭")?Visibility.Collapsed:Visibility.Visible;provided.Visibility=Equals(subtitleMode.SelectedItem,"提供字幕")?Visibility.Visible:Visibility.Collapsed;};}
void BuildSound(){var panel=new StackPanel();panel.Children.Add(Fields(("素材原声（0至200）",NumberBox("originalVolume","素材原声音量")),("文案或音频音量（0至200）",NumberBox("voiceVolume","文案或音频音量")),("音乐音量（0至200）",NumberBox("musicVolume","背景音乐音量"))));
 // Clearing sets musicSource to null, and the next ReadCurrent stores that as no background music.
 panel.Children.Add(PathPicker("music","选择音乐",PickMusicAsync,()=>{musicSource=null;paths["music"].Text="";}));
 Advanced("声音混合","100代表原音量，0代表静音。背景音乐是可选项，较长成片会循环铺满；素材原声和文案声音可以分别调整。",panel);}
void BuildPicture(){var panel=new StackPanel();panel.Children.Add(Fields(("画面比例",ratio),("填充方式",fill)));Advanced("画面比例","留边会保留完整画面；铺满可能裁掉边缘。跟随原片会使用第一份素材的比例。",panel);
 var crop=new StackPanel();crop.Children.Add(enabledEffects);effectsEditor.Children.Add(Fields(("画面缩放（10至300）",NumberBox("scale","画面缩放")),("旋转方向",rotation),("裁去左侧（0至90）",NumberBox("left","裁去左侧比例")),("裁去右侧（0至90）",NumberBox("right","裁去右侧比例")),("裁去顶部（0至90）",NumberBox("top","裁去顶部比例")),("裁去底部（0至90）",NumberBox("bottom","裁去底部比例"))));
 effectsEditor.Children.Add(mirrored);crop.Children.Add(effectsEditor);
 Advanced("画面裁剪","开启画面效果后，裁剪、颜色和入场设置一起用于预览与成品。更复杂的叠加、水印或画面处理，可先使用效果处理制作素材。",crop);
 // UpdateEffectVisibility enables or disables the crop, color and motion fields together with this
 // checkbox.
 enabledEffects.Checked+=(_,_)=>UpdateEffectVisibility();enabledEffects.Unchecked+=(_,_)=>UpdateEffectVisibility();}
/// <summary>
/// The color fields are shown as percentages of the stored fractions. BindCurrent multiplies by 100
/// and ReadCurrent divides by 100, so contrast 1.0 appears as 100.
/// </summary>
void BuildColor()=>Advanced("画面颜色","画面效果开启时使用。100代表原对比度与饱和度，亮度和色温以0为原画面。",Fields(("亮度（−30至30）",NumberBox("brightness","画面亮度")),("对比度（50至150）",NumberBox("contrast","画面对比度")),("饱和度（0至200）",NumberBox("saturation","画面饱和度")),("色温（−100至100）",NumberBox("warmth","画面色温"))));
void BuildAnimation()=>Advanced("入场缩放","画面效果开启时使用。动态缩放不会改变声音长度；淡入淡出不得超过片段时长，请先预览。",Fields(("入场方式",motion),("淡入（秒）",NumberBox("fadeIn","淡入时长")),("淡出（秒）",NumberBox("fadeOut","淡出时长")),("开始缩放（100至150）",NumberBox("startScale","开始动态缩放")),("结束缩放（100至150）",NumberBox("endScale","结束动态缩放"))));
void BuildOutput(){var panel=new StackPanel();panel.Children.Add(Fields(("制作结果",outputMode)));
 panel.Children.Add(PathPicker("output","视频位置",()=>PickFolderAsync("output","选择视频保存目录")));panel.Children.Add(PathPicker("draft","草稿位置",()=>PickFolderAsync("draft","选择独立草稿保存目录")));
 Advanced("保存位置","视频可直接播放，草稿可到剪映继续编辑。只选草稿无需先生成视频。这里分别保存每个目录的结果；原素材不会覆盖。未选择草稿位置时保存到视频位置下的剪映草稿目录。",panel);}
void BuildResults(){
 var checkPanel=Section("04  数量检查","按实际可用素材和完整声音核对容量。先解决数量不足，再准备方案；准备后可以先预览、校对或导出草稿。");
 // Columns bind to CapacityRow properties that ShowInspection builds from each inspection
 // capacity.
 StudioDialog.Column(capacityGrid,"目录",nameof(VideoMixDialog.CapacityRow.DirectoryName),true,2);StudioDialog.Column(capacityGrid,"有效素材",nameof(VideoMixDialog.CapacityRow.EligibleFiles),true,1);StudioDialog.Column(capacityGrid,"预计使用",nameof(VideoMixDialog.CapacityRow.NeededFiles),true,1);StudioDialog.Column(capacityGrid,"本次份数",nameof(VideoMixDialog.CapacityRow.RequestedVideos),true,1);StudioDialog.Column(capacityGrid,"容量",nameof(VideoMixDialog.CapacityRow.CapacityText),true,2);StudioDialog.Column(capacityGrid,"说明",nameof(VideoMixDialog.CapacityRow.Reason),true,4);checkPanel.Children.Add(capacityGrid);
 // The hint repeats the full Reason of the selected row, which the grid cell may truncate.
 capacityHint.Style=(Style)Resources["VideoMixHelp"];checkPanel.Children.Add(capacityHint);capacityGrid.SelectionChanged+=(_,_)=>capacityHint.Text=(capacityGrid.SelectedItem as VideoMixDialog.CapacityRow) is {}capacity?$"{capacity.DirectoryName}：{capacity.Reason}":"选中目录查看完整数量说明。";
 review.Children.Add(Card(checkPanel));
 var panel=Section("05  检查与成品","每份结果独立保存。暂停后已完成的结果可继续使用；修改方案需要重新准备，原成品会保留。");
 resultHint.Style=(Style)Resources["VideoMixHelp"];panel.Children.Add(resultHint);panel.Children.Add(taskProgress);
 StudioDialog.Column(resultGrid,"结果",nameof(VideoMixJob.Name),true,3);StudioDialog.Column(resultGrid,"状态",nameof(VideoMixJob.State),true,1);StudioDialog.Column(resultGrid,"视频",nameof(VideoMixJob.VideoState),true,1);StudioDialog.Column(resultGrid,"草稿",nameof(VideoMixJob.DraftState),true,1);
 // Replaces the binding the helper created with one that has StringFormat "0.##", so 12.345
 // seconds shows as 12.35.
 StudioDialog.Column(resultGrid,"时长（秒）",nameof(VideoMixJob.Seconds),true,1);((DataGridBoundColumn)resultGrid.Columns[^1]).Binding=new Binding(nameof(VideoMixJob.Seconds)){StringFormat="0.##"};
 panel.Children.Add(resultGrid);selectedHint.Style=(Style)Resources["VideoMixHelp"];panel.Children.Add(selectedHint);
 panel.Children.Add(new Border{Child=player,Background=Brushes.Black,CornerRadius=new(9),ClipToBounds=true});
 var actions=new WrapPanel{Children={Action("预览方案",PreviewJobAsync),
  Action("播放成品",async()=>{var job=SelectedJob();if(!File.Exists(job.Video))throw new IOException("这份结果还没有生成视频，可以先预览方案。");await ShowVideoAsync(job.Video);}),
  Action("播放暂停",TogglePlaybackAsync),Action("停止播放",()=>{StopPlayer();return Task.CompletedTask;}),Action("打开成品",()=>OpenAsync(SelectedJob().Video)),
  Action("导出草稿",ExportDraftAsync),Action("打开草稿",()=>OpenAsync(SelectedJob().Draft))}};panel.Children.Add(actions);
 var captions=Section("校对字幕","直接修改文字后点击保存校对。修改后的方案可以重新制作视频或草稿；旧文件保留供你比较。");
 StudioDialog.Column(captionGrid,"开始",nameof(SmartMixCaptionRow.Start),true,1);StudioDialog.Column(captionGrid,"结束",nameof(SmartMixCaptionRow.End),true,1);StudioDialog.Column(captionGrid,"字幕文字",nameof(SmartMixCaptionRow.Text),false,5);captions.Children.Add(captionGrid);
 captions.Children.Add(Action("保存校对",SaveReviewAsync));panel.Children.Add(new Expander{Header="校对字幕",Content=Card(captions),Style=(Style)Resources["VideoMixExpander"]});
 StudioDialog.Column(pickGrid,"素材",nameof(SmartMixClipRow.Name),true,3);StudioDialog.Column(pickGrid,"成片位置",nameof(SmartMixClipRow.At),true,1);
 StudioDialog.Column(pickGrid,"素材起点",nameof(SmartMixClipRow.Start),true,1);StudioDialog.Column(pickGrid,"时长",nameof(SmartMixClipRow.Seconds),true,1);
 panel.Children.Add(new Expander{Header="查看镜头",Content=pickGrid,Style=(Style)Resources["VideoMixExpander"]});
 review.Children.Add(Card(panel));
 var issuePanel=Section("需要处理","数量检查、素材读取或制作未完成的原因会列在这里。已完成结果仍可查看。");
 StudioDialog.Column(issueGrid,"素材或内容","Source",true,2);StudioDialog.Column(issueGrid,"原因",nameof(VideoMixIssue.Reason),true,4);issuePanel.Children.Add(issueGrid);
 issueHint.Style=(Style)Resources["VideoMixHelp"];issuePanel.Children.Add(issueHint);issueGrid.SelectionChanged+=(_,_)=>issueHint.Text=(issueGrid.SelectedItem as VideoMixIssue) is {}issue?$"{issue.Source}\n{issue.Reason}":"";
 issuePanel.Children.Add(Action("核对提交",ConfirmSubmissionsAsync));review.Children.Add(Card(issuePanel));
 // Adds ellipsis trimming to every text column of the five read-only grids, with a tooltip bound
 // to the same path so the full text stays reachable. captionGrid is left out.
 foreach(var grid in new[]{sourceGrid,resultGrid,capacityGrid,issueGrid,pickGrid})foreach(var column in grid.Columns.OfType<DataGridTextColumn>()){if(column.Binding is Binding binding){
  Style style=new(typeof(TextBlock));style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));style.Setters.Add(new Setter(ToolTipProperty,new Binding(binding.Path.Path)));column.ElementStyle=style;}}
 // Bumps selectionVersion so any load still in flight is discarded. Caption edits of the
 // previously loaded result are saved before the new one loads. On failure the grid returns to
 // loadedJob.
 resultGrid.SelectionChanged+=async(_,_)=>{if(binding)return;selectionVersion++;StopPlayer();try{await SaveLoadedReviewAsync();await LoadSelectedDocumentAsync();}catch(Exception ex){binding=true;resultGrid.SelectedItem=loadedJob;binding=false;UpdateSelectedResult();Message.Text=StudioUserText.Reason(ex);}};}
/// <summary>
/// Writes up to eight decimals in the current culture: 0.5 becomes "0.5", or "0,5" where the comma
/// is the decimal separator.
/// </summary>
void Put(string key,double value){numbers[key].Text=value.ToString("0.########",CultureInfo.CurrentCulture);}
/// <summary>
/// Rejects text that does not parse, plus NaN and infinities. The error message quotes the box's
/// purpose text.
/// </summary>
double Number(string key){if(!double.TryParse(numbers[key].Text,NumberStyles.Float,CultureInfo.CurrentCulture,out double value)||!double.IsFinite(value))throw new ArgumentException($"请填写有效的{numbers[key].ToolTip}。");return value;}
/// <summary>
/// Accepts whole values only and checks the int range before casting. "3.0" gives 3, while "2.5" or
/// "3e10" throws.
/// </summary>
int Integer(string key){double value=Number(key);if(value!=Math.Truncate(value)||value is>int.MaxValue or<int.MinValue)throw new ArgumentException($"{numbers[key].ToolTip}必须是整数。");return(int)value;}
/// <summary>
/// Rebuilds the list from options and keeps the edited directory by Id, falling back to the first
/// one. This runs under binding so directoryList's handler does not call ReadCurrent against the
/// list that is changing.
/// </summary>
void BindDirectories(){binding=true;try{var selectedId=editingDirectory?.Id;directories.Clear();foreach(var directory in options.Directories)directories.Add(directory);editingDirectory=directories.FirstOrDefault(value=>value.Id==selectedId)??directories.FirstOrDefault();
 directoryList.SelectedItem=editingDirectory;}finally{binding=false;}BindCurrent();}
/// <summary>
/// Pushes the edited directory's settings into every control. Fractions are shown as percentages
/// (volume 0.8 → 80, crop 0.1 → 10).
/// </summary>
void BindCurrent(){binding=true;
 try{
 directoryEditor.Visibility=editingDirectory is null?Visibility.Collapsed:Visibility.Visible;materials.Clear();wizardContext.Text=editingDirectory is null?"请在第一步添加素材目录。":$"当前目录：{editingDirectory.Name} · {editingDirectory.Sources.Count} 份视频 · 返回第一步可切换目录，当前设置会保留。";
 // With no directory this return exits through finally, so the trailing BindInput, filter and
 // visibility updates do not run.
 if(editingDirectory is null){directoryHint.Text="先添加素材目录或视频，随后按目录设置制作方案。";editingInput=null;return;}
 foreach(var info in editingDirectory.Sources)materials.Add(new(){Info=info});sourceGrid.SelectedIndex=materials.Count>0?0:-1;
 directoryHint.Text=$"{editingDirectory.Name} · {materials.Count} 份视频\n{editingDirectory.Path}";var s=editingDirectory.Settings;mode.SelectedItem=s.Mode;order.SelectedItem=s.Order;
 Put("min",s.MinSeconds);Put("max",s.MaxSeconds);Put("materials",s.MaterialsPerVideo);Put("videos",s.Videos);repeat.IsChecked=s.AllowRepeat;copies.SelectedItem=s.Copies;
 ratio.SelectedValue=s.Ratio;fill.IsChecked=s.Fill;outputMode.SelectedItem=s.OutputMode;paths["output"].Text=s.OutputFolder;paths["draft"].Text=s.DraftFolder;
 currentVoice=s.Speech.Voice;randomVoices.IsChecked=s.RandomVoices;Put("speed",s.Speech.Speed);
 // ??= only sets "全部" when nothing is selected, so a filter the user already chose survives a
 // directory switch.
 voiceLanguage.SelectedItem??="全部";
 voiceUse.SelectedItem??="全部";
 musicSource=s.Music;paths["music"].Text=musicSource?.Path??"";Put("originalVolume",s.OriginalVolume*100);Put("voiceVolume",s.VoiceVolume*100);Put("musicVolume",s.MusicVolume*100);
 subtitleMode.SelectedItem=s.SubtitleMode;font.SelectedItem=s.Captions.Font;Put("fontSize",s.Captions.Size);Put("captionBottom",s.Captions.Bottom);textColor.Text=s.Captions.TextColor;outlineColor.Text=s.Captions.OutlineColor;Put("outline",s.Captions.OutlineSize);Put("opacity",s.Captions.Opacity*100);
 var visual=s.VisualEffects;enabledEffects.IsChecked=visual.Enabled;Put("scale",visual.Frame.Scale*100);rotation.SelectedValue=visual.Frame.Rotation;mirrored.IsChecked=visual.Frame.Mirrored;
 Put("left",visual.Frame.Left*100);Put("right",visual.Frame.Right*100);Put("top",visual.Frame.Top*100);Put("bottom",visual.Frame.Bottom*100);
 Put("brightness",visual.Color.Brightness*100);Put("contrast",visual.Color.Contrast*100);Put("saturation",visual.Color.Saturation*100);Put("warmth",visual.Color.Warmth*100);
 motion.SelectedValue=visual.Motion;Put("fadeIn",visual.Animation.FadeIn);Put("fadeOut",visual.Animation.FadeOut);Put("startScale",visual.Animation.StartScale*100);Put("endScale",visual.Animation.EndScale*100);
 // The input list shows the settings' own Inputs list. The same input is kept by Id, or else the
 // first one is taken.
 var inputId=editingInput?.Id;inputList.ItemsSource=s.Inputs;editingInput=s.Inputs.FirstOrDefault(input=>input.Id==inputId)??s.Inputs.FirstOrDefault();inputList.SelectedItem=editingInput;
 }finally{binding=false;}BindInput();FilterVoices();UpdateModeVisibility();UpdateEffectVisibility();UpdateSelectedResult();}
/// <summary>
/// Fills the input editor from editingInput. Every field falls back to empty when there is no
/// input.
/// </summary>
void BindInput(){binding=true;try{var input=editingInput;inputName.Text=input?.Name??"";script.Text=input?.Text??"";paths["audio"].Text=input?.Audio??"";
 // The voice list starts with FollowVoice, followed by the entries Available returns for the
 // directory voice plus the input's own voice when it has one.
 var available=DubbingVoiceCatalog.Available(input?.Voice is null?[currentVoice]:[currentVoice,input.Voice]);inputVoice.ItemsSource=new[]{FollowVoice}.Concat(available.Select(entry=>entry.Voice)).ToArray();inputVoice.SelectedItem=input?.Voice is null?FollowVoice:inputVoice.Items.Cast<DubbingVoice>().FirstOrDefault(value=>value==input.Voice);
 // With no input the text, audio and name editors are disabled and the hint asks the user to add
 // content.
 textEditor.IsEnabled=input!=null;audioEditor.IsEnabled=input!=null;inputName.IsEnabled=input!=null;inputHint.Text=input==null?"请新增一份内容。":$"当前内容：{input.Name}{(input.AudioInfo==null?"":$" · 声音 {input.AudioInfo.Duration:0.##} 秒")}";UpdateCaptionHint();}finally{binding=false;}}
/// <summary>
/// Reads all controls into a clone of the settings and assigns it only after Validate(false)
/// passes. A parse or validation error therefore leaves the stored settings unchanged. While
/// binding is set, nothing is read.
/// </summary>
void ReadCurrent(){if(binding||editingDirectory is null)return;
 var patch=editingDirectory.Settings.Clone();
 patch.Order=order.SelectedItem as string??"";
 // The clip length and count fields are read only in custom mode. In the other modes those boxes
 // are disabled and the cloned values stay as they were.
 if(patch.Mode=="自定义"){patch.MinSeconds=Number("min");patch.MaxSeconds=Number("max");patch.MaterialsPerVideo=Integer("materials");patch.Videos=Integer("videos");}
 // ExportDraft is always stored as false here. Unselected combos store "" or 0, and Validate
 // decides whether that is accepted.
 patch.AllowRepeat=repeat.IsChecked==true;patch.Copies=copies.SelectedItem is int value?value:0;patch.Ratio=ratio.SelectedValue as string??"";patch.Fill=fill.IsChecked==true;patch.OutputMode=outputMode.SelectedItem as string??"";patch.ExportDraft=false;patch.OutputFolder=paths["output"].Text.Trim();patch.DraftFolder=paths["draft"].Text.Trim();
 // Speed is read only in "文案" mode, the only mode that shows the voice editor.
 patch.Speech.Voice=currentVoice;if(patch.Mode=="文案")patch.Speech.Speed=Number("speed");patch.RandomVoices=randomVoices.IsChecked==true;
 patch.OriginalVolume=Number("originalVolume")/100;patch.VoiceVolume=Number("voiceVolume")/100;patch.MusicVolume=Number("musicVolume")/100;patch.Music=musicSource;
 patch.SubtitleMode=subtitleMode.SelectedItem as string??"";patch.Captions.Font=font.SelectedItem as string??"";patch.Captions.Size=Number("fontSize");patch.Captions.Bottom=Number("captionBottom");patch.Captions.TextColor=textColor.Text.Trim();
 patch.Captions.OutlineColor=outlineColor.Text.Trim();patch.Captions.OutlineSize=Number("outline");patch.Captions.Opacity=Number("opacity")/100;
 var visual=patch.VisualEffects;visual.Enabled=enabledEffects.IsChecked==true;visual.Frame=visual.Frame with
 {Scale=Number("scale")/100,Mirrored=mirrored.IsChecked==true,Rotation=rotation.SelectedValue is int turn?turn:-1,Left=Number("left")/100,Right=Number("right")/100,Top=Number("top")/100,Bottom=Number("bottom")/100};
 visual.Color=new(Number("brightness")/100,Number("contrast")/100,Number("saturation")/100,Number("warmth")/100);visual.Motion=motion.SelectedValue as string??"";
 visual.Animation=visual.Animation with{FadeIn=Number("fadeIn"),FadeOut=Number("fadeOut"),StartScale=Number("startScale")/100,EndScale=Number("endScale")/100};
 // Input edits go into the clone's input with the same Id. Single throws if that Id is missing.
 // FollowVoice is stored as null, and having no selection keeps the previous voice.
 if(editingInput!=null&&patch.Mode!="自定义"){var source=patch.Inputs.Single(value=>value.Id==editingInput.Id);source.Name=inputName.Text.Trim();if(patch.Mode=="文案"){source.Text=script.Text;var selectedVoice=inputVoice.SelectedItem as DubbingVoice;source.Voice=selectedVoice==FollowVoice?null:selectedVoice??source.Voice;}}
 patch.Validate(false);editingDirectory.Settings=patch;
 // editingInput is re-pointed to the clone's instance, because the old settings object has just
 // been replaced.
 if(editingInput!=null)editingInput=patch.Inputs.FirstOrDefault(input=>input.Id==editingInput.Id);binding=true;try{inputList.ItemsSource=patch.Inputs;inputList.SelectedItem=editingInput;directoryList.Items.Refresh();}finally{binding=false;}}
/// <summary>
/// Copies the directory list into options and validates it. The production commands pass true so
/// that sources are required.
/// </summary>
void ReadOptions(bool requireSources){ReadCurrent();options.Directories=directories.ToList();options.Validate(requireSources);}
void UpdateModeVisibility(){var selected=editingDirectory?.Settings.Mode;customEditor.Visibility=selected=="自定义"?Visibility.Visible:Visibility.Collapsed;
 // The voice expander is found by walking up StackPanel → Border → Expander, the nesting Advanced
 // builds, and it is hidden outside "文案" mode.
 inputEditor.Visibility=selected is"文案"or"音频"?Visibility.Visible:Visibility.Collapsed;textEditor.Visibility=selected=="文案"?Visibility.Visible:Visibility.Collapsed;audioEditor.Visibility=selected=="音频"?Visibility.Visible:Visibility.Collapsed;voiceEditor.Visibility=selected=="文案"?Visibility.Visible:Visibility.Collapsed;if(StudioWizard.BusinessParent(voiceEditor) is StackPanel voicePanel&&StudioWizard.BusinessParent(voicePanel) is Border voiceBorder&&StudioWizard.BusinessParent(voiceBorder) is Expander voiceExpander)voiceExpander.Visibility=selected=="文案"?Visibility.Visible:Visibility.Collapsed;
 // The four clip-rule boxes are editable only in custom mode, matching what ReadCurrent reads.
 foreach(string key in new[]{"min","max","materials","videos"})numbers[key].IsEnabled=selected=="自定义";
 modeHint.Text=selected=="自定义"?"按素材数量组成视频。先检查有效数量，数量不足时会停止准备。":selected=="文案"?"按完整配音自动安排画面，每个镜头最多6秒，最后镜头可更短。准备方案会生成声音，开始前会核对服务设置和费用。":"按已有完整声音自动安排画面，每个镜头最多6秒，最后镜头可更短。关闭字幕无需在线配音或字幕识别。";
}
void UpdateEffectVisibility(){bool enabled=enabledEffects.IsChecked==true;
 effectsEditor.IsEnabled=enabled;
 foreach(string key in new[]{"brightness","contrast","saturation","warmth","fadeIn","fadeOut","startScale","endScale"})numbers[key].IsEnabled=enabled;
 motion.IsEnabled=enabled;
}
/// <summary>
/// Saves and restores the binding flag instead of clearing it, so a caller that is already binding
/// stays protected.
/// </summary>
void FilterVoices(){bool old=binding;binding=true;try{
 // Collects every voice used by any directory default or any input, plus currentVoice, and keeps
 // only those matching the search text, language and use filters.
 var values=DubbingVoiceCatalog.Available(options.Directories.SelectMany(directory=>new[]{directory.Settings.Speech.Voice}.Concat(directory.Settings.Inputs.Where(input=>input.Voice!=null).Select(input=>input.Voice!))).Append(currentVoice)).Where(entry=>DubbingVoiceCatalog.Matches(entry,voiceSearch.Text,voiceLanguage.SelectedItem as string??"全部",voiceUse.SelectedItem as string??"全部")).ToArray();
 // If filtering hides currentVoice, SelectedItem becomes null but currentVoice is kept, and
 // UpdateVoiceHint explains this.
 voice.ItemsSource=values;voice.SelectedItem=values.FirstOrDefault(entry=>entry.Voice==currentVoice);}finally{binding=old;}UpdateVoiceHint();}
/// <summary>
/// The hint has three cases: no voice matches the filter, the current voice is hidden by the
/// filter, or it is listed.
/// </summary>
void UpdateVoiceHint(){voiceHint.Text="当前声音："+currentVoice.Name+(voice.Items.Count==0?"。当前筛选没有结果，可清除搜索或选择全部；已保存声音仍保留。":voice.SelectedItem==null?"。当前筛选暂时隐藏了它；选择新声音前仍沿用当前声音。":"。");}
/// <summary>
/// Counts provided cues where they are stored: on the directory in custom mode, on the selected
/// input otherwise, and 0 when there is no input.
/// </summary>
void UpdateCaptionHint(){int count=editingDirectory?.Settings.Mode=="自定义"?editingDirectory.Settings.ProvidedCues.Count:editingInput?.ProvidedCues.Count??0;captionHint.Text=$"当前已提供 {count} 条字幕。字幕时间从成片开头计算，每份文案或声音分别保存。";}
async Task AddFolderAsync(){var dialog=new OpenFolderDialog{Title="添加素材目录",Multiselect=true};if(dialog.ShowDialog(DialogOwner)==true)await ImportAsync(dialog.FolderNames);}
/// <summary>
/// The filter offers the visual extensions that are not image extensions.
/// </summary>
async Task AddFilesAsync(){var dialog=new OpenFileDialog{Title="添加视频，按所在目录整理",Multiselect=true,Filter="视频文件|"+string.Join(';',MediaFileTypes.Visual.Except(MediaFileTypes.Images).Select(extension=>$"*{extension}"))};if(dialog.ShowDialog(DialogOwner)==true)await ImportAsync(dialog.FileNames);}
/// <summary>
/// Commits the form, then runs the import on a snapshot while the live options remain as they are.
/// </summary>
async Task ImportAsync(string[]files){ReadOptions(false);VideoMixImportResult?imported=null;var snapshot=options.Clone();
 Begin(snapshot,async token=>imported=await VideoMixProduction.ImportDirectoriesAsync(files,progressUpdates.Report,token));
 // If the window closed or the import produced no result, nothing is merged. The merge starts from
 // a fresh clone of the current options.
 await Completion;if(uiLifetime.IsCancellationRequested||imported is null)return;var merged=options.Clone();
 foreach(var directory in imported.Directories){var existing=merged.Directories.FirstOrDefault(value=>value.Path.Equals(directory.Path,StringComparison.OrdinalIgnoreCase));
  // Directories are matched by path, ignoring case. Sources are appended and then de-duplicated by
  // path with the first copy kept: existing [a.mp4] plus imported [A.MP4, b.mp4] gives [a.mp4,
  // b.mp4].
  if(existing is null)merged.Directories.Add(directory);else existing.Sources=existing.Sources.Concat(directory.Sources).DistinctBy(info=>info.Path,StringComparer.OrdinalIgnoreCase).ToList();}
 merged.Validate(false);options=merged;BindDirectories();issueGrid.ItemsSource=imported.Issues;
 // Saves straight away so the imported directories persist, then loads thumbnails for the newly
 // bound rows.
 await SaveTaskAsync();await LoadThumbnailsAsync();Message.Text=$"已添加 {directories.Count} 个目录、{directories.Sum(directory=>directory.Sources.Count)} 份视频。"+(imported.Issues.Count>0?"部分素材需要检查，原因已列在检查页。":"每个目录可分别设置。");
}
/// <summary>
/// ReadCurrent runs first, so an invalid field also blocks removal. BindDirectories then selects
/// the first remaining directory.
/// </summary>
Task RemoveDirectoryAsync(){ReadCurrent();var directory=editingDirectory??throw new IOException("请选择目录。");options.Directories.Remove(directory);editingDirectory=null;BindDirectories();return Task.CompletedTask;}
Task RemoveSourceAsync(){ReadCurrent();var source=SelectedSource();editingDirectory!.Sources.Remove(source);BindCurrent();return Task.CompletedTask;}
/// <summary>
/// At most two thumbnails load at once, and only rows that have none. ToArray fixes the set of rows
/// before loading starts.
/// </summary>
async Task LoadThumbnailsAsync(){using var gate=new SemaphoreSlim(2);await Task.WhenAll(materials.Where(row=>row.Thumbnail is null).ToArray().Select(async row=>{await gate.WaitAsync(uiLifetime.Token);
 // Cancellation is ignored silently. Other failures are traced and leave that row without a
 // picture.
 try{row.Thumbnail=await MediaAssets.ThumbnailAsync(row.Info,uiLifetime.Token);}catch(OperationCanceledException){}catch(Exception ex){Trace.TraceWarning("视频混剪缩略图：{0}",ex);}
 finally{gate.Release();}}));}
VideoInfo SelectedSource(){var info=(sourceGrid.SelectedItem as SmartMixMaterialRow)?.Info;return info??throw new IOException("请选择一份视频素材。");}
/// <summary>
/// Each directory can hold up to 20 inputs, and new names number from the current count: with two
/// inputs the new one is "内容 3". Custom mode refuses inputs.
/// </summary>
Task AddInputAsync(){ReadCurrent();var settings=editingDirectory?.Settings??throw new IOException("请先添加目录。");if(settings.Mode=="自定义")throw new IOException("文案或音频模式可添加内容。");if(settings.Inputs.Count>=20)throw new IOException("每个目录最多20份内容。");var input=new VideoMixInput{Name="内容 "+(settings.Inputs.Count+1)};settings.Inputs.Add(input);editingInput=input;BindCurrent();return Task.CompletedTask;}
Task RemoveInputAsync(){ReadCurrent();if(editingInput is null||editingDirectory is null)throw new IOException("请选择内容。");editingDirectory.Settings.Inputs.Remove(editingInput);editingInput=null;BindCurrent();return Task.CompletedTask;}
/// <summary>
/// The probed file must have an audio track and a duration from 0.034 s up to 7200 s (two hours).
/// Only then are the path and probe info stored on the input.
/// </summary>
async Task PickAudioAsync(){ReadCurrent();var input=editingInput??throw new IOException("请先新增或选择内容。");var dialog=new OpenFileDialog{Title="选择声音文件或含原声的视频",Filter="声音与视频|"+string.Join(';',MediaFileTypes.Audio.Concat(MediaFileTypes.Visual.Except(MediaFileTypes.Images)).Distinct().Select(extension=>$"*{extension}"))};if(dialog.ShowDialog(DialogOwner)!=true)return;var info=await new Transcoder().ProbeAsync(dialog.FileName,uiLifetime.Token);if(info.AudioTracks<1||info.Duration<.034||info.Duration>7200)throw new IOException("请选择有声音且不超过2小时的文件。");input.Audio=info.Path;input.AudioInfo=info;BindInput();}
async Task PickMusicAsync(){var dialog=new OpenFileDialog{Title="选择背景音乐",Filter="声音文件|"+string.Join(';',MediaFileTypes.Audio.Select(extension=>$"*{extension}"))};if(dialog.ShowDialog(DialogOwner)!=true)return;
 // Background music only needs an audio track. The length is not checked here.
 var info=await new Transcoder().ProbeAsync(dialog.FileName,uiLifetime.Token);if(info.AudioTracks<1)throw new IOException("所选文件没有声音。");musicSource=info;paths["music"].Text=info.Path;}
Task PickFolderAsync(string key,string title){var dialog=new OpenFolderDialog{Title=title};if(dialog.ShowDialog(DialogOwner)==true)paths[key].Text=dialog.FolderName;return Task.CompletedTask;}
/// <summary>
/// Reads the options first so the source directory's latest edits are the ones copied. With fewer
/// than two directories there is nothing to apply to.
/// </summary>
Task ApplyAllAsync(){ReadOptions(false);var source=editingDirectory??throw new IOException("请选择作为样本的目录。");if(directories.Count<2){Message.Text="只有一个目录，无需应用到其他目录。";return Task.CompletedTask;}
 if(MessageBox.Show(DialogOwner,"将当前目录的制作模式、数量规则、默认声音、音量、字幕样式、画幅和画面效果应用到其他目录。\n\n各目录的素材、文案、声音内容、已提供字幕和保存位置会保留。确定覆盖这些公共设置吗？","应用全部",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return Task.CompletedTask;
 // ApplyToAll takes the source by Id, and BindDirectories then shows the updated directories.
 options.ApplyToAll(source.Id);BindDirectories();Message.Text="公共设置已应用到其他目录。每个目录的内容、字幕和保存位置仍独立保留。";return Task.CompletedTask;}
async Task ImportSubtitlesAsync(){ReadCurrent();
 if(editingDirectory is null)throw new IOException("请先添加目录。");
 var dialog=new OpenFileDialog{Title="导入成片时间字幕",Filter="字幕文件|*.srt"};if(dialog.ShowDialog(DialogOwner)!=true)return;
 // The cues replace any earlier ones, on the directory in custom mode or on the selected input
 // otherwise.
 var cues=await ReadSubtitlesAsync(dialog.FileName,uiLifetime.Token);if(editingDirectory.Settings.Mode=="自定义")editingDirectory.Settings.ProvidedCues=cues;else(editingInput??throw new IOException("请选择内容。")).ProvidedCues=cues;
 UpdateCaptionHint();Message.Text=$"已导入 {cues.Count} 条字幕，准备时会核对字幕与成片时长。";}
/// <summary>
/// Parses SubRip text into cues. Files over 2,000,000 bytes are refused.
/// </summary>
internal static async Task<List<CaptionCue>>ReadSubtitlesAsync(string file,CancellationToken token){if(new FileInfo(file).Length>2_000_000)throw new IOException("字幕文件过大，请拆分后导入。");
 // Strips a leading BOM and turns CRLF and lone CR into LF so the block split sees one line
 // ending.
 var normalized=(await File.ReadAllTextAsync(file,token)).TrimStart('\uFEFF').Replace("\r\n","\n").Replace('\r','\n');
 // Blocks are separated by a blank line, and a line holding only spaces or tabs counts as blank.
 List<CaptionCue>cues=[];foreach(string raw in Regex.Split(normalized.Trim(),@"\n[\t ]*\n")){if(string.IsNullOrWhiteSpace(raw))continue;
  // A first line of digits only is taken as a cue index and skipped. Otherwise the timing is
  // expected on the first line. At least one text line must follow the timing.
  var lines=raw.Split('\n');int offset=Regex.IsMatch(lines[0].Trim(),"^[0-9]+$")?1:0;if(lines.Length<=offset+1)throw new IOException("字幕缺少时间或文字，请检查文件。");
  // Accepts h:mm:ss,mmm or hh:mm:ss.mmm on both sides of "-->", with spaces allowed around the
  // arrow.
  var match=Regex.Match(lines[offset].Trim(),"^(\\d{1,2}):(\\d{2}):(\\d{2})[,.](\\d{3})\\s*-->\\s*(\\d{1,2}):(\\d{2}):(\\d{2})[,.](\\d{3})\\s*$");
  if(!match.Success)throw new IOException("字幕时间格式无效，请使用标准成片时间字幕。");
  double Time(int start){int hour=int.Parse(match.Groups[start].Value,CultureInfo.InvariantCulture),minute=int.Parse(match.Groups[start+1].Value,CultureInfo.InvariantCulture),second=int.Parse(match.Groups[start+2].Value,CultureInfo.InvariantCulture),ms=int.Parse(match.Groups[start+3].Value,CultureInfo.InvariantCulture);
   // "00:01:02,500" gives 0*3600 + 1*60 + 2 + 0.5 = 62.5 seconds. Minutes or seconds above 59 are
   // rejected.
   if(minute>59||second>59)throw new IOException("字幕时间超出有效范围。");return hour*3600+minute*60+second+ms/1000.0;}
  double start=Time(1),end=Time(5);string text=string.Join('\n',lines.Skip(offset+1)).Trim();
  // Each cue must end within 7200 s, last at least 0.034 s and carry 1 to 160 characters. Any bad
  // block aborts the whole import.
  if(start<0||end>7200||end-start<.034||text.Length is<1 or>160)throw new IOException("每条字幕需有有效时间、最多160字，并在2小时内。");
  // TimingSource is marked "provided". The 1501st cue throws, so at most 1500 are accepted.
  cues.Add(new(){Start=start,End=end,Text=text,TimingSource="provided"});if(cues.Count>1500)throw new IOException("每份字幕最多1500条，请拆分后导入。");}
 if(cues.Count==0)throw new IOException("字幕文件没有有效内容。");return cues;}
 /// <summary>
 /// Only jobs from the session's current batch are shown or counted.
 /// </summary>
 IEnumerable<VideoMixJob>CurrentJobs=>session.Jobs.Where(job=>job.Batch==session.Batch);VideoMixJob SelectedJob()=>resultGrid.SelectedItem as VideoMixJob??throw new IOException("请选择一份制作结果。");
/// <summary>
/// Any change to the options since preparation alters the fingerprint, so preview, export, join and
/// review saves demand a new preparation first.
/// </summary>
void EnsurePrepared(){if(options.Fingerprint()!=session.PreparedFingerprint)throw new IOException("素材或方案已变化，请重新准备方案。原成品会保留。");VideoMixProduction.ValidatePrepared(session);}
 async Task ReloadSessionAsync(){
  session=await VideoMixSession.LoadAsync(Folder);
  // The session's directories are adopted only when Folder has no saved task file "制作任务.json" and
  // the session holds some.
  if(!File.Exists(Path.Combine(Folder,"制作任务.json"))&&session.Options.Directories.Count>0){options=session.Options.Clone();BindDirectories();}
  RefreshResults();
  await LoadSelectedDocumentAsync();
 }
 /// <summary>
 /// Keeps the selected job by Id across the refresh. The grid handler is muted, so no document is
 /// loaded here.
 /// </summary>
 void RefreshResults(){var selected=(resultGrid.SelectedItem as VideoMixJob)?.Id;var jobs=CurrentJobs.ToList();binding=true;resultGrid.ItemsSource=jobs;resultGrid.SelectedItem=jobs.FirstOrDefault(job=>job.Id==selected)??jobs.FirstOrDefault();binding=false;
  issueGrid.ItemsSource=session.Issues;
  UpdateSelectedResult();
 }
 void UpdateSelectedResult(){var jobs=CurrentJobs.ToArray();int completed=jobs.Count(job=>job.State=="已完成"),failed=jobs.Count(job=>job.State=="未完成");
  // Pending is total minus completed minus failed, kept at 0 or above.
  resultHint.Text=$"共 {jobs.Length} 份 · 成功 {completed} 份 · 未完成 {failed} 份 · 待处理 {Math.Max(0,jobs.Length-completed-failed)} 份";
  var job=resultGrid.SelectedItem as VideoMixJob;
  selectedHint.Text=job is null?"先添加素材并检查数量，再准备方案。":$"{job.Name} · {job.Seconds:0.##} 秒{(job.Error.Length==0?"":"\n"+job.Error)}{(job.DraftError.Length==0?"":"\n"+job.DraftError)}{(job.Warnings.Count==0?"":"\n"+string.Join('\n',job.Warnings))}";
  // Output commands need the window idle and a loaded document that belongs to the job now
  // selected.
  foreach(var button in outputButtons)button.IsEnabled=!Busy&&!joining&&!loadingResult&&selectedDocument is not null&&loadedJob?.Id==job?.Id;
 }
 /// <summary>
 /// Each call takes a new version. Results are applied only if no later selection or load has
 /// started since.
 /// </summary>
 async Task LoadSelectedDocumentAsync(){var version=++selectionVersion;var currentSession=session;var job=resultGrid.SelectedItem as VideoMixJob;
  selectedDocument=null;loadedJob=null;reviewFingerprint="";captionGrid.ItemsSource=null;pickGrid.ItemsSource=null;
  // A job without a project file clears the review grids and stops here.
  if(job is null||!File.Exists(job.ProjectFile)||uiLifetime.IsCancellationRequested){loadingResult=false;UpdateSelectedResult();return;}
  loadingResult=true;UpdateSelectedResult();
  try{var document=await VideoMixProduction.ReadResultAsync(currentSession,job,uiLifetime.Token);if(version!=selectionVersion||uiLifetime.IsCancellationRequested)return;
   // The fingerprint is the serialized document as loaded, and SaveLoadedReviewAsync compares
   // against it.
   selectedDocument=document;loadedJob=job;reviewFingerprint=JsonSerializer.Serialize(document,JsonStore.Options);
   captionGrid.ItemsSource=document.Project.Captions.Cues.Select(cue=>new SmartMixCaptionRow{Cue=cue}).ToList();
   // The clip grid lists video clips only.
   pickGrid.ItemsSource=document.Project.Clips.Where(clip=>clip.Info.Kind==MediaKind.Video).Select(clip=>new SmartMixClipRow{Clip=clip}).ToList();
  }catch(OperationCanceledException){}catch(Exception ex){if(version==selectionVersion)Message.Text=StudioUserText.Reason(ex);}
  finally{if(version==selectionVersion){loadingResult=false;UpdateSelectedResult();}}
 }
 /// <summary>
 /// Commits the cell and row being edited first, so text still in an editor reaches the cue before
 /// comparison.
 /// </summary>
 async Task SaveLoadedReviewAsync(){captionGrid.CommitEdit(DataGridEditingUnit.Cell,true);captionGrid.CommitEdit(DataGridEditingUnit.Row,true);
  // Nothing is saved when no document is loaded or its JSON still equals the fingerprint.
  var document=selectedDocument;var job=loadedJob;if(document==null||job==null||JsonSerializer.Serialize(document,JsonStore.Options)==reviewFingerprint)return;
  document.Project.Validate(false);await reviewSaveGate.WaitAsync(uiLifetime.Token);
  // A clone is saved while the gate is held, so edits made during the save do not change what is
  // written.
  try{await VideoMixProduction.SaveReviewAsync(session,job,document.Clone(),Folder,uiLifetime.Token);
   // The fingerprint is advanced only if the same document is still loaded. Otherwise the new
   // selection keeps its own fingerprint.
   if(ReferenceEquals(selectedDocument,document))reviewFingerprint=JsonSerializer.Serialize(document,JsonStore.Options);resultGrid.Items.Refresh();UpdateSelectedResult();
  }finally{reviewSaveGate.Release();}
 }
async Task SaveReviewAsync(){ReadOptions(true);EnsurePrepared();if(selectedDocument is null)throw new IOException("先准备并选择一份结果。");await SaveLoadedReviewAsync();
 await SaveTaskCoreAsync();Message.Text="字幕校对已保存。可重新制作视频或草稿，旧文件保留供你比较。";}
/// <summary>
/// Saves pending caption edits and then the task record, after committing the form.
/// </summary>
async Task SaveTaskAsync(){RequireWindowIdle();ReadOptions(false);await SaveLoadedReviewAsync();await SaveTaskCoreAsync();Message.Text="任务和各目录的全部选择已保存。";}
/// <summary>
/// Persists the options, copies them into the session, saves the session in Folder, and updates the
/// shared task entry keyed by the request file path.
/// </summary>
async Task SaveTaskCoreAsync(){
 await PersistOptionsAsync(options);
 session.Options=options.Clone();await session.SaveAsync(Folder);string request=Path.Combine(Folder,"制作任务.json");
 var task=(await StudioTasks.ListAsync()).FirstOrDefault(value=>value.Request==request)??new(){Name="视频混剪",Kind="utility",Folder=Folder,Request=request};
 // The state is "已完成" only when at least one job exists and every job is complete. Otherwise it is
 // "已暂停".
 var jobs=CurrentJobs.ToArray();int completed=jobs.Count(job=>job.State=="已完成");task.State=jobs.Length>0&&completed==jobs.Length?"已完成":"已暂停";task.Stage=$"成功 {completed} 份 / 共 {jobs.Length} 份，可继续制作";await StudioTasks.SaveAsync(task);
}
/// <summary>
/// Shows the stage plus success and failure counts when a total is known.
/// </summary>
void ApplyProgress(VideoMixProgress value){ReportOperationProgress(value.Stage,value.Fraction,value.Total>0?value.Completed:null,value.Total>0?value.Total:null);Message.Text=value.Stage+(value.Total>0?$" · 成功 {value.Completed}/{value.Total} · 未完成 {value.Failed}":"");
 // Percent = (completed + failed + fraction) / total * 100: 3 done, 1 failed and half of the next
 // item out of 10 gives 45. Without a total it is fraction * 100, clamped to 0–100.
 taskProgress.Value=value.Total>0?Math.Clamp((value.Completed+value.Failed+value.Fraction)/value.Total*100,0,100):Math.Clamp(value.Fraction*100,0,100);resultGrid.Items.Refresh();UpdateSelectedResult();}
/// <summary>
/// Capacity text depends on the mode: non-custom modes check by audio length, custom mode with
/// repeats uses the settings, and otherwise the row shows the maximum video count. The review page
/// opens afterwards.
/// </summary>
void ShowInspection(VideoMixInspection inspection){capacityGrid.ItemsSource=inspection.Capacities.Select(capacity=>{var directory=options.Directories.FirstOrDefault(value=>value.Id==capacity.DirectoryId);var settings=directory?.Settings;string limit=settings?.Mode is not"自定义"?"按声长检查":settings.AllowRepeat?"按设置":$"最多 {capacity.MaximumVideos} 份";return new CapacityRow(directory?.Name??"素材目录",capacity.EligibleFiles,capacity.NeededFiles,capacity.RequestedVideos,limit,capacity.Reason);}).ToList();capacityGrid.SelectedIndex=capacityGrid.Items.Count>0?0:-1;issueGrid.ItemsSource=inspection.Issues;pages.SelectedIndex=1;}
 async Task CheckCapacityAsync(){RequireWindowIdle();ReadOptions(true);await SaveLoadedReviewAsync();
  VideoMixInspection?inspection=null;var snapshot=options.Clone();StopPlayer();
  Begin(snapshot,async token=>inspection=await VideoMixProduction.InspectAsync(snapshot,Folder,progressUpdates.Report,token));
  await Completion;if(uiLifetime.IsCancellationRequested||inspection is null)return;
  // Saves the task so the inspection state is stored along with the options.
  progressUpdates.Clear();ShowInspection(inspection);await SaveTaskCoreAsync();
  Message.Text=inspection.CanCreate?"数量检查通过。可准备方案，再预览和校对；文案配音会在准备时开始。":"当前数量还不足，请查看目录说明，减少结果数量或补充素材后重新检查。";
 }
 async Task PrepareAsync(){RequireWindowIdle();ReadOptions(true);await SaveLoadedReviewAsync();StopPlayer();var snapshot=options.Clone();
  bool prepared=false,attempted=false;
  // Capacity is inspected again inside the operation, because the snapshot may differ from the
  // last manual check.
  Begin(snapshot,async token=>{var inspection=await VideoMixProduction.InspectAsync(snapshot,Folder,progressUpdates.Report,token);ShowInspection(inspection);
   // A failed inspection throws before attempted is set, so the code after Completion leaves
   // options untouched.
   if(!inspection.CanCreate)throw new IOException("目录容量不足，请按数量检查说明调整后继续。");attempted=true;
   // The session is reloaded from Folder whether preparation succeeds or not, so partly prepared
   // jobs appear in the grid.
   try{session=await VideoMixProduction.PrepareAsync(snapshot,Folder,progressUpdates.Report,token);prepared=true;}finally{session=await VideoMixSession.LoadAsync(Folder);RefreshResults();}
  });
  await Completion;
  if(uiLifetime.IsCancellationRequested)return;progressUpdates.Clear();
  // Options are taken back from the session, which may hold values that preparation updated.
  if(!attempted)return;options=session.Options.Clone();BindDirectories();
  await SaveTaskCoreAsync();
  // Counts jobs that have a project file on disk and reports none, some or all as ready.
  await LoadSelectedDocumentAsync();if(prepared){var jobs=CurrentJobs.ToArray();int ready=jobs.Count(job=>File.Exists(job.ProjectFile));Message.Text=ready==0?"还没有准备完成的方案，请选中未完成结果查看原因，处理后继续准备。已成功声音会保留。":ready<jobs.Length?$"已准备 {ready} 份方案，{jobs.Length-ready} 份尚未完成。可以先检查可用结果，也可查看原因后继续。":$"方案已准备，共 {ready} 份。可预览、校对、导出草稿或加入轨道，也可开始制作视频。";}
 }
 async Task StartAsync(){RequireWindowIdle();ReadOptions(true);await SaveLoadedReviewAsync();StopPlayer();var snapshot=options.Clone();bool prepared=false,attempted=false,ended=false;
  Begin(snapshot,async token=>{var inspection=await VideoMixProduction.InspectAsync(snapshot,Folder,progressUpdates.Report,token);ShowInspection(inspection);
   if(!inspection.CanCreate)throw new IOException("目录容量不足，请按数量检查说明调整后继续。");attempted=true;
   // Run starts only after preparation succeeds. ended is set only if the run returns normally, so
   // a pause or error leaves it false.
   try{session=await VideoMixProduction.PrepareAsync(snapshot,Folder,progressUpdates.Report,token);prepared=true;RefreshResults();await VideoMixProduction.RunAsync(session,Folder,progressUpdates.Report,token);ended=true;}finally{session=await VideoMixSession.LoadAsync(Folder);RefreshResults();}
  });
  await Completion;if(uiLifetime.IsCancellationRequested)return;progressUpdates.Clear();
  if(!attempted)return;options=session.Options.Clone();BindDirectories();
  await SaveTaskCoreAsync();
  await LoadSelectedDocumentAsync();
  if(!prepared)return;
  var jobs=CurrentJobs.ToArray();int completed=jobs.Count(job=>job.State=="已完成"),failed=jobs.Count(job=>job.State=="未完成"),pending=jobs.Length-completed-failed;
  // Example: with 10 jobs, 6 done and 1 failed after a pause, the first message reports 6
  // succeeded, 3 pending and 1 failed.
  Message.Text=!ended||pending>0?$"已暂停或尚未全部完成：成功 {completed} 份，待处理 {pending} 份，未完成 {failed} 份。可点击开始制作继续。":failed>0?$"成功 {completed} 份，{failed} 份未完成。选中结果查看原因。":$"已完成 {completed} 份。可以播放视频、打开草稿或加入轨道。";
 }
 /// <summary>
 /// Previews the selected source with the current directory's settings. No preparation or voice
 /// generation is needed.
 /// </summary>
 async Task PreviewSourceAsync(){ReadCurrent();var directory=editingDirectory??throw new IOException("请选择目录。");var source=SelectedSource();StopPlayer();string?file=null;
  Begin(options.Clone(),async token=>file=await VideoMixProduction.PreviewSourceAsync(directory,source,Folder,0,5,progressUpdates.Report,token));
  await Completion;if(!uiLifetime.IsCancellationRequested&&file!=null){await ShowVideoAsync(file);Message.Text="正在预览当前目录的画面方案，没有生成配音。";}}
 /// <summary>
 /// The selection version is captured so a preview that finishes after the user picked another
 /// result is not shown.
 /// </summary>
 async Task PreviewJobAsync(){ReadOptions(true);EnsurePrepared();await SaveLoadedReviewAsync();var job=SelectedJob();var version=selectionVersion;StopPlayer();string?file=null;
  Begin(options.Clone(),async token=>file=await VideoMixProduction.PreviewJobAsync(session,job,Folder,0,5,progressUpdates.Report,token));
  await Completion;if(!uiLifetime.IsCancellationRequested&&file!=null&&selectionVersion==version)await ShowVideoAsync(file);UpdateSelectedResult();
 }
 async Task ExportDraftAsync(){ReadOptions(true);EnsurePrepared();await SaveLoadedReviewAsync();var job=SelectedJob();string?draft=null;
  Begin(options.Clone(),async token=>draft=await VideoMixProduction.ExportDraftAsync(session,job,Folder,progressUpdates.Report,token));
  // Saves the task after the export so the draft state persists, then refreshes the grid to show
  // it.
  await Completion;if(uiLifetime.IsCancellationRequested)return;progressUpdates.Clear();await SaveTaskCoreAsync();resultGrid.Items.Refresh();UpdateSelectedResult();if(draft!=null)Message.Text="草稿已保存，可点击打开草稿查看保存位置，然后在剪映中继续编辑。";
}
/// <summary>
/// Body is disabled and joining blocks other commands while the result is saved and read.
/// </summary>
async Task JoinAsync(){RequireWindowIdle();ReadOptions(true);EnsurePrepared();var job=SelectedJob();joining=true;Body.IsEnabled=false;UpdateSelectedResult();
 // Result receives a clone of the document, and closingSaved lets the close triggered by
 // DialogResult pass without a second save.
 try{await SaveLoadedReviewAsync();await SaveTaskCoreAsync();var document=await VideoMixProduction.ReadResultAsync(session,job,uiLifetime.Token);Result=document.Clone();closingSaved=true;DialogResult=true;}
 finally{joining=false;if(!uiLifetime.IsCancellationRequested){Body.IsEnabled=true;UpdateSelectedResult();}}
 }
 /// <summary>
 /// Lists voice submissions whose outcome is unknown and lets the user release one for resubmission
 /// at a time.
 /// </summary>
 async Task ConfirmSubmissionsAsync(){ReadOptions(false);var items=await VideoMixProduction.PendingSubmissionsAsync(session,Folder,uiLifetime.Token);
  if(items.Count==0){Message.Text="没有需要核对的声音提交，可以继续制作。";return;}
  var dialog=new StudioDialog("核对提交","中断时可能已经生成声音或扣费。请先在服务平台检查所选内容；确认没有生成可用声音且未扣费后，才允许重新提交。"){Owner=DialogOwner,Width=720,Height=480};
  var list=new ListBox{ItemsSource=items,DisplayMemberPath="Name",Height=160,SelectedIndex=0};
  var confirmed=new CheckBox{Content="我已核对：所选内容没有生成可用声音，且没有扣费",Margin=new(0,16,0,12)};
  dialog.Body.Children.Add(list);dialog.Body.Children.Add(confirmed);VideoMixSubmission?selected=null;
  dialog.Command("取消",()=>{dialog.DialogResult=false;return Task.CompletedTask;},false);
  // Retry requires both a selected item and the confirmation checkbox. Otherwise the dialog stays
  // open with the error.
  dialog.Command("允许重试",()=>{if(confirmed.IsChecked!=true||list.SelectedItem is not VideoMixSubmission item)throw new IOException("请先在平台核对所选内容，并勾选确认。");selected=item;dialog.DialogResult=true;return Task.CompletedTask;});
  // Only the single selected submission is resumed. The others stay pending for separate
  // confirmation.
  if(dialog.ShowDialog()==true&&selected!=null){await VideoMixProduction.ResumeUnconfirmedAsync(session,selected.DirectoryId,selected.InputId,Folder,uiLifetime.Token);Message.Text="所选内容已允许重新提交。其他待确认内容仍保留，请逐项核对。";}
 }
/// <summary>
/// Accepts a file or a folder, since a draft path may be a directory, and opens it with the shell's
/// default handler.
/// </summary>
Task OpenAsync(string file){if(string.IsNullOrWhiteSpace(file)||(!File.Exists(file)&&!Directory.Exists(file)))throw new IOException("这份结果还没有保存，请先制作或导出。");
 Process.Start(new ProcessStartInfo(file){UseShellExecute=true});return Task.CompletedTask;}
async Task ShowVideoAsync(string file){if(!File.Exists(file))throw new IOException("视频文件暂时找不到，请检查保存位置。");
 // Switches to the review page and yields at Render priority before setting Source, so the player
 // is laid out first. The absolute path is used to build the Uri.
 StopPlayer();pages.SelectedIndex=1;player.BringIntoView();await Dispatcher.Yield(DispatcherPriority.Render);if(uiLifetime.IsCancellationRequested)return;player.Source=new(Path.GetFullPath(file));player.Play();playing=true;}
/// <summary>
/// Toggles between play and pause for the current source. Calls are serialized by playbackGate.
/// </summary>
async Task TogglePlaybackAsync(){await playbackGate.WaitAsync(uiLifetime.Token);
 try{var source=player.Source;if(source is null)throw new IOException("先预览方案或播放成品。");if(playing){var wait=Stopwatch.StartNew();
   while(playing&&player.Source==source&&player.Position.TotalSeconds<.12&&wait.ElapsedMilliseconds<1200)await Task.Delay(20,uiLifetime.Token);
   // If the source changed or playback ended while waiting, nothing is paused.
   if(player.Source!=source||!playing)return;player.Pause();playing=false;return;}
  player.Play();playing=true;}finally{playbackGate.Release();}
}
/// <summary>
/// Close releases the media, and clearing Source makes TogglePlaybackAsync report that nothing is
/// loaded.
/// </summary>
void StopPlayer(){player.Close();player.Source=null;playing=false;}
}
