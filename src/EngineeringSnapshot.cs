/*
 * Turns a composition into an exported "engineering snapshot". ImportVideoAsync wraps one probed
 * video in a single-clip document. PrepareAsync deep-copies a document, re-probes and hashes every
 * source, picks up to ten frame times and renders hashed candidate stills into a session.
 * ExportAsync accepts only that session's frames and rechecks every recorded hash before writing
 * the editable project, the overview images drawn by Draw, an optional pack and a completion
 * record. PrepareAsync must therefore run before ExportAsync, and the files it recorded must stay
 * unchanged in between.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

/// <summary>
/// One rendered candidate: its timeline second, the PNG path and the hash of that PNG taken right
/// after rendering.
/// </summary>
internal sealed record EngineeringFrame(double Time, string File, string Sha256);
/// <summary>
/// Output of PrepareAsync and input to ExportAsync: the copied document, its candidate frames, and
/// source hashes keyed by path.
/// </summary>
internal sealed record EngineeringSession(CompositionDocument Document, IReadOnlyList<EngineeringFrame> Frames, IReadOnlyDictionary<string, string> SourceHashes);

internal static class EngineeringSnapshot
{
    /// <summary>
    /// Probes the file, rejects anything that is not video, and builds a one-track document whose
    /// single clip starts at 0 and covers the whole probed duration.
    /// </summary>
    internal static async Task<CompositionDocument> ImportVideoAsync(string path, CancellationToken token)
    {
        var info = await new Transcoder().ProbeAsync(path, token);
        if (info.Kind != MediaKind.Video)
        {
            throw new IOException("请选择视频文件。");
        }
        var project = new CompositionProject { Engaged = true };
        var tracks = new List<CompositionTrack> { new() { Name = "视频 1", Clips = [new(Guid.NewGuid(), info.Path, info, 0, 0, info.Duration, false, null, false, 1, 0, 0, 1, "none", null, default, 0, 0, default, null, null)] } };
        project.Tracks = tracks;
        return StudioStorage.Document(project, "source", 0, [info]);
    }

    internal static async Task<EngineeringSession> PrepareAsync(CompositionDocument document, string folder, Action<string> progress, CancellationToken token)
    {
        // A JSON round trip yields new objects, so later edits to the caller's live document
        // cannot change what is rendered and exported.
        var snapshot = JsonSerializer.Deserialize<CompositionDocument>(JsonSerializer.Serialize(document, JsonStore.Options), JsonStore.Options) ?? throw new IOException("工程快照读取失败。");
        snapshot.Validate();
        snapshot.Project.Validate(false);
        // Stills need a picture, so a project made only of audio clips is refused.
        if (!snapshot.Project.Clips.Any(c => c.Info.Kind != MediaKind.Audio))
        {
            throw new IOException("工程快照需要视频或图片画面，请先加入时间轴，或选择一段视频。");
        }
        // The case-insensitive dictionary matches the case-insensitive DistinctBy below, so each
        // source path is probed and hashed once.
        _ = Directory.CreateDirectory(folder); var hashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); var engine = new Transcoder();
        foreach (var source in snapshot.Project.Clips.Select(c => c.Info).DistinctBy(i => i.Path, StringComparer.OrdinalIgnoreCase))
        {
            progress("检查素材：" + Path.GetFileName(source.Path));
            // The fresh probe must equal the stored media info; any difference means the file
            // changed since import.
            if (await engine.ProbeAsync(source.Path, token) != source)
            {
                throw new IOException("素材已变化，请重新导入：" + Path.GetFileName(source.Path));
            }
            hashes[source.Path] = await ProjectTransport.HashAsync(source.Path, token);
        }
        // Forcing a 30 fps rate keeps rendering consistent with the 1/30 s snapping in Add.
        var plan = CreationPipeline.PreviewPlan(snapshot.Project, snapshot.AspectRatio, 640)! with { Rate = "30" };
        // last is the start of the final frame. A 10 s project gives 10 - 1/30 = 9.9667, and it
        // never goes below 0.
        double last = Math.Max(0, snapshot.Project.Duration - 1.0 / 30), playhead = snapshot.Cursor;
        // The first three captions contribute their midpoints as candidate times.
        var markers = CaptionTiming.Project(snapshot.Project).Take(3).Select(c => (c.Start + c.End) / 2).ToArray();
        var times = new List<double>();
        // Priority order is playhead, then caption midpoints, then segment centres, then an even
        // sweep, with Add capping the list at ten times.
        Add(playhead);
        foreach (double m in markers)
        {
            Add(m);
        }
        // Centres of six equal segments. With last 9.9667, i = 0 gives 0.8306, which snaps down to
        // frame 24, i.e. 0.8 s.
        for (int i = 0; i < 6 && times.Count < 10; i++)
        {
            Add(last * (i + .5) / 6);
        }
        // Twenty points from 0 to last refill the list when earlier times collapsed into
        // duplicates. In a project shorter than a frame, every time becomes 0 and only one
        // candidate remains.
        for (int i = 0; i < 20 && times.Count < 10; i++)
        {
            Add(last * i / 19);
        }
        var frames = new List<EngineeringFrame>();
        for (int i = 0; i < times.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            progress($"准备候选画面 {i + 1}/{times.Count}");
            string file = Path.Combine(folder, "候选_" + i.ToString("D2") + ".png");
            await CompositionRenderer.RenderStillAsync(snapshot.Project, plan, file, times[i], token);
            // The hash is stored so ExportAsync can detect a candidate replaced on disk.
            frames.Add(new(times[i], file, await ProjectTransport.HashAsync(file, token)));
        }
        token.ThrowIfCancellationRequested();
        return new(snapshot, frames, hashes);
        // Snaps down to a 1/30 s frame, clamps to [0, last], skips values within 1 ms of an
        // existing time and stops at ten. For example, 2.345 becomes floor(70.35) = 70, which
        // gives 2.3333.
        void Add(double time) { double value = Math.Min(last, Math.Max(0, Math.Floor(time * 30) / 30)); if (times.All(t => Math.Abs(t - value) > .001) && times.Count < 10) times.Add(value); }
    }

    /// <summary>
    /// OnLoad reads the pixels during EndInit so the file is not held open, and Freeze lets the
    /// bitmap be used from other threads.
    /// </summary>
    internal static BitmapSource LoadImage(string file) { var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new(Path.GetFullPath(file)); image.EndInit(); image.Freeze(); return image; }

    internal static async Task<string> ExportAsync(EngineeringSession session, IReadOnlyList<EngineeringFrame> selected, string title, string destination, bool packMaterials, Action<string> progress, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Frames are records compared by value, so a selection must hold one to ten entries equal
        // to frames from this session.
        if (selected.Count is < 1 or > 10 || selected.Any(f => !session.Frames.Contains(f)))
        {
            throw new IOException("请从当前工程中选择1至10张候选画面。");
        }
        if (string.IsNullOrWhiteSpace(title) || title.Length > 80)
        {
            throw new IOException("项目标题需要1至80个字符。");
        }
        session.Document.Validate();
        // Sources and candidates are rehashed before anything is written, so a mismatch aborts
        // without creating a folder.
        foreach (var item in session.SourceHashes)
        {
            if (await ProjectTransport.HashAsync(item.Key, token) != item.Value)
            {
                throw new IOException("素材在准备快照后发生变化，请重新准备候选画面。");
            }
        }
        foreach (var frame in selected)
        {
            if (await ProjectTransport.HashAsync(frame.File, token) != frame.Sha256)
            {
                throw new IOException("候选画面发生变化，请重新准备工程快照。");
            }
        }
        // Characters invalid in file names are dropped; if only spaces or dots remain, a fallback
        // name is used.
        string safe = new(title.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        if (safe.Trim().TrimEnd('.').Length == 0)
        {
            safe = "视频工程";
        }
        // The folder name holds at most 40 characters of the cleaned title, a local timestamp to
        // the second and six hex characters of a new GUID. The GUID part keeps two exports made in
        // the same second apart.
        string folder = Path.Combine(Path.GetFullPath(destination), "工程快照_" + safe.Trim().TrimEnd('.')[..Math.Min(40, safe.Trim().TrimEnd('.').Length)] + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(folder);
        // This marker is written first and deleted only after the completion record, so an
        // interrupted export leaves it in the folder.
        var incomplete = Path.Combine(folder, "未完成.json");
        await JsonStore.SaveAsync(incomplete, new { ok = false, at = DateTimeOffset.Now }, token);
        await JsonStore.SaveAsync(Path.Combine(folder, "可编辑工程.vwbproject"), session.Document.Clone(), token);
        var images = new List<object>();
        for (int i = 0; i < selected.Count; i++)
        {
            token.ThrowIfCancellationRequested();
            var frame = selected[i];
            progress($"导出工程图 {i + 1}/{selected.Count}");
            string file = Path.Combine(folder, "工程图_" + (i + 1).ToString("D2") + ".png");
            var bitmap = Draw(session.Document, LoadImage(frame.File), frame.Time, title);
            var encoder = new PngBitmapEncoder { Frames = { BitmapFrame.Create(bitmap) } };
            // CreateNew refuses to overwrite; the folder was just created, so these names start
            // out free.
            await using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoder.Save(stream);
            }
            // Each image entry records its name, source second and the hash of the PNG as written.
            images.Add(new { file = Path.GetFileName(file), second = frame.Time, hash = await ProjectTransport.HashAsync(file, token) });
        }
        if (packMaterials)
        {
            await ProjectTransport.PackAsync(session.Document.Clone(), Path.Combine(folder, "完整素材工程.vwbpack"), progress, token);
        }
        token.ThrowIfCancellationRequested();
        // The track summary stores source file names only, not full paths.
        var tracks = session.Document.Project.Tracks.Select(t => new { t.Name, t.AudioOnly, t.Muted, t.Locked, t.Visible, t.Volume, Clips = t.Clips.Select(c => new { source = Path.GetFileName(c.Source), at = c.At, start = c.Start, end = c.End, c.Duration, c.Reversed, c.Muted }) }).ToArray();
        await JsonStore.SaveAsync(Path.Combine(folder, "完成记录.json"), new { ok = true, title, at = DateTimeOffset.Now, preview = "当前编辑工程的合成预览", duration = session.Document.Project.Duration, tracks, captions = session.Document.Project.Captions.Cues.Count, images, packMaterials, source = session.SourceHashes }, token);
        File.Delete(incomplete);
        return folder;
    }

    /// <summary>
    /// Canvas is 1500 px wide and 610 + 74 px per row, with one row per track plus a caption row if
    /// any exist. Three tracks with captions give 610 + 4 × 74 = 906.
    /// </summary>
    internal static BitmapSource Draw(CompositionDocument document, BitmapSource picture, double time, string title)
    {
        var p = document.Project; var tracks = p.Tracks.ToArray(); var captions = CaptionTiming.Project(p).ToArray();
        int height = 610 + (tracks.Length + (captions.Length > 0 ? 1 : 0)) * 74;
        var visual = new DrawingVisual();
        using (var d = visual.RenderOpen())
        {
            d.DrawRectangle(Brush("#E9ECF5"), null, new(0, 0, 1500, height));
            Text("马上爆量 V5  ·  工程快照", 40, 27, 18, "#626AC4"); Text(title, 40, 60, 28, "#343B54"); d.DrawRoundedRectangle(Brush("#F3F4FA"), new(Brush("#D5DBED"), 1), new(40, 114, 1420, 330), 16, 16);
            // Fits the still into a 760 × 294 box keeping its aspect, centred. For 1920 × 1080 the
            // scale is min(0.396, 0.272) = 0.272, giving about 523 × 294 drawn at x ≈ 192.6.
            double scale = Math.Min(760d / picture.Width, 294d / picture.Height), pictureWidth = picture.Width * scale, pictureHeight = picture.Height * scale;
            d.DrawImage(picture, new(74 + (760 - pictureWidth) / 2, 132 + (294 - pictureHeight) / 2, pictureWidth, pictureHeight));
            Text("当前编辑预览", 900, 150, 20, "#343B54"); Text("画面位置  " + Time(time), 900, 196, 16, "#626AC4"); Text("工程时长  " + Time(p.Duration), 900, 231, 16, "#6C7690"); Text("工程轨道  " + tracks.Length, 900, 266, 16, "#6C7690"); Text("字幕记录  " + captions.Length + " 条", 900, 301, 16, "#6C7690"); Text("来自当前时间轴的工程记录", 900, 368, 14, "#6C7690", 470);
            Text("完整时间轴", 40, 466, 21, "#343B54");
            // Seven time labels sit at sixths of the duration along the 1240 px lane that starts
            // at x = 195.
            for (int i = 0; i <= 6; i++) { double x = 195 + 1240d * i / 6; Text(Time(p.Duration * i / 6), x - 14, 500, 12, "#6C7690", 100); }
            for (int row = 0; row < tracks.Length; row++)
            {
                var track = tracks[row]; double y = 522 + row * 74;
                Text(track.Name, 42, y + 8, 15, "#343B54", 140); Text((track.AudioOnly ? "音频" : "画面") + (track.Muted ? " · 静音" : "") + (track.Locked ? " · 锁定" : "") + (!track.Visible ? " · 隐藏" : ""), 42, y + 33, 11, "#6C7690", 150);
                d.DrawRoundedRectangle(Brush("#DFE4F1"), null, new(195, y, 1240, 60), 8, 8);
                foreach (var clip in track.Clips)
                {
                    // Position and width are proportional to project duration, with widths kept at
                    // least 1 px. A clip at 5 s in a 20 s project starts at 195 + 310 = 505.
                    double left = 195 + 1240 * clip.At / p.Duration; double width = Math.Max(1, 1240 * clip.Duration / p.Duration); var rect = new Rect(left, y + 3, width, 54);
                    d.DrawRoundedRectangle(Brush(track.AudioOnly ? "#D8CFF0" : "#CFD9F1"), new(Brush(track.AudioOnly ? "#AE9BD9" : "#9CADD9"), 1), rect, 6, 6);
                    // Only blocks at least 48 px wide get labels, which are clipped to the block.
                    if (width >= 48) { d.PushClip(new RectangleGeometry(rect)); Text(Path.GetFileName(clip.Source), left + 8, y + 9, 12, "#414E78", Math.Max(20, width - 16)); Text(clip.Duration.ToString("0.##") + "s" + (clip.Reversed ? " · 倒放" : "") + (clip.Muted ? " · 静音" : ""), left + 8, y + 31, 10, "#596888", Math.Max(20, width - 16)); d.Pop(); }
                }
            }
            if (captions.Length > 0)
            {
                double y = 522 + tracks.Length * 74; Text("字幕", 42, y + 17, 15, "#343B54"); d.DrawRoundedRectangle(Brush("#DFE4F1"), null, new(195, y, 1240, 60), 8, 8);
                foreach (var caption in captions)
                {
                    double left = 195 + 1240 * caption.Start / p.Duration; double width = Math.Max(1, 1240 * (caption.End - caption.Start) / p.Duration); var rect = new Rect(left, y + 3, width, 54);
                    d.DrawRoundedRectangle(Brush("#DDD9F4"), new(Brush("#B1A9DF"), 1), rect, 6, 6);
                    if (width >= 35) { d.PushClip(new RectangleGeometry(rect)); Text(caption.Cue.Text, left + 6, y + 17, 12, "#53578C", Math.Max(20, width - 12)); d.Pop(); }
                }
            }
            // Clamping keeps the playhead line inside the lane even when time exceeds the
            // duration.
            double cursor = 195 + 1240 * Math.Clamp(time / p.Duration, 0, 1);
            d.DrawLine(new(Brush("#626AC4"), 2), new(cursor, 516), new(cursor, height - 76));
            Text("工程图记录当前编辑结构；可编辑工程另存于同一文件夹。", 40, height - 50, 13, "#6C7690");
            // MaxTextHeight of 1.5 × size trims long text to about one line instead of letting it
            // wrap into neighbouring rows.
            void Text(string value, double x, double y, double size, string color, double maxWidth = 1400)
            {
                var text = new FormattedText(value, System.Globalization.CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, new Typeface("Microsoft YaHei UI"), size, Brush(color), 1) { MaxTextWidth = maxWidth, MaxTextHeight = size * 1.5 };
                d.DrawText(text, new(x, y));
            }
        }
        // Rendering at 96 DPI makes the pixel size equal to the drawing units used above.
        var all = new RenderTargetBitmap(1500, height, 96, 96, PixelFormats.Pbgra32);
        all.Render(visual); all.Freeze(); return all;
    }
    /// <summary>
    /// Negative seconds show as zero; for example, 75.5 becomes 00:01:15.500.
    /// </summary>
    internal static string Time(double seconds) => TimeSpan.FromSeconds(Math.Max(0, seconds)).ToString("hh\\:mm\\:ss\\.fff", System.Globalization.CultureInfo.InvariantCulture);
    internal static Brush Brush(string color) => ProductVisuals.Brush(color);
}
