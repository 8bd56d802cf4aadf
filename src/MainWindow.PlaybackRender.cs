/*
 * Builds the cancellable playback render delegate and a check for creation tasks by id.
 */
using System.Windows;
namespace VideoWorkbench;
public sealed partial class MainWindow
{
    static bool IsCreationTask(StudioTask t,Guid id)=>t.Id==id&&t.Kind=="creation";
    /// <summary>
    /// Only the window's span is rendered; progress arrives as a fraction, so 0.5 shows 50.
    /// </summary>
    Func<CancellationToken,Task> PlaybackRender(CompositionProject project,TranscodePlan plan,PlaybackWindow window)=>async token=>await CompositionRenderer.RenderAsync(project,plan,window.Path,(stage,value)=>{status.Text="正在准备播放";progress.Value=value*100;},token,true,window.Start,window.End-window.Start);
}
