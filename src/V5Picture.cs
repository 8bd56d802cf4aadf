/*
 * Samples three frames of each shot with ffmpeg, measures brightness, warmth, detail and
 * frame-to-frame motion, and records a hashed three-frame sheet per shot. It then checks cloud
 * shot advice against fixed vocabularies and box rules, and turns advice that passes into per-clip
 * colour matching, look presets, slight zooms and up to two picture-in-picture detail insets. The
 * JSON converter reads advice leniently and marks malformed fields "invalid" so that
 * NormalizeAdvice and Validate reject them. Apply runs Validate first and expects the track's
 * clips to follow the order of session.Plan.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

internal static class V5Picture
{
    /// <summary>
    /// Validate uses this to decide whether a full set of per-shot samples is required.
    /// </summary>
    internal static bool Vision(V5MixOptions options) => options.Picture is not null && (options.SafeFraming || options.Picture.NeedsVision);

    /// <summary>
    /// Accepts only [left, top, right, bottom] with four finite values in 0–1 and a width and
    /// height of at least 0.015 each, so [0.2, 0.3, 0.21, 0.5] fails on its 0.01 width.
    /// </summary>
    internal static bool Box(double[]? box) => box is { Length: 4 } && box.All(value => double.IsFinite(value) && value is >= 0 and <= 1) && box[2] - box[0] >= 0.015 && box[3] - box[1] >= 0.015;

    /// <summary>
    /// Invariant culture keeps a decimal point in ffmpeg seek times and file names whatever the
    /// locale, so 0.05 becomes "0.05" and 0.5 becomes "0.5".
    /// </summary>
    private static string N(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    internal static async Task<List<V5PictureSample>> SampleAsync(V4ShortDramaSession session, IReadOnlyList<V4ShortDramaShot> shots,
        string folder, CancellationToken token)
    {
        var result = new List<V5PictureSample>();
        var engine = new Transcoder();
        foreach (var shot in shots)
        {
            var source = session.Sources.Single(value => value.Id == shot.SourceId);
            var aspect = source.Info.DisplayAspect;
            // The longer side is 384 and both sides are rounded down to even numbers: aspect 16/9
            // gives 384×216, and 9/16 gives 216×384.
            var width = Math.Max(2, (int)Math.Floor(Math.Min(384, 384 * aspect) / 2) * 2);
            var height = Math.Max(2, (int)Math.Floor(width / aspect / 2) * 2);
            var frames = new List<string>();
            var measurements = new List<(double Luma, double Warmth, double Detail, byte[] Pixels)>();
            // Frames are taken at 5%, 50% and 95% of the shot; a shot starting at 10 s and lasting
            // 4 s is sampled at 10.2, 12 and 13.8 s.
            foreach (var percent in new[] { 0.05, 0.5, 0.95 })
            {
                var file = Path.Combine(folder, shot.Id.ToString("N") + "-" + N(percent) + ".jpg");
                // Existing frames are reused, so running again into the same folder skips ffmpeg
                // for frames already extracted.
                if (!File.Exists(file))
                {
                    await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin",
                        "-ss", N(shot.Start + shot.Seconds * percent), "-i", source.Info.Path,
                        "-frames:v", "1", "-vf", $"scale={width}:{height},setsar=1", "-q:v", "3", file],
                        folder, token);
                }
                frames.Add(file);
                measurements.Add(Measure(file));
            }
            // The sheet puts the three frames side by side in time order, which is the layout the
            // Prompt text describes to the model.
            var sheet = Path.Combine(folder, shot.Id.ToString("N") + "-三帧.jpg");
            if (!File.Exists(sheet))
                await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-filter_complex_threads", "1",
                    "-i", frames[0], "-i", frames[1], "-i", frames[2],
                    "-filter_complex", "[0:v][1:v][2:v]hstack=inputs=3[out]", "-map", "[out]",
                    "-frames:v", "1", "-q:v", "3", sheet], folder, token);
            // Motion is the largest mean absolute byte difference between neighbouring samples
            // (5%→50% and 50%→95%), in 0–1. All three frames share one width and height, so the
            // pixel arrays line up byte for byte.
            var motion = 0.0;
            for (var index = 1; index < measurements.Count; index++)
                motion = Math.Max(motion, measurements[index].Pixels.Zip(measurements[index - 1].Pixels,
                    (a, b) => Math.Abs(a - b) / 255d).Average());
            // ExposureRange is the spread of the three lumas. The sheet hash must be 64 characters
            // or Validate rejects the sample.
            result.Add(new V5PictureSample
            {
                ShotId = shot.Id,
                Luma = measurements.Average(value => value.Luma),
                Warmth = measurements.Average(value => value.Warmth),
                ExposureRange = measurements.Max(value => value.Luma) - measurements.Min(value => value.Luma),
                Motion = motion,
                Detail = measurements.Average(value => value.Detail),
                Image = sheet,
                Hash = await ProjectTransport.HashAsync(sheet, token)
            });
        }
        return result;
    }

    internal static (double Luma, double Warmth, double Detail, byte[] Pixels) Measure(string path)
    {
        // The first decoded frame is converted to Rgb24, so the pixel buffer is read as tightly
        // packed R, G, B triples with a stride of width × 3.
        using var stream = File.OpenRead(path);
        var source = new FormatConvertedBitmap(BitmapDecoder.Create(stream,
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Rgb24, null, 0);
        var pixels = new byte[source.PixelWidth * source.PixelHeight * 3];
        source.CopyPixels(pixels, source.PixelWidth * 3, 0);
        double luma = 0, warmth = 0, detail = 0;
        var count = pixels.Length / 3;
        for (var index = 0; index < pixels.Length; index += 3)
        {
            // Rec. 709 luma weights, each term scaled to 0–1.
            luma += (0.2126 * pixels[index] + 0.7152 * pixels[index + 1] + 0.0722 * pixels[index + 2]) / 255;
            // Red minus blue per pixel, so the average falls between −1 (all blue) and 1 (all
            // red).
            warmth += (pixels[index] - pixels[index + 2]) / 255d;
            // Compares this pixel's green with the previous pixel's green (index − 2) and skips
            // the first column of each row. The sum is divided by the full pixel count rather than
            // by the number of pairs.
            if (index >= 3 && (index / 3) % source.PixelWidth != 0)
                detail += Math.Abs(pixels[index + 1] - pixels[index - 2]) / 255d;
        }
        // An image with no pixels gives count 0 and NaN averages, which Validate's finiteness
        // checks reject.
        return (luma / count, warmth / count, detail / count, pixels);
    }

    /// <summary>
    /// Trims and lowercases the four enumerated fields and collects a label for each rule that
    /// fails. Any failure removes Visual and ProtectedBox and sets Confidence to 0, so Frame,
    /// FadeJoin and Apply all leave the shot unchanged, and one note names the shot and the failed
    /// labels.
    /// </summary>
    internal static void NormalizeAdvice(V5ShotAdvice advice, List<string> notes)
    {
        var visual = advice.Visual;
        if (visual is null)
            return;
        visual.Role = Normalize(visual.Role);
        visual.Frame = Normalize(visual.Frame);
        visual.Join = Normalize(visual.Join);
        visual.Motion = Normalize(visual.Motion);
        var invalid = new List<string>();
        // This check also rejects control characters in Scene, which Validate does not repeat.
        if (visual.Scene is null || visual.Scene.Length > 60 || visual.Scene.Any(char.IsControl))
            invalid.Add("场景编号");
        if (visual.Role is not ("context" or "speaker" or "reaction" or "detail" or "action"))
            invalid.Add("镜头角色");
        if (visual.Frame is not ("full" or "medium" or "detail"))
            invalid.Add("景别");
        if (visual.Join is not ("direct" or "fade"))
            invalid.Add("转场");
        if (visual.Motion is not ("none" or "push" or "pull"))
            invalid.Add("运镜");
        if (visual.DetailBox is not null && !Box(visual.DetailBox))
            invalid.Add("细节区域");
        if (invalid.Count == 0)
            return;
        advice.Visual = null;
        advice.ProtectedBox = null;
        advice.Confidence = 0;
        notes.Add($"{advice.Shot}的云端{string.Join('、', invalid)}建议无法安全执行，已保留完整画面并跳过该镜头的构图、运镜和细节效果；原答复保留，没有再次调用AI。");
    }

    /// <summary>
    /// Throws IOException instead of repairing anything. When vision is required, it needs exactly
    /// one sample per referenced shot, matched as sets of ids. Every sample measurement must lie in
    /// 0–1, warmth in −1 to 1, and every remaining visual advice must meet the same rules as
    /// NormalizeAdvice.
    /// </summary>
    internal static void Validate(V5EditorialPlan plan)
    {
        var options = plan.Options.Picture;
        if (options is null)
            return;
        options.Validate();
        if (Vision(plan.Options))
        {
            if (plan.PictureSamples is null || plan.PictureSamples.Count != plan.References.Count ||
                !plan.PictureSamples.Select(value => value.ShotId).ToHashSet().SetEquals(plan.References.Values))
                throw new IOException("逐镜头三帧证据不完整，不能按全片构图应用。");
        }
        foreach (var sample in plan.PictureSamples ?? [])
            if (sample.Hash.Length != 64 || new[] { sample.Luma, sample.ExposureRange, sample.Motion, sample.Detail }
                .Any(value => !double.IsFinite(value) || value is < 0 or > 1) || !double.IsFinite(sample.Warmth) || Math.Abs(sample.Warmth) > 1)
                throw new IOException("分镜画面测量无效。");
        foreach (var advice in plan.Shots)
        {
            var visual = advice.Visual;
            if (visual is not null && (visual.Scene is null || visual.Scene.Length > 60
                    || visual.Role is not ("context" or "speaker" or "reaction" or "detail" or "action")
                    || visual.Frame is not ("full" or "medium" or "detail")
                    || visual.Join is not ("direct" or "fade")
                    || visual.Motion is not ("none" or "push" or "pull")
                    || visual.DetailBox is not null && !Box(visual.DetailBox)))
                throw new IOException("云端分镜建议超出可执行范围，原答复已保留。");
        }
    }

    /// <summary>
    /// Matches advice whose Shot label maps through References to the given id. Labels missing from
    /// References resolve to the default Guid.
    /// </summary>
    internal static V5ShotAdvice? Advice(V4ShortDramaSession session, Guid shot) =>
        session.Editorial?.Shots.FirstOrDefault(value => session.Editorial.References.GetValueOrDefault(value.Shot) == shot);

    /// <summary>
    /// Returns no crop (scale 1, zero margins) unless confidence is at least 0.92, the protected
    /// box is valid, motion is slow, a sample exists with motion ≤ 0.19, and the framing is not
    /// "full".
    /// </summary>
    internal static FrameAdjustment Frame(V5ShotAdvice advice, V5PictureSample? sample)
    {
        if (advice.Confidence < 0.92 || !Box(advice.ProtectedBox) || advice.Visual is not { FastMotion: false } ||
            sample is null || sample.Motion > 0.19 || advice.Visual.Frame is "full")
            return new(1, false, 0, 0, 0, 0, 0);
        var box = advice.ProtectedBox!;
        // Each edge is cropped by the smaller of the margin and the box's distance from that edge
        // minus 0.12. For a medium shot with box [0.3, 0.2, 0.8, 0.9]: left 0.065, top 0.065 (0.08
        // available), right 0.065 (0.08 available), bottom 0.
        var margin = advice.Visual.Frame == "detail" ? 0.10 : 0.065;
        return new(1, false, 0, Math.Min(margin, Math.Max(0, box[0] - 0.12)), Math.Min(margin, Math.Max(0, box[1] - 0.12)),
            Math.Min(margin, Math.Max(0, 1 - box[2] - 0.12)), Math.Min(margin, Math.Max(0, 1 - box[3] - 0.12)));
    }

    /// <summary>
    /// Decides the join before the shot at plan position index, so position 0 never fades.
    /// </summary>
    internal static bool FadeJoin(V4ShortDramaSession session, int index)
    {
        if (index < 1 || index >= session.Plan.Count)
            return false;
        var left = session.Shots.Single(value => value.Id == session.Plan[index - 1]);
        var right = session.Shots.Single(value => value.Id == session.Plan[index]);
        // Back-to-back cuts from the same source, with less than 0.04 s between them, always stay
        // direct.
        if (left.SourceId == right.SourceId && Math.Abs(left.End - right.Start) < 0.04)
            return false;
        var previous = Advice(session, left.Id);
        var current = Advice(session, right.Id);
        // Both sides need confidence ≥ 0.90 and slow motion. The current shot must ask for "fade",
        // and the two scenes must be non-empty and different.
        return previous != null && previous.Confidence >= 0.90 && previous.Visual is { FastMotion: false } &&
            current != null && current.Confidence >= 0.90 && current.Visual is { FastMotion: false } &&
            current.Visual.Join == "fade" && previous.Visual.Scene.Length > 0 && current.Visual.Scene.Length > 0 &&
            previous.Visual.Scene != current.Visual.Scene;
    }

    internal static void Apply(V4ShortDramaSession session, CompositionDocument document, Guid trackId)
    {
        var plan = session.Editorial;
        var options = plan?.Options?.Picture;
        if (plan is null || options is null)
            return;
        Validate(plan);
        var track = document.Project.Tracks.Single(value => value.Id == trackId);
        var samples = (plan.PictureSamples ?? []).ToDictionary(value => value.ShotId);
        // The inset track id is the first 16 bytes of a SHA-256 over the session id, so applying
        // again for the same session yields the same id.
        var detailTrack = new CompositionTrack
        {
            Id = new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                "V5PictureInsetTrack/1/" + session.Id))[..16]),
            Name = "同步细节画中画"
        };
        var details = 0;
        for (var index = 0; index < session.Plan.Count; index++)
        {
            var sourceId = session.Plan[index];
            var advice = Advice(session, sourceId);
            // track.Clips[index] is assumed to correspond to session.Plan[index].
            var clip = track.Clips[index];
            samples.TryGetValue(sourceId, out var sample);
            // Colour matching only applies to shots whose exposure spread is below 0.10, whose
            // confidence is at least 0.90 and whose scene is named.
            if (options.MatchColor && sample is { ExposureRange: < 0.10 } && advice is { Confidence: >= 0.90 } && advice.Visual is { Scene.Length: > 0 } visual)
            {
                // Peers include this shot itself, so at least one other stable shot in the same
                // scene is needed to reach two.
                var peers = plan.Shots.Where(value => value.Confidence >= 0.90 && value.Visual?.Scene == visual.Scene)
                    .Select(value => samples.GetValueOrDefault(plan.References[value.Shot]))
                    .OfType<V5PictureSample>()
                    .Where(value => value.ExposureRange < 0.10)
                    .ToArray();
                if (peers.Length >= 2)
                {
                    // Brightness moves toward the scene average by at most ±0.035, and warmth by
                    // half the gap, capped at ±0.12. Peers averaging luma 0.50 against this shot's
                    // 0.45 give +0.035, not +0.05.
                    var luma = Math.Clamp(peers.Average(value => value.Luma) - sample.Luma, -0.035, 0.035);
                    var warmth = Math.Clamp((peers.Average(value => value.Warmth) - sample.Warmth) * 0.5, -0.12, 0.12);
                    var color = clip.Color ?? new(0, 1, 1, 0);
                    clip = clip with { Color = color with { Brightness = Math.Clamp(color.Brightness + luma, -0.30, 0.30),
                        Warmth = Math.Clamp(color.Warmth + warmth, -1, 1) } };
                }
            }
            // Applied after matching and added to it: "warm" adds 0.12 warmth, "cool" subtracts
            // 0.12, and any other non-natural look adds 0.04. "cinema" also scales saturation by
            // 0.96.
            if (options.Look != "natural")
            {
                var color = clip.Color ?? new(0, 1, 1, 0);
                var warmth = options.Look == "warm" ? 0.12 : options.Look == "cool" ? -0.12 : 0.04;
                clip = clip with
                {
                    Color = color with
                    {
                        Saturation = Math.Clamp(color.Saturation * (options.Look == "cinema" ? 0.96 : 1), 0, 2),
                        Warmth = Math.Clamp(color.Warmth + warmth, -1, 1)
                    }
                };
            }
            // A 2% zoom is added only at confidence ≥ 0.96, sample motion below 0.07, and a
            // protected box lying entirely within 0.16–0.84.
            if (options.GentleMotion && session.Editorial!.Options.SafeFraming &&
                advice is { Confidence: >= 0.96, Visual: { FastMotion: false, Motion: "push" or "pull" } } &&
                sample is { Motion: < 0.07 } && Box(advice.ProtectedBox) &&
                advice.ProtectedBox!.All(value => value is >= 0.16 and <= 0.84))
            {
                var animation = clip.Animation ?? new(0, 0, 0, 0, 1, 1, 0, 0, true, 0, 0);
                // Existing scale animation is left alone. "pull" goes 1.02→1, "push" goes 1→1.02.
                if (animation.StartScale == 1 && animation.EndScale == 1)
                    clip = clip with { Animation = animation with
                    {
                        StartScale = advice.Visual.Motion == "pull" ? 1.02 : 1,
                        EndScale = advice.Visual.Motion == "push" ? 1.02 : 1
                    } };
            }
            // The clip is stored before the inset check so the inset copies the adjusted colour.
            track.Clips[index] = clip;
            // At most two insets per session. The clip's aspect must match the canvas aspect
            // within 0.01.
            if (options.DetailInset && details < 2 && advice is { Confidence: >= 0.96, Visual:
                    { FastMotion: false, Role: "detail" } } && sample is { Motion: < 0.08 } &&
                    Box(advice.Visual.DetailBox) && Box(advice.ProtectedBox) &&
                    !(Math.Abs(clip.Info.DisplayAspect - CanvasRatios.Aspect(session.OutputAspect, clip.Info.DisplayAspect)) > 0.01))
            {
                var detail = advice.Visual.DetailBox!;
                var protect = advice.ProtectedBox!;
                // Each side of the detail box must be between 0.12 and 0.60, and the protected box
                // must either end left of 0.65 or start below 0.4.
                if (detail[2] - detail[0] >= 0.12 && detail[3] - detail[1] >= 0.12 &&
                    detail[2] - detail[0] <= 0.60 && detail[3] - detail[1] <= 0.60 &&
                    (protect[2] < 0.65 || protect[1] > 0.4))
                {
                    // Scale 0.28 and a crop to the detail box. Validate can throw here.
                    var inset = new FrameAdjustment(0.28, false, 0, detail[0], detail[1], 1 - detail[2], 1 - detail[3]);
                    inset.Validate();
                    // Insets are only made from clips that carry no existing crop, meaning the
                    // four margins total at most 0.001.
                    if (clip.Frame is null || clip.Frame.Left + clip.Frame.Right + clip.Frame.Top + clip.Frame.Bottom <= 0.001)
                    {
                        // The copy is muted, has no animation, and takes a deterministic id hashed
                        // from the source clip id.
                        detailTrack.Clips.Add(clip with
                        {
                            Id = new Guid(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
                                "V5PictureInset/1/" + clip.Id))[..16]),
                            Muted = true, Frame = inset, X = 0.65, Y = -0.58, Animation = null
                        });
                        details++;
                    }
                }
            }
        }
        // The inset track is added at position 0, and only when at least one inset was created.
        if (detailTrack.Clips.Count > 0)
            document.Project.Tracks.Insert(0, detailTrack);
    }

    /// <summary>
    /// Tells the model that the sheet holds the 5%, 50% and 95% frames, that boxes are relative to
    /// a single frame, what fields the visual object has, and which conservative defaults to use
    /// when unsure.
    /// </summary>
    internal static string Prompt => "\n画面增强：每个镜头图片是一张横向三联图，左中右分别为5%、50%、95%时刻。所有框坐标相对于任一单格的完整原画，不相对于三联图。protectedBox必须覆盖三帧全部人物、文字、动作和道具的并集；移动/遮挡不确定时null。每条shots增加visual={scene:场景与时空的稳定编号，同场景同编号，未知为空,role:context/speaker/reaction/detail/action,frame:full/medium/detail,fastMotion:true/false,motion:none/push/pull,join:direct/fade,detailBox:null或[left,top,right,bottom]四个0至1归一化数字组成的真实道具区域数组，禁止使用x/y/w/h对象或像素坐标}。join指当前片段前的接点，仅明确场景或时间变化建议fade；对白/动作连续一律direct。未知信息保守取full、fastMotion=true、none、direct、detailBox=null。不凭推测给反应镜头，detail只用于该镜头里真实的重要道具，不能把脸当道具。只有稳定且保护区域宽裕才允许轻推拉。编排尽量使用现有真实全景/说话/反应/细节的变化，保持剧情先后和因果，不为了交替而打乱剧情；没有真实对应素材就保留原序。";

    /// <summary>
    /// Null becomes an empty string, which fails every enumeration check.
    /// </summary>
    internal static string Normalize(string? value) => value?.Trim().ToLowerInvariant() ?? "";
}

internal sealed class V5PictureAdviceConverter : JsonConverter<V5PictureAdvice>
{
    public override V5PictureAdvice? Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
    {
        using var document = System.Text.Json.JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        // Field names are matched without regard to case, and for duplicate names the last one
        // wins.
        System.Text.Json.JsonElement? Field(string name) => root.EnumerateObject()
            .Where(value => value.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            .Select(value => (System.Text.Json.JsonElement?)value.Value).LastOrDefault();
        if (root.ValueKind == System.Text.Json.JsonValueKind.Null)
            return null;
        // A non-object value comes back with Role "invalid", so validation rejects it instead of
        // treating it as absent.
        if (root.ValueKind != System.Text.Json.JsonValueKind.Object)
            return new V5PictureAdvice { Role = "invalid" };
        // A missing field takes the fallback, a string is kept as it is, and any other kind,
        // including JSON null, becomes "invalid".
        string Text(string name, string fallback) => Field(name)?.ValueKind == System.Text.Json.JsonValueKind.String
            ? Field(name)!.Value.GetString() ?? "invalid" : Field(name)?.ValueKind is null ? fallback : "invalid";
        var fastMotion = Field("fastMotion");
        var detailBox = Field("detailBox");
        double[]? box = null;
        // A missing or null box stays null, and an array of four finite numbers is kept. Anything
        // else becomes an empty array, which Box rejects.
        if (detailBox is not null && detailBox.Value.ValueKind != System.Text.Json.JsonValueKind.Null)
            box = detailBox.Value.ValueKind == System.Text.Json.JsonValueKind.Array && detailBox.Value.GetArrayLength() == 4 &&
                detailBox.Value.EnumerateArray().All(value => value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetDouble(out var number) && double.IsFinite(number))
                ? detailBox.Value.EnumerateArray().Select(value => value.GetDouble()).ToArray()
                : System.Array.Empty<double>();
        // A non-string scene makes Role "invalid". FastMotion is true unless the JSON holds
        // literal false, so a missing value counts as fast.
        return new V5PictureAdvice
        {
            Scene = Text("scene", ""), Role = Field("scene") is null or { ValueKind: System.Text.Json.JsonValueKind.String } ? Text("role", "context") : "invalid",
            Frame = Text("frame", "full"), Motion = Text("motion", "none"), Join = Text("join", "direct"),
            FastMotion = fastMotion?.ValueKind != System.Text.Json.JsonValueKind.False, DetailBox = box
        };
    }

    /// <summary>
    /// Writing is handed to JsonSerializer with the options it was given.
    /// </summary>
    public override void Write(System.Text.Json.Utf8JsonWriter writer, V5PictureAdvice value, System.Text.Json.JsonSerializerOptions options) =>
        System.Text.Json.JsonSerializer.Serialize(writer, value, options);
}
