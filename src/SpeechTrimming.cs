/*
 * Finds spoken fillers and repeated words or sentences in a project's captions and turns each into
 * a timeline window with a Guid derived from its inputs. Apply runs Detect again with the same
 * options and accepts only Ids it finds there, so a selection made before the project or options
 * changed is rejected. The dialog copies its controls into one shared options object, runs
 * detection, renders a short preview before or after removing one row, and sets Result to the
 * trimmed document.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>检查口头禅、重复表达，必须先试听再应用为可撤销剪辑。</summary>
internal static class SpeechTrimming
{
    /// <summary>
    /// Strips punctuation, separators and whitespace so matching ignores them, e.g. "嗯，" and "嗯"
    /// both become "嗯".
    /// </summary>
    static string Normalize(string text) => Regex.Replace(text, @"[\p{P}\p{Z}\s]+", "");
    internal static List<SpeechTrimCandidate> Detect(CompositionProject project, SpeechTrimOptions options) {
        project.Validate();
        if (options.Fillers == null || options.Fillers.Length > 400) throw new ArgumentException("口头禅列表最多400字。");
        // Entries are normalized before the HashSet removes duplicates, so the count and length
        // limits below apply to what is actually matched.
        var fillers = options.Fillers.Split(new[] { '、',',','，',';','；','\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(Normalize).Where(s => s.Length > 0).ToHashSet();
        if (fillers.Count > 50 || fillers.Any(s => s.Length > 12)) throw new ArgumentException("最多设置50个口头禅，每个不超过12字。");
        var result = new List<SpeechTrimCandidate>();
        // Maps a source range of the cue's clip onto the timeline; for clip At=10, Start=2, End=8,
        // source 3..4 gives 11..12, or 14..15 when reversed. Ranges shorter than one 30 fps frame
        // or outside the project are dropped.
        void Add(CaptionCue cue, int index, double sourceStart, double sourceEnd, string text, string reason, string range) {
            var clip = project.Clips.FirstOrDefault(c => c.Id == cue.ClipId);
            var start = clip is null ? sourceStart : clip.At + (clip.Reversed ? clip.End - sourceEnd : sourceStart - clip.Start);
            var end = clip is null ? sourceEnd : clip.At + (clip.Reversed ? clip.End - sourceStart : sourceEnd - clip.Start);
            if (end - start < 1 / 30.0 || start < 0 || end > project.Duration + 0.001) return;
            // The Id depends only on cue, index, source range and reason, so repeated Detect calls
            // give the same Id; index -1 marks a whole-cue filler and -2 a repeated cue.
            var id = Guid.ParseExact(CreatorProduction.Key(new { cue = cue.Id, index, sourceStart, sourceEnd, reason }).Substring(0, 32), "N");
            result.Add(new SpeechTrimCandidate { Id = id, Selected = options.Selected.Contains(id), Start = start, End = end,
                Text = text, Reason = reason, Range = range });
        }
        // Cues are sorted by projected start so that previous is the cue just before this one on
        // the timeline.
        var projected = CaptionTiming.Project(project).OrderBy(c => c.Start).ToArray();
        ProjectedCaption? previous = null;
        foreach(var projectedCue in projected){
            var cue = projectedCue.Cue; var words = cue.Words;
            // Word-level matching needs word timings that are not "estimated"; otherwise only an
            // exact whole-cue filler match is offered.
            if (words.Count > 0 && cue.TimingSource != "estimated") {
                for (var i = 0; i < words.Count; i++) {
                    if (words[i].Confidence < 0.7) continue;
                    var run = "";
                    // Each prefix of up to 8 words is tested, so "那个" and a longer filler starting
                    // with it can both match. The run stops growing once it exceeds 12 characters,
                    // the filler length limit.
                    for (var k = i; k < Math.Min(words.Count, i + 8) && run.Length <= 12; k++) {
                        // A low-confidence word or a gap over 0.35 s ends the run.
                        if (words[k].Confidence < 0.7 || k > i && words[k].Start - words[k-1].End > .35) break;
                        run += Normalize(words[k].Text);
                        if (fillers.Contains(run)) Add(cue, i, words[i].Start, words[k].End,
                            string.Concat(words.Skip(i).Take(k - i + 1).Select(w => w.Text)), "口头禅", "对应词语，请先试听");
                    }
                    // Only the second of two equal adjacent words is marked, and both must be
                    // confident and at most 0.4 s apart.
                    if (options.Repetitions && i > 0 && Normalize(words[i].Text).Length > 0 && Normalize(words[i].Text) == Normalize(words[i-1].Text) && words[i-1].Confidence >= 0.7 && words[i].Start - words[i-1].End <= .4)
                        Add(cue, i, words[i].Start, words[i].End, words[i].Text, "重复词语", "对应词语，请先试听");
                }
            } else if (fillers.Contains(Normalize(cue.Text)))
                Add(cue, -1, cue.Start, cue.End, cue.Text, "口头禅", "整句范围，请先试听");
            if (options.Repetitions && previous is not null) {
                var last = previous;
                // The cue must repeat the previous one with at least 3 characters, start no
                // earlier than 10 ms before its end and at most 8 s after it, and share its
                // speaker unless either speaker is blank.
                if (Normalize(cue.Text).Length >= 3 && Normalize(cue.Text) == Normalize(last.Cue.Text) && projectedCue.Start >= last.End - .01 && projectedCue.Start - last.End <= 8 && (cue.Speaker.Length == 0 || last.Cue.Speaker.Length == 0 || cue.Speaker == last.Cue.Speaker))
                    Add(cue, -2, cue.Start, cue.End, cue.Text, "重复表达", "整句范围，请先试听");
            }
            previous = projectedCue;
        }
        result.AddRange(SemanticTrimming.Candidates(project, options));
        // Candidates with the same rounded range are merged, keeping the first one added, so
        // word-level results win over semantic ones. At most 300 are returned, matching Apply's
        // selection limit.
        return result.DistinctBy(c => (Math.Round(c.Start, 4), Math.Round(c.End, 4))).OrderBy(c => c.Start).Take(300).ToList();
    }
    internal static CompositionDocument Apply(CompositionDocument document, SpeechTrimOptions options) {
        document.Validate();
        if (options.Selected is null || options.Selected.Count is < 1 or > 300 || options.Selected.Distinct().Count() != options.Selected.Count)
            throw new ArgumentException("请先试听并勾选需要去掉的内容。");
        // Detection runs again on the current project so that stale Ids fail below instead of
        // cutting the wrong range.
        var known = Detect(document.Project, options).ToDictionary(c => c.Id);
        if (options.Selected.Any(id => !known.ContainsKey(id)))
            throw new ArgumentException("所选内容已经变化，请重新检查再勾选。");
        var windows = new List<CaptionCut.Window>();
        // Sorted windows that overlap or lie within 1 ms are merged; [1,2] and [2.0005,3] become
        // [1,3].
        foreach (var id in options.Selected.Select(id => new CaptionCut.Window(known[id].Start, known[id].End)).OrderBy(w => w.Start)) {
            if (windows.Count > 0 && id.Start <= windows[^1].End + .001) {
                windows[^1] = windows[^1] with { End = Math.Max(id.End, windows[^1].End) };
            } else windows.Add(id);
        }
        var project = CaptionCut.Remove(document.Project, windows, null, 0).Project;
        var next = document.Clone();
        next.Project = project;
        // The cursor moves back by the part of each window before it; at cursor 10 with windows
        // [2,3] and [9,12] it becomes 10-1-1=8.
        next.Cursor = Math.Clamp(document.Cursor - windows.Sum(w => Math.Max(0, Math.Min(document.Cursor, w.End) - w.Start)), 0, project.Duration);
        next.Validate();
        return next;
    }
}

internal sealed class SpeechTrimmingDialog : UtilityDialog
{
    /// <summary>
    /// The dialog reads options from these controls each time a command runs.
    /// </summary>
    readonly TextBox fillers; readonly CheckBox repetitions; readonly DataGrid candidates; readonly MediaElement preview;
    List<SpeechTrimCandidate> rows = new();
    readonly SpeechTrimOptions savedOptions;
    internal SpeechTrimmingDialog(CompositionDocument document, string? folder = null) : base("口播精简", "检查口头禅与重复表达，先试听、勾选，再同步缩短画面、声音和字幕。建议不会自动删除；语气词也可能是正常表达，请逐项判断。需要先有字幕，没有词语位置时只提供整句建议。应用后可撤销，原素材保留。", "speechtrim", document, folder) {
        fillers = new() { MaxLength = 400, TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 60 };
        repetitions = new() { Content = "同时检查重复的词语和相邻表达", Margin = new(0, 10, 0, 14) };
        candidates = StudioDialog.Table(230);
        preview = new() { Height = 180, LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Close, Stretch = Stretch.Uniform };
        // Read and the retry command both change this one loaded object, so each later command
        // sees those changes.
        var saved = savedOptions = LoadOptions(() => new SpeechTrimOptions());
        fillers.Text = saved.Fillers; repetitions.IsChecked = saved.Repetitions;
        StudioDialog.Field(Body, "检查这些口头禅（用顿号分隔，可自行修改）", fillers); Body.Children.Add(repetitions);
        candidates.Columns.Add(new DataGridCheckBoxColumn { Header="去掉", Binding=new System.Windows.Data.Binding("Selected"), Width=55 });
        StudioDialog.Column(candidates,"位置","Time"); StudioDialog.Column(candidates,"内容","Text",true,2); StudioDialog.Column(candidates,"建议","Reason"); StudioDialog.Column(candidates,"范围","Range",true,2); StudioDialog.Column(candidates,"时长","Length");
        Body.Children.Add(candidates); Body.Children.Add(preview);
        Command("检查口播", () => { RequireIdle(); var options = Read(); Begin(options, async token => {
            // Detection runs off the UI thread on a clone, so edits made during the run cannot
            // affect it.
            var snapshot = Document.Project.Clone(); rows = await Task.Run(() => SpeechTrimming.Detect(snapshot, options), token);
            candidates.ItemsSource = rows; Message.Text = rows.Count == 0
                ? (Document.Project.Captions.Cues.Count == 0 ? "请先在字幕编辑中识别或导入字幕，再检查口播。" : "未找到合适的精简建议，当前内容可以保留。")
                : $"找到 {rows.Count} 处建议。先试听，再勾选需要去掉的内容。最多显示300处，可分次处理。";
        }); return Task.CompletedTask; });
        Command("检查语义重复（典名）", () => { RequireIdle(); var options = Read(); Begin(options, async token => {
            await SemanticTrimming.AnalyzeAsync(Document.Project, options, Folder, token);
            // Detect runs again after the analysis so the new semantic candidates appear next to
            // the earlier ones.
            rows = SpeechTrimming.Detect(Document.Project, options); candidates.ItemsSource = rows; Message.Text = "语义建议已准备，保留先前勾选；请逐条试听再决定。没有新增信息才适合删去。";
        }); return Task.CompletedTask; });
        // Clearing SemanticHash and raising SemanticRetry only change the saved options; nothing
        // is analysed until a command runs again.
        Command("核对后重试语义分析", () => { RequireIdle(); if (MessageBox.Show(DialogOwner, "先核对典名中的提交和费用。另做一次分析会产生费用，原建议及勾选保留。确认重新分析？", "核对后重试", MessageBoxButton.YesNo) == MessageBoxResult.Yes) { savedOptions.SemanticRetry++; savedOptions.SemanticHash=""; } return Task.CompletedTask; });
        Command("试听原片", () => PreviewAsync(false)); Command("试听精简", () => PreviewAsync(true)); Command("停止试听", () => { preview.Stop(); return Task.CompletedTask; });
        Command("保存选择", () => { RequireIdle(); var options = Read(); Begin(options, _ => { Message.Text = "选择已保存，可在任务中心恢复继续。"; return Task.CompletedTask; }); return Task.CompletedTask; });
        Command("应用精简", () => { RequireIdle(); var options = Read(); Begin(options, token => {
            token.ThrowIfCancellationRequested(); Result = SpeechTrimming.Apply(Document, options); return Task.CompletedTask; });
            return Task.CompletedTask;
        }, true);
        // A stored selection or semantic result is restored by re-detecting with the saved
        // options, which marks the matching rows as selected.
        Loaded += (_, _) => { if (saved.Selected.Count>0 || saved.SemanticHash.Length>0) { rows = SpeechTrimming.Detect(Document.Project, saved); candidates.ItemsSource=rows; Message.Text="已恢复上次的勾选，请试听后继续。"; } };
        Closed += (_, _) => preview.Close();
    }
    /// <summary>
    /// Both commits are needed so that a checkbox still being edited is counted in Selected.
    /// </summary>
    SpeechTrimOptions Read() { candidates.CommitEdit(); candidates.CommitEdit(DataGridEditingUnit.Row, true); savedOptions.Fillers = fillers.Text; savedOptions.Repetitions = repetitions.IsChecked == true; savedOptions.Selected = rows.Where(c => c.Selected).Select(c => c.Id).ToList(); return savedOptions; }
    Task PreviewAsync(bool trimmed) { RequireIdle(); var row = candidates.SelectedItem as SpeechTrimCandidate ?? throw new ArgumentException("请先点击需要试听的一行。"); var options = Read();
        Begin(options, async token => {
            var document = Document;
            // The trimmed preview removes only this row, whatever else is selected.
            if (trimmed) document = SpeechTrimming.Apply(Document, new SpeechTrimOptions { Fillers = options.Fillers, Repetitions = options.Repetitions, Selected = [row.Id], Semantic = options.Semantic, SemanticHash = options.SemanticHash });
            // The window starts 0.5 s early and lasts the row length plus 1.5 s, at most 6 s; row
            // 10..11 previews 9.5..12.
            var start = Math.Max(0, row.Start - .5); var end = Math.Min(document.Project.Duration, start + Math.Min(6, row.End - row.Start + 1.5));
            var sliced = ProjectSlices.Slice(document.Project, start, end);
            // The file name comes from the slice and mode, so an identical preview is rendered
            // once and then reused.
            var file = Path.Combine(Folder, "口播试听_" + CreatorProduction.Key(new { sliced, trimmed }) + ".mp4");
            if (!File.Exists(file)) await CompositionRenderer.RenderAsync(sliced, new TranscodePlan(320, 180, "30", 2, 0), file,
                (stage, _) => Progress.Invoke(stage), token, true);
            preview.Source = new Uri(file); preview.Play();
            Message.Text = trimmed ? "正在试听去掉这一处后的效果。" : "正在试听这一处的原始内容。";
        });
        return Task.CompletedTask;
    }
}
