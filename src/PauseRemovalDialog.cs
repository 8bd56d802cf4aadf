/*
 * Dialog that finds long pauses on a chosen voice track, lists them for checking and preview, and
 * removes the ticked ones from the whole project. The list is kept in prepared, shown in the grid
 * and copied into the options on every Read, so saved options restore both the settings and the
 * last list. Each command runs through Begin and first calls RequireIdle.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
namespace VideoWorkbench;
/// <summary>
/// The preview player uses manual loading, so playback happens only through the explicit Play and
/// Stop calls in the commands.
/// </summary>
internal sealed class PauseRemovalDialog : UtilityDialog { readonly ComboBox tracks = new(),mode=new(){ItemsSource=new[]{"自然节奏","紧凑节奏"},SelectedIndex=0}; readonly DataGrid windows=StudioDialog.Table(250); readonly MediaElement preview=new(){Height=180,LoadedBehavior=MediaState.Manual,UnloadedBehavior=MediaState.Close,Stretch=Stretch.Uniform}; List<PauseWindow> prepared=new();
/// <summary>
/// Only unmuted tracks with an unmuted clip that carries audio are offered; the saved track is
/// reselected only if it is still offered, otherwise the first one, or none. Mode round-trips
/// through Retain: 0.18 is below 0.25 and restores index 1, while 0.3 restores index 0.
/// </summary>
internal PauseRemovalDialog(CompositionDocument document,string? folder=null):base("自动去停顿","检查人声轨道中的长停顿，保留适当的呼吸间隔。可以先查看、试听和修改建议，再同步缩短画面、声音与字幕；开头和结尾保持不变。未检测到合适停顿时会说明原因。","pauses",document,folder){var saved=LoadOptions(()=>new PauseOptions()); var audio=Document.Project.Tracks.Where(t=>!t.Muted&&t.Clips.Any(c=>!c.Muted&&c.Info.AudioTracks>0)).ToArray(); tracks.ItemsSource=audio; tracks.DisplayMemberPath="Name"; tracks.SelectedValuePath="Id"; tracks.SelectedValue=audio.Any(t=>t.Id==saved.TrackId)?saved.TrackId:audio.FirstOrDefault()?.Id; mode.SelectedIndex=saved.Retain<.25?1:0; var form=new UniformGrid{Columns=2}; StudioDialog.Field(form,"人声参考轨道",tracks); StudioDialog.Field(form,"剪辑节奏",mode); Body.Children.Add(form); windows.Columns.Add(new DataGridCheckBoxColumn{Header="去掉",Binding=new Binding("Selected"),Width=65}); StudioDialog.Column(windows,"开始（秒）","Start");StudioDialog.Column(windows,"结束（秒）","End");StudioDialog.Column(windows,"缩短（秒）","Seconds",true); prepared=saved.Windows; windows.ItemsSource=prepared; Body.Children.Add(windows); Body.Children.Add(preview);
// A new check replaces prepared and rebinds the grid, so earlier ticks are lost.
Command("检查停顿",()=>{RequireIdle();var options=Read();Begin(options,async token=>{prepared=await CreatorProduction.PausesAsync(Document.Project,options.TrackId,options.Retain,options.Minimum,Folder,Progress,token);options.Windows=prepared;windows.ItemsSource=prepared;Message.Text=prepared.Count>0?$"找到 {prepared.Count} 处停顿，预计缩短 {prepared.Sum(w=>w.Seconds):0.##} 秒。请试听并检查，勾选要去掉的位置。":"未找到适合删除的长停顿，当前项目无需调整。讲话不清楚时，可以换一条人声轨道检查。";});return Task.CompletedTask;},false);
Command("预览所选停顿",()=>{RequireIdle();var window=windows.SelectedItem as PauseWindow??throw new IOException("请先选择一个停顿。");Begin(Read(),async token=>{double start=Math.Max(0,window.Start-.8),finish=Math.Min(Document.Project.Duration,window.End+.8);var extract=ProjectSlices.Slice(Document.Project,start,finish);string path=Path.Combine(Folder,$"停顿试听_{CreatorProduction.Key(new{extract})}.mp4");if(!File.Exists(path))await CompositionRenderer.RenderAsync(extract,new(256,144,"30",2,0),path,(stage,_)=>Progress(stage),token);preview.Source=new Uri(path);preview.Play();});return Task.CompletedTask;},false);
Command("停止预览",()=>{preview.Stop();return Task.CompletedTask;},false);
// Committing cell and row edits first pushes pending checkbox changes into the PauseWindow items
// before Read captures them. The cursor is clamped because the shortened project can end before
// it.
Command("应用所选停顿",()=>{RequireIdle();windows.CommitEdit();windows.CommitEdit(DataGridEditingUnit.Row,true);var options=Read();Begin(options,token=>{token.ThrowIfCancellationRequested();var project=CreatorProduction.RemovePauses(Document.Project,options.Windows);Result=StudioStorage.Document(project,Document.AspectRatio,Math.Min(Document.Cursor,project.Duration),Document.Library);return Task.CompletedTask;});return Task.CompletedTask;},true);Closed+=(_,_)=>preview.Close();}
/// <summary>
/// With no track selected, TrackId falls back to Guid.Empty.
/// </summary>
private PauseOptions Read()=>new(){TrackId=tracks.SelectedValue is Guid id?id:Guid.Empty,Retain=mode.SelectedIndex==1?.18:.3,Minimum=mode.SelectedIndex==1?.5:.6,Windows=prepared};}
