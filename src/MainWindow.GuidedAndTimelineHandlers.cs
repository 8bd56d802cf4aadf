/*
 * Routes guided-mode and timeline UI events to async actions. Guided handlers run through
 * BeginnerActionAsync and timeline handlers through SafeAsync. Double-click handlers react only
 * when ClickCount is 2, and then mark the event handled. A drop is always marked handled but acts
 * only when its file-drop data is a string array of paths.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace VideoWorkbench;
public sealed partial class MainWindow{async void GuidedDrop(object s,DragEventArgs e){e.Handled=true;var d=e.Data.GetData(DataFormats.FileDrop);var p=d as string[];if(p!=null)await BeginnerActionAsync(()=>AddGuidedMediaAsync(p));}async void GuidedStorage(object s,RoutedEventArgs e)=>await BeginnerActionAsync(StorageAsync);RoutedEventHandler BrowseAction(Func<Task> action)=>async(a,b)=>await BeginnerActionAsync(action);async void TimelineCompose(object s,RoutedEventArgs e)=>await SafeAsync(OpenCompositionClipPropertiesAsync);async void TimelineDetails(object s,MouseButtonEventArgs e){if(e.ClickCount==2){e.Handled=true;await SafeAsync(OpenWorkflowAsync);}}async void CanvasDetails(object s,MouseButtonEventArgs e){if(e.ClickCount==2){e.Handled=true;await SafeAsync(OpenWorkflowAsync);}}
/// <summary>
/// Both ranges count as closed, so touching edges count as in view: a clip spanning 2 to 5 shows in
/// a 5 to 9 window because 5&gt;=5 and 2&lt;=9.
/// </summary>
static bool ClipInView(CompositionClip c,double visibleStart,double visibleEnd)=>c.TimelineEnd>=visibleStart&&c.At<=visibleEnd;static bool CaptionInView(ProjectedCaption c,double visibleStart,double visibleEnd)=>c.End>=visibleStart&&c.Start<=visibleEnd;

}
