/*
 * Finds beat times for a music track, either as an even grid from a given tempo or by converting
 * the audio with ffmpeg to a temporary mono 16-bit wave file and analysing it. ReadAsync picks the
 * path, ReadFile parses the wave chunks into float samples, and Detect turns those into onset
 * times and a tempo taken from the median gap. Each failure surfaces as an IOException carrying a
 * user-facing message.
 */
namespace VideoWorkbench;

// MusicBeats.cs：音乐节奏结果模型

internal sealed class MusicBeats
{
    public double Bpm { get; set; }

    public List<double> Times { get; set; } = new();

    public string Method { get; set; } = "";
}

// MusicBeatDetector.cs：通过ffmpeg转换后读取音乐节奏，不依赖Python或系统动态库

internal static class MusicBeatDetector
{
    internal static MusicBeats Detect(float[] samples, int rate, CancellationToken token)
    {
        if (rate < 8000 || samples.Length < rate * 3) throw new IOException("音乐太短，请选择至少3秒且节奏清楚的音乐。");
        // Frames are hop samples long, about 10 ms (220 samples at 22050 Hz); energy is each
        // frame's RMS, and samples after the last full frame are ignored.
        int hop = Math.Max(1, rate / 100); var frames = samples.Length / hop; var energy = new double[frames]; var novelty = new double[frames];
        for (var i = 0; i < frames; i++)
        {
            if (i % 100 == 0) token.ThrowIfCancellationRequested();
            double total = 0; for (int j = 0; j < hop; j++) { float value = samples[i * hop + j]; total += value * value; } energy[i] = Math.Sqrt(total / hop);
            // Novelty is how far a frame's energy rises above the mean of the three frames before
            // it; drops count as zero, and frames 0 to 2 stay zero.
            if (i > 2) novelty[i] = Math.Max(0, energy[i] - (energy[i - 1] + energy[i - 2] + energy[i - 3]) / 3);
        }
        var positive = novelty.Where(v => v > .0001).Order().ToArray();
        if (positive.Length < 8 || energy.Max() < .004) throw new IOException("未找到清晰节拍，请换一首节奏明显的音乐，或填写音乐的每分钟拍数。");
        // The threshold is the larger of 8% of the peak novelty and 70% of the median positive
        // novelty.
        double threshold = Math.Max(novelty.Max() * .08, positive[positive.Length / 2] * .7);
        var selected = new List<int>(); var reset = (int)Math.Round(.22 * rate / hop);
        for (int frame = 3; frame < frames - 3; frame++)
        {
            // A frame is kept only if no novelty within three frames on either side is higher;
            // peaks closer than reset frames (22 frames, 0.22 s) are merged, keeping the stronger
            // one.
            if (novelty[frame] < threshold || novelty[frame] < energy[frame] * .1 || Enumerable.Range(frame - 3, 7).Any(i => novelty[i] > novelty[frame])) continue;
            if (selected.Count > 0 && frame - selected[^1] < reset) { if (novelty[frame] > novelty[selected[^1]]) selected[^1] = frame; } else selected.Add(frame);
        }
        var times = selected.Select(i => (double)i * hop / rate).ToList();
        // Only gaps from 0.22 to 1.5 s count, which is about 40 to 273 BPM.
        var gaps = times.Zip(times.Skip(1)).Select(p => p.Second - p.First).Where(t => t >= .22 && t <= 1.5).Order().ToArray();
        if (times.Count < 8 || gaps.Length < times.Count * .65) throw new IOException("音乐节拍不够稳定，请选择节奏清楚的音乐，或手动填写每分钟拍数。");
        double interval = gaps[gaps.Length / 2];
        // At least 65% of gaps must lie within 30% of the median or of twice the median, so a
        // skipped beat still counts; a 0.5 s median gives 120 BPM.
        if ((double)gaps.Count(i => Math.Abs(i - interval) < interval * .3 || Math.Abs(i - interval * 2) < interval * .3) / gaps.Length < .65) throw new IOException("音乐节奏变化较大，自动卡点没有把握，请换一段音乐，或手动填写每分钟拍数。");
        return new() { Times = times, Bpm = 60 / interval, Method = "音乐节拍" };
    }

    internal static async Task<MusicBeats> ReadAsync(string music, double duration, double bpm, double offset, string folder, Action<string> progress, CancellationToken token)
    {
        // With duration 10, bpm 120 and offset 0.2, 21 candidates are built and the 20 up to 9.7 s
        // are kept.
        if (bpm > 0) return new() { Bpm = bpm, Method = "手动节奏", Times = Enumerable.Range(0, (int)Math.Ceiling(duration * bpm / 60) + 1).Select(i => offset + i * 60 / bpm).Where(t => t <= duration).ToList() };
        var file = Path.Combine(folder, "music_beats.wav"); progress("读取音乐节奏");
        var ffmpeg = new Transcoder().Ffmpeg;
        // 用ffmpeg把音乐转换成统一的wave格式，再用C#读取；不依赖Python或系统动态库
        await ProcessRunner.RunAsync(ffmpeg, new List<string> { "-v", "error", "-nostdin", "-y", "-i", music, "-t", MontageProduction.N(duration), "-ar", "22050", "-ac", "1", "-c:a", "pcm_s16le", file }, null, token);
        // The temporary wave file is deleted whether reading succeeds or throws.
        try { return await Task.Run(() => ReadFile(file, token), token); } finally { if (File.Exists(file)) File.Delete(file); }
    }

    private static MusicBeats ReadFile(string file, CancellationToken token)
    {
        using var r = new BinaryReader(File.OpenRead(file));
        if (new string(r.ReadChars(4)) != "RIFF") throw new IOException("音乐读取未完成，请重新选择音乐。"); r.ReadUInt32(); if (new string(r.ReadChars(4)) != "WAVE") throw new IOException("音乐读取未完成。");
        int rate = 0; float[]? samples = null;
        while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
        {
            // Chunk data is padded to an even length, so an odd size skips one more byte.
            var id = new string(r.ReadChars(4)); uint size = r.ReadUInt32(); long next = r.BaseStream.Position + size + size % 2;
            if (next > r.BaseStream.Length || size > 64000000) throw new IOException("音乐文件不完整，请重新选择。");
            // Only PCM format 1, one channel and 16 bits per sample are accepted.
            if (id == "fmt ") { if (size < 16 || r.ReadUInt16() != 1 || r.ReadUInt16() != 1) throw new IOException("音乐读取格式不完整。"); rate = r.ReadInt32(); r.ReadInt32(); r.ReadUInt16(); if (r.ReadUInt16() != 16) throw new IOException("音乐读取格式不完整。"); }
            if (id == "data")
            {
                if (rate == 0 || size % 2 != 0) throw new IOException("音乐读取格式不完整。");
                samples = new float[size / 2];
                // Dividing by 32768 scales each sample into the range from -1 up to just under 1.
                for (int i = 0; i < samples.Length; i++) { if (i % 22050 == 0) token.ThrowIfCancellationRequested(); samples[i] = r.ReadInt16() / 32768f; }
            }
            r.BaseStream.Position = next;
        }
        return Detect(samples ?? throw new IOException("音乐中没有可用声音。"), rate, token);
    }
}
