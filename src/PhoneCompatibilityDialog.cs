/*
 * Prepares the listed videos one after another through PhoneCompatibility and collects the results
 * keyed by path. A per-run token source is linked to one cancelled when the dialog closes, so both
 * Pause and closing stop a run. While a run is in progress, operation is non-null and the start
 * button returns the existing Completion.
 */
namespace VideoWorkbench;

// Media preparation exposes explicit waiting and progress instead of freezing the workbench.
internal sealed class PhoneCompatibilityDialog:StudioDialog
{
	/// <summary>
	/// Keys ignore case, so two paths differing only in case share one entry.
	/// </summary>
	internal Dictionary<string,VideoInfo> Results{get;}=new(StringComparer.OrdinalIgnoreCase);
	internal Task Completion{get;private set;}=Task.CompletedTask;
	private CancellationTokenSource operation;
	private readonly CancellationTokenSource lifetime=new();

	internal PhoneCompatibilityDialog(VideoInfo[] sources):base("手机兼容","准备手机视频的画面方向、颜色和播放兼容性。需要时加入时间轴会自动准备，也可在这里提前处理；原文件保留，已完成内容可复用。较长素材需要等待，可以暂停后重新准备未完成内容。")
	{
		Body.Children.Add(Text($"已选择 {sources.Length} 个视频。无需准备的素材会直接复用。"));
		foreach(VideoInfo item in sources)Body.Children.Add(Text(Path.GetFileName(item.Path)+" · "+TimeSpan.FromSeconds(item.Duration).ToString(@"hh\:mm\:ss")));
		Command("暂停",()=>{operation?.Cancel();return Task.CompletedTask;});
		Command("关闭",()=>{Close();return Task.CompletedTask;});
		// Pressing start again during a run returns the current task instead of starting a second
		// one.
		Command("开始准备",()=>operation is null?Completion=PrepareAsync(sources):Completion,true);
		Closing+=(_,_)=>lifetime.Cancel();
	}

	private async Task PrepareAsync(VideoInfo[] sources)
	{
		// Linked to lifetime so closing cancels the run; it is disposed only after the inner
		// finally has cleared operation.
		CancellationTokenSource cancellation=CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
		try
		{
			operation=cancellation;
			Body.IsEnabled=false;
			using OperationProgressSession notice=OperationProgressSession.Start(DialogOwner,"准备手机兼容素材",cancellation.Cancel);
			using UiLatestProgress<string> updates=new(text=>{Message.Text=text;notice.Report(text,null,Results.Count,sources.Length);});
			try
			{
				foreach(VideoInfo source in sources)
				{
					notice.Report("准备素材："+Path.GetFileName(source.Path),null,Results.Count,sources.Length);
					Results[source.Path]=await PhoneCompatibility.PrepareAsync(source,updates.Report,cancellation.Token);
				}
				updates.Clear();
				Message.Text="准备完成，关闭后回到素材库继续编辑。";
				notice.Report(Message.Text,null,Results.Count,sources.Length);
				notice.Complete(Message.Text);
			}
			catch(OperationCanceledException)
			{updates.Clear();Message.Text="已暂停，已完成的内容保留。";notice.Paused(Message.Text);}
			catch(Exception error)
			{updates.Clear();Message.Text=StudioUserText.Reason(error);notice.Fail(error);}
			finally
			{updates.Clear();operation=null;Body.IsEnabled=true;}
		}
		finally{cancellation.Dispose();}
	}
}
