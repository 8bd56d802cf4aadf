/*
 * A WPF dialog that records a chosen display, with optional system sound and microphone, and hands
 * the saved file back to its owner. Choices are restored from ScreenRecordingOptions when the
 * window loads and saved again before each start. The single completion task keeps start and stop
 * from overlapping: stop requests only launch StopAsync while completion has finished, and
 * otherwise just raise a flag that StartAsync checks. A half-second timer, a global hotkey and
 * window closing all lead to the same stop path, and Refresh sets which controls are enabled from
 * the session, the init flag and the last saved path.
 */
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
	/// <summary>
	/// Non-null only between a successful capture start and the end of StopAsync.
	/// </summary>
	private ScreenRecordingSession? session;
	/// <summary>
	/// closing marks that a window close has begun, allowClose lets the next Closing pass, and
	/// initialized holds the controls disabled until the saved options have been applied.
	/// </summary>
	private bool closing, allowClose, initialized;
	/// <summary>
	/// Path of the last saved recording; empty means nothing is ready to play or add.
	/// </summary>
	private string completed = "";
	/// <summary>
	/// Whichever start or stop operation ran last.
	/// </summary>
	private Task completion = Task.CompletedTask;
	private OperationProgressSession? recordingProgress;
	private bool recordingStopRequested;
	private int reportedSecond = -1;
	internal string? RecordingPath { get; private set; } = "";
	internal Task Completion => completion;
	/// <summary>
	/// True while capturing, or while a start or stop is still pending.
	/// </summary>
	internal bool OperationRunning => session is not null || !completion.IsCompleted;

	/// <summary>
	/// A pause request stops and saves, because recordings cannot be resumed.
	/// </summary>
	internal void RequestPause() => RequestRecordingStop();

	internal ScreenRecordingDialog() : base("屏幕录制", "录制所选显示器的画面，可同时录下电脑声音和麦克风。开始前有 3 秒倒计时，录制时窗口最小化，按 Ctrl＋Shift＋F9 或“停止并保存”结束，最长 30 分钟。保存后可加入素材库和时间轴。")
	{
		displays = new ComboBox { ItemsSource = Forms.Screen.AllScreens.Select((screen, index) => new DisplayChoice(screen.DeviceName, $"显示器 {index + 1}{(screen.Primary ? "（主屏）" : "")} · {screen.Bounds.Width}×{screen.Bounds.Height}")).ToArray(), SelectedIndex = 0 };
		sound = new ComboBox { ItemsSource = new[] { "不录声音", "电脑声音", "麦克风", "电脑声音和麦克风" }, SelectedIndex = 1 };
		microphones = new ComboBox();
		// Without a usable audio device the list stays empty; recording without a microphone still works.
		try { microphones.ItemsSource = MicrophoneSession.Devices(); microphones.SelectedIndex = 0; }
		catch (Exception error) { Message.Text = "没有读取到麦克风：" + StudioUserText.Reason(error); }
		rate = new ComboBox { ItemsSource = new[] { 15, 24, 30, 60 }, SelectedItem = 30 };
		size = new ComboBox { ItemsSource = new[] { "长边 1280（文件较小）", "长边 1920（清晰）", "显示器原始大小" }, SelectedIndex = 1 };
		output = new TextBox { IsReadOnly = true };
		Field(Body, "录制哪个显示器", displays);
		Field(Body, "录制声音", sound);
		Field(Body, "麦克风", microphones);
		Field(Body, "帧率", rate);
		Field(Body, "画面大小", size);
		Field(Body, "保存位置", output);
		Body.Children.Add(Buttons(Button("选择保存位置", () =>
		{
			var picker = new OpenFolderDialog { Title = "选择屏幕录制保存位置" };
			if (picker.ShowDialog(DialogOwner) == true) output.Text = picker.FolderName;
			return Task.CompletedTask;
		})));
		timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		timer.Tick += (_, _) =>
		{
			if (session is null) return;
			// Capture that ends by itself (the 30-minute limit or a lost display) is saved like a stop.
			if (session.Ended) { RequestRecordingStop(); return; }
			// The tick runs every 500 ms but the text changes only when the whole second changes,
			// e.g. 4.2 s and 4.7 s both give 4; 75 s shows as 00:01:15.
			var second = (int)session.Seconds;
			if (second == reportedSecond) return;
			reportedSecond = second;
			Message.Text = $"正在录制 {TimeSpan.FromSeconds(second):hh\\:mm\\:ss}，按 Ctrl＋Shift＋F9 停止并保存";
			recordingProgress?.Report(Message.Text);
		};
		start = Command("开始录制", async () =>
		{
			// Ignores clicks while a start or stop is still in progress.
			if (!completion.IsCompleted) return;
			await Read().SaveAsync();
			completion = StartAsync();
			await completion;
		}, true);
		stop = Command("停止并保存", () => { RequestRecordingStop(); return Task.CompletedTask; });
		Command("播放检查", () =>
		{
			// Opens the file with its default shell application.
			if (completed.Length == 0 || !File.Exists(completed)) throw new IOException("还没有保存好的录制。");
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(completed) { UseShellExecute = true });
			return Task.CompletedTask;
		});
		apply = Command("加入素材和时间轴", () =>
		{
			// The dialog returns a path only when capture is idle and a file was saved.
			if (session is not null || completed.Length == 0) throw new IOException("请先完成一次录制。");
			RecordingPath = completed;
			allowClose = true;
			// allowClose is set first so the Closing handler lets this close pass.
			DialogResult = true;
			return Task.CompletedTask;
		});
		Loaded += async (_, _) =>
		{
			if (initialized) return;
			try
			{
				var saved = await ScreenRecordingOptions.LoadAsync();
				displays.SelectedItem = displays.Items.Cast<DisplayChoice>().FirstOrDefault(item => item.Id == saved.Display) ?? displays.SelectedItem;
				// Stored names map to list positions; an unknown name gives IndexOf -1, which
				// clamps to 0, "none".
				sound.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { "none", "system", "microphone", "both" }, saved.Sound));
				microphones.SelectedItem = microphones.Items.Cast<MicrophoneChoice>().FirstOrDefault(item => item.Id == saved.Microphone) ?? microphones.SelectedItem;
				rate.SelectedItem = saved.FrameRate;
				// A LongEdge of 0 selects the original display size; unknown values fall back to
				// 1280.
				size.SelectedIndex = Math.Max(0, Array.IndexOf(new[] { 1280, 1920, 0 }, saved.LongEdge));
				output.Text = saved.OutputFolder;
			}
			catch (Exception error) { Message.Text = StudioUserText.Reason(error); output.Text = new ScreenRecordingOptions().OutputFolder; }
			finally { initialized = true; Refresh(); }
		};
		// Ctrl+Shift+F9 stops from anywhere while the window is minimized (MOD_CONTROL | MOD_SHIFT,
		// VK_F9); the id 907 is the one Hotkey answers.
		SourceInitialized += (_, _) =>
		{
			var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
			System.Windows.Interop.HwndSource.FromHwnd(handle)?.AddHook(Hotkey);
			if (!RegisterHotKey(handle, 907, 0x0002 | 0x0004, 0x78)) Message.Text = "快捷键 Ctrl＋Shift＋F9 已被其他程序占用，请用“停止并保存”结束录制。";
		};
		Closed += (_, _) => { UnregisterHotKey(new System.Windows.Interop.WindowInteropHelper(this).Handle, 907); timer.Stop(); };
		// A close during a recording first stops and saves it, then closes; the saved file stays in
		// the output folder.
		Closing += async (_, e) =>
		{
			if (allowClose) return;
			// When idle the close goes ahead, and closing is set so a countdown still running
			// stops.
			if (session is null && completion.IsCompleted) { closing = true; return; }
			e.Cancel = true;
			// A second close during the save is cancelled and adds nothing.
			if (closing) return;
			closing = true;
			RequestRecordingStop();
			// Loops because the task can be replaced while awaited, e.g. a StopAsync started after
			// StartAsync ends; errors are shown and waiting goes on until nothing is pending.
			while (!completion.IsCompleted)
			{
				try { await completion; }
				catch (Exception error) { Message.Text = StudioUserText.Reason(error); }
			}
			allowClose = true;
			// Runs Closing again, and this time allowClose lets it pass.
			Close();
		};
		Refresh();
	}

	private sealed record DisplayChoice(string Id, string Label)
	{
		public override string ToString() => Label;
	}

	[DllImport("user32.dll")] private static extern bool RegisterHotKey(IntPtr window, int id, uint modifiers, uint key);
	[DllImport("user32.dll")] private static extern bool UnregisterHotKey(IntPtr window, int id);

	private IntPtr Hotkey(IntPtr handle, int message, IntPtr parameter, IntPtr data, ref bool handled)
	{
		// Only the WM_HOTKEY message with this dialog's id counts; the press is ignored during the
		// countdown or while a save is running.
		if (message == 0x0312 && parameter.ToInt32() == 907)
		{
			handled = true;
			if (session is not null && completion.IsCompleted) completion = StopAsync();
		}
		return IntPtr.Zero;
	}

	/// <summary>
	/// The inverse of the Loaded mapping; a missing selection gives index 0 or 30 fps.
	/// </summary>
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
		// During StartAsync the flag alone is set, and StartAsync acts on it after the countdown
		// or once capture has started.
		if (session is not null && completion.IsCompleted) completion = StopAsync();
	}

	private async Task StartAsync()
	{
		if (session is not null) return;
		var options = Read();
		options.Validate();
		start.IsEnabled = Body.IsEnabled = false;
		recordingStopRequested = false;
		// The progress window's cancel button goes through the same stop request.
		recordingProgress = OperationProgressSession.Start(DialogOwner, "屏幕录制", RequestRecordingStop);
		recordingProgress.SetCancelLabel("停止并保存");
		try
		{
			for (var second = 3; second > 0; second--)
			{
				Message.Text = $"{second} 秒后开始录制所选显示器";
				recordingProgress.Report(Message.Text);
				await Task.Delay(1000);
				// Checked after each one-second wait, so a stop during the countdown ends before
				// any capture starts.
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
			// Clears the previous result only once the new capture has actually started.
			completed = "";
			reportedSecond = -1;
			if (closing || recordingStopRequested)
			{
				// Awaited inline, since completion still refers to this task and
				// RequestRecordingStop could not start a stop.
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
			// Rethrown so whoever awaits completion sees the failure.
			throw;
		}
		finally { Refresh(); }
	}

	private async Task StopAsync()
	{
		if (session is null) return;
		// Keeps a local reference because session is cleared in finally.
		var current = session;
		timer.Stop();
		stop.IsEnabled = false;
		WindowState = WindowState.Normal;
		Message.Text = "正在保存录制内容，请稍候。";
		recordingProgress?.Report("正在停止采集、合并声音并校验录制成品");
		try
		{
			// completed stays empty if saving fails, so the add button stays off.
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
