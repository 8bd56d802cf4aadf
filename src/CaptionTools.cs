/*
 * Parses "wrong=>right" correction rules, edits caption text, and applies rule-based replacements
 * to a cloned project, so the real project is only touched once the whole result validates. The
 * dialog keeps a working clone of the document's project and lists the captions that match the
 * search box. Before each command it pushes pending grid edits back into that clone through
 * Commit. Applying builds the result document from the clone, and the search and dictionary text
 * are saved as options for the next time the dialog opens.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace VideoWorkbench;

internal static class CaptionTools
{
	internal static string DictionaryFile => Path.Combine(StudioStorage.Root, "常用纠错词.json");

	/// <summary>
	/// Removes carriage returns, splits on newlines and skips blank lines, then splits each line at
	/// its first "=&gt;", so "a=&gt;b=&gt;c" gives From "a" and To "b=&gt;c". A line without
	/// "=&gt;", or one that starts with it, throws. After trimming, both sides must be 1–80
	/// characters and each From must be unique. The count is checked before adding, so the 201st
	/// rule throws.
	/// </summary>
	internal static List<CorrectionRule> ParseRules(string text)
	{
		List<CorrectionRule> rules = [];
		foreach (var line in text.Replace("\r", "").Split('\n').Where(l => !string.IsNullOrWhiteSpace(l)))
		{
			int split = line.IndexOf("=>", StringComparison.Ordinal);
			if (split <= 0) throw new IOException("每行请按“错误词=>正确词”填写。");
			string from = line[..split].Trim(), to = line[(split + 2)..].Trim();
			if (from.Length is < 1 or > 80 || to.Length is < 1 or > 80 || rules.Count >= 200 || rules.Any(r => r.From == from)) throw new IOException("词条不能为空或重复，每项最多80字，共200项。");
			rules.Add(new() { From = from, To = to });
		}

		return rules;
	}

	/// <summary>
	/// Unchanged text returns early, so the word timings are kept. Validation runs before any field
	/// changes. Once the text changes, the per-word timing is dropped, and events for this cue are
	/// removed when their keyword occurrence is no longer found in the new text.
	/// </summary>
	internal static void SetText(CompositionProject project, CaptionCue cue, string text)
	{
		if (cue.Text == text) return;
		if (string.IsNullOrWhiteSpace(text) || text.Length > 160) throw new IOException("字幕不能为空，每句最多160字。");
		cue.Text = text;
		cue.Words = [];
		cue.TimingSource = "estimated";
		project.Captions.Events.RemoveAll(e => e.CueId == cue.Id && !CaptionEvidence.HasKeyword(cue, e.Keyword, e.Occurrence));
	}

	/// <summary>
	/// Rules run in list order on each cue, so later rules see the earlier output: with "a=&gt;b"
	/// then "b=&gt;c", "a" becomes "c". A null selection means every cue. All lengths are checked
	/// before any SetText runs, and only Captions and Tracks are copied back after Resolve and
	/// Validate succeed, so any throw leaves the project unchanged. Returns the number of cues
	/// changed.
	/// </summary>
	internal static int Replace(CompositionProject project, IReadOnlyList<CorrectionRule> rules, ISet<Guid>? selected = null)
	{
		CompositionProject candidate = project.Clone();
		List<(CaptionCue Cue, string Text)> changes = [];
		foreach (CaptionCue source in candidate.Captions.Cues.Where(c => selected is null || selected.Contains(c.Id)))
		{
			string text = source.Text;
			foreach (CorrectionRule rule in rules)
				text = text.Replace(rule.From, rule.To, StringComparison.Ordinal);
			if (text != source.Text)
			{
				if (string.IsNullOrWhiteSpace(text) || text.Length > 160) throw new IOException("替换后字幕为空或超过160字，尚未应用替换。请缩短替换内容。");
				changes.Add((source, text));
			}
		}

		foreach (var change in changes) SetText(candidate, change.Cue, change.Text);
		CaptionBindings.Resolve(candidate);
		candidate.Validate();
		project.Captions = candidate.Captions;
		project.Tracks = candidate.Tracks;
		return changes.Count;
	}
}

/// <summary>
/// Saved through Begin when the changes are applied, and read back by LoadOptions when the dialog
/// opens.
/// </summary>
internal sealed class CaptionToolsOptions
{
	public string Search { get; set; } = "";
	public string Rules { get; set; } = "";
}

internal sealed class CaptionToolsDialog : UtilityDialog
{
	/// <summary>
	/// Rebuilt from the current working clone, keeping the original document's aspect ratio, cursor
	/// and library.
	/// </summary>
	protected override CompositionDocument? TaskDocument => StudioStorage.Document(working, Document.AspectRatio, Document.Cursor, Document.Library);
	private CompositionProject working;
	private readonly TextBox search = new(), find = new(), replacement = new(), dictionary = new() { AcceptsReturn = true, Height = 110, TextWrapping = TextWrapping.Wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
	private readonly DataGrid grid = StudioDialog.Table(230);
	/// <summary>
	/// Rows currently in the grid; Commit and "replace search results" act only on these.
	/// </summary>
	private CaptionSearchRow[] shown = [];
	internal double? Jump { get; private set; }

	internal CaptionToolsDialog(CompositionDocument document, string? folder = null) : base("字幕搜索与纠错", "搜索一句话快速定位画面，双击字幕修改文字。可批量替换人名与品牌名，把常见识别错误保存到常用词。剪掉所选台词时，对应画面和声音会一起移除；应用前可检查并撤销本页修改。", "captions", document, folder)
	{
		working = Document.Project.Clone();
		CaptionToolsOptions options = LoadOptions(() => new CaptionToolsOptions());
		search.Text = options.Search;
		dictionary.Text = options.Rules;
		StudioDialog.Field(Body, "搜索字幕", search);
		StudioDialog.Column(grid, "开始秒", "At", true, 1);
		StudioDialog.Column(grid, "结束秒", "End", true, 1);
		StudioDialog.Column(grid, "字幕（双击修改）", "Text", false, 4);
		StudioDialog.Column(grid, "人物", "Speaker", true, 1);
		grid.SelectionMode = DataGridSelectionMode.Extended;
		Body.Children.Add(grid);
		UniformGrid row = new() { Columns = 2 };
		StudioDialog.Field(row, "查找词", find);
		StudioDialog.Field(row, "替换为", replacement);
		Body.Children.Add(row);
		StudioDialog.Field(Body, "常用词：每行错误词=>正确词", dictionary);
		// Pending grid edits are committed before rebinding, because Bind replaces the row objects
		// and would drop typed text.
		search.TextChanged += (_, _) => { try { Commit(); Bind(); } catch (Exception ex) { Message.Text = StudioUserText.Reason(ex); } };
		Command("定位所选台词", () => {
			RequireIdle();
			CaptionSearchRow row = grid.SelectedItem as CaptionSearchRow ?? throw new IOException("请选择一句字幕。");
			Jump = row.At;
			Close();
			return Task.CompletedTask;
		}, false);
		Command("替换搜索结果", () => {
			RequireIdle();
			Commit();
			// Joining find and replacement into one rule line reuses ParseRules' checks; an empty
			// find gives "=>x", which throws.
			List<CorrectionRule> rules = CaptionTools.ParseRules(find.Text + "=>" + replacement.Text);
			int count = CaptionTools.Replace(working, rules, shown.Select(r => r.Id).ToHashSet());
			Bind();
			Message.Text = $"已修改{count}句，应用后可在主时间轴撤销。";
			return Task.CompletedTask;
		}, false);
		Command("载入常用词", async () => { RequireIdle(); List<CorrectionRule> rules = await StudioStorage.ReadAsync(CaptionTools.DictionaryFile, () => new List<CorrectionRule>()); dictionary.Text = string.Join('\n', rules.Select(r => $"{r.From}=>{r.To}")); }, false);
		Command("保存常用词", async () => { RequireIdle(); List<CorrectionRule> rules = CaptionTools.ParseRules(dictionary.Text); Directory.CreateDirectory(StudioStorage.Root); await JsonStore.SaveAsync(CaptionTools.DictionaryFile, rules); Message.Text = "常用词已保存，其他项目也能使用。"; }, false);
		Command("应用常用词纠错", () => { RequireIdle(); Commit(); int count = CaptionTools.Replace(working, CaptionTools.ParseRules(dictionary.Text)); Bind(); Message.Text = $"已纠正{count}句。"; return Task.CompletedTask; }, false);
		Command("剪掉所选台词", () => {
			RequireIdle();
			Commit();
			// Extended selection mode allows several rows; the cut plan returns a new project that
			// replaces the working clone.
			var ids = grid.SelectedItems.Cast<CaptionSearchRow>().Select(r => r.Id).ToHashSet();
			CaptionCutPlan plan = CaptionCut.Create(working, ids);
			working = plan.Project;
			Bind();
			Message.Text = $"已剪掉{plan.Sentences}句，缩短{plan.RemovedSeconds:0.##}秒。";
			return Task.CompletedTask;
		}, false);
		// Re-clones the document's project, which discards every edit and cut made in this dialog.
		Command("恢复本页原始内容", () => { RequireIdle(); working = Document.Project.Clone(); Bind(); return Task.CompletedTask; }, false);
		Command("应用字幕修改", () => { RequireIdle(); Commit(); Begin(new CaptionToolsOptions { Search = search.Text, Rules = dictionary.Text }, _ => { working.Validate(); Result = StudioStorage.Document(working, Document.AspectRatio, Document.Cursor, Document.Library); return Task.CompletedTask; }); return Task.CompletedTask; }, true);
		Bind();
	}

	/// <summary>
	/// Commits the cell and then the row so typed text reaches row.Text, then writes each shown row
	/// back; unchanged rows are no-ops in SetText. An invalid row throws, but rows before it are
	/// already applied.
	/// </summary>
	private void Commit()
	{
		grid.CommitEdit();
		grid.CommitEdit(DataGridEditingUnit.Row, true);
		foreach (CaptionSearchRow row in shown)
		{
			var cue = working.Captions.Cues.FirstOrDefault(c => c.Id == row.Id);
			if (cue is not null) CaptionTools.SetText(working, cue, row.Text);
		}
		CaptionBindings.Resolve(working);
	}

	/// <summary>
	/// Case-insensitive substring filter, where an empty search shows every cue, with rows ordered
	/// by start time.
	/// </summary>
	private void Bind()
	{
		shown = CaptionTiming.Project(working).Where(c => search.Text.Length == 0 || c.Cue.Text.Contains(search.Text, StringComparison.OrdinalIgnoreCase)).OrderBy(c => c.Start).Select(c => new CaptionSearchRow { Id = c.Cue.Id, At = c.Start, End = c.End, Text = c.Cue.Text, Speaker = c.Cue.Speaker }).ToArray();
		grid.ItemsSource = shown;
		Message.Text = $"找到{shown.Length}句字幕。";
	}
}
/// <summary>
/// Turns a zero-based int index into a two-digit ordinal, so 0 gives "01" and 9 gives "10"; a
/// non-int gives an empty string, and converting back always throws.
/// </summary>
internal sealed class CategoryOrdinalConverter : IValueConverter
{
	public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => value is int index ? (index + 1).ToString("00", culture) : "";
	public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException("分类顺序由上移和下移操作调整。");
}
