/*
 * A WPF panel that lists the people candidates from a session's report as clickable cards, four
 * per page in a 2×2 grid, and saves which person the user picks. SetSession loads and validates
 * the report, RenderPage rebuilds the cards and labels for the current page, and UpdateCommands
 * enables or disables the controls from the combined busy state. Recognize, review and card clicks
 * run caller-supplied async delegates through ExecuteAsync. After the delegate finishes,
 * ExecuteAsync re-applies the session only if it is still the same session object, so the report
 * is read again.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Brush = System.Windows.Media.Brush;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;
using FontFamily = System.Windows.Media.FontFamily;
using FlowDirection = System.Windows.FlowDirection;
using TextWrapping = System.Windows.TextWrapping;
using TextAlignment = System.Windows.TextAlignment;
using MessageBox = System.Windows.MessageBox;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using Orientation = System.Windows.Controls.Orientation;
using UniformGrid = System.Windows.Controls.Primitives.UniformGrid;

namespace VideoWorkbench;

internal sealed class V4PeoplePanel : System.Windows.Controls.UserControl {
    /// <summary>
    /// Matches the 2-column, 2-row grid, so a page fills the grid exactly; changing it without
    /// changing the grid would leave gaps or add extra rows.
    /// </summary>
    private const int PageSize = 4;
    private readonly Func<string, System.Threading.Tasks.Task> select;
    private readonly Func<System.Threading.Tasks.Task> scan;
    private readonly Func<System.Threading.Tasks.Task>? review;
    private readonly UniformGrid cards = new() { Columns = 2, Rows = 2, Margin = new Thickness(0, 8, 0, 0) };
    /// <summary>
    /// Holds only the buttons rendered for the current page, keyed by person id, so UpdateCommands
    /// can toggle them; Add throws if two people on one page share an id.
    /// </summary>
    private readonly Dictionary<string, Button> visibleCards = new(StringComparer.Ordinal);
    private readonly TextBlock count = Copy("识别影片中的人物候选", 12, "#7C88A4"),
        selected = Copy("先识别人物，再点击头像选择。", 12, "#6271A8"),
        notice = Copy("", 11, "#8B6470"), pageLabel = Copy("1 / 1", 11, "#7784A1");
    private readonly Border empty;
    private readonly Button recognize, emptyRecognize, previous, next, inspect;
    private V4Session? session;
    /// <summary>
    /// Can be null even when the session has a People report, because SetSession drops a report
    /// that fails validation.
    /// </summary>
    private V4PeopleReport? report;
    private int page;
    private bool externalBusy, working;

    internal int PageIndex => page;
    /// <summary>
    /// Ceiling division with a floor of one page: 9 people gives (9+3)/4 = 3 pages, and 0 people or
    /// a null report still gives 1, so the label never shows "1 / 0".
    /// </summary>
    internal int PageCount => Math.Max(1, ((report?.People.Count ?? 0) + PageSize - 1) / PageSize);
    internal string SelectedPersonId => session?.SelectedPersonId ?? "";
    /// <summary>
    /// Uses the same Skip/Take slice as RenderPage, so it lists exactly the ids of the cards on
    /// screen.
    /// </summary>
    internal IReadOnlyList<string> VisiblePersonIds => report == null ? Array.Empty<string>() :
        report.People.Skip(page * PageSize).Take(PageSize).Select(static person => person.Id).ToArray();
    /// <summary>
    /// The setter only changes the external flag; ExecuteAsync's own working flag stays in force,
    /// so callers cannot clear a running action's busy state.
    /// </summary>
    internal bool Busy { get => externalBusy || working; set { externalBusy = value; UpdateCommands(); } }

    internal V4PeoplePanel(Func<string, System.Threading.Tasks.Task> select, Func<System.Threading.Tasks.Task> scan,
        Func<System.Threading.Tasks.Task>? review = null) {
        // select and scan are required, but review may be null; in that case the inspect button is
        // collapsed and ReviewAsync does nothing.
        this.select = select ?? throw new ArgumentNullException(nameof(select));
        this.scan = scan ?? throw new ArgumentNullException(nameof(scan));
        this.review = review;
        UseLayoutRounding = true;
        FontFamily = new FontFamily("Microsoft YaHei UI");
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var headerRow = new DockPanel();
        // 顶部操作条先停靠右侧，再填充标题区；这样窄面板里不会压住标题。
        recognize = Command("识别人物", RecognizeAsync);
        recognize.Margin = new Thickness(8, 0, 0, 0);
        DockPanel.SetDock(recognize, Dock.Right);
        headerRow.Children.Add(recognize);
        var headingText = new StackPanel();
        headingText.Children.Add(Copy("选择影片人物", 17, "#344260", true));
        headingText.Children.Add(count);
        headerRow.Children.Add(headingText);
        root.Children.Add(headerRow);

        var hint = Copy("云端分析人物候选，选人后核对出场片段。", 11, "#8A94AC");
        hint.ToolTip = "侧脸、背影或遮挡可能遗漏。同一人可能被拆为多张卡片，确认后可手动合并；只处理已确认的片段。";
        hint.Margin = new Thickness(0, 6, 0, 0);
        Grid.SetRow(hint, 1);
        root.Children.Add(hint);

        var cardHost = new Grid();
        cardHost.Children.Add(cards);
        var illustration = new StackPanel { MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        illustration.Children.Add(new Image { Source = ProductVisuals.Icon("character"), Width = 48, Height = 48, Margin = new Thickness(0, 0, 0, 12) });
        var emptyTitle = Copy("先找到要替换的角色", 16, "#52618A", true);
        emptyTitle.TextAlignment = TextAlignment.Center;
        illustration.Children.Add(emptyTitle);
        var emptyHint = Copy("导入视频后，一键识别人物。候选头像会直接显示在这里，点击即可选择。", 12, "#8A95AF");
        emptyHint.TextAlignment = TextAlignment.Center;
        emptyHint.Margin = new Thickness(0, 8, 0, 12);
        illustration.Children.Add(emptyHint);
        emptyRecognize = Command("开始识别人物", RecognizeAsync, true);
        emptyRecognize.HorizontalAlignment = HorizontalAlignment.Center;
        illustration.Children.Add(emptyRecognize);
        empty = new Border { Background = Paint("#F3F5FC"), BorderBrush = Paint("#E2E7F5"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(13), Child = illustration, Margin = new Thickness(0, 10, 0, 0) };
        cardHost.Children.Add(empty);
        Grid.SetRow(cardHost, 2);
        root.Children.Add(cardHost);

        var status = new StackPanel { Margin = new Thickness(0, 8, 0, 3) };
        selected.TextWrapping = TextWrapping.NoWrap;
        selected.TextTrimming = TextTrimming.CharacterEllipsis;
        selected.ToolTip = "所选人物会保存在当前任务中，翻页不会取消选择。";
        notice.MaxHeight = 32;
        status.Children.Add(selected);
        status.Children.Add(notice);
        Grid.SetRow(status, 3);
        root.Children.Add(status);

        var nav = new DockPanel();
        var pager = new StackPanel { Orientation = Orientation.Horizontal };
        // The pager buttons wrap the synchronous ShowPage in a completed task to fit Command's
        // signature; ShowPage clamps the index, so going past either end is harmless.
        previous = Command("‹", () => { ShowPage(page - 1); return System.Threading.Tasks.Task.CompletedTask; });
        previous.Padding = new Thickness(10, 4, 10, 4);
        previous.ToolTip = "上一页人物";
        AutomationProperties.SetName(previous, "上一页人物");
        next = Command("›", () => { ShowPage(page + 1); return System.Threading.Tasks.Task.CompletedTask; });
        next.Padding = new Thickness(10, 4, 10, 4);
        next.ToolTip = "下一页人物";
        AutomationProperties.SetName(next, "下一页人物");
        pageLabel.VerticalAlignment = VerticalAlignment.Center;
        pageLabel.Margin = new Thickness(7, 0, 7, 0);
        pager.Children.Add(previous);
        pager.Children.Add(pageLabel);
        pager.Children.Add(next);
        DockPanel.SetDock(pager, Dock.Right);
        nav.Children.Add(pager);
        inspect = Command("核对片段 / 合并", ReviewAsync);
        inspect.Visibility = review == null ? Visibility.Collapsed : Visibility.Visible;
        inspect.ToolTip = "逐段确认目标人物是否在场；确认是同一人物后，再手动合并候选。";
        nav.Children.Add(inspect);
        Grid.SetRow(nav, 4);
        root.Children.Add(nav);

        Content = new Border {
            Child = root, Padding = new Thickness(14), Background = Paint("#FFFFFF"),
            BorderBrush = Paint("#DBE2F4"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16)
        };
        // Starts with no session: the empty illustration shows, the page is 0 and recognize is
        // disabled until a session arrives.
        SetSession(null);
    }

    internal void SetSession(V4Session? value) {
        // Compares ids, not references, so when ExecuteAsync re-applies the same session the
        // user's current page is kept instead of jumping back to the selection.
        bool changedSession = session?.Id != value?.Id;
        session = value; report = value?.People; notice.Text = "";
        if (report != null && value != null) {
            // Validation checks the report against the session's people folder and original hash;
            // only IO, argument and access errors are turned into a notice, and anything else
            // propagates to the caller.
            try { report.Validate(V4People.Folder(value), value.OriginalHash); }
            catch (Exception error) when (error is IOException or ArgumentException or UnauthorizedAccessException) {
                report = null; notice.Text = StudioUserText.Reason(error);
            }
        }
        if (changedSession) {
            // On a new session, opens the page that holds the selected person: a selection at
            // index 5 gives page 5/4 = 1, and a missing selection gives -1, which maps to page 0.
            int selectedIndex = report?.People.FindIndex(person => person.Id == value?.SelectedPersonId) ?? -1;
            page = selectedIndex < 0 ? 0 : selectedIndex / PageSize;
        }
        // Keeps the page in range when the report shrinks; for example, page 2 with 5 people
        // clamps to 1, because PageCount is 2.
        page = Math.Clamp(page, 0, PageCount - 1);
        RenderPage();
    }

    internal void ShowPage(int index) {
        // Page changes are ignored while busy, which keeps the cards steady while an action runs.
        if (Busy) return;
        page = Math.Clamp(index, 0, PageCount - 1);
        notice.Text = "";
        RenderPage();
    }

    internal System.Threading.Tasks.Task RecognizeAsync() => ExecuteAsync(scan);

    internal System.Threading.Tasks.Task ReviewAsync() => review == null
        ? System.Threading.Tasks.Task.CompletedTask : ExecuteAsync(review);

    internal async System.Threading.Tasks.Task SelectCandidateAsync(string id) {
        // Rejects ids that are not in the current report before running select; the IOException
        // reaches the card's click handler, which shows it as a notice.
        if (report == null || report.People.All(person => person.Id != id))
            throw new IOException("这个人物候选不在当前任务中，请重新核对。");
        await ExecuteAsync(() => select(id));
    }

    private async System.Threading.Tasks.Task ExecuteAsync(Func<System.Threading.Tasks.Task> action) {
        // A second request while one is running is silently dropped instead of queued.
        if (Busy) return;
        // Assumes a session is set; the controls that reach here are enabled only once a session
        // or report exists.
        var owner = session!; // 会话切换或后台任务返回后，旧引用不得刷新当前界面。
        working = true; notice.Text = "";
        UpdateCommands();
        try {
            await action();
            // The action is expected to have updated the session, so re-applying it re-validates
            // and redraws; this is skipped if the user has switched sessions meanwhile.
            if (ReferenceEquals(session, owner)) SetSession(owner);
        } catch (OperationCanceledException) {
            // Cancellation gets its own message because the earlier candidates and selection stay
            // in place.
            if (ReferenceEquals(session, owner)) notice.Text = "已暂停，已有的人物候选与选择保留。";
        } catch (Exception error) {
            if (ReferenceEquals(session, owner)) notice.Text = StudioUserText.Reason(error);
        } finally { working = false; UpdateCommands(); }
    }

    private void RenderPage() {
        cards.Children.Clear();
        visibleCards.Clear();
        // A null report yields no cards, and RenderPage then falls through to the empty-state
        // labels.
        foreach (var person in report?.People.Skip(page * PageSize).Take(PageSize) ?? Array.Empty<V4Person>()) {
            var content = new Grid();
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            content.ColumnDefinitions.Add(new ColumnDefinition());
            Image image = new() { Width = 48, Height = 56, Stretch = System.Windows.Media.Stretch.Uniform };
            // A thumbnail that is missing, malformed or in an unsupported format falls back to the
            // generic character icon instead of breaking the whole page.
            try { image.Source = CreatorControls.Picture(person.Thumbnail); }
            catch (Exception error) when (error is IOException or ArgumentException or NotSupportedException) {
                image.Source = ProductVisuals.Icon("character");
            }
            content.Children.Add(new Border {
                Child = image, CornerRadius = new CornerRadius(8), ClipToBounds = true, Background = Paint("#E6EAF8"),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center
            });
            var text = new StackPanel { Margin = new Thickness(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            var nameCopy = Copy(person.Name, 13, "#3F4D6D", true);
            // 长名称必须截断，避免挤出卡片边界。
            nameCopy.TextWrapping = TextWrapping.NoWrap;
            nameCopy.TextTrimming = TextTrimming.CharacterEllipsis;
            text.Children.Add(nameCopy);
            // The "0.#" format keeps at most one decimal, so 12.34 and 40 show as "12.3–40 秒".
            text.Children.Add(Copy($"{person.FirstAt:0.#}–{person.LastAt:0.#} 秒", 10, "#7F8BA6"));
            // Version 2 reports count confirmed ranges against all ranges; any other version shows
            // the sample count instead. report is non-null here because the loop only runs over
            // its people.
            text.Children.Add(Copy(report!.Version == 2
                ? $"已确认 {person.Ranges.Count(range => range.Confirmed)}/{person.Ranges.Count} 段"
                : $"采样 {person.SampleCount} 次", 10, "#7F8BA6"));
            Grid.SetColumn(text, 1);
            content.Children.Add(text);
            var cardContent = new Grid();
            cardContent.Children.Add(content);
            var checkMark = new TextBlock { Text = "✓", FontSize = 11, FontWeight = System.Windows.FontWeights.Bold,
                Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center };
            // A corner check badge, visible only on the selected person's card; the negative
            // margin pushes it partly past the card's top-right corner.
            cardContent.Children.Add(new Border {
                Name = "SelectedMark", Child = checkMark, Width = 17, Height = 17, CornerRadius = new CornerRadius(9),
                Background = Paint("#6975CC"), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -4, -4, 0),
                Visibility = person.Id == SelectedPersonId ? Visibility.Visible : Visibility.Collapsed
            });
            string id = person.Id;
            // The click lambda captures this card's own id, so each button selects its own person.
            var button = Command(person.Name, () => SelectCandidateAsync(id));
            button.Content = cardContent; button.Tag = id; button.Margin = new Thickness(0, 0, 6, 6);
            button.Padding = new Thickness(8); button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.VerticalContentAlignment = VerticalAlignment.Center;
            // 选中态只使用低饱和紫蓝，深浅均有足够对比。
            button.Background = Paint(id == SelectedPersonId ? "#EDF0FF" : "#F8F9FD");
            button.BorderBrush = Paint(id == SelectedPersonId ? "#8791D7" : "#E1E6F4");
            button.BorderThickness = new Thickness(id == SelectedPersonId ? 2 : 1);
            button.ToolTip = report.Version == 2
                ? $"{person.Name} · {person.Description}\n{person.Uncertainty}\n出场区间须在“核对片段 / 合并”中逐段确认。"
                : $"{person.Name} · {person.FirstAt:0.#}–{person.LastAt:0.#} 秒 · 采样出现 {person.SampleCount} 次";
            // Uses the id rather than the name for accessibility, so cards with the same name stay
            // distinct.
            AutomationProperties.SetName(button, "选择人物候选 " + id);
            visibleCards.Add(id, button); cards.Children.Add(button);
        }
        int total = report?.People.Count ?? 0;
        // The empty overlay covers the grid whenever there are no people, including when there is
        // no report at all.
        empty.Visibility = total == 0 ? Visibility.Visible : Visibility.Collapsed;
        count.Text = report == null ? "云端识别后直接点击人物卡片"
            : report.Version == 2 ? $"云端候选 {total} 位 · 出场片段待核对"
            : $"旧版候选 {total} 位 · 保留原记录";
        // Once a report exists, the header button says it will check the existing results, though
        // it still runs the same scan delegate.
        recognize.Content = report == null ? "识别人物" : "核对已有";
        var cue = report?.People.FirstOrDefault(person => person.Id == SelectedPersonId);
        // With a selected person on the report, shows a check line (with the confirmed range count
        // for version 2); otherwise shows a hint that depends on whether any candidates exist.
        selected.Text = cue != null ? report?.Version == 2
            ? $"✓ {cue.Name} · 已确认 {cue.Ranges.Count(range => range.Confirmed)} 段"
            : "✓ 已选择：" + cue.Name
            : total == 0 ? "导入视频后，可开始云端识别。" : "点击一张人物卡片，即可保存选择。";
        pageLabel.Text = $"{page + 1} / {PageCount}";
        UpdateCommands();
    }

    private void UpdateCommands() {
        bool idle = !Busy;
        // The notice and the selection line share one slot: any non-blank notice hides the
        // selection text until the notice is cleared.
        notice.Visibility = string.IsNullOrWhiteSpace(notice.Text) ? Visibility.Collapsed : Visibility.Visible;
        selected.Visibility = notice.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        notice.ToolTip = notice.Text;
        // Both recognize buttons need a session, because ExecuteAsync uses the session as its
        // owner.
        recognize.IsEnabled = emptyRecognize.IsEnabled = idle && session != null;
        previous.IsEnabled = idle && page > 0;
        next.IsEnabled = idle && page + 1 < PageCount;
        // A null report makes the lifted comparison false, so inspect stays disabled until at
        // least one person exists.
        inspect.IsEnabled = idle && report?.People.Count > 0;
        // Only the current page's cards are toggled; cards built later get their state from the
        // UpdateCommands call at the end of RenderPage.
        foreach (var item in visibleCards.Values) item.IsEnabled = idle;
    }

    private Button Command(string caption, Func<System.Threading.Tasks.Task> action, bool primary = false) {
        var button = new Button { Content = caption, MinHeight = 32, Padding = new Thickness(10, 6, 10, 6) };
        button.Background = Paint(primary ? "#6570C8" : "#F3F5FC");
        button.Foreground = Paint(primary ? "#FFFFFF" : "#64739B");
        button.BorderBrush = Paint("#DDE3F4"); button.BorderThickness = new Thickness(1); button.FontSize = 11;
        AutomationProperties.SetName(button, caption);
        // The async click handler catches every exception so none escapes the event; errors from
        // an old session are dropped so they cannot overwrite the current session's notice.
        button.Click += async (_, _) => {
            var owner = session;
            try { await action(); }
            catch (Exception error) {
                if (ReferenceEquals(session, owner)) { notice.Text = StudioUserText.Reason(error); UpdateCommands(); }
            }
        };
        return button;
    }

    private static SolidColorBrush Paint(string color) => ProductVisuals.Brush(color);
    /// <summary>
    /// Shared text factory: line height is 1.4 times the font size, and text wraps by default, so
    /// callers set NoWrap and trimming where one line is required.
    /// </summary>
    private static TextBlock Copy(string text, double size, string color, bool bold = false) =>
        new() { Text = text, FontSize = size, Foreground = Paint(color),
            FontWeight = bold ? System.Windows.FontWeights.SemiBold : System.Windows.FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, LineHeight = size * 1.4, Margin = new Thickness(0, 1, 0, 1) };
}
