/*
 * Factories build header handlers closed over one track, for selection, removal and mute, lock or
 * visibility toggles. Edits go through ApplyCompositionEdit and errors through SafeAsync.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace VideoWorkbench;
public sealed partial class MainWindow
{
MouseButtonEventHandler TrackSelect(CompositionTrack track)=>(s,e)=>
{
    // Picking a track drops any clip selection before redrawing.
    compositionSelection.Clear();compositionSelectedTrack=track.Id;compositionSelectedClip=null;DrawTimeline();e.Handled=true;
};
RoutedEventHandler TrackRemove(CompositionTrack track)=>async(s,e)=>await SafeAsync(()=>
{
    if(track.Locked)throw new ArgumentException("请先解锁轨道。");
    // The last remaining track can never be removed.
    if(composition.Tracks.Count==1)throw new ArgumentException("至少保留一条轨道，可以删除全部片段。");
    // Only tracks holding clips ask for confirmation; declining changes nothing.
    if(track.Clips.Count>0&&MessageBox.Show(this,"移除此轨道和其中片段？素材库和原文件保留，可撤销。","删除轨道",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return Task.CompletedTask;
    // Matched by Id inside the edited project rather than by the captured reference.
    ApplyCompositionEdit(p=>p.Tracks.RemoveAll(t=>t.Id==track.Id));
    return Task.CompletedTask;
});
RoutedEventHandler TrackToggle(CompositionTrack track,(string,string,int) choice)=>async(s,e)=>await SafeAsync(()=>
{
    // Item3 picks the flag: 0 toggles Muted, 1 Locked, any other value Visible.
    ApplyCompositionEdit(p=>{var t=p.Tracks.First(x=>x.Id==track.Id);if(choice.Item3==0)t.Muted=!t.Muted;else if(choice.Item3==1)t.Locked=!t.Locked;else t.Visible=!t.Visible;});
    return Task.CompletedTask;
});
}
