/*
 * Keeps up to 50 packaging templates in a JSON file and renders them as intro, outro and overlay
 * images that can be added to a composition or taken out again. LoadAsync and SaveAsync share the
 * store: saving reloads the list, replaces or appends by Id, and copies any background image under
 * a content-hash name. Draw produces a frozen bitmap for either a full-frame card or a transparent
 * title/badge overlay. ApplyAsync first calls Remove, so applying again replaces earlier packaging
 * instead of stacking on it. Apply records the intro offset and the added track ids in
 * PackagingState, and Remove uses them to undo the shift.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;
internal static class PackagingTemplates {
    internal static string FilePath => Path.Combine(StudioStorage.Root, "包装模板.json");
    internal static async Task<List<PackagingTemplate>> LoadAsync() {
        // A missing file yields an empty list. More than 50 records or a repeated Id rejects the
        // whole file before any template is validated.
        List<PackagingTemplate> templates = await StudioStorage.ReadAsync(FilePath, () => new List<PackagingTemplate>()); if (templates.Count > 50 || templates.Select(t => t.Id).Distinct().Count() != templates.Count) throw new IOException("包装模板记录无效。"); foreach (PackagingTemplate template in templates) template.Validate(); return templates;
    }
    internal static async Task SaveAsync(PackagingTemplate template) {
        template.Validate(); List<PackagingTemplate> templates = await LoadAsync(); int index = templates.FindIndex(t => t.Id == template.Id);
        if (index >= 0) templates[index] = template; else templates.Add(template); if (templates.Count > 50) throw new IOException("最多保存50个包装模板。");
        // The image is named by its hash plus its extension, so saving the same picture twice
        // reuses one copy. After that, the template points at the stored copy rather than the
        // user's original path.
        if (template.Image.Length > 0) { WatermarkProduction.ReadImage(template.Image); string folder = Path.Combine(StudioStorage.Root, "模板图片"); Directory.CreateDirectory(folder); string saved = Path.Combine(folder, await ProjectTransport.HashAsync(template.Image, CancellationToken.None) + Path.GetExtension(template.Image)); if (!File.Exists(saved)) File.Copy(template.Image, saved); template.Image = saved; }
        Directory.CreateDirectory(StudioStorage.Root); await JsonStore.SaveAsync(FilePath, templates);
    }
    internal static BitmapSource Draw(PackagingTemplate template, int width, int height, bool overlay, bool ending = false) {
        // Unknown themes fall back to the teal accent. All sizes are fractions of unit, the
        // shorter side, so a 1920×1080 frame uses unit 1080.
        template.Validate(); SolidColorBrush accent = new((Color)ColorConverter.ConvertFromString(template.Theme == "blue" ? "#64AFFF" : template.Theme == "gold" ? "#EACD8D" : "#42D7CE")); SolidColorBrush shade = new(Color.FromArgb(235, 17, 21, 24)); int unit = Math.Min(width, height); DrawingVisual visual = new();
        using (DrawingContext drawing = visual.RenderOpen()) {
            if (!overlay) {
                // Math.Max makes the image cover the frame and crops the overflow with the clip.
                // For example, a 1000×1000 image on 1920×1080 gets scale 1.92, is drawn 1920×1920
                // at y = −420, and is then darkened by the translucent veil.
                drawing.DrawRectangle(shade, null, new Rect(0, 0, width, height)); if (template.Image.Length > 0) { BitmapSource image = WatermarkProduction.ReadImage(template.Image); double scale = Math.Max(width / (double)image.PixelWidth, height / (double)image.PixelHeight); drawing.PushClip(new RectangleGeometry(new Rect(0, 0, width, height))); drawing.DrawImage(image, new Rect((width - image.PixelWidth * scale) / 2, (height - image.PixelHeight * scale) / 2, image.PixelWidth * scale, image.PixelHeight * scale)); drawing.Pop(); drawing.DrawRectangle(new SolidColorBrush(Color.FromArgb(174, 11, 15, 18)), null, new Rect(0, 0, width, height)); }
                drawing.DrawRoundedRectangle(accent, null, new Rect(width * .08, height * .42, unit * .08, unit * .012), unit * .006, unit * .006);
                // On a full card, the ending flag swaps the title text for the template's ending
                // text. The subtitle is drawn either way.
                Copy(ending ? template.Ending : template.Title, new Rect(width * .08, height * .47, width * .84, height * .22), unit * .083, Brushes.White, FontWeights.Bold); Copy(template.Subtitle, new Rect(width * .08, height * .72, width * .84, height * .1), unit * .035, accent, FontWeights.Normal);
            } else if (template.TitleBar && template.Title.Length > 0) {
                // The overlay title bar is drawn only when it is enabled and there is a title.
                // Otherwise the overlay frame stays transparent apart from the badge.
                Rect bar = new(width * .06, height * .13, width * .78, unit * .13); drawing.DrawRoundedRectangle(shade, null, bar, unit * .017, unit * .017); drawing.DrawRectangle(accent, null, new Rect(bar.X, bar.Y + unit * .023, unit * .006, bar.Height - unit * .046));
                Copy(template.Title, new Rect(bar.X + unit * .027, bar.Y + unit * .025, bar.Width - unit * .054, bar.Height - unit * .05), unit * .043, Brushes.White, FontWeights.SemiBold);
            }
            if (template.Badge.Length > 0) { Rect badge = new(width * .66, height * .035, width * .28, unit * .066); drawing.DrawRoundedRectangle(accent, null, badge, unit * .016, unit * .016); Copy(template.Badge, new Rect(badge.X + unit * .014, badge.Y + unit * .012, badge.Width - unit * .028, badge.Height - unit * .024), unit * .028, shade, FontWeights.SemiBold); }
            void Copy(string value, Rect area, double size, System.Windows.Media.Brush color, FontWeight weight) {
                if (value.Length == 0) return;
                // Each pass shrinks the font by 8% until the text fits the area's height or the
                // size drops below 2.2% of unit. The last text built keeps the size from before
                // that final shrink. With unit 1080, a title starts at about 89.6 and stops near
                // 23.8.
                FormattedText text; do { text = new(value, CultureInfo.GetCultureInfo("zh-CN"), FlowDirection.LeftToRight, new Typeface(new FontFamily("Microsoft YaHei UI"), FontStyles.Normal, weight, FontStretches.Normal), size, color, 1) { MaxTextWidth = area.Width, MaxTextHeight = area.Height, Trimming = TextTrimming.CharacterEllipsis }; size *= .92; } while (text.Height > area.Height && size > unit * .022);
                drawing.PushClip(new RectangleGeometry(area)); drawing.DrawText(text, area.TopLeft); drawing.Pop();
            }
        }
        // Rendered at 96 DPI so that pixel sizes equal the requested width and height. Freezing
        // lets the bitmap be used from other threads.
        RenderTargetBitmap output = new(width, height, 96, 96, PixelFormats.Pbgra32); output.Render(visual); output.Freeze(); return output;
    }
    internal static CompositionProject Remove(CompositionProject original) {
        // The clone leaves the caller's project untouched. Locked tracks holding clips block the
        // change, because their clips would have to move.
        CompositionProject project = original.Clone(); if (project.Packaging == null) return project; PackagingState state = project.Packaging; if (project.Tracks.Any(t => t.Locked && t.Clips.Any())) throw new IOException("请先解锁轨道再修改包装。");
        // Captions bound to clips on packaging tracks are dropped together with their events
        // before those tracks are removed.
        HashSet<Guid> removedClips = project.Tracks.Where(t => state.Tracks.Contains(t.Id)).SelectMany(t => t.Clips).Select(c => c.Id).ToHashSet(); HashSet<Guid> removedCues = project.Captions.Cues.Where(c => removedClips.Contains(c.ClipId)).Select(c => c.Id).ToHashSet(); project.Captions.Cues.RemoveAll(c => removedCues.Contains(c.Id)); project.Captions.Events.RemoveAll(e => removedCues.Contains(e.CueId)); project.Tracks.RemoveAll(t => state.Tracks.Contains(t.Id));
        // Any remaining clip that now starts inside the intro span would land before zero after
        // the shift back, so the removal stops. The 1 ms tolerance absorbs rounding.
        if (project.Clips.Any(c => c.At < state.IntroSeconds - .001)) throw new IOException("已有片段移动到片头区域，请先调整位置或撤销包装。");
        foreach (CompositionTrack track in project.Tracks) for (int i = 0; i < track.Clips.Count; i++) track.Clips[i] = track.Clips[i] with { At = Math.Max(0, track.Clips[i].At - state.IntroSeconds) };
        // Only unbound cues (empty ClipId) are shifted directly. Bound cues are left to
        // CaptionBindings.Resolve after the clip moves.
        foreach (CaptionCue cue in project.Captions.Cues.Where(c => c.ClipId == Guid.Empty)) CaptionEvidence.Shift(cue, -state.IntroSeconds); TimelineChapters.Shift(project, -state.IntroSeconds); ReviewNotes.Shift(project, -state.IntroSeconds); CaptionBindings.Resolve(project); project.Packaging = null; project.Validate(false); return project;
    }
    internal static async Task<CompositionDocument> ApplyAsync(CompositionDocument document, PackagingTemplate template, string folder, Action<string> progress, CancellationToken token) {
        // Existing packaging is removed first. The track count is checked after that removal.
        template.Validate(); CompositionProject project = Remove(document.Project); if (project.Tracks.Any(t => t.Locked && t.Clips.Any())) throw new IOException("请先解锁轨道，再加入包装。"); if (project.Tracks.Count > 30) throw new IOException("包装需要两条空余轨道，请先移除空轨道。"); Directory.CreateDirectory(folder);
        // Duration is read before the shift, so it measures only the user's content. The offset is
        // the intro length, or 0 when there is no intro.
        TranscodePlan plan = CreationPipeline.PreviewPlan(project, document.AspectRatio, 1080); double duration = project.Duration; double offset = template.Intro ? template.Seconds : 0; CompositionTrack introTrack = new() { Name = "包装片头片尾" }; CompositionTrack overlayTrack = new() { Name = "包装标题角标" };
        foreach (CompositionTrack track in project.Tracks) for (int i = 0; i < track.Clips.Count; i++) track.Clips[i] = track.Clips[i] with { At = track.Clips[i].At + offset };
        foreach (CaptionCue cue in project.Captions.Cues.Where(c => c.ClipId == Guid.Empty)) CaptionEvidence.Shift(cue, offset); TimelineChapters.Shift(project, offset); ReviewNotes.Shift(project, offset);
        // Each image gets a unique file name in the folder, and its real media info comes from
        // probing the PNG that was written.
        async Task<CompositionClip> Make(string name, bool overlay, bool ending, double at, double seconds) { token.ThrowIfCancellationRequested(); progress("准备" + name); string file = Path.Combine(folder, name + "_" + Guid.NewGuid().ToString("N") + ".png"); CoverProduction.SavePng(Draw(template, plan.Width, plan.Height, overlay, ending), file); VideoInfo info = await new Transcoder().ProbeAsync(file, token); return new CompositionClip(Guid.NewGuid(), file, info, at, 0, seconds); }
        // The intro sits at 0 and the outro starts where the shifted content ends. The overlay
        // spans exactly the content's range, offset to offset + duration.
        if (template.Intro) introTrack.Clips.Add(await Make("片头", false, false, 0, template.Seconds)); if (template.Outro) introTrack.Clips.Add(await Make("片尾", false, true, duration + offset, template.Seconds)); if (template.TitleBar || template.Badge.Length > 0) overlayTrack.Clips.Add(await Make("标题角标", true, false, offset, duration));
        // Inserting at index 0 one track at a time leaves the overlay track above the intro track.
        // The cursor moves by the same offset as the content so it stays on the same frame.
        List<Guid> added = []; foreach (CompositionTrack track in new[] { introTrack, overlayTrack }.Where(t => t.Clips.Count > 0)) { project.Tracks.Insert(0, track); added.Add(track.Id); } project.Packaging = added.Count == 0 ? null : new PackagingState(offset, added); project.Validate(false); CompositionDocument output = StudioStorage.Document(project, document.AspectRatio, document.Cursor + offset, document.Library); output.ExportOptions = document.ExportOptions; output.Waveforms = document.Waveforms; return output;
    }
}
