/*
 * Shows a MediaElement inside a rounded black border and tracks Playing itself, because the
 * element is driven manually. Stop increments a generation counter, and async calls compare it
 * after each await to drop work that a later Show or Stop has overtaken. A semaphore lets only one
 * toggle run at a time.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace VideoWorkbench;

internal sealed class MixPreviewPlayback : Border
{
	internal MediaElement Media { get; } = new() { Height = 260, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, ScrubbingEnabled = true, Stretch = Stretch.Uniform };
	internal bool Playing { get; private set; }
	internal event Action<Exception>? Failed;
	private int generation;
	private readonly SemaphoreSlim controls = new(1, 1);

	internal MixPreviewPlayback()
	{
		Background = Brushes.Black;
		CornerRadius = new(9);
		ClipToBounds = true;
		Child = Media;
		// Failures after Stop has cleared the source are not reported.
		Media.MediaFailed += (_, ex) => { Playing = false; if (Media.Source is not null) Failed?.Invoke(ex.ErrorException!); };
		// Playing is cleared only when the position is within 40 ms of the end.
		Media.MediaEnded += (_, _) => { if (Media.NaturalDuration.HasTimeSpan && Media.Position >= Media.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(40)) Playing = false; };
	}

	/// <summary>
	/// Stops the previous media first, then yields for a render pass, and plays only if nothing was
	/// cancelled or restarted meanwhile.
	/// </summary>
	internal async Task ShowAsync(string file, CancellationToken token)
	{
		if (!File.Exists(file)) throw new IOException("视频文件暂时找不到，请检查保存位置。");
		Stop();
		int version = generation;
		BringIntoView();
		await Dispatcher.Yield(DispatcherPriority.Render);
		token.ThrowIfCancellationRequested();
		if (version != generation) return;
		Media.Source = new(Path.GetFullPath(file));
		Media.Play();
		Playing = true;
	}

	internal async Task ToggleAsync(CancellationToken token)
	{
		int version = generation;
		Uri? requested = Media.Source;
		if (requested is null) throw new IOException("先预览方案或播放成品。");
		await controls.WaitAsync(token);
		try
		{
			Uri? source = Media.Source;
			if (source is null || version != generation || source != requested) return;
			if (Playing)
			{
				var wait = System.Diagnostics.Stopwatch.StartNew();
				while (Playing && version == generation && Media.Source == source && Media.Position.TotalSeconds < .12 && wait.ElapsedMilliseconds < 1200) await Task.Delay(20, token);
				if (version != generation || Media.Source != source || !Playing) return;
				Media.Pause();
				Playing = false;
			}
			else
			{
				// Toggling from the finished position rewinds to the start before playing.
				if (Media.NaturalDuration.HasTimeSpan && Media.Position >= Media.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(20)) Media.Position = TimeSpan.Zero;
				Media.Play();
				Playing = true;
			}
		}
		finally { controls.Release(); }
	}

	internal void Stop()
	{
		generation++; Media.Close(); Media.Source = null; Playing = false;
	}
}
