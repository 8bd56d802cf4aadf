/*
 * Lists every clip on every track as a checkable row, seeded from saved options or the caller's
 * selection. Apply then runs one group, ungroup, copy, delete or move operation on a clone of the
 * project. It reconciles captions between the old and new projects, validates the clone and
 * returns it as the dialog's Result, keeping the aspect ratio, cursor and library of the open
 * document.
 */
using System.IO;
using System.Windows.Controls;

namespace VideoWorkbench;

/// <summary>时间轴片段表格中的一行。</summary>
internal sealed class GroupClipRow
{
    public bool Selected { get; set; }

    public Guid Id { get; set; }

    public double At { get; set; }

    public double Seconds { get; set; }

    public string Track { get; set; } = "";

    public string Name { get; set; } = "";

    public string Group { get; set; } = "";
}

/// <summary>批量框选结果的审阅、转移与字幕联动。</summary>
internal sealed class GroupToolsDialog : UtilityDialog
{
    private readonly DataGrid grid = StudioDialog.Table(330);
    private readonly TextBox move = new() { Text = "0" };
    private readonly GroupClipRow[] rows;

    internal GroupToolsDialog(CompositionDocument document, ISet<Guid> selected, string? folder = null)
        : base("片段多选与分组", "在时间轴按住Ctrl点击可多选，按住Shift拖动空白处可框选。将画面与声音编组后，拖动、复制或删除会一起处理，对应字幕也会跟随。此处也可勾选片段并编组，应用后可在主时间轴撤销。", "groups", document, folder)
    {
        var saved = LoadOptions(() => new GroupToolsOptions { Clips = [.. selected] });
        rows = Document.Project.Tracks.SelectMany(t => t.Clips.Select(c => new GroupClipRow
        {
            Id = c.Id, Selected = saved.Clips.Contains(c.Id),
            Track = t.Name, Name = Path.GetFileName(c.Source),
            At = c.At, Seconds = c.Duration,
            Group = c.GroupId == Guid.Empty ? "未编组" : "已编组"
        })).ToArray();
        move.Text = saved.Delta.ToString();
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "选择", Binding = new System.Windows.Data.Binding(nameof(GroupClipRow.Selected)) });
        StudioDialog.Column(grid, "轨道", nameof(GroupClipRow.Track), true, 1);
        StudioDialog.Column(grid, "素材", nameof(GroupClipRow.Name), true, 3);
        StudioDialog.Column(grid, "开始秒", nameof(GroupClipRow.At), true, 1);
        StudioDialog.Column(grid, "时长秒", nameof(GroupClipRow.Seconds), true, 1);
        StudioDialog.Column(grid, "分组", nameof(GroupClipRow.Group), true, 1);
        grid.ItemsSource = rows; Body.Children.Add(grid);
        StudioDialog.Field(Body, "一起移动的秒数（负数向前）", move);
        // The button selects every row if any row is unticked, and clears them all otherwise. The
        // grid is refreshed by hand because the rows raise no change notifications.
        Command("全选 / 清空", () =>
        {
            var all = rows.Any(r => !r.Selected);
            foreach (var row in rows) row.Selected = all;
            grid.Items.Refresh();
            return Task.CompletedTask;
        }, false);
        Command("编组并应用", () => Apply("group"), true);
        Command("取消编组", () => Apply("ungroup"), false);
        Command("一起移动", () => Apply("move"), false);
        Command("复制所选", () => Apply("copy"), false);
        Command("删除所选", () => Apply("delete"), false);
    }

    Task Apply(string mode)
    {
        // Both commits are needed so that a checkbox still being edited counts as checked.
        RequireIdle(); grid.CommitEdit(); grid.CommitEdit(DataGridEditingUnit.Row, true);
        // An empty expansion is rejected before any work begins.
        var ids = SelectionGroups.Expand(Document.Project, rows.Where(r => r.Selected).Select(r => r.Id));
        if (ids.Count == 0) throw new IOException("请勾选片段。");
        // The move field is parsed for every mode, so it must hold a finite number even when only
        // grouping. Parsing uses the current culture, as ToString did when the field was filled.
        if (!double.TryParse(move.Text, out var delta) || !double.IsFinite(delta))
            throw new IOException("请填写有效的移动秒数。");
        Begin(new GroupToolsOptions { Clips = [.. ids], Mode = mode, Delta = delta }, _ =>
        {
            // All work happens on a clone, and the open document stays unchanged until Result is
            // taken.
            var project = Document.Project.Clone();
            switch (mode)
            {
                case "group": SelectionGroups.Group(project, ids, false); break;
                case "ungroup": SelectionGroups.Group(project, ids, true); break;
                case "copy": SelectionGroups.Copy(project, ids); break;
                case "delete": SelectionGroups.Delete(project, ids); break;
                case "move": SelectionGroups.Move(project, ids, delta); break;
                default: throw new IOException("请选择有效操作。");
            }
            CaptionTiming.Reconcile(Document.Project, project);
            project.Validate();
            Result = StudioStorage.Document(project, Document.AspectRatio, Document.Cursor, Document.Library);
            return Task.CompletedTask;
        });
        return Task.CompletedTask;
    }
}

/// <summary>
/// Saved state for the group dialog: the chosen clip ids, the last mode and the move offset.
/// </summary>
internal sealed class GroupToolsOptions
{
    public List<Guid> Clips { get; set; } = [];
    public string Mode { get; set; } = "group";
    public double Delta { get; set; }
}
