/*
 * Holds the caption data model: timed words, cues that may belong to a clip, keyword-triggered
 * events, and a settings object with the style plus the cue and event lists. The Clone methods
 * give copies whose lists can change without affecting the source. Validate checks style values,
 * cue limits and clip bounds against a project and throws ArgumentException with a user-facing
 * message on the first failure.
 */
namespace VideoWorkbench;

public sealed record CaptionWord(string Text, double Start, double End, double Confidence = 1);

public sealed class CaptionEvent
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid CueId { get; set; }
    public string Keyword { get; set; } = "";
    /// <summary>
    /// Passed together with Keyword to CaptionEvidence.HasKeyword to choose which appearance of the
    /// keyword in the cue the event belongs to.
    /// </summary>
    public int Occurrence { get; set; } = 1;
    public string Kind { get; set; } = "card";
    public string Text { get; set; } = "";
    public double Offset { get; set; }
    public double Duration { get; set; } = 2;
    public double X { get; set; } = .5;
    public double Y { get; set; } = .22;
    public string Color { get; set; } = "#B8CAFF";
    /// <summary>
    /// A shallow copy is enough because every member is a value type or a string.
    /// </summary>
    public CaptionEvent Clone() => (CaptionEvent)MemberwiseClone();
}

public sealed class CaptionCue
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid GroupId { get; set; }
    /// <summary>
    /// Guid.Empty means the times are timeline times. Otherwise Start and End lie in the clip's
    /// source range, as Validate and CaptionTiming.Project assume.
    /// </summary>
    public Guid ClipId { get; set; }
    public string Text { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    public string Speaker { get; set; } = "";
    public string Keywords { get; set; } = "";
    public string Placement { get; set; } = "bottom";
    public string TimingSource { get; set; } = "estimated";
    public List<CaptionWord> Words { get; set; } = [];
    public CaptionCue Clone()
    {
        var result = (CaptionCue)MemberwiseClone();
        // The word list is copied so that trimming a clone does not change the original's list.
        // The positional CaptionWord records themselves can be shared because their properties are
        // init-only.
        result.Words = [.. Words];
        return result;
    }
}

public sealed class CaptionSettings
{
    public CaptionMotion Motion { get; set; } = new("fade", .08, .15);
    public bool Visible { get; set; } = true;
    public string Style { get; set; } = "clean";
    public string Font { get; set; } = "Microsoft YaHei UI";
    public double Size { get; set; } = 52;
    public double Bottom { get; set; } = 120;
    public string Accent { get; set; } = "#B8CAFF";
    public string TextColor { get; set; } = "#FFFFFF";
    public string OutlineColor { get; set; } = "#111111";
    public double OutlineSize { get; set; } = 3;
    public double Opacity { get; set; } = 1;
    public List<CaptionCue> Cues { get; set; } = [];
    public List<CaptionEvent> Events { get; set; } = [];
    public CaptionSettings Clone()
    {
        var result = (CaptionSettings)MemberwiseClone();
        // Cues and events are cloned one by one, so edits to either list of the copy leave this
        // instance's lists alone.
        result.Cues = [.. Cues.Select(c => c.Clone())];
        result.Events = [.. Events.Select(e => e.Clone())];
        return result;
    }
    public void Validate(CompositionProject project)
    {
        // This check comes first because the next line would otherwise fail with a
        // NullReferenceException.
        if (Motion is null) throw new ArgumentException("字幕动效设置缺失。");
        Motion.Validate();
        // Colours must be exactly "#" followed by six hex digits, and a null colour fails as an
        // empty string. The outline must be within 0–10 and the opacity within 0–1.
        if (!System.Text.RegularExpressions.Regex.IsMatch(TextColor ?? "", "^#[0-9A-Fa-f]{6}$") ||
            !System.Text.RegularExpressions.Regex.IsMatch(OutlineColor ?? "", "^#[0-9A-Fa-f]{6}$") ||
            !double.IsFinite(OutlineSize) || OutlineSize < 0 || OutlineSize > 10 || !double.IsFinite(Opacity) || Opacity < 0 || Opacity > 1)
            throw new ArgumentException("请检查字幕颜色、描边和透明度。");
        // Allows at most 1500 cues, with no null entries and no repeated ids. Style must be one of
        // four names, the font must be in CoverProduction.Fonts, Size must be within 24–100 and
        // Bottom within 20–800.
        if (Cues is null || Cues.Count > 1500 || Cues.Any(c => c is null) || Cues.Select(c => c.Id).Distinct().Count() != Cues.Count ||
            Style is not ("clean" or "karaoke" or "speaker" or "banner") ||
            !CoverProduction.Fonts.Contains(Font) || !double.IsFinite(Size) || Size < 24 || Size > 100 || !double.IsFinite(Bottom) || Bottom < 20 || Bottom > 800 || !System.Text.RegularExpressions.Regex.IsMatch(Accent ?? "", "^#[0-9A-Fa-f]{6}$"))
            throw new ArgumentException("字幕样式无效，最多支持1500条字幕。");
        foreach (var cue in Cues)
        {
            CaptionEvidence.Validate(cue);
            // Each cue needs a non-empty id, text of 1–160 characters, a speaker of up to 20,
            // keywords of up to 100, placement top or bottom, a start of 0 or more and a length of
            // at least .034 s.
            if (cue.Id == Guid.Empty || cue.Text is null || cue.Text.Length is < 1 or > 160 || cue.Speaker is null || cue.Speaker.Length > 20 || cue.Keywords is null || cue.Keywords.Length > 100 || cue.Placement is not ("top" or "bottom") || !double.IsFinite(cue.Start) || !double.IsFinite(cue.End) || cue.Start < 0 || cue.End - cue.Start < .034)
                throw new ArgumentException("每条字幕需有文字和有效起止时间；每条最多160字。");
            var clip = project.Clips.FirstOrDefault(c => c.Id == cue.ClipId);
            // A tolerance of .001 s is allowed. For clip 10–20, a cue ending at 20.0005 passes,
            // but a cue ending at 20.002 fails. Unbound cues must end within the project duration.
            if ((cue.ClipId != Guid.Empty && (clip is null || cue.Start < clip.Start - .001 || cue.End > clip.End + .001)) ||
                (cue.ClipId == Guid.Empty && cue.End > project.Duration + .001))
                throw new ArgumentException("字幕超出片段范围，请调整起止时间。");
        }
        // Events are checked only after every cue has passed.
        CaptionEvidence.ValidateEvents(this);
    }
}
