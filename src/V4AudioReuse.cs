/*
 * Compares the first audio track of a baseline video with that of a candidate video and saves a
 * JSON report on how much of the mixed sound is reused. CompareAsync hashes both sources and
 * probes them. Inputs up to about 300 s are decoded to 8 kHz mono 16-bit PCM, and Measure aligns
 * the two tracks within ±120 ms and blends waveform, band-spectrum and loudness-envelope
 * similarity into one percentage. Longer inputs go to CompareLongAsync, which cuts both tracks
 * into 300 s WAV chunks, runs CompareAsync on each pair and weights the chunk scores by compared
 * seconds. Both paths re-hash the sources before saving and throw if either file changed.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace VideoWorkbench;

static class V4AudioReuse
{
    // A measurement-method version, not a socially validated threshold claim.
    internal const string Version = "aligned-mixed-audio-dsp-1";

    /// <summary>
    /// Every decode resamples to 8000 Hz, so a sample count divided by 8000 gives seconds, and FFT
    /// bins are 8000/1024 = 7.8125 Hz apart.
    /// </summary>
    const int SampleRate = 8000;
    /// <summary>
    /// Inputs longer than this plus 0.1 s of slack are split into 300 s chunks, and DecodeAsync
    /// rejects PCM longer than 300.1 s.
    /// </summary>
    const int MaximumSeconds = 300;
    const int MaximumLag = 960; // ±120 ms: enough for allowed preroll, tight enough to avoid drift
    /// <summary>
    /// 1024-sample frames (128 ms) with a 512-sample hop overlap by half; SpectralSimilarity also
    /// uses FrameHop as the count of non-negative FFT bins it scans.
    /// </summary>
    const int FrameSize = 1024;
    const int FrameHop = 512;
    /// <summary>
    /// Number of log-spaced bands between 45 Hz and 3850 Hz in SpectralSimilarity.
    /// </summary>
    const int Bands = 40;
    const double SilenceRms = 0.0001; // -80 dBFS RMS

    /// <summary>
    /// Returns the saved report. It throws IOException when decoding yields nothing, when a decoded
    /// track is too long or when a source changes mid-run, and it throws OperationCanceledException
    /// on cancellation.
    /// </summary>
    internal static async Task<V4AudioReuseReport> CompareAsync(
        string baselinePath, string candidatePath, string folder,
        Action<string> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(progress);
        token.ThrowIfCancellationRequested();
        // Full paths go into the report, and the long path reopens files through them.
        baselinePath = Path.GetFullPath(baselinePath);
        candidatePath = Path.GetFullPath(candidatePath);
        folder = Path.GetFullPath(folder);
        Directory.CreateDirectory(folder);
        var report = new V4AudioReuseReport { BaselinePath = baselinePath, CandidatePath = candidatePath };
        // The leases stay open for the whole run so the final re-hash reads the same handles.
        // FileShare.Read still allows the read-only opens that HashFileAsync makes on these paths
        // in the long path.
        await using var baselineLease = OpenEvidence(baselinePath);
        await using var candidateLease = OpenEvidence(candidatePath);
        progress("音频判断 · 校验同编排基线与待导出视频");
        report.BaselineHash = await HashAsync(baselineLease, token);
        report.CandidateHash = await HashAsync(candidateLease, token);
        var engine = new Transcoder();
        var baselineInfo = await engine.ProbeAsync(baselinePath, token);
        var candidateInfo = await engine.ProbeAsync(candidatePath, token);
        // If either side exceeds 300.1 s, both go to chunked comparison: 300.05 s stays here, 301
        // s goes long.
        if (baselineInfo.Duration > MaximumSeconds + 0.1 || candidateInfo.Duration > MaximumSeconds + 0.1)
            return await CompareLongAsync(report, baselineInfo, candidateInfo, folder, progress, token);
        report.HasBaselineAudio = baselineInfo.AudioTracks > 0;
        report.HasCandidateAudio = candidateInfo.AudioTracks > 0;
        report.Warnings.Add("本项只比较完整混音的复用证据，不能单独判定对白、配音、音乐和环境音各自的重复程度，也不代表平台重复概率。");
        // Decoding maps only stream 0:a:0, so any other tracks are ignored.
        if (baselineInfo.AudioTracks > 1 || candidateInfo.AudioTracks > 1)
            report.Warnings.Add("检测到多音轨，本次比较第一条音轨；独立的其他语言或备用音轨不在检测范围。");
        // GUID names keep runs that share a folder apart, and the finally block removes both files
        // whichever branch ran.
        var temporaryBaseline = Path.Combine(folder, ".audio-baseline-" + Guid.NewGuid().ToString("N") + ".pcm");
        var temporaryCandidate = Path.Combine(folder, ".audio-candidate-" + Guid.NewGuid().ToString("N") + ".pcm");
        try
        {
            // A missing track on either side produces only a summary and no scores, and the
            // re-hash and save below still run.
            if (!report.HasBaselineAudio || !report.HasCandidateAudio)
            {
                report.Summary = !report.HasBaselineAudio && !report.HasCandidateAudio
                    ? "基线和成片均无音轨，无法判断音频复用。"
                    : !report.HasCandidateAudio
                        ? "待导出视频没有音轨，无法判断音频复用；请确认是否误删声音。"
                        : "同编排基线没有音轨，无法进行原声复用比较。";
            }
            else
            {
                progress("音频判断 · 解码基线原声，不使用本地 AI 模型");
                var baseline = await DecodeAsync(engine.Ffmpeg, baselinePath, temporaryBaseline, token);
                progress("音频判断 · 解码待导出视频的混音");
                var candidate = await DecodeAsync(engine.Ffmpeg, candidatePath, temporaryCandidate, token);
                // The PCM hashes record exactly which decoded samples were measured.
                report.BaselinePcmHash = await HashFileAsync(temporaryBaseline, token);
                report.CandidatePcmHash = await HashFileAsync(temporaryCandidate, token);
                // For example, 480000 decoded samples give 60 s.
                report.BaselineSeconds = baseline.Length / (double)SampleRate;
                report.CandidateSeconds = candidate.Length / (double)SampleRate;
                var baselineRms = Rms(baseline); var candidateRms = Rms(candidate);
                report.BaselineRmsDb = Db(baselineRms); report.CandidateRmsDb = Db(candidateRms);
                // 0.0001 RMS equals -80 dBFS. Either side below it marks the run silent, and no
                // similarity percentages are assigned on this branch.
                report.BaselineSilent = baselineRms < SilenceRms;
                report.CandidateSilent = candidateRms < SilenceRms;
                report.IsSilent = report.BaselineSilent || report.CandidateSilent;
                if (report.IsSilent)
                {
                    report.ComparedSeconds = Math.Min(report.BaselineSeconds, report.CandidateSeconds);
                    report.Summary = report.BaselineSilent && report.CandidateSilent
                        ? "基线和成片均接近静音，无法给出有意义的音频复用分数。"
                        : report.CandidateSilent ? "待导出视频接近静音，无法判断原声复用；请试听确认。" : "基线接近静音，无法给出有意义的音频复用分数。";
                    report.Warnings.Add("静音阈值为均方根 -80 dBFS；静音不记为 0% 复用。");
                }
                else
                {
                    progress("音频判断 · 比较对齐波形、频带变化和响度轮廓");
                    // Measure is CPU-bound (FFTs over every frame), so it runs on the thread pool
                    // with the same token.
                    await Task.Run(() => Measure(baseline, candidate, report, token), token);
                }
                var durationDifference = Math.Abs(report.BaselineSeconds - report.CandidateSeconds);
                // The tolerance is the larger of 0.25 s and 2% of the shorter track: 100 s against
                // 101.5 s is within 2 s and raises no warning.
                if (durationDifference > Math.Max(0.25, Math.Min(report.BaselineSeconds, report.CandidateSeconds) * 0.02))
                    report.Warnings.Add("音频时长相差 " + durationDifference.ToString("0.###", CultureInfo.InvariantCulture) + " 秒；分数仅覆盖可对齐的公共范围，不能说明多出部分。");
            }
            token.ThrowIfCancellationRequested();
            // A changed hash means the scores may describe different bytes, so the run throws
            // instead of saving.
            if (report.BaselineHash != await HashAsync(baselineLease, token) ||
                report.CandidateHash != await HashAsync(candidateLease, token))
                throw new IOException("音频检测期间视频文件发生变化，结果已作废，请重新检测。");
            // The hash is taken over the serialized report before FilePath is assigned, so the
            // saved path is not part of the hashed content.
            report.EvidenceHash = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                System.Text.Json.JsonSerializer.Serialize(report, JsonStore.Options))));
            report.FilePath = Path.Combine(folder, "音频复用报告_" + Guid.NewGuid().ToString("N") + ".json");
            await JsonStore.SaveAsync(report.FilePath, report, token);
            progress("音频判断 · 已完成，结果是混音复用证据，不是平台概率");
            return report;
        }
        finally
        {
            // File.Delete does not throw for a missing file, so cleanup also works when decoding
            // failed before writing.
            File.Delete(temporaryBaseline);
            File.Delete(temporaryCandidate);
        }
    }
    /// <summary>
    /// Read-only, asynchronous and sequential-scan stream used for both source hashing and PCM
    /// hashing.
    /// </summary>
    private static FileStream OpenEvidence(string file) =>
        new(file, FileMode.Open, FileAccess.Read,
            FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);

    private static async Task<string> HashAsync(Stream stream, CancellationToken token)
    {
        // Rewinding lets the same lease be hashed at the start and again at the end; the stream
        // must be seekable.
        stream.Position = 0;
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    private static async Task<string> HashFileAsync(string file, CancellationToken token)
    {
        await using var stream = OpenEvidence(file);
        return await HashAsync(stream, token);
    }

    /// <summary>
    /// Runs ffmpeg to write raw little-endian 16-bit mono PCM and loads it as floats in [-1, 1).
    /// </summary>
    static async Task<float[]> DecodeAsync(string ffmpeg, string file, string output, CancellationToken token)
    {
        // -t is 301 s rather than 300 s, so an over-long track shows up as an oversized file below
        // instead of being cut silently.
        await ProcessRunner.RunAsync(ffmpeg, new[] { "-v", "error", "-nostdin", "-threads", "1", "-i", file,
            "-map", "0:a:0", "-vn", "-sn", "-dn", "-t", (MaximumSeconds + 1).ToString(CultureInfo.InvariantCulture), "-ac", "1", "-ar", SampleRate.ToString(CultureInfo.InvariantCulture),
            "-c:a", "pcm_s16le", "-f", "s16le", output }, Path.GetDirectoryName(output)!, token);
        var info = new FileInfo(output);
        if (!info.Exists || info.Length < sizeof(short))
            throw new IOException("音轨未解码出有效采样，不能把解码失败当作低复用。");
        // Limit = 300·8000·2 + 800·2 = 4,801,600 bytes, i.e. 300.1 s of samples.
        if (info.Length > MaximumSeconds * SampleRate * sizeof(short) + SampleRate / 10 * sizeof(short))
            throw new IOException("实际音轨超过 5 分钟，未生成部分音轨检测分数。");
        // An odd byte count would leave half a sample at the end.
        if (info.Length % sizeof(short) != 0) throw new IOException("音频采样文件不完整，请重新检测。");
        var bytes = await File.ReadAllBytesAsync(output, token);
        var samples = new float[bytes.Length / sizeof(short)];
        for (var i = 0; i < samples.Length; i++)
        {
            if (i % 32768 == 0) token.ThrowIfCancellationRequested();
            // Dividing by 32768 maps -32768..32767 onto -1..0.99997.
            samples[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(i * 2)) / 32768.0f;
        }
        return samples;
    }

    static double Rms(float[] samples)
    {
        var total = 0d;
        foreach (var sample in samples) total += sample * sample;
        // Max(1, …) makes an empty array yield 0 instead of dividing by zero.
        return Math.Sqrt(total / Math.Max(1, samples.Length));
    }

    /// <summary>
    /// The 1e-9 floor caps silence at -180 dB instead of negative infinity.
    /// </summary>
    static double Db(double rms) => Math.Round(20 * Math.Log10(Math.Max(1e-9, rms)), 3);

    /// <summary>
    /// Writes offset, compared seconds, the three component percentages, the blended score and the
    /// summary into the report.
    /// </summary>
    static void Measure(float[] baseline, float[] candidate, V4AudioReuseReport report, CancellationToken token)
    {
        var commonShortest = Math.Min(baseline.Length, candidate.Length);
        // Under 4000 samples no score is produced; this also guarantees BestLag's 1920-sample
        // margin fits.
        if (commonShortest < SampleRate / 2)
        {
            report.ComparedSeconds = commonShortest / (double)SampleRate;
            report.Summary = "公共音轨不足 0.5 秒，无法可靠判断混音复用。";
            report.Warnings.Add("未对过短音频生成复用百分比。");
            return;
        }
        // A positive lag means the candidate runs late. Baseline sample i pairs with candidate
        // sample i+lag.
        var lag = BestLag(baseline, candidate, token);
        var ai = Math.Max(0, -lag);
        var bj = Math.Max(0, lag);
        // For example, baseline 80000, candidate 80400 and lag +80 give ai=0, bj=80,
        // count=min(80000, 80320)=80000, i.e. 10 s and a 10 ms offset.
        var count = Math.Min(baseline.Length - ai, candidate.Length - bj);
        report.ComparedSeconds = count / (double)SampleRate;
        report.OffsetMilliseconds = lag * 1000.0 / SampleRate;
        // The absolute value counts a polarity-inverted copy as a full match.
        var waveform = Math.Abs(Correlation(baseline, candidate, ai, bj, count, 1));
        var spectral = SpectralSimilarity(baseline, candidate, ai, bj, count, token);
        var envelope = EnvelopeSimilarity(baseline, candidate, ai, bj, count);
        report.WaveformCorrelationPercent = Math.Round(waveform * 100, 3);
        report.SpectralSimilarityPercent = Math.Round(spectral * 100, 3);
        report.EnvelopeSimilarityPercent = Math.Round(envelope * 100, 3);
        // Waveform identity dominates; spectral/envelope dependence reduce
        // false alarms when the same sound has different loudness or filtering.
        var overall = 0.75 * waveform + 0.20 * spectral + 0.05 * envelope;
        // For example, waveform 0.9, spectral 0.8 and envelope 0.7 give 0.675+0.16+0.035 = 0.87,
        // i.e. 87%.
        report.SimilarityPercent = Math.Round(Math.Clamp(overall, 0, 1) * 100, 2);
        // Bands: 85% and above, 55% up to 85%, and below 55%.
        var level = report.SimilarityPercent >= 85 ? "高度相似" : report.SimilarityPercent >= 55 ? "仍有明显相似证据" : "相似证据较少";
        report.Summary = $"同编排混音复用 {report.SimilarityPercent:0.##}%（{level}），实际比较 {report.ComparedSeconds:0.##} 秒；不能据此拆分对白与背景音乐。";
        report.Warnings.Add("上述分档是本工具的混音证据提示，未根据任何短视频平台的内部阈值校准。改变音量或重新编码通常仍会被识别为同一段声音。");
    }

    /// <summary>
    /// Picks the shift in samples within ±MaximumLag that maximizes the absolute correlation, using
    /// sparse samples to keep the search cheap.
    /// </summary>
    static int BestLag(float[] first, float[] second, CancellationToken token)
    {
        // Both windows start MaximumLag samples in and leave room for a full ±960 shift, so no
        // index leaves either array.
        var usable = Math.Min(first.Length, second.Length) - MaximumLag * 2;
        if (usable <= SampleRate / 4) return 0;
        // The stride targets about 18000 sampled points: 300 s gives usable 2,398,080 and a stride
        // of 133.
        var pilotStride = Math.Max(4, usable / 18_000);
        var best = double.NegativeInfinity;
        var bestLag = 0;
        // The coarse pass tries every 4th lag, 481 lags in total, and checks cancellation every 16
        // lags.
        for (var raw = -MaximumLag; raw <= MaximumLag; raw += 4)
        {
            if ((raw + MaximumLag) % 64 == 0) token.ThrowIfCancellationRequested();
            var score = Math.Abs(Correlation(first, second, MaximumLag, MaximumLag + raw, usable, pilotStride));
            if (score > best) { best = score; bestLag = raw; }
        }
        var coarse = bestLag;
        // Refinement tries each lag within ±3 of the coarse winner. With strict '>' a tie keeps
        // the earlier lag.
        for (var raw = Math.Max(-MaximumLag, coarse - 3); raw <= Math.Min(MaximumLag, coarse + 3); raw++)
        {
            var score = Math.Abs(Correlation(first, second, MaximumLag, MaximumLag + raw, usable, pilotStride));
            if (score > best) { best = score; bestLag = raw; }
        }
        return bestLag;
    }
    /// <summary>
    /// Pearson correlation over every stride-th pair, computed in one pass from running sums.
    /// </summary>
    static double Correlation(float[] first, float[] second, int startA, int startB, int count, int stride)
    {
        var sumA = 0d; var sumB = 0d; var sumAA = 0d; var sumBB = 0d; var sumAB = 0d; var checkedCount = 0;
        for (var index = 0; index < count; index += stride)
        {
            var sampleA = first[startA + index]; var sampleB = second[startB + index];
            sumA += sampleA; sumB += sampleB; sumAA += sampleA * sampleA;
            sumBB += sampleB * sampleB; sumAB += sampleA * sampleB; checkedCount++;
        }
        if (checkedCount < 2) return 0;
        // Floating cancellation can make these slightly negative, so they are clamped before the
        // square root.
        var varianceA = sumAA - sumA * sumA / checkedCount;
        var varianceB = sumBB - sumB * sumB / checkedCount;
        var denominator = Math.Sqrt(Math.Max(0, varianceA) * Math.Max(0, varianceB));
        // A constant window on either side has no defined correlation and scores 0.
        return denominator < 1e-12 ? 0 : Math.Clamp((sumAB - sumA * sumB / checkedCount) / denominator, -1, 1);
    }

    /// <summary>
    /// Correlates per-100 ms log-RMS loudness curves. A uniform gain shifts every log value
    /// equally, and Pearson ignores that shift.
    /// </summary>
    static double EnvelopeSimilarity(float[] first, float[] second, int startA, int startB, int count)
    {
        var window = SampleRate / 10;
        var windows = count / window;
        var a = new float[windows];
        var b = new float[windows];
        for (var index = 0; index < windows; index++)
        {
            double energyA = 0, energyB = 0;
            for (var offset = index * window; offset < (index + 1) * window; offset++)
            {
                var sampleA = first[startA + offset]; var sampleB = second[startB + offset];
                energyA += sampleA * sampleA; energyB += sampleB * sampleB;
            }
            a[index] = (float)Math.Log10(1e-9 + Math.Sqrt(energyA / window));
            b[index] = (float)Math.Log10(1e-9 + Math.Sqrt(energyB / window));
        }
        // Negative correlation scores 0. At least 0.38 s of aligned audio is always present here,
        // so there are several windows to compare.
        return Math.Max(0, Correlation(a, b, 0, 0, windows, 1));
    }

    /// <summary>
    /// Averages, over non-quiet frames, how closely the two normalized 40-band energy distributions
    /// overlap.
    /// </summary>
    static double SpectralSimilarity(float[] first, float[] second, int startA, int startB, int count, CancellationToken token)
    {
        // Hann window, which tapers frame edges before the FFT.
        var window = Enumerable.Range(0, FrameSize)
            .Select(index => 0.5 - 0.5 * Math.Cos(2 * Math.PI * index / (FrameSize - 1)))
            .ToArray();
        // 41 edges: edge k = 45·(3850/45)^(k/40), so band 0 spans about 45–50.3 Hz.
        var edges = Enumerable.Range(0, Bands + 1)
            .Select(index => 45 * Math.Pow(3850 / 45.0, index / (double)Bands))
            .ToArray();
        var spectrumA = new Complex[FrameSize];
        var spectrumB = new Complex[FrameSize];
        var energyA = new double[Bands];
        var energyB = new double[Bands];
        var total = 0d; var frames = 0;
        for (var offset = 0; offset + FrameSize <= count; offset += FrameHop)
        {
            token.ThrowIfCancellationRequested();
            var rawEnergyA = 0d; var rawEnergyB = 0d;
            for (var index = 0; index < FrameSize; index++)
            {
                var sampleA = first[startA + offset + index]; var sampleB = second[startB + offset + index];
                rawEnergyA += sampleA * sampleA; rawEnergyB += sampleB * sampleB;
                spectrumA[index] = new Complex(sampleA * window[index], 0);
                spectrumB[index] = new Complex(sampleB * window[index], 0);
            }
            // A mean square under 1e-8 (RMS 1e-4, -80 dBFS) in either frame skips it, because
            // noise-level frames would dilute the average.
            if (rawEnergyA / FrameSize < 1e-8 || rawEnergyB / FrameSize < 1e-8) continue;
            Fft(spectrumA); Fft(spectrumB);
            Array.Clear(energyA); Array.Clear(energyB);
            var band = 0;
            // Bins 1..511 cover 7.8–3992 Hz. Bins under 45 Hz or at and above 3850 Hz are dropped.
            // The band index only moves forward because frequency rises with bin.
            for (var bin = 1; bin < FrameHop; bin++)
            {
                var frequency = bin * SampleRate / (double)FrameSize;
                if (frequency < edges[0] || frequency >= edges[^1]) continue;
                while (band + 1 < Bands && frequency >= edges[band + 1]) band++;
                energyA[band] += spectrumA[bin].Magnitude * spectrumA[bin].Magnitude;
                energyB[band] += spectrumB[bin].Magnitude * spectrumB[bin].Magnitude;
            }
            var sumA = energyA.Sum(); var sumB = energyB.Sum();
            if (sumA <= 1e-12 || sumB <= 1e-12) continue;
            // Summing sqrt(pA·pB) over normalized band shares gives 1 for identical spectral shape
            // at any gain and 0 for disjoint bands.
            var product = 0d;
            for (var index = 0; index < Bands; index++)
                product += Math.Sqrt((energyA[index] / sumA) * (energyB[index] / sumB));
            total += Math.Clamp(product, 0, 1); frames++;
        }
        // Returns 0 if every frame was quiet.
        return frames == 0 ? 0 : total / frames;
    }

    /// <summary>
    /// In-place iterative radix-2 forward FFT without scaling. The length must be a power of two;
    /// the 1024-sample frames satisfy this.
    /// </summary>
    static void Fft(Complex[] values)
    {
        // Reorders the input into bit-reversed index order; j tracks the bit-reversed value of i.
        for (int i = 1, j = 0; i < values.Length; i++)
        {
            var bit = values.Length >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) (values[i], values[j]) = (values[j], values[i]);
        }
        // Butterfly passes double the block length each time, using twiddle factors
        // e^(-2πi·k/length).
        for (var length = 2; length <= values.Length; length <<= 1)
        {
            var step = Complex.FromPolarCoordinates(1, -2 * Math.PI / length);
            for (var start = 0; start < values.Length; start += length)
            {
                var current = Complex.One;
                for (var index = 0; index < length / 2; index++)
                {
                    var even = values[start + index];
                    var odd = values[start + index + length / 2] * current;
                    values[start + index] = even + odd;
                    values[start + index + length / 2] = even - odd;
                    current *= step;
                }
            }
        }
    }

    // 保留边界段并输出有效时长加权，
    // 而不是截取开头冒充完整报告。单段输出与短视频完全复用同一路径；
    // 分块窗口不拟合全局时间漂移，因此报告说明这是边界化分块证据。
    private static async Task<V4AudioReuseReport> CompareLongAsync(
        V4AudioReuseReport report, VideoInfo baseline, VideoInfo candidate, string folder,
        Action<string> progress, CancellationToken token)
    {
        // Chunk boundaries come from probed durations, so the duration policy must accept both
        // before any work starts.
        if (!V5DurationPolicy.Valid(baseline.Duration) || !V5DurationPolicy.Valid(candidate.Duration))
            throw new IOException("音频检测需要有效完整时长。");
        report.HasBaselineAudio = baseline.AudioTracks > 0;
        report.HasCandidateAudio = candidate.AudioTracks > 0;
        report.BaselineSeconds = baseline.Duration;
        report.CandidateSeconds = candidate.Duration;
        report.Method = "完整音轨按连续5分钟分块检测；每块使用既有8kHz波形、频带和响度算法，按实际有效时长加权；逐块检查静音和边界，不截取开头冒充完整检测。";
        report.Warnings.Add("分块汇总是本机混音复用证据，不是平台重复概率；静音块不记为零分，分块对齐结果不等同于一次全局偏移拟合。");
        // Only the shared span is chunked. For example, 650 s gives chunks starting at 0, 300 and
        // 600 s, lasting 300, 300 and 50 s.
        var seconds = Math.Min(baseline.Duration, candidate.Duration);
        var parts = new List<(double Start, V4AudioReuseReport Value)>();
        using var baselinePcm = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var candidatePcm = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        if (report.HasBaselineAudio && report.HasCandidateAudio)
        {
            // SilenceRms serves here only as a 0.0001 s tolerance, so a rounding-sized remainder
            // does not start an empty chunk.
            for (var start = 0d; start < seconds - SilenceRms; start += 300)
            {
                token.ThrowIfCancellationRequested();
                var duration = Math.Min(300, seconds - start);
                // A six-digit chunk index keeps folders in order; each chunk's nested report and
                // temporary files go there.
                var partFolder = Path.Combine(folder, "audio-part-" + parts.Count.ToString("D6", CultureInfo.InvariantCulture));
                Directory.CreateDirectory(partFolder);
                var left = Path.Combine(partFolder, "baseline.wav");
                var right = Path.Combine(partFolder, "candidate.wav");
                progress($"完整音轨分段检测 · {start:0.##}–{start + duration:0.##}/{seconds:0.##}秒");
                // -ss before -i seeks the input. -y lets a rerun overwrite WAVs left in the same
                // chunk folder.
                foreach (var extraction in new[]{(baseline.Path,left),(candidate.Path,right)})
                    await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,new[]{"-v","error","-nostdin","-y","-ss",start.ToString("0.########",CultureInfo.InvariantCulture),"-i",extraction.Item1,"-t",duration.ToString("0.########",CultureInfo.InvariantCulture),"-map","0:a:0","-vn","-ac","1","-ar","8000","-c:a","pcm_s16le",extraction.Item2},partFolder,token);
                // Each chunk is cut to at most 300 s, within the 300.1 s limit that routes the
                // nested call to the short path. Its progress is discarded.
                var partReport=await CompareAsync(left,right,partFolder,_=>{},token);
                // The allowed shortfall is 50 ms plus the alignment offset: a 300 s chunk at 10 ms
                // offset must compare at least 299.94 s. Silent or sub-0.5 s chunks report the
                // shorter length here.
                if (Math.Abs(partReport.ComparedSeconds-duration)>0.05+Math.Abs(partReport.OffsetMilliseconds)/1000.0) throw new IOException("分块音轨没有完整覆盖请求范围，不生成部分检测报告。");
                parts.Add((start,partReport));
                // WaveFileReader yields only sample data, so these hashes cover the concatenated
                // chunk PCM and not the WAV headers.
                HashEntireFile(left,baselinePcm,token); HashEntireFile(right,candidatePcm,token);
            }
            // The total includes silent chunks, but WeightedPercent weights only chunks whose
            // selected value is present.
            report.ComparedSeconds = parts.Sum(part => part.Value.ComparedSeconds);
            report.BaselinePcmHash = Convert.ToHexString(baselinePcm.GetHashAndReset());
            report.CandidatePcmHash = Convert.ToHexString(candidatePcm.GetHashAndReset());
            report.SimilarityPercent = WeightedPercent(value => value.SimilarityPercent, parts);
            report.WaveformCorrelationPercent = WeightedPercent(value => value.WaveformCorrelationPercent, parts);
            report.SpectralSimilarityPercent = WeightedPercent(value => value.SpectralSimilarityPercent, parts);
            report.EnvelopeSimilarityPercent = WeightedPercent(value => value.EnvelopeSimilarityPercent, parts);
            report.BaselineRmsDb = WeightedPercent(value => value.BaselineRmsDb, parts);
            report.CandidateRmsDb = WeightedPercent(value => value.CandidateRmsDb, parts);
            report.OffsetMilliseconds = WeightedPercent(value => value.OffsetMilliseconds, parts) ?? 0;
            // The whole track counts as silent only when every chunk of that side was silent.
            report.BaselineSilent = parts.All(part => part.Value.BaselineSilent);
            report.CandidateSilent = parts.All(part => part.Value.CandidateSilent);
            report.IsSilent = report.BaselineSilent || report.CandidateSilent;
            report.Summary = report.SimilarityPercent is null
                ? "完整音轨已分段检查，但缺少足够的非静音对照，不能给出混音复用分数。"
                : $"已完整检测{report.ComparedSeconds:0.##}秒混音，分块有效时长加权参考分{report.SimilarityPercent:0.##}/100。";
            // Chunks without a score are counted and reported instead of being averaged in as
            // zero.
            var exceptionalBlocks=parts.Count(part=>part.Value.SimilarityPercent is null); if (exceptionalBlocks>0) report.Warnings.Add($"{exceptionalBlocks}/{parts.Count}块没有有意义的非静音对照，没有将其记作0%复用。");
        }
        else report.Summary = "基线或成片缺少音轨，无法给出混音复用分数。";
        // Fixed 0.25 s tolerance here, unlike the short path's 2% rule.
        if (Math.Abs(baseline.Duration-candidate.Duration)>0.25) report.Warnings.Add("输入时长不同，音频对照只覆盖公共范围；多出部分没有配对比较。");
        // BaselineHash and CandidateHash were set by the outer CompareAsync before branching here,
        // so this compares against the start-of-run state.
        if (report.BaselineHash!=await HashFileAsync(baseline.Path,token) || report.CandidateHash!=await HashFileAsync(candidate.Path,token)) throw new IOException("分段检测期间来源变化，不采用旧报告。");
        // Index of chunk reports, so each chunk's evidence can be traced back.
        await JsonStore.SaveAsync(Path.Combine(folder,"完整音轨分段证据.json"),parts.Select(part=>new{part.Start,Duration=part.Value.ComparedSeconds,part.Value.FilePath,part.Value.EvidenceHash,part.Value.BaselineHash,part.Value.CandidateHash}).ToArray(),token);
        report.EvidenceHash=Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(report,JsonStore.Options))));
        report.FilePath=Path.Combine(folder,"音频复用报告_"+Guid.NewGuid().ToString("N")+".json");
        await JsonStore.SaveAsync(report.FilePath,report,token);
        return report;
    }
    /// <summary>
    /// Feeds a WAV's decoded sample bytes into the shared incremental hash, checking cancellation
    /// per 64 KiB block.
    /// </summary>
    private static void HashEntireFile(string path,IncrementalHash hash,CancellationToken token)
    {
        using var stream=new WaveFileReader(path);var buffer=new byte[64*1024];int read;
        while((read=stream.Read(buffer,0,buffer.Length))>0){token.ThrowIfCancellationRequested();hash.AppendData(buffer,0,read);}
    }
    /// <summary>
    /// Time-weighted mean over chunks whose value is present: 80 over 300 s and 60 over 120 s give
    /// (24000+7200)/420 ≈ 74.29. It returns null when no chunk qualifies.
    /// </summary>
    private static double? WeightedPercent(Func<V4AudioReuseReport,double?> select,List<(double Start,V4AudioReuseReport Value)> parts)
    {
        var considered=parts.Where(part=>select(part.Value).HasValue).ToArray();var duration=considered.Sum(part=>part.Value.ComparedSeconds);
        return duration<=0?null:considered.Sum(part=>select(part.Value)!.Value*part.Value.ComparedSeconds)/duration;
    }
}
