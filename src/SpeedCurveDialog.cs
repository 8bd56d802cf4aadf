/*
 * Dialog that applies a speed curve to one video clip of at most 600 seconds. The curve is edited
 * as a table of position and speed points, seeded from saved options or a chosen preset. Both
 * commands build options through Options, which validates the curve first. The apply command then
 * runs SpeedCurveProduction in the background and keeps its result.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using System.Windows; using System.Windows.Controls;
namespace VideoWorkbench;
internal sealed class SpeedCurveDialog:UtilityDialog
{
    internal SpeedCurveDialog(CompositionDocument document, Guid selected,string? folder=null):base("曲线变速","让一个片段逐渐加快、放慢，或突出中间的重要画面。选择预设，也可以修改速度点的位置与倍数。处理时会同步调整该时间段的声音、画面、字幕和后续位置；单次支持10分钟，原项目保留，可撤销。跨越较长变速区域的素材建议先分段。",
        "speedcurve",document,folder)
    {
        var options=LoadOptions(()=>new SpeedCurveOptions());
        // Lists only video clips of 600 seconds or less. A saved ClipId is preselected, and the
        // passed selection is used only when no clip id was saved.
        var clips=CreatorControls.Clips(Document,c=>c.Info.Kind==MediaKind.Video&&c.Duration<=600,options.ClipId==Guid.Empty?selected:options.ClipId);
        StudioDialog.Field(Body,"片段",clips);
        // The index is set before the handler below is attached, so the loaded points are not
        // overwritten on open.
        var preset=new ComboBox{ItemsSource=SpeedCurve.Names,SelectedIndex=3};StudioDialog.Field(Body,"速度预设",preset);
        var grid=StudioDialog.Table(260);grid.CanUserAddRows=true;grid.CanUserDeleteRows=true;StudioDialog.Column(grid,"位置（0%至100%）","Position");StudioDialog.Column(grid,"速度（0.5至2倍）","Speed");grid.ItemsSource=new ObservableCollection<SpeedPoint>(options.Curve.Points);Body.Children.Add(grid);
        // Picking a preset replaces the whole table, discarding manual edits.
        preset.SelectionChanged+=(_,_)=>grid.ItemsSource=new ObservableCollection<SpeedPoint>(SpeedCurve.Preset(preset.SelectedIndex).Points);
        var detail=StudioDialog.Text("");Body.Children.Add(detail);
        Command("查看预计时长",()=>
        {
            // Passes the clip duration as both arguments to Map.
            var value=Options();var clip=CreatorControls.Clip(Document,clips);detail.Text=$"原片段 {clip.Duration:0.00} 秒 → 变速后约 {value.Curve.Map(clip.Duration,clip.Duration):0.00} 秒。";return Task.CompletedTask;
        },false);
        Command("变速并应用",()=>
        {
            RequireIdle();
            var value=Options();
            Begin(value,async token=>Result=await SpeedCurveProduction.ApplyAsync(Document,value,Folder,Progress,token));
            return Task.CompletedTask;
        });
        SpeedCurveOptions Options()
        {
            // Commits the cell and then the row, so a value still being typed reaches its
            // SpeedPoint before it is copied.
            grid.CommitEdit(DataGridEditingUnit.Cell,true);grid.CommitEdit(DataGridEditingUnit.Row,true);
            // The cast holds because the table is only ever filled with an ObservableCollection.
            // With no clip selected, ClipId becomes Guid.Empty.
            var value=new SpeedCurveOptions{ClipId=clips.SelectedValue is Guid g?g:Guid.Empty,Curve=new SpeedCurve{Points=[.. (ObservableCollection<SpeedPoint>)grid.ItemsSource]}};
            value.Curve.Validate();return value;
        }
    }
}
