/*
 * Builds and runs the main menu screen of a WPF window. The screen has a header with a tools
 * toggle and action buttons, a left list of primary workflows, and a center area. The center shows
 * a feature guide, a tool summary, paged sound tools or an embedded workspace. On the right is a
 * searchable, categorized tools panel, and a status footer sits at the bottom. Every button click
 * goes through ActionButton, which awaits the action and reports any exception in a message box.
 * Embedded dialogs enter through HostAsync, are kept in the workspaces dictionary, and leave
 * through FinishWorkspace, which completes the task HostAsync returned. The selected field tracks
 * the current entry, and UpdateHeading uses it to highlight the sidebar; center.Content is
 * compared by reference to tell which workspace is showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace VideoWorkbench;

/// <summary>Main menu workbench with status, overview and a stable tools panel.</summary>
internal sealed class MenuWorkbench
{
    private readonly MainWindow owner;
    /// <summary>
    /// Only switches the header badge text and the footer environment label between preview and
    /// normal wording.
    /// </summary>
    private readonly bool previewMode;
    private readonly Grid root = new();
    private readonly Grid body = new();
    private readonly ContentControl center = new();
    private readonly TextBlock title = Copy("短剧混剪", 22, true);
    private readonly TextBlock description = Copy("", 12, false);
    /// <summary>
    /// Footer status line, rewritten by tool filtering, overviews, workspace hosting and
    /// UpdateWorkspaceMessage, so it always reflects the last of those to run.
    /// </summary>
    private readonly TextBlock status = Copy("工作台已就绪", 11);
    /// <summary>
    /// Its trimmed text is matched case-insensitively against each tool's name joined with its
    /// description in FilterTools.
    /// </summary>
    private readonly TextBox search = new() { MinHeight = 40, Padding = new Thickness(12, 8, 12, 8), ToolTip = "搜索功能名称和用途" };
    private readonly ComboBox category = new() { MinHeight = 34 };
    /// <summary>
    /// Holds the open workspaces with the current one selected; UpdateWorkspaceChoice sets it back
    /// to Collapsed on every refresh.
    /// </summary>
    private readonly ComboBox workspaceChoice = new()
    {
        MinHeight = 32,
        Margin = new Thickness(0, 12, 0, 0),
        Visibility = Visibility.Collapsed
    };
    private readonly List<Task> pendingSessions = [];
    private readonly StackPanel toolsHost = new();
    /// <summary>
    /// Pairs each right-panel tool with its button so FilterTools can toggle visibility without
    /// walking the visual tree.
    /// </summary>
    private readonly List<(Tool Tool, Button Button)> toolButtons = [];
    /// <summary>
    /// Maps an entry key to its sidebar button, including "editor"; Add throws on a duplicate, so
    /// primary entries must be distinct and none may be "editor".
    /// </summary>
    private readonly Dictionary<string, Button> menus = [];
    /// <summary>
    /// Keys are "entry:full task path" compared case-insensitively, so two paths that differ only
    /// in letter case count as the same workspace.
    /// </summary>
    private readonly Dictionary<string, Workspace> workspaces = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Up to five workflow specs, then three home specs picked by entry, then an inline spec,
    /// giving at most nine sidebar entries; Single throws if any of those home entries is missing
    /// or repeated. The first item is the one opened at startup.
    /// </summary>
    private readonly MainWindow.WorkflowToolSpec[] primary = MainWindow.WorkflowToolSpecs.Take(5)
        .Append(MainWindow.ProductHomeSpecs.Single(spec => spec.Entry == "soundpack"))
        .Append(MainWindow.ProductHomeSpecs.Single(spec => spec.Entry == "character"))
        .Append(MainWindow.ProductHomeSpecs.Single(spec => spec.Entry == "angle"))
        .Append(new MainWindow.WorkflowToolSpec("drama", "短剧解说",
            ["解说文案", "逐句配音", "原片保留"], "选择短剧素材，核对解说文案和声音，再制作解说成片。", "进入解说  →"))
        .ToArray();
    private readonly List<Tool> tools = [];
    /// <summary>
    /// Initial value only; ShowOverview, SelectAsync, ChooseToolAsync and ActivateWorkspace
    /// overwrite it before it matters for highlighting.
    /// </summary>
    private string selected = "dramamix";
    private Button? accountButton;
    private Button? toolsToggle;
    private FrameworkElement? toolsPanel;
    private Border? centerFrame;
    private FrameworkElement? centerHeading;
    /// <summary>
    /// Also read by the SizeChanged handler, so resizing keeps the tools column at zero width while
    /// collapsed.
    /// </summary>
    private bool toolsExpanded = true;
    /// <summary>
    /// Kept across ShowSoundOverview calls, so reopening the sound workshop returns to the last
    /// viewed group.
    /// </summary>
    private int soundGroupIndex;
    /// <summary>
    /// True while UpdateWorkspaceChoice repopulates the combo box, so the SelectionChanged handler
    /// ignores those programmatic changes.
    /// </summary>
    private bool choosingWorkspace;

    /// <summary>
    /// A fresh array on each access, so callers that iterate it are unaffected when FinishWorkspace
    /// removes entries meanwhile.
    /// </summary>
    internal IReadOnlyList<UtilityDialog> Dialogs => workspaces.Values.Select(item => item.Dialog).ToArray();
    internal bool HasOpenWorkspaces => workspaces.Count > 0;
    internal bool IsVisible => root.IsVisible;
    /// <summary>
    /// Matches on either the feature entry or the dialog title; when several workspaces match, the
    /// last one in dictionary enumeration wins.
    /// </summary>
    private Workspace? FindWorkspace(string key) => workspaces.Values.LastOrDefault(item =>
        item.Dialog.FeatureEntry == key || item.Dialog.Title == key);

    internal void UpdateWorkspaceMessage(StudioDialog dialog)
    {
        // Ignores dialogs that are not the workspace currently in the center, so background
        // workspaces cannot overwrite the footer.
        if (!workspaces.Values.Any(item => ReferenceEquals(item.Dialog, dialog) && ReferenceEquals(center.Content, item.View)))
            return;
        // With an empty or whitespace message the title gets a generic step hint; otherwise the
        // status reads title, a dot separator, then the message.
        status.Text = string.IsNullOrWhiteSpace(dialog.Message.Text)
            ? dialog.Title + " · 按步骤完成当前操作"
            : dialog.Title + " · " + dialog.Message.Text;
        status.ToolTip = status.Text;
        status.TextTrimming = TextTrimming.CharacterEllipsis;
    }

    /// <summary>
    /// Does nothing before Header has created the button; falls back to the default account label
    /// when no user is signed in.
    /// </summary>
    internal void RefreshIdentity() { if (accountButton != null) accountButton.Content = ProductVisuals.Navigation(AccountClient.User?.Username ?? "我的账号", "account"); }

    internal FrameworkElement View => root;

    /// <summary>
    /// Builds three rows: a 76px header, a star-sized body and a 46px footer. Header is added to
    /// row 0 by default.
    /// </summary>
    internal MenuWorkbench(MainWindow window, bool preview = false, string? verificationFolder = null)
    {
        owner = window;
        previewMode = preview;
        root.Background = Paint("#E9ECF5");
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(76) });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(46) });
        root.Children.Add(Header());

        body.Margin = new Thickness(18, 0, 18, 0);
        // Sidebar 190px, center star, tools 292px; the SizeChanged handler narrows the outer
        // columns on small windows.
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(292) });
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        // Sidebar must run before ShowOverview so the menus dictionary is filled for highlighting.
        // BuildTools calls FilterTools, whose status text is replaced by the overview at the end.
        body.Children.Add(Sidebar());
        var content = BuildCenter();
        Grid.SetColumn(content, 1);
        body.Children.Add(content);
        // Kept in a field so SetToolsExpanded can collapse it.
        toolsPanel = BuildTools();
        Grid.SetColumn(toolsPanel, 2);
        body.Children.Add(toolsPanel);

        var footer = new DockPanel { Margin = new Thickness(26, 0, 26, 0), LastChildFill = false };
        status.VerticalAlignment = VerticalAlignment.Center;
        footer.Children.Add(status);
        // With LastChildFill false, the first right-docked child sits furthest right, so the
        // assistant entry ends at the edge with the environment label to its left.
        var assistant = owner.MenuAssistantEntry();
        assistant.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(assistant, Dock.Right);
        footer.Children.Add(assistant);
        var environment = Copy(previewMode ? "布局预览 · AI 生成暂不启用" : "在线 AI 优先 · " + UpdateService.Current.ToString(3), 11);
        environment.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(environment, Dock.Right);
        footer.Children.Add(environment);
        Grid.SetRow(footer, 2);
        root.Children.Add(footer);

        root.SizeChanged += (_, _) =>
        {
            // Example: at 1200px width the sidebar becomes 164px and the tools column 252px, or 0
            // while the tools panel is collapsed.
            var compact = root.ActualWidth < 1350;
            body.ColumnDefinitions[0].Width = new GridLength(compact ? 164 : 190);
            body.ColumnDefinitions[2].Width = new GridLength(toolsExpanded ? (compact ? 252 : 292) : 0);
        };
        // When the guide for the first primary entry is suppressed, the guide is skipped: a
        // placeholder line is shown and the feature is opened once the root has loaded.
        if (EntryGuidePreferences.IsSuppressed(primary[0].Entry))
        {
            var opening = Copy("正在进入" + primary[0].Name, 16, true, centered: true, vertical: VerticalAlignment.Center);
            center.Content = opening;
            // Loaded can fire again if the element re-enters the visual tree, so this flag keeps
            // the feature from opening twice.
            var started = false;
            root.Loaded += async (_, _) =>
            {
                if (started) return;
                started = true;
                try
                {
                    await owner.MenuOpenAsync(primary[0]);
                    // Falls back to the guide only if nothing replaced the placeholder, for
                    // example a workspace hosted by HostAsync during the open.
                    if (ReferenceEquals(center.Content, opening))
                        ShowOverview(primary[0]);
                }
                catch (Exception ex)
                {
                    // On failure the guide is shown and the reason is put in the status line,
                    // because this handler runs outside ActionButton's error reporting.
                    ShowOverview(primary[0]);
                    status.Text = "进入功能未完成：" + StudioUserText.Reason(ex);
                }
            };
        }
        else ShowOverview(primary[0]);
    }

    /// <summary>
    /// Left side holds logo, brand name and badge in order; right-docked actions hold the tools
    /// toggle, four owner actions and the account button.
    /// </summary>
    private FrameworkElement Header()
    {
        var grid = new DockPanel { Margin = new Thickness(26, 0, 26, 0), LastChildFill = false };
        var logo = Brand.CreateLogo(34);
        logo.VerticalAlignment = VerticalAlignment.Center;
        logo.Margin = new Thickness(0, 0, 12, 0);
        grid.Children.Add(logo);
        var brandName = Copy("马上爆量 V5", 17, true);
        brandName.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(brandName);
        var badge = new Border { Background = Paint("#DDE2F3"), CornerRadius = new CornerRadius(7), Padding = new Thickness(10, 4, 10, 4), Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Child = Copy(previewMode ? "工作台预览" : "创作工作台", 10) };
        grid.Children.Add(badge);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The initial label is immediately replaced by UpdateToolsToggle, which builds an
        // arrow-and-text content matching the expanded state.
        toolsToggle = ActionButton("收起工具", () =>
        {
            SetToolsExpanded(!toolsExpanded);
            return Task.CompletedTask;
        });
        toolsToggle.Margin = new Thickness(0, 0, 8, 0);
        toolsToggle.ToolTip = "展开或收起右侧功能区";
        UpdateToolsToggle();
        actions.Children.Add(toolsToggle);
        foreach (var (name, action) in new[] { ("任务中心", "tasks"), ("设置", "settings"), ("更新", "update"), ("帮助", "help") })
        {
            // The same action key is passed to the owner and used to pick the navigation icon.
            var button = ActionButton(name, () => owner.MenuActionAsync(action));
            button.Content = ProductVisuals.Navigation(name, action == "assistant" ? "help" : action);
            button.Margin = new Thickness(4, 0, 0, 0);
            actions.Children.Add(button);
        }
        // RefreshIdentity right after replaces the plain label with the signed-in user name, or
        // the default text.
        accountButton = ActionButton("我的账号", () => owner.MenuActionAsync("account"));
        accountButton.Background = Paint("#DFE4F5");
        accountButton.Margin = new Thickness(12, 0, 0, 0); accountButton.MinWidth = 94;
        RefreshIdentity();
        actions.Children.Add(accountButton);
        DockPanel.SetDock(actions, Dock.Right);
        grid.Children.Add(actions);
        return grid;
    }

    private FrameworkElement Sidebar()
    {
        // Three rows: the label in row 0 by default, the workflow list filling row 1, and the
        // free-edit block pinned to the bottom in row 2.
        var panel = new Grid();
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition());
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var manual = new StackPanel { Margin = new Thickness(14, 10, 14, 12) };
        var editor = ActionButton("自由编辑", () => SelectEditorAsync(), false);
        editor.Content = ProductVisuals.Navigation("自由编辑", "edit");
        editor.HorizontalContentAlignment = HorizontalAlignment.Left;
        manual.Children.Add(editor);
        AutomationProperties.SetName(editor, "主菜单 · 自由编辑");
        // Registered like the primary entries so UpdateHeading highlights it when selected is
        // "editor".
        menus.Add("editor", editor);
        manual.Children.Add(Copy("你的创作，由你掌控", 10, false, new Thickness(10, 6, 0, 0)));
        Grid.SetRow(manual, 2);
        panel.Children.Add(manual);
        var label = Copy("选择创作流程", 11, false, new Thickness(22, 17, 14, 10));
        panel.Children.Add(label);
        var list = new Grid { Margin = new Thickness(12, 0, 12, 0) };
        Grid.SetRow(list, 1);
        panel.Children.Add(list);
        // Each spec gets an equal star row in the list grid; MaxHeight 56 keeps buttons from
        // stretching on tall windows.
        for (var index = 0; index < primary.Length; index++)
        {
            var spec = primary[index];
            list.RowDefinitions.Add(new RowDefinition());
            var item = new StackPanel { Orientation = Orientation.Horizontal };
            item.Children.Add(new Image { Source = ProductVisuals.Icon(spec.Entry), Width = 26, Height = 26, Margin = new Thickness(0, 0, 10, 0) });
            item.Children.Add(Copy(spec.Name, 12, true, vertical: VerticalAlignment.Center));
            // spec is declared inside the loop body, so each click lambda captures its own spec.
            var button = ActionButton(spec.Name, () => SelectAsync(spec));
            button.Content = item;
            button.MaxHeight = 56;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            button.Padding = new Thickness(10, 5, 10, 5);
            button.Margin = new Thickness(0, 0, 0, 4);
            AutomationProperties.SetName(button, "主菜单 · " + spec.Name);
            Grid.SetRow(button, index);
            list.Children.Add(button);
            menus.Add(spec.Entry, button);
        }
        return new Border
        {
            Background = Paint("#F1F3FA"), CornerRadius = new CornerRadius(16), BorderBrush = Paint("#DCE1F0"),
            BorderThickness = new Thickness(1), Child = panel
        };
    }

    /// <summary>
    /// Two rows: a heading and a canvas whose ContentControl is swapped between views. The heading
    /// is hidden for guide overviews and shown for workspaces, tool summaries and sound tools.
    /// </summary>
    private FrameworkElement BuildCenter()
    {
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        var heading = new StackPanel { Margin = new Thickness(20, 13, 20, 12) };
        centerHeading = heading;
        heading.Children.Add(Copy("当前工作区  /  跟着步骤完成", 10, false, new Thickness(0, 0, 0, 3)));
        var titleLine = new DockPanel();
        // Reopens the guide for whatever is currently selected, see ShowCurrentIntroductionAsync.
        var overviewButton = ActionButton("功能介绍", ShowCurrentIntroductionAsync);
        overviewButton.Content = ProductVisuals.Navigation("功能介绍", "help");
        overviewButton.Margin = new Thickness(14, 0, 0, 0);
        AutomationProperties.SetName(overviewButton, "重新查看功能介绍");
        DockPanel.SetDock(overviewButton, Dock.Right);
        titleLine.Children.Add(overviewButton);
        titleLine.Children.Add(title);
        heading.Children.Add(titleLine);
        description.Visibility = Visibility.Collapsed;
        AutomationProperties.SetName(workspaceChoice, "切换已打开任务");
        workspaceChoice.SelectionChanged += (_, _) =>
        {
            if (choosingWorkspace || workspaceChoice.SelectedItem is not Workspace workspace)
                return;
            ActivateWorkspace(workspace);
        };
        workspaceChoice.Visibility = Visibility.Collapsed;
        grid.Children.Add(heading);
        center.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        center.VerticalContentAlignment = VerticalAlignment.Stretch;
        // ClipToBounds keeps hosted views from drawing past the canvas border.
        var canvas = new Border { Child = center, Background = Brushes.White, BorderBrush = Paint("#C7D0ED"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Margin = new Thickness(10, 0, 10, 10), ClipToBounds = true };
        Grid.SetRow(canvas, 1);
        grid.Children.Add(canvas);
        centerFrame = new Border { Child = grid, Background = Paint("#E2E7FA"), BorderBrush = Paint("#B7C1EA"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Margin = new Thickness(14, 0, 14, 0), ClipToBounds = true };
        return centerFrame;
    }

    /// <summary>
    /// Only hides the panel, so the search text and category selection survive collapse. The column
    /// width uses the same 1350px threshold as the SizeChanged handler.
    /// </summary>
    private void SetToolsExpanded(bool expanded)
    {
        toolsExpanded = expanded;
        if (toolsPanel != null) toolsPanel.Visibility = expanded ? Visibility.Visible : Visibility.Collapsed;
        body.ColumnDefinitions[2].Width = new GridLength(expanded ? (root.ActualWidth < 1350 ? 252 : 292) : 0);
        // Drops the center frame's right margin when collapsed so it reaches the window edge.
        if (centerFrame != null) centerFrame.Margin = new Thickness(14, 0, expanded ? 14 : 0, 0);
        UpdateToolsToggle();
    }

    /// <summary>
    /// Rebuilds the toggle's content on every call. The arrow chevron points right while expanded
    /// and left while collapsed, and the automation name and help text follow the same state.
    /// </summary>
    private void UpdateToolsToggle()
    {
        if (toolsToggle == null) return;
        var label = toolsExpanded ? "收起工具" : "展开工具";
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        var arrow = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(toolsExpanded ? "M6,4 L14,12 L6,20" : "M14,4 L6,12 L14,20"),
            Width = 10, Height = 14, Stretch = Stretch.Uniform, StrokeThickness = 1.6,
            Stroke = ProductVisuals.Accent, StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round, Margin = new Thickness(0, 0, 7, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        content.Children.Add(arrow);
        content.Children.Add(Copy(label, 11, false, vertical: VerticalAlignment.Center));
        toolsToggle.Content = content;
        toolsToggle.Background = toolsExpanded ? Paint("#DFE4F5") : Paint("#ECEFF8");
        AutomationProperties.SetName(toolsToggle, toolsExpanded ? "收起右侧功能区" : "展开右侧功能区");
        AutomationProperties.SetHelpText(toolsToggle, toolsExpanded
            ? "收起后为当前操作留出更多空间，搜索与分类选择会保留。"
            : "重新展开右侧功能区，继续使用之前的搜索和分类。");
    }

    private FrameworkElement BuildTools()
    {
        // Tools come from home specs not already in the sidebar, filed under the recommended
        // category, plus owner extras. Extras are dropped if their name is taken or is one of two
        // excluded names. names grows during the first loop, so an extra that repeats a home spec
        // name is skipped.
        var extras = owner.MenuTools().ToArray();
        var names = primary.Select(spec => spec.Name).ToHashSet(StringComparer.Ordinal);
        var primaryEntries = primary.Select(spec => spec.Entry).ToHashSet(StringComparer.Ordinal);
        foreach (var spec in MainWindow.ProductHomeSpecs.Where(spec => !primaryEntries.Contains(spec.Entry)))
        {
            tools.Add(new Tool(spec.Entry, spec.Name, "推荐流程", spec.Description, ProductVisuals.Icon(spec.Entry), spec));
            names.Add(spec.Name);
        }
        foreach (var (key, name, icon, description) in extras.Where(item => !names.Contains(item.Name) && item.Name is not ("使用帮助" or "重新转码")))
            tools.Add(new Tool(key, name, MainWindow.MenuCategory(name), description, icon ?? ProductVisuals.Icon("contentextract"), null));
        var panel = new DockPanel { Margin = new Thickness(16), LastChildFill = true };
        var header = new StackPanel();
        header.Children.Add(Copy("搭配工具", 17, true));
        header.Children.Add(Copy("按需要选择，接续当前编辑", 11, false, new Thickness(0, 7, 0, 17)));
        AutomationProperties.SetName(search, "搜索右侧工具");
        var searchHost = new Grid();
        searchHost.Children.Add(search);
        var placeholder = Copy("搜索工具，例如：配音、字幕", 10);
        placeholder.Margin = new Thickness(12, 0, 0, 0);
        placeholder.VerticalAlignment = VerticalAlignment.Center;
        // Not hit-testable, so clicks on the placeholder reach the text box underneath.
        placeholder.IsHitTestVisible = false;
        searchHost.Children.Add(placeholder);
        search.TextChanged += (_, _) => placeholder.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        header.Children.Add(searchHost);
        // The first item means no filter. The others must equal the strings produced by
        // MainWindow.MenuCategory or the recommended label, because FilterTools compares with ==;
        // tools in any other category appear only under the first item.
        category.ItemsSource = new[] { "全部工具", "推荐流程", "剪辑与编排", "画面与人物", "声音与配音", "字幕与文字", "项目与发布" };
        category.SelectedIndex = 0;
        category.Margin = new Thickness(0, 9, 0, 13);
        AutomationProperties.SetName(category, "筛选工具分类");
        header.Children.Add(category);
        DockPanel.SetDock(header, Dock.Top);
        panel.Children.Add(header);
        var toolsScroll = new ScrollViewer { Content = toolsHost, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(toolsScroll);
        // GroupBy keeps categories in first-appearance order. Each group adds a heading TextBlock
        // immediately followed by its UniformGrid, and FilterTools relies on that pairing.
        foreach (var groups in tools.GroupBy(tool => tool.Category))
        {
            toolsHost.Children.Add(Copy(groups.Key, 11, true, new Thickness(3, 14, 0, 10)));
            var grid = new UniformGrid { Columns = 3 };
            foreach (var tool in groups)
            {
                var content = new StackPanel();
                content.Children.Add(new Image { Source = tool.Icon, Width = 38, Height = 38, Margin = new Thickness(0, 0, 0, 7) });
                content.Children.Add(Copy(tool.Name, 10, false, null, true));
                var button = ActionButton(tool.Name, () => ChooseToolAsync(tool));
                button.Content = content;
                button.Padding = new Thickness(2, 9, 2, 9);
                button.Margin = new Thickness(2, 0, 2, 6);
                button.Height = 84;
                button.ToolTip = tool.Description;
                AutomationProperties.SetName(button, "可选工具 · " + tool.Name);
                grid.Children.Add(button);
                toolButtons.Add((tool, button));
            }
            toolsHost.Children.Add(grid);
        }
        // A second TextChanged handler on the same box; the placeholder handler added earlier
        // still runs too.
        search.TextChanged += (_, _) => FilterTools();
        category.SelectionChanged += (_, _) => FilterTools();
        // Applies the default filter once so the status line starts with the tool count.
        FilterTools();
        return new Border { Child = panel, Background = Paint("#F1F3FA"), BorderBrush = Paint("#DCE1F0"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16) };
    }

    private void FilterTools()
    {
        // Example: with "配音" typed and the first category chosen, any tool whose name or
        // description contains that text stays visible, and the status shows how many.
        var words = search.Text.Trim();
        var selectedCategory = category.SelectedItem?.ToString() ?? "全部工具";
        var visible = 0;
        foreach (var item in toolButtons)
        {
            var show = (selectedCategory == "全部工具" || item.Tool.Category == selectedCategory)
                && (words.Length == 0 || (item.Tool.Name + item.Tool.Description).Contains(words, StringComparison.OrdinalIgnoreCase));
            item.Button.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
            if (show) visible++;
        }
        // A grid with no visible buttons is hidden along with the heading at index - 1, which is
        // always its heading because of how BuildTools adds them.
        foreach (var grid in toolsHost.Children.OfType<UniformGrid>())
        {
            var anyVisible = grid.Children.OfType<Button>().Any(button => button.Visibility == Visibility.Visible);
            grid.Visibility = anyVisible ? Visibility.Visible : Visibility.Collapsed;
            var index = toolsHost.Children.IndexOf(grid);
            toolsHost.Children[index - 1].Visibility = grid.Visibility;
        }
        status.Text = visible == 0 ? "没有找到匹配工具，换个关键词试试。" : $"{visible} 项可选工具 · 切换主菜单会保留当前填写内容";
    }

    private Task SelectAsync(MainWindow.WorkflowToolSpec spec)
    {
        // Sets selected before opening, so later introduction and highlight calls refer to this
        // entry even when the guide is skipped.
        selected = spec.Entry;
        if (EntryGuidePreferences.IsSuppressed(spec.Entry))
            return owner.MenuOpenAsync(spec);
        ShowOverview(spec);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Every sidebar button is restyled. Only the one whose key equals selected gets the
    /// highlighted background, border and accent text; a tool key not in menus leaves none
    /// highlighted.
    /// </summary>
    private void UpdateHeading(string name, string help)
    {
        title.Text = name; description.Text = help;
        foreach (var (key, button) in menus)
        {
            var isSelected = key == selected;
            button.Background = isSelected ? Paint("#DFE4F8") : Brushes.Transparent;
            button.BorderBrush = isSelected ? Paint("#C6CFEE") : Brushes.Transparent;
            button.Foreground = isSelected ? ProductVisuals.Accent : ProductVisuals.Text;
        }
    }

    private void ShowOverview(MainWindow.WorkflowToolSpec spec)
    {
        selected = spec.Entry;
        UpdateHeading(spec.Name, spec.Description);
        // The guide view carries its own heading, so the workbench heading is hidden while it is
        // shown.
        if (centerHeading != null) centerHeading.Visibility = Visibility.Collapsed;
        var guide = FeatureEntryGuideCatalog.For(spec.Entry);
        // The guide's enter button opens the feature through the owner. Toggling its suppression
        // option is saved per entry, and that saved value decides on later visits whether this
        // guide is skipped.
        center.Content = new FeatureEntryGuideView(guide, () => owner.MenuOpenAsync(spec), () => ShowTutorialAsync(guide),
            () => ShowInstructionsAsync(guide), suppressed: EntryGuidePreferences.IsSuppressed(spec.Entry),
            onSuppressedChanged: value => EntryGuidePreferences.SetSuppressedAsync(spec.Entry, value));
        // Tells the user whether entering will resume an existing workspace for this entry.
        status.Text = FindWorkspace(spec.Entry) == null ? "先了解功能，再点击右下角进入。" : "此功能已有任务，点击右下角进入后继续原内容。";
    }

    /// <summary>
    /// The editor has no spec in primary, so one is built each time with its own name, tags and
    /// description.
    /// </summary>
    private void ShowEditorOverview() => ShowOverview(new MainWindow.WorkflowToolSpec("editor", "自由编辑",
        ["时间轴", "字幕", "配音", "视频导出"], "在时间轴上精细调整自己的作品。", "进入编辑"));

    /// <summary>
    /// Mirrors SelectAsync for the free-edit entry, using the editor action instead of
    /// MenuOpenAsync.
    /// </summary>
    private Task SelectEditorAsync()
    {
        selected = "editor";
        if (EntryGuidePreferences.IsSuppressed("editor"))
            return owner.MenuActionAsync("editor");
        ShowEditorOverview();
        return Task.CompletedTask;
    }

    private Task ShowCurrentIntroductionAsync()
    {
        // If selected is a tool key or any other non-primary, non-editor value, this falls back to
        // the owner's help action.
        var spec = primary.FirstOrDefault(item => item.Entry == selected);
        if (spec != null)
            ShowOverview(spec);
        else if (selected == "editor")
            ShowEditorOverview();
        else
            return owner.MenuActionAsync("help");
        return Task.CompletedTask;
    }

    private Task ShowTutorialAsync(EntryGuide guide)
    {
        var path = System.IO.Path.Combine(FeatureEntryGuideView.TutorialDirectory, guide.VideoFilename);
        // The exception goes to whoever invoked the callback; through ActionButton it ends up in a
        // message box.
        if (!System.IO.File.Exists(path))
            throw new System.IO.IOException("本地教程视频缺失，请重新安装完整版本。");
        // Opened non-modally with the main window as owner, so several tutorial windows can be
        // open at once.
        new FeatureTutorialPlayer(guide, path) { Owner = owner }.Show();
        return Task.CompletedTask;
    }

    private Task ShowInstructionsAsync(EntryGuide guide)
    {
        new FeatureInstructionsWindow(guide, () => ShowTutorialAsync(guide)) { Owner = owner }.Show();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Pages through the sound tool specs one group at a time, building a two-column grid of
    /// buttons that call MenuExtraAsync by key. The clamp keeps the saved index valid if the group
    /// count changed; with zero groups Math.Clamp throws, because its maximum would be below its
    /// minimum.
    /// </summary>
    internal void ShowSoundOverview()
    {
        selected = "soundpack";
        if (centerHeading != null) centerHeading.Visibility = Visibility.Visible;
        UpdateHeading("声音工坊", "选择一组声音工具，核对设置后开始处理。");
        var groups = MainWindow.SoundToolSpecs.GroupBy(spec => spec.Group).ToArray();
        soundGroupIndex = Math.Clamp(soundGroupIndex, 0, groups.Length - 1);
        var shell = new Grid { Margin = new Thickness(18, 14, 18, 16) };
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition());
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        // Example: the second of four groups reads "第 2 / 4 组" followed by that group's name.
        header.Children.Add(Copy($"第 {soundGroupIndex + 1} / {groups.Length} 组 · {groups[soundGroupIndex].Key}", 15, true));
        header.Children.Add(Copy("选择一个工具，跟着“下一步”完成；其他创作内容会保留。", 12, false, new Thickness(0, 6, 0, 0)));
        shell.Children.Add(header);
        var grid = new UniformGrid { Columns = 2 };
        Grid.SetRow(grid, 1);
        shell.Children.Add(grid);
        // ToDictionary throws on duplicate keys in the owner's tool list; it is used only to look
        // up icons, with the sound-pack icon as a fallback.
        var details = owner.MenuTools().ToDictionary(tool => tool.Key, StringComparer.Ordinal);
        foreach (var spec in groups[soundGroupIndex])
        {
            var content = new Grid();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.RowDefinitions.Add(new RowDefinition());
            var top = new DockPanel();
            var image = new Image { Source = details.TryGetValue(spec.Key, out var tool) ? tool.Icon : ProductVisuals.Icon("soundpack"), Width = 30, Height = 30, Margin = new Thickness(0, 0, 10, 0) };
            DockPanel.SetDock(image, Dock.Left); top.Children.Add(image);
            top.Children.Add(Copy(spec.Name, 13, true, vertical: VerticalAlignment.Center));
            content.Children.Add(top);
            var body = Copy(spec.Description, 12, false, new Thickness(0, 8, 0, 0));
            body.LineHeight = 18;
            Grid.SetRow(body, 1);
            content.Children.Add(body);
            var button = ActionButton(spec.Name, () => owner.MenuExtraAsync(spec.Key));
            button.Content = content;
            button.Padding = new Thickness(12, 10, 12, 10);
            button.Margin = new Thickness(0, 0, 9, 9);
            button.Background = Paint("#F0F3FF");
            button.BorderBrush = Paint("#C8D1EF");
            button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            button.VerticalContentAlignment = VerticalAlignment.Stretch;
            button.ToolTip = spec.Description;
            AutomationProperties.SetName(button, "声音工具 · " + spec.Name);
            grid.Children.Add(button);
        }
        var footer = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = true };
        var navigation = new StackPanel { Orientation = Orientation.Horizontal };
        // Each navigation button changes the index and rebuilds the whole view. The enabled flags
        // stop the index from leaving 0 to groups.Length - 1.
        var previous = ActionButton("← 上一组", () => { soundGroupIndex--; ShowSoundOverview(); return Task.CompletedTask; });
        previous.IsEnabled = soundGroupIndex > 0;
        var next = ActionButton("下一组 →", () => { soundGroupIndex++; ShowSoundOverview(); return Task.CompletedTask; }, true);
        next.IsEnabled = soundGroupIndex < groups.Length - 1;
        next.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetName(previous, "声音工坊上一组");
        AutomationProperties.SetName(next, "声音工坊下一组");
        navigation.Children.Add(previous);
        navigation.Children.Add(next);
        DockPanel.SetDock(navigation, Dock.Right);
        footer.Children.Add(navigation);
        footer.Children.Add(Copy("当前工程的声音与字幕会接续使用。", 11, vertical: VerticalAlignment.Center));
        Grid.SetRow(footer, 2);
        shell.Children.Add(footer);
        center.Content = shell;
    }

    private Task ChooseToolAsync(Tool tool)
    {
        selected = tool.Key;
        if (centerHeading != null) centerHeading.Visibility = Visibility.Visible;
        UpdateHeading(tool.Name, tool.Spec?.Description ?? "在当前编辑内容上使用这个工具，确认设置后再处理。");
        // A spec-backed tool is looked up by its spec entry, any other tool by its key. An open
        // workspace is switched to instead of showing the summary.
        var workspace = FindWorkspace(tool.Spec?.Entry ?? tool.Key);
        if (workspace != null)
        {
            ActivateWorkspace(workspace);
            return Task.CompletedTask;
        }
        var panel = new StackPanel { Margin = new Thickness(26, 10, 26, 26) };
        panel.Children.Add(new Image { Source = tool.Icon, Width = 64, Height = 64, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 24) });
        panel.Children.Add(Copy(tool.Category, 11));
        panel.Children.Add(Copy(tool.Name, 24, true, new Thickness(0, 8, 0, 12)));
        panel.Children.Add(Copy(tool.Spec?.Description
            ?? "使用当前工作区素材和时间轴。需要选中片段的工具，会先带你到编辑区选择素材。", 13));
        // Spec-backed tools open through MenuOpenAsync, and owner extras through MenuExtraAsync
        // with their key.
        var action = ActionButton("打开" + tool.Name, () => tool.Spec == null ? owner.MenuExtraAsync(tool.Key) : owner.MenuOpenAsync(tool.Spec), true);
        action.HorizontalAlignment = HorizontalAlignment.Left;
        action.Margin = new Thickness(0, 24, 0, 0);
        action.Height = 44;
        panel.Children.Add(action);
        panel.Children.Add(Copy("主流程仍保留在左侧，随时可以切回继续。", 11, false, new Thickness(0, 18, 0, 0)));
        center.Content = panel;
        return Task.CompletedTask;
    }

    internal Task<bool?> HostAsync(UtilityDialog dialog)
    {
        // The identity combines the feature entry with the full task path, so the same feature on
        // two different task files yields two workspaces.
        var identity = dialog.FeatureEntry + ":" + System.IO.Path.GetFullPath(dialog.WorkspaceTaskPath);
        if (workspaces.TryGetValue(identity, out var existing))
        {
            // A duplicate request discards the new dialog's workspace, brings the existing one
            // forward and completes at once with null.
            dialog.DisposeUnusedWorkspace();
            ActivateWorkspace(existing);
            return Task.FromResult<bool?>(null);
        }
        // RunContinuationsAsynchronously keeps awaiting callers from running inline inside
        // FinishWorkspace, before it has finished updating the screen.
        var completion = new TaskCompletionSource<bool?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The dialog's own feature header is hidden because the workbench heading already shows
        // its title.
        var title = dialog.Body.Children.OfType<FeatureHeader>().FirstOrDefault();
        if (title != null)
            title.Visibility = Visibility.Collapsed;
        // The dialog reports its result through this callback, which removes the workspace and
        // completes the returned task.
        var view = dialog.EmbedWorkspace(owner, result => FinishWorkspace(identity, result));
        var workspace = new Workspace(identity, dialog, view, completion);
        workspaces.Add(identity, workspace);
        ActivateWorkspace(workspace);
        status.Text = "已进入" + dialog.Title + " · 切换菜单会保留未关闭的操作区";
        return completion.Task;
    }

    /// <summary>
    /// Returns false when nothing matches the key by entry or title, leaving the screen unchanged.
    /// </summary>
    internal bool ActivateExisting(string key)
    {
        var workspace = FindWorkspace(key);
        if (workspace == null)
            return false;
        ActivateWorkspace(workspace);
        return true;
    }

    private void ActivateWorkspace(Workspace workspace)
    {
        if (centerHeading != null) centerHeading.Visibility = Visibility.Visible;
        // Setting selected to the dialog's entry makes the matching sidebar button highlight while
        // the workspace is shown.
        selected = workspace.Dialog.FeatureEntry;
        UpdateHeading(workspace.Dialog.Title, "素材、设置与结果保留在当前任务中；可以切回其他菜单继续操作。");
        center.Content = workspace.View;
        UpdateWorkspaceChoice(workspace);
    }

    private void UpdateWorkspaceChoice(Workspace? current = null)
    {
        // The finally block clears the guard even if setting ItemsSource throws, so user
        // selections are not ignored forever.
        choosingWorkspace = true;
        try
        {
            workspaceChoice.ItemsSource = workspaces.Values.ToArray();
            workspaceChoice.SelectedItem = current;
            workspaceChoice.Visibility = Visibility.Collapsed;
        }
        finally
        {
            choosingWorkspace = false;
        }
    }

    private void FinishWorkspace(string identity, bool? result)
    {
        // Returns quietly for an unknown identity, so a second completion callback for the same
        // workspace does nothing.
        if (!workspaces.Remove(identity, out var workspace))
            return;
        // Only when the closed workspace was on screen does this pick a replacement: another
        // workspace for the same entry, then that entry's guide, then the first primary guide.
        if (ReferenceEquals(center.Content, workspace.View))
        {
            selected = workspace.Dialog.FeatureEntry;
            // This local shadows the field, which is why the field is reached through this.primary
            // below.
            var primary = this.primary.FirstOrDefault(item => item.Entry == selected);
            var openWorkspace = FindWorkspace(selected);
            if (openWorkspace != null)
                ActivateWorkspace(openWorkspace);
            else if (primary != null)
                ShowOverview(primary);
            else
            {
                selected = this.primary[0].Entry;
                ShowOverview(this.primary[0]);
            }
        }
        UpdateWorkspaceChoice(workspaces.Values.FirstOrDefault(item => ReferenceEquals(center.Content, item.View)));
        // The result is delivered after the screen is updated, completing the task returned by
        // HostAsync.
        workspace.Closed.TrySetResult(result);
    }

    /// <summary>
    /// Works in phases: ask each dialog to pause, wait for every dialog's completion, close them,
    /// then poll every 40 ms until FinishWorkspace has emptied the dictionary. Returns false if
    /// that takes over 15 seconds.
    /// </summary>
    internal async Task<bool> CloseAllAsync()
    {
        foreach (var dialog in Dialogs)
            dialog.RequestPause();
        await Task.WhenAll(Dialogs.Select(item => item.Completion));
        foreach (var dialog in Dialogs)
            dialog.Close();
        var started = DateTime.UtcNow;
        while (workspaces.Count > 0)
        {
            if (DateTime.UtcNow - started > TimeSpan.FromSeconds(15))
                return false;
            await Task.Delay(40);
        }
        return true;
    }

    /// <summary>
    /// Shared text factory. Bold text uses SemiBold and a darker color, and line height is 1.6
    /// times the size, e.g. size 10 gives 16.
    /// </summary>
    private static TextBlock Copy(string value, double size, bool bold = false, Thickness? margin = null, bool centered = false, VerticalAlignment vertical = VerticalAlignment.Top) => new()
    {
        Text = value, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        Foreground = Paint(bold ? "#343B54" : "#5C6684"), TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(),
        TextAlignment = centered ? TextAlignment.Center : TextAlignment.Left, VerticalAlignment = vertical, LineHeight = size * 1.6
    };
    private static Brush Paint(string color) => ProductVisuals.Brush(color);
    /// <summary>
    /// Creates a flat button whose template binds a rounded Border to the button's own background,
    /// border brush, thickness and padding, so later property changes show. The Click handler
    /// awaits the action and shows any exception in a message box over the owning window.
    /// </summary>
    private static Button ActionButton(string name, Func<Task> action, bool accent = false)
    {
        var button = new Button
        {
            Content = name, Padding = new Thickness(12, 9, 12, 9), Background = accent ? ProductVisuals.Accent : Brushes.Transparent,
            Foreground = accent ? Brushes.White : ProductVisuals.Text, BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand
        };
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(9));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new Binding("HorizontalContentAlignment") { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
        border.AppendChild(presenter);
        button.Template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        // Hover feedback is done by lowering opacity, since the custom template has no triggers.
        button.MouseEnter += (_, _) => button.Opacity = 0.78;
        button.MouseLeave += (_, _) => button.Opacity = 1;
        button.Click += async (_, _) => { try { await action(); } catch (Exception ex) { MessageBox.Show(Window.GetWindow(button), StudioUserText.Reason(ex), "操作未完成"); } };
        AutomationProperties.SetName(button, name);
        return button;
    }
    /// <summary>
    /// Spec is set for tools made from home specs and null for owner extras; ChooseToolAsync picks
    /// the opening call by that.
    /// </summary>
    private sealed record Tool(string Key, string Name, string Category, string Description, System.Windows.Media.ImageSource Icon, MainWindow.WorkflowToolSpec? Spec);
    /// <summary>
    /// One embedded dialog with its view; Closed is the source behind the task HostAsync returned.
    /// </summary>
    private sealed record Workspace(
        string Identity,
        UtilityDialog Dialog,
        FrameworkElement View,
        TaskCompletionSource<bool?> Closed)
    {
        /// <summary>
        /// Used as the display text when the record appears as a combo box item.
        /// </summary>
        public override string ToString() => Dialog.Title;
    }
}
