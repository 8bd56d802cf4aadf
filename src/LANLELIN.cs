/*
 * Adds a final sound pass to a finished cut. It hashes the base video, may mix a newly prepared
 * music bed under the original sound, and measures loudness with FFmpeg's loudnorm analysis. It
 * then applies one volume change and remuxes with the video stream copied. Each result is cached
 * in a session folder named by an identity hash, with a JSON receipt. job.AudioFinish holds the
 * loaded or produced result, and ValidateAsync re-checks it against current options and every
 * recorded file hash before reuse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

/// <summary>最终响度测量、两遍校准与已有音频整理。</summary>
internal sealed class V5AudioFinishResult
{ public string Identity { get; set; } = ""; public string BasePath { get; set; } = ""; public string BaseHash { get; set; } = ""; public string OutputPath { get; set; } = ""; public string OutputHash { get; set; } = ""; public VideoInfo OutputInfo { get; set; } = null!;
    /// <summary>
    /// Music is null when narration was requested or no music source was chosen; otherwise it is
    /// the prepared music whose files ValidateAsync re-hashes.
    /// </summary>
    public V4AutoMixMusicResult? Music { get; set; } public double IntegratedLufs { get; set; }
    public double TruePeakDbfs { get; set; }
}

internal static class V5AudioFinish
{
    /// <summary>
    /// The identity covers the base file hash and the finish options, and covers the music options
    /// only when no narration is requested. Its first 24 characters name the cache folder in
    /// PrepareAsync.
    /// </summary>
    static string Identity(V4AutoMixJob job, string hash) => V5Delivery.Hash(new { version = 1, hash, options = job.Options.AudioFinish, music = job.Session.NarrationRequested ? null : job.Options.Music });
    internal static async Task ValidateAsync(V4AutoMixJob job, CancellationToken token)
    {
        var saved = job.AudioFinish; if (saved is null) return;
        // The base must be the visual rebuild output when one exists, else the session export.
        // With normalization on, a stored true peak above -1.5 dBTP is rejected, the same limit
        // PrepareAsync enforces.
        if (job.Options.AudioFinish is null || saved.Identity != Identity(job, saved.BaseHash) || saved.BasePath != (job.VisualRebuild?.OutputPath ?? job.Session.ExportPath) || saved.BaseHash != (job.VisualRebuild?.OutputHash ?? job.Session.ExportHash) || saved.OutputInfo is null || saved.OutputInfo.Path != saved.OutputPath || !double.IsFinite(saved.IntegratedLufs) || !double.IsFinite(saved.TruePeakDbfs) || (job.Options.AudioFinish.Normalize && saved.TruePeakDbfs > -1.5)) throw new IOException("声音整理记录与当前任务不一致，原成片保留。");
        await MatchAsync(saved.BasePath, saved.BaseHash, token); await MatchAsync(saved.OutputPath, saved.OutputHash, token);
        if (await new Transcoder().ProbeAsync(saved.OutputPath, token) != saved.OutputInfo) throw new IOException("声音整理成片信息已变化。");
        // The music record must still match the current selection fingerprint. Its provider
        // receipt is checked only when a hash was recorded for it.
        var m = saved.Music; if (m is not null) { if (job.Session.NarrationRequested || m.SelectionFingerprint != V4AutoMixMusic.SelectionFingerprint(job.Options.Music)) throw new IOException("原声配乐来源与当前选择不一致。"); await V4AutoMixMusic.VerifyPreparedAsync(m.Path, m.Hash, saved.OutputInfo.Duration, token); await MatchAsync(m.SourcePath, m.SourceHash, token); if (m.ProviderReceiptHash.Length > 0) await MatchAsync(m.ProviderReceiptPath, m.ProviderReceiptHash, token); }
    }
    /// <summary>
    /// Throws unless the hash is 64 characters long, the file exists and its current hash is equal,
    /// so an empty recorded hash always fails.
    /// </summary>
    static async Task MatchAsync(string path, string hash, CancellationToken token)
    { if (hash.Length != 64 || !File.Exists(path) || await ProjectTransport.HashAsync(path, token) != hash) throw new IOException("声音整理文件缺失或变化，不自动重新生成已付费音乐。"); }
    /// <summary>
    /// Uses the invariant culture and at most eight decimals, so 3.0 becomes "3" and
    /// 0.6000000000000014 becomes "0.6". This keeps FFmpeg arguments free of locale commas.
    /// </summary>
    static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
    static async Task<(double Value, double TruePeak, Dictionary<string, string> Values)> MeasureAsync(string path, CancellationToken token)
    {
        var log = new StringBuilder();
        // Loudnorm runs here only as an analysis pass into the null muxer, and the stderr lines
        // are collected for the JSON it prints.
        await ProcessRunner.RunAsync(new Transcoder().Ffmpeg, ["-hide_banner","-nostdin","-i",path,"-map","0:a:0","-vn","-af","loudnorm=I=-16:TP=-2:LRA=50:print_format=json","-f","null","-"], null, token, line => log.AppendLine(line));
        // The JSON block is cut from the last '{' to the last '}' of the captured log, which works
        // because the printed object has no nested braces.
        var text = log.ToString(); var first = text.LastIndexOf('{'); var end = text.LastIndexOf('}'); if (first < 0 || end <= first) throw new IOException("未取得成片响度测量，保留当前结果供恢复。");
        var values = JsonSerializer.Deserialize<Dictionary<string,string>>(text[first..(end+1)]) ?? throw new IOException("响度测量为空。");
        static double Parse(Dictionary<string,string> data,string key)=>data.TryGetValue(key,out var raw)&&double.TryParse(raw,NumberStyles.Float,CultureInfo.InvariantCulture,out var result)&&double.IsFinite(result)?result:throw new IOException("成片没有可用的非静音音轨，不能完成响度校准。");
        // When both integrated loudness and true peak read "-inf", the track counts as silent and
        // the -70/-99 sentinel is returned instead of throwing. Any other missing or non-finite
        // value throws.
        return values.GetValueOrDefault("input_i") == "-inf" && values.GetValueOrDefault("input_tp") == "-inf" ? (-70.0, -99.0, values) : (Parse(values, "input_i"), Parse(values, "input_tp"), values);
    }
    internal static async Task<V5AudioFinishResult?> PrepareAsync(V4AutoMixJob job, string source, Action<string> progress, CancellationToken token)
    {
        // A result already attached to the job is validated and reused rather than rebuilt.
        if (job.Options.AudioFinish is null) return null; if (job.AudioFinish is not null) { await ValidateAsync(job, token); return job.AudioFinish; }
        var engine = new Transcoder(); var hash = await ProjectTransport.HashAsync(source, token); var identity = Identity(job, hash); var folder = Path.Combine(job.Session.Folder, "声音整理", identity[..24]); Directory.CreateDirectory(folder); var receipt = Path.Combine(folder, "声音整理.json");
        // A receipt found on disk is attached to the job only so ValidateAsync can check it. If
        // validation throws, the job is cleared so the rejected record is not kept.
        if (File.Exists(receipt)) { var saved = JsonSerializer.Deserialize<V5AudioFinishResult>(await File.ReadAllTextAsync(receipt, token), JsonStore.Options) ?? throw new IOException("声音整理缓存为空。"); job.AudioFinish = saved; try { await ValidateAsync(job, token); return saved; } catch { job.AudioFinish = null; throw; } }
        // With music, the source's first audio track is resampled to 48 kHz stereo and split in
        // two. One copy is kept, and the other keys a sidechain compressor that lowers the music
        // while the original is loud. amix without normalization then follows the original's
        // length; a source without audio uses the music alone. The mix is written as 16-bit WAV
        // trimmed to the source duration. Without music, sound stays the source file.
        var result = new V5AudioFinishResult { Identity = identity, BasePath = source, BaseHash = hash }; var info = await engine.ProbeAsync(source, token); var sound = source;
        // 原混音若含旧人声/旧音乐，FFmpeg 不能可靠分离它们而不留下明显残影；这里保留原声底并新增无歌词配乐。
        if (!job.Session.NarrationRequested && job.Options.Music is { Source: not "none" })
        { progress("准备独立配乐：保留原对白，新增配乐；原混音中的旧音乐未单独分离"); var music = await V4AutoMixMusic.PrepareAsync(job.Options.Music, info.Duration, Path.Combine(folder, "配乐"), progress, token, verifyCurrent: async current => { await V4AutoMix.VerifyPersistedAsync(job, current); await MatchAsync(source, hash, current); }); result.Music = music; sound = Path.Combine(folder, "原声与新配乐_" + Guid.NewGuid().ToString("N") + ".wav"); var mix = info.AudioTracks > 0 ? "[0:a:0]aresample=48000,aformat=channel_layouts=stereo,asplit=2[original][key];[1:a:0][key]sidechaincompress=threshold=0.025:ratio=5:attack=20:release=350[bed];[original][bed]amix=inputs=2:duration=first:normalize=0[out]" : "[1:a:0]anull[out]"; await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v","error","-nostdin","-filter_complex_threads","2","-i",source,"-i",music.Path,"-filter_complex",mix,"-map","[out]","-vn","-c:a","pcm_s16le","-ar","48000","-ac","2","-t",N(info.Duration),"-rf64","auto",sound], folder, token); }
        progress("校准成片音量与峰值，画面不重复编码");
        // The target caps the predicted peak at -2.4 dBTP and is never above -16 LUFS. Example:
        // I=-20, TP=-3 gives floor(-194)/10 = -19.4, so the gain is +0.6 dB. With I=-23, TP=-10,
        // the value -15.4 is capped at -16, so the gain is +7 dB. Silent audio gets a zero gain.
        var measured = await MeasureAsync(sound, token); var target = measured.TruePeak == -99.0 ? measured.Value : Math.Min(-16.0, Math.Floor((measured.Value - measured.TruePeak - 2.4) * 10) / 10); var filter = job.Options.AudioFinish.Normalize ? $"volume={N(target - measured.Value)}dB" : "anull";
        result.OutputPath = Path.Combine(folder, "完整声音成片_" + Guid.NewGuid().ToString("N") + ".mp4");
        // The video is stream-copied from the source, and only the audio from sound is encoded to
        // AAC. Metadata and chapters are dropped, and the output is trimmed to the probed source
        // duration.
        await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v","error","-nostdin","-i",source,"-i",sound,"-map","0:v:0","-map","1:a:0","-c:v","copy","-af",filter,"-c:a","aac","-ar","48000","-b:a","192k","-t",N(info.Duration),"-map_metadata","-1","-map_chapters","-1","-movflags","+faststart",result.OutputPath], folder, token);
        // The output is measured again after AAC encoding. With normalization on, a peak above
        // -1.5 dBTP or loudness more than 0.7 LU from the target rejects it.
        var after = await MeasureAsync(result.OutputPath, token); result.IntegratedLufs = after.Value; result.TruePeakDbfs = after.TruePeak; if (job.Options.AudioFinish.Normalize && (after.TruePeak > -1.5 || Math.Abs(after.Value - target) > 0.7)) throw new IOException("成片音量校准未通过，已有音频与音乐保留，没有重新计费。");
        // Width and height must match the source exactly, and duration may drift by at most 0.15
        // s.
        var output = result.OutputInfo = await engine.ProbeAsync(result.OutputPath, token); if (output.Width != info.Width || output.Height != info.Height || Math.Abs(output.Duration - info.Duration) > 0.15) throw new IOException("声音整理改变了成片尺寸或时长。");
        // A full decode with -xerror makes any decoding error in the video or audio stream fail
        // the run.
        await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v","error","-xerror","-nostdin","-i",result.OutputPath,"-map","0:v:0","-map","0:a:0","-f","null","-"], null, token);
        // Hashing the copied video packets of source and output compares encoded bytes, so any
        // re-encode or altered frame shows up as a mismatch.
        var originalFrames = await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v","error","-nostdin","-i",source,"-map","0:v:0","-c:v","copy","-f","hash","-hash","sha256","-"], null, token);
        var outputFrames = await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v","error","-nostdin","-i",result.OutputPath,"-map","0:v:0","-c:v","copy","-f","hash","-hash","sha256","-"], null, token);
        if (!string.Equals(originalFrames.Trim(), outputFrames.Trim(), StringComparison.Ordinal)) throw new IOException("声音整理改变了画面编码内容，已有结果保留。");
        // The job and source are re-checked after the long FFmpeg work, and the receipt is written
        // last. A failed or interrupted run therefore leaves no receipt for a later call to load.
        await V4AutoMix.VerifyPersistedAsync(job, token); await MatchAsync(source, hash, token); result.OutputHash = await ProjectTransport.HashAsync(result.OutputPath, token); await JsonStore.SaveAsync(receipt, result, token); return result;
    }
    internal static void AddReport(V4AutoMixJob job, V4AutoMixReport report)
    {
        var saved = job.AudioFinish; if (saved is null) return;
        // The status reads as calibrated only when the current options ask for normalization.
        report.Findings.Add(new V4AutoMixFinding { Dimension = "成片音量", Status = job.Options.AudioFinish is { Normalize: true } ? "已测量并校准" : "已测量", Evidence = $"实际响度 {saved.IntegratedLufs:0.0} LUFS，真峰值 {saved.TruePeakDbfs:0.0} dBTP；保持原画面编码和时长。", Suggestion = "响度检查不代替对解说自然度、对白清晰度和音乐风格的试听。" });
        if (saved.Music is not null) report.Findings.Add(new V4AutoMixFinding { Dimension = "无解说配乐", Status = "已加入独立新配乐", Evidence = "没有生成解说；保留原混音并加入所选音乐，原声较响时自动压低新音乐。原混音里的旧配乐没有单独分离。", Suggestion = "本项是原声与新配乐混合，不能当作只删除旧音乐的声源分离。" });
    }
}
