using System.Globalization;
using System.IO;

namespace VideoWorkbench;

/// <summary>
/// 剧情漫绘: up to maxImages keyframes of the planned shots are redrawn through Volcano Ark
/// (VolcAutoMixKeyframeImage, pro model), each shown with a slow push-in from where its shot
/// starts in the cut, at the cut's size and frame rate; the cut's own mix is laid under it
/// unchanged, so duration and sound match the base video.
/// </summary>
internal static class V4AutoMixIllustrated
{
    internal static async Task<string> RenderAsync(V4ShortDramaSession session, string sourceVideo, string folder, Action<string> progress, CancellationToken token,
        IVolcAutoMixKeyframeImageService? client, Func<CancellationToken, Task<string>> keyAsync, int maxImages, Func<CancellationToken, Task> preGenerationCheckAsync)
    {
        if (maxImages is < 1 or > 6) throw new IOException("剧情漫绘每个任务使用 1 至 6 张关键帧。");
        var engine = new Transcoder();
        var video = await engine.ProbeAsync(sourceVideo, token);
        if (video.Kind != MediaKind.Video || video.AudioTracks < 1 || !double.IsFinite(video.Duration) || video.Duration <= 0)
            throw new IOException("剧情漫绘需要带声音的完整基础成片。");
        var shots = session.Plan.Select(id => session.Shots.SingleOrDefault(shot => shot.Id == id) ?? throw new IOException("编排中的镜头已不存在，请新建任务。")).ToList();
        if (shots.Count == 0) throw new IOException("没有可用于剧情漫绘的镜头。");
        // Shot starts on the cut's clock: the planned lengths, scaled to the real base duration.
        var total = shots.Sum(shot => shot.Seconds);
        var starts = new double[shots.Count];
        for (int index = 1; index < shots.Count; index++) starts[index] = starts[index - 1] + shots[index - 1].Seconds * video.Duration / total;
        var count = Math.Min(maxImages, shots.Count);
        var picks = Enumerable.Range(0, count).Select(index => index * shots.Count / count).ToArray();
        var fps = double.IsFinite(video.Fps) && video.Fps > 0 ? video.Fps : 25;
        var segments = new List<string>();
        for (int index = 0; index < count; index++)
        {
            var shot = shots[picks[index]];
            var source = session.Sources.SingleOrDefault(item => item.Id == shot.SourceId) ?? throw new IOException("镜头来源分集已不存在。");
            var part = Path.Combine(folder, FormattableString.Invariant($"漫绘_{index + 1:00}"));
            Directory.CreateDirectory(part);
            var frame = Path.Combine(folder, FormattableString.Invariant($"原帧_{index + 1:00}.jpg"));
            if (!File.Exists(frame))
                await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-ss", AdvancedProduction.N((shot.Start + shot.End) / 2), "-i", source.Info.Path, "-frames:v", "1", "-q:v", "2", frame], folder, token);
            var story = (shot.Description.Length > 0 ? shot.Description : shot.Title).Trim();
            if (story.Length > 300) story = story[..300];
            var prompt = "把这一帧重绘为短剧剧情漫画插画，保留人物数量、相对位置、动作和场景关系，线条干净、色彩明快，不添加文字和水印。" + (story.Length > 0 ? "剧情：" + story : "");
            await preGenerationCheckAsync(token);
            progress($"剧情漫绘：第 {index + 1}/{count} 张关键帧");
            var image = await VolcAutoMixKeyframeImage.GenerateForModelAsync(frame, prompt, part, VolcAutoMixKeyframeImage.ProModel, progress, token, keyAsync, client);
            var start = starts[picks[index]];
            var end = index + 1 < count ? starts[picks[index + 1]] : video.Duration;
            var frames = Math.Max(1, (long)Math.Round((end - start) * fps, MidpointRounding.AwayFromZero));
            var segment = Path.Combine(folder, FormattableString.Invariant($"画面_{index + 1:00}.mp4"));
            var width = video.Width; var height = video.Height;
            var filter = FormattableString.Invariant($"scale={width * 2}:{height * 2}:force_original_aspect_ratio=increase,crop={width * 2}:{height * 2},zoompan=z='min(1+0.12*on/{frames},1.12)':x='iw/2-(iw/zoom/2)':y='ih/2-(ih/zoom/2)':d={frames}:s={width}x{height}:fps={fps.ToString("0.######", CultureInfo.InvariantCulture)},setsar=1,format=yuv420p");
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-i", image, "-vf", filter, "-frames:v", frames.ToString(CultureInfo.InvariantCulture),
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", segment], folder, token);
            segments.Add(segment);
        }
        progress("正在合成剧情漫绘成片");
        var list = Path.Combine(folder, "漫绘列表.txt");
        await File.WriteAllLinesAsync(list, segments.Select(path => "file '" + path.Replace("'", "'\\''", StringComparison.Ordinal) + "'"), token);
        var output = Path.Combine(folder, "剧情漫绘.mp4");
        var partial = output + ".partial.mp4";
        try
        {
            await ProcessRunner.RunAsync(engine.Ffmpeg, ["-v", "error", "-nostdin", "-y", "-f", "concat", "-safe", "0", "-i", list, "-i", sourceVideo, "-map", "0:v:0", "-map", "1:a",
                "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "copy", "-t", AdvancedProduction.N(video.Duration), "-movflags", "+faststart", partial], folder, token);
            var info = await engine.ProbeAsync(partial, token);
            if (info.Width != video.Width || info.Height != video.Height || info.AudioTracks < 1 || Math.Abs(info.Duration - video.Duration) > .15)
                throw new IOException("剧情漫绘成片的尺寸、声音或时长与基础成片不一致，未采用。");
            File.Move(partial, output, true);
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
        return output;
    }
}
