/*
 * Runs a WPF dialog that turns a chosen video or audio range into a cloned MiniMax voice and hands
 * it back through Result as a DubbingVoice. The source comes from one of three places: a picked
 * file, a prepared sample passed to the second constructor, or an unfinished entry from the saved
 * voice list. RunAsync then cuts, uploads, creates and previews the voice, and saves the list
 * after each step. The operation field acts as the busy flag and is linked to lifetime, which is
 * cancelled on closing. The running operation and WindowClosed together decide which of them
 * disposes lifetime.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace VideoWorkbench;
internal sealed partial class VoiceCloneDialog:Window
{
 readonly TextBox source,name,from,seconds;
 readonly TextBlock message;
 readonly Button clone,cancel;
 /// <summary>
 /// Loaded once from the saved voice list. RunAsync appends to it and saves the whole list after
 /// each step.
 /// </summary>
 readonly List<ClonedVoice> voices;
 readonly CancellationTokenSource lifetime;
 /// <summary>
 /// Non-null while LoadSourceAsync or RunAsync runs. The entry points check it to refuse
 /// overlapping work, and the pause button and the progress window cancel through it.
 /// </summary>
 CancellationTokenSource? operation;
 OperationProgressSession? operationProgress;
 readonly MediaPlayer player;
 /// <summary>
 /// The entry being worked on. RunAsync and ResumeAsync set it, and picking a new source clears it
 /// so the next run cuts a fresh sample.
 /// </summary>
 ClonedVoice? attempt;
 /// <summary>
 /// Set once the window has closed. Async continuations check it before touching controls and to
 /// decide who disposes lifetime.
 /// </summary>
 bool closed;
 readonly Guid? budgetTaskId;
 internal DubbingVoice? Result{get;private set;}
 /// <summary>
 /// Starts as a completed task and is replaced by each RunAsync started from the clone button, so a
 /// caller can await the latest run.
 /// </summary>
 internal Task? Completion{get;private set;}=Task.CompletedTask;

 internal VoiceCloneDialog()
 {
  lifetime=new();player=new();
  Title="克隆声音";Width=640;Height=600;MinWidth=520;MinHeight=460;WindowStartupLocation=WindowStartupLocation.CenterOwner;
  Background=DubbingDialog.Paint("#17191D");Foreground=DubbingDialog.Paint("#F2F4F7");FontFamily=new FontFamily("Microsoft YaHei UI");
  Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("EditorTheme.xaml",UriKind.Relative)});
  var body=new StackPanel();
  var root=new DockPanel{Margin=new Thickness(22)};Content=root;
  var header=new FeatureHeader("克隆声音","从视频或录音中选一段10秒至5分钟、只有一个人清晰讲话的声音，上传到 MiniMax 官方创建你的声音。创建按官方价格计费，试听另计；只克隆你本人或已获授权的声音。");
  DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
  source=new TextBox{IsReadOnly=true};name=new TextBox{Text="我的声音",MaxLength=40};from=new TextBox{Text="0"};seconds=new TextBox{Text="30"};
  message=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,0),Text="请选择声音来源。"};
  var pick=new Button{Content="选择来源",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,12),Padding=new Thickness(14,8,14,8)};pick.Click+=PickClick;
  DubbingDialog.Field(body,"声音来源",source);body.Children.Add(pick);
  DubbingDialog.Field(body,"声音名称",name);DubbingDialog.Field(body,"从第几秒开始",from);DubbingDialog.Field(body,"样本长度（秒，10–300）",seconds);
  // A saved voice list that cannot be read keeps the window open but refuses to clone, so a new
  // save never overwrites the voices already in the file.
  bool readable=true;
  try{voices=ClonedVoice.Load();}catch(Exception error){voices=[];readable=false;message.Text="已保存的声音目录无法读取："+StudioUserText.Reason(error);}
  // Entries not yet in state "可用" that still have a sample path are offered for resuming.
  var unfinished=voices.Where(v=>v.State!="可用"&&v.SampleFile.Length>0).ToList();
  if(unfinished.Count>0)
  {
   var pending=new ComboBox{ItemsSource=unfinished};
   // Choosing an entry only loads it; nothing is sent until the clone button is pressed.
   pending.SelectionChanged+=async(_,_)=>await ResumeAsync(pending);
   DubbingDialog.Field(body,"继续未完成的克隆",pending);
  }
  root.Children.Add(new ScrollViewer{Content=body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
  var actions=new WrapPanel{HorizontalAlignment=HorizontalAlignment.Right};
  clone=new Button{Content="创建并试听",Margin=new Thickness(8,10,0,0),Padding=new Thickness(14,8,14,8),IsEnabled=readable};clone.Click+=CloneClick;
  cancel=new Button{Content="暂停",Margin=new Thickness(8,10,0,0),Padding=new Thickness(14,8,14,8),IsEnabled=false};cancel.Click+=CancelClick;
  var use=new Button{Content="使用这个声音",Margin=new Thickness(8,10,0,0),Padding=new Thickness(14,8,14,8)};use.Click+=UseClick;
  actions.Children.Add(clone);actions.Children.Add(cancel);actions.Children.Add(use);
  var bottom=new StackPanel();bottom.Children.Add(message);bottom.Children.Add(actions);
  // Inserted at index 1 so the bottom bar docks before the scroll viewer, which stays the last
  // child and fills the remaining space.
  DockPanel.SetDock(bottom,Dock.Bottom);root.Children.Insert(1,bottom);
  Closing+=WindowClosing;Closed+=WindowClosed;SourceInitialized+=WindowSourceInitialized;
 }

 /// <summary>
 /// Starts from a prepared sample, such as one role's speech, and books the costs to the task's
 /// budget.
 /// </summary>
 internal VoiceCloneDialog(string sample,string voiceName,Guid budgetTaskId):this()
 {
  // Names are cut to the 40-character limit that the name box and RunAsync enforce.
  this.budgetTaskId=budgetTaskId;name.Text=voiceName.Length>40?voiceName[..40]:voiceName;
  // The sample is probed after loading, once the controls can show the result.
  Loaded+=async(_,_)=>await LoadSourceAsync(sample);
 }

 /// <summary>
 /// Samples and previews are kept in a folder beside the saved voice list file.
 /// </summary>
 static string SampleFolder=>Path.Combine(Path.GetDirectoryName(ClonedVoice.PathName)!,"克隆样本");

 /// <summary>
 /// Each step is saved in the voice list as it completes, so a paused or failed clone resumes at
 /// the first unfinished step: cut the sample, upload it, create the voice, then preview it.
 /// </summary>
 async Task RunAsync()
 {
  if(!double.TryParse(from.Text,out var start)||!double.TryParse(seconds.Text,out var length)){message.Text="请填写开始秒数和样本长度。";return;}
  var voiceName=name.Text.Trim();
  if(voiceName.Length is <1 or >40){message.Text="请填写1至40字的声音名称。";return;}
  if(!File.Exists(source.Text)){message.Text="请先选择声音来源。";return;}
  // Linked to lifetime, so closing the window also cancels the run.
  operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  var token=operation.Token;
  clone.IsEnabled=false;cancel.IsEnabled=true;
  // When a budget task was given, costs in this run are booked to it until RunAsync returns.
  using var spendingScope=budgetTaskId is {} spendingId?Spending.Scope(spendingId):null;
  try
  {
   AiAccountSetup.Ensure(AiService.MiniMax,token);
   var client=new MiniMaxAudioClient(AiAccountSetup.Key(AiService.MiniMax));
   // A resumed attempt keeps its saved sample; any other source or range cuts a new one.
   if(attempt is null||attempt.State=="可用"||attempt.SampleFile!=source.Text)
   {
    // The 100-entry cap is checked only when a new entry would be added, so resuming never hits
    // it.
    if(voices.Count>=100)throw new IOException("最多保存100个声音，请先移除不用的声音。");
    ReportOperationProgress("正在截取并降噪声音样本");
    var sample=await DubbingProduction.CloneSampleAsync(source.Text,start,length,SampleFolder,token);
    attempt=new ClonedVoice{Name=voiceName,SampleFile=sample,SampleHash=await ProjectTransport.HashAsync(sample,token)};
    // The entry is saved before upload, so a later failure still leaves a resumable record.
    voices.Add(attempt);await ClonedVoice.SaveAsync(voices);
   }
   // The current name box text is applied even to a resumed entry.
   attempt.Name=voiceName;
   // A FileId of zero or below means no upload has succeeded yet.
   if(attempt.FileId<=0)
   {
    ReportOperationProgress("正在上传声音样本");
    attempt.FileId=await client.UploadAsync(attempt.SampleFile,token);attempt.State="已上传";await ClonedVoice.SaveAsync(voices);
   }
   if(attempt.State!="可用")
   {
    // A creation that was sent but never confirmed is looked up first, so it is not billed twice.
    ReportOperationProgress("正在创建克隆声音");
    if(!(attempt.State=="提交未确认"&&await client.ExistsAsync(attempt.Id,token)))
    {
     // The pending state is written before sending, so an interrupted request leaves a record that
     // the next run checks with ExistsAsync.
     attempt.State="提交未确认";await ClonedVoice.SaveAsync(voices);
     await client.CloneAsync(attempt,token);
    }
    attempt.State="可用";attempt.AccountHash=client.AccountHash;await ClonedVoice.SaveAsync(voices);
   }
   ReportOperationProgress("正在生成试听");
   var preview=Path.Combine(SampleFolder,"试听_"+attempt.Id+".wav");
   // An existing preview file is reused rather than requested again.
   if(!File.Exists(preview))await client.SpeakAsync(new DubbingOptions{Voice=new(attempt.Id,attempt.Name,true),Speed=1},"你好，这是我的声音试听。接下来的配音都会用这个声音朗读。",preview,token);
   // If the window closed during the request, playback and messages are skipped.
   if(closed)return;
   player.Open(new Uri(preview));player.Play();
   message.Text="声音已创建，正在试听。满意后点“使用这个声音”。";
   operationProgress?.Complete(message.Text);
  }
  catch(OperationCanceledException){if(!closed)message.Text="已暂停，完成的步骤已保存，可稍后继续。";operationProgress?.Paused("已暂停，完成的步骤已保存。");}
  catch(Exception error){if(!closed)message.Text=StudioUserText.Reason(error);operationProgress?.Fail(error);}
  finally
  {
   operationProgress?.Dispose();operationProgress=null;
   operation.Dispose();operation=null;
   // If the window closed mid-run, WindowClosed left lifetime for this block to dispose.
   if(closed)lifetime.Dispose();else{clone.IsEnabled=true;cancel.IsEnabled=false;}
  }
 }

 async Task LoadSourceAsync(string path)
 {
  // Takes the operation slot so that the clone button and the other entry points treat the window
  // as busy while probing.
  if(operation!=null)return;
  operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  clone.IsEnabled=false;
  try
  {
   var info=await new Transcoder().ProbeAsync(path,operation.Token);
   if(closed)return;
   // Sources under 10 seconds or without an audio track are rejected.
   if(info.AudioTracks==0||info.Duration<10){message.Text="此视频不足 10 秒或没有音轨，请另选清晰的单人声音来源。";return;}
   source.Text=Path.GetFullPath(path);
   // The default length is 30 seconds, or the floored duration when shorter: a 12.7-second source
   // gives 12.
   seconds.Text=Math.Min(30,Math.Floor(info.Duration)).ToString();
   from.Text="0";
   message.Text="已载入当前视频。请选清晰、无背景音乐的单人讲话范围；混合原声不会自动变成纯净角色样本。";
  }
  catch(OperationCanceledException){}
  catch(Exception error){if(!closed)message.Text=StudioUserText.Reason(error);}
  finally
  {
   operation!.Dispose(); operation=null;
   if(closed)lifetime.Dispose(); else clone.IsEnabled=true;
  }
 }

 async Task PickAsync()
 {
  if(operation!=null)return;
  var picker=new OpenFileDialog{Title="选择声音来源",Filter="视频和音频|*.mp4;*.mov;*.mkv;*.webm;*.wav;*.mp3;*.m4a;*.flac;*.ogg|全部文件|*.*"};
  if(picker.ShowDialog(this)!=true)return;
  try
  {
   // Probed with lifetime rather than an operation, so only closing the window cancels it.
   var info=await new Transcoder().ProbeAsync(picker.FileName,lifetime.Token);
   if(closed)return;
   if(info.AudioTracks==0||info.Duration<10)throw new ArgumentException("声音来源至少10秒，并须有音轨。");
   source.Text=picker.FileName;
   seconds.Text=Math.Min(30,Math.Floor(info.Duration)).ToString();
   from.Text="0";
   // Clearing attempt makes the next run cut and register a new sample.
   attempt=null;
   message.Text=$"来源 {info.Duration:0.##} 秒，建议选择没有BGM、只有一个人说话的部分。";
  }
  catch(Exception error){if(!closed)message.Text=error.Message;}
 }

 void ReportOperationProgress(string stage)
 {
  message.Text=StudioUserText.Stage(stage);
  // The message line is always updated, but the progress window appears only while an operation is
  // active and the window is open.
  if(operation==null||closed)return;
  // Created on the first stage; its cancel action goes through operation, like the pause button.
  operationProgress??=OperationProgressSession.Start(this,"声音克隆",()=>operation?.Cancel());
  operationProgress.Report(stage,null,null,null);
 }

 void UseClick(object sender,RoutedEventArgs e)
 {
  if(operation!=null){message.Text="请等待当前处理完成后再使用声音。";return;}
  // Only an entry in state "可用" can be used.
  if(attempt?.State!="可用"){message.Text="请先成功创建并试听声音。";return;}
  Result=new DubbingVoice(attempt.Id,attempt.Name+" · 克隆",true);
  // Setting DialogResult closes the dialog.
  DialogResult=true;
 }

 async void PickClick(object sender,RoutedEventArgs e)=>await PickAsync();

 /// <summary>
 /// Ignored while busy; otherwise the run is kept in Completion.
 /// </summary>
 void CloneClick(object sender,RoutedEventArgs e){if(operation==null)Completion=RunAsync();}

 void CancelClick(object sender,RoutedEventArgs e)=>operation?.Cancel();

 void WindowClosing(object? sender,System.ComponentModel.CancelEventArgs e)=>lifetime.Cancel();

 void WindowClosed(object? sender,EventArgs e)
 {
  closed=true;
  player.Close();
  // While an operation is still running, its finally block disposes lifetime instead, because it
  // may still use the linked token.
  if(operation==null)lifetime.Dispose();
 }

 void WindowSourceInitialized(object? sender,EventArgs e)=>EditorWindowChrome.Apply(this);

 async Task ResumeAsync(ComboBox pending)
 {
  if(operation!=null||pending.SelectedItem is not ClonedVoice previous)return;
  try
  {
   // The sample is already cut, so its probed duration becomes the length and the start resets to
   // 0.
   if(!File.Exists(previous.SampleFile))throw new IOException("保存的声音样本已不存在，请重新选择来源。");
   var info=await new Transcoder().ProbeAsync(previous.SampleFile,lifetime.Token);
   if(closed)return;
   // With the sample path as the source, RunAsync skips cutting and continues from the entry's
   // saved state.
   attempt=previous;
   source.Text=previous.SampleFile;
   name.Text=previous.Name;
   from.Text="0";
   seconds.Text=info.Duration.ToString("0.###");
   message.Text="已恢复任务，只处理尚未完成的步骤。";
  }
  catch(Exception error){if(!closed)message.Text=error.Message;}
 }
}
