/*
 * Keeps review notes tied to real picture positions through edits, and exports them as an HTML
 * table. At and Validate create and check notes. Reconcile, Cut and Shift rewrite anchors after a
 * project change, flagging notes whose source picture is gone and detaching them from their clip.
 * The dialog shows clones and sends every change through the edit callback, then reloads from the
 * current project.
 */
using System.Linq;
using System.IO;
using System.Net;
using System.Text;

namespace VideoWorkbench;

/// <summary>审片意见的模型规则。用画面真实位置保存意见；剪辑后它跟随保留画面，原位置被删后保留意见并提醒核对。</summary>
internal static class ReviewNotes
{
    /// <summary>
    /// Text is trimmed and a blank author falls back to the default name. The anchor comes from the
    /// chapter logic, and invalid input throws before the note is returned.
    /// </summary>
    internal static ReviewNote At(CompositionProject project, double time, string text, string author)
    {
        var note = new ReviewNote { Anchor = TimelineChapters.At(project, time, "审片意见", "待检查", false), Text = text.Trim(), Author = author.Trim().Length == 0 ? "用户" : author.Trim() };
        ValidateNote(note, project);
        return note;
    }
    private static void ValidateNote(ReviewNote note, CompositionProject project)
    {
        // A note needs trimmed text of 1 to 1000 characters and an author of 1 to 40. UpdatedAt
        // must not precede CreatedAt. Anchor time must be finite and between zero and the duration
        // plus 1 ms, source time finite and non-negative, and the clip empty or still present.
        if (note.Id == Guid.Empty || note.Anchor is null || note.Text?.Trim().Length is null or < 1 or > 1000 || note.Author?.Trim().Length is null or < 1 or > 40 || note.CreatedAt == default || note.UpdatedAt < note.CreatedAt || !double.IsFinite(note.Anchor.Time) || note.Anchor.Time < 0 || note.Anchor.Time > project.Duration + .001 || !double.IsFinite(note.Anchor.SourceTime) || note.Anchor.SourceTime < 0 || note.Anchor.ClipId != Guid.Empty && !project.Clips.Any(clip => clip.Id == note.Anchor.ClipId)) throw new IOException("审片意见不完整，请检查文字、署名与画面位置。");
    }
    internal static void Validate(CompositionProject project)
    {
        // The list must exist and hold at most 500 non-null notes with no repeated Id before each
        // note is checked.
        if (project.Reviews is null || project.Reviews.Count > 500 || project.Reviews.Any(note => note is null) || project.Reviews.Select(note => note.Id).Distinct().Count() != project.Reviews.Count) throw new IOException("审片意见最多500条，编号不能重复。");
        foreach (var note in project.Reviews) ValidateNote(note, project);
    }
    /// <summary>字幕、关键帧、速度和删除改变原画面时，意见只移动已被章节逻辑确认保留的点；原位置被删除时仍保存无源锚点并提醒审查。</summary>
    internal static void Reconcile(CompositionProject before, CompositionProject after)
    {
        // Chapter reconciliation is reused with throwaway projects: old tracks on one side, new
        // tracks with the note anchors as chapters on the other.
        var trackChapters = new CompositionProject { Tracks = before.Tracks };
        var reconciled = new CompositionProject { Tracks = after.Tracks, Chapters = after.Reviews.Select(note => note.Anchor).ToList() };
        TimelineChapters.Reconcile(trackChapters, reconciled);
        // A note whose anchor Id is missing from the reconciled chapters is kept but flagged,
        // detached from its clip, and has its time clamped into the new duration.
        var surviving = reconciled.Chapters.Select(mark => mark.Id).ToHashSet();
        foreach (var note in after.Reviews) if (!surviving.Contains(note.Anchor.Id)) { note.OriginalRemoved = true; note.Anchor.ClipId = Guid.Empty; note.Anchor.SourceTime = 0; note.Anchor.Time = Math.Clamp(note.Anchor.Time, 0, after.Duration); }
    }
    /// <summary>入点之后先移动一次，再放入剪刀窗口：窗口两侧视频相连，必须保留同一条审查意见。</summary>
    internal static void Cut(CompositionProject before, CompositionProject after, IReadOnlyList<CaptionCut.Window> cuts)
    {
        after.Reviews = before.Reviews.Select(note =>
        {
            var item = note.Clone();
            // Start is inclusive and End exclusive, so a note exactly at a window's end is not
            // flagged.
            var removed = cuts.Any(window => note.Anchor.Time >= window.Start && note.Anchor.Time < window.End);
            // Each window subtracts its overlap before the note. With windows 10–20 and 30–35, a
            // note at 40 moves to 25, and one at 15 moves to 10, the join.
            var time = note.Anchor.Time - cuts.Sum(window => Math.Max(0, Math.Min(note.Anchor.Time, window.End) - window.Start));
            // When the project has no length left, the anchor becomes a blank chapter instead.
            item.Anchor = after.Duration > 0 ? TimelineChapters.At(after, Math.Clamp(time, 0, after.Duration), "审片意见", "待检查", false) : new();
            item.OriginalRemoved = item.OriginalRemoved || removed;
            return item;
        }).ToList();
    }
    /// <summary>
    /// Moves every note by the offset within the project length, then detaches and flags notes
    /// whose clip is gone.
    /// </summary>
    internal static void Shift(CompositionProject project, double offset) { foreach (var note in project.Reviews) { note.Anchor.Time = Math.Clamp(note.Anchor.Time + offset, 0, project.Duration); if (note.Anchor.ClipId != Guid.Empty && project.Clips.All(clip => clip.Id != note.Anchor.ClipId)) { note.Anchor.ClipId = Guid.Empty; note.Anchor.SourceTime = 0; note.OriginalRemoved = true; } } }
    internal static string Report(CompositionProject project)
    {
        // Validating first makes an invalid note throw rather than yield a partial report.
        Validate(project);
        var rows = string.Concat(project.Reviews.OrderBy(note => note.Anchor.Time).Select(note => $"<tr><td>{note.Position}</td><td>{E(note.State)}</td><td>{E(note.Text)}</td><td>{E(note.Author)}</td></tr>"));
        // CSS braces are doubled inside the interpolated string. The header shows local time, the
        // total count and the unresolved count.
        return $"<!doctype html><html lang=\"zh-CN\"><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\"><title>审片意见</title><style>body{{font:16px/1.7 system-ui,sans-serif;background:#17191d;color:#eee;max-width:1100px;margin:48px auto;padding:0 24px}}h1{{font-size:32px}}p{{color:#aaa}}table{{width:100%;border-collapse:collapse}}td,th{{text-align:left;padding:16px;border-bottom:1px solid #383838;vertical-align:top}}td:first-child{{white-space:nowrap}}th{{color:#42d7ce}}@media(max-width:700px){{td,th{{padding:8px;font-size:13px}}}}</style><h1>审片意见</h1><p>{DateTime.Now:yyyy-MM-dd HH:mm} · 共 {project.Reviews.Count} 条 · 待处理 {project.Reviews.Count(note => !note.Resolved)} 条</p><table><thead><tr><th>画面位置</th><th>状态</th><th>意见</th><th>署名</th></tr></thead><tbody>{rows}</tbody></table></html>";
    }
    /// <summary>
    /// Encoding happens before newlines become br tags, so only those tags stay unescaped.
    /// </summary>
    internal static string E(string value) => WebUtility.HtmlEncode(value).Replace("\n", "<br>");
}

/// <summary>审片意见面板。只改项目元数据，不会改变字幕、片段、音频或导出画面。</summary>
internal sealed class ReviewNotesWindow : StudioDialog
{
    private readonly Func<CompositionProject> current; private readonly Action<Action<CompositionProject>> edit; private readonly Action<double> jump; private readonly Func<double> cursor;
    private readonly System.Windows.Controls.DataGrid notes; private readonly System.Windows.Controls.TextBox text; private readonly System.Windows.Controls.TextBox author; private readonly System.Windows.Controls.CheckBox unresolved;
    internal ReviewNotesWindow(Func<CompositionProject> current, Action<Action<CompositionProject>> edit, Action<double> jump, Func<double> cursor) : base("审片批注", "在当前画面位置添加意见，点击列表定位画面；修改后可以标记已处理。意见随项目保存，剪辑后会跟随原画面。原位置被删时保留意见并提醒核对，也可导出意见列表交给同事。批注不会出现在导出的视频中。")
    {
        this.current = current; this.edit = edit; this.jump = jump; this.cursor = cursor; Width = 780; Height = 800;
        notes = StudioDialog.Table(220); text = new() { AcceptsReturn = true, TextWrapping = System.Windows.TextWrapping.Wrap, MaxLength = 1000, MinHeight = 95 };
        author = new() { MaxLength = 40, Text = AccountClient.User?.Username ?? "用户" }; unresolved = new() { Content = "只看待处理意见", Margin = new(0,10,0,12) };
        Body.Children.Add(unresolved);
        StudioDialog.Column(notes,"位置","Position",true,1.5) ; StudioDialog.Column(notes,"状态","State",true,2) ; StudioDialog.Column(notes,"意见","Text",true,4); StudioDialog.Column(notes,"署名","Author",true,1.5); Body.Children.Add(notes);
        StudioDialog.Field(Body,"审片意见",text); StudioDialog.Field(Body,"署名",author);
        // The 500 cap is checked inside the edit against the project being changed, and the note
        // is placed at the cursor time.
        Command("添加当前",()=>{edit(project=>{if(project.Reviews.Count>=500)throw new IOException("最多保留500条意见。");project.Reviews.Add(ReviewNotes.At(project,cursor(),text.Text,author.Text));});Refresh();Message.Text="意见已添加，可保存项目后交给同事。";return System.Threading.Tasks.Task.CompletedTask;},true);
        // The grid holds clones, so the Id is read first and Single finds the real note in the
        // project.
        Command("修改所选",()=>{var id=Selected.Id;edit(project=>{var item=project.Reviews.Single(note=>note.Id==id);item.Text=text.Text.Trim();item.Author=author.Text.Trim();item.UpdatedAt=DateTimeOffset.UtcNow;});Refresh();return System.Threading.Tasks.Task.CompletedTask;});
        Command("切换处理",()=>{var id=Selected.Id;edit(project=>{var item=project.Reviews.Single(note=>note.Id==id);item.Resolved=!item.Resolved;item.UpdatedAt=DateTimeOffset.UtcNow;});Refresh();return System.Threading.Tasks.Task.CompletedTask;});
        Command("删除所选",()=>{var id=Selected.Id;edit(project=>project.Reviews.RemoveAll(note=>note.Id==id));Refresh();return System.Threading.Tasks.Task.CompletedTask;});
        // The report is built from a cloned snapshot on a worker thread and written as UTF-8
        // without a byte order mark. Cancelling does nothing.
        Command("导出意见",async()=>{var dialog=new Microsoft.Win32.SaveFileDialog{FileName="审片意见.html",Filter="审片意见|*.html"};if(dialog.ShowDialog(this)!=true)return;var snapshot=current().Clone();var path=dialog.FileName;var report=await System.Threading.Tasks.Task.Run(()=>ReviewNotes.Report(snapshot));await File.WriteAllTextAsync(path,report,new UTF8Encoding(false));Message.Text="意见列表已导出，可交给同事查看。";});
        notes.SelectionChanged+=(_,_)=>{if(notes.SelectedItem is ReviewNote item){text.Text=item.Text;author.Text=item.Author;jump(item.Anchor.Time);}};
        unresolved.Checked+=(_,_)=>Refresh();unresolved.Unchecked+=(_,_)=>Refresh();
        Loaded+=(_,_)=>Refresh();
    }
    /// <summary>
    /// With no row selected this throws, so the command stops before edit runs.
    /// </summary>
    private ReviewNote Selected=>notes.SelectedItem as ReviewNote ?? throw new IOException("请先选择一条意见。");
    internal void Refresh()
    {
        // Rows are clones sorted by time, filtered to unresolved notes when the box is ticked. The
        // earlier selection is found again by Id.
        var id=(notes.SelectedItem as ReviewNote)?.Id; var project=current(); notes.ItemsSource=project.Reviews.Where(note=>unresolved.IsChecked!=true || !note.Resolved).OrderBy(note=>note.Anchor.Time).Select(note=>note.Clone()).ToArray();
        if(id is not null)notes.SelectedItem=notes.Items.Cast<ReviewNote>().FirstOrDefault(note=>note.Id==id);Message.Text=$"共 {project.Reviews.Count} 条意见 · 待处理 {project.Reviews.Count(note=>!note.Resolved)} 条";
    }
}
