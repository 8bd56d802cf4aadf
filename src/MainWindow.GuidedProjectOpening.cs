/*
 * Opens a finished guided result or a saved project. OpenGuidedFile applies the task's result file
 * when it exists and nothing is running, then starts a fresh session with a newly read plan. It
 * clears task and publishing state, saves the draft and shows step 1.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace VideoWorkbench;
public sealed partial class MainWindow{async void OpenGuidedFile(object? s,RoutedEventArgs? e)=>await BeginnerActionAsync(async()=>{var t=beginnerTask?.Result;if(!string.IsNullOrEmpty(t)&&File.Exists(t)&&!BeginnerRunning)await ApplyStudioFileAsync(t);beginnerSession=new(){Plan=ReadBeginnerPlan()};beginnerTask=null;beginnerPublishing=null;await SaveBeginnerDraftAsync();ShowBeginnerStep(1);OpenBeginnerEditor();});
/// <summary>
/// An existing task blocks opening until a new production is created.
/// </summary>
async void OpenHomeProject(object s,MouseButtonEventArgs e)=>await BeginnerActionAsync(async()=>{RequireBeginnerIdle();if(beginnerTask!=null)throw new IOException("请先新建制作，再打开另一个项目。");await OpenCompositionProjectAsync();SyncBeginnerRatio();await SaveBeginnerDraftAsync();await RefreshBeginnerAsync();});
/// <summary>
/// UseShellExecute lets the system open the path with its associated application.
/// </summary>
async Task OpenGuidedResultAsync(){var p=await BeginnerResultAsync();Process.Start(new ProcessStartInfo(p){UseShellExecute=true});}

}
