using System.IO;
using System.Threading;
using Button=System.Windows.Controls.Button;
using TextBlock=System.Windows.Controls.TextBlock;
using Window=System.Windows.Window;

namespace VideoWorkbench;

internal sealed class UpdateDialog:Window
{
 private static bool CanWriteInstallation()
 {
  // A unique name keeps concurrent checks from colliding. Any IO or access error counts as not
  // writable.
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
 private void ShowRelease(UpdateRelease value)
 {
  release=value;
  // new Version throws on a malformed string. This runs inside CheckAsync's try, so that error is
  // shown as an unfinished check.
  var available=new Version(value.Version)>UpdateService.Current;
  message.Text=available?"新版本 "+value.Version+"\n\n"+value.Notes+"\n\n现在不更新也可继续使用，下次启动会再次检查。":
   "当前已是最新版本。\n\n"+value.Notes;
  download.IsEnabled=available;
 }
 private async Task CheckAsync()
 {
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
