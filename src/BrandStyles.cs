/*
 * Defines a per-account brand style and stores up to 50 of them as one JSON file under the studio
 * root. Every load and save runs each style's Validate. A separately stored active style supplies
 * the preferred dubbing voice. ApplyAsync turns a style into intro and outro clips, which come
 * from chosen media or from generated title images. It shifts the existing timeline to make room
 * for the intro and adds the logo overlay. It then restyles captions and cover and returns a new
 * document built from a cloned project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace VideoWorkbench;

internal sealed class BrandStyle
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "我的账号";
    public string Logo { get; set; } = "";
    public string Font { get; set; } = "Microsoft YaHei UI";
    public string Accent { get; set; } = "#B8CAFF";
    public string Palette { get; set; } = "indigo";
    public string Opening { get; set; } = "";
    public string Ending { get; set; } = "";
    public string IntroMedia { get; set; } = "";
    public string OutroMedia { get; set; } = "";
    public double IntroSeconds { get; set; } = 3;
    public double OutroSeconds { get; set; } = 4;
    public DubbingVoice Voice { get; set; }

    public override string ToString() => Name;

    internal void Validate()
    {
        // Any failed rule throws the same IOException. Name and opening or ending text are limited
        // to 40 characters, and the font must be in CoverProduction.Fonts. The accent must be "#"
        // plus six hex digits, and the palette id must exist. Intro and outro seconds must be
        // finite and within .034 to 30, so 0.02 or NaN fails. Media paths are limited to 4096
        // characters, and an optional voice needs a non-blank id and name within length limits.
        if (Id == Guid.Empty || string.IsNullOrWhiteSpace(Name) || Name.Length > 40 || !CoverProduction.Fonts.Contains(Font) ||
            !Regex.IsMatch(Accent ?? "", "^#[a-fA-F0-9]{6}$") || !CoverProduction.Palettes.Any(p => p.Id == Palette) ||
            Opening == null || Ending == null || Opening.Length > 40 || Ending.Length > 40 ||
            new[] { IntroSeconds, OutroSeconds }.Any(v => !double.IsFinite(v) || v < .034 || v > 30) ||
            new[] { Logo, IntroMedia, OutroMedia }.Any(p => p == null || p.Length > 4096) ||
            (Voice != null && (string.IsNullOrWhiteSpace(Voice.Id) || string.IsNullOrWhiteSpace(Voice.Name) || Voice.Id.Length > 200 || Voice.Name.Length > 120)))
            throw new IOException("账号名称、字体、配色或开场结尾设置无效。文字最多40字，每段最多30秒。");
    }
}

internal static class BrandStyles
{
    internal static string FilePath => Path.Combine(StudioStorage.Root, "账号风格.json");
    internal static string ActivePath => Path.Combine(StudioStorage.Root, "当前账号风格.json");

    internal static async Task<List<BrandStyle>> LoadAsync()
    {
        var list = await StudioStorage.ReadAsync(FilePath, () => new List<BrandStyle>());
        // More than 50 entries or a repeated Id rejects the whole file, and one invalid entry also
        // fails the entire load rather than being skipped.
        if (list.Count > 50 || list.Select(p => p.Id).Distinct().Count() != list.Count)
            throw new IOException("账号风格记录无效。");
        foreach (var item in list) item.Validate();
        return list;
    }

    internal static async Task SaveAsync(IReadOnlyList<BrandStyle> list)
    {
        // The same count and Id checks run before anything is written, so an invalid list leaves
        // the existing file untouched.
        if (list.Count > 50 || list.Select(p => p.Id).Distinct().Count() != list.Count)
            throw new IOException("最多保存50个账号风格，名称请分别设置。");
        foreach (var item in list) item.Validate();
        Directory.CreateDirectory(StudioStorage.Root);
        await JsonStore.SaveAsync(FilePath, list);
    }

    internal static DubbingVoice PreferredVoice()
    {
        try
        {
            // Returns null when no active style exists, when it has no voice, or on any read,
            // parse or validation error, which is logged as a warning instead of thrown.
            if (!File.Exists(ActivePath)) return null;
            var style = JsonSerializer.Deserialize<BrandStyle>(File.ReadAllText(ActivePath), JsonStore.Options);
            style?.Validate();
            return style?.Voice;
        }
        catch (Exception ex)
        {
            System.Diagnostics.Trace.TraceWarning("读取账号声音失败：{0}", ex.Message);
            return null;
        }
    }

    internal static async Task<CompositionDocument> ApplyAsync(CompositionDocument document, BrandStyle style,
        string folder, Action<string> progress, CancellationToken token)
    {
        document.Validate();
        style.Validate();
        var project = document.Project;
        // Applying shifts every clip, so a locked track holding clips would have to move and is
        // refused.
        if (project.Tracks.Any(t => t.Locked && t.Clips.Count > 0))
            throw new IOException("应用开场、结尾与账号标识会调整画面位置，请先解锁轨道。");
        // These track names mark an earlier application; applying twice would stack a second
        // intro, outro and logo.
        if (project.Tracks.Any(t => t.Name is "账号开场与结尾" or "账号标识"))
            throw new IOException("当前项目已应用账号开场或标识，请先撤销上一次应用再切换风格，避免重复加入。");
        Directory.CreateDirectory(folder);
        var engine = new Transcoder();
        async Task<CompositionClip> Make(string text, string media, double seconds, string label)
        {
            // With neither text nor media, that segment is skipped. With text only, the text is
            // rendered as a minimal title image, and aspect ratios outside the listed four fall
            // back to 9:16.
            if (text.Length == 0 && media.Length == 0) return null;
            progress("准备" + label);
            if (media.Length == 0)
            {
                var d = new CoverDesign { Title = text, Font = style.Font, Palette = style.Palette,
                                          Ratio = document.AspectRatio is "16:9" or "1:1" or "4:3" or "3:4" ? document.AspectRatio : "9:16", Layout = "minimal" };
                // The name includes the first 12 characters of a hash of the serialized design, so
                // an identical design reuses the existing PNG instead of redrawing.
                media = Path.Combine(folder, label + "_" + DubbingProject.Hash(JsonSerializer.Serialize(d, JsonStore.Options)).Substring(0, 12) + ".png");
                if (!File.Exists(media)) CoverProduction.SavePng(CoverProduction.Draw(d), media);
            }
            var info = await engine.ProbeAsync(media, token);
            if (info.Kind == MediaKind.Audio) throw new IOException(label + "请选择图片或视频。");
            // An image lasts the configured seconds, while a video is capped at its own length: a
            // 4-second outro over a 2.5-second video yields 2.5.
            return new CompositionClip(Guid.NewGuid(), info.Path, info, 0, 0, info.Kind == MediaKind.Image ? seconds : Math.Min(seconds, info.Duration));
        }
        var intro = await Make(style.Opening, style.IntroMedia, style.IntroSeconds, "账号开场");
        var outro = await Make(style.Ending, style.OutroMedia, style.OutroSeconds, "账号结尾");
        var next = project.Clone();
        // Every clip moves later by the intro length: with a 3-second intro, a clip at 10 moves to
        // 13.
        var offset = intro?.Duration ?? 0.0;
        foreach (var track in next.Tracks)
            for (var i = 0; i < track.Clips.Count; i++)
                track.Clips[i] = track.Clips[i] with { At = track.Clips[i].At + offset };
        // Here only cues not bound to a clip (empty ClipId) receive the offset.
        foreach (var cue in next.Captions.Cues.Where(c => c.ClipId == Guid.Empty)) CaptionEvidence.Shift(cue, offset);
        next.Captions.Font = style.Font; next.Captions.Accent = style.Accent;
        next.DubbingTask = "";
        if (intro != null || outro != null)
        {
            var t = new CompositionTrack { Name = "账号开场与结尾" };
            if (intro != null) t.Clips.Add(intro);
            // The outro starts at the original duration plus the offset, right after the shifted
            // content.
            if (outro != null) t.Clips.Add(outro with { At = project.Duration + offset });
            next.Tracks.Insert(0, t);
        }
        if (style.Logo.Length > 0)
        {
            var info = await engine.ProbeAsync(style.Logo, token);
            if (info.Kind != MediaKind.Image) throw new IOException("账号标识请选择图片。");
            // next.Duration already includes the intro and outro, so the logo spans the whole
            // result, scaled to 15%.
            next.Tracks.Insert(0, new CompositionTrack { Name = "账号标识", Clips = new List<CompositionClip> { new(Guid.NewGuid(), info.Path, info, 0, 0, next.Duration, false,
                new FrameAdjustment(1, false, 0, 0, 0, 0, 0) { Scale = .15 }, false, 1, .75, -.75) } });
        }
        if (next.Cover != null)
        {
            var design = next.Cover.Design.Clone();
            design.Font = style.Font; design.Palette = style.Palette;
            // Each application writes the restyled cover under a new GUID-based name, so earlier
            // covers are not overwritten.
            next.Cover = await CoverProduction.CreateAsync(design, Path.Combine(folder, "账号封面_" + Guid.NewGuid().ToString("N")), token);
        }
        next.Validate(false);
        // The cursor moves by the same offset so it stays on the same content frame.
        var result = StudioStorage.Document(next, document.AspectRatio, document.Cursor + offset, document.Library);
        // Cancellation is checked once more after all work, so a late cancel discards the built
        // result.
        token.ThrowIfCancellationRequested();
        return result;
    }

}
