using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Forms = System.Windows.Forms;
using Microsoft.Win32;
using Wpf = System.Windows.Controls;
using WinInput = System.Windows.Input;
using WinShell = System.Windows.Shell;

namespace VideoWorkbench;

internal sealed class ScreenRecordingDialog : StudioDialog
{
	private readonly ComboBox displays;
	private readonly ComboBox sound;
	private readonly ComboBox microphones;
	private readonly ComboBox rate;
	private readonly ComboBox size;
	private readonly TextBox output;
	private readonly System.Windows.Threading.DispatcherTimer timer;
	private readonly Button start;
	private readonly Button stop;
	private readonly Button apply;
	private ScreenRecordingSession? session;
	private bool closing, allowClose, initialized;
	private string completed = "";
	private Task completion = Task.CompletedTask;
	private OperationProgressSession? recordingProgress;
	private bool recordingStopRequested;
	private int reportedSecond = -1;
	internal string? RecordingPath { get; private set; }
	internal Task Completion => completion;
	internal bool OperationRunning => session is not null || !completion.IsCompleted;

	internal void RequestPause() => RequestRecordingStop();

	private sealed record DisplayChoice(string Id, string Label)
	{
		public override string ToString() => Label;
	}

	[DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
	[DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);

	private IntPtr Hotkey(IntPtr handle, int message, IntPtr parameter, IntPtr data, ref bool handled)
	{
		// Message 0x0312 is WM_HOTKEY; 907 must match the id the hotkey is registered under. A
		// stop only starts when no other stop or start is still pending, so a repeated press does
		// nothing.
		if (message == 0x0312 && parameter.ToInt32() == 907)
		{
			handled = true;
			if (session is not null && completion.IsCompleted) completion = StopAsync();
		}
		return IntPtr.Zero;
	}

	private ScreenRecordingOptions Read() => new()
	{
		Display = (displays.SelectedItem as DisplayChoice)?.Id ?? "",
		Sound = new[] { "none", "system", "microphone", "both" }[Math.Max(0, sound.SelectedIndex)],
		Microphone = (microphones.SelectedItem as MicrophoneChoice)?.Id ?? "",
		FrameRate = (int)(rate.SelectedItem ?? 30),
		LongEdge = new[] { 1280, 1920, 0 }[Math.Max(0, size.SelectedIndex)],
		OutputFolder = output.Text
	};

	private void Refresh()
	{
		Body.IsEnabled = initialized && session is null;
		start.IsEnabled = initialized && session is null;
		stop.IsEnabled = session is not null;
		apply.IsEnabled = session is null && completed.Length > 0;
	}

	private void RequestRecordingStop()
	{
		recordingStopRequested = true;
		// The flag is set first so that a countdown or a start still in flight sees it and stops
		// on its own; completion is replaced only when idle, so an earlier StopAsync is never
		// lost.
		if (session is not null && completion.IsCompleted) completion = StopAsync();
	}

	private async Task StartAsync()
	{
		if (session is not null) return;
		var options = Read();
		options.Validate();
		start.IsEnabled = Body.IsEnabled = false;
		recordingStopRequested = false;
		recordingProgress = OperationProgressSession.Start(DialogOwner, "屏幕录制", RequestRecordingStop);
		recordingProgress.SetCancelLabel("停止并保存");
		try
		{
			for (var second = 3; second > 0; second--)
			{
				Message.Text = $"{second} 秒后开始录制所选显示器";
				recordingProgress.Report(Message.Text);
				// The stop flag is only checked after each one-second wait, so a stop during the
				// countdown takes effect within about a second.
				await Task.Delay(1000);
				if (closing || recordingStopRequested)
				{
					Message.Text = "录制已取消，尚未开始采集。";
					recordingProgress.Paused(Message.Text);
					recordingProgress.Dispose();
					recordingProgress = null;
					return;
				}
			}
			recordingProgress.Report("正在启动画面和声音采集");
			session = await ScreenRecordingSession.StartAsync(options);
			completed = "";
			reportedSecond = -1;
			// A stop or close that arrived while capture was starting finds session still null, so
			// it is handled here to avoid leaving a running session.
			if (closing || recordingStopRequested)
			{
				await StopAsync();
				return;
			}
			recordingProgress.Report("正在录制，按 Ctrl＋Shift＋F9 可停止并保存");
			timer.Start();
			WindowState = WindowState.Minimized;
		}
		catch (Exception exception)
		{
			recordingProgress?.Fail(exception);
			recordingProgress?.Dispose();
			recordingProgress = null;
			throw;
		}
		finally { Refresh(); }
	}

	private async Task StopAsync()
	{
		if (session is null) return;
		// The session is kept in a local because the finally block clears the field before or
		// after the await returns.
		var current = session;
		timer.Stop();
		stop.IsEnabled = false;
		WindowState = WindowState.Normal;
		Message.Text = "正在保存录制内容，请稍候。";
		recordingProgress?.Report("正在停止采集、合并声音并校验录制成品");
		try
		{
			completed = await current.StopAsync();
			Message.Text = "录制已保存，可播放检查或加入轨道。";
			recordingProgress?.Complete(Message.Text);
		}
		catch (Exception exception)
		{
			Message.Text = StudioUserText.Reason(exception);
			recordingProgress?.Fail(exception);
		}
		finally { recordingProgress?.Dispose(); recordingProgress = null; session = null; WindowState = WindowState.Normal; Refresh(); }
	}
}
