/*
 * A WPF window that runs one of four advanced features on a clone of a composition project:
 * subtitle-to-speech alignment, speaker diarization, person tracking or reframing, and burned-in
 * subtitle removal. It hands the processed copy back only when the user applies it. Every action
 * button goes through RunAsync, which allows one operation at a time, disables the controls and
 * links a cancellation source to the window's lifetime. Audio features extract audio, send a
 * request to AdvancedRuntime and fold the JSON reply into task.Prepared. Video features grab a
 * frame with ffmpeg, let the user drag a normalized box over it, then send that box with the zoom
 * and ratio. Task state is saved to and restored from a JSON file in the work folder.
 */
using System.IO;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using Path = System.IO.Path;

namespace VideoWorkbench;

internal sealed class AdvancedDialog:Window{
/// <summary>
/// Taken from MainWindow when the dialog is built. When it is set, Loaded runs RestoreAsync with
/// this path instead of a file dialog, and RestoreAsync clears it so later restores prompt the
/// user.
/// </summary>
string? studioRestore=MainWindow.PendingStudioRestore;
AdvancedTask task;
/// <summary>
/// Cancelled when the window closes. Each operation's token is linked to it, so closing also stops
/// a running job.
/// </summary>
readonly CancellationTokenSource lifetime=new();
/// <summary>
/// Non-null only while an operation runs. It doubles as the busy flag checked by RunAsync, the clip
/// selector and the box drag.
/// </summary>
CancellationTokenSource? operation;
OperationProgressSession? operationProgress;
/// <summary>
/// Holds the most recent run so callers can await Completion.
/// </summary>
Task active=Task.CompletedTask;
internal CompositionProject? Result{get;private set;}
internal Task Completion=>active;
internal AdvancedEntry Entry=>task.Entry;
internal string OutputRatio=>task.Ratio;
/// <summary>
/// Resolves the task's clip only if it is a video clip in Original. It throws otherwise, and
/// RunAsync shows the message in the status line.
/// </summary>
CompositionClip SelectedVideo=>task.Original.Clips.FirstOrDefault(c=>c.Id==task.ClipId&&c.Info.Kind==MediaKind.Video)??throw new ArgumentException("请先选择视频片段。");
readonly List<Control> actions=[];
readonly TextBlock status=Text("首次使用会自动准备所需内容；处理中可暂停。",12);
readonly UiLatestProgress<string> progressUpdates;
/// <summary>
/// The people index is stored directly as SpeakerCount, so index 0 means automatic and index n
/// means n speakers. For provider, index 0 is online and 1 is local CPU.
/// </summary>
readonly ComboBox clips=new(),language=new(){ItemsSource=new[]{"中文","英语"},SelectedIndex=0},people=new(){ItemsSource=new[]{"自动","1 人","2 人","3 人","4 人","5 人","6 人","7 人","8 人"},SelectedIndex=0},ratio=new(){ItemsSource=CanvasRatios.Values,SelectedItem="9:16"},provider=new(){ItemsSource=new[]{"典名 AI · 在线处理","本机 CPU · 离线处理"},SelectedIndex=0};
readonly TextBox zoom=new(){Text="1.25"},previewAt=new(){Text="0"};readonly CheckBox manual=new(){Content="修复整个框选区域（自动漏字时使用）",IsChecked=false,Margin=new Thickness(0,8,0,8)};
readonly TextBlock providerDescription=Text("",12);
Button? cleanPreviewButton;
readonly Canvas selection=new(){Height=310,Background=Brushes.Black,ClipToBounds=true};readonly Image frame=new(){Stretch=Stretch.Uniform};readonly Rectangle outline=new(){Stroke=Brush("#62E5DA"),StrokeThickness=2,Fill=Brush("#2542D7CE"),IsHitTestVisible=false};readonly Grid previews=new(){Margin=new Thickness(0,12,0,10)};
readonly MediaElement playback=new(){LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Close,Height=250,Stretch=Stretch.Uniform};readonly DataGrid grid=new(){AutoGenerateColumns=false,CanUserAddRows=false,CanUserResizeRows=false,RowHeaderWidth=0,GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,Height=235,SelectionMode=DataGridSelectionMode.Single,Margin=new Thickness(0,12,0,8)};readonly ObservableCollection<AlignmentRow> aligned=[];readonly ObservableCollection<SpeakerSegment> speakers=[];readonly Button pause=new(){Content="暂停",IsEnabled=false},apply=new(){Content="应用到轨道",IsEnabled=false};
Point? dragStart;bool loading;
/// <summary>
/// Cached paths for the extracted audio, the video working copy and the last rendered output. They
/// are reset when the clip changes or a task is restored.
/// </summary>
string audio="",video="",output="";
/// <summary>
/// The default work folder name is cut to 27 characters. That is 5 for the prefix, 15 for the
/// timestamp, 1 underscore and the first 6 hex digits of the GUID, which keeps parallel dialogs
/// apart.
/// </summary>
internal AdvancedDialog(CompositionProject original,Guid? selected,AdvancedEntry entry,string canvasRatio,bool reframe=false,string? workFolder=null){progressUpdates=new(value=>{status.Text=StudioUserText.Stage(value);ReportOperationProgress(value);});var folder=workFolder==null?Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"短剧剪辑助手",$"本机处理_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}"[..27]):Path.GetFullPath(workFolder);
// Works on a clone so the caller's project is untouched until Apply. A "source" ratio becomes
// 9:16, and only subtitle removal starts on the online provider.
task=new(){Original=original.Clone(),ClipId=selected??original.Clips.FirstOrDefault(c=>c.Info.Kind==MediaKind.Video)?.Id??Guid.Empty,Entry=entry,Folder=folder,Ratio=canvasRatio=="source"?"9:16":canvasRatio,Provider=entry==AdvancedEntry.SubtitleRemoval?"tornerex":"local"};
// Reframe mode forces zoom 1 and a 9:16 ratio. The zoom box text is set to match, because
// VideoRequestAsync reads zoom back from that text.
if(reframe){
task.Reframe=true;
task.Zoom=1;
task.Ratio="9:16";
zoom.Text="1";
}
// Validated after the reframe overrides, so the checked state is the one actually used.
task.Validate();
Title=AdvancedProduction.Name(entry)+" · 本机 AI";Width=1100;Height=880;MinWidth=780;MinHeight=540;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=Brush("#17191D");Foreground=Brush("#EBEBEB");FontFamily=new("Microsoft YaHei UI");FontSize=12;UseLayoutRounding=true;
Resources.MergedDictionaries.Add(new(){Source=new Uri("EditorTheme.xaml",UriKind.Relative)});
var root=new DockPanel{Margin=new(24)};Content=root;var footer=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right,Margin=new(0,14,0,0)};DockPanel.SetDock(footer,Dock.Bottom);root.Children.Add(footer);
// Apply first commits pending grid edits through SyncRows. It then validates Prepared and returns
// a clone, so later edits in the dialog cannot change Result. Pause only cancels the current
// operation's token.
footer.Children.Add(Button("恢复任务",RestoreAsync));footer.Children.Add(Button("保存任务",SaveAsync));footer.Children.Add(Button("打开工作目录",_=>{Directory.CreateDirectory(task.Folder);Process.Start(new ProcessStartInfo("explorer.exe"){UseShellExecute=true,ArgumentList={task.Folder}});return Task.CompletedTask;}));pause.Click+=(_,_)=>operation?.Cancel();footer.Children.Add(pause);apply.Click+=(_,_)=>{try{SyncRows();if(task.Prepared==null)throw new ArgumentException("请先完成处理并预览结果。");task.Prepared.Validate(false);Result=task.Prepared.Clone();DialogResult=true;}catch(Exception ex){status.Text=ex.Message;}};footer.Children.Add(apply);
DockPanel.SetDock(status,Dock.Bottom);status.TextWrapping=TextWrapping.Wrap;status.Margin=new(0,12,0,0);root.Children.Add(status);
var panel=new StackPanel();root.Children.Add(new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
panel.Children.Add(new FeatureHeader(AdvancedProduction.Name(entry),entry switch{AdvancedEntry.Alignment=>"让字幕中的字词与人声同步。选择语言后校准现有字幕，也可先识别再校准。检查标记为“需校对”的内容，确认后应用到轨道；文字与人声不一致时需要修改字幕。",AdvancedEntry.Diarization=>"区分视频中不同人物的发言，给字幕标记说话人。可自动判断人数或手动设置，试听、修改名字，再应用标签或把所选人的发言加入音轨。多人同时说话的部分仍需试听确认。",AdvancedEntry.Tracking=>"框选要跟随的人物，让画面随人物移动。选择画幅和放大程度，完成后播放检查，再应用到所选片段；人物切换频繁时建议先做镜头分段。",_=>"去掉原视频中已经印在画面上的字幕。框选字幕位置，先检查选中范围与处理效果，确认没有圈到人物后再处理整段。完成后播放检查并应用；复杂背景可能需要重新框选。"}));
if(reframe){Title="智能构图";panel.Children.RemoveAt(0);panel.Children.Insert(0,new FeatureHeader("智能构图","把横屏素材转换成竖屏或其他画幅，画面平稳跟随主体，并保留更多上下空间。单人画面可自动选择；多人时请在首帧框住主角。完成后播放检查，再应用；人物切换或遮挡较多时建议先分段。"));}
// The loading guard stops RestoreAsync's own index change from clearing the restored result.
if(entry==AdvancedEntry.SubtitleRemoval){provider.SelectedIndex=task.Provider=="tornerex"?0:1;Field(panel,"处理方式",provider,380);panel.Children.Add(providerDescription);UpdateProvider();provider.SelectionChanged+=(_,_)=>{if(loading)return;task.Provider=provider.SelectedIndex==0?"tornerex":"local";Invalidate();UpdateProvider();};}else panel.Children.Add(Text("当前功能使用本机 CPU，无需独立显卡。首次使用需准备处理模型，完成后可离线使用；在线处理尚未接入此功能。",12));
if(entry is AdvancedEntry.Alignment or AdvancedEntry.Diarization)BuildAudio(panel);else BuildVideo(panel);
panel.Children.Add(previews);panel.Children.Add(playback);var play=new WrapPanel();play.Children.Add(Button("▶ 播放 / 试听",_=>{playback.Play();return Task.CompletedTask;}));play.Children.Add(Button("暂停预览",_=>{playback.Pause();return Task.CompletedTask;}));panel.Children.Add(play);
// Closing disposes the progress reporter, cancels everything and releases the player. On load, a
// pending restore wins; otherwise the video features fetch their first frame.
Closed+=(_,_)=>{progressUpdates.Dispose();lifetime.Cancel();operation?.Cancel();playback.Close();};selection.SizeChanged+=(_,_)=>DrawSelection();selection.MouseLeftButtonDown+=BeginSelection;selection.MouseMove+=MoveSelection;selection.MouseLeftButtonUp+=EndSelection;Loaded+=async(_,_)=>{if(studioRestore!=null)await RunAsync(RestoreAsync);else if(entry is AdvancedEntry.Tracking or AdvancedEntry.SubtitleRemoval)await RunAsync(RefreshFrameAsync);};
AdaptiveWindow.Apply(this,root,1050,810,true,true,WindowPreferences.PathFor("advanced-"+entry),null,1100,880,true,760,480);
}
static SolidColorBrush Brush(string color)=>ProductPalette.Paint(color);
/// <summary>
/// The online provider hides the whole-box repair option and relabels the preview button to say it
/// is billed. The window title and description follow the provider.
/// </summary>
void UpdateProvider(){bool online=task.Provider=="tornerex";Title=AdvancedProduction.Name(task.Entry)+(online?" · 典名 AI":" · 本机 AI");manual.Visibility=online?Visibility.Collapsed:Visibility.Visible;if(cleanPreviewButton!=null)cleanPreviewButton.Content=online?"预览一小段（会计费）":"检查字幕区域与修复预览";providerDescription.Text=online?"使用典名在线处理，无需下载本机模型。所选片段会上传，按典名账户计费，短段预览也会计费。支持2秒至2分钟，较长片段分段处理。保留原声和框选区域外的画面，请先预览并核对区域内的背景、人物及片段衔接。":"使用本机 CPU，无需独立显卡；素材留在电脑，准备模型后可离线使用。首次准备需要网络与磁盘空间，处理速度取决于电脑。请先检查修复预览，再处理整段；也可选择典名在线处理。";}
static TextBlock Text(string text,double size)=>UiSpacing.Copy(text,size,Brush("#EBEBEB"),new(0,0,0,14));
/// <summary>
/// Every button built here joins actions so RunAsync can disable it, and every click goes through
/// RunAsync.
/// </summary>
Button Button(string title,Func<CancellationToken,Task> action){var button=new Button{Content=title,Margin=new(0,0,8,8),Padding=new(14,8,14,8)};AutomationProperties.SetName(button,title);button.Click+=async(_,_)=>await RunAsync(action);actions.Add(button);return button;}
void Field(Panel panel,string title,Control control,double width){var item=new StackPanel{Width=width,Margin=new(0,0,16,12)};item.Children.Add(Text(title,12));item.Children.Add(control);panel.Children.Add(item);actions.Add(control);}
/// <summary>
/// A negative width means a star column that fills the remaining space.
/// </summary>
void Column(string label,string property,bool readOnly,double width)=>grid.Columns.Add(new DataGridTextColumn{Header=label,Binding=new Binding(property){UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},IsReadOnly=readOnly,Width=width<0?new DataGridLength(1,DataGridLengthUnitType.Star):new DataGridLength(width)});
/// <summary>
/// Alignment binds the grid to aligned, where only the text is editable. Diarization binds it to
/// speakers, where times and names are editable, and adds the listen and export buttons.
/// </summary>
void BuildAudio(StackPanel body){var top=new WrapPanel();body.Children.Add(top);Field(top,"字幕语言",language,220);if(task.Entry==AdvancedEntry.Diarization)Field(top,"说话人数",people,220);var bottom=new WrapPanel();body.Children.Add(bottom);bottom.Children.Add(Button(task.Entry==AdvancedEntry.Alignment?"一键识别并精确对齐":"一键识别并区分说话人",async token=>{await RecognizeAsync(token);await ProcessAudioAsync(token);}));bottom.Children.Add(Button(task.Entry==AdvancedEntry.Alignment?"对齐现有字幕":"开始分离说话人",ProcessAudioAsync));if(task.Entry==AdvancedEntry.Alignment){Column("开始（秒）","Start",true,80);Column("结束（秒）","End",true,80);Column("字幕文字 · 可改，改字后清除旧词时间","Text",false,-1);Column("时间证据","Evidence",true,150);grid.ItemsSource=aligned;FillAlignment();}
else{Column("开始（秒）","Start",false,100);Column("结束（秒）","End",false,100);Column("说话人 · 双击改名","Speaker",false,-1);Column("识别参考","Confidence",true,130);grid.ItemsSource=speakers;bottom.Children.Add(Button("试听选中区间",ListenAsync));bottom.Children.Add(Button("将所选说话人区间加入音轨",AddSpeakerAsync));}
body.Children.Add(grid);actions.Add(grid);}
/// <summary>
/// Subtitle removal starts with a full-width box over the bottom 35 % of the frame: x 0, y 0.65,
/// width 1, height 0.35. A clip change is ignored during restore or while busy; otherwise it drops
/// the box and the cached working copy, then reloads the frame.
/// </summary>
void BuildVideo(StackPanel body){var row=new WrapPanel();body.Children.Add(row);clips.ItemsSource=task.Original.Clips.Where(c=>c.Info.Kind==MediaKind.Video).Select(c=>new AdvancedClipChoice(c.Id,Path.GetFileName(c.Source)+$" · {c.Duration:0.##} 秒")).ToArray();clips.SelectedItem=((AdvancedClipChoice[])clips.ItemsSource).FirstOrDefault(c=>c.Id==task.ClipId);Field(row,"视频片段",clips,380);if(task.Entry==AdvancedEntry.Tracking){previewAt.Text="0";previewAt.IsReadOnly=true;previewAt.ToolTip="人物跟踪从所选片段的第一帧开始，请在首帧框选目标人物。";}Field(row,task.Entry==AdvancedEntry.Tracking?"跟踪起点（片段首帧）":"预览位置（片段内秒数）",previewAt,210);clips.SelectionChanged+=async(_,_)=>{if(loading||operation!=null||clips.SelectedItem is not AdvancedClipChoice choice)return;task.ClipId=choice.Id;task.Box=null;video="";Invalidate();await RunAsync(RefreshFrameAsync);};if(task.Entry==AdvancedEntry.Tracking){Field(row,"输出画幅",ratio,150);ratio.SelectedItem=task.Ratio;Field(row,"跟踪放大倍数（1–3）",zoom,180);}else{body.Children.Add(manual);actions.Add(manual);task.Box=new[]{0,.65,1,.35};}
body.Children.Add(Text("在下方画面拖动框选；人物跟踪框住目标人物，字幕清除只框字幕所在区域。",12));selection.Children.Add(frame);selection.Children.Add(outline);body.Children.Add(selection);var actionsRow=new WrapPanel{Margin=new(0,12,0,0)};body.Children.Add(actionsRow);actionsRow.Children.Add(Button("刷新预览画面",RefreshFrameAsync));if(task.Entry==AdvancedEntry.Tracking)actionsRow.Children.Add(Button("自动识别人并生成跟踪视频",ProcessVideoAsync));else{cleanPreviewButton=Button("检查字幕区域与修复预览",PreviewCleanAsync);actionsRow.Children.Add(cleanPreviewButton);actionsRow.Children.Add(Button("清除所选片段硬字幕",ProcessVideoAsync));UpdateProvider();}}
/// <summary>
/// Parses with the invariant culture and accepts only finite values within min–max. For example,
/// "1.25" passes for zoom 1–3, while "3.5", "1,5" or "NaN" throw with the field name.
/// </summary>
double Read(TextBox input,double min,double max,string name)=>double.TryParse(input.Text,NumberStyles.Float,CultureInfo.InvariantCulture,out var value)&&double.IsFinite(value)&&value>=min&&value<=max?value:throw new ArgumentException($"{name}需为 {min}–{max}。");
void Progress(string value)=>progressUpdates.Report(value);
/// <summary>
/// Does nothing unless an operation runs and the window is open. The progress session is created on
/// the first report, and its cancel button cancels the current operation.
/// </summary>
void ReportOperationProgress(string stage){if(operation==null||lifetime.IsCancellationRequested)return;operationProgress??=OperationProgressSession.Start(this,AdvancedProduction.Name(task.Entry),()=>operation?.Cancel());operationProgress.Report(stage);}
/// <summary>
/// A second click while busy returns at once rather than queueing. active is assigned before the
/// await so Completion sees the running job.
/// </summary>
async Task RunAsync(Func<CancellationToken,Task> action){if(operation!=null)return;progressUpdates.Clear();operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);foreach(var control in actions)control.IsEnabled=false;apply.IsEnabled=false;pause.IsEnabled=true;active=RunCore();await active;
 async Task RunCore(){
  // When Spending.Interactive is set, the task is saved before the action runs so paid work can be
  // resumed.
  try{if(Spending.Interactive)await SaveAsync(CancellationToken.None);await StudioTasks.ManualAsync(Title,"advanced",Path.Combine(task.Folder,"本机处理任务.json"),operation,action);progressUpdates.Clear();operationProgress?.Complete(status.Text);}
  catch(OperationCanceledException){progressUpdates.Clear();operationProgress?.Paused("已暂停，原素材未应用。已下载组件与任务保留。");status.Text="已暂停，原素材未应用。已下载组件保留，可点击重试；保存任务后可恢复。";}
  catch(Exception ex){progressUpdates.Clear();operationProgress?.Fail(ex);status.Text="未完成："+StudioUserText.Reason(ex)+"\n请检查素材或网络后重试。";}
  finally{progressUpdates.Clear();operationProgress?.Dispose();operationProgress=null;operation!.Dispose();operation=null;if(!lifetime.IsCancellationRequested){foreach(var control in actions)control.IsEnabled=true;pause.IsEnabled=false;apply.IsEnabled=task.Prepared!=null;}}
 }
 }
/// <summary>
/// Each step gets its own subfolder named with the time and 6 hex digits, such as 识别_142530_a1b2c3.
/// Repeated runs therefore never overwrite earlier files.
/// </summary>
string NextFolder(string name){var folder=Path.Combine(task.Folder,name+"_"+DateTime.Now.ToString("HHmmss")+"_"+Guid.NewGuid().ToString("N")[..6]);Directory.CreateDirectory(folder);return folder;}
void Invalidate(){task.Prepared=null;output="";apply.IsEnabled=false;}
/// <summary>
/// Replaces Original's captions with the recognized cues and clears caption events. Invalidate then
/// drops any earlier result, because it was built on the old captions.
/// </summary>
async Task RecognizeAsync(CancellationToken token){task.Language=language.SelectedIndex==1?"en":"zh";status.Text="本机识别实际人声，不上传素材";ReportOperationProgress(status.Text);var cues=await LocalSpeech.RecognizeAsync(task.Original,NextFolder("识别"),LocalSpeech.Models[0],task.Language,Progress,token);task.Original.Captions.Cues=cues;task.Original.Captions.Events.Clear();task.Original.Validate(false);Invalidate();FillAlignment();}
/// <summary>
/// Alignment builds on Prepared when one exists, so re-running keeps text edited after an earlier
/// pass. Diarization always starts from Original.
/// </summary>
async Task ProcessAudioAsync(CancellationToken token){SyncRows();task.Language=language.SelectedIndex==1?"en":"zh";task.SpeakerCount=people.SelectedIndex;if(task.Entry==AdvancedEntry.Alignment&&task.Original.Captions.Cues.Count==0)throw new ArgumentException("没有字幕，请点击一键识别，或先在字幕编辑中导入文字。");var basis=task.Entry==AdvancedEntry.Alignment?task.Prepared??task.Original:task.Original;
var folder=NextFolder(AdvancedProduction.Name(task.Entry));status.Text="检查素材并提取实际人声";ReportOperationProgress(status.Text);audio=await AdvancedProduction.AudioAsync(basis,folder,token);
// Cues are sent with their projected start and end times and their ids, so the reply can be
// matched back to each cue.
var result=await AdvancedRuntime.ExecuteAsync(new(){["action"]=task.Entry==AdvancedEntry.Alignment?"align":"diarize",["audio"]=audio,["language"]=task.Language,["speakers"]=task.SpeakerCount,["cues"]=CaptionTiming.Project(basis).Select(c=>new{id=c.Cue.Id,text=c.Cue.Text,start=c.Start,end=c.End}).ToArray()},folder,Progress,token);
// Alignment reports the number of acoustic words. Diarization validates the segments against the
// project duration before showing them and building Prepared, and the task is then saved.
if(task.Entry==AdvancedEntry.Alignment){task.Prepared=AdvancedProduction.ApplyAlignment(basis,result);FillAlignment();status.Text=$"已校准字幕 · {result.GetProperty("acousticWords").GetInt32()} 个字词\n{Warnings(result)}";}
else{task.Speakers=result.GetProperty("segments").Deserialize<List<SpeakerSegment>>(AdvancedRuntime.Json)??[];AdvancedProduction.ValidateSpeakers(task.Speakers,task.Original.Duration);speakers.Clear();foreach(var row in task.Speakers)speakers.Add(row);task.Prepared=AdvancedProduction.ApplySpeakers(task.Original,task.Speakers);status.Text=$"已检测 {result.GetProperty("speakers").GetInt32()} 个说话人 · 可试听并修改标签\n{Warnings(result)}";}await SaveAsync(token);}
/// <summary>
/// A cue counts as calibrated only when its timing source is "whisperx"; every other cue is marked
/// as needing review.
/// </summary>
void FillAlignment(){aligned.Clear();foreach(var cue in CaptionTiming.Project(task.Prepared??task.Original))aligned.Add(new(){Id=cue.Cue.Id,Start=cue.Start,End=cue.End,Text=cue.Cue.Text,Evidence=cue.Cue.TimingSource=="whisperx"?$"已校准 · {cue.Cue.Words.Count} 字词":"需校对"});}
/// <summary>
/// Pending cell and row edits are committed first so typed values reach the bound rows. Changing a
/// cue's text clears its word timings and marks it estimated, because the old word times no longer
/// match. Single throws if a row's id is missing or duplicated.
/// </summary>
void SyncRows(){grid.CommitEdit(DataGridEditingUnit.Cell,true);grid.CommitEdit(DataGridEditingUnit.Row,true);if(task.Entry==AdvancedEntry.Alignment){var project=task.Prepared??task.Original;foreach(var row in aligned){var cue=project.Captions.Cues.Single(c=>c.Id==row.Id);if(cue.Text!=row.Text){cue.Text=row.Text;cue.Words.Clear();cue.TimingSource="estimated";}}project.Validate(false);}if(task.Entry==AdvancedEntry.Diarization&&speakers.Count>0){task.Speakers=speakers.ToList();AdvancedProduction.ValidateSpeakers(task.Speakers,task.Original.Duration);task.Prepared=AdvancedProduction.ApplySpeakers(task.Prepared??task.Original,task.Speakers);}}
/// <summary>
/// The position is capped at duration − 0.05 s, so a 10 s clip allows 0–9.95. Tracking always
/// starts at frame 0.
/// </summary>
async Task RefreshFrameAsync(CancellationToken token){task.PreviewAt=task.Entry==AdvancedEntry.Tracking?0:Read(previewAt,0,Math.Max(0,SelectedVideo.Duration-.05),"预览位置");if(task.Entry==AdvancedEntry.Tracking)previewAt.Text="0";
// Reversed clips count back from End, so End 20 with PreviewAt 3 seeks 16.96 in the source.
// Putting -ss before -i seeks the input, and a single frame is written.
var folder=NextFolder("画面");var image=Path.Combine(folder,"frame.png");var at=SelectedVideo.Reversed?SelectedVideo.End-task.PreviewAt-.04:SelectedVideo.Start+task.PreviewAt;await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,["-v","error","-nostdin","-ss",AdvancedProduction.N(Math.Max(0,at)),"-i",SelectedVideo.Source,"-frames:v","1",image],folder,token);frame.Source=LoadImage(image);DrawSelection();status.Text="画面已加载，可拖动框选。";}
/// <summary>
/// Single throws unless exactly one track holds the clip. The working copy is reused across
/// requests until the clip changes or a task is restored.
/// </summary>
async Task<Dictionary<string,object?>> VideoRequestAsync(string folder,CancellationToken token){if(task.Original.Tracks.Single(t=>t.Clips.Any(c=>c.Id==task.ClipId)).Locked)throw new ArgumentException("请先解锁所选片段轨道。");if(string.IsNullOrEmpty(video)||!File.Exists(video)){status.Text="准备视频工作副本";ReportOperationProgress(status.Text);video=await AdvancedProduction.VideoAsync(SelectedVideo,NextFolder("工作副本"),token);}
// "9:16" gives 0.5625. A ratio without a colon, such as "source", uses the clip's own pixel ratio,
// for example 1920/1080 ≈ 1.78.
task.Zoom=Read(zoom,1,3,"放大倍数");task.Ratio=ratio.SelectedItem as string??"source";task.Manual=manual.IsChecked==true;var pieces=task.Ratio.Split(':');double outputRatio=pieces.Length==2?double.Parse(pieces[0],CultureInfo.InvariantCulture)/double.Parse(pieces[1],CultureInfo.InvariantCulture):(double)SelectedVideo.Info.Width/SelectedVideo.Info.Height;
return new(){["action"]=task.Entry==AdvancedEntry.Tracking?"track":"clean",["video"]=video,["ffmpeg"]=new Transcoder().Ffmpeg,["output"]=Path.Combine(folder,"处理成品.mp4"),["box"]=task.Box,["ratio"]=outputRatio,["zoom"]=task.Zoom,["manual"]=task.Manual,["reframe"]=task.Reframe};}
/// <summary>
/// The online preview processes a short stretch at the chosen position and only plays it. Prepared
/// is not changed, so Apply stays tied to a full run.
/// </summary>
async Task PreviewCleanAsync(CancellationToken token){if(task.Provider=="tornerex"){var clip=SelectedVideo;var box=task.Box??throw new IOException("请先框选字幕位置。");var at=Read(previewAt,0,Math.Max(0,clip.Duration-.05),"预览位置");AiAccountSetup.Ensure(AiService.Tornerex,token);ReportOperationProgress("正在准备云端字幕清除预览");var preview=await CloudSubtitleRemoval.CleanAsync(clip,box,task.Folder,Progress,token,true,at);playback.Source=new(preview);status.Text="云端短段已完成，请播放检查字幕、人物和背景。短段预览也会产生费用，尚未应用到轨道。";return;}
// The local preview shows the detected mask and the repaired frame side by side, so the box can be
// checked before the full run.
var folder=NextFolder("修复预览");var request=await VideoRequestAsync(folder,token);request["preview"]=true;request["at"]=Read(previewAt,0,Math.Max(0,SelectedVideo.Duration-.05),"预览位置");var result=await AdvancedRuntime.ExecuteAsync(request,folder,Progress,token);ShowImages(result.GetProperty("mask").GetString()!,result.GetProperty("preview").GetString()!);status.Text="左：检测字幕遮罩；右：背景修复。检查是否误选人物，再处理整段。\n"+Warnings(result);}
async Task ProcessVideoAsync(CancellationToken token){
// The online path checks the track lock itself, because it skips VideoRequestAsync.
if(task.Provider=="tornerex"){
if(task.Original.Tracks.Single(t=>t.Clips.Any(c=>c.Id==task.ClipId)).Locked)throw new IOException("请先解锁所选片段轨道。");
var clip=SelectedVideo;
var box=task.Box??throw new IOException("请先框选字幕位置。");
AiAccountSetup.Ensure(AiService.Tornerex,token);
ReportOperationProgress("正在准备云端字幕清除任务");
var cleaned=await CloudSubtitleRemoval.CleanAsync(clip,box,task.Folder,Progress,token);
output=cleaned;
// Passes false for the last argument, which the local path sets only for tracking.
task.Prepared=await AdvancedProduction.ReplaceVideoAsync(task.Original,task.ClipId,output,false,token);
playback.Source=new(output);
status.Text="典名处理完成。请观看人物、背景及片段衔接，满意后再应用到轨道。";
await SaveAsync(token);
return;
}
var folder=NextFolder("视频处理");
// A reply without an output path fails the operation.
var result=await AdvancedRuntime.ExecuteAsync(await VideoRequestAsync(folder,token),folder,Progress,token);output=result.GetProperty("output").GetString()??throw new IOException("成品缺失。");
task.Prepared=await AdvancedProduction.ReplaceVideoAsync(task.Original,task.ClipId,output,task.Entry==AdvancedEntry.Tracking,token);
playback.Source=new(output);status.Text="处理完成，点击播放检查后应用到轨道。\n"+Warnings(result);await SaveAsync(token);}
/// <summary>
/// Joins any warning strings one per line, or gives an empty string when the reply has none.
/// </summary>
static string Warnings(JsonElement result)=>result.TryGetProperty("warnings",out var values)?string.Join('\n',values.EnumerateArray().Select(v=>v.GetString())):"";
/// <summary>
/// The audio is re-extracted when missing, for example after a restore. Segment 12.5–15 s becomes
/// -ss 12.5 -t 2.5 on the extracted audio.
/// </summary>
async Task ListenAsync(CancellationToken token){SyncRows();if(grid.SelectedItem is not SpeakerSegment segment)throw new ArgumentException("请先分离说话人并选择一个区间。");ReportOperationProgress("正在准备所选说话人的试听片段");if(!File.Exists(audio))audio=await AdvancedProduction.AudioAsync(task.Original,NextFolder("恢复人声"),token);var sample=Path.Combine(NextFolder("试听"),"sample.wav");await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,["-v","error","-nostdin","-ss",AdvancedProduction.N(segment.Start),"-i",audio,"-t",AdvancedProduction.N(segment.End-segment.Start),sample],task.Folder,token);playback.Source=new(sample);playback.Play();status.Text="正在试听 "+segment.Speaker;}
/// <summary>
/// Adds one muted audio-only track holding a single clip at time 0. Its length is the shorter of
/// the exported file and the project. When Prepared exists it is changed in place.
/// </summary>
async Task AddSpeakerAsync(CancellationToken token){SyncRows();if(grid.SelectedItem is not SpeakerSegment segment)throw new ArgumentException("请先选择一个已识别的说话人区间。");ReportOperationProgress("正在导出所选说话人的声音区间");if(!File.Exists(audio))audio=await AdvancedProduction.AudioAsync(task.Original,NextFolder("恢复人声"),token);var file=await AdvancedProduction.ExportSpeakerAsync(audio,task.Speakers,segment.Speaker,NextFolder("人声区间"),token);var info=await new Transcoder().ProbeAsync(file,token);var source=task.Prepared??AdvancedProduction.ApplySpeakers(task.Original,task.Speakers);source.Tracks.Add(new CompositionTrack{AudioOnly=true,Name=segment.Speaker+" · 说话区间（试听后静音原轨）",Muted=true,Clips=[new(Guid.NewGuid(),file,info,0,0,Math.Min(info.Duration,source.Duration),false,null,false,1,0,0,1,"none")]});source.Validate(false);task.Prepared=source;status.Text="已加入独立音轨，默认静音以免与原声叠加；时间空隙保留。需要替换原声时，在时间轴切换静音。";await SaveAsync(token);}
/// <summary>
/// Pulls the current UI values into the task and validates it before writing, so a saved file
/// always passes Validate.
/// </summary>
async Task SaveAsync(CancellationToken token){SyncRows();task.Language=language.SelectedIndex==1?"en":"zh";task.SpeakerCount=people.SelectedIndex;task.Validate();Directory.CreateDirectory(task.Folder);await JsonStore.SaveAsync(Path.Combine(task.Folder,"本机处理任务.json"),task,token);}
/// <summary>
/// Files over 8,000,000 bytes are refused, and a task from another feature is rejected. While
/// loading is set, change handlers skip invalidation and reloads. Afterwards, a prepared clip whose
/// source differs from the original and still exists is loaded as the output.
/// </summary>
async Task RestoreAsync(CancellationToken token){var dialog=new OpenFileDialog{Filter="本机处理任务|*.json",Title="恢复本机处理任务"};if(studioRestore!=null)dialog.FileName=studioRestore;else if(dialog.ShowDialog(this)!=true)return;studioRestore=null;if(new FileInfo(dialog.FileName).Length>8_000_000)throw new IOException("任务文件过大。");var restored=JsonSerializer.Deserialize<AdvancedTask>(await File.ReadAllTextAsync(dialog.FileName,token),JsonStore.Options)??throw new IOException("任务读取失败。");restored.Validate();if(restored.Entry!=task.Entry)throw new ArgumentException("请从对应功能入口恢复这个任务。");loading=true;try{task=restored;provider.SelectedIndex=task.Provider=="tornerex"?0:1;if(task.Entry==AdvancedEntry.SubtitleRemoval)UpdateProvider();video="";audio="";language.SelectedIndex=task.Language=="en"?1:0;people.SelectedIndex=task.SpeakerCount;ratio.SelectedItem=task.Ratio;zoom.Text=AdvancedProduction.N(task.Zoom);previewAt.Text=AdvancedProduction.N(task.PreviewAt);manual.IsChecked=task.Manual;speakers.Clear();foreach(var row in task.Speakers)speakers.Add(row);FillAlignment();if(task.Entry is AdvancedEntry.Tracking or AdvancedEntry.SubtitleRemoval){clips.ItemsSource=task.Original.Clips.Where(c=>c.Info.Kind==MediaKind.Video).Select(c=>new AdvancedClipChoice(c.Id,Path.GetFileName(c.Source))).ToArray();clips.SelectedItem=((AdvancedClipChoice[])clips.ItemsSource).FirstOrDefault(c=>c.Id==task.ClipId);await RefreshFrameAsync(token);}}finally{loading=false;}if(task.Entry is AdvancedEntry.Tracking or AdvancedEntry.SubtitleRemoval&&task.Prepared!=null){var item=task.Prepared.Clips.FirstOrDefault(c=>c.Id==task.ClipId);if(item!=null&&item.Source!=SelectedVideo.Source&&File.Exists(item.Source)){output=item.Source;playback.Source=new(output);}}status.Text="任务已恢复，可重新处理或应用已完成结果。";}
/// <summary>
/// OnLoad caching decodes the whole stream before the using block disposes it, so the PNG is not
/// kept locked. Freeze makes the bitmap read-only and shareable.
/// </summary>
static BitmapImage LoadImage(string path){BitmapImage image=new();using var stream=File.OpenRead(path);image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.StreamSource=stream;image.EndInit();image.Freeze();return image;}
/// <summary>
/// Rebuilds a grid of two equal columns each time, so repeated previews replace the old images.
/// </summary>
void ShowImages(string left,string right){previews.Children.Clear();previews.ColumnDefinitions.Clear();previews.ColumnDefinitions.Add(new());previews.ColumnDefinitions.Add(new());foreach(var item in new[]{(left,0),(right,1)}){var image=new Image{Source=LoadImage(item.Item1),Height=220,Stretch=Stretch.Uniform,Margin=new(4)};Grid.SetColumn(image,item.Item2);previews.Children.Add(image);}}
/// <summary>
/// Returns where a uniform-fit image sits inside the canvas. A 1920×1080 frame in an 800×310 canvas
/// scales by 0.287 to about 551×310, offset about 124 px from the left.
/// </summary>
Rect ImageRect(){if(frame.Source is not BitmapSource source)return Rect.Empty;double scale=Math.Min(selection.ActualWidth/source.PixelWidth,selection.ActualHeight/source.PixelHeight);double width=source.PixelWidth*scale,height=source.PixelHeight*scale;return new((selection.ActualWidth-width)/2,(selection.ActualHeight-height)/2,width,height);}
/// <summary>
/// The box holds fractions of the image in x, y, width, height order, so it survives canvas
/// resizing and frames of any size.
/// </summary>
void DrawSelection(){var rect=ImageRect();if(rect.IsEmpty)return;frame.Width=rect.Width;frame.Height=rect.Height;Canvas.SetLeft(frame,rect.X);Canvas.SetTop(frame,rect.Y);outline.Visibility=task.Box==null?Visibility.Collapsed:Visibility.Visible;if(task.Box==null)return;Canvas.SetLeft(outline,rect.X+rect.Width*task.Box[0]);Canvas.SetTop(outline,rect.Y+rect.Height*task.Box[1]);outline.Width=rect.Width*task.Box[2];outline.Height=rect.Height*task.Box[3];}
/// <summary>
/// A drag starts only when idle and inside the image. Capturing the mouse keeps moves tracked
/// outside the canvas.
/// </summary>
void BeginSelection(object? sender,MouseButtonEventArgs e){if(operation!=null||!ImageRect().Contains(e.GetPosition(selection)))return;dragStart=e.GetPosition(selection);selection.CaptureMouse();e.Handled=true;}
/// <summary>
/// Points are clamped to the image, so the fractions stay within 0–1. Rectangles under 6 px on
/// either side are ignored, so a plain click keeps the old box. Each accepted move clears the
/// prepared result.
/// </summary>
void MoveSelection(object? sender,MouseEventArgs e){if(dragStart is not {} start||e.LeftButton!=MouseButtonState.Pressed)return;var image=ImageRect();var point=e.GetPosition(selection);point=new(Math.Clamp(point.X,image.Left,image.Right),Math.Clamp(point.Y,image.Top,image.Bottom));var rect=new Rect(start,point);if(rect.Width<6||rect.Height<6)return;task.Box=new[]{(rect.Left-image.Left)/image.Width,(rect.Top-image.Top)/image.Height,rect.Width/image.Width,rect.Height/image.Height};Invalidate();DrawSelection();}
void EndSelection(object? sender,MouseButtonEventArgs e){dragStart=null;selection.ReleaseMouseCapture();}}
