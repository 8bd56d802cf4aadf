/*
 * Turns a project's captions into ASS subtitle scripts, one per render segment, and converts
 * caption text to and from SRT and WebVTT. WriteAssAsync picks the timed cues and caption events
 * that overlap the window from at to at + seconds, clips them to it, and shifts their times so the
 * segment starts at zero. Its script uses a 1080-wide play area whose height follows the output
 * aspect ratio. Cues go on layer 0, card and badge backgrounds on layer 1 and event text on layer
 * 2, so text draws above its box. Import, Srt, ParseTime and SrtTime handle the plain-text
 * subtitle formats.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace VideoWorkbench;

internal static class CaptionRenderer
{
    /// <summary>
    /// Invariant culture with up to three decimals keeps '.' as the separator in every locale: 1/3
    /// becomes "0.333" and 12.5 becomes "12.5".
    /// </summary>
    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
    private static string AssTime(double value)
    {
        // Negative times clamp to zero before rounding to centiseconds, so 3725.456 s gives 372546
        // cs, written 1:02:05.46.
        var centiseconds = (long)Math.Round(Math.Max(0, value) * 100);
        return $"{centiseconds / 360000}:{(centiseconds / 6000) % 60:00}:{(centiseconds / 100) % 60:00}.{centiseconds % 100:00}";
    }
    /// <summary>
    /// Backslashes and braces become full-width look-alikes so caption text cannot open override
    /// blocks. Line feeds become the ASS hard break \N, and carriage returns are dropped.
    /// </summary>
    private static string Safe(string value) => value.Replace('\\', '＼').Replace('{', '｛').Replace('}', '｝').Replace("\r", "").Replace("\n", "\\N");
    /// <summary>
    /// Expects "#RRGGBB" and reorders it to the ASS blue-green-red form: "#FF8800" becomes
    /// "&amp;H0088FF&amp;".
    /// </summary>
    private static string Color(string hex) => "&H" + hex.Substring(5, 2) + hex.Substring(3, 2) + hex.Substring(1, 2) + "&";
    private static string Highlight(string text, string keywords, string color, string normal)
    {
        // Terms are de-duplicated and ordered longest first, so a longer keyword wins over one of
        // its own prefixes when both start at the same position.
        var terms = keywords.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct().OrderByDescending(k => k.Length).ToArray(); var output = new StringBuilder(); int offset = 0;
        while (offset < text.Length)
        {
            var match = terms.FirstOrDefault(term => text.AsSpan(offset).StartsWith(term, StringComparison.Ordinal));
            // A matched keyword is wrapped in the accent colour and then reset to the normal
            // colour. Unmatched text is escaped one character at a time.
            if (match is not null) { output.Append("{\\c").Append(Color(color)).Append('}').Append(Safe(match)).Append("{\\c").Append(Color(normal)).Append('}'); offset += match.Length; }
            else output.Append(Safe(text[offset++].ToString()));
        }
        return output.ToString();
    }
    internal static async Task<string?> WriteAssAsync(CompositionProject project, string folder, int part, double at, double seconds, int width, int height, CancellationToken token)
    {
        // Hidden captions produce no file, and callers get null.
        if (!project.Captions.Visible) return null;
        // Overlap is strict on both sides, so a cue that only touches the window edge is left out.
        var rows = CaptionTiming.Project(project).Where(c => c.Start < at + seconds && c.End > at).OrderBy(c => c.Start).ToArray(); var events = CaptionEvidence.Events(project).Where(e => e.Start < at + seconds && e.End > at).ToArray();
        if (rows.Length == 0 && events.Length == 0) return null;
        var captions = project.Captions;
        // The play area is 1080 wide, with height matched to the output: 1920×1080 gives 608, and
        // 1080×1920 gives 1920.
        int canvasHeight = (int)Math.Round(1080d * height / width);
        // Font size scales with canvas height but stays between 60% and 100%: 608/1080 ≈ .56
        // clamps to .6.
        double scale = Math.Clamp(canvasHeight / 1080d, .6, 1), fontSize = captions.Size * scale;
        // The banner style uses ASS border style 3, an opaque box, instead of the outline style.
        string back = captions.Style == "banner" ? "&H30161B25" : "&H90000000"; int borderStyle = captions.Style == "banner" ? 3 : 1;
        // The bottom margin is capped at 35% of the canvas height so large values cannot push
        // captions toward the top.
        var ass = new StringBuilder($"[Script Info]\nScriptType: v4.00+\nPlayResX: 1080\nPlayResY: {canvasHeight}\nWrapStyle: 0\nScaledBorderAndShadow: yes\n\n[V4+ Styles]\nFormat: Name, Fontname, Fontsize, PrimaryColour, SecondaryColour, OutlineColour, BackColour, Bold, Italic, Underline, StrikeOut, ScaleX, ScaleY, Spacing, Angle, BorderStyle, Outline, Shadow, Alignment, MarginL, MarginR, MarginV, Encoding\nStyle: Main,{captions.Font},{N(fontSize)},&H00FFFFFF,{Color(captions.Accent)},&H00111111,{back},-1,0,0,0,100,100,0,0,{borderStyle},3,1,2,50,50,{N(Math.Min(captions.Bottom, canvasHeight * .35))},1\n\n[Events]\nFormat: Layer, Start, End, Style, Name, MarginL, MarginR, MarginV, Effect, Text\n");
        // Per cue, the time is clipped to the window and slivers under 10 ms are skipped. Over 60
        // characters, the font shrinks in proportion, with a floor of 24: size 60 with 90
        // characters gives 40. Karaoke spreads the whole cue evenly over its runes and counts only
        // the visible part. A 4 s cue with 4 runes, entered 1 s late, gives 0, 100, 100 and 100
        // cs, and those 300 cs match the 3 s shown. Exact timings from CaptionEvidence take
        // precedence. The speaker colour comes from a hash of the name, so it stays stable for
        // each speaker.
        foreach (var row in rows) { var cue = row.Cue; double start = Math.Max(row.Start, at), end = Math.Min(row.End, at + seconds); if (end - start < .01) continue; string text = Safe(cue.Text); string motion = captions.Motion.Tags(row, start, end, canvasHeight, captions.Bottom, captions.Opacity); if (cue.Text.Length > 60) motion += "{\\fs" + N(Math.Max(24, fontSize * 60 / cue.Text.Length)) + "}"; if (captions.Style == "karaoke") { var runes = cue.Text.EnumerateRunes().ToArray(); var spans = new StringBuilder(); double shownStart = start - row.Start; for (int index = 0; index < runes.Length; index++) { double charStart = (row.End - row.Start) * index / runes.Length, charEnd = (row.End - row.Start) * (index + 1) / runes.Length; int centiseconds = (int)Math.Round(Math.Max(0, Math.Min(charEnd - shownStart, end - start) - Math.Max(0, charStart - shownStart)) * 100); spans.Append("{\\kf").Append(centiseconds).Append('}').Append(Safe(runes[index].ToString())); } string exact = CaptionEvidence.Karaoke(project, row, start, end, Safe); text = exact.Length > 0 ? exact : spans.ToString(); } else text = Highlight(cue.Text, cue.Keywords, captions.Accent, captions.TextColor); if (captions.Style == "speaker" && cue.Speaker.Length > 0) { var colors = new[] { "#B8CAFF", "#A7E8D6", "#FFCAA7", "#E9BAFF" }; int colorIndex = cue.Speaker.Aggregate(0, (value, character) => (value * 31 + character) % colors.Length); text = "{\\c" + Color(colors[colorIndex]) + "}" + Safe(cue.Speaker) + "：{\\c&HFFFFFF&}" + text; }
            // Base colour, outline and alpha are placed before the motion tags, so the motion can
            // override them. Alpha is (1 − opacity) × 255 in hex: opacity .8 gives 51, written
            // "33".
            motion = "{\\c" + Color(captions.TextColor) + "\\3c" + Color(captions.OutlineColor) + "\\bord" + N(captions.OutlineSize) + "\\alpha&H" + ((int)Math.Round((1d - captions.Opacity) * 255)).ToString("X2", CultureInfo.InvariantCulture) + "&}" + motion; ass.Append("Dialogue: 0,").Append(AssTime(start - at)).Append(',').Append(AssTime(end - at)).Append(",Main,,0,0,0,,").Append(motion).Append(text).Append('\n'); }
        foreach (var row in events)
        {
            // Events are clipped to the window, but unlike cues they are kept however short they
            // are.
            var item = row.Event; double start = Math.Max(at, row.Start), end = Math.Min(at + seconds, row.End);
            // X and Y are fractions of the play area, and badges use 85% of the caption size.
            double x = 1080d * item.X, y = canvasHeight * item.Y, eventSize = item.Kind == "badge" ? fontSize * .85 : fontSize;
            // Arrow text points right when the event sits in the left half, and left otherwise.
            string prefix = item.X < .5 ? "→ " : "← "; string content = (item.Kind == "arrow" ? prefix : "") + item.Text;
            var glyphs = content.EnumerateRunes().ToArray();
            // Text wraps every 22 runes, giving ceil(n/22) lines: 50 runes make 3 lines.
            var lines = Enumerable.Range(0, (glyphs.Length + 21) / 22).Select(i => string.Concat(glyphs.Skip(i * 22).Take(22).Select(c => c.ToString()))).ToArray();
            content = string.Join('\n', lines);
            if (item.Kind is "card" or "badge")
            {
                // Box width comes from the widest line plus 60, clamped to 180–940. Height allows
                // 1.25 × size per line plus 42.
                double boxWidth = Math.Clamp(lines.Max(l => l.EnumerateRunes().Count()) * eventSize + 60, 180, 940), boxHeight = lines.Length * eventSize * 1.25 + 42, radius = 16;
                // The centre is clamped so the whole box stays at least 15 units inside every
                // edge.
                x = Math.Clamp(x, boxWidth / 2 + 15, 1080 - boxWidth / 2 - 15); y = Math.Clamp(y, boxHeight / 2 + 15, canvasHeight - boxHeight / 2 - 15);
                // Drawing path for a rounded rectangle with a 16-unit radius. Each corner is a
                // cubic bezier whose two control points sit on the square corner.
                string path = $"m {N(radius)} 0 l {N(boxWidth - radius)} 0 b {N(boxWidth)} 0 {N(boxWidth)} 0 {N(boxWidth)} {N(radius)} l {N(boxWidth)} {N(boxHeight - radius)} b {N(boxWidth)} {N(boxHeight)} {N(boxWidth)} {N(boxHeight)} {N(boxWidth - radius)} {N(boxHeight)} l {N(radius)} {N(boxHeight)} b 0 {N(boxHeight)} 0 {N(boxHeight)} 0 {N(boxHeight - radius)} l 0 {N(radius)} b 0 0 0 0 {N(radius)} 0";
                // The shape is anchored at its top-left corner. It fades over 140 ms only where
                // the event really starts or ends, not where a segment boundary cuts it, so
                // segments join without a visible fade.
                string layout = "{\\an7\\pos(" + N(x - boxWidth / 2) + "," + N(y - boxHeight / 2) + ")\\p1\\bord0\\shad0\\c&H30251E&\\alpha&H30&\\fad(" + (row.Start >= at ? "140" : "0") + "," + (row.End <= at + seconds ? "140" : "0") + ")}" + path;
                ass.Append("Dialogue: 1,").Append(AssTime(start - at)).Append(',').Append(AssTime(end - at)).Append(",Main,,0,0,0,,").Append(layout).Append('\n');
            }
            // Text is centred on the same point as the box, with the same fade rule.
            string text = "{\\an5\\pos(" + N(x) + "," + N(y) + ")\\fs" + N(eventSize) + "\\c" + Color(item.Color) + "\\fad(" + (row.Start >= at ? "140" : "0") + "," + (row.End <= at + seconds ? "140" : "0") + ")";
            if (item.Kind is "card" or "badge") text += "\\bord1\\shad0";
            text += "}"; ass.Append("Dialogue: 2,").Append(AssTime(start - at)).Append(',').Append(AssTime(end - at)).Append(",Main,,0,0,0,,").Append(text).Append(Safe(content)).Append('\n');
        }
        // Part 7 becomes "captions-00007.ass". Only the name is returned, relative to folder.
        string file = "captions-" + part.ToString("D5", CultureInfo.InvariantCulture) + ".ass";
        // Written as UTF-8 with a byte-order mark.
        await File.WriteAllTextAsync(Path.Combine(folder, file), ass.ToString(), new UTF8Encoding(true), token);
        return file;
    }
    internal static List<CaptionCue> Import(string content, double duration)
    {
        // The limit counts characters, not bytes.
        if (content.Length > 1_000_000) throw new IOException("字幕文件超过1MB。"); var result = new List<CaptionCue>();
        // Blocks are separated by blank lines, and blocks without an arrow line are skipped, such
        // as a WebVTT header. Hours are optional, and comma or dot may separate milliseconds. Cues
        // entirely outside 0 to duration are skipped, while a bad range or text over 160
        // characters throws. Tags are stripped after the length check. Ends are clipped to
        // duration, and results under .034 s are dropped.
        foreach (var block in Regex.Split(content.Trim().Replace("\r", ""), "\n[ \t]*\n")) { var lines = block.Split('\n'); int timeIndex = Array.FindIndex(lines, l => l.Contains("-->", StringComparison.Ordinal)); if (timeIndex < 0) continue; var times = Regex.Match(lines[timeIndex], @"^\s*((?:\d{1,2}:)?\d{2}:\d{2}[,.]\d{3})\s*-->\s*((?:\d{1,2}:)?\d{2}:\d{2}[,.]\d{3})(?:\s.*)?$"); if (!times.Success) throw new IOException("字幕时间格式无效：" + lines[timeIndex]); double start = ParseTime(times.Groups[1].Value), end = ParseTime(times.Groups[2].Value); string text = string.Join('\n', lines.Skip(timeIndex + 1)).Trim(); if (start >= duration || end <= 0) continue; if (end <= start || start < 0 || text.Length is < 1 or > 160) throw new IOException("字幕文字或范围无效。每条最多160字。"); text = Regex.Replace(text, "<[^>]+>", "").Trim(); if (text.Length == 0) throw new IOException("字幕文字不能为空。"); if (Math.Min(end, duration) - start >= .034) result.Add(new() { Start = start, End = Math.Min(end, duration), Text = text, TimingSource = "provided" }); }
        // Succeeds only with between 1 and 1500 cues.
        if (result.Count == 0 || result.Count > 1500) throw new IOException("没有有效字幕，或超过1500条。支持SRT和WebVTT。"); return result;
    }
    /// <summary>
    /// Exports with CRLF line endings and 1-based numbers, in start order.
    /// </summary>
    internal static string Srt(CompositionProject project) => string.Join("\r\n\r\n", CaptionTiming.Project(project).OrderBy(c => c.Start).Select((c, i) => $"{i + 1}\r\n{SrtTime(c.Start)} --> {SrtTime(c.End)}\r\n{c.Cue.Text}")) + "\r\n";
    /// <summary>
    /// A two-part time gets zero hours: "02:03.5" gives 123.5, and "01:02:03,500" gives 3723.5.
    /// Minutes and seconds must be below 60.
    /// </summary>
    internal static double ParseTime(string value) { var parts = value.Replace(',', '.').Split(':'); if (parts.Length == 2) parts = ["0", .. parts]; double hours = double.Parse(parts[0], CultureInfo.InvariantCulture), minutes = double.Parse(parts[1], CultureInfo.InvariantCulture), seconds = double.Parse(parts[2], CultureInfo.InvariantCulture); if (minutes >= 60 || seconds >= 60) throw new IOException("字幕分钟或秒数应小于60。"); return hours * 3600 + minutes * 60 + seconds; }
    /// <summary>
    /// Rounds to whole milliseconds: 65.4321 gives 00:01:05,432.
    /// </summary>
    internal static string SrtTime(double value) => TimeSpan.FromMilliseconds(Math.Round(value * 1000)).ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
}
