/*
 * Renders cover images for a video with WPF drawing, saves each one as a PNG next to a JSON design
 * record, and copies it beside an exported video only while its MD5 still matches. It also
 * re-encodes each distinct video clip range of a composition project into its own file, using a
 * saved transcode batch so a rerun can resume, and then points the project's clips and captions at
 * those files. The recipe and request classes hold production settings and saved task state, and
 * both check their ranges in Validate before use.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

internal static class CoverProduction
{
    /// <summary>
    /// Index-aligned with FontChoices, which pairs each of these family names with its display
    /// label.
    /// </summary>
    internal static readonly string[] Fonts = ["Microsoft YaHei UI", "SimHei", "SimSun", "KaiTi", "DengXian"];
    internal static readonly CoverFont[] FontChoices = [new(Fonts[0], "微软雅黑"), new(Fonts[1], "黑体"), new(Fonts[2], "宋体"), new(Fonts[3], "楷体"), new(Fonts[4], "等线")];
    /// <summary>
    /// Each entry holds an id, a label, and background, foreground and accent colours. Draw selects
    /// one with Single, so ids must be unique and design.Palette must match exactly one of them.
    /// </summary>
    internal static readonly CoverPalette[] Palettes =
    [
        new("indigo", "靛蓝 / 雾白", "#192440", "#F7F8FD", "#B8C7FF"),
        new("cream", "奶油 / 深墨", "#F0E8D8", "#243237", "#B16547"),
        new("teal", "松绿 / 浅金", "#173C3C", "#FFF7DD", "#E4CA88"),
        new("coral", "珊瑚 / 象牙", "#9F454A", "#FFF7EC", "#F1CFB1"),
        new("violet", "葡萄 / 淡紫", "#39294F", "#F7EFFF", "#D3B1EF")
    ];

    /// <summary>
    /// Any ratio string not listed here falls back to portrait 1080x1920.
    /// </summary>
    internal static (int Width, int Height) Dimensions(string ratio) => ratio switch
    {
        "16:9" => (1920, 1080),
        "1:1" => (1440, 1440),
        "4:3" => (1920, 1440),
        "3:4" => (1440, 1920),
        _ => (1080, 1920)
    };

    /// <summary>
    /// ColorConverter parses hex strings such as "#192440" and throws on text it cannot parse.
    /// </summary>
    private static SolidColorBrush Paint(string color) => new((Color)ColorConverter.ConvertFromString(color));

    /// <summary>
    /// OnLoad caching reads the whole file during EndInit, so the file is not held open afterwards.
    /// Setting only DecodePixelWidth decodes at 2048 pixels wide and scales the height
    /// proportionally. Freeze lets the bitmap be used from other threads.
    /// </summary>
    internal static BitmapSource LoadPhoto(string path)
    {
        if (!File.Exists(path)) throw new IOException("自己的封面照片已丢失，请重新选择照片。");
        var decoded = new BitmapImage();
        decoded.BeginInit();
        decoded.CacheOption = BitmapCacheOption.OnLoad;
        decoded.DecodePixelWidth = 2048;
        decoded.UriSource = new Uri(Path.GetFullPath(path));
        decoded.EndInit();
        decoded.Freeze();
        return decoded;
    }

    /// <summary>
    /// All geometry is laid out in full-size W x H units and scaled by one transform, so previews
    /// and saved files share the same layout. For example, 16:9 with previewSide 480 gives scale
    /// 480/1920 = 0.25 and a 480x270 bitmap. Because of Math.Min the scale never exceeds 1.
    /// </summary>
    internal static BitmapSource Draw(CoverDesign design, BitmapSource photo = null, int previewSide = 0)
    {
        design.Validate(false);
        var (W, H) = Dimensions(design.Ratio);
        var scale = previewSide <= 0 ? 1d : Math.Min(1d, previewSide / (double)Math.Max(W, H));
        var visual = new DrawingVisual();
        using (var c = visual.RenderOpen())
        {
            c.PushTransform(new ScaleTransform(scale, scale));
            var p = Palettes.Single(item => item.Id == design.Palette);
            var back = Paint(p.Background);
            var fore = Paint(p.Foreground);
            var accent = Paint(p.Accent);
            // u is the shorter side and m is a 7.5% margin: for 16:9, u = 1080 and m = 81.
            var u = Math.Min(W, H);
            var m = u * 0.075;
            c.DrawRectangle(back, null, new Rect(0, 0, W, H));
            // The decorative circles use a translucent copy of the accent, so the opaque accent
            // brush stays intact for the bar and the pen.
            var soft = accent.Clone();
            soft.Opacity = 0.08;
            c.DrawEllipse(soft, null, new Point(W * 0.9, H * 0.1), u * 0.65, u * 0.65);
            c.DrawEllipse(soft, null, new Point(W * 0.1, H * 0.85), u * 0.5, u * 0.5);
            var hasPhoto = photo != null;
            var splitable = W > H;
            // The split layout applies only to landscape frames and puts the photo in the right
            // half. Otherwise the photo box spans the width at the top, with a height of 49% of H
            // for landscape frames or 57% for others.
            var imageRect = design.Layout == "split" && splitable ? new Rect(W * 0.5, m, W * 0.5 - m, H - m * 2) : new Rect(m, m + u * 0.035, W - m * 2, H * (splitable ? 0.49 : 0.57));
            if (hasPhoto)
            {
                c.PushClip(new RectangleGeometry(imageRect, u * 0.035, u * 0.035));
                // Taking the larger ratio makes the photo fill the box on both axes before
                // PhotoScale is applied. For a 1758x529 box and a 2048x1536 photo, the ratios are
                // 0.858 and 0.344, so the drawn size is 1758x1318.
                var cover = Math.Max(imageRect.Width / photo.PixelWidth, imageRect.Height / photo.PixelHeight) * design.PhotoScale;
                var width = photo.PixelWidth * cover;
                var height = photo.PixelHeight * cover;
                // PhotoX and PhotoY shift the overflow: -1 aligns the left or top edges, 0
                // centres, and 1 aligns the right or bottom edges.
                c.DrawImage(photo, new Rect(imageRect.X + (imageRect.Width - width) * (design.PhotoX + 1) / 2,
                    imageRect.Y + (imageRect.Height - height) * (design.PhotoY + 1) / 2, width, height));
                // Pops only the clip. The Pop at the end of the block removes the scale transform.
                c.Pop();
            }
            else
            {
                // Without a photo, a placeholder is drawn instead: a rounded frame with a
                // three-segment zigzag line.
                var mark = new Pen(accent, u * 0.008);
                var center = new Point(W * 0.68, H * 0.25);
                c.DrawRoundedRectangle(soft, mark, new Rect(center.X - u * 0.2, center.Y - u * 0.16, u * 0.4, u * 0.32), u * 0.03, u * 0.03);
                c.DrawLine(mark, new Point(center.X - u * 0.12, center.Y + u * 0.045), new Point(center.X - u * 0.02, center.Y - u * 0.055));
                c.DrawLine(mark, new Point(center.X - u * 0.02, center.Y - u * 0.055), new Point(center.X + u * 0.065, center.Y + u * 0.025));
                c.DrawLine(mark, new Point(center.X + u * 0.065, center.Y + u * 0.025), new Point(center.X + u * 0.13, center.Y - u * 0.08));
            }
            // The text box sits left of the photo in the split layout, or below the photo box,
            // leaving about 7% of u above it and 6% below.
            var text = hasPhoto
                ? (design.Layout == "split" && splitable ? new Rect(m, H * 0.30, W * 0.43 - m, H * 0.62) : new Rect(m, imageRect.Bottom + u * 0.07, W - m * 2, H - imageRect.Bottom - u * 0.13))
                : new Rect(m, H * 0.47, W - m * 2, H * 0.42);
            // The minimal layout without a photo raises the text box from 47% to 40% of the
            // height.
            if (design.Layout == "minimal" && !hasPhoto)
                text = new Rect(m, H * 0.40, W - m * 2, H * 0.45);
            // Short accent bar drawn just above the text box's top edge.
            c.DrawRoundedRectangle(accent, null, new Rect(text.X, text.Y - u * 0.035, u * 0.115, u * 0.010), u * 0.005, u * 0.005);
            var title = string.IsNullOrWhiteSpace(design.Title) ? "写下你的\n独立观点" : design.Title;
            var size = u * 0.095;
            FormattedText formatted;
            // Starts at u * 0.095 (102.6 for u = 1080) and shrinks by 2 units per pass until the
            // text fits or the size reaches u * 0.035 (37.8). The decrement comes after each
            // build, so formatted always holds the last size actually tried.
            do
            {
                formatted = new FormattedText(title, CultureInfo.GetCultureInfo("zh-CN"), System.Windows.FlowDirection.LeftToRight,
                    new Typeface(new FontFamily(design.Font), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal), size, fore, 1)
                { MaxTextWidth = text.Width, TextAlignment = TextAlignment.Left, LineHeight = size * 1.22 };
                size -= 2;
            } while (formatted.Height > text.Height && size > u * 0.035);
            // The text is too tall even at the smallest size tried, so the title is rejected
            // rather than clipped.
            if (formatted.Height > text.Height)
                throw new ArgumentException("标题放不下当前布局，请缩短标题或换一种布局。");
            c.DrawText(formatted, text.TopLeft);
            c.Pop();
        }
        // At 96 DPI one device-independent unit is one pixel. Rounding with a minimum of 1 keeps
        // tiny previews valid.
        var output = new RenderTargetBitmap(Math.Max(1, (int)Math.Round(W * scale)), Math.Max(1, (int)Math.Round(H * scale)), 96, 96, PixelFormats.Pbgra32);
        output.Render(visual);
        output.Freeze();
        return output;
    }

    internal static void SavePng(BitmapSource bitmap, string path)
    {
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // CreateNew throws if the file already exists, so an existing PNG is never overwritten.
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
        encoder.Save(stream);
    }

    /// <summary>
    /// Validates, draws at full size (an empty Photo path means no photo), writes the PNG, and only
    /// then writes a JSON record holding a clone of the design, the full path, the MD5 and the
    /// pixel size. The PNG name is fixed, so a second call into the same folder fails in SavePng.
    /// </summary>
    internal static async Task<CoverAsset> CreateAsync(CoverDesign design, string folder, CancellationToken token)
    {
        design.Validate(true);
        token.ThrowIfCancellationRequested();
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, "新封面.png");
        var image = Draw(design, design.Photo.Length == 0 ? null : LoadPhoto(design.Photo));
        SavePng(image, file);
        var asset = new CoverAsset { Design = design.Clone(), File = Path.GetFullPath(file), Md5 = await Transcoder.Md5Async(file, token), Width = image.PixelWidth, Height = image.PixelHeight };
        asset.Validate();
        await JsonStore.SaveAsync(Path.Combine(folder, "封面设计.json"), asset, token);
        return asset;
    }

    /// <summary>
    /// For example, "D:\clips\a.mp4" maps to "D:\clips\a.封面.png".
    /// </summary>
    internal static string ExportPath(string video) => Path.Combine(Path.GetDirectoryName(Path.GetFullPath(video))!, Path.GetFileNameWithoutExtension(video) + ".封面.png");

    internal static async Task VerifyAsync(CoverAsset asset, CancellationToken token)
    {
        asset.Validate();
        // A missing file or a changed hash both mean the recorded asset can no longer be trusted
        // to match the design.
        if (!File.Exists(asset.File) || await Transcoder.Md5Async(asset.File, token) != asset.Md5)
            throw new IOException("新封面文件已丢失或被修改，请重新制作封面后导出。");
    }

    /// <summary>
    /// A null asset means there is no cover to export. If a file with the same MD5 already exists
    /// at the destination, the export counts as done, so reruns are harmless. A differing file
    /// raises an error and is left in place.
    /// </summary>
    internal static async Task ExportAsync(CoverAsset asset, string video, CancellationToken token)
    {
        if (asset == null) return;
        asset.Validate();
        var destination = ExportPath(video);
        if (File.Exists(destination))
        {
            if (await Transcoder.Md5Async(destination, token) != asset.Md5) throw new IOException("已有导出封面与任务不符，未覆盖，请新建导出任务。");
            return;
        }
        await VerifyAsync(asset, token);
        // The copy goes to a unique temporary name first and is moved without overwrite, so the
        // destination only ever appears complete. The finally block removes the temporary file if
        // the copy, the cancellation check or the move fails.
        var temp = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(asset.File, temp, false);
            token.ThrowIfCancellationRequested();
            File.Move(temp, destination, false);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}

internal static class CreationNormalization
{
    /// <summary>
    /// Two clips with the same upper-cased source path, stamp and range share one transcode output.
    /// The job file name uses the first 24 characters of the key, so the key must be at least that
    /// long.
    /// </summary>
    private static string Key(CompositionClip clip) => CreatorProduction.Key(new { Source = clip.Source.ToUpperInvariant(), clip.Info.Stamp, clip.Start, clip.End });

    internal static async Task<CompositionProject> RunAsync(
        CompositionProject project, TranscodeOptions options, string folder,
        Action<string> progress, CancellationToken token)
    {
        project.Validate(false);
        options.Validate();
        Directory.CreateDirectory(folder);
        // Only video clips are re-encoded, and duplicates by key are encoded once.
        var clips = project.Clips.Where(clip => clip.Info.Kind == MediaKind.Video).DistinctBy(Key).ToArray();
        if (clips.Length == 0) return project.Clone();
        // A JSON round trip deep-copies the options, so changing AspectRatio and Output does not
        // alter the caller's object.
        var sourceOptions = JsonSerializer.Deserialize<TranscodeOptions>(JsonSerializer.Serialize(options, JsonStore.Options), JsonStore.Options);
        sourceOptions!.AspectRatio = "source";
        sourceOptions.Output = folder;
        var file = Path.Combine(folder, "片段转码任务.json");
        var jobs = clips.Select(clip =>
        {
            var job = new TranscodeJob
            {
                Source = clip.Source, Info = clip.Info, Clips = [new ClipRange(clip.Start, clip.End)],
                Output = Path.Combine(folder, "片段_" + Key(clip)[..24] + ".mp4"), Plan = TranscodePlan.Create(clip.Info, sourceOptions)
            };
            return job;
        }).ToList();
        TranscodeBatch batch;
        // A saved batch is reused only when its jobs match the newly built ones field by field and
        // in the same order. This makes resuming safe and keeps batch.Jobs[i] aligned with
        // clips[i] below.
        if (File.Exists(file))
        {
            batch = await TranscodeBatch.LoadAsync(file, token);
            if (batch.Jobs.Count != jobs.Count || batch.Jobs.Zip(jobs).Any(pair => pair.First.Source != pair.Second.Source
                || pair.First.Info != pair.Second.Info || pair.First.Plan != pair.Second.Plan
                || !(pair.First.Clips ?? []).SequenceEqual(pair.Second.Clips ?? []) || pair.First.Output != pair.Second.Output))
                throw new IOException("制作内容与已保存的处理记录不同，请新建制作，已完成的结果保留。");
        }
        else
        {
            batch = new TranscodeBatch { Options = sourceOptions, Jobs = jobs };
            await JsonStore.SaveAsync(file, batch, token);
        }
        var engine = new Transcoder();
        await engine.RunBatchAsync(batch, file, (job, value) =>
            progress($"重新转码 · {batch.Jobs.IndexOf(job) + 1}/{batch.Jobs.Count} · {StudioUserText.Stage(job.Status)} · {value:P0}"), token);
        // Any job left unfinished fails the whole run. Outputs that did finish stay on disk.
        var failed = batch.Jobs.FirstOrDefault(job => job.Status != "已完成");
        if (failed != null) throw new IOException("重新转码未完成：" + StudioUserText.Reason(new IOException(failed.Error)) + " 已完成的工作文件保留。");
        var outputs = new Dictionary<string, VideoInfo>();
        for (var index = 0; index < clips.Length; index++)
        {
            var probe = await engine.ProbeAsync(batch.Jobs[index].Output, token);
            // Each output must be at least as long as its clip's duration, with 1 ms tolerance.
            if (probe.Duration + 0.001 < clips[index].Duration) throw new IOException("处理结果未能保留完整片段，原项目已保留。");
            outputs.Add(Key(clips[index]), probe);
        }
        var result = project.Clone();
        foreach (var track in result.Tracks)
        {
            for (var index = 0; index < track.Clips.Count; index++)
            {
                var clip = track.Clips[index];
                if (clip.Info.Kind != MediaKind.Video) continue;
                // Throws KeyNotFoundException if a track clip's key was not among the transcoded
                // clips.
                var output = outputs[Key(clip)];
                // ToArray takes a snapshot because the loop removes cues from the list.
                foreach (var cue in result.Captions.Cues.Where(cue => cue.ClipId == clip.Id).ToArray())
                {
                    var start = Math.Max(cue.Start, clip.Start);
                    var end = Math.Min(cue.End, clip.End);
                    // Cues overlapping the clip by less than 0.034 s are dropped. The rest are
                    // trimmed to the clip range and shifted onto the new file's timeline, which
                    // starts at 0. For a clip spanning 10–20, a cue at 8–12 becomes 10–12 and then
                    // 0–2.
                    if (end - start < 0.034) result.Captions.Cues.Remove(cue);
                    else
                    {
                        if (start != cue.Start || end != cue.End) CaptionEvidence.Trim(cue, start, end);
                        CaptionEvidence.Shift(cue, -clip.Start);
                    }
                }
                track.Clips[index] = clip with { Source = output.Path, Info = output, Start = 0, End = clip.Duration };
            }
        }
        // Keeps an event only if its cue survived and still contains the keyword at the recorded
        // occurrence.
        result.Captions.Events.RemoveAll(item => !result.Captions.Cues.Any(cue => cue.Id == item.CueId && CaptionEvidence.HasKeyword(cue, item.Keyword, item.Occurrence)));
        CaptionBindings.Resolve(result);
        // All changes were made on a clone, so the input project is untouched if validation
        // throws.
        result.Validate(false);
        return result;
    }
}

internal sealed class CreationRecipe
{
    public string Name { get; set; } = "短剧解说";
    public string CleanProvider { get; set; } = "local";
    public bool Dubbing { get; set; } = true;
    public bool Rewrite { get; set; } = true;
    public bool Captions { get; set; } = true;
    public bool Crop { get; set; }
    public bool Cover { get; set; } = true;
    public bool CleanSubtitles { get; set; }
    public bool ConfirmSubtitleArea { get; set; }
    public string Title { get; set; } = "";
    public string Viewpoint { get; set; } = "";
    public string Account { get; set; } = "我的账号";
    public bool Creative { get; set; }
    public double OriginalTarget { get; set; } = 0.30;
    public int IntroSeconds { get; set; } = 3;
    public string IntroStyle { get; set; } = "自然引入";
    public string GuideReview { get; set; } = "";
    public bool Scenes { get; set; }
    public bool Retranscode { get; set; }
    public bool Export { get; set; }
    public PackagingTemplate Packaging { get; set; }
    public DubbingOptions Voice { get; set; } = new();
    public TranscodeOptions Output { get; set; } = new();
    public TornerexSettings Models { get; set; } = new();
    /// <summary>
    /// Read as left, top, width and height fractions of the frame, as Validate's sums show. The
    /// default covers the bottom 35%.
    /// </summary>
    public double[] SubtitleBox { get; set; } = [0, 0.65, 1, 0.35];

    internal static string FileName => Path.Combine(StudioStorage.Root, "recipes.json");

    /// <summary>
    /// The factory supplies three built-in recipes, all using the "tornerex" provider.
    /// </summary>
    internal static Task<List<CreationRecipe>> AllAsync() => StudioStorage.ReadAsync(FileName, () =>
        new List<CreationRecipe> { new() { Name = "短剧解说", CleanProvider = "tornerex" }, new() { Name = "知识口播", CleanProvider = "tornerex", Dubbing = true, Captions = true }, new() { Name = "产品介绍", CleanProvider = "tornerex", Dubbing = false, Captions = false, Cover = true } });

    /// <summary>
    /// Replaces any recipe with the same name, puts this one first, and keeps the newest 50.
    /// </summary>
    internal async Task SaveAsync()
    {
        Validate();
        var recipes = await AllAsync();
        recipes.RemoveAll(r => r.Name == Name);
        recipes.Insert(0, this);
        Directory.CreateDirectory(StudioStorage.Root);
        await JsonStore.SaveAsync(FileName, recipes.Take(50).ToList(), default);
    }

    public void Validate()
    {
        Voice.Validate();
        Output.Validate();
        Models.Validate();
        Packaging?.Validate();
        if (CleanProvider is not ("local" or "tornerex")) throw new IOException("请选择可用的字幕处理方式。");
        // The double pattern matches only values stored exactly as 0.30 or 0.70.
        if (OriginalTarget is not (0.30 or 0.70) || IntroSeconds is not (3 or 7) || IntroStyle is not ("自然引入" or "动物开场" or "特效开场") || GuideReview.Length > 20_000)
            throw new IOException("制作方案的内容目标无效，请重新选择。");
        // Box sums may exceed 1 by up to 0.001. A cover needs a title, creative mode needs both a
        // viewpoint and an account, and subtitle cleaning needs a confirmed area.
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 60 || Title.Length > 40 || Viewpoint.Length > 100 || Account.Length > 40
            || Cover && string.IsNullOrWhiteSpace(Title) || Creative && (string.IsNullOrWhiteSpace(Viewpoint) || string.IsNullOrWhiteSpace(Account))
            || CleanSubtitles && !ConfirmSubtitleArea || SubtitleBox.Length != 4 || SubtitleBox.Any(v => !double.IsFinite(v))
            || SubtitleBox[0] < 0 || SubtitleBox[1] < 0 || SubtitleBox[2] <= 0 || SubtitleBox[3] <= 0
            || SubtitleBox[0] + SubtitleBox[2] > 1.001 || SubtitleBox[1] + SubtitleBox[3] > 1.001)
            throw new IOException("请填写方案名称和需要的标题、观点；清除字幕前需确认框选范围。");
    }

    public override string ToString() => Name;
}

internal sealed class CreationRequest
{
    public int Version { get; set; } = 1;
    public CompositionDocument Original { get; set; } = new();
    public CompositionDocument Working { get; set; } = new();
    public CreationRecipe Recipe { get; set; } = new();
    public List<string> Completed { get; set; } = [];
    public List<string> Checkpoints { get; set; } = [];

    public void Validate()
    {
        // At most 12 completed steps, with no duplicates, and at most 12 checkpoints. Both
        // documents, their projects and the recipe must also validate.
        if (Version != 1 || Completed.Count > 12 || Completed.Distinct().Count() != Completed.Count || Checkpoints.Count > 12)
            throw new IOException("制作任务无效。");
        Original.Validate(); Working.Validate(); Original.Project.Validate(false); Working.Project.Validate(false); Recipe.Validate();
    }
}
