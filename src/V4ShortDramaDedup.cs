/*
 * Applies the optional picture treatment of a short-drama task and measures how far a rendered
 * preview or export still resembles its source episodes. ApplyPreset and Validate keep the options
 * within fixed ranges. PrepareAsync renders the sticker to a PNG named by its inputs and records
 * its path, hash and probe; ApplyDocument requires that record when it rewrites each video clip's
 * frame, colour and animation and adds a sticker track on top. CheckAsync hashes the candidate and
 * episodes, renders or reuses an untreated baseline of the same plan, samples all three at two
 * frames a second into 32 × 32 descriptors, scores them and writes JSON and HTML reports.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace VideoWorkbench;

/// <summary>
/// The CPU picture treatment of a short-drama task (filter, mirror, colour, edge crop, slight zoom,
/// sticker) and the before/after check of a preview or export against the source episodes and an
/// untreated render of the same plan.
/// </summary>
internal static class V4ShortDramaDedup
{
    /// <summary>
    /// These are the allowed values that Validate checks Preset, Filter and StickerCorner against.
    /// </summary>
    internal static readonly string[] Presets = ["off", "light", "balanced", "strong"];
    internal static readonly string[] Filters = ["原画", "自然明亮", "温暖柔和", "清冷通透", "黑白"];
    internal static readonly string[] Corners = ["左上", "右上", "左下", "右下"];

    // Samples per second of every compared video; consecutive samples also give the motion values.
    private const double SampleRate = 2;
    /// <summary>
    /// Each sample is scaled to Side × Side pixels, 1024 in all, which SampleAsync averages in 4 ×
    /// 4 blocks into an 8 × 8 layout.
    /// </summary>
    private const int Side = 32;

    /// <summary>
    /// Sets strength, filter, colour, crop and zoom for a preset. Mirroring and the sticker are left
    /// as the user chose them: a preset never adds a flip or a sticker on its own.
    /// </summary>
    internal static void ApplyPreset(V4ShortDramaDedupOptions options, string preset)
    {
        // An unknown preset throws from the switch below before any property is written, so the
        // options stay unchanged.
        ArgumentNullException.ThrowIfNull(options);
        (string filter, double contrast, double saturation, double brightness, double warmth, double crop, bool zoom) = preset switch
        {
            "off" => ("原画", 1.0, 1.0, 0.0, 0.0, 0.0, false),
            "light" => ("原画", 1.03, 1.04, .01, 0.0, .008, false),
            "balanced" => ("自然明亮", 1.0, 1.0, 0.0, 0.0, .015, false),
            "strong" => ("自然明亮", 1.06, 1.08, .015, .08, .03, true),
            _ => throw new ArgumentException("请选择有效的画面处理强度。")
        };
        // Only "off" disables the treatment. It also resets colour to neutral (contrast and
        // saturation 1, brightness and warmth 0) and crop to zero.
        options.Preset = preset;
        options.Enabled = preset != "off";
        options.Filter = filter;
        options.Contrast = contrast;
        options.Saturation = saturation;
        options.Brightness = brightness;
        options.Warmth = warmth;
        options.CropPercent = crop;
        options.DynamicZoom = zoom;
    }

    /// <summary>Checks every value against the ranges the treatment dialog offers.</summary>
    internal static void Validate(V4ShortDramaDedupOptions options)
    {
        // Problems are reported as IOException, as with a damaged saved task, rather than as
        // argument errors.
        if (options is null)
            throw new IOException("组合处理设置缺失，请恢复完整的短剧任务。");
        if (!Presets.Contains(options.Preset) || !Filters.Contains(options.Filter))
            throw new IOException("画面处理强度或滤镜无效，请重新选择。");
        // In also rejects NaN and infinity, so a corrupted saved value fails here rather than
        // reaching a render.
        if (!In(options.Brightness, -.1, .1) || !In(options.Contrast, .85, 1.25) || !In(options.Saturation, .8, 1.25) ||
            !In(options.Warmth, -.3, .3) || !In(options.CropPercent, 0, .08))
            throw new IOException("亮度、对比、饱和、冷暖或边缘裁切超出范围，请重新调整。");
        // Sticker fields are checked even while the sticker is off. A saved task must therefore
        // always carry a known kind and corner and non-null strings.
        if (options.StickerKind is not ("文字" or "图片") || !Corners.Contains(options.StickerCorner) ||
            options.StickerText is null || options.StickerText.Length > 60 ||
            options.StickerImagePath is null || options.StickerImagePath.Length > 4096 ||
            !In(options.StickerOpacity, .15, 1) || !In(options.StickerWidthPercent, 3, 30))
            throw new IOException("贴纸类型、位置、文字、透明度或宽度无效，请重新设置。");
        // Only an enabled treatment with an enabled sticker needs content: text for the text kind,
        // an image path otherwise. Whitespace alone counts as empty.
        if (options.Enabled && options.StickerEnabled &&
            (options.StickerKind == "文字" ? string.IsNullOrWhiteSpace(options.StickerText) : string.IsNullOrWhiteSpace(options.StickerImagePath)))
            throw new IOException(options.StickerKind == "文字" ? "请输入贴纸文字。" : "请选择存在的贴纸图片。");
        // The prepared sticker is either absent as a whole or a complete handle: path, full hash
        // and the probe of an image.
        bool prepared = options.StickerPreparedPath is { Length: > 0 };
        // A null path or hash is always invalid. With a path, the hash must be 64 hex digits and
        // the info an image probe of that same path; without one, the hash must be empty and the
        // info null.
        if (options.StickerPreparedPath is null || options.StickerPreparedPath.Length > 4096 || options.StickerPreparedHash is null ||
            (prepared
                ? options.StickerPreparedHash.Length != 64 || !options.StickerPreparedHash.All(Uri.IsHexDigit) ||
                  options.StickerPreparedInfo is not { Kind: MediaKind.Image } info || info.Path != options.StickerPreparedPath
                : options.StickerPreparedHash.Length != 0 || options.StickerPreparedInfo is not null))
            throw new IOException("贴纸准备记录不完整，请重新制作预览。");
    }

    private static bool In(double value, double minimum, double maximum) => double.IsFinite(value) && value >= minimum && value <= maximum;

    /// <summary>
    /// Renders the sticker onto a transparent canvas of the output's shape, in the chosen corner,
    /// and records the file. A file already made for the same inputs is reused, so the plan
    /// fingerprint stays the same between preview and export.
    /// </summary>
    internal static async Task PrepareAsync(V4ShortDramaSession session, CancellationToken token)
    {
        V4ShortDramaDedupOptions options = session.Dedup;
        Validate(options);
        // There is nothing to prepare when the treatment or sticker is off or the plan is empty.
        // Any earlier prepared fields are left as they are.
        if (!options.Enabled || !options.StickerEnabled || session.Plan.Count == 0)
            return;
        // The output aspect is resolved against the display aspect of the first planned shot's
        // source.
        V4ShortDramaShot shot = session.Shots.FirstOrDefault(item => item.Id == session.Plan[0])
            ?? throw new IOException("编排中的片段缺少来源，请重新选择片段。");
        VideoInfo first = session.Sources.FirstOrDefault(source => source.Id == shot.SourceId)?.Info
            ?? throw new IOException("编排中的片段缺少来源，请重新选择片段。");
        (int width, int height) = Canvas(CanvasRatios.Aspect(session.OutputAspect, first.DisplayAspect));
        bool image = options.StickerKind == "图片";
        string imageHash = "";
        if (image)
        {
            if (!File.Exists(options.StickerImagePath))
                throw new IOException("贴纸图片已移动或不存在，请重新选择。");
            // The image enters the key by its content hash, so replacing the picture at the same
            // path gives a new key and a new sticker file.
            imageHash = await HashFileAsync(options.StickerImagePath, token);
        }
        // The key is the SHA-256 of the serialized inputs. Text is left out for an image sticker,
        // so editing hidden text does not change the file.
        string key = Hash(new
        {
            version = 1, options.StickerKind, text = image ? "" : options.StickerText, imageHash,
            options.StickerCorner, options.StickerWidthPercent, width, height
        });
        string folder = Path.Combine(session.Folder, "贴纸");
        // The first 24 hex digits of the key name the file, so equal inputs always map to the same
        // path.
        string target = Path.Combine(folder, key[..24] + ".png");
        // Reuse happens only when the recorded path is this target, the file is still there and
        // its hash matches the record. Nothing is then written and the prepared fields keep their
        // values.
        if (string.Equals(options.StickerPreparedPath, target, StringComparison.OrdinalIgnoreCase) && File.Exists(target) &&
            options.StickerPreparedHash == await HashFileAsync(target, token))
            return;
        var engine = new Transcoder();
        // An existing target is not rendered again even when the record differs; it is probed and
        // recorded below.
        if (!File.Exists(target))
        {
            Directory.CreateDirectory(folder);
            // Sticker width is a percentage of the canvas width rounded to an even count, at least
            // 2: 1080 × 10 % = 108, halved to 54, doubled back to 108.
            int stickerWidth = Math.Max(2, (int)Math.Round(width * options.StickerWidthPercent / 100 / 2) * 2);
            // The margin is 4 % of the short side, e.g. 43 pixels on a 1080 × 1920 canvas.
            int margin = (int)Math.Round(Math.Min(width, height) * .04);
            // The corner name's first character gives the side and its last the edge. The opposite
            // placements use W-w-margin and H-h-margin, measured from the right or bottom edge.
            bool left = options.StickerCorner.StartsWith('左'), top = options.StickerCorner.EndsWith('上');
            string x = left ? margin.ToString(CultureInfo.InvariantCulture) : $"W-w-{margin}";
            string y = top ? margin.ToString(CultureInfo.InvariantCulture) : $"H-h-{margin}";
            // A fully transparent black RGBA canvas, so only the sticker is visible in the PNG.
            string canvas = $"color=c=black@0:s={width}x{height},format=rgba";
            // The picture is written under a temporary name and moved into place, so a file with
            // the final name is always complete.
            string temporary = Path.Combine(folder, key[..24] + "_" + Guid.NewGuid().ToString("N")[..8] + ".png");
            try
            {
                if (image)
                    await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", canvas,
                        "-i", options.StickerImagePath, "-filter_complex",
                        $"[1:v]scale={stickerWidth}:-2,format=rgba[sticker];[0:v][sticker]overlay=x={x}:y={y}:format=auto,format=rgba",
                        "-frames:v", "1", temporary], folder, token);
                else
                {
                    // Text stickers need this font file from the system Fonts folder; without it
                    // only image stickers can be made.
                    string font = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "msyh.ttc");
                    if (!File.Exists(font)) throw new IOException("系统缺少微软雅黑字体，不能生成文字贴纸；可以改用图片贴纸。");
                    string text = options.StickerText.Trim();
                    // Wide (CJK) characters count as one em and others as about half, so the text
                    // comes out close to the chosen width.
                    double ems = text.Sum(character => character >= 0x2E80 ? 1.0 : .58);
                    // For example, two wide characters and two others give 1 + 1 + 0.58 + 0.58 =
                    // 3.16 ems. A 108-pixel sticker then gives floor(34.2) = 34, kept between 12
                    // and a sixth of the canvas height.
                    double fontSize = Math.Clamp(Math.Floor(stickerWidth / Math.Max(1, ems)), 12, height / 6.0);
                    // The text goes through a UTF-8 file without BOM, with expansion=none, so its
                    // characters are neither read as filter syntax nor expanded. The name is
                    // relative because ffmpeg runs in this folder.
                    string textFile = key[..24] + ".txt";
                    await File.WriteAllTextAsync(Path.Combine(folder, textFile), text, new UTF8Encoding(false), token);
                    // The dark box extends 30 % of the font size around the text. Adding it to the
                    // offsets puts the box edge, not the glyphs, at the margin.
                    int box = (int)Math.Round(fontSize * .3);
                    await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "lavfi", "-i", canvas, "-vf",
                        $"drawtext=expansion=none:fontfile='{font.Replace('\\', '/').Replace(":", "\\:", StringComparison.Ordinal)}':textfile={textFile}" +
                        $":fontcolor=white:fontsize={N(fontSize)}:box=1:boxcolor=black@0.45:boxborderw={box}" +
                        $":x={(left ? (margin + box).ToString(CultureInfo.InvariantCulture) : $"w-text_w-{margin + box}")}" +
                        $":y={(top ? (margin + box).ToString(CultureInfo.InvariantCulture) : $"h-text_h-{margin + box}")},format=rgba",
                        "-frames:v", "1", temporary], folder, token);
                }
                if (!File.Exists(temporary) || new FileInfo(temporary).Length == 0)
                    throw new IOException("贴纸没有生成，请检查贴纸图片或文字。");
                // Cancellation is checked before the move, so a cancelled run never leaves a file
                // under the final name. The finally block removes the temporary one.
                token.ThrowIfCancellationRequested();
                File.Move(temporary, target);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        // The probe confirms an image of exactly the canvas size, whether it was just rendered or
        // found from an earlier run.
        VideoInfo info = await engine.ProbeAsync(target, token);
        if (info.Kind != MediaKind.Image || info.Width != width || info.Height != height)
            throw new IOException("贴纸画面尺寸不正确，请删除任务中的贴纸文件夹后重新制作预览。");
        options.StickerPreparedPath = info.Path;
        options.StickerPreparedHash = await HashFileAsync(target, token);
        options.StickerPreparedInfo = info;
    }

    /// <summary>A canvas with a long side of 1920 pixels and even dimensions.</summary>
    private static (int Width, int Height) Canvas(double aspect)
    {
        // Rounds to the nearest even value, halves away from zero, with a minimum of 2. Aspect
        // 2.35 gives 1920 / 2.35 = 817.02, half 408.51, rounded to 409, so 818.
        static int Even(double value) => Math.Max(2, (int)Math.Round(value / 2, MidpointRounding.AwayFromZero) * 2);
        // Landscape and square canvases fix the width at 1920; portrait ones fix the height, e.g.
        // 9:16 gives 1080 × 1920.
        return aspect >= 1 ? (1920, Even(1920 / aspect)) : (Even(1920 * aspect), 1920);
    }

    /// <summary>
    /// Applies the treatment to the picture clips of a built plan and lays the prepared sticker
    /// over the whole timeline. A disabled treatment leaves the document as it is.
    /// </summary>
    internal static CompositionDocument ApplyDocument(V4ShortDramaSession session, CompositionDocument document)
    {
        V4ShortDramaDedupOptions options = session.Dedup;
        Validate(options);
        // Disabled options return the document untouched. Otherwise the same document is changed
        // in place and returned.
        if (!options.Enabled)
            return document;
        ColorTreatment look = options.Filter == "原画" ? new ColorTreatment() : VisualTreatments.Colors[options.Filter];
        // Brightness and warmth add to the look, while contrast and saturation multiply it, each
        // clamped: a look contrast of 1.1 with 1.06 gives 1.166.
        var color = new ColorTreatment(
            Math.Clamp(look.Brightness + options.Brightness, -.3, .3), Math.Clamp(look.Contrast * options.Contrast, .5, 1.5),
            Math.Clamp(look.Saturation * options.Saturation, 0, 2), Math.Clamp(look.Warmth + options.Warmth, -1, 1));
        // Only video clips on picture tracks are changed; images and audio-only tracks keep their
        // settings.
        foreach (CompositionTrack track in document.Project.Tracks.Where(track => !track.AudioOnly))
        {
            for (int index = 0; index < track.Clips.Count; index++)
            {
                CompositionClip clip = track.Clips[index];
                if (clip.Info.Kind != MediaKind.Video)
                    continue;
                FrameAdjustment frame = clip.Frame ?? new FrameAdjustment();
                // across and down are the visible fractions left after the existing crop. With 0.1
                // already cut on each side and a crop of 0.015, 0.8 × 0.015 = 0.012 more is cut
                // from left and right.
                double crop = options.CropPercent, across = 1 - frame.Left - frame.Right, down = 1 - frame.Top - frame.Bottom;
                // The same share is cut from every side of the visible area, so the picture keeps
                // its shape and is enlarged slightly to the same place on the canvas.
                frame = frame with
                {
                    Mirrored = frame.Mirrored != options.Mirrored,
                    Left = frame.Left + across * crop, Right = frame.Right + across * crop,
                    Top = frame.Top + down * crop, Bottom = frame.Bottom + down * crop
                };
                // Mirrored is toggled with !=, so enabling mirroring turns an already mirrored
                // clip back. The result is validated before it replaces the clip's frame.
                frame.Validate();
                // Neighbouring clips alternate between a slow push in and a slow pull out.
                VisualAnimation? animation = options.DynamicZoom && clip.Animation is null
                    ? new VisualAnimation(StartScale: index % 2 == 0 ? 1 : 1.05, EndScale: index % 2 == 0 ? 1.05 : 1, FadeIn: 0, FadeOut: 0)
                    : clip.Animation;
                // A neutral combined colour keeps the clip's own colour instead of overwriting it.
                // The clip is replaced by a with-copy.
                track.Clips[index] = clip with { Frame = frame, Color = color == new ColorTreatment() ? clip.Color : color, Animation = animation };
            }
        }
        if (options.StickerEnabled)
        {
            // ApplyDocument does not prepare the sticker itself; PrepareAsync must have run for
            // the current options.
            if (options.StickerPreparedInfo is not { } sticker || options.StickerPreparedPath.Length == 0)
                throw new IOException("贴纸尚未准备，请重新制作预览。");
            // First throws if no picture track has a video clip. The earliest clip sets the aspect
            // the sticker must match.
            CompositionClip firstClip = document.Project.Tracks.Where(track => !track.AudioOnly).SelectMany(track => track.Clips)
                .Where(clip => clip.Info.Kind == MediaKind.Video).OrderBy(clip => clip.At).First();
            double canvas = CanvasRatios.Aspect(session.OutputAspect, firstClip.Info.DisplayAspect);
            // The tolerance is 1 %: for a 9:16 canvas of 0.5625, the sticker aspect may differ by
            // up to about 0.0056.
            if (Math.Abs(sticker.DisplayAspect - canvas) > .01 * canvas)
                throw new IOException("贴纸与当前画幅不一致，请重新制作预览。");
            double duration = document.Project.Duration;
            // StableId gives the same track and clip ids on every build of the same session.
            var track = new CompositionTrack { Id = StableId(session.Id + ".sticker"), Name = "贴纸" };
            track.Clips.Add(new CompositionClip(StableId(session.Id + ".sticker.clip"), sticker.Path, sticker, 0, 0, duration,
                true, new FrameAdjustment(), Opacity: options.StickerOpacity));
            // The first track is drawn on top of the others.
            document.Project.Tracks.Insert(0, track);
            // The sticker is added to the library once, with paths matched without regard to case.
            if (!document.Library.Any(info => info.Path.Equals(sticker.Path, StringComparison.OrdinalIgnoreCase)))
                document.Library.Add(sticker);
        }
        return document;
    }

    /// <summary>
    /// Compares a preview or export with the episodes it uses and with an untreated render of the
    /// same plan, using coarse descriptors of sampled frames (colour, structure and motion), and
    /// writes an HTML report beside the task. At most 10 references totalling 30 minutes, and at
    /// most 5 minutes of output.
    /// </summary>
    internal static async Task<V4ShortDramaDedupReport> CheckAsync(V4ShortDramaSession session, string path, Action<string> progress,
        CancellationToken token, bool generatedVisualCandidate = false)
    {
        // The plan fingerprint also names the check folder through its first 20 characters.
        string fingerprint = V4ShortDramaProduction.PlanFingerprint(session);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            throw new IOException("请先制作预览或导出成片，再检测。");
        string candidate = Path.GetFullPath(path);
        bool Same(string? other) => !string.IsNullOrWhiteSpace(other) && string.Equals(Path.GetFullPath(other), candidate, StringComparison.OrdinalIgnoreCase);
        // Same compares full paths ignoring case, and empty paths never match. A file that is both
        // export and preview counts as the export.
        bool isExport = Same(session.ExportPath), isPreview = !isExport && Same(session.PreviewPath);
        var shots = session.Shots.ToDictionary(shot => shot.Id);
        var sources = session.Sources.ToDictionary(source => source.Id);
        // Plan ids index the dictionaries directly, so a plan naming an unknown shot or source
        // throws KeyNotFoundException.
        V4ShortDramaShot[] plan = session.Plan.Select(id => shots[id]).ToArray();
        // Each episode is compared once, in the order it first appears in the plan.
        V4ShortDramaSource[] references = plan.Select(shot => sources[shot.SourceId]).DistinctBy(source => source.Id).ToArray();
        if (references.Any(source => string.Equals(Path.GetFullPath(source.Info.Path), candidate, StringComparison.OrdinalIgnoreCase)))
            throw new IOException("检测对象不能是原视频，请选择预览或导出的成片。");
        if (references.Length > 10 || references.Sum(source => source.Info.Duration) > 1800)
            throw new IOException("普通指纹比较最多支持10份参考、合计30分钟，请减少编排使用的分集后再检测。");
        progress("核对待检文件与原视频");
        string candidateHash = await HashFileAsync(candidate, token);
        // Only a known export or preview has a recorded hash to match; any other file is checked
        // without one.
        string recorded = isExport ? session.ExportHash : isPreview ? session.PreviewHash : "";
        if (recorded.Length > 0 && !string.Equals(recorded, candidateHash, StringComparison.OrdinalIgnoreCase))
            throw new IOException("待检文件已被替换或修改，请重新制作后再检测。");
        var engine = new Transcoder();
        VideoInfo candidateInfo = await engine.ProbeAsync(candidate, token);
        if (candidateInfo.Kind != MediaKind.Video)
            throw new IOException("待检文件没有可读取的画面。");
        if (candidateInfo.Duration > 300.5)
            throw new IOException("检测支持最长5分钟的成片，请缩短编排后再检测。");
        var sourceHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (V4ShortDramaSource source in references)
        {
            string hash = await HashFileAsync(source.Info.Path, token);
            // Each episode must still match its stored Hash. The hashes are kept, keyed by path
            // ignoring case, for the check after sampling.
            if (!string.Equals(hash, source.Hash, StringComparison.OrdinalIgnoreCase))
                throw new IOException("原视频已变化：" + source.Name + "。请恢复原片后再检测。");
            sourceHashes[source.Info.Path] = hash;
        }
        double fullPlan = plan.Sum(shot => shot.Seconds);
        // Only the overlap is compared: a 30-second preview of a 90-second plan gives 30 seconds.
        double compared = Math.Min(candidateInfo.Duration, fullPlan);
        // Runs for one plan share a folder. The work folder is unique per run and removed in the
        // outer finally block.
        string folder = Path.Combine(session.Folder, "检测", fingerprint[..20]);
        Directory.CreateDirectory(folder);
        string work = Path.Combine(folder, "采样_" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(work);
        try
        {
            progress("生成同编排未处理基线");
            // The baseline covers exactly the compared seconds, so candidate and baseline samples
            // line up index by index.
            string baseline = await BaselineAsync(session, plan, sources, compared, folder, progress, token);
            string baselineHash = await HashFileAsync(baseline, token);
            progress("抽样待检文件");
            Samples after = await SampleAsync(engine, candidate, compared, work, "candidate", token);
            progress("抽样未处理基线");
            Samples before = await SampleAsync(engine, baseline, compared, work, "baseline", token);
            var referenceSamples = new List<(V4ShortDramaSource Source, Samples Samples)>();
            foreach (V4ShortDramaSource source in references)
            {
                progress("抽样原视频 · " + source.Name);
                // Episodes are sampled in full, with no time limit, so a shot can match anywhere
                // in them.
                referenceSamples.Add((source, await SampleAsync(engine, source.Info.Path, null, work, source.Id.ToString("N"), token)));
            }
            progress("比较画面、运动与时长");
            var report = new V4ShortDramaDedupReport
            {
                Fingerprint = fingerprint, CandidatePath = candidate, CandidateHash = candidateHash,
                BaselinePath = baseline, BaselineHash = baselineHash, SourceHashes = sourceHashes,
                IsPreview = isPreview, ComparedSeconds = Math.Round(compared, 3), FullPlanSeconds = Math.Round(fullPlan, 3)
            };
            // Each episode is scored separately; the report keeps the highest, as the closest match.
            var scores = referenceSamples.Select(item => (item.Source, BeforeVideo: VideoScore(before, item.Samples), AfterVideo: VideoScore(after, item.Samples),
                BeforeImage: ImageScore(before, item.Samples), AfterImage: ImageScore(after, item.Samples))).ToArray();
            // Max over nullable doubles skips nulls and returns null only when every episode
            // yielded no score.
            report.BeforeVideoScore = scores.Max(item => item.BeforeVideo);
            report.AfterVideoScore = scores.Max(item => item.AfterVideo);
            report.BeforeImageScore = scores.Max(item => item.BeforeImage);
            report.AfterImageScore = scores.Max(item => item.AfterImage);
            report.AlignedVideoScore = AlignedVideoScore(after, before);
            report.AlignedImageScore = AlignedImageScore(after, before);
            (report.OriginalPicturePercent, report.LongestSourceRunSeconds) = generatedVisualCandidate ? (0d, 0d) : Coverage(plan, compared);
            foreach (var item in scores)
            {
                // Keys include episode number and name. Two episodes with the same number and name
                // share one entry, the later overwriting.
                report.Details[$"处理前 · 第{item.Source.Number}集 {item.Source.Name}"] = Score(item.BeforeVideo);
                report.Details[$"处理后 · 第{item.Source.Number}集 {item.Source.Name}"] = Score(item.AfterVideo);
            }
            report.Details["参考视频"] = references.Length.ToString(CultureInfo.InvariantCulture);
            report.Details["待检抽样帧"] = after.Frames.Count.ToString(CultureInfo.InvariantCulture);
            report.Details["画面处理"] = session.Dedup.Enabled ? session.Dedup.Preset + " · " + session.Dedup.Filter : "保持原画";
            // The partial-check warning appears for every preview and whenever more than 0.15 s of
            // the plan was not compared.
            if (isPreview || compared + .15 < fullPlan)
                report.Warnings.Add($"只检测了开头{compared:0.##}秒，完整方案为{fullPlan:0.##}秒；完整内容请检测导出成片。");
            if (generatedVisualCandidate)
                report.Warnings.Add("待检画面为重新生成的画面，与基线的对齐比较只说明画面变化，不表示剧情来源不同。");
            if (session.Dedup.Enabled && session.Dedup.Mirrored)
                report.Warnings.Add("左右翻转会明显降低结构分，但画面内容并未改变；不要把翻转后的降分当作去重依据。");
            if (after.Frames.Count < 3)
                report.Warnings.Add("待检文件可用抽样画面很少，分数参考价值有限。");
            report.Summary = $"视频参考分：处理前 {Score(report.BeforeVideoScore)}，处理后 {Score(report.AfterVideoScore)}；与同编排未处理基线 {Score(report.AlignedVideoScore)}。\n" +
                             $"图像采样：处理前 {Score(report.BeforeImageScore)}，处理后 {Score(report.AfterImageScore)}；比较 {compared:0.##} 秒，参考 {references.Length} 份。\n" +
                             "分数是有限采样的粗特征比较，不是相同像素的比例，也不是平台重复概率。";
            // The file and the episodes must be unchanged after sampling, so the report describes
            // exactly the files named in it.
            if (await HashFileAsync(candidate, token) != candidateHash)
                throw new IOException("检测期间待检文件发生变化，请重新检测。");
            foreach (V4ShortDramaSource source in references)
                if (await HashFileAsync(source.Info.Path, token) != sourceHashes[source.Info.Path])
                    throw new IOException("检测期间原视频发生变化，请重新检测。");
            // The local time stamp plus six random hex digits keep report names apart.
            string stem = "画面检测_" + DateTimeOffset.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + "_" + Guid.NewGuid().ToString("N")[..6];
            report.FilePath = Path.Combine(folder, stem + ".html");
            // The JSON record is written first. The HTML is written under a .pending name and then
            // moved, so a report with the final name is complete.
            await JsonStore.SaveAsync(Path.Combine(folder, stem + ".json"), report, token);
            string temporary = report.FilePath + ".pending";
            try
            {
                await File.WriteAllTextAsync(temporary, Html(report, session, references), new UTF8Encoding(false), token);
                token.ThrowIfCancellationRequested();
                File.Move(temporary, report.FilePath);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
            return report;
        }
        finally
        {
            // Only IOException is ignored, so a failed cleanup does not replace the result or an
            // exception already in flight.
            try { Directory.Delete(work, true); }
            catch (IOException) { }
        }
    }

    /// <summary>
    /// Renders the plan's shots as they are, without treatment, captions or new audio, on the same
    /// canvas at 360 pixels, 30 frames. A render made earlier for the same definition is reused.
    /// </summary>
    private static async Task<string> BaselineAsync(V4ShortDramaSession session, V4ShortDramaShot[] plan,
        Dictionary<Guid, V4ShortDramaSource> sources, double seconds, string folder, Action<string> progress, CancellationToken token)
    {
        // plan[0] needs a non-empty plan. The first shot's source decides the canvas aspect, as it
        // does for the sticker.
        VideoInfo first = sources[plan[0].SourceId].Info;
        double aspect = CanvasRatios.Aspect(session.OutputAspect, first.DisplayAspect);
        var track = new CompositionTrack { Id = StableId(session.Id + ".baseline"), Name = "未处理基线" };
        // Shots are laid end to end: at is the sum of the earlier shots' lengths.
        double at = 0;
        foreach (V4ShortDramaShot shot in plan)
        {
            VideoInfo info = sources[shot.SourceId].Info;
            // Each clip is only fitted to the canvas aspect, with no colour, crop, mirror or
            // animation applied.
            track.Clips.Add(new CompositionClip(StableId(session.Id + ".baseline." + shot.Id), info.Path, info, at, shot.Start, shot.End,
                false, CanvasFit.Apply(new FrameAdjustment(), info.DisplayAspect, aspect, false)));
            at += shot.Seconds;
        }
        var project = new CompositionProject { Engaged = true, Tracks = [track] };
        // The short side is 360 pixels: a 9:16 canvas gives 360 wide and EvenDimension(640) high.
        var transcode = new TranscodePlan(aspect >= 1 ? V4ShortDramaProduction.EvenDimension(360 * aspect) : 360,
            aspect >= 1 ? 360 : V4ShortDramaProduction.EvenDimension(360 / aspect), "30", 2, 0);
        // The key covers each shot's source, range and source hash, plus the size and compared
        // length. A changed episode or a different length therefore gives a new baseline.
        string key = Hash(new
        {
            version = 1, shots = plan.Select(shot => new { shot.SourceId, shot.Start, shot.End, sources[shot.SourceId].Hash }),
            transcode.Width, transcode.Height, seconds
        });
        string target = Path.Combine(folder, "基线_" + key[..16] + ".mp4");
        // A baseline is reused only if it is video with one audio track, the expected width and a
        // duration within 0.2 s. A mismatch stops the check rather than overwriting the file.
        if (File.Exists(target))
        {
            VideoInfo existing = await new Transcoder().ProbeAsync(target, token);
            if (existing.Kind == MediaKind.Video && existing.AudioTracks == 1 && existing.Width == transcode.Width && Math.Abs(existing.Duration - seconds) < .2)
                return target;
            throw new IOException("已有的未处理基线不完整，请删除任务检测文件夹中的基线后重试。");
        }
        string temporary = Path.Combine(folder, "基线_" + key[..16] + "_" + Guid.NewGuid().ToString("N")[..8] + ".mp4");
        try
        {
            // Rendering under a temporary name and then moving the file keeps an incomplete
            // baseline from ever being taken as reusable.
            await CompositionRenderer.RenderAsync(project, transcode, temporary,
                (stage, fraction) => progress($"未处理基线 · {stage} · {fraction:P0}"), token, false, 0, seconds);
            token.ThrowIfCancellationRequested();
            File.Move(temporary, target);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return target;
    }

    private sealed record SampleFrame(double[] Histogram, double[] Structure, double Motion, bool Flat);
    private sealed record Samples(List<SampleFrame> Frames, double Seconds);

    /// <summary>
    /// Decodes the picture at two samples a second into 32 × 32 RGB and turns each sample into a
    /// 64-bin colour histogram, a normalised 8 × 8 luma layout and its change from the previous
    /// sample.
    /// </summary>
    private static async Task<Samples> SampleAsync(Transcoder engine, string file, double? seconds, string work, string name, CancellationToken token)
    {
        // The raw dump is named by the caller's label, so candidate, baseline and each episode get
        // separate files in the work folder.
        string raw = Path.Combine(work, name + ".rgb");
        List<string> arguments = ["-v", "error", "-nostdin", "-y"];
        // -t before -i limits how much input is read, so only the compared seconds are sampled.
        if (seconds is { } limit) arguments.AddRange(["-t", N(limit)]);
        // 0:V:0 takes the first video stream that is not an attached picture. Every file is scaled
        // to 32 × 32 regardless of aspect.
        arguments.AddRange(["-i", file, "-map", "0:V:0", "-an", "-sn", "-threads", "2",
            "-vf", $"fps={N(SampleRate)},scale={Side}:{Side}:flags=area,format=rgb24", "-f", "rawvideo", raw]);
        await ProcessRunner.RunAsync(engine.Ffmpeg, arguments, work, token);
        // A missing raw file gives no frames, and the score methods then return null.
        byte[] data = File.Exists(raw) ? await File.ReadAllBytesAsync(raw, token) : [];
        // Each frame is 32 × 32 × 3 = 3072 bytes; a trailing partial frame is dropped by integer
        // division.
        int size = Side * Side * 3, count = data.Length / size;
        var frames = new List<SampleFrame>(count);
        double[]? previous = null;
        for (int index = 0; index < count; index++)
        {
            var histogram = new double[64];
            var luma = new double[Side * Side];
            for (int pixel = 0; pixel < Side * Side; pixel++)
            {
                int offset = index * size + pixel * 3;
                byte r = data[offset], g = data[offset + 1], b = data[offset + 2];
                // The top two bits of each channel pick one of 4 × 4 × 4 = 64 bins, and each pixel
                // adds 1/1024, so a histogram sums to 1. For example, r 200, g 100, b 30 give 3 ×
                // 16 + 1 × 4 + 0 = bin 52.
                histogram[(r >> 6) * 16 + (g >> 6) * 4 + (b >> 6)] += 1.0 / (Side * Side);
                // Luma uses the 0.299, 0.587 and 0.114 weights and is scaled to 0–1.
                luma[pixel] = (.299 * r + .587 * g + .114 * b) / 255;
            }
            var structure = new double[64];
            for (int pixel = 0; pixel < Side * Side; pixel++)
                structure[pixel / Side / 4 * 8 + pixel % Side / 4] += luma[pixel] / 16;
            // The layout is standardised to mean 0 and unit deviation. A deviation under 1e-4
            // marks the frame flat and leaves all cells at 0.
            double mean = structure.Average(), deviation = Math.Sqrt(structure.Sum(value => (value - mean) * (value - mean)) / 64);
            for (int cell = 0; cell < 64; cell++)
                structure[cell] = deviation < 1e-4 ? 0 : (structure[cell] - mean) / deviation;
            // Motion is the mean absolute luma change from the previous sample; the first sample
            // has none and gets 0.
            double motion = previous is null ? 0 : luma.Zip(previous, (a, b) => Math.Abs(a - b)).Average();
            frames.Add(new SampleFrame(histogram, structure, motion, deviation < 1e-4));
            previous = luma;
        }
        // Seconds is the sampled length: 61 samples at 2 per second give 30.5.
        return new Samples(frames, count / SampleRate);
    }

    /// <summary>Half colour-histogram overlap, half positive correlation of the luma layout; 0 to 1.</summary>
    private static double FrameSimilarity(SampleFrame a, SampleFrame b)
    {
        double overlap = 0, correlation = 0;
        for (int index = 0; index < 64; index++)
        {
            // Summing the smaller bin of each pair gives the histogram intersection, which is 1
            // for identical colour distributions.
            overlap += Math.Min(a.Histogram[index], b.Histogram[index]);
            correlation += a.Structure[index] * b.Structure[index];
        }
        // A flat picture (black, one colour) has no layout; it matches only another flat picture.
        double layout = a.Flat || b.Flat ? (a.Flat && b.Flat ? 1 : 0) : Math.Max(0, correlation / 64);
        // With standardised layouts, correlation / 64 is a correlation coefficient. Negative
        // values count as 0, and Min caps rounding above 1.
        return .5 * overlap + .5 * Math.Min(1, layout);
    }

    /// <summary>
    /// Max throws on an empty reference; the score methods check frame counts before calling it.
    /// </summary>
    private static double Best(SampleFrame frame, Samples reference) => reference.Frames.Max(item => FrameSimilarity(frame, item));

    /// <summary>
    /// The result is the ratio of the shorter length to the longer: 30 s against 45 s gives 0.667,
    /// and two empty samples give 0.
    /// </summary>
    private static double DurationSimilarity(Samples a, Samples b)
        => Math.Max(a.Seconds, b.Seconds) <= 0 ? 0 : Math.Min(a.Seconds, b.Seconds) / Math.Max(a.Seconds, b.Seconds);

    /// <summary>Overlap of the two motion distributions in eight bins.</summary>
    private static double MotionSimilarity(Samples a, Samples b)
    {
        static double[] Bins(Samples samples)
        {
            var bins = new double[8];
            // The first sample has no previous frame, so it is left out of the motion
            // distribution.
            SampleFrame[] moving = samples.Frames.Skip(1).ToArray();
            // Bins are 0.03 wide, and the last one collects everything from 0.21 up. Each moving
            // frame adds 1/count, so the bins sum to 1.
            foreach (SampleFrame frame in moving) bins[Math.Min(7, (int)(frame.Motion / .03))] += 1.0 / moving.Length;
            return bins;
        }
        // With fewer than two samples there is no motion. Both lacking it counts as a match; only
        // one lacking it counts as none.
        if (a.Frames.Count < 2 || b.Frames.Count < 2) return a.Frames.Count < 2 && b.Frames.Count < 2 ? 1 : 0;
        double[] first = Bins(a), second = Bins(b);
        // The sum of bin minimums is 1 for equal distributions and 0 for disjoint ones.
        return first.Zip(second, (x, y) => Math.Min(x, y)).Sum();
    }

    /// <summary>Picture 40 %, motion 45 %, duration 15 %, on a 0-100 scale.</summary>
    private static double? VideoScore(Samples candidate, Samples reference)
    {
        if (candidate.Frames.Count == 0 || reference.Frames.Count == 0) return null;
        // Picture is the mean, over candidate samples, of each sample's best match anywhere in the
        // reference, so sample order does not matter.
        double picture = candidate.Frames.Average(frame => Best(frame, reference));
        // For example, picture 0.8, motion 0.6 and duration 1 give 100 × (0.32 + 0.27 + 0.15) =
        // 74.0.
        return Math.Round(100 * (.40 * picture + .45 * MotionSimilarity(candidate, reference) + .15 * DurationSimilarity(candidate, reference)), 1);
    }

    /// <summary>The highest best-match similarity of three frames at a quarter, half and three quarters.</summary>
    private static double? ImageScore(Samples candidate, Samples reference)
    {
        if (candidate.Frames.Count == 0 || reference.Frames.Count == 0) return null;
        return Math.Round(100 * Three(candidate).Max(frame => Best(frame, reference)), 1);
    }

    /// <summary>
    /// With 10 samples the picked indices are 2, 5 and 7; Min keeps the index inside very short
    /// lists.
    /// </summary>
    private static IEnumerable<SampleFrame> Three(Samples samples)
        => new[] { .25, .5, .75 }.Select(share => samples.Frames[Math.Min(samples.Frames.Count - 1, (int)(share * samples.Frames.Count))]);

    /// <summary>Sample-by-sample comparison of two renders on the same timeline.</summary>
    private static double? AlignedVideoScore(Samples candidate, Samples baseline)
    {
        int count = Math.Min(candidate.Frames.Count, baseline.Frames.Count);
        if (count == 0) return null;
        // Samples are paired by index, since both renders start at the same plan time and use the
        // same sample rate.
        double picture = Enumerable.Range(0, count).Average(index => FrameSimilarity(candidate.Frames[index], baseline.Frames[index]));
        double difference = 0, scale = 0;
        for (int index = 1; index < count; index++)
        {
            difference += Math.Abs(candidate.Frames[index].Motion - baseline.Frames[index].Motion);
            scale += Math.Max(candidate.Frames[index].Motion, baseline.Frames[index].Motion);
        }
        // Motion agreement is 1 minus the summed differences over the summed larger values.
        // Motions 0.02 and 0.04 give 1 − 0.02 / 0.04 = 0.5, and no motion in either counts as 1.
        double motion = scale < 1e-9 ? 1 : 1 - difference / scale;
        return Math.Round(100 * (.40 * picture + .45 * motion + .15 * DurationSimilarity(candidate, baseline)), 1);
    }

    private static double? AlignedImageScore(Samples candidate, Samples baseline)
    {
        int count = Math.Min(candidate.Frames.Count, baseline.Frames.Count);
        if (count == 0) return null;
        // The same quarter, half and three-quarter positions are taken over the common sample
        // count and compared pairwise.
        return Math.Round(100 * new[] { .25, .5, .75 }.Select(share => Math.Min(count - 1, (int)(share * count)))
            .Max(index => FrameSimilarity(candidate.Frames[index], baseline.Frames[index])), 1);
    }

    /// <summary>
    /// From the edit record: the share of the compared time taken by source shots, and the longest
    /// run of shots that continue one another in the same episode.
    /// </summary>
    private static (double Percent, double Longest) Coverage(V4ShortDramaShot[] plan, double compared)
    {
        double at = 0, covered = 0, longest = 0, run = 0;
        V4ShortDramaShot? previous = null;
        foreach (V4ShortDramaShot shot in plan)
        {
            // used is the part of the shot that falls before the compared end. It is never
            // negative once at has passed that end.
            double used = Math.Max(0, Math.Min(shot.Seconds, compared - at));
            covered += used;
            // A run continues while shots come from the same episode and each one starts within
            // 0.05 s of where the previous ended. Otherwise the run restarts with this shot.
            run = previous is not null && previous.SourceId == shot.SourceId && Math.Abs(previous.End - shot.Start) < .05 ? run + used : used;
            longest = Math.Max(longest, run);
            previous = shot;
            at += shot.Seconds;
        }
        // Coverage is capped at 100 and rounded to two places; a zero compared length reports 0.
        return (compared <= 0 ? 0 : Math.Round(Math.Min(100, 100 * covered / compared), 2), Math.Round(longest, 3));
    }

    /// <summary>
    /// A null score, which comes from missing samples, is shown as unmeasurable instead of as a
    /// number.
    /// </summary>
    private static string Score(double? value) => value is null ? "无法测量" : value.Value.ToString("0.0", CultureInfo.InvariantCulture) + " / 100";

    private static string Html(V4ShortDramaDedupReport report, V4ShortDramaSession session, V4ShortDramaSource[] references)
    {
        // Every string from the session, the file paths and the report goes through E, which turns
        // null into an empty string.
        static string E(string text) => WebUtility.HtmlEncode(text ?? "");
        var html = new StringBuilder("<!doctype html><html lang='zh-CN'><meta charset='utf-8'><meta name='viewport' content='width=device-width,initial-scale=1'><title>短剧混剪 · 前后检测</title>");
        html.Append("<style>body{margin:0;background:#edf1fb;color:#34425f;font:15px/1.8 'Microsoft YaHei',sans-serif}main{max-width:1000px;margin:40px auto;padding:30px;background:#f8f9fd;border:1px solid #d6dbee;border-radius:18px}h1{font-size:28px;margin:0 0 8px}table{width:100%;border-collapse:collapse}td,th{padding:10px;text-align:left;border-bottom:1px solid #d6dbee}small{color:#687794;overflow-wrap:anywhere}.notice{padding:16px;border-left:3px solid #626ac4;background:#e9ecf8}</style><main>");
        // The summary is encoded first and only then are newlines turned into line-break tags, so
        // the breaks stay real markup.
        html.Append("<small>").Append(E(session.Name)).Append("</small><h1>画面前后检测</h1><p>").Append(E(report.Summary).Replace("\n", "<br>")).Append("</p>");
        html.Append("<table><tr><th>项目</th><th>处理前（未处理基线）</th><th>处理后（待检文件）</th></tr>")
            .Append("<tr><td>视频参考分（与原视频最高）</td><td>").Append(Score(report.BeforeVideoScore)).Append("</td><td>").Append(Score(report.AfterVideoScore)).Append("</td></tr>")
            .Append("<tr><td>图像采样分（三帧最高）</td><td>").Append(Score(report.BeforeImageScore)).Append("</td><td>").Append(Score(report.AfterImageScore)).Append("</td></tr>")
            .Append("<tr><td>与同编排未处理基线</td><td colspan='2'>视频 ").Append(Score(report.AlignedVideoScore)).Append("；图像 ").Append(Score(report.AlignedImageScore)).Append("</td></tr></table>");
        html.Append("<h2>来源记录</h2><p>").Append($"来源覆盖 {report.OriginalPicturePercent:0.##}%，最长连续来源范围 {report.LongestSourceRunSeconds:0.##} 秒；比较 {report.ComparedSeconds:0.##} 秒，完整方案 {report.FullPlanSeconds:0.##} 秒。").Append("</p><table><tr><th>参考视频</th><th>SHA256</th></tr>");
        foreach (V4ShortDramaSource source in references)
            html.Append("<tr><td>").Append(E(source.Name)).Append("<small>").Append(E(source.Info.Path)).Append("</small></td><td><small>").Append(E(source.Hash)).Append("</small></td></tr>");
        html.Append("</table><p><small>待检文件：").Append(E(report.CandidatePath)).Append("<br>SHA256：").Append(E(report.CandidateHash))
            .Append("<br>未处理基线：").Append(E(report.BaselinePath)).Append("<br>SHA256：").Append(E(report.BaselineHash)).Append("</small></p>");
        if (report.Details.Count > 0)
        {
            html.Append("<h2>明细</h2><table>");
            foreach ((string key, string value) in report.Details) html.Append("<tr><td>").Append(E(key)).Append("</td><td>").Append(E(value)).Append("</td></tr>");
            html.Append("</table>");
        }
        if (report.Warnings.Count > 0)
        {
            html.Append("<ul>");
            foreach (string warning in report.Warnings) html.Append("<li>").Append(E(warning)).Append("</li>");
            html.Append("</ul>");
        }
        html.Append("<p class='notice'>视频分数按画面40%、运动45%、时长15%加权，使用每秒两帧的有限采样、全局色彩、粗略明暗布局和运动统计；不同内容也可能得到高分。分数不是相同像素的比例，不判断人物身份或剧情，不查询全网或平台，也不能换算成重复概率或审核结果。</p></main></html>");
        return html.ToString();
    }

    /// <summary>
    /// The first 16 bytes of the SHA-256 of the UTF-8 text become the Guid, so the same text always
    /// gives the same id.
    /// </summary>
    private static Guid StableId(string value) => new(SHA256.HashData(Encoding.UTF8.GetBytes(value)).AsSpan(0, 16));

    /// <summary>
    /// Serialising with the shared options and hashing gives 64 upper-case hex digits. Property
    /// order follows the anonymous type, so reordering its members changes every key.
    /// </summary>
    private static string Hash<T>(T value) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(value, JsonStore.Options)));

    private static async Task<string> HashFileAsync(string file, CancellationToken token)
    {
        // FileShare.Read lets other readers open the file during hashing while refusing writers.
        await using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>
    /// Formats with the invariant culture, up to eight decimals and no trailing zeros, so ffmpeg
    /// arguments always use a decimal point.
    /// </summary>
    private static string N(double value) => value.ToString("0.########", CultureInfo.InvariantCulture);
}
