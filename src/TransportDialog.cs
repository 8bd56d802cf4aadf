/*
 * Lets the user relink a composition's media files after they move, pack a project into one
 * archive and unpack one, all through a grid of rows built from the working document. Bind fills
 * rows from ProjectTransport.Files. The find and manual commands then fill in Replacement on those
 * rows, and the apply command turns them into a case-insensitive map for RelinkAsync. Each long
 * command hands Begin an anonymous object whose Mode and fields match TransportOptions. The
 * constructor reads a TransportOptions back to restore saved picks and to offer a resume command.
 */
using System.IO;
using System.IO.Compression;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class TransportDialog : UtilityDialog
{
 /// <summary>
 /// Points the base task at working rather than Document, so a project opened through the first
 /// command becomes the one that is packed or relinked.
 /// </summary>
 protected override CompositionDocument TaskDocument => working;
 private CompositionDocument working;
 private readonly List<RelinkRow>rows=new();
 private readonly System.Windows.Controls.DataGrid grid=StudioDialog.Table(290);
 internal TransportDialog(CompositionDocument document,string folder=null):base("项目打包与素材找回","把项目、素材、字幕和封面一起打包，复制到另一台电脑后打开。素材搬家后可选择新文件夹查找；有多个候选时需手动确认。找回前保留当前编辑，原文件不会被改动。",
  "transport",document,folder)
 {
  working=Document;StudioDialog.Column(grid,"原素材","Original",true,2);StudioDialog.Column(grid,"找回位置","Replacement",true,2);StudioDialog.Column(grid,"状态","State",true,1);
  Body.Children.Add(grid);Bind();
  // If reading or Validate throws, working and the grid keep the current project, because working
  // is only assigned afterwards.
  Command("选择项目文件",async()=>{RequireIdle();var f=new Microsoft.Win32.OpenFileDialog{Filter="视频项目|*.vwbproject"};if(f.ShowDialog(DialogOwner)==true){var opened=await StudioStorage.ReadAsync<CompositionDocument>(f.FileName,()=>throw new IOException("项目缺失。"));opened.Validate();working=opened;Bind();}});
  Command("选择新素材文件夹",()=>{RequireIdle();var picker=new Microsoft.Win32.OpenFolderDialog{Title="选择素材搬家后的文件夹"};
   if(picker.ShowDialog(DialogOwner)==true)Begin(new{Mode="find",Root=picker.FolderName},async token=>{await ProjectTransport.FindAsync(working,rows,picker.FolderName,Progress,token);grid.Items.Refresh();Message.Text="查找完成，请核对素材位置；无法唯一匹配时可手动选择。";});
   return Task.CompletedTask;
  });
  Command("手动找回所选",()=>{RequireIdle();if(grid.SelectedItem is not RelinkRow row)throw new IOException("请选择素材。");var f=new Microsoft.Win32.OpenFileDialog{Title="选择对应的原素材"};if(f.ShowDialog(DialogOwner)==true){row.Replacement=f.FileName;row.State="手动选择，应用时检查";grid.Items.Refresh();}return Task.CompletedTask;});
  // Bind leaves Replacement empty for files that do not exist, so any row that is still empty
  // blocks relinking until it is found or picked by hand.
  Command("应用找回结果",()=>{RequireIdle();if(rows.Any(r=>r.Replacement.Length==0))throw new IOException("还有素材未找回，请先完成查找。");var replacements=rows.ToDictionary(r=>r.Original,r=>r.Replacement);
   Begin(new{Mode="relink",Map=replacements},async token=>Result=await ProjectTransport.RelinkAsync(working,rows.ToDictionary(r=>r.Original,r=>r.Replacement,StringComparer.OrdinalIgnoreCase),true,token));
   return Task.CompletedTask;
  },true);
  Command("打包当前项目",()=>{RequireIdle();var f=new Microsoft.Win32.SaveFileDialog{Filter="完整项目包|*.vwbpack",FileName="视频项目.vwbpack"};
   if(f.ShowDialog(DialogOwner)==true)Begin(new{Mode="pack",Output=f.FileName},token=>ProjectTransport.PackAsync(working,f.FileName,Progress,token));
   return Task.CompletedTask;
  });
  Command("打开项目包",()=>{RequireIdle();var f=new Microsoft.Win32.OpenFileDialog{Filter="完整项目包|*.vwbpack"};if(f.ShowDialog(DialogOwner)!=true)return Task.CompletedTask;
   var destination=new Microsoft.Win32.OpenFolderDialog{Title="选择新的空文件夹存放素材"};
   if(destination.ShowDialog(DialogOwner)==true)Begin(new{Mode="unpack",Input=f.FileName,Destination=destination.FolderName},async token=>Result=await StudioStorage.ReadAsync<CompositionDocument>(await ProjectTransport.UnpackAsync(f.FileName,destination.FolderName,Progress,token),()=>throw new IOException("项目未打开。")));
   return Task.CompletedTask;
  });
  var previous=LoadOptions(()=>new TransportOptions());
  // Saved picks are matched by original path without regard to case, through the comparer
  // TransportOptions gives Map. A row whose file exists but has a saved pick still takes the saved
  // path.
  foreach(var row in rows)if(previous.Map.TryGetValue(row.Original,out var saved)){row.Replacement=saved;row.State="上次选择，应用时检查";}
  grid.Items.Refresh();
  // This command is offered only when a stored Mode is non-empty. An unrecognised Mode fails with
  // an error instead of running anything.
  if(previous.Mode.Length>0)Command("继续上次操作",()=>{RequireIdle();Begin(previous,async token=>{switch(previous.Mode){case "find":await ProjectTransport.FindAsync(working,rows,previous.Root,Progress,token);grid.Items.Refresh();break;case "pack":await ProjectTransport.PackAsync(working,previous.Output,Progress,token);break;case "unpack":Result=await StudioStorage.ReadAsync<CompositionDocument>(await ProjectTransport.UnpackAsync(previous.Input,previous.Destination,Progress,token),()=>throw new IOException("项目未打开。"));break;case "relink":Result=await ProjectTransport.RelinkAsync(working,previous.Map,true,token);break;default:throw new IOException("上次操作记录无效，请重新选择。");}});return Task.CompletedTask;});
 }
 /// <summary>
 /// The grid shares the row objects, but ItemsSource gets an array copy of the list. Edits to row
 /// fields show after Items.Refresh, while adding or removing rows needs Bind to run again.
 /// </summary>
 private void Bind()
 {rows.Clear();foreach(var file in ProjectTransport.Files(working))rows.Add(new RelinkRow{Original=file,Replacement=File.Exists(file)?file:"",State=File.Exists(file)?"可用":"需要找回"});grid.ItemsSource=rows.ToArray();}
}
internal sealed class TransportOptions
{
 public string Mode{get;set;}="";public string Root{get;set;}="";public string Output{get;set;}="";public string Input{get;set;}="";public string Destination{get;set;}="";
 public Dictionary<string,string>Map{get;set;}=new(StringComparer.OrdinalIgnoreCase);
}
