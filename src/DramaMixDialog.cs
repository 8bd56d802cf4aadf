/*
 * Builds and runs the drama mix window. The constructor loads the theme and options, builds three
 * tab pages, adds the bottom commands and registers six wizard steps over parts of those pages. It
 * then hooks page switching, loading, closing and playback failures. The flags holding, operating,
 * joining and loadingResult, together with ready, gate every button click, wizard move and close
 * request through RequireWindowIdle. The helper methods below create themed controls and keep
 * number and path boxes in keyed dictionaries for later reading.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

/// <summary>
/// Workflow for drama highlights and edited pieces. It imports several
/// episodes of one drama, checks their order, reviews their sentences and
/// builds several independent plans by story or highlights, keeping the
/// original picture and dialogue.
/// </summary>
sealed partial class DramaMixDialog:UtilityDialog{
 /// <summary>
 /// options is loaded in the constructor through LoadOptions, with a fresh DramaMixOptions as the
 /// fallback; session starts empty.
 /// </summary>
 DramaMixOptions options;DramaMixSession session=new();
 readonly ObservableCollection<SourceRow> sources=new();
 readonly ObservableCollection<DramaMixSentenceRow> sentences=new();
 readonly Dictionary<Guid,DramaMixSentenceRow>sentenceBuffers=new();
 Dictionary<Guid,string[]>usages=new();
 readonly Dictionary<Guid,BitmapSource>thumbnails=new();
 readonly DataGrid sourceGrid=Table(190),sentenceGrid=Table(280),planGrid=Table(160),pickGrid=Table(180),
  resultGrid=Table(180),captionGrid=Table(170),evidenceGrid=Table(170);
 readonly TabControl pages=new();
 readonly StackPanel sourcePage=new(),sentencePage=new(),outputPage=new();
 readonly StackPanel defaults=new(),customRequirement=new(),captionSettings=new();
 readonly TextBlock sourceHint=new(),orderHint=new(),selectionHint=new(),sentenceHint=new(),
  planHint=new(),storylineHint=new(),evidenceHint=new(),resultHint=new(),selectedHint=new(),
  defaultHint=new(),analysisHint=new();
 readonly TextBox originalSentence=LongBox(75,160),editedSentence=LongBox(75,160),episodeName=new(){MaxLength=100},
  episodeNumber=new(),planName=new(){MaxLength=100},selectedPlanName=new(){MaxLength=100},
  requirements=LongBox(110,2000),textColor=new(){MaxLength=7},outlineColor=new(){MaxLength=7};
 readonly Dictionary<string,TextBox>numbers=new(),paths=new();
 /// <summary>
 /// The ratio entries pair CanvasRatios.Labels and CanvasRatios.Values by index, so both lists must
 /// stay aligned; the first entry is relabelled. Rotation choices hold degrees, so SelectedValue
 /// returns an int.
 /// </summary>
 readonly ComboBox purpose=new(){ItemsSource=new[]{"剧情精剪","高光提取"}},
  requirementMode=new(){ItemsSource=new[]{"通用","自定义"}},
  recommendationCount=new(){ItemsSource=Enumerable.Range(1,5).ToArray()},
  model=new(){SelectedValuePath="Id"},font=new(){ItemsSource=CoverProduction.Fonts},
  sourceSelector=new(){DisplayMemberPath="Name"},outputMode=new(){ItemsSource=new[]{"视频","草稿","同时两种"}},
  ratio=new(){ItemsSource=CanvasRatios.Labels.Select((name,index)=>new Choice<string>(CanvasRatios.Values[index],index==0?"跟随来源":name)).ToArray(),SelectedValuePath="Value"},
  rotation=new(){ItemsSource=new[]{new Choice<int>(0,"不旋转"),new Choice<int>(90,"右转 90°"),new Choice<int>(180,"旋转 180°"),new Choice<int>(270,"左转 90°")},SelectedValuePath="Value"};
 readonly CheckBox subtitles=new(){Content="显示字幕",Margin=new Thickness(0,4,0,14)},fill=new(){Content="铺满画面",Margin=new Thickness(0,4,0,14)},
  effects=new(){Content="开启画面调整",Margin=new Thickness(0,4,0,14)},mirrored=new(){Content="左右镜像",Margin=new Thickness(0,4,0,14)};
 readonly MixPreviewPlayback sentencePlayback=new(),resultPlayback=new();
 readonly Expander sentencePreview=new(){Header="原句与方案回看"};
 readonly ProgressBar progress=new(){Minimum=0,Maximum=100,Height=5,Margin=new Thickness(0,10,0,12)};
 readonly UiLatestProgress<DramaMixProgress>progressUpdates;
 /// <summary>
 /// Cancelled on Closed. Handlers check it after an await so they don't re-enable the body of a
 /// window that has already closed.
 /// </summary>
 readonly CancellationTokenSource uiLifetime=new();
 DramaMixEpisode?editingEpisode;DramaMixPlan?editingPlan,loadedPlan;
 CompositionDocument?selectedDocument;
 string reviewFingerprint="";
 /// <summary>
 /// Assigned in the constructor, which is why these fields can be readonly and start as null!.
 /// </summary>
 readonly Button join=null!;
 readonly Button next=null!;
 Button versionedAnalysisButton=null!;
 /// <summary>
 /// ready turns true only after the first reload succeeds. The other four flags below it mark work
 /// that blocks actions, wizard moves and closing.
 /// </summary>
 bool binding,ready,holding,operating,loadingResult,joining,closingSaved,windowSelectionLoaded,productionProgress;
 int selectionVersion;

 internal DramaMixDialog(CompositionDocument document,string?folder=null):base("短剧混剪",
  "导入一部剧的多集视频，核对集序，按剧情或高光组合多个独立方案。保留原画面和对白，不重新配解说；识别、人物关系和衔接仍需回看，目标与实际长度分别显示。",
  "dramamix",document,folder){
  Width=1180;Height=900;MinWidth=720;FontSize=13;
  // Must come before the Build calls, because Help, Section, Card, Fields and Action all look up
  // styles from Resources and would fail without this dictionary.
  Resources.MergedDictionaries.Add(new(){Source=new("DramaMixTheme.xaml",UriKind.Relative)});
  options=LoadOptions(()=>new DramaMixOptions());
  progressUpdates=new(ApplyProgress);
  System.Windows.Automation.AutomationProperties.SetName(this,"短剧混剪窗口");
  // Must run before StudioWizard.Configure, which casts sentencePage.Children[0..2] and
  // outputPage.Children[0..1]; those children have to exist by then and stay in that order.
  BuildSources();BuildSentences();BuildRecommendations();BuildPlans();BuildDefaults();
  BuildResults();BuildSentencePlayback();
  pages.Items.Add(new TabItem{Header="1  分集素材",Content=sourcePage});
  pages.Items.Add(new TabItem{Header="2  剧情与方案",Content=sentencePage});
  pages.Items.Add(new TabItem{Header="3  检查输出",Content=outputPage});
  Body.Children.Add(pages);
  Command("保存任务",SaveTaskAsync,false);
  next=Command("下一步",NextAsync,false);
  Command("开始制作",StartAsync); join=Command("加入轨道",JoinAsync,false);join.IsEnabled=false;next.Visibility=Visibility.Collapsed;
  StudioWizard.Configure(this,pages,[new WizardPage("分集素材",0),new WizardPage("对白校对",1,(FrameworkElement)sentencePage.Children[0]),new WizardPage("剧情分析",1,(FrameworkElement)sentencePage.Children[1]),new WizardPage("独立剧情方案",1,(FrameworkElement)sentencePage.Children[2]),new WizardPage("声音与输出设置",2,(FrameworkElement)outputPage.Children[0]),new WizardPage("检查与输出",2,(FrameworkElement)outputPage.Children[1])],NextAsync,ValidateWizardNavigationAsync);
  // Single throws unless exactly one command button has this content, so renaming the button
  // breaks the constructor.
  StudioWizard.CommandSteps(Commands.Children.OfType<Button>().Single(button=>Equals(button.Content,"开始制作")),5);
  StudioWizard.CommandSteps(join,5);
  BindOptions();
  // Stays disabled until Loaded finishes restoring the task.
  Body.IsEnabled=false;
  pages.SelectionChanged+=(_,e)=>{
   // SelectionChanged bubbles up from nested grids and combo boxes, so only events raised by the
   // tab control itself are handled.
   if(!ReferenceEquals(e.Source,pages))return;
   if(pages.SelectedIndex!=1)sentencePlayback.Stop();
   if(pages.SelectedIndex!=2)resultPlayback.Stop();
   UpdateStatus();
  };
  // If ReloadAsync fails, ready stays false and the body stays disabled; only the reason is shown.
  Loaded+=async(_,_)=>{try{await ReloadAsync();if(!uiLifetime.IsCancellationRequested){ready=true;Body.IsEnabled=true;UpdateStatus();}}catch(Exception error){Message.Text=StudioUserText.Reason(error);}};
  // WPF reads e.Cancel synchronously, so it is set before the first await. After a successful
  // save, closingSaved is set and Close runs again, and the early return lets that second close
  // through. The close is not held back when closingSaved or Busy is already true, or when loading
  // never finished.
  Closing+=async(_,e)=>{
   if(closingSaved||Busy)return;
   if(!ready){closingSaved=true;return;}
   e.Cancel=true;
   if(holding||operating||joining||loadingResult){Message.Text="正在保存或读取当前方案，请稍候再关闭。";return;}
   try{await SaveTaskAsync();closingSaved=true;Close();}
   catch(Exception error){Message.Text="任务还没有保存，请检查填写内容和保存位置后重试。";Trace.TraceWarning("短剧混剪关闭保存：{0}",error);}
  };
  Closed+=(_,_)=>{uiLifetime.Cancel();progressUpdates.Dispose();sentencePlayback.Stop();resultPlayback.Stop();};
  sentencePlayback.Failed+=PlaybackFailed;
  resultPlayback.Failed+=PlaybackFailed;
 }

 void PlaybackFailed(Exception error){
  Message.Text="这段画面暂时无法在窗口播放，可以打开成品检查或重新预览。";
  Trace.TraceWarning("短剧混剪播放：{0}",error);
 }

 static TextBox LongBox(double height,int length)=>new(){AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,
  VerticalContentAlignment=VerticalAlignment.Top,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Height=height,MaxLength=length};

 TextBlock Help(string text)=>new(){Text=text,Style=(Style)Resources["DramaMixHelp"]};

 StackPanel Section(string title,string text){
  StackPanel panel=new();
  panel.Children.Add(new TextBlock{Text=title,Style=(Style)Resources["DramaMixTitle"]});
  if(text.Length>0)panel.Children.Add(Help(text));
  return panel;
 }

 Border Card(UIElement content,bool primary=false)=>new(){Child=content,
  Style=(Style)Resources[primary?"DramaMixPrimaryCard":"DramaMixCard"]};

 /// <summary>
 /// Throws IOException with a user-facing message; the callers turn it into Message text.
 /// </summary>
 void RequireWindowIdle(){
  RequireIdle();
  if(!ready)throw new IOException("正在恢复任务，请稍候。");
  if(holding||operating||joining||loadingResult)throw new IOException("正在保存或读取当前方案，请稍候。");
 }

 /// <summary>
 /// Moving back only needs an idle window. Moving forward checks the goals in steps: any forward
 /// move needs episodes, a target of 2 or more needs sentences, and a target of 3 or more needs a
 /// plan. If every episode is skipped, All on an empty set is true, so moving from 0 to 2 still
 /// throws the sentence error.
 /// </summary>
 Task ValidateWizardNavigationAsync(int from,int to){
  RequireWindowIdle();
  if(to<=from)return Task.CompletedTask;
  ReadOptions();
  if(session.Episodes.Count==0)throw new IOException("请先添加分集视频，再继续下一步。");
  if(to>=2&&session.Episodes.Where(episode=>!episode.Source.Skipped).All(episode=>episode.Source.Sentences.Count==0))
   throw new IOException("请先识别对白或导入字幕并校对分段，再继续剧情分析。");
  if(to>=3&&session.Plans.Count==0)throw new IOException("请先建立手动方案或完成剧情分析，再继续下一步。");
  return Task.CompletedTask;
 }

 /// <summary>
 /// With hold set, the body is disabled and holding stays true while the action runs. held is set
 /// only after the idle check passes, so a rejected click leaves the flags untouched in finally.
 /// </summary>
 Button Action(string text,Func<Task>action,bool hold=true){
  Button control=new(){Content=text,Style=(Style)Resources["DramaMixAction"]};
  System.Windows.Automation.AutomationProperties.SetName(control,text);
  control.Click+=async(_,_)=>{
   bool held=false;
   try{
    RequireWindowIdle();
    if(hold){held=true;holding=true;Body.IsEnabled=false;UpdateStatus();}
    await action();
   }
   catch(OperationCanceledException){Message.Text="已暂停，完成的句子、方案和成品保留。";}
   catch(Exception error){Message.Text=StudioUserText.Reason(error);}
   finally{
    if(held){holding=false;if(!uiLifetime.IsCancellationRequested){Body.IsEnabled=true;UpdateStatus();}}
   }
  };
  return control;
 }

 /// <summary>
 /// Starts with two star columns. Layout then recomputes the column count from the actual width
 /// using StackFields with 360 and places the fields row by row. Example: 5 fields in 2 columns
 /// need (5+1)/2 = 3 rows, and field index 4 goes to column 0, row 2.
 /// </summary>
 Grid Fields(params(string label,FrameworkElement control)[]fields){
  Grid grid=new();
  grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
  grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
  foreach(var(label,control)in fields){
   StackPanel panel=new();
   panel.Children.Add(new TextBlock{Text=label,Foreground=DubbingDialog.Paint("#BDC7CD"),
    TextWrapping=TextWrapping.Wrap,Margin=new(0,0,0,7)});
   if(control is TextBox box)box.Style=(Style)Resources["DramaMixBox"];
   if(control is ComboBox choice)choice.Style=(Style)Resources["DramaMixChoice"];
   control.HorizontalAlignment=HorizontalAlignment.Stretch;panel.Children.Add(control);
   grid.Children.Add(panel);
  }
  void Layout(){
   int columns=DubbingDialog.StackFields(grid.ActualWidth,360);
   grid.ColumnDefinitions.Clear();
   for(int index=0;index<columns;index++)grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
   for(int index=0;index<grid.Children.Count;index++){
    UIElement panel=grid.Children[index];
    System.Windows.Controls.Grid.SetColumn(panel,index%columns);System.Windows.Controls.Grid.SetRow(panel,index/columns);
   }
   grid.RowDefinitions.Clear();
   int rows=(fields.Length+columns-1)/columns;
   for(int index=0;index<rows;index++)grid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
  }
  grid.SizeChanged+=(_,_)=>Layout();
  Layout();
  return grid;
 }

 /// <summary>
 /// The key must be unique because Dictionary.Add throws on a duplicate. Put and Number find the
 /// box by the same key.
 /// </summary>
 TextBox NumberBox(string key){TextBox box=new();numbers.Add(key,box);return box;}
 /// <summary>
 /// Writes at most three decimals in invariant culture, so 2.5 becomes "2.5" and 1.23456 becomes
 /// "1.235".
 /// </summary>
 void Put(string key,double value)=>numbers[key].Text=value.ToString("0.###",CultureInfo.InvariantCulture);
 /// <summary>
 /// NaN and infinities are refused even though TryParse accepts them. The error message names the
 /// box by its ToolTip, so each number box needs one.
 /// </summary>
 double Number(string key){
  if(!double.TryParse(numbers[key].Text,NumberStyles.Float,CultureInfo.InvariantCulture,out double value)||!double.IsFinite(value))
   throw new ArgumentException("请检查“"+numbers[key].ToolTip+"”的数值。");
  return value;
 }

 /// <summary>
 /// The read-only box is registered in paths under key. The choose button goes through Action with
 /// hold on, and clear is wrapped as an already completed task.
 /// </summary>
 UIElement PathPicker(string key,string choose,Func<Task>pick,Action?clear=null){
  StackPanel panel=new();
  TextBox box=new(){IsReadOnly=true,Style=(Style)Resources["DramaMixBox"],
   HorizontalScrollBarVisibility=ScrollBarVisibility.Auto};
  paths.Add(key,box);panel.Children.Add(box);
  WrapPanel buttons=new();buttons.Children.Add(Action(choose,pick));
  if(clear!=null)buttons.Children.Add(Action("清除选择",()=>{clear();return Task.CompletedTask;}));
  panel.Children.Add(buttons);
  return panel;
 }

 /// <summary>
 /// Each group becomes a collapsible expander holding a card, appended to the defaults panel in
 /// call order.
 /// </summary>
 void AddDefaultGroup(string title,string text,UIElement content){
  StackPanel panel=new();panel.Children.Add(Help(text));panel.Children.Add(content);
  defaults.Children.Add(new Expander{Header=title,Content=Card(panel),
   Style=(Style)Resources["DramaMixExpander"]});
 }

 /// <summary>
 /// Adds a read-only column 82 wide that shows the bound number with at most two decimals.
 /// </summary>
 static void TimeColumn(DataGrid grid,string title,string property){
  grid.Columns.Add(new DataGridTextColumn{Header=title,Binding=new Binding(property){StringFormat="0.##"},
   IsReadOnly=true,Width=new(82)});
 }
}
