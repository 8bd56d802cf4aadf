/*
 * Collects video files, probes each one and runs them as one batch transcode whose state is saved
 * to a JSON task file, so a batch can be paused and resumed. AddPathsAsync probes the picked files
 * and appends ready jobs to sources, which the grid displays. The start button either opens
 * ExportDialog for settings or reuses the options of a prepared batch. RunPreparedAsync then
 * builds per-file jobs in a new folder, saves the task and hands it to Transcoder. The running
 * token source is shared state: while it is set, the Command buttons and the grid are disabled and
 * pause cancels it.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace VideoWorkbench;

internal sealed class ProductTranscodeDialog:Window
{
    /// <summary>
    /// Bound as the grid's ItemsSource; once a batch is prepared it holds the batch's own job
    /// objects, so their status changes appear after Items.Refresh.
    /// </summary>
    private readonly ObservableCollection<TranscodeJob> sources=new();
    private readonly DataGrid files=new()
    {
        AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,
        SelectionMode=DataGridSelectionMode.Extended,GridLinesVisibility=DataGridGridLinesVisibility.Horizontal,
        RowHeaderWidth=0,RowHeight=38
    };
    private readonly TextBlock message=new()
    {
        Text="添加需要转码的视频，原文件会完整保留。",TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,12)
    };
    private readonly ProgressBar progress=new()
    {
        Foreground=ProductVisuals.Accent,Background=ProductVisuals.Brush("#DADFEF"),Height=5,Minimum=0,Maximum=100,Margin=new(0,12,0,0)
    };
    /// <summary>
    /// Filled by Command, so SetRunning can enable or disable these buttons together; pause is
    /// built separately and is not in this list.
    /// </summary>
    private readonly List<Button> commands=new();
    private readonly Button start;
    private readonly Button pause;
    /// <summary>
    /// Set only while an add or a transcode is in progress; Command clicks, pause and Closing all
    /// check it.
    /// </summary>
    private CancellationTokenSource? running;
    /// <summary>
    /// A null batch means the next start must ask for settings and build new jobs; taskPath stays
    /// empty until a batch is prepared or restored.
    /// </summary>
    private TranscodeBatch? batch;
    private string taskPath="";

    internal ProductTranscodeDialog()
    {
        Title="转码工具";Width=1000;Height=720;MinWidth=680;MinHeight=480;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;
        Background=ProductVisuals.Background;Foreground=ProductVisuals.Text;
        FontFamily=new("Microsoft YaHei UI");FontSize=13;
        Resources.MergedDictionaries.Add(new()
        {Source=new Uri("EditorTheme.xaml",UriKind.Relative)});

        var root=new DockPanel();
        Content=new Border{Padding=new(28),Background=Background,Child=root};
        var top=new StackPanel();
        top.Children.Add(new FeatureHeader("转码工具","直接添加视频，一键转码或自定义画质。每条素材独立输出为 MP4，保留原片与已有编辑项目。"));
        start=Command("设置并转码",ConfigureAndRunAsync);
        var commandRow=new WrapPanel{Margin=new(0,20,0,0)};
        commandRow.Children.Add(Command("添加视频",async()=>
        {
            OpenFileDialog picker=new()
            {
                Title="添加需要转码的视频",
                Multiselect=true,
                Filter="视频文件|*.mp4;*.mov;*.mkv;*.avi;*.webm;*.m4v;*.ts;*.mts;*.wmv;*.flv|所有文件|*.*"
            };
            if(picker.ShowDialog(this)==true)await AddPathsAsync(picker.FileNames);
        }));
        commandRow.Children.Add(Command("移除选中",()=>
        {
            foreach (var item in files.SelectedItems.Cast<TranscodeJob>().ToArray())
                sources.Remove(item);
            // Removing files drops any prepared batch, so the next start builds new jobs and a new
            // output folder instead of continuing the old task.
            batch=null;taskPath="";start.Content="设置并转码";
            return Task.CompletedTask;
        }));
        commandRow.Children.Add(Command("恢复转码任务",async()=>
        {
            OpenFileDialog picker=new(){Title="打开转码任务",Filter="转码任务|*.json"};
            if(picker.ShowDialog(this)!=true)return;
            var restored=await TranscodeBatch.LoadAsync(picker.FileName,default);
            // Only plain per-file transcodes are accepted; a variant batch, or any job with
            // composition, segments or clips, is rejected with an IOException that Command shows
            // as the message.
            if(restored.VariantBatch||restored.Jobs.Any(job=>job.Composition!=null||job.Segments!=null||job.Clips!=null))
                throw new IOException("这里仅恢复独立视频转码，请在原编辑工作区继续合成任务。");
            sources.Clear();foreach(var job in restored.Jobs)sources.Add(job);
            // Keeping the restored batch and its path makes the next start skip the settings
            // dialog and continue with batch.Options.
            batch=restored;taskPath=picker.FileName;
            start.Content="继续转码";message.Text="任务已载入，点击继续转码。已通过校验的成品会直接复用。";
        }));
        top.Children.Add(commandRow);
        top.Children.Add(message);
        DockPanel.SetDock(top,Dock.Top);root.Children.Add(top);

        var footer=new StackPanel();
        footer.Children.Add(progress);
        var footerActions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new(0,16,0,0)};
        footerActions.Children.Add(Command("成品文件夹",()=>
        {
            // The folder opened is the directory that holds the task JSON, which is the batch
            // output folder.
            if(taskPath.Length==0)throw new IOException("开始转码后即可打开本批次成品目录。");
            Process.Start(new ProcessStartInfo(Path.GetDirectoryName(taskPath)!)
            {UseShellExecute=true});
            return Task.CompletedTask;
        }));
        pause=new(){Content="暂停",IsEnabled=false,Padding=new(18,9,18,9),Margin=new(0,0,8,0)};
        // Pause only cancels the token; the running operation does the saving and resets the state
        // itself.
        pause.Click+=(_,_)=>running?.Cancel();
        footerActions.Children.Add(pause);
        start.Background=ProductVisuals.Accent;start.Foreground=Brushes.White;
        footerActions.Children.Add(start);
        footer.Children.Add(footerActions);
        DockPanel.SetDock(footer,Dock.Bottom);
        root.Children.Add(footer);

        files.ItemsSource=sources;
        // Each tuple holds the header, the binding path on the job and the star width, so the
        // status column gets half the width of each of the other three.
        foreach(var (heading,figurePath,width) in new[]{
        ("视频","File",2.0),("原片参数","Original",2.0),("状态","Status",1.0),("详情","Error",2.0)})
            files.Columns.Add(new DataGridTextColumn{Header=heading,Binding=new Binding(figurePath),
            Width=new(width,DataGridLengthUnitType.Star)});
        root.Children.Add(new Border{CornerRadius=new(14),Padding=new(12),Background=ProductVisuals.Brush("#F3F4FA"),Child=files});

        Closing+=(_,args)=>
        {
            // While something runs, closing is refused and the run is cancelled instead; after its
            // cancel path saves the task and clears running, a later close goes through.
            if(running==null)return;
            args.Cancel=true;running.Cancel();message.Text="正在暂停并保存任务，请稍后再关闭。";
        };
        SourceInitialized+=(_,_)=>EditorWindowChrome.Apply(this);
    }

    private Button Command(string heading,Func<Task> action)
    {
        Button button=new(){Content=heading,Padding=new(18,9,18,9),Margin=new(0,0,8,0)};
        System.Windows.Automation.AutomationProperties.SetName(button,heading);
        commands.Add(button);
        button.Click+=async(_,_)=>
        {
            // Clicks are ignored while running, as a second guard besides the disabled buttons.
            if(running!=null)return;
            // Cancellation shows the paused text and any other exception becomes the message
            // through StudioUserText.Reason, so actions can throw to report errors.
            try{await action();}
            catch(OperationCanceledException){message.Text="已暂停。已完成成品保留，可继续本批任务。";}
            catch(Exception exception){message.Text="未完成："+StudioUserText.Reason(exception);}
        };
        return button;
    }

    internal async Task AddPathsAsync(IEnumerable<string> paths)
    {
        // Paths are made absolute, de-duplicated case-insensitively among themselves and filtered
        // against listed sources, so re-adding a listed file does nothing.
        var incoming=paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase)
        .Where(path=>sources.All(job=>!string.Equals(job.Source,path,StringComparison.OrdinalIgnoreCase)))
        .ToArray();
        // The limit counts new and listed files together: with 450 listed, picking 60 new throws
        // before any probe.
        if(incoming.Length+sources.Count>500)throw new IOException("每批最多添加 500 个视频。");
        if(incoming.Length==0)return;
        using CancellationTokenSource cancellation=new();SetRunning(cancellation);
        // Cancelling the progress notice cancels the same token that the probes use.
        using var notice=OperationProgressSession.Start(this,"读取转码素材",cancellation.Cancel);
        try
        {
            // Probed jobs wait in additions and are appended only after the loop, so a failed or
            // cancelled probe adds none of this pick.
            List<TranscodeJob> additions=new();Transcoder engine=new();
            foreach(var path in incoming)
            {
                message.Text="正在读取："+Path.GetFileName(path);
                notice.Report(message.Text,null,additions.Count,incoming.Length);
                var info=await engine.ProbeAsync(path,cancellation.Token);
                if(info.Kind!=MediaKind.Video)throw new IOException("请选择视频文件："+Path.GetFileName(path));
                additions.Add(new()
                {
                    Source=path,Info=info,Status="已就绪"
                });
            }
            foreach(var job in additions)sources.Add(job);
            // Adding files drops a prepared batch in the same way that removing them does.
            if(additions.Count>0){batch=null;taskPath="";start.Content="设置并转码";}
            message.Text=$"已添加 {sources.Count} 个视频，点击设置并转码核对输出参数。";
            notice.Report("素材信息已读取",null,additions.Count,incoming.Length);
            notice.Complete(message.Text);
        }
        catch(OperationCanceledException)
        {
            notice.Paused("已暂停读取，原先添加的视频保留，本次未完整读取的素材尚未加入。");throw;
        }
        catch(Exception exception){notice.Fail(exception);throw;}
        finally{SetRunning(null);}
    }

    private async Task ConfigureAndRunAsync()
    {
        if(sources.Count==0)
        {
            message.Text="请先添加需要转码的视频。";return;
        }
        if(batch==null)
        {
            // On a first run the settings come from ExportDialog over the current sources; closing
            // it without confirming starts nothing.
            ExportDialog dialog=new(sources,new(),false,null,true,true){Owner=this};
            if(dialog.ShowDialog()!=true)return;
            await RunPreparedAsync(dialog.Options);
        }
        else await RunPreparedAsync(batch.Options);
    }

    internal async Task RunPreparedAsync(TranscodeOptions options)
    {
        // Validation runs first, so bad options throw before any folder is created.
        options.Validate();
        if(sources.Count==0)throw new IOException("请先添加视频。");
        if(batch==null)
        {
            // The folder name joins the local time with the first 8 hex digits of a new GUID, so
            // two batches started in the same second still get separate folders.
            string folder=Path.Combine(options.Output,"转码_"+DateTime.Now.ToString("yyyyMMdd_HHmmss")+"_"+
            Guid.NewGuid().ToString("N")[..8]);
            // Outputs are numbered by list position: a third source named clip.mov becomes
            // 003_clip.mp4, so equal base names from different folders do not collide.
            var jobs=sources.Select((source,index)=>new TranscodeJob
            {
                Source=source.Source,
                Info=source.Info,
                Plan=TranscodePlan.Create(source.Info,options),
                Output=Path.Combine(folder,$"{index+1:000}_{Path.GetFileNameWithoutExtension(source.Source)}.mp4"),
                Status="待转码"
            }).ToList();
            Directory.CreateDirectory(folder);
            taskPath=Path.Combine(folder,"转码任务.json");
            // The batch keeps a clone of the options with Output set to the batch folder, so the
            // saved task resumes into that same folder.
            batch=new TranscodeBatch{Options=options.Clone(),Jobs=jobs};
            batch.Options.Output=folder;
            // The grid now shows the batch's jobs, which carry Plan and Output.
            sources.Clear();
            foreach(var job in jobs)sources.Add(job);
        }
        using CancellationTokenSource cancellation=new();
        SetRunning(cancellation);
        using var notice=OperationProgressSession.Start(this,"批量转码",cancellation.Cancel);
        using UiLatestProgress<Update> updates=new(update=>
        {
            // Refreshes the grid so that status changes on the jobs become visible, and passes
            // progress to the notice as a 0 to 1 fraction.
            progress.Value=update.Value;message.Text=update.File+" · "+update.Stage;
            files.Items.Refresh();
            notice.Report(message.Text,Math.Clamp(update.Value/100,0,1),
            batch!.Jobs.Count(job=>job.Status=="已完成"),batch.Jobs.Count);
        });
        try
        {
            notice.Report("正在保存转码任务",null,null,null);
            // The task is saved before any transcoding, so it can be restored even if the first
            // job fails.
            await JsonStore.SaveAsync(taskPath,batch);
            // Overall percent counts each finished job in full plus the current job's value as a
            // fraction: with 4 jobs, 1 finished and the current one at 0.5, the result is
            // 100*(1+0.5)/4 = 37.5; a job already finished adds 0, since it is already counted.
            await new Transcoder().RunBatchAsync(batch,taskPath,
            (job,value)=>updates.Report(new(job.File,job.Status,
            100d*(batch.Jobs.Count(item=>item.Status=="已完成")+
            (job.Status=="已完成"?0:value))/batch.Jobs.Count)),cancellation.Token);
            // Pushes the last pending update before the results are checked.
            updates.Flush();
            // A cancellation that the batch run did not throw is turned into the pause path here.
            cancellation.Token.ThrowIfCancellationRequested();
            // Any job not in the 已完成 status counts as unfinished; the first one's Error text
            // supplies the detail shown.
            var failed=batch.Jobs.Where(job=>job.Status!="已完成").ToArray();
            if(failed.Length>0)
                throw new IOException($"本批仍有 {failed.Length} 个视频未完成。已完成成品和任务保留，请检查列表中的详情后继续。"+
                "\n"+StudioUserText.Reason(new IOException(failed[0].Error)));
            message.Text=$"本批完成 {batch.Jobs.Count(job=>job.Status=="已完成")}/{batch.Jobs.Count} 个视频。"+
            "成品和转码任务已保存，可打开成品文件夹。";
            notice.Complete(message.Text);
        }
        catch(OperationCanceledException)
        {
            // Pending updates are dropped so that a late report cannot overwrite the pause text.
            updates.Clear();
            // The task is saved again on pause so that job statuses survive; if this save fails,
            // that failure is reported and rethrown instead.
            try{await JsonStore.SaveAsync(taskPath,batch);notice.Paused("已暂停，转码任务和通过校验的成品已保留，可继续本批任务。");}
            catch(Exception saveFailure){notice.Fail(new IOException("转码已暂停，但任务未能保存，请检查成品目录。",saveFailure));throw;}
            throw;
        }
        catch(Exception exception){updates.Clear();notice.Fail(exception);throw;}
        finally
        {
            updates.Clear();
            files.Items.Refresh();
            // Start always switches to continue, because batch stays set whatever the outcome.
            start.Content="继续转码";SetRunning(null);
        }
    }

    /// <summary>
    /// A null value enables the commands and the grid; a set value enables only pause.
    /// </summary>
    private void SetRunning(CancellationTokenSource? value)
    {
        running=value;
        foreach(var command in commands)command.IsEnabled=value==null;
        pause.IsEnabled=value!=null;files.IsEnabled=value==null;
    }

    private sealed record Update(string File,string Stage,double Value);
}
