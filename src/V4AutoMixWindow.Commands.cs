/*
 * Handles the auto-mix window's commands, status text and small layout helpers. Every button built
 * by Button runs its action through GuardAsync: cancellation becomes a footer notice, and any
 * other exception is recorded as a diagnostic and shown as a message box, a tray notice or a
 * recognition-failure view. Most commands first call RequireIdle, so they refuse to run while work
 * is busy or the window is stopping. Closing hides the window to the tray unless an exit was asked
 * for. Otherwise it cancels running work, or saves the task and then closes again, with
 * closingAfterSave set so the second pass skips the save. The music dialog edits a cloned draft
 * and commits it to selectedMusic only on confirm.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using VideoWorkbench;
using WinForms = System.Windows.Forms;
using Path = System.IO.Path;

namespace VideoWorkbench;

internal sealed partial class V4AutoMixWindow:Window{
 /// <summary>
 /// Rebuilds the audio hint from the audio-mode combo, the narration and music selections, the mix
 /// strategy and the dialogue-recognition checkbox; the tooltip repeats the full hint text.
 /// </summary>
 private void RefreshAudioHint(){
  if(narrationSettings!=null){narrationSettings.IsEnabled=!Busy&&aiNarration.IsChecked==true;narrationSettings.Content="更多音色与试听";}
  // Clamp maps a SelectedIndex of -1 (nothing selected) to the first strategy, so indexing cannot
  // go out of range.
  var strategy=AudioModeIds[Math.Clamp(audioMode.SelectedIndex,0,AudioModeIds.Length-1)];
  // A visual that needs narration overrides everything. "server" defers to the job's locked
  // recipe. With "server" and no job, effective is null, so the default branch with the
  // history-task text is used.
  var effective=VisualRequiresNarration()?"narration":strategy=="server"?job?.RecipeSnapshot.Recipe.AudioStrategy:strategy;
  // The locked-plan prefix appears only when the server strategy is backed by an existing job.
  var subject=strategy=="server"&&job!=null?"锁定制作方案：":"";
  // Four texts, one per pairing of random or non-random strategy with recognition on or off; only
  // the "original" branch uses this.
  var lineDetection=selectedMixStrategy!="random"?(recognizeDialogue.IsChecked==true?"云端识别用于完整句子与剧情选段，仍需回看核对。":"未识别对白，仅作画面高光，不能保证切点不截句，请手动核对。"):(recognizeDialogue.IsChecked==true?"随机按完整句界选段，云端对白识别仍计费；请核对衔接。":"只按规则随机抽取，不调用高光分析或生成配音；未识别对白，请核对切点。");
  // Narration has three cases: no original sound kept, original sound without narration options,
  // or both. With both, a Ratio of 0.25 prints as "25%" through the P0 format.
  audioModeHint.Text=effective switch{
   "narration"=>subject+(selectedOriginalSound==null?(selectedMixStrategy!="random"?"关闭原对白、音乐和环境音，使用新解说与所选配乐；云端识别、文案及配音计费，先试听再导出。":"关闭原混音，使用新解说和所选配乐。云端识别、文案及配音仍计费；随机不做高光分析。"):selectedNarrationOptions==null?"历史声音方案保持原低增益；原混音可能含旧配乐。"+(selectedMixStrategy=="random"?"随机不做高光分析。":"云端识别、文案及配音计费。"):$"原声推进剧情，转场前短解说约{selectedNarrationOptions.Ratio:P0}；解说时降低原声，结束后恢复。原混音可能含旧配乐。"),
   "original"=>subject+"保留原对白、音乐和环境音，不生成新解说。"+lineDetection,
   _=>"历史任务保留默认声音方案。新任务默认开启 AI 剧情解说，可关闭后保留原对白与原混音。"};audioModeHint.ToolTip=audioModeHint.Text;}
 /// <summary>
 /// Edits made while binding or while busy are ignored. draftChanged is true only when a job
 /// exists, because then the change creates a new task. Any edit clears the report acknowledgement,
 /// so the report must be confirmed again.
 /// </summary>
 private void DraftEdited(){if(binding||Busy)return;draftChanged=job!=null;InvalidateAcknowledgement();RefreshChrome();ScheduleCostEstimate();if(job!=null)footerNotice.Text="更改方案会创建新任务，分析与配音可能重新计费；旧成片和报告保留。";}
 private void InvalidateAcknowledgement(){reportReceipt="";reportConfirmed.IsChecked=false;}
 /// <summary>
 /// Throws IOException so GuardAsync turns the refusal into a normal user message rather than a
 /// crash.
 /// </summary>
 private void RequireIdle(){if(Busy)throw new IOException("当前操作尚未结束，请等待或点击“暂停处理”。");if(closeRequested)throw new IOException("任务正在停止并保存。");}
 /// <summary>
 /// The player source is replaced only when the candidate path differs from loadedCandidate, so
 /// playing the same file resumes from the current position.
 /// </summary>
 private Task PlayAsync(){RequireIdle();if(!HasReport)throw new IOException("请先完成一键制作和检测。");var path=Path.GetFullPath(job!.CandidatePath);if(loadedCandidate!=path){player.Close();player.Source=new(path);loadedCandidate=path;}candidatePoster.Visibility=Visibility.Collapsed;player.Play();return Task.CompletedTask;}
 private Task PausePlayerAsync(){player.Pause();playbackNotice.Text="播放已暂停。";return Task.CompletedTask;}
 /// <summary>
 /// PlayAsync runs first so the source is loaded before the position is reset to zero.
 /// </summary>
 private async Task RestartAsync(){await PlayAsync();player.Position=TimeSpan.Zero;}
 /// <summary>
 /// Clearing loadedCandidate forces the next PlayAsync to reload the file. The poster is shown
 /// again only if it has an image.
 /// </summary>
 private void StopPlayer(){player.Close();player.Source=null;loadedCandidate="";candidatePoster.Visibility=candidatePoster.Source==null?Visibility.Collapsed:Visibility.Visible;}
 private Task OpenCandidateAsync(){RequireIdle();if(!HasReport)throw new IOException("待检成片尚未准备好。");OpenFile(job!.CandidatePath);return Task.CompletedTask;}
 private Task OpenReportAsync(){RequireIdle();if(!HasReport)throw new IOException("本次导出报告尚未准备好。");OpenFile(job!.ReportPath);return Task.CompletedTask;}
 /// <summary>
 /// A missing file throws before launch; UseShellExecute opens the path with the application the
 /// shell associates with it.
 /// </summary>
 private static void OpenFile(string path){if(!File.Exists(path))throw new IOException("文件不存在，请重新制作或恢复任务。");Process.Start(new ProcessStartInfo(Path.GetFullPath(path)){UseShellExecute=true});}
 private static BitmapImage? LoadPoster(string path){
  if(string.IsNullOrWhiteSpace(path)||!File.Exists(path))return null;
  // OnLoad reads the whole image at EndInit, so the file is not kept open, and Freeze makes the
  // bitmap immutable. The listed load failures return null, the same as a missing path.
  try{var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.UriSource=new(Path.GetFullPath(path));image.EndInit();image.Freeze();return image;}
  catch(Exception exception)when(exception is IOException or NotSupportedException or FileFormatException or ArgumentException){return null;}}
 /// <summary>
 /// After the dialog closes, the cost estimate and common workflow are refreshed; VolcSettingsAsync
 /// below does neither.
 /// </summary>
 private Task SettingsAsync(){RequireIdle();new TornerexSettingsDialog{Owner=this}.ShowDialog();ScheduleCostEstimate();RefreshCommonWorkflow();return Task.CompletedTask;}
 private Task VolcSettingsAsync(){RequireIdle();new TornerexSettingsDialog(initialService:AiService.VolcArk){Owner=this}.ShowDialog();return Task.CompletedTask;}
 /// <summary>
 /// The player is stopped before the modal advanced window opens. Spending is reconfigured
 /// afterwards only outside diagnostic mode.
 /// </summary>
 private Task AdvancedAsync(){RequireIdle();StopPlayer();new V4ShortDramaWindow(diagnostic){Owner=this}.ShowDialog();if(!diagnostic)V4App.ConfigureSpending();footerNotice.Text="已返回一键混剪。高级编排使用独立任务，本次素材和成片保留。";ScheduleCostEstimate();return Task.CompletedTask;}
 /// <summary>
 /// The open task is saved only once an update is ready to start; the window then closes without
 /// the save-on-close path, and the update runs after the program exits.
 /// </summary>
 private async Task UpdateAsync(){RequireIdle();StopPlayer();if(await V5Updates.ShowAsync(this,async()=>{if(job!=null)await SaveCurrentAsync();})){closingAfterSave=true;Close();}}
 /// <summary>
 /// Completion is awaited after the modal closes. On logout the open job is saved first, then the
 /// account is logged out, then the window closes with closingAfterSave so HandleClosing does not
 /// save again.
 /// </summary>
 private async Task AccountAsync(){RequireIdle();var dialog=new V4AccountDialog(diagnostic){Owner=this};dialog.ShowDialog();await dialog.Completion;if(dialog.LogoutRequested&&!diagnostic){if(job!=null)await SaveCurrentAsync();await AccountClient.LogoutAsync();closingAfterSave=true;Close();}}
 /// <summary>
 /// The single error boundary for button actions: cancellation counts as a pause and keeps saved
 /// results; every other exception is reported below.
 /// </summary>
 private async Task GuardAsync(Func<Task>callback){try{await callback();}
 catch(OperationCanceledException){footerNotice.Text="已暂停，已经保存的结果保留。";}
 catch(Exception exception){
  // Recording happens before branching, so both the recognition view and the message can show the
  // diagnostic number.
  var diagnosticId=RecordDiagnostic(exception);
  // Recognition failures get their own view and skip the footer and message box.
  if(exception is V5SourceRecognitionFailureException recognition)
  {await ShowRecognitionFailureAsync(recognition,diagnosticId);return;}
  footerNotice.Text=StudioUserText.Reason(exception);
  // The diagnostic number and help hint are appended only when recording returned a non-empty id.
  var message=footerNotice.Text+(diagnosticId.Length==0?"":"\n诊断编号："+diagnosticId+"\n可在左下角“帮助与诊断”查看上传状态。");
  // No popup in diagnostic mode or while closing. The else binds to the inner if: a hidden window
  // with a tray icon gets a tray notice, otherwise a warning box is shown.
  if(!diagnostic&&!closeRequested)
  if(!IsVisible&&trayIcon!=null)NotifyTray("任务需要处理",footerNotice.Text);
  else MessageBox.Show(this,message,"操作尚未完成",MessageBoxButton.OK,MessageBoxImage.Warning);}}
 private async void HandleClosing(object? sender,System.ComponentModel.CancelEventArgs args){
  // Lets through the Close issued after a finished save, and a closing session, without any
  // further work.
  if(closingAfterSave||sessionEnding)return;
  // A plain close hides to the tray and cancels the close; only an explicit tray exit, or a failed
  // hide, goes on to save.
  if(!trayExitRequested&&HideToTray()){args.Cancel=true;return;}
  // The close is always cancelled here because saving is asynchronous; the window is closed later
  // by a fresh Close call.
  args.Cancel=true;closeRequested=true;StopPlayer();
  // While busy, only the running work is cancelled and closeRequested stays set; the window is not
  // closed in this pass.
  if(Busy){running?.Cancel();footerNotice.Text="正在停止并保存任务，请等待当前操作安全结束。";return;}
  saving=true;RefreshChrome();
  // Options are committed and the task remembered without a cancellation token, so the save cannot
  // be interrupted. BeginInvoke runs Close after this handler returns, and closingAfterSave makes
  // that pass return at once.
  try{if(job!=null){await CommitOptionsAsync(ReadOptions(),_=>{},CancellationToken.None);await RememberAsync(CancellationToken.None);}closingAfterSave=true;saving=false;Dispatcher.BeginInvoke(new Action(Close));}
  catch(Exception exception){closeRequested=false;trayExitRequested=false;saving=false;RefreshChrome();footerNotice.Text="关闭前尚未保存："+StudioUserText.Reason(exception);if(!diagnostic)MessageBox.Show(this,footerNotice.Text+"\n当前窗口保留，可以重试保存。","任务未保存",MessageBoxButton.OK,MessageBoxImage.Warning);}}
 /// <summary>
 /// Primary buttons get the filled accent style. The automation name equals the visible text, and
 /// clicks are routed through GuardAsync.
 /// </summary>
 private Button Button(string text,Func<Task>action,bool primaryAction=false){var button=new Button{Content=text,Margin=new(0,0,7,0),Padding=new(12,8,12,8),MinHeight=35,Cursor=System.Windows.Input.Cursors.Hand};if(primaryAction){button.Background=Paint("#626AC4");button.Foreground=Brushes.White;button.BorderBrush=Paint("#626AC4");button.FontWeight=System.Windows.FontWeights.SemiBold;}AutomationProperties.SetName(button,text);button.Click+=async(_,_)=>await GuardAsync(action);return button;}
 /// <summary>
 /// Same as Button, but the button is also added to idleButtons.
 /// </summary>
 private Button IdleButton(string text,Func<Task>action,bool primaryAction=false){var button=Button(text,action,primaryAction);idleButtons.Add(button);return button;}
 private static TextBlock Copy(string text,double size=12,string color="#687794",bool bold=false)=>new(){Text=text,FontSize=size,Foreground=Paint(color),FontWeight=bold?System.Windows.FontWeights.SemiBold:System.Windows.FontWeights.Normal,TextWrapping=TextWrapping.Wrap,Margin=new(0,3,0,5)};
 private static SolidColorBrush Paint(string value)=>ProductVisuals.Brush(value);
 private static StackPanel Row()=>new(){Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
 private static Border Card(UIElement child,double padding=14)=>new(){Child=child,Background=Brushes.White,CornerRadius=new(16),Padding=new(padding),BorderBrush=Paint("#E2E7F3"),BorderThickness=new(1)};
 /// <summary>
 /// Three columns: the left and right take star shares of the width, e.g. 2 and 1 give two thirds
 /// and one third, with a fixed 20-pixel gutter between them.
 /// </summary>
 private static Grid Split(double left,double right){var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new(left,GridUnitType.Star)});grid.ColumnDefinitions.Add(new(){Width=new(20)});grid.ColumnDefinitions.Add(new(){Width=new(right,GridUnitType.Star)});return grid;}
 /// <summary>
 /// Column 2 is the right-hand column of a grid built by Split.
 /// </summary>
 private static void Right(Grid grid,UIElement child){Grid.SetColumn(child,2);grid.Children.Add(child);}
 private static void Field(Panel panel,string label,FrameworkElement input){panel.Children.Add(Copy(label,12,"#53648B",true));input.Margin=new(0,4,0,9);panel.Children.Add(input);}
 private static ListBox List(){var list=new ListBox{BorderThickness=new(0),Background=Brushes.White,HorizontalContentAlignment=System.Windows.HorizontalAlignment.Stretch};ScrollViewer.SetHorizontalScrollBarVisibility(list,ScrollBarVisibility.Disabled);ScrollViewer.SetVerticalScrollBarVisibility(list,ScrollBarVisibility.Auto);return list;}

 /// <summary>
 /// Empty after a failed diagnostic record.
 /// </summary>
 internal string LastDiagnosticId=>lastDiagnosticId;

 /// <summary>
 /// 左下角「帮助与诊断」入口，制作或检测进行中也可打开。
 /// </summary>
 private FrameworkElement BuildDiagnosticsEntry(){
  // Built without Button, IdleButton or RequireIdle, so it is not in idleButtons and opens while
  // work is running.
  var button=new Button{Content=V5Toolbar.Label("guide","帮助与诊断","#6974AF"),MinHeight=35,Padding=new(10,7,10,7),Margin=new(3,0,0,0),ToolTip="查看诊断编号与上传状态，管理日志。制作中也可查看。"};
  AutomationProperties.SetAutomationId(button,"HelpDiagnosticsEntry");
  AutomationProperties.SetName(button,"帮助与诊断");
  button.Click+=async(_,_)=>await ShowDiagnosticsAsync();
  return button;
 }

 /// <summary>
 /// 记录当前失败的诊断包，返回诊断编号；记录失败时返回空字符串。
 /// </summary>
 private string RecordDiagnostic(Exception exception)
 {
  try
  {
   // Context uses the job's stage, or "workbench" when there is no job, plus the job id and, for
   // recognition failures, the source number.
   var sourceNumber=(exception as V5SourceRecognitionFailureException)?.SourceNumber;var id=V5Diagnostics.Record(exception,new("automix",job?.Stage??"workbench",job?.Id,sourceNumber));
   lastDiagnosticId=id;
   // Recognition ids are stored under RecognitionDiagnosticKey so FindRecognitionDiagnosticId can
   // retrieve them later for the same failure.
   if(exception is V5SourceRecognitionFailureException recognition&&!string.IsNullOrWhiteSpace(id))
    recognitionDiagnosticIds[RecognitionDiagnosticKey(recognition)]=id;
   return id;
  }
  catch(Exception)
  {
   // A failed record clears the last id so an older number is not shown for this error.
   lastDiagnosticId="";
   return "";
  }
 }
 private string RecognitionDiagnosticKey(V5SourceRecognitionFailureException failure)
  =>string.Join("|",job?.Id,failure.SourceId,failure.Failure.RequestId);
 private string FindRecognitionDiagnosticId(V5SourceRecognitionFailureException failure)
  =>recognitionDiagnosticIds.GetValueOrDefault(RecognitionDiagnosticKey(failure),"");

 /// <summary>打开诊断窗口，可定位到指定的诊断编号。</summary>
 private Task ShowDiagnosticsAsync(string? eventId=null)
 {
  // No dialog in diagnostic mode or once closing has begun.
  if(diagnostic||closeRequested)return Task.CompletedTask;
  try{CreateDiagnosticsDialog(this,eventId).ShowDialog();}
  // 诊断窗口自身异常不得波及制作窗口。
  catch(Exception exception)when(exception is not OutOfMemoryException)
  {footerNotice.Text="诊断窗口暂时无法打开，当前任务保留；请稍后从“帮助与诊断”重试。";}
  return Task.CompletedTask;
 }

 internal static V5DiagnosticsDialog CreateDiagnosticsDialog(
  Window owner,string? eventId=null,IV5DiagnosticsUiEnvironment? environment=null)=>new(owner,eventId,environment);

 private FrameworkElement BuildMusicSelection(){
  var panel=new DockPanel();
  musicButton=IdleButton("背景音乐…",ChooseMusicAsync);
  musicButton.MinHeight=29;
  musicButton.Padding=new(9,3,9,3);
  musicButton.VerticalAlignment=VerticalAlignment.Center;
  // The button is added first, docked right, so the stack added last fills the remaining space.
  DockPanel.SetDock(musicButton,Dock.Right);
  panel.Children.Add(musicButton);
  var content=new StackPanel();
  content.Children.Add(aiNarration);
  content.Children.Add(musicEnabled);
  panel.Children.Add(content);return panel;}
 /// <summary>
 /// The music button is enabled only when idle, with music on, and with either narration or a
 /// selected audio finish.
 /// </summary>
 private void RefreshMusicSelection(bool narration){if(musicButton!=null)musicButton.IsEnabled=!Busy&&musicEnabled.IsChecked==true&&(narration||selectedAudioFinish!=null);
  // Music off, no selection (history settings), AI source, local source without a file, or local
  // source with its file name.
  musicSummary.Text=musicEnabled.IsChecked!=true?"不新增配乐":selectedMusic==null?"历史配乐设置":selectedMusic.Source=="ai"?"AI配乐 · 火山纯器乐":selectedMusic.LocalPath.Length==0?"本地音乐 · 请先选择文件":"本地音乐 · "+Path.GetFileName(selectedMusic.LocalPath);
  // Without narration the tooltip warns that old music cannot be separated from the original
  // dialogue; with narration it shows the full local path when there is one.
  musicSummary.ToolTip=narration?(selectedMusic?.LocalPath is{Length:>0}path?path:musicSummary.Text):"未使用声源分离，不能仅删除旧音乐并保留原对白。";
  if(musicButton!=null){musicButton.Content=selectedMusic?.Source=="ai"?"AI配乐…":"背景音乐…";musicButton.ToolTip=musicSummary.Text+"\n"+musicSummary.ToolTip;}}
 private Task ChooseMusicAsync()
 {
  RequireIdle();
  // The dialog edits a clone, so Cancel leaves selectedMusic untouched; AcceptMusic is the only
  // place that writes it back.
  var draft=V4AutoMixMusic.Clone(selectedMusic)??V4AutoMixMusic.NewSelection();
  // The taller height leaves room for the AI option and prompt when AI music is configured.
  var dialog=new Window{Title="背景音乐",Owner=this,Width=600,Height=V4AutoMixMusicConfiguration.Enabled?590:430,ResizeMode=ResizeMode.NoResize,WindowStartupLocation=WindowStartupLocation.CenterOwner,Background=Paint("#F3F5FC"),FontFamily=FontFamily,FontSize=13};
  V5StudioVisuals.Apply(dialog);
  // Cancelled when the dialog closes and disposed after ShowDialog returns. ConfigureMusic checks
  // it before touching the dialog's controls.
  var cancellation=new CancellationTokenSource();
  // Declared outside the try so the local handlers below can capture them.
  RadioButton local,ai;TextBlock file,status;TextBox prompt;
  try
  {
  var content=new StackPanel{Margin=new(24)};
  content.Children.Add(Copy("选择背景音乐",21,"#263452",true));
  content.Children.Add(Copy(aiNarration.IsChecked!=true?"不生成解说，保留原对白并加入所选配乐；原混音中的旧音乐未单独分离。":selectedOriginalSound!=null?"原声保留，解说时降低、结束恢复，可能含旧配乐；新配乐自动循环或裁切、首尾淡化，讲话时压低。":"原混音会整体关闭；所选音乐自动循环或裁切、首尾淡入淡出，讲话时压低。",12,"#687794"));
  local=new RadioButton{Content="本地音乐 · 选择自己的音频",GroupName="MusicSource",IsChecked=draft.Source=="local",Margin=new(0,17,0,8)};
  ai=new RadioButton{Content="AI配乐 · 火山云端纯器乐",GroupName="MusicSource",IsChecked=draft.Source=="ai",Margin=new(0,10,0,8),Visibility=V4AutoMixMusicConfiguration.Enabled?Visibility.Visible:Visibility.Collapsed};
  file=Copy(draft.LocalPath.Length>0?Path.GetFileName(draft.LocalPath):"尚未选择文件",12,"#687794");
  file.MaxHeight=36;
  var pick=new Button{Content="选择音乐文件",MinHeight=34,HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Padding=new(14,3,14,3)};
  // The prompt shares the AI option's visibility, so both stay hidden until AI music is
  // configured.
  prompt=new TextBox{Text=draft.Prompt,MinHeight=55,MaxHeight=68,AcceptsReturn=true,TextWrapping=TextWrapping.Wrap,MaxLength=2000,Visibility=ai.Visibility};
  status=Copy(V4AutoMixMusicConfiguration.Enabled?"AI配乐按生成时长估算：30秒约0.06元、60秒约0.12元；以实际火山账单为准。":"AI配乐尚未配置，请先点击下方“AI音乐服务设置”，也可改用本地音乐；配置和费用确认前不会生成。",11,"#7B6B46");
  status.MinHeight=42;status.Margin=new(0,12,0,8);
  var settings=new Button{Content="AI音乐服务设置",HorizontalAlignment=System.Windows.HorizontalAlignment.Left,MinHeight=30,Padding=new(10,2,10,2)};
  var buttons=Row();buttons.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;buttons.Margin=new(0,16,0,0);
  var cancel=new Button{Content="取消",MinWidth=78,MinHeight=36,Margin=new(0,0,8,0)};
  var accept=new Button{Content="确认",MinWidth=124,MinHeight=36};
  settings.Click+=ConfigureMusic;pick.Click+=PickFile;cancel.Click+=(_,_)=>dialog.Close();accept.Click+=(_,_)=>AcceptMusic();
  buttons.Children.Add(cancel);buttons.Children.Add(accept);
  foreach(FrameworkElement item in new FrameworkElement[]{local,pick,file,ai,prompt,status,settings,buttons})content.Children.Add(item);
  dialog.Content=content;
  // The fixed-dialog height follows the current radio choice: 590 with AI selected, 430 otherwise.
  V5WindowLayout.FixedDialog(dialog,content,()=>ai.IsChecked==true?590:430);dialog.Closed+=(_,_)=>cancellation.Cancel();
  // DialogResult is true only when AcceptMusic succeeds; only then does the draft edit invalidate
  // acknowledgement and reschedule the estimate.
  if(dialog.ShowDialog()==true){DraftEdited();RefreshChrome();footerNotice.Text="已选择新配乐；只更换音乐时复用原文案与已付费语音，重新混音和检查。";}
  return Task.CompletedTask;
  }
  finally{cancellation.Dispose();}

  void PickFile(object sender,RoutedEventArgs args)
  {
   try
   {
    var dialogFile=new OpenFileDialog{Filter="音频|*.mp3;*.wav;*.flac;*.m4a;*.aiff|所有文件|*.*",CheckFileExists=true,Multiselect=false};
    if(dialogFile.ShowDialog(dialog)!=true)return;
    // Validation runs before any state changes, so a rejected file leaves the draft unchanged and
    // shows its reason in status.
    var information=V4AutoMixMusic.ValidateFile(dialogFile.FileName,false);
    // Choosing a file also switches the source to local.
    local.IsChecked=true;draft=V4AutoMixMusic.FromChoice(true,prompt.Text,information.Path,false);file.Text=Path.GetFileName(information.Path);
    status.Text=$"已选择本地音乐，约{information.Seconds:0.#}秒；将自动循环或裁切。";
   }
   catch(Exception exception){status.Text=StudioUserText.Reason(exception);}
  }
  void ConfigureMusic(object sender,RoutedEventArgs args)
  {
   var config=new TornerexSettingsDialog{Owner=dialog};
   config.ShowDialog();
   // Skips the updates if the music dialog's cancellation has been signalled by then.
   if(cancellation.IsCancellationRequested)return;
   ai.Visibility=V4AutoMixMusicConfiguration.Enabled?Visibility.Visible:Visibility.Collapsed;
   prompt.Visibility=ai.Visibility;
   status.Text=V4AutoMixMusicConfiguration.Enabled?"AI配乐已可选择。确认后仍会显示本次费用并要求二次确认。":"AI配乐尚未配置，本地音乐可继续使用。";
  }
  void AcceptMusic()
  {
   try
   {
    // Rebuilds the draft from the radio choice and prompt while keeping the previously picked
    // local path.
    draft=V4AutoMixMusic.FromChoice(local.IsChecked==true,prompt.Text,draft.LocalPath,false);
    // An AI choice without a configured service is rejected into the status line, and the dialog
    // stays open.
    if(draft.Source=="ai"&&!V4AutoMixMusicConfiguration.Enabled)throw new IOException("请先完成火山引擎类型的AI配乐服务设置。");
    // A second clone keeps selectedMusic separate from the draft object.
    selectedMusic=V4AutoMixMusic.Clone(draft);
    dialog.DialogResult=true;
    dialog.Close();
   }
   catch(Exception exception){status.Text=StudioUserText.Reason(exception);}
  }
 }
}
