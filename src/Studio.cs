/*
 * Records microphone audio to WAV files and provides the dialog that drives a recording from the
 * choice of device to the timeline. MicrophoneSession writes WASAPI capture data into a raw file,
 * capped at 1800 seconds, with optional silence padding so the file keeps pace with the wall
 * clock. Stopping finalizes the raw file, converts it with ffmpeg to mono 48 kHz 16-bit PCM, and
 * probes the result before deleting the raw file. DirectRecordingDialog creates one session per
 * take. A 200 ms timer polls the session's Seconds and Level, and closing the window waits for the
 * stop-and-save to finish.
 */
namespace VideoWorkbench;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MediaBrush = System.Windows.Media.Brush;
using MediaBrushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using MediaGridLength = System.Windows.GridLength;

/// <summary>
/// ToString returns Name so the ComboBox shows the friendly name, while Id is what Start uses to
/// open the device.
/// </summary>
internal sealed record MicrophoneChoice(string Id, string Name)
{
    public override string ToString() => Name;
}

internal sealed class MicrophoneSession : IAsyncDisposable
{
    /// <summary>
    /// Zero-filled buffer that WriteSilenceTo writes in chunks of up to 65536 bytes.
    /// </summary>
    private static readonly byte[] Silence = new byte[65536];
    /// <summary>
    /// When true, gaps between the stopwatch and the audio written so far are filled with silence,
    /// so the file's duration follows elapsed time.
    /// </summary>
    private readonly bool preserveRealtime;
    private readonly Stopwatch captureClock = Stopwatch.StartNew();
    private readonly IWaveIn capture;
    private readonly IDisposable? device;
    private readonly WaveFileWriter writer;
    private readonly object sync = new();
    /// <summary>
    /// Completed by RecordingStopped once the writer is finalized; continuations run asynchronously
    /// so they do not execute inline on the capture callback thread.
    /// </summary>
    private readonly TaskCompletionSource stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly string raw;
    private readonly string output;
    private readonly int bytesPerSecond;
    private Exception? error;
    /// <summary>
    /// Total bytes written to the raw file; updated with Interlocked so Seconds can be read from
    /// the UI thread without taking the lock.
    /// </summary>
    private long bytes;
    private bool finished;
    private Task<string>? stopping;
    internal double Level { get; private set; }
    /// <summary>
    /// Example: 48 kHz stereo 32-bit float is 384000 bytes per second, so 768000 written bytes
    /// reads as 2.0 seconds.
    /// </summary>
    internal double Seconds => Interlocked.Read(ref bytes) / (double)bytesPerSecond;
    internal bool HasStopped => stopped.Task.IsCompleted;

    /// <summary>
    /// Copies the ID and friendly name of each active capture endpoint, disposing each device
    /// object afterwards.
    /// </summary>
    internal static MicrophoneChoice[] Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var result = new List<MicrophoneChoice>();
        foreach (var source in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (source) result.Add(new(source.ID, source.FriendlyName));
        return result.ToArray();
    }

    /// <summary>
    /// The device is handed to the session as its owner and disposed in FinishAsync; if
    /// construction fails, both the capture and the device are disposed here before rethrowing.
    /// </summary>
    internal static MicrophoneSession Start(string id, string folder)
    {
        using var enumerator = new MMDeviceEnumerator();
        var source = enumerator.GetDevice(id);
        IWaveIn? input = null;
        try {
            input = new WasapiCapture(source);
            return new(input, folder, source);
        } catch {
            input?.Dispose();
            source.Dispose();
            throw;
        }
    }

    internal MicrophoneSession(IWaveIn input, string folder, IDisposable? owner = null,
        bool preserveRealtime = false)
    {
        this.preserveRealtime = preserveRealtime;
        capture = input;
        device = owner;
        bytesPerSecond = input.WaveFormat.AverageBytesPerSecond;
        Directory.CreateDirectory(folder);
        // Local time plus six hex characters of a GUID keeps two takes started in the same second
        // apart; the raw and output files share the stamp.
        var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" +
            Guid.NewGuid().ToString("N")[..6];
        raw = Path.Combine(folder, "录音原件_" + stamp + ".wav");
        output = Path.Combine(folder, "我的录音_" + stamp + ".wav");
        writer = new(raw, input.WaveFormat);
        capture.DataAvailable += DataAvailable;
        capture.RecordingStopped += RecordingStopped;
        // If capture cannot start, finished is set so late callbacks are ignored, the writer is
        // closed, handlers are removed and the empty raw file is deleted.
        try { capture.StartRecording(); } catch {
            finished = true;
            writer.Dispose();
            capture.DataAvailable -= DataAvailable;
            capture.RecordingStopped -= RecordingStopped;
            File.Delete(raw);
            throw;
        }
    }

    private void DataAvailable(object? sender, WaveInEventArgs args)
    {
        try {
            lock (sync) {
                if (finished) return;
                // capturedUntil estimates the clock time at which this buffer began. Example:
                // clock 10.5 s with a 0.1 s buffer gives 10.4; if only 10.0 s is written, the 0.4
                // s gap exceeds 0.2, so silence pads to 10.4 first.
                if (preserveRealtime) {
                    var capturedUntil = Math.Max(0, captureClock.Elapsed.TotalSeconds -
                        args.BytesRecorded / (double)bytesPerSecond);
                    if (capturedUntil - Seconds > 0.2) WriteSilenceTo(capturedUntil);
                }
                // Limits writing to 1800 seconds of audio and trims count to whole frames, so no
                // partial sample frame reaches the file.
                var remaining = capture.WaveFormat.AverageBytesPerSecond * 1800L - bytes;
                int count = (int)Math.Min(args.BytesRecorded, Math.Max(0, remaining));
                count -= count % capture.WaveFormat.BlockAlign;
                writer.Write(args.Buffer, 0, count);
                Interlocked.Add(ref bytes, count);
                double peak = 0;
                // The peak uses the first sample of each frame. 32-bit data is read as float,
                // 16-bit data is scaled by 32768, and other depths yield 0.
                for (int i = 0; i + capture.WaveFormat.BlockAlign <= count;
                    i += capture.WaveFormat.BlockAlign) {
                    double value = capture.WaveFormat.BitsPerSample == 32 ?
                        BitConverter.ToSingle(args.Buffer, i) :
                        capture.WaveFormat.BitsPerSample == 16 ? BitConverter.ToInt16(args.Buffer, i) / 32768.0 : 0;
                    if (double.IsFinite(value)) peak = Math.Max(peak, Math.Abs(value));
                }
                Level = Math.Clamp(peak, 0, 1);
            }
            // Runs outside the lock; reaching the cap stops capture, which leads to
            // RecordingStopped.
            if (Seconds >= 1800) capture.StopRecording();
        } catch (Exception ex) {
            error = ex;
            capture.StopRecording();
        }
    }
    /// <summary>
    /// Keeps the first error, pads to the clock if needed, and disposes the writer to finalize the
    /// WAV header. Setting finished makes repeat calls and late data no-ops. The stopped task is
    /// completed outside the lock.
    /// </summary>
    private void RecordingStopped(object? sender, StoppedEventArgs args)
    {
        lock (sync) {
            if (finished) return;
            if (error is null) error = args.Exception;
            try {
                if (preserveRealtime) WriteSilenceTo(captureClock.Elapsed.TotalSeconds);
                writer.Dispose();
            } catch (Exception ex) { error ??= ex; }
            finished = true;
        }
        stopped.TrySetResult();
    }

    private void WriteSilenceTo(double seconds)
    {
        // Example: 12.34 s at 96000 bytes per second (48 kHz mono 16-bit) gives 1184640 bytes,
        // already a multiple of the 2-byte frame.
        long target = (long)(Math.Clamp(seconds, 0, 1800) *
            bytesPerSecond);
        target -= target % capture.WaveFormat.BlockAlign;
        while (bytes < target) {
            int count = (int)Math.Min(Silence.Length, target - bytes);
            count -= count % capture.WaveFormat.BlockAlign;
            // Stops the loop if a chunk would round down to nothing, so it cannot spin without
            // progress.
            if (count == 0) break;
            writer.Write(Silence, 0, count);
            Interlocked.Add(ref bytes, count);
        }
    }

    /// <summary>
    /// Caches the first finish task, so repeated calls and DisposeAsync share one stop-and-convert.
    /// </summary>
    internal Task<string> StopAsync() => stopping ??= FinishAsync();
    private async Task<string> FinishAsync()
    {
        try {
            capture.StopRecording();
            // Waits at most 8 seconds for RecordingStopped; on timeout the exception propagates,
            // but the finally block still releases capture, device and writer.
            await stopped.Task.WaitAsync(TimeSpan.FromSeconds(8));
        } finally {
            capture.DataAvailable -= DataAvailable;
            capture.RecordingStopped -= RecordingStopped;
            try { capture.Dispose(); } finally {
                device?.Dispose();
                // Closes the writer if RecordingStopped never ran, and sets finished so a late
                // callback writes nothing.
                lock (sync) if (!finished) { finished = true; writer.Dispose(); }
            }
        }
        // On a capture error, the raw file is left in place and the message says recorded content
        // is kept.
        if (error is not null) {
            Trace.TraceWarning("录音中断：{0}", error);
            throw new IOException("录音已中断，请检查麦克风和保存空间后重试。已录内容保留。");
        }
        if (Seconds < 0.2) throw new IOException("录音时间太短，请重新录制至少一秒。");
        // Converts the raw file to mono 48 kHz 16-bit PCM. The probe must report audio within 0.1
        // s of Seconds, or the raw file is kept; the raw file is deleted only after this check
        // passes.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-v", "error", "-nostdin", "-i", raw,
            "-ac", "1", "-ar", "48000",
            "-c:a", "pcm_s16le", output]);
        var info = await new Transcoder().ProbeAsync(output);
        if (info.Kind != MediaKind.Audio ||
            Math.Abs(info.Duration - Seconds) > 0.1)
            throw new IOException("录音保存未通过检查，原件已保留。");
        File.Delete(raw);
        return output;
    }

    public async ValueTask DisposeAsync()
    {
        try { await StopAsync(); } finally { GC.KeepAlive(capture); }
    }
}

internal sealed class DirectRecordingDialog : StudioDialog
{
    /// <summary>
    /// Non-null only while a take is recording or being saved; FinishAsync clears it whatever the
    /// outcome.
    /// </summary>
    private MicrophoneSession? session;
    private readonly ComboBox microphones;
    private readonly TextBlock state;
    private readonly ProgressBar level;
    private readonly System.Windows.Media.MediaPlayer player = new();
    private readonly System.Windows.Threading.DispatcherTimer timer;
    private bool allowClose, closing;
    /// <summary>
    /// The current finish task; Completion lets callers wait for a pending save.
    /// </summary>
    private Task stopping = Task.CompletedTask;
    /// <summary>
    /// Output path of the last successful take; empty means none, which disables preview and apply.
    /// </summary>
    private string completed = "";
    internal string? RecordingPath { get; private set; }
    internal Task Completion => stopping;
    internal bool OperationRunning => session is not null || !stopping.IsCompleted;
    private readonly Button start, stop, listen, apply;
    private OperationProgressSession? recordingProgress;
    private int reportedSecond = -1;

    internal DirectRecordingDialog() : base("直接录音", "选择麦克风后开始录音，停止时自动保存到“我的录音”并检查完整性。可以试听、重录，满意后加入时间轴；每次录音都单独保存，不会覆盖之前的录音。")
    {
        var devices = MicrophoneSession.Devices();
        microphones = new ComboBox { ItemsSource = devices, SelectedItem = devices.FirstOrDefault(), MinWidth = 320 };
        Field(Body, "麦克风", microphones);
        state = Text(devices.Length == 0 ? "没有找到可用的麦克风，请连接后重新打开，并检查Windows麦克风权限。" : "准备就绪");
        Body.Children.Add(state);
        level = new ProgressBar { Minimum = 0, Maximum = 1, Height = 10, Margin = new Thickness(0, 4, 0, 12) };
        Body.Children.Add(level);
        // Refreshes the elapsed time and input level while recording.
        timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += Tick;
        start = Command("开始录音", StartAsync, true);
        stop = Command("停止并保存", StopAsync);
        listen = Command("试听", PreviewAsync);
        Command("停止试听", StopPreviewAsync);
        apply = Command("加入时间轴", ApplyAsync);
        microphones.SelectionChanged += (_, _) => Refresh();
        Closing += Close;
        Closed += OnClosedCleanup;
        Refresh();
    }

    /// <summary>
    /// Stops and saves the current take rather than pausing it; the task is not awaited.
    /// </summary>
    internal void RequestPause() { if (session is not null) _ = StopAsync(); }

    /// <summary>
    /// Derives every button state from whether a session exists and whether a finished take is
    /// available.
    /// </summary>
    private void Refresh()
    {
        microphones.IsEnabled = session is null;
        start.IsEnabled = session is null && microphones.SelectedItem is not null;
        stop.IsEnabled = session is not null;
        listen.IsEnabled = session is null && completed != "";
        apply.IsEnabled = listen.IsEnabled;
        start.Content = completed == "" ? "开始录音" : "重新录音";
    }

    private Task StartAsync()
    {
        if (session is not null) return Task.CompletedTask;
        player.Stop();
        var selection = microphones.SelectedItem as MicrophoneChoice ??
            throw new IOException("没有可用的麦克风，请连接后重新打开。请检查Windows麦克风权限。");
        // The progress window's cancel action stops and saves instead of discarding.
        recordingProgress = OperationProgressSession.Start(DialogOwner, "直接录音", () => { _ = StopAsync(); });
        recordingProgress.SetCancelLabel("停止并保存");
        recordingProgress.Report("正在连接所选麦克风");
        try {
            session = MicrophoneSession.Start(selection.Id,
                Path.Combine(StudioStorage.Root, "我的录音"));
            // Clears the previous take so it cannot be previewed or applied while a new one
            // records; its file stays on disk.
            completed = ""; reportedSecond = -1; state.Text = "● 正在录音";
            recordingProgress.Report("正在录音，点击停止并保存结束本次录制");
            timer.Start();
            Refresh();
        } catch (Exception ex) {
            Trace.TraceWarning("麦克风未启动：{0}", ex.Message);
            var wrapped = new IOException("无法使用麦克风，请检查连接、Windows麦克风权限，或关闭其他占用麦克风的软件。",
                   ex);
            recordingProgress.Fail(wrapped);
            recordingProgress.Dispose();
            recordingProgress = null;
            throw wrapped;
        }
        return Task.CompletedTask;
    }

    private Task StopAsync()
    {
        if (session is null) return stopping;
        // Starts a finish only when no earlier one is pending; otherwise returns the in-flight
        // task, so a double click cannot finish twice.
        return stopping.IsCompleted ? stopping = FinishAsync() : stopping;
    }

    private async Task FinishAsync()
    {
        // The session is captured before awaiting because the finally block nulls the field even
        // after a failure, letting the user start again.
        var current = session!;
        timer.Stop();
        stop.IsEnabled = false;
        state.Text = "正在保存录音";
        recordingProgress?.Report("正在停止采集、保存并校验录音");
        try {
            completed = await current.StopAsync();
            state.Text = "录音已保存，可试听、重录或加入时间轴。";
            recordingProgress?.Complete(state.Text);
        } catch (Exception ex) {
            // Save errors are shown in the dialog rather than thrown; completed stays empty, so
            // apply remains disabled.
            Message.Text = StudioUserText.Reason(ex);
            recordingProgress?.Fail(ex);
        } finally {
            recordingProgress?.Dispose();
            recordingProgress = null;
            session = null;
            level.Value = 0; Refresh();
        }
    }

    private Task PreviewAsync()
    {
        player.Open(new(completed)); player.Play();
        return Task.CompletedTask;
    }
    private Task StopPreviewAsync() { player.Stop(); return Task.CompletedTask; }
    private Task ApplyAsync()
    {
        // Setting DialogResult closes the dialog; the caller reads the file from RecordingPath.
        RecordingPath = completed; DialogResult = true;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Progress is reported only when the whole second changes, not on every tick. If the session
    /// stopped by itself through the cap or an error, the tick starts the save.
    /// </summary>
    private async void Tick(object? sender, EventArgs e)
    {
        if (session is null) return;
        state.Text = "● 正在录音 · " + TimeSpan.FromSeconds(session.Seconds).ToString(@"mm\:ss");
        level.Value = session.Level;
        int second = (int)session.Seconds;
        if (second != reportedSecond) {
            reportedSecond = second; recordingProgress?.Report(state.Text);
        }
        if (session.HasStopped) await StopAsync();
    }
    /// <summary>
    /// Cancels the first close while recording, awaits stop-and-save, then closes again with
    /// allowClose set; closing blocks repeated waits.
    /// </summary>
    private async void Close(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (allowClose || session is null) return;
        e.Cancel = true;
        if (closing) return;
        closing = true; await StopAsync(); allowClose = true; Close();
    }
    /// <summary>
    /// Stops polling and releases the preview player once the window is gone.
    /// </summary>
    private void OnClosedCleanup(object? sender, EventArgs e)
    {
        timer.Stop(); player.Close();
    }
}

internal sealed record DocumentProfile(string Id, string Name)
{
    /// <summary>
    /// Returns Name so list controls display the profile's name.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record DocumentRequirement(int Id, string Profile, string Stage, string Title, string Help,
    string[] Tools, string Automatic = "");
