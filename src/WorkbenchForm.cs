/*
 * Draws caption spans as a strip on the timeline, keeps chapter and review marks that point to
 * both a timeline time and a clip's source time, and shows a dialog for browsing and editing those
 * marks. The dialog never changes the project itself. It passes lambdas to the `edit` callback,
 * and those lambdas call `TimelineChapters` to add, update, delete or regenerate marks. After
 * edits such as cuts, shifts or clip changes, `Reconcile`, `Cut` and `Shift` move the marks back
 * into place from their source anchors. `Refresh` rebuilds the list from a cloned snapshot, then
 * loads thumbnails one at a time; a later refresh or closing the window cancels that work.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

/// <summary>
/// Each caption is drawn at x = Start × scale, so scale is pixels per second. For the tooltip the
/// mouse x is divided by scale: with scale 20, x = 100 is 5 s. Ends are inclusive, so at a shared
/// boundary the earlier caption in the array wins.
/// </summary>
internal sealed class TimelineCaptionOverview : System.Windows.FrameworkElement {
    private readonly ProjectedCaption[] captions; private readonly double scale;
    private readonly System.Windows.Media.Brush fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0x3d, 0x3b));
    private readonly System.Windows.Media.Pen outline = new(new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4c, 0x80, 0x7a)), 1);
    internal TimelineCaptionOverview(ProjectedCaption[] captions, double scale) { this.captions = captions; this.scale = scale; Height = 28;
        MouseMove += (_, e) => { double time = e.GetPosition(this).X / scale; ToolTip = captions.FirstOrDefault(c => c.Start <= time && c.End >= time)?.Cue.Text; }; }
    protected override void OnRender(System.Windows.Media.DrawingContext drawing) {
        // The Math.Max(1, …) keeps zero-length or very short captions visible as at least a
        // one-pixel sliver.
        foreach (var c in captions) drawing.DrawRoundedRectangle(fill, outline, new System.Windows.Rect(c.Start * scale, 0, Math.Max(1, (c.End - c.Start) * scale), Height), 2, 2); }
}

/// <summary>
/// Time is the position on the timeline. ClipId and SourceTime anchor the mark inside a clip's
/// media, so it can be placed again after clips move. Every member is a value type or a string, so
/// MemberwiseClone gives an independent copy.
/// </summary>
public sealed class TimelineChapter { public Guid Id { get; set; } = Guid.NewGuid(); public string Title { get; set; } = "章节"; public double Time { get; set; }
    public string Kind { get; set; } = "章节"; public Guid ClipId { get; set; } public double SourceTime { get; set; } public bool Automatic { get; set; }
    public TimelineChapter Clone() => (TimelineChapter)MemberwiseClone(); public override string ToString() => $"{TimeSpan.FromSeconds(Time):hh\\:mm\\:ss} · {Kind} · {Title}"; }

internal static class TimelineChapters {
    /// <summary>
    /// Validate rejects any Kind not in this list, and the dialog's type combo is bound to it.
    /// </summary>
    internal static readonly string[] Kinds = ["章节", "重点", "待剪", "待检查"];
    /// <summary>
    /// Throws unless the project has a positive duration and time lies in [0, Duration]. It anchors
    /// to the first clip on a visible non-audio track whose half-open span [At, TimelineEnd) holds
    /// time. Example: a clip with At 10, Start 2, End 10 at time 13 gives SourceTime 5 forward, or
    /// End − 3 = 7 when reversed. With no clip, ClipId is Guid.Empty and SourceTime is 0.
    /// </summary>
    internal static TimelineChapter At(CompositionProject project, double time, string title, string kind = "章节", bool automatic = false) {
        if (!double.IsFinite(time) || time < 0 || time > project.Duration || project.Duration <= 0) throw new ArgumentException("请在当前项目范围内选择位置。");
        var clip = project.Tracks.Where(t => !t.AudioOnly && t.Visible).SelectMany(t => t.Clips).FirstOrDefault(c => time >= c.At && time < c.TimelineEnd);
        return new() { Time = time, Title = title.Trim(), Kind = kind, Automatic = automatic, ClipId = clip?.Id ?? Guid.Empty,
            SourceTime = clip is null ? 0 : clip.Reversed ? clip.End - (time - clip.At) : clip.Start + time - clip.At };
    }
    /// <summary>
    /// Requires at most 500 marks with unique non-empty Ids. Each title must be non-blank and at
    /// most 80 characters, and each Kind must be known. Times must be finite and within the
    /// duration plus 1 ms, and SourceTime must be finite and non-negative.
    /// </summary>
    internal static void Validate(CompositionProject project) {
        if (project.Chapters is null || project.Chapters.Count > 500 || project.Chapters.Any(c => c is null || c.Id == Guid.Empty || string.IsNullOrWhiteSpace(c.Title) || c.Title.Length > 80 || !Kinds.Contains(c.Kind) || !double.IsFinite(c.Time) || c.Time < 0 || c.Time > project.Duration + 0.001 || !double.IsFinite(c.SourceTime) || c.SourceTime < 0) || project.Chapters.Select(c => c.Id).Distinct().Count() != project.Chapters.Count)
            throw new IOException("章节标记不完整，请检查名称与位置。");
    }
    /// <summary>
    /// Places marks again after an edit by their source anchor, not their old timeline time. Marks
    /// with no anchor are kept while they still fit the duration. Anchored marks that find no
    /// matching clip are dropped. The result is sorted by Time.
    /// </summary>
    internal static void Reconcile(CompositionProject before, CompositionProject after) {
        var marks = new List<TimelineChapter>();
        foreach (var mark in after.Chapters) {
            if (mark.ClipId == Guid.Empty) { if (mark.Time <= after.Duration) marks.Add(mark); continue; }
            var old = before.Clips.FirstOrDefault(c => c.Id == mark.ClipId);
            // A matching clip has the old id, or carries it as CaptionSourceId, and plays the same
            // source around SourceTime.
            var clip = after.Clips.FirstOrDefault(c => (c.Id == mark.ClipId || c.CaptionSourceId == mark.ClipId) && c.Source == old?.Source && Contains(c, mark.SourceTime));
            // If the same clip id now plays different media, the mark keeps its relative position.
            // Example: old At 0 and Duration 10 with the mark at 4 gives r = 0.4; a new clip with
            // Start 20 and Duration 5 gives SourceTime 22.
            if (clip is null && old is not null) {
                var moved = after.Clips.FirstOrDefault(c => c.Id == old.Id && c.Source != old.Source);
                if (moved is not null) { var r = Math.Clamp((mark.Time - old.At) / old.Duration, 0, 1); mark.SourceTime = moved.Reversed ? moved.End - r * moved.Duration : moved.Start + r * moved.Duration; clip = moved; }
            }
            if (clip is null && old is null) clip = after.Clips.FirstOrDefault(c => c.Id == mark.ClipId && mark.SourceTime >= c.Start && mark.SourceTime <= c.End);
            // Timeline time comes back from the anchor. For At 4, Start 10 and SourceTime 13 this
            // is 7; if the clip is reversed with End 20, it is 4 + 7 = 11.
            if (clip is null) continue; mark.ClipId = clip.Id; mark.Time = clip.At + (clip.Reversed ? clip.End - mark.SourceTime : mark.SourceTime - clip.Start); marks.Add(mark);
        }
        after.Chapters = marks.OrderBy(c => c.Time).ToList();
    }
    /// <summary>
    /// There is a 1 ms tolerance. A forward clip covers [Start, End). A reversed clip covers
    /// (Start, End], because its timeline start shows the source End.
    /// </summary>
    private static bool Contains(CompositionClip clip, double time) => clip.Reversed ? time > clip.Start + .001 && time <= clip.End + .001 : time >= clip.Start - .001 && time < clip.End - .001;
    /// <summary>
    /// Only automatic marks are replaced; manual ones stay. Candidates are the starts of clips on
    /// visible, non-audio, non-watermark tracks plus every multiple of interval before the end.
    /// Example: duration 150, interval 60, clip starts 0 and 61 give 0, 0, 60, 61, 120; the
    /// duplicate 0 is skipped because it is under 0.25 s from the last kept time. The 500 cap
    /// counts manual marks too.
    /// </summary>
    internal static void Generate(CompositionProject project, double interval) {
        if (!double.IsFinite(interval) || interval < 10 || interval > 600) throw new ArgumentException("章节间隔请选择10秒至10分钟。");
        project.Chapters.RemoveAll(c => c.Automatic);
        var cuts = project.Tracks.Where(t => !t.AudioOnly && t.Visible && t.Watermark is null).SelectMany(t => t.Clips).Select(c => c.At)
            .Concat(Enumerable.Range(0, (int)Math.Ceiling(project.Duration / interval)).Select(i => i * interval)).Where(t => t < project.Duration).Order().ToArray();
        double previous = -1; int combinedOrder = 0;
        foreach (var time in cuts) { if (project.Chapters.Count >= 500) break; if (time - previous < .25) continue; previous = time; project.Chapters.Add(At(project, time, $"时间章节 {++combinedOrder}", automatic: true)); }
        project.Chapters = project.Chapters.OrderBy(c => c.Time).ToList(); Validate(project);
    }
    /// <summary>
    /// Marks inside a removed window [Start, End) are dropped, and the rest move left by the
    /// removed time before them. Example: windows [10,20) and [30,35) move a mark at 40 to 25 and
    /// one at 25 to 15. The marks are then anchored again against after, and their Ids are kept.
    /// </summary>
    internal static void Cut(CompositionProject before, CompositionProject after, IReadOnlyList<CaptionCut.Window> cuts) {
        after.Chapters = before.Chapters.Where(c => !cuts.Any(w => c.Time >= w.Start && c.Time < w.End)).Select(c => { double shifted = c.Time - cuts.Sum(w => Math.Max(0, Math.Min(c.Time, w.End) - w.Start)); var mark = At(after, Math.Min(shifted, after.Duration), c.Title, c.Kind, c.Automatic); mark.Id = c.Id; return mark; }).ToList();
    }
    /// <summary>
    /// Marks pushed before zero collect at 0. Review notes get the same offset, and marks past the
    /// new duration are removed afterward.
    /// </summary>
    internal static void Shift(CompositionProject project, double offset) {
        foreach (var mark in project.Chapters) mark.Time = Math.Max(0, mark.Time + offset);
        ReviewNotes.Shift(project, offset);
        project.Chapters.RemoveAll(c => c.Time > project.Duration);
    }
    /// <summary>
    /// Uses the anchored clip if it still exists, otherwise the clip under the mark. Audio gives
    /// null and still images reuse the asset thumbnail. Video has one frame read, letterboxed to
    /// 160×90, under a 12-second deadline.
    /// </summary>
    internal static async System.Threading.Tasks.Task<BitmapSource?> ThumbnailAsync(CompositionProject project, TimelineChapter mark, CancellationToken token) {
        var clip = project.Clips.FirstOrDefault(c => c.Id == mark.ClipId) ?? project.Tracks.Where(t => !t.AudioOnly && t.Visible).SelectMany(t => t.Clips).FirstOrDefault(c => mark.Time >= c.At && mark.Time < c.TimelineEnd);
        if (clip is null || clip.Info.Kind == MediaKind.Audio) return null;
        if (clip.Info.Kind == MediaKind.Image) return await MediaAssets.ThumbnailAsync(clip.Info, token);
        // The source time is taken again from the timeline time, not from the stored SourceTime.
        double sourceTime = clip.Reversed ? clip.End - (mark.Time - clip.At) : clip.Start + mark.Time - clip.At;
        string file = Path.Combine(Path.GetTempPath(), "vw-chapter-" + Guid.NewGuid().ToString("N") + ".jpg");
        // The seek is clamped to 40 ms before the media end so that a frame is still decoded.
        try { await MediaReadDeadline.RunAsync(async ct => { await ProcessRunner.RunAsync(ProcessRunner.Locate("ffmpeg"), ["-hide_banner", "-nostdin", "-v", "error", "-y", "-threads", "1", "-ss", Math.Clamp(sourceTime, 0, clip.Info.Duration - .04).ToString("0.######", System.Globalization.CultureInfo.InvariantCulture), "-i", clip.Source, "-map", "0:V:0", "-frames:v", "1", "-vf", "scale=160:90:force_original_aspect_ratio=decrease,pad=160:90:(ow-iw)/2:(oh-ih)/2", "-filter_threads", "1", "-threads", "1", "-update", "1", file], null, ct, null, null); return true; }, TimeSpan.FromSeconds(12), "此处画面暂未读取，仍可跳转播放。", token);
        // OnLoad reads the whole file now, so the finally block can delete the temp JPEG. Freeze
        // lets the bitmap be used outside the thread that made it.
        var bitmap = new BitmapImage(); bitmap.BeginInit(); bitmap.CacheOption = BitmapCacheOption.OnLoad; bitmap.UriSource = new Uri(file); bitmap.EndInit(); bitmap.Freeze(); return bitmap;
        } finally { if (File.Exists(file)) File.Delete(file); }
    }
}

/// <summary>
/// The dialog reads the live project through `project`, sends every change through `edit`, seeks
/// with `jump` and reads the playback position from `cursor`.
/// </summary>
internal sealed class ChapterNavigationWindow : StudioDialog {
    private readonly System.Windows.Controls.ListBox list = new() { Margin = new(0,14,0,14), Background = DubbingDialog.Paint("#1F2125"), Foreground = DubbingDialog.Paint("#E6E8EE"), BorderBrush = DubbingDialog.Paint("#34383E"), BorderThickness = new(1) };
    private readonly System.Windows.Controls.TextBox title = new() { MaxLength = 80 }; private readonly System.Windows.Controls.ComboBox kind = new() { ItemsSource = TimelineChapters.Kinds, SelectedIndex = 0 };
    private readonly Func<CompositionProject> project; private readonly Action<Action<CompositionProject>> edit; private readonly Action<double> jump; private readonly Func<double> cursor;
    private readonly System.Windows.Controls.ComboBox interval = new() { ItemsSource = new[] { "每30秒", "每1分钟", "每3分钟", "每5分钟" }, SelectedIndex = 1 };
    /// <summary>
    /// thumbnails holds the cancellation of the latest refresh. binding stops SelectionChanged from
    /// seeking while the list is being rebuilt.
    /// </summary>
    private CancellationTokenSource? thumbnails; private bool binding;
    System.Windows.Controls.TextBlock message => Message;
    internal ChapterNavigationWindow(Func<CompositionProject> project, Action<Action<CompositionProject>> edit, Action<double> jump, Func<double> cursor) : base("章节导航", "按时间查看长视频，点击章节跳转。添加重点、待剪和待检查标记；标记随项目保存，裁剪后会跟随内容调整。") {
        this.project = project; this.edit = edit; this.jump = jump; this.cursor = cursor; Width = 760; Height = 760; Field(Body, "时间章节间隔", interval);
        // The values 30, 60, 180 and 300 seconds must stay in the same order as the interval combo
        // items.
        Body.Children.Add(Button("生成时间章节", () => { edit(p => TimelineChapters.Generate(p, new[]{30,60,180,300}[interval.SelectedIndex])); message.Text = "时间章节已更新，手动标记保留；可在历史中撤销。"; }));
        list.Height = 220; Body.Children.Add(list); Field(Body, "标记名称", title); Field(Body, "标记类型", kind);
        Command("标记当前位置", () => { Add(); return Task.CompletedTask; });
        Command("修改所选", () => { Update(); return Task.CompletedTask; }, primary: false);
        Command("删除所选", () => { Delete(); return Task.CompletedTask; }, primary: false);
        list.SelectionChanged += (_, _) => { if (!binding && list.SelectedItem is System.Windows.Controls.ListBoxItem { Tag: TimelineChapter c }) { title.Text = c.Title; kind.SelectedItem = c.Kind; jump(c.Time); } };
        Loaded += (_, _) => Refresh(); Closed += (_, _) => thumbnails?.Cancel();
    }
    /// <summary>
    /// Any exception from the action is shown in the message line instead of escaping the click
    /// handler.
    /// </summary>
    private System.Windows.Controls.Button Button(string text, Action action) { var b = new System.Windows.Controls.Button { Content = text, Margin = new(0,6,8,0), Padding = new(10,9,10,9) }; b.Click += (_, _) => { try { action(); } catch (Exception ex) { message.Text = StudioUserText.Reason(ex); } }; return b; }
    private TimelineChapter Selected => (list.SelectedItem as System.Windows.Controls.ListBoxItem)?.Tag as TimelineChapter ?? throw new ArgumentException("请先选择一个标记。");
    /// <summary>
    /// When the title is blank, the kind name becomes the title.
    /// </summary>
    private void Add() => edit(p => { if (p.Chapters.Count >= 500) throw new ArgumentException("最多保留500个章节与标记。"); p.Chapters.Add(TimelineChapters.At(p, cursor(), title.Text.Trim().Length == 0 ? (string)kind.SelectedItem : title.Text, (string)kind.SelectedItem)); });
    /// <summary>
    /// The id is captured before the edit, and the mark is looked up by Id inside it, because the
    /// edit lambda works on the project it is given. Clearing Automatic keeps the edited mark from
    /// being removed by Generate.
    /// </summary>
    private void Update() { var id = Selected.Id; edit(p => { var mark = p.Chapters.Single(c => c.Id == id); var text = title.Text.Trim(); mark.Title = text.Length == 0 ? (string)kind.SelectedItem : text; mark.Kind = (string)kind.SelectedItem; mark.Automatic = false; }); }
    private void Delete() { var id = Selected.Id; edit(p => p.Chapters.RemoveAll(c => c.Id == id)); }
    /// <summary>
    /// Does nothing before Loaded, and Loaded calls it once. The clone gives thumbnail loading a
    /// project that later edits cannot change. Selection is restored by Id, because the rebuilt
    /// items hold new objects.
    /// </summary>
    internal void Refresh() {
        if (!IsLoaded) return;
        var snapshot = project().Clone(); var selected = (list.SelectedItem as System.Windows.Controls.ListBoxItem)?.Tag as TimelineChapter; Guid selectedId = selected?.Id ?? Guid.Empty;
        thumbnails?.Cancel(); var cancellation = new CancellationTokenSource(); thumbnails = cancellation; binding = true; list.Items.Clear();
        var images = new List<(TimelineChapter Mark, System.Windows.Controls.Image Image)>();
        foreach (var chapter in snapshot.Chapters.OrderBy(c => c.Time)) {
            var image = new System.Windows.Controls.Image { Width = 80, Height = 45, Stretch = System.Windows.Media.Stretch.Uniform, Margin = new(0,0,12,0) };
            var row = new System.Windows.Controls.DockPanel { Margin = new(0,8,0,8) }; System.Windows.Controls.DockPanel.SetDock(image, System.Windows.Controls.Dock.Left); row.Children.Add(image);
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = chapter.ToString(), TextWrapping = System.Windows.TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center, LineHeight = 20 });
            var item = new System.Windows.Controls.ListBoxItem { Content = row, Tag = chapter, Foreground = Foreground, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch };
            list.Items.Add(item); if (chapter.Id == selectedId) list.SelectedItem = item; images.Add((chapter, image));
        }
        binding = false; message.Text = snapshot.Chapters.Count == 0 ? "先生成时间章节，或在播放位置添加标记。" : $"{snapshot.Chapters.Count} 个章节与标记 · 点击跳转";
        _ = LoadImagesAsync(snapshot, images, cancellation);
    }
    /// <summary>
    /// Thumbnails load one at a time. Cancellation ends the loop quietly, and other failures are
    /// traced and skipped per row. The field is cleared only if it still holds this source, so a
    /// newer refresh's token is not lost.
    /// </summary>
    private async Task LoadImagesAsync(CompositionProject snapshot, List<(TimelineChapter Mark, System.Windows.Controls.Image Image)> images, CancellationTokenSource cancellation) {
        try { foreach (var entry in images) { cancellation.Token.ThrowIfCancellationRequested(); try { var thumbnail = entry.Image; thumbnail.Source = await TimelineChapters.ThumbnailAsync(snapshot, entry.Mark, cancellation.Token); }
            catch (OperationCanceledException) { throw; } catch (Exception ex) { Trace.TraceWarning("章节画面未读取：{0}", ex.Message); } }
        } catch (OperationCanceledException) { } finally { if (ReferenceEquals(thumbnails, cancellation)) thumbnails = null; cancellation.Dispose(); }
    }
}
