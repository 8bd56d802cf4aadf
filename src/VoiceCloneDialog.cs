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
 readonly List<ClonedVoice> voices;
 readonly CancellationTokenSource lifetime;
 CancellationTokenSource? operation;
 OperationProgressSession? operationProgress;
 readonly MediaPlayer player;
 ClonedVoice? attempt;
 bool closed;
 readonly Guid? budgetTaskId;
 internal DubbingVoice? Result{get;private set;}
 internal Task? Completion{get;private set;}

 async Task LoadSourceAsync(string path)
 {
  // Only one operation at a time; a second load while one runs is ignored.
  if(operation!=null)return;
  operation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
  clone.IsEnabled=false;
  try
  {
   var info=await new Transcoder().ProbeAsync(path,operation.Token);
   if(closed)return;
   // Sources under 10 seconds or without audio are refused before any field changes.
   if(info.AudioTracks==0||info.Duration<10){message.Text="此视频不足 10 秒或没有音轨，请另选清晰的单人声音来源。";return;}
   source.Text=Path.GetFullPath(path);
   // The sample length defaults to at most 30 whole seconds; a 12.7 s source gives 12.
   seconds.Text=Math.Min(30,Math.Floor(info.Duration)).ToString();
   from.Text="0";
   message.Text="已载入当前视频。请选清晰、无背景音乐的单人讲话范围；混合原声不会自动变成纯净角色样本。";
  }
  catch(OperationCanceledException){}
  catch(Exception error){if(!closed)message.Text=StudioUserText.Reason(error);}
  finally
  {
   operation!.Dispose(); operation=null;
   // If the window closed mid-probe, WindowClosed skipped disposing lifetime because operation was
   // set, so it is disposed here instead.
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
   var info=await new Transcoder().ProbeAsync(picker.FileName,lifetime.Token);
   if(closed)return;
   if(info.AudioTracks==0||info.Duration<10)throw new ArgumentException("声音来源至少10秒，并须有音轨。");
   source.Text=picker.FileName;
   seconds.Text=Math.Min(30,Math.Floor(info.Duration)).ToString();
   from.Text="0";
   // A new source invalidates the previous clone attempt, so UseClick requires a fresh successful
   // clone.
   attempt=null;
   message.Text=$"来源 {info.Duration:0.##} 秒，建议选择没有BGM、只有一个人说话的部分。";
  }
  catch(Exception error){if(!closed)message.Text=error.Message;}
 }

 void ReportOperationProgress(string stage)
 {
  message.Text=StudioUserText.Stage(stage);
  if(operation==null||closed)return;
  // The progress session is created once per dialog and its cancel action reads operation at click
  // time.
  operationProgress??=OperationProgressSession.Start(this,"声音克隆",()=>operation?.Cancel());
  operationProgress.Report(stage,null,null,null);
 }

 void UseClick(object sender,RoutedEventArgs e)
 {
  if(operation!=null){message.Text="请等待当前处理完成后再使用声音。";return;}
  if(attempt?.State!="可用"){message.Text="请先成功创建并试听声音。";return;}
  Result=new DubbingVoice(attempt.Id,attempt.Name+" · 克隆",true);
  DialogResult=true;
 }

 async void PickClick(object sender,RoutedEventArgs e)=>await PickAsync();

 void CloneClick(object sender,RoutedEventArgs e){if(operation==null)Completion=RunAsync();}

 void CancelClick(object sender,RoutedEventArgs e)=>operation?.Cancel();

 void WindowClosing(object? sender,System.ComponentModel.CancelEventArgs e)=>lifetime.Cancel();

 void WindowClosed(object? sender,EventArgs e)
 {
  closed=true;
  player.Close();
  // When an operation is still running, its finally block disposes lifetime instead.
  if(operation==null)lifetime.Dispose();
 }

 void WindowSourceInitialized(object? sender,EventArgs e)=>EditorWindowChrome.Apply(this);

 async Task ResumeAsync(ComboBox pending)
 {
  if(operation!=null||pending.SelectedItem is not ClonedVoice previous)return;
  try
  {
   if(!File.Exists(previous.SampleFile))throw new IOException("保存的声音样本已不存在，请重新选择来源。");
   var info=await new Transcoder().ProbeAsync(previous.SampleFile,lifetime.Token);
   if(closed)return;
   attempt=previous;
   source.Text=previous.SampleFile;
   name.Text=previous.Name;
   from.Text="0";
   // The whole saved sample is used, so the length keeps three decimals rather than the 30-second
   // cap.
   seconds.Text=info.Duration.ToString("0.###");
   message.Text="已恢复任务，只处理尚未完成的步骤。";
  }
  catch(Exception error){if(!closed)message.Text=error.Message;}
 }
}
