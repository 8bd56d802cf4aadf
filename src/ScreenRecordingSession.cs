/*
 * Records one display through an ffmpeg child process that grabs desktop frames with ddagrab and
 * encodes them to a temporary MKV, while system and/or microphone sound can be recorded to
 * separate files. StartAsync builds the session and waits up to six seconds for ffmpeg's progress
 * output to report a frame. Only then does it start sound capture; if no frame arrives, the
 * process is killed. StopAsync, which DisposeAsync also uses, runs one shared finish that asks
 * ffmpeg to quit and collects the sound files with their offsets. It then remuxes the video with
 * the delayed, padded, trimmed and mixed audio into an MP4. The raw file is deleted only after a
 * probe of the MP4 matches it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using Screen = System.Windows.Forms.Screen;

namespace VideoWorkbench;

internal sealed class ScreenRecordingSession : IAsyncDisposable
{
    private readonly Process process;
    /// <summary>
    /// Each sound session is paired with its start offset in seconds, read from the clock after
    /// StartSounds restarts it.
    /// </summary>
    private readonly List<(MicrophoneSession MicrophoneSession, double Offset)> sounds = [];
    /// <summary>
    /// The stdout reader completes this once a progress line reports a positive frame count;
    /// asynchronous continuations keep StartAsync from resuming on the reader's thread.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Holds only the last 40 stderr lines, which are written to the trace only when ffmpeg exits
    /// with a nonzero code.
    /// </summary>
    private readonly Queue<string> errors = [];
    private readonly Stopwatch clock = Stopwatch.StartNew();
    private readonly Task outputTask;
    private readonly Task errorsTask;
    private readonly string raw;
    private readonly string target;
    private readonly object stopGate = new();
    /// <summary>
    /// The single finishing task, created lazily under stopGate.
    /// </summary>
    private Task<string>? stopping;

    internal double Seconds => clock.Elapsed.TotalSeconds;
    internal bool Ended => process.HasExited;
    internal string WorkingFile => raw;

    private ScreenRecordingSession(ScreenRecordingOptions options, Screen display)
    {
        Directory.CreateDirectory(options.OutputFolder);
        // A timestamp plus the first 8 hex digits of a GUID, so two recordings started in the same
        // second still get distinct names; the raw and target files share it.
        string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..8];
        raw = Path.Combine(options.OutputFolder, "录制原件_" + stamp + ".mkv");
        target = Path.Combine(options.OutputFolder, "屏幕录制_" + stamp + ".mp4");

        DesktopCaptureTarget capture = DesktopCaptureTarget.Find(display.DeviceName);
        ProcessStartInfo info = new(new Transcoder().Ffmpeg)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };

        List<string> args =
        [
            "-hide_banner", "-y",
            "-init_hw_device", $"d3d11va=screen:{capture.Adapter}",
            "-filter_hw_device", "screen",
            "-f", "lavfi", "-i", $"ddagrab=output_idx={capture.Output}:framerate={options.FrameRate}:draw_mouse=1",
            "-an"
        ];

        // hwdownload and format=bgra move GPU frames into system memory, setpts rebases timestamps
        // to zero, and fps keeps a constant rate.
        List<string> filters = ["hwdownload", "format=bgra", "setpts=PTS-STARTPTS", $"fps={options.FrameRate}"];
        if (options.LongEdge > 0)
        {
            // This bounds both sides by LongEdge while keeping the aspect ratio, with even sizes;
            // e.g. for 2560x1440 and a LongEdge of 1920, the box is 1920x1440 and the result is
            // 1920x1080.
            filters.Add($"scale=w='min(iw,{options.LongEdge})':h='min(ih,{options.LongEdge})':force_original_aspect_ratio=decrease:force_divisible_by=2");
        }
        else
        {
            // yuv420p needs even dimensions, so 1366x769 is cropped to 1366x768.
            filters.Add("crop=trunc(iw/2)*2:trunc(ih/2)*2");
        }

        // -t 1800 caps the raw file at 1800 seconds; -progress pipe:1 writes key=value lines to
        // stdout, where the frame= lines signal readiness.
        args.AddRange([
            "-vf", string.Join(',', filters),
            "-c:v", "libx264", "-preset", "ultrafast", "-crf", "22", "-pix_fmt", "yuv420p", "-r", options.FrameRate.ToString(CultureInfo.InvariantCulture), "-fps_mode", "cfr",
            "-threads", "2", "-filter_threads", "1", "-t", "1800", "-progress", "pipe:1", "-nostats",
            raw
        ]);

        foreach (string argument in args)
        {
            info.ArgumentList.Add(argument);
        }

        process = new() { StartInfo = info };
        if (!process.Start())
        {
            throw new IOException("屏幕录制没有启动，请重试。");
        }

        // Lowering priority is best effort; if it is refused, recording continues at the default
        // priority.
        try
        {
            process.PriorityClass = ProcessPriorityClass.BelowNormal;
        }
        catch (System.ComponentModel.Win32Exception)
        {
        }

        outputTask = Task.Run(async () =>
        {
            // The loop ends when stdout closes at process exit; stdout keeps being read after
            // readiness so the pipe is drained for the rest of the recording.
            while (await process.StandardOutput.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                if (line.StartsWith("frame=", StringComparison.Ordinal) &&
                    int.TryParse(line.AsSpan(6), out int frame) &&
                    frame > 0)
                {
                    ready.TrySetResult();
                }
            }
        });

        errorsTask = Task.Run(async () =>
        {
            while (await process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                errors.Enqueue(line);
                if (errors.Count > 40)
                {
                    errors.Dequeue();
                }
            }
        });
    }

    internal static async Task<ScreenRecordingSession> StartAsync(ScreenRecordingOptions options)
    {
        // An unknown device name falls back to the primary screen; the exception is thrown only
        // when there is none.
        Screen screen = Screen.AllScreens.FirstOrDefault(item => item.DeviceName == options.Display) ?? Screen.PrimaryScreen
            ?? throw new IOException("没有找到可录制的显示器。");
        ScreenRecordingSession session = new(options, screen);
        Task startup = session.ready.Task;
        Task completed = await Task.WhenAny(startup, Task.Delay(TimeSpan.FromSeconds(6))).ConfigureAwait(false);
        if (completed == startup)
        {
            // If a sound device fails to start, the video process is killed before the exception
            // propagates.
            try { session.StartSounds(options); return session; }
            catch { await session.AbortAsync().ConfigureAwait(false); throw; }
        }

        await session.AbortAsync().ConfigureAwait(false);
        throw new IOException("屏幕录制没有启动，请重试。");
    }

    private void StartSounds(ScreenRecordingOptions options)
    {
        // Sound starts once frames arrive and the clock restarts with it, so each track's offset is
        // its delay from the first video frame. System sound keeps real-time length because
        // loopback capture delivers nothing while the computer is silent.
        clock.Restart();
        string folder = Path.Combine(options.OutputFolder, "录制声音");
        if (options.Sound is "system" or "both") sounds.Add((new MicrophoneSession(new NAudio.Wave.WasapiLoopbackCapture(), folder, null, preserveRealtime: true), Seconds));
        if (options.Sound is "microphone" or "both") sounds.Add((MicrophoneSession.Start(options.Microphone, folder), Seconds));
    }

    private async Task AbortAsync()
    {
        try
        {
            if (!process.HasExited)
            {
                // Kill(true) also ends child processes; the readers are awaited after exit because
                // the closed pipes let them finish.
                process.Kill(true);
            }
            await process.WaitForExitAsync();
            await Task.WhenAll(outputTask, errorsTask);
        }
        finally
        {
            foreach ((MicrophoneSession item, _) in sounds)
            {
                try { await item.StopAsync(); }
                catch (Exception error) { Trace.TraceWarning("录制声音停止失败：{0}", error.Message); }
            }

            process.Dispose();
        }
    }

    internal Task<string> StopAsync()
    {
        lock (stopGate)
        {
            // Repeated or concurrent calls, including the one from DisposeAsync, share one
            // FinishAsync task.
            return stopping ??= FinishAsync();
        }
    }

    private async Task<string> FinishAsync()
    {
        List<(string Path, double Offset)> audio = [];
        Exception? soundError = null;
        try
        {
            if (!process.HasExited)
            {
                // Writing "q" to stdin makes ffmpeg stop capturing and finish the MKV, rather than
                // leaving it cut off by a kill.
                await process.StandardInput.WriteLineAsync("q");
                await process.StandardInput.FlushAsync();
            }

            try
            {
                // If ffmpeg has not exited within 10 seconds, it is killed and an error is thrown,
                // leaving the raw file on disk.
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            catch (TimeoutException)
            {
                if (!process.HasExited)
                {
                    process.Kill(true);
                }
                await process.WaitForExitAsync();
                throw new IOException("录制保存超时，已录原件保留，请通过导入素材尝试恢复。");
            }

            await Task.WhenAll(outputTask, errorsTask);
            // Sounds are stopped only after the video has ended; just the first failure is kept so
            // that every session is still stopped.
            foreach ((MicrophoneSession item, double due) in sounds)
            {
                try { audio.Add((await item.StopAsync(), due)); }
                catch (Exception error) { soundError ??= error; }
            }
            if (process.ExitCode != 0)
            {
                Trace.TraceWarning("屏幕录制中断：{0}", string.Join('\n', errors));
                throw new IOException("屏幕录制中断，已录原件保留，请检查保存空间。");
            }
            if (soundError is not null)
            {
                throw new IOException("录制声音未保存完整，画面原件保留，请检查声音设备后重试。");
            }

            Transcoder engine = new();
            VideoInfo source = await engine.ProbeAsync(raw, CancellationToken.None);
            // The duration probed from the raw file drives the audio trim, the output -t and the
            // final check.
            if (source.Duration < 0.2)
            {
                throw new IOException("录制时间过短，请录制至少一秒。");
            }

            List<string> args = ["-v", "error", "-nostdin", "-i", raw];
            foreach ((string path, _) in audio)
            {
                args.AddRange(["-i", path]);
            }
            args.AddRange(["-map", "0:v:0", "-c:v", "copy"]);
            if (audio.Count > 0)
            {
                string duration = source.Duration.ToString("0.######", CultureInfo.InvariantCulture);
                // For a track with an offset of 0.35 s, adelay=350 with all=1 delays every
                // channel. apad and atrim then pad it or cut it to the video length, e.g. 12.5 s.
                List<string> values = audio.Select((sound, index) => $"[{index + 1}:a]aresample=48000,aformat=channel_layouts=stereo,adelay={Math.Round(sound.Offset * 1000)}:all=1,apad,atrim=duration={duration}[a{index}]").ToList();
                // With normalize=0, amix sums the tracks without scaling them down, and alimiter
                // holds the peaks at 0.95.
                values.Add(string.Concat(Enumerable.Range(0, audio.Count).Select(index => $"[a{index}]")) + $"amix=inputs={audio.Count}:normalize=0,alimiter=limit=0.95:level=0:latency=1[audio]");
                args.AddRange(["-filter_complex_threads", "1", "-filter_complex", string.Join(';', values), "-map", "[audio]", "-c:a", "aac", "-b:a", "192k"]);
            }
            else
            {
                args.Add("-an");
            }
            args.AddRange(["-t", source.Duration.ToString("0.######", CultureInfo.InvariantCulture), "-movflags", "+faststart", target]);
            await ProcessRunner.RunAsync(engine.Ffmpeg, args, null);

            VideoInfo recording = await engine.ProbeAsync(target, CancellationToken.None);
            // The check needs the same size, a duration within 0.15 s of the source, and exactly
            // one audio track when sound was recorded, or none otherwise.
            if (recording.Width != source.Width || recording.Height != source.Height || Math.Abs(recording.Duration - source.Duration) > 0.15 || recording.AudioTracks != (audio.Count > 0 ? 1 : 0))
            {
                throw new IOException("录制保存检查未通过，原件已保留。");
            }

            // The raw file is deleted only after the check passes; every earlier throw leaves it
            // in place.
            File.Delete(raw);
            return target;
        }
        finally
        {
            // Runs on every path, including timeouts and failed checks, so sound sessions are
            // stopped and the process is released.
            foreach ((MicrophoneSession item, _) in sounds)
            {
                try { await item.StopAsync(); }
                catch (Exception error) { Trace.TraceWarning("录制声音停止失败：{0}", error.Message); }
            }

            process.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
    }
}
