/*
 * Lets the user assemble a batch of up to 100 videos, choose one shared recipe (captions, dubbing,
 * rewrite, cover, transcode, voice, aspect ratio, packaging), then run, pause, retry and reopen
 * saved batches through BatchCreationRunner. The dialog holds one BatchCreationJob in job: Read
 * copies the controls into it before saving or running, and LoadAsync copies a saved job back into
 * the controls. The cancellation field doubles as the busy flag, so most handlers return early
 * while it is set. Once any item has left "待处理" or has a task file on disk, the recipe controls
 * and grid are locked.
 */
namespace VideoWorkbench;

using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

sealed partial class BatchCreationDialog:StudioDialog
{
 BatchCreationJob job;
 readonly BatchCreationRunner runner = new();
 /// <summary>
 /// Set only while RunOperationAsync is in progress; cancelling it pauses the run.
 /// </summary>
 CancellationTokenSource? cancellation;
 readonly ComboBox history=new ComboBox{Width=210,Margin=new Thickness(0,0,16,0)},voice=new(),ratio=new(),packaging=new();
 readonly CheckBox captions=new(){Content="字幕"},dubbing=new(){Content="配音"},rewrite=new(){Content="改写"},cover=new(){Content="封面"},transcode=new(){Content="转码"};
 readonly TextBox output=new();
 readonly DataGrid grid=new();
 readonly Button start=new();
 readonly DispatcherTimer refresh=new(){Interval=TimeSpan.FromSeconds(.4)};

 internal bool OperationRunning=>cancellation!=null;
 internal void RequestPause()=>cancellation?.Cancel();
 /// <summary>
 /// Holds the current or most recent run's task, so callers can await it.
 /// </summary>
 internal Task Completion{get;private set;}=Task.CompletedTask;
 void Add(IEnumerable<string> paths)
 {
  // Paths are made absolute and de-duplicated case-insensitively, then skipped if the job already
  // has them; once 100 items exist, the remaining paths are dropped without a message.
  foreach(var path in paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase))
   if(!job.Items.Any(i=>i.Source.Equals(path,StringComparison.OrdinalIgnoreCase)) && job.Items.Count<100)
   {
    // Titles keep at most the first 40 characters, so a 55-character file name yields a
    // 40-character title.
    var n=Path.GetFileNameWithoutExtension(path);
    job.Items.Add(new BatchCreationItem{Source=path,Title=n.Length>40?n[..40]:n});
   }
  Bind();
 }
 /// <summary>
 /// A batch counts as started when any item is not pending or any item already has a 制作任务.json in a
 /// folder named by its Id in "N" format (32 hex digits, no hyphens).
 /// </summary>
 bool HasStarted=>job.Items.Any(i=>i.State!="待处理"||File.Exists(Path.Combine(job.Folder,i.Id.ToString("N"),"制作任务.json")));
 void LockRecipe()
 {
  foreach(var control in new Control[]{captions,dubbing,rewrite,cover,transcode,voice,ratio,packaging})control.IsEnabled=!HasStarted;
  grid.IsReadOnly=HasStarted;
 }
 void Bind()
 {
  // Clearing ItemsSource first makes the grid rebind even though the same list instance is
  // assigned again.
  grid.ItemsSource=null;grid.ItemsSource=job.Items;LockRecipe();Message.Text=$"已选择 {job.Items.Count} 个视频。"+(HasStarted?"本批次方案已保留，未完成项可继续或重试。":"每项可修改标题，已完成内容会保留。");
 }
 void Read()
 {
  // The parameterless overload commits one level per call, so this call commits the cell and the
  // next commits the row.
  grid.CommitEdit();
  grid.CommitEdit();
  // After a start the saved recipe and output folder stay as they are; only the grid edits made
  // above apply.
  if(HasStarted)return;
  job.OutputFolder=output.Text;
  // The "不添加包装" placeholder is a string, so the as-cast turns it into a null Packaging; a missing
  // voice throws an IOException that Save and Run show as a message.
  job.Recipe=new CreationRecipe{Name="批量制作",Title="我的作品",Captions=captions.IsChecked==true,Dubbing=dubbing.IsChecked==true,Rewrite=rewrite.IsChecked==true,Cover=cover.IsChecked==true,Retranscode=transcode.IsChecked==true,Export=true,Packaging=packaging.SelectedItem as PackagingTemplate,
   Models=TornerexSettings.Load(),
   Voice=new DubbingOptions{Voice=voice.SelectedItem as DubbingVoice??throw new IOException("请选择声音。"),Model=TornerexSettings.Load().SpeechModel,RequireRewrite=rewrite.IsChecked==true},
   Output=new TranscodeOptions{AspectRatio=ratio.SelectedItem as string??"source"}};job.Validate();
 }
 /// <summary>
 /// While a run is active, the existing task is returned instead of starting a second run.
 /// </summary>
 Task RunAsync(Guid? onlyItem=null) => cancellation==null?Completion=RunOperationAsync(onlyItem):Completion;
 async Task RunOperationAsync(Guid? onlyItem)
 {
  var selected=job.Items.Where(item=>!onlyItem.HasValue || item.Id==onlyItem).ToArray();
  if(selected.Length==0)throw new IOException("请先选择本次要处理的视频。");
  using var operation=new CancellationTokenSource();
  cancellation=operation;Body.IsEnabled=false;start.IsEnabled=false;refresh.Start();
  // The progress notice's cancel action cancels the same token as RequestPause and Closing.
  using var notice=OperationProgressSession.Start(DialogOwner,onlyItem==null?"批量制作":"重试批量作品",operation.Cancel);
  using var updates=new UiLatestProgress<string>(message=>{Message.Text=message;notice.Report(message,null,selected.Count(item=>item.State=="已完成"),selected.Length);});
  Exception? failure=null;
  bool paused=false;
  try
  {
   // The token is checked after the runner returns, so a cancellation the runner absorbed still
   // ends as a pause.
   notice.Report("正在准备批量制作",null,selected.Count(item=>item.State=="已完成"),selected.Length);await runner.RunAsync(job,updates.Report,operation.Token,onlyItem);updates.Flush();operation.Token.ThrowIfCancellationRequested();
  }
  catch(OperationCanceledException){paused=true;}
  catch(Exception e){failure=e;}
  finally
  {
   updates.Clear();
   // Saves with CancellationToken.None because the operation token may already be cancelled; a
   // save error replaces any earlier failure.
   try{await job.SaveAsync(CancellationToken.None);}
   catch(Exception e){failure=new IOException("批量制作记录未能保存，请保留当前窗口并检查任务目录。",e);}
   var done=selected.Count(item=>item.State=="已完成");
   notice.Report("批次处理结果",null,done,selected.Length);
   // Precedence is failure, then pause, then partial success; for example 3 of 5 done reports a
   // failure with the 3/5 text.
   if(failure!=null)
   {
    Message.Text=StudioUserText.Reason(failure);
    notice.Fail(failure);
   }else if(paused)
   {
    Message.Text="已暂停，批量记录及完成的步骤与成品已保留。";
    notice.Paused(Message.Text);
   }else if(done!=selected.Length)
   {
    Message.Text=$"本次完成 {done}/{selected.Length} 个视频，批量记录和已完成成品已保存。请检查未完成项的提示后重试。";
    notice.Fail(new IOException(Message.Text));
   }else
   {
    Message.Text=$"本次完成 {done}/{selected.Length} 个视频。当前批次共完成 {job.Items.Count(item=>item.State=="已完成")}/{job.Items.Count} 个视频，制作记录与成品已保存。";
    notice.Complete(Message.Text);
   }
   // cancellation is cleared here, at the end, so the other handlers stay blocked until the result
   // is shown.
   cancellation=null;Body.IsEnabled=true;start.IsEnabled=true;refresh.Stop();grid.Items.Refresh();LockRecipe();
  }
 }
 async Task LoadAsync(string file)
 {
  // The voice is matched by Id in the current list; if none matches it stays null and the next
  // Read throws.
  job=await BatchCreationJob.LoadAsync(file);captions.IsChecked=job.Recipe.Captions;dubbing.IsChecked=job.Recipe.Dubbing;rewrite.IsChecked=job.Recipe.Rewrite;cover.IsChecked=job.Recipe.Cover;transcode.IsChecked=job.Recipe.Retranscode;output.Text=job.OutputFolder;ratio.SelectedItem=job.Recipe.Output.AspectRatio;voice.SelectedItem=((IEnumerable<DubbingVoice>)voice.ItemsSource).FirstOrDefault(v=>v.Id==job.Recipe.Voice.Voice.Id);
  // A template that no longer exists falls back to the "不添加包装" placeholder.
  packaging.SelectedItem=((IEnumerable<object>)packaging.ItemsSource).OfType<PackagingTemplate>().FirstOrDefault(t=>t.Id==job.Recipe.Packaging?.Id)??(object)"不添加包装";Bind();
 }
 async Task RefreshHistoryAsync()=>history.ItemsSource=await BatchCreationJob.AllAsync();
 /// <summary>
 /// Exceptions are caught here because an async void handler would otherwise let them escape to the
 /// dispatcher.
 /// </summary>
 async void Load(object? _,RoutedEventArgs __){try{if(cancellation==null&&history.SelectedItem is BatchCreationJob old)await LoadAsync(old.FileName);}catch(Exception e){Message.Text=StudioUserText.Reason(e);}}
 void New(object? _,RoutedEventArgs __){if(cancellation==null){job=new BatchCreationJob();Bind();Message.Text="新批次已准备，可选择视频和处理方案。之前的制作记录保留。";}}
 void ChooseOutput(object? _,RoutedEventArgs __){if(cancellation==null&&!HasStarted){var d = new OpenFolderDialog();if(d.ShowDialog(DialogOwner).GetValueOrDefault())output.Text=d.FolderName;}else Message.Text="本批次保存位置已保留，更换位置请新建批次。";}
 void Choose(object? _,RoutedEventArgs __){if(cancellation!=null)return;var d = new OpenFileDialog{Multiselect=true,Filter="视频|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.mts"};if(d.ShowDialog(DialogOwner).GetValueOrDefault())Add(d.FileNames);}
 /// <summary>
 /// Only items still in "待处理" can be removed.
 /// </summary>
 void Remove(object? _,RoutedEventArgs __){if(cancellation==null&&grid.SelectedItem is BatchCreationItem i&&i.State=="待处理"){job.Items.Remove(i);Bind();}}
 Task Pause(){cancellation?.Cancel();return Task.CompletedTask;}
 async Task Save(){try{if(cancellation!=null)return;Read();await job.SaveAsync();await RefreshHistoryAsync();Message.Text="制作方案与视频列表已保存。";}catch(Exception e){Message.Text=StudioUserText.Reason(e);}}
 Task Run(){if(cancellation!=null)return Task.CompletedTask;try{Read();}catch(Exception e){Message.Text=StudioUserText.Reason(e);return Task.CompletedTask;}return RunAsync();}
 Task Retry()
 {
  if(cancellation!=null)return Task.CompletedTask;
  try
  {
   if(grid.SelectedItem is not BatchCreationItem item)throw new IOException("请选择未完成的视频。");
   // Only "未完成" or "已暂停" items are retried; each is reset to pending with its error cleared, then
   // run alone.
   if(item.State is not("未完成" or "已暂停"))throw new IOException("只需重试未完成的视频。");
   item.State="待处理";item.Error="";return RunAsync(item.Id);
  }catch(Exception e){Message.Text=StudioUserText.Reason(e);return Task.CompletedTask;}
 }
 Task Play()
 {
  // Unlike the other actions, Play throws its errors to the caller instead of writing them to
  // Message.
  if(grid.SelectedItem is not BatchCreationItem item)throw new IOException("请选择已完成的视频。");
  // Result is a folder, opened through the shell.
  if(!Directory.Exists(item.Result))throw new IOException("成品还未保存，请先完成制作。");
  Process.Start(new ProcessStartInfo(item.Result){UseShellExecute=true});
  return Task.CompletedTask;
 }
 void DataChanged(object? _,EventArgs __)=>grid.Items.Refresh();
 async void View(object? sender,RoutedEventArgs e)
 {
  try
  {
   await RefreshHistoryAsync();
   // The packaging list is filled before LoadAsync so a loaded recipe can match its template.
   var packs=await PackagingTemplates.LoadAsync();packaging.ItemsSource=new object[]{"不添加包装"}.Concat(packs.Cast<object>()).ToArray();packaging.SelectedIndex=0;
   if(saved!=null)await LoadAsync(saved);
  }catch(Exception ex){Message.Text=StudioUserText.Reason(ex);}
 }
 void Closing(object? s,System.ComponentModel.CancelEventArgs e)
 {
  if(cancellation==null)return;
  // Closing during a run is refused and turned into a pause; the user closes again once the result
  // is reported.
  e.Cancel=true;
  cancellation.Cancel();
  Message.Text="正在暂停并保存批次，请等待结果确认后关闭。";
 }
 void Closed(object? _,EventArgs __)=>refresh.Stop();
}
