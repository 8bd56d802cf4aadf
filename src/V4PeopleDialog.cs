/*
 * Builds a modal WPF window that lists the session's people report as paged candidate cards and
 * lets the user pick one, merge two candidates, and, for version 2 reports, confirm each person's
 * appearance ranges. The constructor builds the whole layout once; after that, RenderPage rebuilds
 * the cards and calls UpdateSelection, which restyles them and, for version 2, calls
 * RenderCloudReview to rebuild the range rows. Merges go straight through V4People.Merge on the
 * live session. Range confirmations are saved first on a JSON copy of the session, and the live
 * session changes only after that save is known to hold. The rangeSaving flag is shared by every
 * handler and disables navigation, selection, merging and closing while a save is pending.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

internal sealed class V4PeopleDialog : Window
{
    /// <summary>
    /// The 3 by 2 card grid holds six cards, which matches PageSize; version 2 switches the grid to
    /// two columns, so 2 by 2 matches CloudPageSize.
    /// </summary>
    private const int PageSize = 6;
    private const int CloudPageSize = 4;
    /// <summary>
    /// Number of range rows shown at once in the review panel.
    /// </summary>
    private const int RangePageSize = 2;
    private readonly V4Session session;
    private readonly V4PeopleReport report;
    private readonly UniformGrid cards = new() { Columns = 3, Rows = 2, Margin = new Thickness(0, 10, -10, 0) };
    private readonly Dictionary<string, Button> visibleCards = new(StringComparer.Ordinal);
    private readonly TextBlock pageLabel = Copy("", 12, "#7984A1");
    private readonly TextBlock selectedLabel = Copy("先点选一个人物候选。", 12, "#6E7A98");
    private readonly TextBlock notice = Copy("", 11, "#7D88A3");
    private readonly ComboBox mergeFirst = new() { MinHeight = 36 };
    private readonly ComboBox mergeSecond = new() { MinHeight = 36 };
    private readonly Border mergePanel;
    private readonly Button previous;
    private readonly Button next;
    private readonly Button choose;
    private readonly Button mergeConfirm;
    private readonly StackPanel rangeRows = new();
    private readonly TextBlock cloudDescription = Copy("点选左侧人物，核对其出场片段。", 12, "#61708E");
    private readonly TextBlock cloudUncertainty = Copy("", 11, "#946B62");
    private readonly Image rangePreview = new() { Height = 88, Stretch = Stretch.Uniform, Margin = new Thickness(0, 6, 0, 6) };
    /// <summary>
    /// These stay null until BuildCloudReview runs. That only happens for version 2, which is also
    /// the only case in which RenderCloudReview reads them.
    /// </summary>
    private Button rangePrevious = null!;
    private Button rangeNext = null!;
    private readonly TextBlock rangeLabel = Copy("", 11, "#7D88A3");
    private int page;
    private int rangePage;
    /// <summary>
    /// True only while ConfirmRangeAsync awaits its save. Every handler checks this flag and
    /// UpdateSelection disables controls from it, so no second edit or close can interleave with
    /// the save.
    /// </summary>
    private bool rangeSaving;

    /// <summary>
    /// An empty string means no candidate is selected; choose stays disabled until the value
    /// matches a person in the report.
    /// </summary>
    internal string SelectedPersonId { get; private set; }
    /// <summary>
    /// Set by a merge or by a saved range confirmation, so a caller can tell the session changed
    /// even if the dialog was cancelled.
    /// </summary>
    internal bool HasChanges { get; private set; }
    private int CardsPerPage => report.Version == 2 ? CloudPageSize : PageSize;
    /// <summary>
    /// This is ceiling division with a floor of one page. For example, 7 people in a version 2
    /// report give (7 + 3) / 4 = 2 pages, and 0 people still give 1 page so that page stays at 0.
    /// </summary>
    internal int PageCount => Math.Max(1, (report.People.Count + CardsPerPage - 1) / CardsPerPage);
    internal int PageIndex => page;
    /// <summary>
    /// Uses the same Skip/Take window as RenderPage, so it lists exactly the ids of the cards on
    /// the current page.
    /// </summary>
    internal IReadOnlyList<string> VisiblePersonIds => report.People.Skip(page * CardsPerPage).Take(CardsPerPage).Select(person => person.Id).ToArray();

    internal V4PeopleDialog(V4Session session)
    {
        this.session = session;
        // The dialog cannot open without a people report; the IOException carries the text shown
        // to the user.
        report = session.People ?? throw new IOException("请先识别视频中的人物，再选择候选。");
        report.Validate(V4People.Folder(session), session.OriginalHash);
        // A previously chosen person is kept only if it still exists in the report, for example
        // after an earlier merge removed it.
        SelectedPersonId = report.People.Any(person => person.Id == session.SelectedPersonId) ? session.SelectedPersonId : "";
        Title = "选择要替换的人物";
        Width = report.Version == 2 ? 1200 : 1080;
        Height = report.Version == 2 ? 800 : 740;
        MinWidth = report.Version == 2 ? 1120 : 920;
        MinHeight = report.Version == 2 ? 740 : 640;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        FontSize = 13;
        Background = Paint("#F0F3FB");
        Foreground = Paint("#303D5A");
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        UseLayoutRounding = true;
        Icon = new BitmapImage(Brand.IconUri);
        Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("EditorTheme.xaml", UriKind.Relative) });

        var root = new DockPanel { Margin = new Thickness(26) };
        var header = new StackPanel();
        var title = new StackPanel { Orientation = Orientation.Horizontal };
        title.Children.Add(new Image { Source = ProductVisuals.Icon("character"), Width = 38, Height = 38, Margin = new Thickness(0, 0, 12, 0) });
        title.Children.Add(Copy("选择要替换的人物", 24, "#2D3A58", true));
        header.Children.Add(title);
        header.Children.Add(Copy("识别结果是人物候选，并不保证精确人数。同一人可能被分成多个候选，请先核对头像与出现时间。", 12, "#7A86A3"));
        header.Children.Add(Copy(report.Version == 2 ? "云端分析不等于精确追踪。侧脸、背影、遮挡可能遗漏；逐段核对后再勾选，只处理已确认片段。" : "锁定所选人物后，可选择只换面容或整体形象。身份不确定会停止；遮挡或侧脸可能漏检，完成后请核对。", 11, "#929CB2"));
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);

        var bottom = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        var nav = new DockPanel();
        var navControls = new StackPanel { Orientation = Orientation.Horizontal };
        // Out-of-range page numbers are safe here because ShowPage clamps them.
        previous = Command("上一页", () => ShowPage(page - 1));
        next = Command("下一页", () => ShowPage(page + 1));
        navControls.Children.Add(previous); navControls.Children.Add(pageLabel); navControls.Children.Add(next);
        DockPanel.SetDock(navControls, Dock.Right); nav.Children.Add(navControls);
        var merge = Command("合并同一人物", ToggleMergePanel);
        // A merge needs at least two candidates.
        merge.IsEnabled = report.People.Count > 1;
        nav.Children.Add(merge);
        bottom.Children.Add(nav);
        var mergeBody = new StackPanel();
        mergeBody.Children.Add(Copy("确认是同一人时，可保留前者编号并合并后者。合并会保留，即使稍后取消本次人物选择。", 11, "#7B87A4"));
        var mergeGrid = new Grid();
        mergeGrid.ColumnDefinitions.Add(new ColumnDefinition());
        mergeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
        mergeGrid.ColumnDefinitions.Add(new ColumnDefinition());
        mergeGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
        AutomationProperties.SetName(mergeFirst, "合并后保留的人物");
        AutomationProperties.SetName(mergeSecond, "需要合并的人物");
        mergeGrid.Children.Add(mergeFirst);
        Grid.SetColumn(mergeSecond, 2); mergeGrid.Children.Add(mergeSecond);
        // The IOExceptions thrown here are caught by the Command wrapper and their reason is shown
        // in notice.
        mergeConfirm = Command("确认合并", () =>
        {
            var first = mergeFirst.SelectedItem as PersonChoice;
            var second = mergeSecond.SelectedItem as PersonChoice;
            if (first is null || second is null) throw new IOException("请选择两个需要合并的不同人物。");
            if (first.Id == second.Id) throw new IOException("请选择两个不同的人物候选。");
            MergeCandidates(first.Id, second.Id);
        });
        Grid.SetColumn(mergeConfirm, 3); mergeGrid.Children.Add(mergeConfirm);
        mergeBody.Children.Add(mergeGrid);
        mergePanel = new Border { Background = Paint("#E9EDFB"), BorderBrush = Paint("#D5DCF4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Margin = new Thickness(0, 4, 0, 6), Visibility = Visibility.Collapsed, Child = mergeBody };
        bottom.Children.Add(mergePanel);
        bottom.Children.Add(notice);
        var footer = new DockPanel { Margin = new Thickness(0, 7, 0, 0) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        var cancelLabel = report.Version == 2 ? "关闭并保留核对" : "暂不选择";
        // IsCancel lets Esc close the dialog without setting DialogResult to true. The Closing
        // handler below still blocks this while a save is pending.
        var cancelButton = new Button { Content = cancelLabel, IsCancel = true, MinHeight = 42, Padding = new Thickness(20, 9, 20, 9), Margin = new Thickness(0, 0, 10, 0) };
        AutomationProperties.SetName(cancelButton, cancelLabel);
        actions.Children.Add(cancelButton);
        // The selection is checked again at click time so that a stale id can never be returned
        // with DialogResult true.
        choose = Command("选择这个人物", () => { if (!report.People.Any(person => person.Id == SelectedPersonId)) throw new IOException("请先点选人物候选。"); DialogResult = true; }, true);
        choose.MinHeight = 42; choose.MinWidth = 160;
        actions.Children.Add(choose);
        DockPanel.SetDock(actions, Dock.Right);
        footer.Children.Add(actions);
        footer.Children.Add(selectedLabel);
        bottom.Children.Add(footer);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);
        // Version 2 places the range review panel in a fixed 340-wide column to the right of the
        // cards; other versions show only the card grid.
        if (report.Version == 2)
        {
            cards.Columns = 2;
            var workspace = new Grid();
            workspace.ColumnDefinitions.Add(new ColumnDefinition());
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
            workspace.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
            workspace.Children.Add(cards);
            // This must run before RenderPage, because it creates rangePrevious and rangeNext,
            // which RenderCloudReview dereferences.
            var review = BuildCloudReview();
            Grid.SetColumn(review, 2);
            workspace.Children.Add(review);
            root.Children.Add(workspace);
        }
        else root.Children.Add(cards);
        Content = root;
        // Fills both merge lists before the first render. RenderPage then applies the saving-aware
        // enabled states on top of them.
        RefreshMergeChoices();
        RenderPage();
        SourceInitialized += (_, _) => EditorWindowChrome.Apply(this);
        // Refuses to close while ConfirmRangeAsync is saving, so the dialog never returns before
        // the live session has been updated.
        Closing += (_, args) => { if (rangeSaving) { args.Cancel = true; notice.Text = "正在保存片段核对，请稍候。"; } };
    }

    internal void ShowPage(int index)
    {
        // Clamping keeps the requested index between 0 and PageCount - 1, so the previous and next
        // buttons can pass page ± 1 without any bounds check.
        if (rangeSaving) return; page = Math.Clamp(index, 0, PageCount - 1); RenderPage();
    }

    private void ToggleMergePanel()
    {
        // For version 2, the review is rebuilt because RenderCloudReview collapses the description
        // and preview while the merge panel is open.
        mergePanel.Visibility = mergePanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        if (report.Version == 2)
        {
            var selectedForReview = report.People.FirstOrDefault(person => person.Id == SelectedPersonId);
            RenderCloudReview(selectedForReview);
        }
    }

    internal void SelectCandidate(string id)
    {
        if (rangeSaving) return;
        // Ids come from cards that may have been rendered before a merge, so the id is checked
        // against the current report.
        if (!report.People.Any(person => person.Id == id)) throw new IOException("这个人物候选已经变化，请重新选择。");
        SelectedPersonId = id;
        // Each person starts their range review at the first page.
        rangePage = 0;
        UpdateSelection();
    }
    internal void MergeCandidates(string first, string second)
    {
        if (rangeSaving) throw new IOException("正在保存片段核对，请稍候。");
        if (first == second) throw new IOException("请选择两个不同的人物候选。");
        if (!report.People.Any(person => person.Id == first) || !report.People.Any(person => person.Id == second))
            throw new IOException("人物候选已经变化，请重新选择。");
        V4People.Merge(session, first, second);
        // The second candidate is folded into the first, so a selection of the second moves to the
        // first.
        if (SelectedPersonId == second) SelectedPersonId = first;
        HasChanges = true;
        // A merge can reduce PageCount. For example, 5 people in a version 2 report on page 1
        // become 4 people, so PageCount drops to 1 and page moves back to 0.
        page = Math.Min(page, PageCount - 1);
        RefreshMergeChoices();
        RenderPage();
        notice.Text = "已合并人物。此项修改会保留；确认选择后，回到工作区继续设置。";
    }

    private void RenderPage()
    {
        // visibleCards is cleared together with the grid, so UpdateSelection only styles cards
        // that are actually on screen.
        cards.Children.Clear(); visibleCards.Clear();
        foreach (var person in report.People.Skip(page * CardsPerPage).Take(CardsPerPage))
        {
            var body = new Grid();
            body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(86) });
            body.ColumnDefinitions.Add(new ColumnDefinition());
            var image = new Image { Width = 74, Height = 82, Stretch = Stretch.UniformToFill };
            // If a thumbnail cannot be loaded, the generic character icon is shown instead of
            // failing the whole page.
            try { image.Source = CreatorControls.Picture(person.Thumbnail); }
            catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException) { image.Source = ProductVisuals.Icon("character"); }
            body.Children.Add(new Border { Child = image, CornerRadius = new CornerRadius(10), Background = Paint("#E4E9F8"), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(7, 0, 0, 0) };
            var name = Copy(person.Name, 16, "#354260", true);
            name.TextWrapping = TextWrapping.NoWrap;
            name.TextTrimming = TextTrimming.CharacterEllipsis;
            name.ToolTip = person.Name;
            text.Children.Add(name);
            // IndexOf gives the position across the whole report, so numbering continues across
            // pages. With 4 cards per page, the second card on page 1 shows 06.
            text.Children.Add(Copy($"候选 {report.People.IndexOf(person) + 1:00}", 10, "#8C97AE"));
            text.Children.Add(Copy($"{person.FirstAt:0.#}–{person.LastAt:0.#} 秒", 11, "#74819F"));
            text.Children.Add(Copy(report.Version == 2 ? $"已确认 {person.Ranges.Count(range => range.Confirmed)}/{person.Ranges.Count} 段" : $"采样出现 {person.SampleCount} 次", 11, "#74819F"));
            Grid.SetColumn(text, 1); body.Children.Add(text);
            // Copied into a local so that each card's click handler keeps its own id.
            var id = person.Id;
            var card = Command(person.Name, () => SelectCandidate(id));
            card.Content = body; card.Tag = id; card.Margin = new Thickness(0, 0, 10, 10); card.Padding = new Thickness(12);
            card.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            card.VerticalContentAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(card, "选择人物候选 " + person.Id);
            visibleCards.Add(id, card);
            cards.Children.Add(card);
        }
        // With no people, the loop adds nothing and this message fills the grid instead.
        if (report.People.Count == 0) cards.Children.Add(Copy(report.Version == 2 ? "没有发现可用的人物候选。\n请准备更清晰的短片，或跳过换人保留原画面。" : "没有发现可用的人物候选。\n可返回工作区手工框选，或准备更清晰的单人视频。", 15, "#8995AD"));
        pageLabel.Text = $"  {page + 1} / {PageCount} 页 · {report.People.Count} 位候选  ";
        // UpdateSelection, called next, sets these buttons again and also takes rangeSaving into
        // account.
        previous.IsEnabled = page > 0; next.IsEnabled = page + 1 < PageCount;
        UpdateSelection();
    }
    private void UpdateSelection()
    {
        foreach (var pair in visibleCards)
        {
            var selected = pair.Key == SelectedPersonId;
            // Cards are disabled while a save is pending, which also blocks SelectCandidate from
            // the UI.
            pair.Value.IsEnabled = !rangeSaving;
            pair.Value.Background = Paint(selected ? "#E3E8FC" : "#FFFFFF");
            pair.Value.BorderBrush = Paint(selected ? "#7886D4" : "#DDE3F2");
            pair.Value.BorderThickness = new Thickness(selected ? 2 : 1);
        }
        var person = report.People.FirstOrDefault(person => person.Id == SelectedPersonId);
        previous.IsEnabled = !rangeSaving && page > 0;
        next.IsEnabled = !rangeSaving && page + 1 < PageCount;
        mergeFirst.IsEnabled = mergeSecond.IsEnabled = !rangeSaving;
        mergeConfirm.IsEnabled = !rangeSaving && report.People.Count > 1;
        selectedLabel.Text = person is null ? "先点选一个人物候选。" : "已选：" + person.Name;
        choose.IsEnabled = person is not null && !rangeSaving;
        // The range panel follows the current selection and is cleared when nothing is selected.
        if (report.Version == 2) RenderCloudReview(person);
    }

    private Border BuildCloudReview()
    {
        var outer = new DockPanel();
        var info = new StackPanel();
        info.Children.Add(Copy("核对出场片段", 17, "#364363", true));
        cloudDescription.MaxHeight = 44;
        cloudDescription.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(cloudDescription);
        cloudUncertainty.MaxHeight = 32;
        cloudUncertainty.TextTrimming = TextTrimming.CharacterEllipsis;
        info.Children.Add(cloudUncertainty);
        info.Children.Add(rangePreview);
        info.Children.Add(Copy("查看原画面，确认目标人物在场后勾选。", 11, "#6E7B9B"));
        DockPanel.SetDock(info, Dock.Top);
        outer.Children.Add(info);
        var pager = new StackPanel();
        var pagerRow = new DockPanel();
        // The new rangePage value is not checked here because RenderCloudReview clamps it, and
        // both buttons are disabled at the ends.
        rangePrevious = Command("‹", () => { rangePage--; RenderCloudReview(report.People.FirstOrDefault(person => person.Id == SelectedPersonId)); });
        rangePrevious.ToolTip = "上一页出场片段";
        rangeNext = Command("›", () => { rangePage++; RenderCloudReview(report.People.FirstOrDefault(person => person.Id == SelectedPersonId)); });
        rangeNext.ToolTip = "下一页出场片段";
        AutomationProperties.SetName(rangePrevious, "上一页出场片段");
        AutomationProperties.SetName(rangeNext, "下一页出场片段");
        DockPanel.SetDock(rangeNext, Dock.Right);
        pagerRow.Children.Add(rangeNext);
        DockPanel.SetDock(rangePrevious, Dock.Left);
        pagerRow.Children.Add(rangePrevious);
        pagerRow.Children.Add(rangeLabel);
        pager.Children.Add(pagerRow);
        pager.Children.Add(Copy("未勾选或无法确认的片段保留原画面。勾选只保存设置，不会提交生成。", 11, "#7D88A3"));
        DockPanel.SetDock(pager, Dock.Bottom);
        outer.Children.Add(pager);
        // Added last, so the DockPanel gives the range rows the space left between info and pager.
        outer.Children.Add(rangeRows);
        return new Border { Child = outer, Padding = new Thickness(14), Background = Paint("#F5F7FD"), BorderBrush = Paint("#DAE1F4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(14), Margin = new Thickness(0, 10, 0, 10) };
    }

    private void RenderCloudReview(V4Person? person)
    {
        rangeRows.Children.Clear();
        rangePreview.Source = null;
        // Falls back to the person's name when the description is blank.
        cloudDescription.Text = person is null ? "点选左侧人物，核对其出场片段。" : string.IsNullOrWhiteSpace(person.Description) ? person.Name : person.Description;
        cloudDescription.ToolTip = cloudDescription.Text;
        var showingMerge = mergePanel.Visibility == Visibility.Visible;
        // While merging, the description and preview are hidden to leave room for the merge panel.
        cloudDescription.Visibility = rangePreview.Visibility = showingMerge ? Visibility.Collapsed : Visibility.Visible;
        cloudUncertainty.Text = person?.Uncertainty ?? "";
        cloudUncertainty.ToolTip = cloudUncertainty.Text;
        cloudUncertainty.Visibility = showingMerge || string.IsNullOrWhiteSpace(cloudUncertainty.Text) ? Visibility.Collapsed : Visibility.Visible;
        // This is ceiling division by RangePageSize with a floor of 1. For example, 5 ranges give
        // (5 + 1) / 2 = 3 pages, and no person or no ranges give 1 page.
        var totalPages = Math.Max(1, ((person?.Ranges.Count ?? 0) + RangePageSize - 1) / RangePageSize);
        // rangePage may be out of bounds after paging or after a change to a person with fewer
        // ranges, so it is pulled back into range here.
        rangePage = Math.Clamp(rangePage, 0, totalPages - 1);
        rangePrevious.IsEnabled = !rangeSaving && rangePage > 0;
        rangeNext.IsEnabled = !rangeSaving && rangePage + 1 < totalPages;
        rangeLabel.Text = $"  {rangePage + 1} / {totalPages} 页";
        if (person is null) return;
        // Previews the first range on the page. With zero ranges, Math.Min(0, -1) gives -1 and
        // ShowRangeEvidence returns without showing anything.
        ShowRangeEvidence(person, Math.Min(rangePage * RangePageSize, person.Ranges.Count - 1));
        for (var offset = 0; offset < RangePageSize && rangePage * RangePageSize + offset < person.Ranges.Count; offset++)
        {
            // Declared inside the loop so that each row's play and check handlers capture their
            // own index.
            var index = rangePage * RangePageSize + offset;
            var rangeItem = person.Ranges[index];
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var replay = Command("播放", () => { ShowRangeEvidence(person, index); PlayRange(person, index); });
            replay.FontSize = 11; replay.Padding = new Thickness(9, 4, 9, 4); replay.MinHeight = 30; replay.Margin = new Thickness(5, 0, 0, 0);
            replay.IsEnabled = !rangeSaving;
            AutomationProperties.SetName(replay, $"播放人物 {person.Id} 片段 {index + 1}");
            DockPanel.SetDock(replay, Dock.Right); row.Children.Add(replay);
            var check = new CheckBox { IsChecked = rangeItem.Confirmed, IsEnabled = !rangeSaving, Content = new TextBlock { Text = $"{rangeItem.Start:0.#}–{rangeItem.End:0.#} 秒 · {ViewLabel(rangeItem.View)}", TextWrapping = TextWrapping.Wrap, FontSize = 12 }, VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "请核对整个区间，确认目标人物在场再勾选。", Margin = new Thickness(0, 3, 0, 3) };
            AutomationProperties.SetName(check, $"确认人物 {person.Id} 片段 {index + 1}");
            // Failures are reported in notice. Because the live session only changes after a
            // successful save, the RenderPage in ConfirmRangeAsync's finally redraws this checkbox
            // from the unchanged stored value.
            check.Click += async (_, _) =>
            {
                try { await ConfirmRangeAsync(person.Id, index, check.IsChecked == true); }
                catch (Exception ex) { notice.Text = "核对未保存，原确认和已完成结果保留：" + StudioUserText.Reason(ex); }
            };
            row.Children.Add(check); rangeRows.Children.Add(row);
        }
    }

    private void ShowRangeEvidence(V4Person person, int index)
    {
        if (index < 0 || index >= person.Ranges.Count) return;
        var selected = person.Ranges[index];
        var middle = (selected.Start + selected.End) / 2;
        // Picks the sampled appearance closest to the range midpoint. For example, a range of
        // 10–14 has a midpoint of 12; with samples at 11.5 and 13, the sample at 11.5 wins (0.5
        // against 1).
        var frame = person.Appearances.OrderBy(item => Math.Abs(item.At - middle)).First();
        try { rangePreview.Source = CreatorControls.Picture(frame.Frame); }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException) { rangePreview.Source = null; notice.Text = "预览画面无法读取，请恢复原任务文件后核对。"; }
        // The tooltip gives the exact sample time, since the still frame is only one moment of the
        // range.
        rangePreview.ToolTip = $"原片采样 {frame.At:0.##} 秒；单张画面不能代表整个区间，请点击片段右侧“播放”核对。";
    }

    private void PlayRange(V4Person person, int index)
    {
        if (rangeSaving || index < 0 || index >= person.Ranges.Count) return;
        var range = person.Ranges[index];
        // Single throws unless the original project has exactly one video clip; the Command
        // wrapper turns that into a notice.
        var original = session.Original.Project.Clips.Single(clip => clip.Info.Kind == MediaKind.Video);
        if (!File.Exists(original.Source)) throw new IOException("原片无法读取，请恢复原视频后核对。");
        var dialog = new Window { Title = $"核对 {person.Name} · {range.Start:0.#}–{range.End:0.#} 秒", Owner = this, Width = 820, Height = 580, MinWidth = 640, MinHeight = 440, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false, Background = Paint("#F0F3FB"), FontFamily = FontFamily };
        // Manual behaviour is needed so that code can call Play, Pause and Position; otherwise the
        // element would start and stop on its own.
        var player = new MediaElement { LoadedBehavior = MediaState.Manual, UnloadedBehavior = MediaState.Manual, Stretch = Stretch.Uniform };
        var message = Copy("请确认目标人物在整个片段中出现；身份不确定时不要勾选。", 12, "#677593");
        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(message, Dock.Top); layout.Children.Add(message);
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        var time = Copy("准备播放原视频", 12, "#65728F");
        // MediaElement raises no event at an arbitrary position, so a 100 ms timer polls Position
        // to stop at range.End and to update the time label.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        var replay = Command("重播此片段", () => { player.Position = TimeSpan.FromSeconds(range.Start); player.Play(); timer.Start(); });
        // Stays disabled until MediaOpened confirms that the file can be played.
        replay.IsEnabled = false;
        DockPanel.SetDock(replay, Dock.Right); footer.Children.Add(replay);
        footer.Children.Add(time);
        DockPanel.SetDock(footer, Dock.Bottom); layout.Children.Add(footer);
        layout.Children.Add(new Border { Background = System.Windows.Media.Brushes.Black, Child = player, CornerRadius = new CornerRadius(8), ClipToBounds = true });
        dialog.Content = layout;
        void ShowEnd()
        {
            // Parking at range.End keeps the last frame of the range on screen.
            timer.Stop(); player.Pause(); player.Position = TimeSpan.FromSeconds(range.End);
            time.Text = $"{range.End:0.0} / {range.End:0.0} 秒 · 已播放完本片段";
        }
        timer.Tick += (_, _) => { if (player.Position.TotalSeconds >= range.End) ShowEnd(); else time.Text = $"{player.Position.TotalSeconds:0.0} / {range.End:0.0} 秒 · 原片预览"; };
        // Seeks to the start of the range only after opening, because Position has no effect
        // before the media has loaded.
        player.MediaOpened += (_, _) => { player.Position = TimeSpan.FromSeconds(range.Start); player.Play(); replay.IsEnabled = true; timer.Start(); };
        player.MediaEnded += (_, _) => ShowEnd();
        player.MediaFailed += (_, _) => { timer.Stop(); message.Text = "系统播放器无法打开这段视频。请使用已安装播放器核对原片后再确认，当前未修改处理范围。"; replay.IsEnabled = false; };
        dialog.Loaded += (_, _) =>
        {
            // GetFullPath turns a relative source path into an absolute file Uri. Play in Manual
            // mode starts opening the media, which leads to MediaOpened.
            player.Source = new Uri(Path.GetFullPath(original.Source));
            player.Play();
        };
        // Stops the timer and releases the media file when the window closes.
        dialog.Closed += (_, _) => { timer.Stop(); player.Stop(); player.Close(); player.Source = null; };
        // Blocks until the preview closes, so only one preview is open at a time.
        dialog.ShowDialog();
    }

    internal async Task ConfirmRangeAsync(string personId, int rangeIndex, bool confirmed)
    {
        if (rangeSaving) throw new IOException("正在保存片段核对，请稍候。");
        // The JSON round trip gives an independent copy of the session, so the edit can be saved
        // without touching the live session.
        var candidate = JsonSerializer.Deserialize<V4Session>(JsonSerializer.Serialize(session, JsonStore.Options), JsonStore.Options) ?? throw new IOException("任务快照无法创建，原核对保持不变。");
        var serializedCandidate = JsonSerializer.Serialize(candidate, JsonStore.Options);
        V4People.SetRangeConfirmed(candidate, personId, rangeIndex, confirmed, true);
        // If the edit leaves the serialized copy unchanged, for example by re-checking a range
        // that was already confirmed, nothing is saved and rangeSaving is never raised.
        if (JsonSerializer.Serialize(candidate, JsonStore.Options) == serializedCandidate) return;
        rangeSaving = true;
        notice.Text = "正在保存片段核对，请稍候。";
        // UpdateSelection now disables the cards, pagers, merge controls and checkboxes until the
        // finally block runs.
        UpdateSelection();
        try
        {
            var recentSaved = true;
            try { await candidate.SaveAsync(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // The saved file is the source of truth: only continue when it already holds the candidate.
                var persisted = await V4Session.LoadAsync(candidate.FileName);
                // Any other difference rethrows the original exception, so the live session is
                // left as it was.
                if (JsonSerializer.Serialize(persisted, JsonStore.Options) != JsonSerializer.Serialize(candidate, JsonStore.Options)) throw;
                // The file holds the edit, but the second notice text is shown instead of the
                // normal one.
                recentSaved = false;
            }
            // The live session is changed only after the saved file is known to hold the
            // candidate.
            V4People.SetRangeConfirmed(session, personId, rangeIndex, confirmed, false);
            // Copies the candidate's timestamp so that the in-memory session matches what was
            // saved.
            session.UpdatedAt = candidate.UpdatedAt;
            HasChanges = true;
            notice.Text = recentSaved ? "片段核对已保存；本次只更新设置，没有提交生成。" : "片段核对已保存；最近任务索引未更新，请保留当前任务文件。";
        }
        finally { rangeSaving = false; RenderPage(); }
    }

    /// <summary>
    /// View values that are not in the list are shown as they are.
    /// </summary>
    private static string ViewLabel(string view) => view switch { "front" => "正面", "side" => "侧面", "back" => "背面", "occluded" => "遮挡", "unknown" => "视角待核对", _ => view };

    /// <summary>
    /// ComboBox shows items through ToString, so the label is displayed while Id is what
    /// MergeCandidates receives.
    /// </summary>
    private sealed record PersonChoice(string Id, string Label) { public override string ToString() => Label; }
    private void RefreshMergeChoices()
    {
        // Labels number candidates by their position in the report, matching the numbers shown on
        // the cards.
        PersonChoice[] choices = [.. report.People.Select((person, index) => new PersonChoice(person.Id, $"候选 {index + 1:00} · {person.Name}"))];
        mergeFirst.ItemsSource = choices;
        mergeSecond.ItemsSource = choices;
        // The first and second candidates are preselected so a merge can be confirmed straight
        // away; with fewer than two, the missing side stays unselected.
        mergeFirst.SelectedIndex = choices.Length == 0 ? -1 : 0;
        mergeSecond.SelectedIndex = choices.Length <= 1 ? -1 : 1;
        mergeConfirm.IsEnabled = choices.Length > 1;
    }
    /// <summary>
    /// Every command catches any exception from its action and shows the reason in notice. This is
    /// why the methods above report user errors by throwing IOException with display text.
    /// </summary>
    private Button Command(string title, Action action, bool primary = false)
    {
        var button = new Button { Content = title, MinHeight = 36, Padding = new Thickness(14, 7, 14, 7), Margin = new Thickness(0, 3, 8, 3) };
        button.Background = Paint(primary ? "#626DC5" : "#F8F9FD");
        button.Foreground = Paint(primary ? "#FFFFFF" : "#5D6989");
        button.BorderBrush = Paint("#D7DFF1");
        button.BorderThickness = new Thickness(1);
        System.Windows.Automation.AutomationProperties.SetName(button, title);
        button.Click += (_, _) => { try { action(); } catch (Exception ex) { notice.Text = StudioUserText.Reason(ex); } };
        return button;
    }
    private static System.Windows.Media.SolidColorBrush Paint(string value) => ProductVisuals.Brush(value);
    /// <summary>
    /// Line height scales with font size, so wrapped text keeps the same relative spacing at every
    /// size.
    /// </summary>
    private static TextBlock Copy(string text, double size = 13, string color = "#45516D", bool bold = false) => new()
    {
        Text = text, FontSize = size, Foreground = Paint(color), FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 3), LineHeight = size * 1.45
    };
}
