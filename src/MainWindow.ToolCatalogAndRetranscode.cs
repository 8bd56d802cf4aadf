/*
 * Builds the searchable tool catalog and the productivity tool buttons, re-transcodes the
 * composition's video sources, swaps the preview between forward and reversed proxies, and opens
 * review notes and screen recording. Catalog buttons re-raise the Click of each guided tool's own
 * button, so tool actions stay wired in one place. Re-transcoding edits a cloned composition and
 * saves a project file before and after the work in a timestamped folder. The result is built only
 * after every job reports done and each output is long enough for its clips. reversePreviewRange
 * is kept in step with the media source, so SourcePosition and SetSourcePosition convert between
 * player time and source time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    private void ShowProductEditor()
    {
        // Both panels must exist. If either is missing, nothing changes, including the sound
        // pack's visibility.
        if (productHome is null || productEditor is null) return;
        productHome.Visibility=Visibility.Collapsed;
        productEditor.Visibility=Visibility.Visible;
        if (productSoundPack is not null) productSoundPack.Visibility=Visibility.Collapsed;
    }
    /// <summary>
    /// The help dialog is modal. Once it closes, SelectedAction decides which follow-up opens, and
    /// any other value opens nothing.
    /// </summary>
    private async Task ShowProductHelpAsync()
    {
        var dialog=new ProductHelpDialog{Owner=this};
        dialog.ShowDialog();
        if(dialog.SelectedAction==ProductHelpAction.Settings) await OpenTornerexSettingsAsync();
        else if(dialog.SelectedAction==ProductHelpAction.Tasks) await OpenTasksAsync();
    }

    /// <summary>
    /// The symbol string is path markup drawn with the tool pen to make the icon.
    /// RegisterEditorTool wires the action, and the button is kept under its name in
    /// productivityTools.
    /// </summary>
    private void AddProductivityTool(Panel parent,string name,string symbol,Func<Task> action)
    {
        var button=new Button{Style=(Style)Resources["ToolThumbnailButton"],Content=name,Width=60,Height=60,Margin=new Thickness(0,0,6,6),
            Tag=CreateIosToolIcon(c=>c.DrawGeometry(null,ToolIconPen(),Geometry.Parse(symbol)))};
        AutomationProperties.SetName(button,name);
        RegisterEditorTool(button,action);
        productivityTools.Add(name,button);parent.Children.Add(button);
    }
    /// <summary>
    /// Buttons appear in each panel in call order, so the project panel gets batch creation,
    /// chapter navigation and then review notes.
    /// </summary>
    private void AddProductivityTools(Panel project,Panel enhancement,Panel captions)
    {
        AddProductivityTool(project,"批量制作","M20,33 L87,33 L87,102 L20,102 Z M36,20 L108,20 L108,89 M36,52 L70,52 M36,68 L70,68 M36,84 L58,84",()=>OpenBatchCreationAsync());
        AddProductivityTool(project,"章节导航","M25,22 L105,22 L105,104 L25,104 Z M40,41 L89,41 M40,62 L89,62 M40,83 L65,83 M81,77 L94,85 L81,93 Z",OpenChapterNavigationAsync);
        AddProductivityTool(enhancement,"局部重做","M31,49 C39,20 91,21 101,52 M101,32 L101,52 L80,52 M98,79 C88,109 36,107 27,76 M27,96 L27,76 L49,76 M50,51 L80,51 L80,81 L50,81 Z",()=>OpenUtilityAsync("local-redo"));
        AddProductivityTool(enhancement,"口播精简","M25,35 L86,35 M25,55 L70,55 M25,75 L58,75 M78,68 L105,95 M105,68 L78,95",()=>OpenUtilityAsync("speechtrim"));
        AddProductivityTool(captions,"字幕动效","M25,38 L103,38 L103,89 L25,89 Z M40,57 L86,57 M40,73 L70,73 M64,28 L64,12 M55,20 L64,12 L73,20",()=>OpenUtilityAsync("caption-motion"));
        AddProductivityTool(project,"审片批注","M24,27 L104,27 L104,88 L67,88 L47,105 L47,88 L24,88 Z M40,45 L89,45 M40,62 L78,62",OpenReviewNotesAsync);
    }
    private FrameworkElement BuildProductToolCatalog()
    {
        // Tools already shown on the home screen, plus the re-transcode and help entries, are left
        // out of the catalog. Names are compared ordinally.
        var excluded=DisplayedHomeSpecs.Select(spec=>spec.Name).Concat(["重新转码","使用帮助"]).ToHashSet(StringComparer.Ordinal);
        // RequiresEdit values of true or null pass, and only false is dropped. Tools that share a
        // display name collapse to the first one.
        var searchable=guidedTools.Where(pair=>!excluded.Contains(pair.Key)&&((GuidedTool)pair.Value!).RequiresEdit!=false).DistinctBy(pair=>FeatureNames.Display(pair.Key)).ToArray();
        var root=new StackPanel{Margin=new Thickness(6,0,12,0)};
        var search=new TextBox{Height=40,MaxWidth=460,HorizontalAlignment=HorizontalAlignment.Left,Width=360,Padding=new Thickness(12,8,12,8),ToolTip="输入功能名称或用途，例如字幕、配音、裁剪"};
        AutomationProperties.SetName(search,"搜索全部工具");
        var searchRow=new Grid{HorizontalAlignment=HorizontalAlignment.Left};
        searchRow.Children.Add(search);
        // The hint shares the grid cell with the text box. It ignores hit tests so clicks reach
        // the box underneath.
        var placeholder=new TextBlock{Text="搜索工具，例如：字幕、配音、裁剪",Margin=new Thickness(13,0,0,0),VerticalAlignment=VerticalAlignment.Center,Foreground=ProductVisuals.Muted,IsHitTestVisible=false};
        searchRow.Children.Add(placeholder);
        root.Children.Add(searchRow);
        var count=new TextBlock{Foreground=ProductVisuals.Muted,Margin=new Thickness(0,12,0,12),FontSize=12};root.Children.Add(count);
        // Each group keeps its section so it can be hidden, its grid so columns can be reset, and
        // each button with its key so filtering can look the tool up.
        var groups=new List<(FrameworkElement Section,UniformGrid Grid,List<(Button Button,string Name)> Items)>();
        // Sections appear in this fixed order. The titles must match the strings
        // ProductToolCategory returns, or tools land in no section.
        foreach(var(title,description)in new[]{("剪辑与编排","组织镜头、调整节奏，细化每一段内容。"),("画面与人物","调整画面、构图与人物，预览后再应用。"),("声音与配音","处理人声、配音和音乐，保持听感清晰。"),("字幕与文字","识别、校对与编辑字幕，准确表达内容。"),("项目与发布","管理项目、检查成品，准备导出与发布。")})
        {
            var group=searchable.Where(pair=>ProductToolCategory(pair.Key)==title).ToArray();
            // A category with no tools gets no section at all.
            if(group.Length==0)continue;
            var header = new DockPanel {
                Margin = new Thickness(0, 20, 0, 20)
            };
            var copy = new StackPanel { Width = 175, Margin = new Thickness(0, 10, 28, 0) };
            copy.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, Foreground = ProductVisuals.Text });
            copy.Children.Add(new TextBlock { Text = description, TextWrapping = TextWrapping.Wrap, LineHeight = 22, FontSize = 12, Foreground = ProductVisuals.Muted, Margin = new Thickness(0, 10, 0, 0) });
            DockPanel.SetDock(copy, Dock.Left);
            header.Children.Add(copy);
            var toolGrid = new UniformGrid { Columns = 4 };
            header.Children.Add(toolGrid);
            var section = new Border { BorderBrush = (Brush)ProductVisuals.Brush("#D1D7E8"), BorderThickness = new Thickness(0, 1, 0, 0), Child = header };
            root.Children.Add(section);
            var items=new List<(Button,string)>();
            foreach(var(name,tool)in group)
            {
                // The icon comes from the original button's Tag when that is an ImageSource.
                // Otherwise a fallback icon is used.
                var content=new StackPanel{Orientation=Orientation.Horizontal};content.Children.Add(new Image{Source=tool.Original.Tag as ImageSource??ProductVisuals.Icon("contentextract"),Width=48,Height=48,Margin=new Thickness(0,0,12,0)});
                content.Children.Add(new TextBlock{Text=FeatureNames.Display(name),FontSize=13,VerticalAlignment=VerticalAlignment.Center,Foreground=ProductVisuals.Text});
                var button=new Button{Content=content,HorizontalContentAlignment=HorizontalAlignment.Left,Height=72,Margin=new Thickness(0,0,10,4),Padding=new Thickness(8),Background=Brushes.Transparent,BorderBrush=Brushes.Transparent,ToolTip=ToolSearchText(name)};
                // Clicking raises ClickEvent on the original tool button, so its handlers run
                // exactly as if that button had been pressed.
                AutomationProperties.SetName(button,"工具 · "+FeatureNames.Display(name));button.Click+=(_,_)=>tool.Original.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));toolGrid.Children.Add(button);
                items.Add((button,name));
            }
            groups.Add((section,toolGrid,items));
        }
        // The first refresh runs before layout, when ActualWidth is 0, so grids show one column
        // until the first SizeChanged.
        search.TextChanged+=(_,_)=>RefreshCatalog();
        root.SizeChanged+=(_,_)=>RefreshCatalog();
        RefreshCatalog();
        return root;

        void RefreshCatalog()
        {
            // Each column needs 128 px after a 28 px allowance. For example, a width of 540 gives
            // floor(512/128) = 4 columns, and anything under 156 is clamped to 1.
            var columns=Math.Max(1,(int)Math.Floor((root.ActualWidth-28)/128));
            placeholder.Visibility=string.IsNullOrEmpty(search.Text)?Visibility.Visible:Visibility.Collapsed;
            // The search splits on spaces. Every word must appear, ignoring case, in the tool's
            // search text, and an empty search shows every tool.
            var words=search.Text.Trim().Split(' ',StringSplitOptions.RemoveEmptyEntries);
            var visible=0;
            foreach(var(section,grid,items) in groups)
            {
                grid.Columns=columns;
                var shown=0;
                foreach(var(button,name) in items)
                {
                    var tool=guidedTools[name];
                    var matched=words.Length==0||words.All(word=>ToolSearchText(name).Contains(word,StringComparison.OrdinalIgnoreCase));
                    button.Visibility=matched?Visibility.Visible:Visibility.Collapsed;
                    // Enabled state only reflects EditUnlocked as of the last search or resize.
                    button.IsEnabled=EditUnlocked&&tool.RequiresEdit!=false;
                    // Hover opacity is sampled at refresh time, not tracked as the mouse moves.
                    button.Opacity=button.IsMouseOver?1:.76; shown+=matched?1:0;
                }
                visible+=shown;
                section.Visibility=shown==0?Visibility.Collapsed:Visibility.Visible;
            }
            count.Text=$"共 {visible} 项工具";
        }
    }
    private static string ProductToolCategory(string name)
    {
        // Keyword lists are checked in this order and the first match wins. A name matching both
        // caption and sound keywords goes to captions, and a name matching none falls to the
        // editing category.
        if(new[]{"字幕","文字","重点批注"}.Any(name.Contains))return"字幕与文字";
        if(new[]{"声音","人声","配音","音量","音乐","音调","录音","波形","口型","角色","语义"}.Any(name.Contains))return"声音与配音";
        if(new[]{"画面","人物","构图","水印","封面","动画","慢放","手机兼容"}.Any(name.Contains))return"画面与人物";
        if(new[]{"项目","工程","发布","账号","平台","存储","检查","预览","审片","章节","录制","包装","登记"}.Any(name.Contains))return"项目与发布";
        return"剪辑与编排";
    }
    private async Task OpenRetranscodeAsync()
    {
        if(!EditUnlocked) throw new ArgumentException("请先继续编辑，再重新转码。");
        ActivateComposition();
        composition.Validate(false);
        // A locked track holding video would be left unchanged, so the whole operation is refused.
        if(composition.Tracks.Any(t=>t.Locked&&t.Clips.Any(c=>c.Info.Kind==MediaKind.Video)))
            throw new ArgumentException("请先解锁需要转码的视频轨道。");
        // Each source path gets one job, matched case-insensitively, using the Info of the first
        // clip found.
        var sources=composition.Clips.Where(c=>c.Info.Kind==MediaKind.Video).DistinctBy(c=>c.Source,StringComparer.OrdinalIgnoreCase)
            .Select(c=>new TranscodeJob{Source=c.Source,Info=c.Info}).ToList();
        if(sources.Count==0) throw new ArgumentException("轨道中没有视频片段。图片和音频无需重新转码。");
        // A timestamp plus 8 hex characters of a new GUID keep folder names distinct even when two
        // runs start in the same second.
        var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"短剧剪辑助手","工作文件",
            $"转码_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid().ToString("N")[..8]}");
        var initial=ReadOptions();
        // The settings start from the current export options but force the source aspect ratio and
        // write into the new folder.
        var options=new TranscodeOptions{ShortSide=initial.ShortSide,FrameRate=initial.FrameRate,BitrateMbps=initial.BitrateMbps,AspectRatio="source",Output=folder};
        var dialog=new ExportDialog(sources,options,false){Owner=this};
        if(ShowStudioTool(dialog)!=true)return;
        // The snapshot is taken after the dialog is confirmed, and the selected track is captured
        // so it can be restored when the result is applied.
        var snapshot=composition.Clone();var selectedTrack=compositionSelectedTrack;
        var task=new TranscodeBatch{Options=dialog.Options,Jobs=sources};
        for(var index=0;index<sources.Count;index++)
        {
            // Outputs are numbered from 1 with three digits, so index 0 becomes 素材_001.mp4.
            sources[index].Plan=TranscodePlan.Create(sources[index].Info,task.Options);
            sources[index].Output=Path.Combine(folder,$"素材_{index + 1:000}.mp4");
        }
        // result is a separate copy that the work below rewrites. The live composition is not
        // touched here.
        var result=snapshot.Clone();
        await WorkAsync(async token=>{
            Directory.CreateDirectory(folder);
            await WriteCompositionProjectAsync(Path.Combine(folder,"转码前.vwbproject"));
            // Each source is probed again and compared with its stored Info. Any difference aborts
            // the run before transcoding starts.
            foreach(var job in sources)
                if(await new Transcoder().ProbeAsync(job.Source,token)!=job.Info)
                    throw new IOException($"素材检查未通过：文件发生变化，请重新导入“{job.File}”。本次未开始转码。");
            var path=Path.Combine(folder,"转码任务.json");
            // The task is saved as JSON and that path is handed to the runner.
            await JsonStore.SaveAsync(path,task,token);
            var engine=new Transcoder();
            await RunTranscodeWithUiAsync(task,path,"重新转码",token);
            // Any job not marked 已完成 aborts the run, leaving the tracks as they were and the
            // finished files in the folder.
            var failed=sources.FirstOrDefault(item=>item.Status!="已完成");
            if(failed is not null) throw new IOException($"重新转码未完成，原轨道保留：{failed.File} · {failed.Error}\n已完成工作文件保存在：{folder}");
            foreach(var job in sources)
            {
                var info=await engine.ProbeAsync(job.Output,token);
                // Every clip on every track with a matching source, compared case-insensitively,
                // is repointed. The with expression keeps its timing.
                foreach(var track in result.Tracks)for(var i=0;i<track.Clips.Count;i++)
                    if(string.Equals(track.Clips[i].Source,job.Source,StringComparison.OrdinalIgnoreCase))
                    {
                        // There is a 1 ms tolerance. A clip ending at 12.0 passes against an
                        // output of 11.9995 s (limit 12.0005), but against 11.998 s the limit is
                        // 11.999 and the run throws.
                        var old=track.Clips[i];if(old.End>info.Duration+.001)throw new IOException($"转码文件的时长不足以保留片段结尾，原轨道未修改。工作文件保存在：{folder}");
                        track.Clips[i]=old with{Source=info.Path,Info=info};
                    }
            }
            result.Validate(false);
            // The library list joins the existing imports with the clips' new Info and removes
            // duplicates by path. Originals and transcoded files have different paths, so both are
            // kept.
            var documentJobs=jobs.Where(j=>j.Info is not null).Select(j=>j.Info!)
                .Concat(result.Clips.Select(c=>c.Info))
                .DistinctBy(i=>i.Path,StringComparer.OrdinalIgnoreCase).ToList();
            var prepared=new CompositionDocument{Project=result,Library=documentJobs,AspectRatio=initial.AspectRatio,Cursor=editCursor};
            prepared.Validate();
            await JsonStore.SaveAsync(Path.Combine(folder,"转码后.vwbproject"),prepared,token);
        },"处理当前工程");
        await ApplyPreparedCompositionAsync(result,selectedTrack,"重新转码已完成 · 工作文件自动保存 · 可继续编辑或撤销");
    }

    /// <summary>
    /// In reverse preview the proxy plays the range backwards, so player time t maps to End − t.
    /// With End 20 and the player at 3 s, the source time is 17.
    /// </summary>
    private double SourcePosition=>reversePreviewRange==null?media.Position.TotalSeconds:reversePreviewRange.End-media.Position.TotalSeconds;
    /// <summary>
    /// This is the inverse mapping, clamped at zero. With End 20, source 17 seeks to 3, and source
    /// 25 would give −5 and seek to 0.
    /// </summary>
    private void SetSourcePosition(double sourceTime)
        =>media.Position=TimeSpan.FromSeconds(Math.Max(0,reversePreviewRange is null?sourceTime:reversePreviewRange.End-sourceTime));
    private async Task EnsureReverseModeAsync(TrackSegment segment)
    {
        // The range is set only for reversed segments, so forward mode is null. If it equals the
        // current range, nothing is rebuilt.
        var range=segment.Reversed?new ClipRange(segment.Start,segment.End,false,null,true):null;
        if(range==reversePreviewRange)return;
        // Cancelling the earlier preparation means only the newest request can swap the player
        // source.
        reversePreviewCancellation?.Cancel();reversePreviewCancellation?.Dispose();reversePreviewCancellation=new CancellationTokenSource();
        // The version and path are captured so the result can be dropped if the preview changed
        // during the awaits.
        var token=reversePreviewCancellation.Token;var sourcePath=previewPath;var version=trackPreviewVersion;
        try
        {
            media.Pause();previewPlaying=false;previewPendingPlay=false;
            previewMessage.Text=segment.Reversed?"正在准备倒放预览":"正在切换正向预览";previewMessage.Visibility=Visibility.Visible;
            string path;
            if(!segment.Reversed)
                path=await MediaAssets.ProxyAsync(segment.Info,previewQuality,proxyFolder,token);
            else{
                // The reversed proxy is capped at 360 only for 360 quality and at 720 otherwise.
                Directory.CreateDirectory(proxyFolder);var maximum=previewQuality==360?360:720;
                // The cache key hashes the source, stamp, start, end (round-trip invariant format)
                // and size cap, so the same segment and size reuse the file.
                var key=Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(
                    segment.Source+segment.Info.Stamp+"reverse"+segment.Start.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+":"+
                    segment.End.ToString("R",System.Globalization.CultureInfo.InvariantCulture)+":"+maximum)));
                path=Path.Combine(proxyFolder,key+".mp4");
                if(!File.Exists(path))
                {var factor=Math.Min(maximum,Math.Min(segment.Info.Width,segment.Info.Height));var width=Math.Max(2,(int)Math.Round((segment.Info.DisplayAspect>=1?factor*segment.Info.DisplayAspect:factor)/2)*2);
                    var height=Math.Max(2,(int)Math.Round(width/segment.Info.DisplayAspect/2)*2);
                    // The segment is exported with Frame cleared and audio unmuted, using a 30 fps
                    // plan. Progress callbacks are ignored.
                    await TrackExporter.ExportAsync(new TranscodeJob{Source=segment.Source,Info=segment.Info,
                        Segments=[segment with { Frame=null, Muted=false }],
                        Plan=new TranscodePlan(width,height,"30",2,0),Output=path},
                        (_,_)=>{},token,preview:true);}
            }
            token.ThrowIfCancellationRequested();
            // The result is discarded if a newer preview request arrived, the source changed, or
            // the app is logging out or exiting.
            if(version!=trackPreviewVersion||sourcePath!=previewPath||loggingOut||exiting)return;
            // The range is set before the new source loads, so position conversions already match
            // the reversed file.
            reversePreviewRange=range;previewReady=false;media.Close();media.Source=new(path);media.Pause();
            previewMessage.Visibility=Visibility.Collapsed;qualityButton.Content=segment.Reversed?$"倒放 · {(previewQuality==360?"360P":"720P")}":previewQuality==0?"原画":$"{previewQuality}P";
        }
        catch(OperationCanceledException){}
    }
    private Task OpenReviewNotesAsync()
    {
        ActivateComposition();if(composition.Duration<=0)throw new IOException("请先将素材加入轨道。");
        // Only one notes window exists. Reopening activates it, and Closed clears the field so the
        // next call creates a new one.
        if(reviewNotes is not null){reviewNotes.Activate();return Task.CompletedTask;}
        // The delegates let the window read the current composition and cursor each time it needs
        // them.
        reviewNotes=new ReviewNotesWindow(()=>composition,ApplyCompositionEdit,JumpToChapter,()=>editCursor){Owner=this};
        reviewNotes.Closed+=(_,_)=>reviewNotes=null;
        reviewNotes.Show();
        return Task.CompletedTask;
    }
    private async Task OpenScreenRecordingAsync()
    {
        if(!EditUnlocked)throw new IOException("请先等待当前操作结束。");
        var dialog=new ScreenRecordingDialog{Owner=this};
        ShowStudioTool(dialog);
        await dialog.Completion;
        // An empty path means nothing was recorded.
        if(dialog.RecordingPath.Length==0)return;
        await AddPathsAsync([dialog.RecordingPath]);
        // Single throws unless exactly one imported job has this source.
        var job=jobs.Single(item=>item.Source==dialog.RecordingPath);
        ActivateComposition();
        // The recording goes on the first unlocked video track with no clip overlapping the span
        // from the cursor to the cursor plus the recording's duration.
        var track=composition.Tracks.FirstOrDefault(item=>!item.AudioOnly&&!item.Locked&&item.Clips.All(
            clip=>clip.TimelineEnd<=editCursor||clip.At>=editCursor+job.Info.Duration));
        if(track is null)
        {
            // No new track is added once there are 32 tracks.
            if(composition.Tracks.Count>=32)throw new IOException("轨道已满，录制已保存在素材库，可稍后加入。");
            ApplyCompositionEdit(project=>project.Tracks.Add(new(){Name="屏幕录制"}));
            track=composition.Tracks.Last();
        }
        await AddToCompositionAsync([job],track.Id,editCursor);
        status.Text="录制已加入当前时间轴位置，可继续编辑或撤销。";
    }
    private HashSet<Guid> SelectedGroupClips
        =>composition is null?[]:SelectionGroups.Expand(composition,compositionSelection.Count>0?compositionSelection:compositionSelectedClip is {} clip?[clip]:[]);
    /// <summary>
    /// The group set is rebuilt on every call.
    /// </summary>
    private bool IsCompositionSelected(CompositionClip clip)=>SelectedGroupClips.Contains(clip.Id);
}
