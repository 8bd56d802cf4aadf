/*
 * Shows a window that checks for a new release and shows its notes. On request it downloads the
 * release, either as a changed-file plan for the running installation or as a full installer. The
 * checking and downloading flags keep the two tasks from overlapping and gate the download button.
 * The release field holds what ShowRelease last displayed, and the lifetime token cancels either
 * task when the window closes. A successful download sets DialogResult and leaves Plan or
 * Installer for the caller.
 */
using System.IO;
using System.Threading;
using Button=System.Windows.Controls.Button;
using TextBlock=System.Windows.Controls.TextBlock;
using Window=System.Windows.Window;

namespace VideoWorkbench;

internal sealed class UpdateDialog:Window
{
 /// <summary>
 /// Tests write access by creating and deleting an empty, uniquely named file in the program
 /// folder. Only IO and access errors count as not writable; any other exception propagates.
 /// </summary>
 private static bool CanWriteInstallation()
 {
  var probe=Path.Combine(AppContext.BaseDirectory,".update-check-"+Guid.NewGuid().ToString("N"));
  try
  {File.WriteAllText(probe,"");File.Delete(probe);return true;}
  catch(Exception exception) when(exception is IOException or UnauthorizedAccessException)
  {return false;}
 }
 private readonly TextBlock message;
 private readonly Button download;
 private readonly CancellationTokenSource lifetime=new();
 private readonly Func<CancellationToken,Task<UpdateRelease>> checkRelease;
 private UpdateRelease release;
 private bool downloading, checking;
 internal string Installer{get;private set;}
 internal IncrementalPlan Plan{get;private set;}
 /// <summary>
 /// Shows the given release, or checks when none is given. Closes with DialogResult true once an
 /// update is ready: Plan for an in-place update of a writable installation, else Installer.
 /// </summary>
 internal UpdateDialog(Func<CancellationToken,Task<UpdateRelease>> checkRelease,UpdateRelease? pending=null)
 {
  this.checkRelease=checkRelease;
  Title="检查更新";Width=520;SizeToContent=System.Windows.SizeToContent.Height;ResizeMode=System.Windows.ResizeMode.NoResize;
  WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;FontFamily=new System.Windows.Media.FontFamily("Microsoft YaHei UI");FontSize=12;
  Background=DubbingDialog.Paint("#17191D");Foreground=DubbingDialog.Paint("#E6E8EE");
  message=new TextBlock{TextWrapping=System.Windows.TextWrapping.Wrap,MaxHeight=360,Margin=new(0,0,0,16)};
  download=new Button{Content="下载更新",IsEnabled=false,Padding=new(14,8,14,8),Margin=new(8,0,0,0)};
  var check=new Button{Content="重新检查",Padding=new(14,8,14,8),Margin=new(8,0,0,0)};
  var close=new Button{Content="稍后",Padding=new(14,8,14,8),Margin=new(8,0,0,0)};
  download.Click+=async(_,_)=>await DownloadAsync();
  check.Click+=async(_,_)=>{if(!checking&&!downloading)await CheckAsync();};
  close.Click+=(_,_)=>Close();
  var buttons=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};
  buttons.Children.Add(check);buttons.Children.Add(close);buttons.Children.Add(download);
  var root=new System.Windows.Controls.StackPanel{Margin=new(24)};root.Children.Add(message);root.Children.Add(buttons);Content=root;
  // Closing stops a running check or download; downloaded parts are kept for the next try.
  Closed+=(_,_)=>lifetime.Cancel();
  if(pending is not null)ShowRelease(pending);else Loaded+=async(_,_)=>await CheckAsync();
 }
 private async Task DownloadAsync()
 {
  // A download needs a displayed release and no other task running. CheckAsync clears release
  // while it runs.
  if(release is null||downloading||checking)return;
  downloading=true;download.IsEnabled=false;
  try
  {
   // An installation folder the program can write is updated in place from the changed files;
   // otherwise the full installer is downloaded.
   if(release.FilesUrl is not null&&release.FilesSha256 is not null&&CanWriteInstallation())
    Plan=await IncrementalUpdate.PrepareAsync(release,AppContext.BaseDirectory,text=>Dispatcher.InvokeAsync(()=>message.Text=text),lifetime.Token);
   else Installer=await UpdateService.DownloadAsync(release,text=>Dispatcher.InvokeAsync(()=>message.Text=text),lifetime.Token);
   // This is reached only after Plan or Installer has been set, and it closes the dialog with a
   // true result.
   DialogResult=true;
  }
  catch(OperationCanceledException){if(!lifetime.IsCancellationRequested)message.Text="下载已暂停，已下载内容保留。";}
  catch(Exception exception){message.Text="更新未完成："+StudioUserText.Reason(exception)+"\n当前版本仍可继续使用。";}
  finally{downloading=false;if(!lifetime.IsCancellationRequested&&Plan is null&&Installer is null)download.IsEnabled=release is not null;}
 }
 private void ShowRelease(UpdateRelease value)
 {
  release=value;
  // Download is offered only when the release version is greater than the running one, for example
  // 2.1.0 against 2.0.5.
  var available=new Version(value.Version)>UpdateService.Current;
  message.Text=available?"新版本 "+value.Version+"\n\n"+value.Notes+"\n\n现在不更新也可继续使用，下次启动会再次检查。":
   "当前已是最新版本。\n\n"+value.Notes;
  download.IsEnabled=available;
 }
 private async Task CheckAsync()
 {
  // Clearing release first stops a download from starting on the previous result while the check
  // runs.
  checking=true;download.IsEnabled=false;release=null;message.Text="正在检查新版本";
  try
  {var found=await checkRelease(lifetime.Token);if(!lifetime.IsCancellationRequested)ShowRelease(found);return;}
  catch(OperationCanceledException)
  {if(!lifetime.IsCancellationRequested)message.Text="更新检查超时，可稍后重试。";return;}
  catch(Exception exception)
  {message.Text="检查未完成："+StudioUserText.Reason(exception)+"\n当前版本仍可继续使用，可稍后重新检查。";}
  finally{checking=false;}
 }
}
