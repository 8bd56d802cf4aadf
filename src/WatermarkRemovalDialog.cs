/*
 * Takes one video through a five-step wizard that sends it to a paid cloud watermark-removal
 * service. The steps are: choose and check the file, pick a model and region, check balance and
 * get a quote, submit and poll the job, then download the result and place it on a new timeline.
 * Every step reads and writes one persisted options object. Once it holds an idempotency key or a
 * job, the source, model, method and box can no longer be changed here. Hashes of the original
 * file, the prepared copy and the output are stored and rechecked before quoting, downloading and
 * applying. Render recomputes every hint and most button states from options, wallet and
 * configuration.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace VideoWorkbench;

sealed class WatermarkRemovalDialog : UtilityDialog{
readonly WatermarkRemovalOptions options;
readonly IWatermarkRemovalApi api;
readonly TabControl pages=new();
readonly TextBox source=new(){IsReadOnly=true,Foreground=ProductVisuals.Text,Background=ProductVisuals.Control};
readonly TextBlock sourceHint=new(){Foreground=ProductVisuals.Muted,TextWrapping=TextWrapping.Wrap};
readonly TextBlock walletHint=new(){Foreground=ProductVisuals.Muted,TextWrapping=TextWrapping.Wrap};
readonly TextBlock quoteHint=new(){Foreground=ProductVisuals.Muted,TextWrapping=TextWrapping.Wrap};
readonly TextBlock jobHint=new(){Foreground=ProductVisuals.Muted,TextWrapping=TextWrapping.Wrap};
readonly TextBlock resultHint=new(){Foreground=ProductVisuals.Muted,TextWrapping=TextWrapping.Wrap};
readonly ComboBox model=new();
readonly ComboBox method=new();
readonly PictureSelection selection=new();
readonly System.Windows.Controls.MediaElement player=new(){LoadedBehavior=System.Windows.Controls.MediaState.Manual,UnloadedBehavior=System.Windows.Controls.MediaState.Stop,Stretch=System.Windows.Media.Stretch.Uniform};
readonly ComboBox savedJobs=new(){MinHeight=38,MinWidth=260};
readonly Button cancelQueued;
readonly Button pay;
/// <summary>
/// Configuration and wallet are fetched from the API and are not stored in options. After reopening
/// they stay null until a check, quote or job-list refresh loads them, so the pay button stays
/// disabled until then.
/// </summary>
WatermarkConfig configuration;
WatermarkWallet wallet;
/// <summary>
/// Set while OptionsChanged writes saved values back into the controls, so the SelectionChanged
/// events this causes are ignored.
/// </summary>
bool binding;
protected override string OperationCancelLabel => "暂停等待（云端继续）";
protected override string OperationPausedMessage => "已停止本机等待，云端处理可能仍在继续。任务已保存，恢复时查询同一记录。";
/// <summary>
/// The completion text claims a checked result only when the saved job succeeded and an output hash
/// was recorded.
/// </summary>
protected override string OperationCompletedMessage=>options.Job is {State:"succeeded"} && options.OutputHash.Length>0
  ? "成品已核对保存，请播放检查后再使用。"
  : "本次检查或查询已结束，请在当前步骤核对状态。尚未确认费用的处理不会再次提交。";

internal WatermarkRemovalDialog(CompositionDocument document,string folder,IWatermarkRemovalApi? api)
 :base("去水印","把视频交给云端去除水印：先检查视频，选择处理方式和区域，查看报价并确认费用后才开始处理。完成后下载核对，原声音完整保留，原文件不修改。本功能按次计费，不提供试用。","watermarkremove",document,folder)
{
 this.api=api??new WatermarkRemovalApi();
 // The flattened timeline is one MP4 clip; it seeds a new task, while a saved task keeps its own.
 options=LoadOptions(()=>new WatermarkRemovalOptions{SourcePath=Document.Project.Clips.Count()==1?Document.Project.Clips.Single().Source:""});
 source.Text=options.SourcePath;
 // Stored strings map to list indexes; any value other than the pro model or the area method falls
 // back to index 0.
 model.ItemsSource=new[]{"标准模型","专业模型（细节更好，费用更高）"};model.SelectedIndex=options.Model=="video_removal_pro"?1:0;
 method.ItemsSource=new[]{"整个画面自动识别水印","只处理框选区域"};method.SelectedIndex=options.Method=="sel_area"?1:0;
 // The spread copies the box, so dragging the selection does not touch options.Box until
 // OptionsChanged copies it back.
 selection.Box=[..options.Box];selection.Height=300;
 savedJobs.DisplayMemberPath=nameof(WatermarkJob.Id);
 var choose=Page("选择视频");
 StudioDialog.Field(choose,"要去水印的视频",source);choose.Children.Add(sourceHint);
 choose.Children.Add(StudioDialog.Buttons(LocalButton("选择视频",()=>{
  // A new file is refused once a submission may exist. InvalidateInput then clears the old hashes,
  // upload, quote and output so none of them carries over to the new path.
  RequireIdle();EnsureNewTask();
  var picker=new OpenFileDialog{Title="选择要去水印的视频",Filter="MP4 视频|*.mp4|视频|*.mp4;*.mov;*.mkv;*.webm"};
  if(picker.ShowDialog(DialogOwner)!=true)return Task.CompletedTask;
  InvalidateInput();options.SourcePath=picker.FileName;source.Text=picker.FileName;Render();
  return PrepareSourceAsync();
 }),LocalButton("检查视频",PrepareSourceAsync)));
 var area=Page("处理方式与区域");
 StudioDialog.Field(area,"处理模型",model);StudioDialog.Field(area,"处理范围",method);
 area.Children.Add(new TextBlock{Text="框选区域时，在下图中拖出水印所在的范围。",Foreground=ProductVisuals.Muted,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,6)});
 area.Children.Add(selection);
 var price=Page("余额与报价");
 price.Children.Add(walletHint);price.Children.Add(quoteHint);
 pay=LocalButton("确认费用并处理",ConfirmAndStartAsync);
 price.Children.Add(StudioDialog.Buttons(LocalButton("刷新余额与报价",GetQuoteAsync),LocalButton("充值",RechargeAsync),pay));
 var progress=Page("处理进度");
 progress.Children.Add(jobHint);
 cancelQueued=LocalButton("取消排队",CancelQueuedAsync);
 progress.Children.Add(StudioDialog.Buttons(LocalButton("继续查询",ResumeAsync),cancelQueued));
 StudioDialog.Field(progress,"账号中的去水印任务",savedJobs);
 progress.Children.Add(StudioDialog.Buttons(LocalButton("刷新任务列表",RefreshJobsAsync),LocalButton("恢复所选任务",RestoreSelectedAsync)));
 var finish=Page("下载与使用");
 finish.Children.Add(resultHint);
 player.Height=280;finish.Children.Add(player);
 finish.Children.Add(StudioDialog.Buttons(
  LocalButton("播放成品",()=>{Play(CheckedOutput());return Task.CompletedTask;}),
  LocalButton("播放原视频",()=>{Play(options.SourcePath);return Task.CompletedTask;}),
  LocalButton("停止播放",()=>{player.Stop();return Task.CompletedTask;}),
  LocalButton("新建处理",()=>NewDraftAsync())));
 Body.Children.Add(pages);
 // All three editors feed OptionsChanged, which either reverts them (after submission) or stores
 // them and drops the quote.
 model.SelectionChanged+=(_,_)=>OptionsChanged();method.SelectionChanged+=(_,_)=>OptionsChanged();selection.SelectionChanged+=OptionsChanged;
 // The step numbers 0–4 match the order in which Page added the tabs.
 StudioWizard.Configure(this,pages,[new("选择视频",0),new("处理方式与区域",1),new("余额与报价",2),new("处理进度",3),new("下载与使用",4)],null,BeforeNavigateAsync);
 StudioWizard.CommandSteps(Command("应用到时间线",ApplyAsync,true),4);
 // A restored task opens at the step its saved state reached.
 StudioWizard.State(this)?.ShowBusinessStep(options.OutputHash.Length>0?4:options.Job!=null||options.IdempotencyKey.Length>0?3:options.Quote!=null?2:0);
 // The poster is reloaded only if the saved prepared file still exists; a failure is shown in
 // Message instead of escaping the Loaded handler.
 if(options.SourceInfo!=null&&File.Exists(options.SourceInfo.Path))Loaded+=async(_,_)=>{try{selection.Show(await CreatorControls.PosterAsync(options.SourceInfo.Path,Path.Combine(Folder,"原画面"),CancellationToken.None));}catch(Exception exception){Message.Text=StudioUserText.Reason(exception);}};
 Closed+=(_,_)=>player.Close();
 Render();
}
StackPanel Page(string title){
 var panel=new StackPanel{Margin=new Thickness(0,8,0,8)};
 panel.Children.Add(new TextBlock{Text=title,FontSize=19,FontWeight=FontWeights.SemiBold,Foreground=ProductVisuals.Text,Margin=new Thickness(0,0,0,14)});
 pages.Items.Add(new TabItem{Header=title,Content=panel});
 return panel;
}
/// <summary>
/// Every action goes through this wrapper, so any exception, including the guard exceptions below,
/// becomes Message text instead of escaping the async click handler.
/// </summary>
Button LocalButton(string title,Func<Task> action){
 var b=new Button{Content=title,Style=(Style)Resources[typeof(Button)],MinHeight=40,Margin=new Thickness(0,8,10,8),Padding=new Thickness(14,8,14,8)};
 AutomationProperties.SetName(b,title);
 b.Click+=async(_,_)=>{try{await action();}catch(Exception exception){Message.Text=StudioUserText.Reason(exception);}};
 return b;
}
/// <summary>
/// The first logged-in user to act on a task is recorded as its owner; later actions under another
/// login are refused, and no one can act without a login.
/// </summary>
void EnsureOwner(){
 if(api.Username.Length==0) throw new UnauthorizedAccessException("请先登录软件账号。");
 if(options.Username.Length>0&&options.Username!=api.Username)
  throw new UnauthorizedAccessException("这是其他账号的去水印任务，请登录原账号后恢复。");
 options.Username=api.Username;
}
void EnsureNewTask(){
 // Either a key or a job means a paid submission may already exist, so the source must not change.
 if(options.IdempotencyKey.Length>0||options.Job!=null) throw new IOException("本任务已提交或正在核对提交。请保留它，从任务中心新建任务后更换视频或选项。");
}
void InvalidateInput(){
 // Clears everything derived from the current file: probe info, both hashes, upload, quote and
 // output.
 options.SourceInfo=null;options.SourceHash="";options.OriginalSourcePath="";options.OriginalSourceHash="";
 options.Input=null;options.Quote=null;options.OutputPath="";options.OutputHash="";
}
void OptionsChanged(){
 if(binding) return;
 // After submission the controls are set back to the saved values, with binding on so the
 // resulting events stop at the early return.
 if(options.IdempotencyKey.Length>0||options.Job!=null){
  binding=true;method.SelectedIndex=options.Method=="sel_area"?1:0;
  model.SelectedIndex=options.Model=="video_removal_pro"?1:0;
  selection.Box=options.Box;binding=false;
  return;
 }
 options.Model=model.SelectedIndex==1?"video_removal_pro":"video_removal_std";
 options.Method=method.SelectedIndex==1?"sel_area":"all_area";
 // Any accepted change drops the quote, because it was priced for the old model, method or box;
 // pay stays disabled until a new quote arrives.
 options.Box=[..selection.Box];options.Quote=null;Render();
}
async Task PrepareSourceAsync(){
 RequireIdle();
 Begin(options,async token=>{
  EnsureOwner();Progress("检查去水印服务和视频");
  configuration=await api.ConfigAsync(token);
  wallet=await api.WalletAsync(token);
  // The user's original file is preferred over an earlier prepared copy, so re-preparing always
  // starts from the same input.
  var originalPath=options.OriginalSourcePath.Length>0?options.OriginalSourcePath:options.SourcePath;
  var originalHash=await ProjectTransport.HashAsync(originalPath,token);
  if(options.OriginalSourceHash.Length>0&&!string.Equals(originalHash,options.OriginalSourceHash,StringComparison.OrdinalIgnoreCase))
   throw new IOException("原视频已变化，请找回原文件。任务不会重新提交。");
  // Preparation may produce a normalized copy; in that case info.Path differs from originalPath
  // and the copy is what gets uploaded.
  var prepared=await WatermarkRemovalNormalization.PrepareAsync(originalPath,originalHash,Folder,configuration,Progress,token);var info=prepared.Info;
  // For an unsubmitted task whose prepared path changed, the old hash, upload and quote belong to
  // another file and are dropped. A submitted task keeps them so the hash check below can catch a
  // changed file.
  if(prepared.Normalized&&!string.Equals(options.SourcePath,info.Path,StringComparison.OrdinalIgnoreCase)&&options.Job==null&&options.IdempotencyKey.Length==0){
   options.SourceHash="";options.Input=null;options.Quote=null;
  }
  var hash=await ProjectTransport.HashAsync(info.Path,token);
  if(options.SourceHash.Length>0&&options.SourceHash!=hash)
   throw new IOException("原视频已变化，请找回原文件。已提交的任务不会重新提交。");
  options.OriginalSourcePath=originalPath;options.OriginalSourceHash=originalHash;
  options.SourcePath=info.Path;options.SourceInfo=info;options.SourceHash=hash;
  // Duration tolerance is 0.35 s. For example, a saved input of 10 000 ms against a probe of 10.4
  // s differs by 0.4 s and is rejected.
  if(options.Input is {} input&&(input.Width!=info.Width||input.Height!=info.Height||Math.Abs(input.DurationMs/1000.0-info.Duration)>.35))
   throw new IOException("服务保存的输入与原视频不一致，任务未继续。");
  selection.Show(await CreatorControls.PosterAsync(info.Path,Path.Combine(Folder,"原画面"),token));Render();
 });
 await Completion;
}
async Task BeforeNavigateAsync(int from,int to){
 RequireIdle();
 // Leaving step 0 forward prepares the source if needed, then checks it against the service
 // configuration limits.
 if(to>from&&from==0){
  if(options.SourceInfo==null) await PrepareSourceAsync();
  if(options.SourceInfo==null||configuration==null) throw new IOException("请先选择并检查视频。");
  WatermarkRemovalProduction.ValidateInput(options.SourceInfo,configuration);
 }
 // The returned region is discarded; the call matters only for an exception it may raise for this
 // box and frame size.
 if(to>from&&from==1&&options.Method=="sel_area")
  _=WatermarkRemovalProduction.Region(options.Box,options.SourceInfo?.Width??0,options.SourceInfo?.Height??0);
 // Navigation never submits: leaving the price step needs a confirmed submission made through the
 // pay button.
 if(to>from&&from==2&&options.Job==null&&options.IdempotencyKey.Length==0)
  throw new IOException("请刷新报价，核对金额后点击“确认费用并处理”。不会在下一步自动收费。");
 // Every navigation that passes the checks persists options.
 await SaveTaskAsync();
}
Task SaveTaskAsync(){RequireIdle();return PersistOptionsAsync(options);}
async Task GetQuoteAsync(){
 RequireIdle();EnsureOwner();
 // After submission only the wallet is refreshed; nothing is uploaded or re-quoted.
 if(options.IdempotencyKey.Length>0||options.Job!=null){
  Begin(options,async token=>{wallet=await api.WalletAsync(token);Render();});
  await Completion;return;
 }
 Begin(options,async token=>{
  configuration=await api.ConfigAsync(token);wallet=await api.WalletAsync(token);await CheckOriginalAsync(token);
  // The prepared file is probed again; its hash must still equal the one stored by
  // PrepareSourceAsync.
  var info=await new Transcoder().ProbeAsync(options.SourcePath,token);
  WatermarkRemovalProduction.ValidateInput(info,configuration);
  var hash=await ProjectTransport.HashAsync(info.Path,token);
  if(options.SourceHash!=hash) throw new IOException("视频已经变化，请重新选择视频。");
  // An upload is reused until its ExpiresAt, in Unix seconds. An ExpiresAt equal to the current
  // second already counts as expired.
  if(options.Input==null||options.Input.ExpiresAt<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()){
   Progress("传送原视频，尚未提交收费处理");
   options.Input=await api.UploadAsync(info.Path,configuration.MaxBytes,token);
   if(options.Input.Width!=info.Width||options.Input.Height!=info.Height||Math.Abs(options.Input.DurationMs/1000.0-info.Duration)>.35)
   {options.Input=null;throw new IOException("传送的视频时长或尺寸核对失败，尚未提交付费处理。");}
   // Saved right after upload, so a failing quote does not lose a valid upload.
   await PersistOptionsAsync(options,token);
  }
  Progress("获取服务报价，不会开始处理");
  options.Quote=await api.QuoteAsync(options.Input.Id,options.Model,options.Method,options.Method=="sel_area"?WatermarkRemovalProduction.Region(options.Box,info.Width,info.Height):null,token);
  // A quote is rejected if its id is empty, its maximum is zero or less, or it has already
  // expired.
  if(options.Quote.Id.Length==0||options.Quote.MaximumFen<=0||options.Quote.ExpiresAt<=DateTimeOffset.UtcNow.ToUnixTimeSeconds())
   throw new IOException("服务报价无效，请重新查询。");
  Render();
 });
 await Completion;
}
Task RechargeAsync(){
 // Opens the recharge page through the shell; the balance is not refreshed automatically, hence
 // the prompt to refresh.
 var url=new Uri("https://shop.example/assets/checkout.html?purpose=watermark");
 System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url.AbsoluteUri){UseShellExecute=true});
 Message.Text="充值在官网微信支付完成。返回后刷新余额，确认费用后再处理。";
 return Task.CompletedTask;
}
Task ConfirmAndStartAsync(){
 RequireIdle();EnsureNewTask();EnsureOwner();
 var quote=options.Quote??throw new IOException("请先刷新余额与报价。");
 if(quote.ExpiresAt<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()) throw new IOException("报价已过期，请刷新后再次核对。");
 // Available balance must cover the maximum reservation. For example, 5000 fen available against a
 // 6000 fen maximum is refused before any dialog.
 if(wallet==null||wallet.AvailableFen<quote.MaximumFen)
  throw new IOException("可用余额不足，请先充值并刷新余额。不会提交付费处理。");
 if(MessageBox.Show(DialogOwner,
  $"本次预留最多 ¥{Money(quote.MaximumFen)}，完成后按实际成本的 1.5 倍结算，多预留款退回余额。\n\n本功能不提供试用。开始处理后不能撤销，暂停等待不会停止云端处理。\n\n确认提交这份视频？"
  ,"确认去水印费用",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return Task.CompletedTask;
 // The key is created only after Yes. It is sent with the create request and kept for every later
 // retry of the same submission.
 options.IdempotencyKey=Guid.NewGuid().ToString("N");
 // StartPolling(true) persists the key before the first create call, so an interrupted submit can
 // be resumed under the same key.
 StudioWizard.State(this)?.ShowBusinessStep(3);StartPolling(true);return Task.CompletedTask;
}
Task ResumeAsync(){
 RequireIdle();EnsureOwner();
 if(options.Job==null&&options.IdempotencyKey.Length==0) throw new IOException("请先提交处理，或恢复服务器已有任务。");
 // Recovery mode is used only when a key exists but no job was recorded, such as a create whose
 // answer was never saved.
 StartPolling(options.Job==null);return Task.CompletedTask;
}
void StartPolling(bool recoverSubmission){
 Begin(options,async token=>{
  EnsureOwner();
  // CancellationToken.None lets the save finish even if a pause is already requested.
  await PersistOptionsAsync(options,CancellationToken.None);
  WatermarkJob job;
  if(recoverSubmission){
   Progress("核对同一提交记录，不会使用新的提交编号");
   try{options.Job=await api.CreateAsync(options.Quote?.Id??throw new IOException("缺少原报价，任务无法恢复。"),options.IdempotencyKey,token);}
   catch(WatermarkRequestException exception)when(exception.StatusCode==410&&exception.JobId.Length==0){
    options.IdempotencyKey="";options.Quote=null;
    if(options.Input?.ExpiresAt<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()) options.Input=null;
    await PersistOptionsAsync(options,CancellationToken.None);Render();
    throw new IOException("服务器确认报价或素材已过期，尚未创建云端任务。请重新获取报价，再确认费用。",exception);
   }
   await PersistOptionsAsync(options,CancellationToken.None);
  }
  while(true){
   token.ThrowIfCancellationRequested();
   job=await api.JobAsync(options.Job.Id,token);
   // Every poll rechecks that the service's input still matches the stored source info and hash.
   WatermarkRemovalProduction.ValidateJobInput(job,options.SourceInfo??throw new IOException("请先恢复原视频。"),options.SourceHash);
   options.Job=job;Render();await PersistOptionsAsync(options,CancellationToken.None);
   // Progress is accepted as a fraction or a percent: values above 1 are divided by 100, then
   // clamped. For example, 45 gives 0.45, 0.3 stays 0.3, 150 gives 1.0, and NaN gives null.
   double? progress=job.Progress is {} raw&&double.IsFinite(raw)?Math.Clamp(raw>1?raw/100:raw,0,1):null;
   var status=WatermarkJob.StateText(job.State)+(job.QueuePosition is>0?$" · 排队 {job.QueuePosition}":"");
   ReportOperationProgress(status,progress);Progress(status+"；暂停仅停止本机查询。");
   if(job.State=="succeeded")
   {
    // Download waits until the result is available and the actual charge is recorded.
    if(!job.ResultAvailable||job.ChargeFen==null) throw new IOException("实际费用尚未核对，结果暂时不能下载。");
    await DownloadResultAsync(token);break;
   }
   if(job.State is "failed" or "cancelled") throw new IOException((job.State=="cancelled"?"排队任务已取消。":"处理失败："+(job.Error??"服务未完成处理。"))+"预留款项将退回余额，可刷新余额核对。");
   // These states end polling without an error; the saved task can be resumed later with
   // ResumeAsync.
   if(job.State is "submission_unknown" or "awaiting_balance")
   {
    Progress(job.State=="awaiting_balance"?"实际费用等待余额结算，请充值后继续查询同一任务。":"上游提交结果待核对。本任务已保存，不会自动再次提交。稍后恢复同一任务。");break;
   }
   // Polls every four seconds; pausing cancels the delay through the token.
   await Task.Delay(TimeSpan.FromSeconds(4),token);
  }
  // Reached only after success or one of the two waiting states, since failures throw above.
  wallet=await api.WalletAsync(token);Render();
 });
}
async Task DownloadResultAsync(CancellationToken token){
 var info=options.SourceInfo??throw new IOException("缺少原视频信息，请恢复原文件后继续。");
 await CheckOriginalAsync(token);
 // Both the original file and the prepared copy are rechecked, because the audio is restored from
 // the prepared copy.
 if(await ProjectTransport.HashAsync(info.Path,token)!=options.SourceHash) throw new IOException("原视频已变化，不能恢复声音或应用结果，请找回原文件。");
 // Each job downloads into its own folder, named from a hash of the job id.
 var root=Path.Combine(Folder,"处理结果",DubbingProject.Hash(options.Job!.Id)[..24]);
 Directory.CreateDirectory(root);
 var raw=Path.Combine(root,"去水印下载.mp4");
 var result=Path.Combine(root,"去水印成品.mp4");
 // An output already saved whose hash still matches is kept, so resuming a finished job does not
 // download again.
 if(options.OutputHash.Length>0&&File.Exists(options.OutputPath)&&await ProjectTransport.HashAsync(options.OutputPath,token)==options.OutputHash)return;
 Progress("下载已结算结果");
 await api.DownloadAsync(options.Job.Id,raw,bytes=>Progress($"下载已结算结果 · {bytes/1024.0/1024.0:0.0} MB"),token);
 Progress("核对结果并完整保留原声音");
 // Builds the final file from the prepared source and the raw download; the returned path and its
 // hash become the checked output.
 options.OutputPath=await WatermarkRemovalProduction.RestoreAudioAsync(info.Path,raw,result,token);
 options.OutputHash=await ProjectTransport.HashAsync(options.OutputPath,token);
 await PersistOptionsAsync(options,token);
 Render();
}
async Task CancelQueuedAsync(){
 EnsureOwner();
 var job=options.Job??throw new IOException("没有可取消的排队任务。");
 // Only a queued job that the service marks as cancellable can be cancelled.
 if(!job.CanCancel||job.State!="queued") throw new IOException("仅排队任务可以取消，已开始的处理不能撤销。");
 if(MessageBox.Show(DialogOwner,"取消这份排队任务？取消成功后预留款退回余额。","取消排队",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
 // Uses its own 35-second timeout and no RequireIdle, so it can run while polling; RequestPause
 // then stops the local loop.
 using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(35));options.Job=await api.CancelAsync(job.Id,timeout.Token);
 await PersistOptionsAsync(options,CancellationToken.None);RequestPause();Render();
}
async Task RefreshJobsAsync(){
 RequireIdle();EnsureOwner();
 Begin(options,async token=>{savedJobs.ItemsSource=await api.JobsAsync(token);wallet=await api.WalletAsync(token);Render();});
 await Completion;
}
async Task RestoreSelectedAsync(){
 RequireIdle();EnsureOwner();
 var job=savedJobs.SelectedItem as WatermarkJob??throw new IOException("请选择需要恢复的任务。");
 // Refused when a different job is recorded, or when a key exists without a job, meaning an
 // unresolved submission.
 if(options.Job!=null&&options.Job.Id!=job.Id||options.IdempotencyKey.Length>0&&options.Job==null)
  throw new IOException("当前已有提交记录，请从任务中心新建窗口后恢复另一份任务。");
 if(options.SourceInfo==null) throw new IOException("请先载入此任务的原 MP4，以便核对时长和恢复原声音。");
 WatermarkRemovalProduction.ValidateJobInput(job,options.SourceInfo,options.SourceHash);
 // The restored job's own key is adopted; StartPolling(false) polls it without calling create.
 options.Job=job;options.IdempotencyKey=job.IdempotencyKey;await PersistOptionsAsync(options);StartPolling(false);
}
async Task NewDraftAsync(bool ask=true){
 RequireIdle();EnsureOwner();
 // A draft can be reset only from a known job; a key without a job cannot be cleared here.
 var previous=options.Job??throw new IOException("请先核对当前任务的处理状态。未知提交不能清除或重复创建。");
 using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(35));
 // The job's current state is fetched fresh; if the window closed during the request, nothing else
 // is done.
 var current=await api.JobAsync(previous.Id,timeout.Token);if(IsWorkspaceClosed)return;
 if(current.Id!=previous.Id) throw new IOException("服务器返回的任务记录不一致，原提交已保留。");
 if(!current.Terminal) throw new IOException("当前处理仍在进行或核对，不能新建重复处理。请继续查询同一任务。");
 if(ask&&MessageBox.Show(DialogOwner,"当前处理记录和已经保存的结果会保留。新的处理需要重新获取报价，并再次确认收费。\n\n是否新建一份处理？"
  ,"新建去水印处理",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) return;
 options.Job=current;
 // Before clearing, a snapshot of the document and the serialized options is written to a folder
 // named from the job id and key.
 var snapshotPath=Path.Combine(Folder,"历史处理",DubbingProject.Hash(current.Id+"|"+options.IdempotencyKey)[..24],"制作任务.json");
 Directory.CreateDirectory(Path.GetDirectoryName(snapshotPath)!);
 await JsonStore.SaveAsync(snapshotPath,new UtilityRequest{Entry="watermarkremove",Document=Document.Clone(),Options=System.Text.Json.JsonSerializer.Serialize(options,JsonStore.Options)},timeout.Token);
 // The source, hashes and any unexpired upload are kept, so the next quote can reuse them.
 options.Job=null;options.IdempotencyKey="";options.Quote=null;options.OutputPath="";options.OutputHash="";
 if(options.Input?.ExpiresAt<=DateTimeOffset.UtcNow.ToUnixTimeSeconds()) options.Input=null;
 await PersistOptionsAsync(options,timeout.Token);
 // The task-center entry whose request path matches this workspace is reset to a waiting state.
 var task=(await StudioTasks.ListAsync()).FirstOrDefault(item=>item.Request==WorkspaceTaskPath);
 if(task!=null){task.State="等待";task.Stage="新处理待报价";task.Result="";await StudioTasks.SaveAsync(task);}
 Render();StudioWizard.State(this)?.ShowBusinessStep(0);Message.Text="上一份记录已保存，可以更换视频或选项，再查询新的报价。不会自动收费。";
}
/// <summary>
/// A result counts only when the job succeeded with a result available, an output hash is stored
/// and the file exists.
/// </summary>
string CheckedOutput()=>options.Job is {State:"succeeded",ResultAvailable:true} && options.OutputHash.Length>0 && File.Exists(options.OutputPath)?options.OutputPath:throw new IOException("请先完成处理并下载核对结果。");
void Play(string path){if(!File.Exists(path))throw new IOException("视频文件不存在。");player.Stop();player.Source=new Uri(Path.GetFullPath(path));player.Play();}
Task ApplyAsync(){
 RequireIdle();EnsureOwner();var path=CheckedOutput();
 Begin(options,async token=>{
  await CheckOriginalAsync(token);
  // The output is rechecked by hash, probed, and validated against the source before use.
  if(await ProjectTransport.HashAsync(path,token)!=options.OutputHash) throw new IOException("结果文件已变化，请重新下载同一任务。");
  var info=await new Transcoder().ProbeAsync(path,token);
  WatermarkRemovalProduction.ValidateResult(options.SourceInfo,info);
  var project=new CompositionProject();
  // The new project holds one clip on the first track spanning the whole result. DistinctBy keeps
  // the first entry per path, so an existing library item with the same path wins over the new
  // probe.
  project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(),path,info,0,0,info.Duration,false));
  Result=StudioStorage.Document(project,Document.AspectRatio,0,Document.Library.Append(info).DistinctBy(item=>item.Path,StringComparer.OrdinalIgnoreCase));
 });
 return Task.CompletedTask;
}
/// <summary>
/// Converts fen to a two-decimal amount with invariant formatting; for example, 12345 becomes
/// "123.45".
/// </summary>
static string Money(long fen)=>(fen/100m).ToString("0.00",System.Globalization.CultureInfo.InvariantCulture);
void Render(){
 // A second line appears only when a prepared copy replaced the user's original path.
 sourceHint.Text=options.SourceInfo is {} info
  ?$"{info.Width} × {info.Height} · {info.Duration:0.##} 秒 · {info.Bytes/1024.0/1024.0:0.0} MB · 原文件保留"+(options.OriginalSourcePath.Length>0&&options.SourcePath!=options.OriginalSourcePath?"\n手机视频的旋转方向已自动整理，使用独立副本处理，不修改原文件。":"")
  :"选择视频后，检查文件大小、画面与时长。";
 walletHint.Text=wallet==null?"余额待查询":$"可用余额 ¥{Money(wallet.AvailableFen)}    已预留 ¥{Money(wallet.ReservedFen)}    总余额 ¥{Money(wallet.BalanceFen)}";
 quoteHint.Text=options.Quote is {} quote?$"{(quote.EstimatedFen>0?"预计处理费 ¥"+Money(quote.EstimatedFen)+"，":"")}本次最多预留 ¥{Money(quote.MaximumFen)}。实际费用按服务端核对的消耗结算（成本 × 1.5）。":"尚未报价。点击“刷新余额与报价”，只传送素材和核算价格，不会开始付费处理。";
 jobHint.Text=options.Job==null?(options.IdempotencyKey.Length>0?"提交结果待核对，继续查询会恢复同一提交记录。":"确认报价后在这里显示处理进度。"):$"{WatermarkJob.StateText(options.Job.State)}\n任务编号：{options.Job.Id}{(options.Job.ChargeFen is {} charge?"\n实际处理费：¥"+Money(charge):"\n实际费用尚未结算")}";
 resultHint.Text=options.OutputHash.Length>0?"成品已下载并核对，原声音保留。请播放检查后再使用。":"成功结算后可下载成品，应用前会核对画面尺寸、时长和声音。";
 // Model and method are editable only before submission; the box also requires the area method.
 method.IsEnabled=model.IsEnabled=options.IdempotencyKey.Length==0&&options.Job==null;selection.IsEnabled=method.IsEnabled&&options.Method=="sel_area";
 // Pay needs an unsubmitted task, a current quote and a configuration reporting Ready.
 if(pay!=null)pay.IsEnabled=options.IdempotencyKey.Length==0&&options.Job==null&&options.Quote!=null&&configuration?.Ready==true;
 if(cancelQueued!=null)cancelQueued.IsEnabled=options.Job is {State:"queued",CanCancel:true};
}
async Task CheckOriginalAsync(CancellationToken token){
 // Checked only when an original path is recorded; a recorded path with no stored hash also fails.
 if(options.OriginalSourcePath.Length>0&&(options.OriginalSourceHash.Length==0
  ||!string.Equals(await ProjectTransport.HashAsync(options.OriginalSourcePath,token),options.OriginalSourceHash,StringComparison.OrdinalIgnoreCase)))
  throw new IOException("原视频已变化，请找回原文件后恢复同一任务。");
}
}
