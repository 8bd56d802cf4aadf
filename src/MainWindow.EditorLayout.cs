/*
 * Builds the editor screen's visual tree in code: a root grid with a header row, a resizable
 * workspace and a fixed status strip. BuildEditor places the library, player and property panes in
 * a five-column grid with splitters between them, and puts a timeline/queue tab control below a
 * row splitter, wrapping each pane in the shared Surface card. BuildTopbar fills the branding,
 * navigation and controls fields, wires the tool buttons to their popups through a local Menu
 * helper, and guards the cancel and primary buttons with the shared run state (current, batch,
 * primaryPending). BuildLibrary binds sourceGrid to jobs and lays an empty-library hint over a
 * file-drop canvas. Size changes on the root, workspace and header re-run RecalculateEditorLayout,
 * and size changes on the top bar re-run LayoutHeader.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace VideoWorkbench;

public sealed partial class MainWindow
{
    /// <summary>
    /// Created once with the window. BuildLibrary adds its glyph and caption and stacks it above
    /// the media cards in the library canvas.
    /// </summary>
    private readonly StackPanel emptyLibrary = new() { VerticalAlignment = VerticalAlignment.Center };
    private Grid BuildEditor()
    {
        // Root rows: the header sizes to content but is at least 52 px, the workspace takes all
        // remaining height, and the status strip is fixed at 40 px.
        Grid root = new()
        {
            RowDefinitions =
            {
                new RowDefinition { Height = GridLength.Auto, MinHeight = 52 },
                new RowDefinition { Height = new GridLength(1, GridUnitType.Star) },
                new RowDefinition { Height = new GridLength(40) }
            }
        };

        // The topbar sits inside a StackPanel, so the header's height follows the bar. Its
        // SizeChanged event also feeds the layout recalculation below.
        StackPanel header = new();
        header.Children.Add(BuildTopbar());
        root.Children.Add(header);
        Grid workspace = new() { Margin = new Thickness(8, 2, 8, 0) };
        // As declared, the panes split height 3.8 : 1.8 around an 8 px splitter row. Example: with
        // 600 px, 592 px remain after the gap; the lower share (592 × 1.8 / 5.6 ≈ 190) is below
        // its 230 px minimum, so the lower pane gets 230 px and the upper gets 362 px.
        workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3.8, GridUnitType.Star), MinHeight = 210 });
        workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        workspace.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1.8, GridUnitType.Star), MinHeight = 230 });
        Grid.SetRow(workspace, 1);
        root.Children.Add(workspace);

        Grid top = new();
        // Panes split width 23 : 51 : 26 with 8 px gutters in columns 1 and 3. Example: 1016 px
        // leaves 1000 px after the gutters, giving 230, 510 and 260 px, each held at or above its
        // minimum.
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(23, GridUnitType.Star), MinWidth = 205 });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(51, GridUnitType.Star), MinWidth = 190 });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        top.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26, GridUnitType.Star), MinWidth = 205 });
        // No column is set here, so the library card lands in column 0.
        top.Children.Add(Surface(BuildLibrary()));
        Border player = Surface(BuildPlayer());
        Grid.SetColumn(player, 2);
        top.Children.Add(player);
        var property = Surface(BuildEditorToolbar());
        Grid.SetColumn(property, 4);
        top.Children.Add(property);
        // Each splitter sits in an 8 px gutter column. PreviousAndNext limits a drag to the two
        // neighbouring panes, and ShowsPreview applies the new sizes only when the drag is
        // released.
        foreach (int column in new[] { 1, 3 })
        {
            GridSplitter split = new() { Width = 5, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch, Background = Brushes.Transparent, ResizeBehavior = GridResizeBehavior.PreviousAndNext, ResizeDirection = GridResizeDirection.Columns, ShowsPreview = true };
            Grid.SetColumn(split, column); top.Children.Add(split);
        }
        workspace.Children.Add(top);
        // The window, the workspace and the header can each change size on their own, so all three
        // subscribe and run the same recalculation with the same workspace and header.
        root.SizeChanged += (_, _) => RecalculateEditorLayout(workspace, header); workspace.SizeChanged += (_, _) => RecalculateEditorLayout(workspace, header); header.SizeChanged += (_, _) => RecalculateEditorLayout(workspace, header);
        // This splitter sits in the 8 px gutter row and moves height between the upper panes and
        // the tab area.
        GridSplitter workspaceSplit = new() { Height = 5, HorizontalAlignment = HorizontalAlignment.Stretch, Background = Brushes.Transparent, ResizeBehavior = GridResizeBehavior.PreviousAndNext, ResizeDirection = GridResizeDirection.Rows, ShowsPreview = true };
        Grid.SetRow(workspaceSplit, 1); workspace.Children.Add(workspaceSplit);

        TabControl tabs = new() { Background = Panel, BorderThickness = new Thickness(0), Foreground = Foreground };
        tabs.Items.Add(new TabItem { Header = "时间轴", Content = BuildTimeline() });
        tabs.Items.Add(new TabItem { Header = "批量任务", Content = BuildQueue() });
        // The tab control is stored in editorTabs so that other members can reach it after the
        // build.
        editorTabs = tabs;
        Border timelineSurface = Surface(tabs);
        Grid.SetRow(timelineSurface, 2);
        workspace.Children.Add(timelineSurface);

        // The status strip uses the root's last row. The assistant entry is docked right and added
        // first, so the status text, added last, fills the remaining width under DockPanel's
        // default last-child fill.
        DockPanel statusPanel = new() { Margin = new Thickness(12, 0, 12, 0) };
        Grid.SetRow(statusPanel, 2); root.Children.Add(statusPanel);
        Button assistantEntry = BuildAssistantEntry();
        DockPanel.SetDock(assistantEntry, Dock.Right);
        statusPanel.Children.Add(assistantEntry);
        status.Foreground = Muted;
        status.Margin = new Thickness(0, 0, 12, 0);
        statusPanel.Children.Add(status);
        return root;
    }

    /// <summary>
    /// Shared card chrome for every pane. ClipToBounds keeps oversized content inside the border's
    /// layout box.
    /// </summary>
    private static Border Surface(UIElement child) => new()
    {
        Background = Panel,
        BorderBrush = ColorBrush("#2D2D2D"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Child = child,
        ClipToBounds = true
    };

    /// <summary>
    /// Base caption style. Callers change size and margin afterwards, as BuildTopbar does for the
    /// product title.
    /// </summary>
    private static TextBlock SectionTitle(string text) => new()
    {
        Text = text,
        FontWeight = FontWeights.SemiBold,
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center
    };

    private UIElement BuildTopbar()
    {
        // The outer star columns are equal, so the auto-width middle column holding the back
        // button stays centred. Only row 0 is used by the children placed here; the empty auto
        // rows have no height.
        Grid bar = new() { Margin = new Thickness(18, 8, 14, 8) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        bar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Column 0 holds the branding strip, which collects the logo, title, version badge, mode
        // switch and account controls.
        branding = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        branding.Children.Add(Brand.CreateLogo(27));
        // The lambda returns a completed task to fit the button helper's async signature. The
        // plain text content is then replaced by an icon-and-text stack.
        back = Button("退出编辑", () => { ShowProductHome(); return Task.CompletedTask; });
        back.Content = LibraryActionContent("退出编辑", "M10,3 L4,9 L10,15 M4,9 L17,9"); back.ToolTip = "返回首页，保留当前素材、时间轴和正在处理的任务";
        back.Background = ProductVisuals.Brush("#DEE3F5"); back.Foreground = ProductVisuals.Accent; back.BorderBrush = ProductVisuals.Brush("#BAC3E5"); back.FontWeight = FontWeights.SemiBold; back.Padding = new Thickness(16, 9, 16, 9); back.Margin = new Thickness(12, 0, 12, 0); back.VerticalAlignment = VerticalAlignment.Center;
        System.Windows.Automation.AutomationProperties.SetName(back, "退出编辑，返回首页"); Grid.SetColumn(back, 1); bar.Children.Add(back);
        var titleStack = branding;
        var title = SectionTitle("马上爆量 V5");
        title.Margin = new Thickness(8, 0, 8, 0);
        title.FontSize = 14;
        titleStack.Children.Add(title);
        titleStack.Children.Add(new Border { Background = ColorBrush("#303030"), CornerRadius = new CornerRadius(4), Padding = new Thickness(5, 2, 5, 2), Child = new TextBlock { Text = "3.0", Foreground = Accent, FontSize = 10, VerticalAlignment = VerticalAlignment.Center }, VerticalAlignment = VerticalAlignment.Center });
        // The way into the beginner view, whose “大师模式” comes back here. Its saved session is
        // read the first time, or again after the workspace plan held the pages.
        Button beginner = Button("小白模式", async () => { SetCreationMode(true); if (!beginnerReady || workspacePlanSession) await InitializeCreationModesAsync(); });
        beginner.ToolTip = "按步骤一键制作，可随时点击“大师模式”返回"; beginner.Margin = new Thickness(10, 0, 0, 0);
        titleStack.Children.Add(beginner);
        // In diagnostic mode the account label and logout button are left out. The branding strip
        // is added to the bar in both branches.
        if (!diagnostic)
        {
            account.Margin = new Thickness(14, 0, 10, 0);
            account.Foreground = Muted;
            titleStack.Children.Add(account);
            Button logout = Button("退出登录", LogoutAsync);
            logout.ToolTip = "退出当前账号，返回登录页面";
            logout.Padding = new Thickness(10, 4, 10, 4);
            titleStack.Children.Add(logout);
            DockPanel.SetDock(branding, Dock.Left);
            bar.Children.Add(branding);
        }
        else { DockPanel.SetDock(branding, Dock.Left); bar.Children.Add(branding); }
        // The right-aligned column 2 holds the tool group, then cancel, then the primary action,
        // in the order they are added.
        controls = new WrapPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        Grid.SetColumn(controls, 2);
        bar.Children.Add(controls);

        // The navigation WrapPanel goes inside the dark rounded border, so the tool buttons wrap
        // inside that strip when space is short.
        navigation = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // The tools form one compact command group. Putting every control in
        // a continuous dark strip prevents the right side from reading as a button box.
        controls.Children.Add(new Border { Child = navigation, Background = ColorBrush("#1D1D1D"), BorderBrush = ColorBrush("#333333"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(11), Padding = new Thickness(3), Margin = new Thickness(0, 3, 12, 3) });
        Button settings = Button("设置", OpenTornerexSettingsAsync); settings.ToolTip = "设置账号和可用模型";
        Button history = Button("历史", OpenHistoryAsync);
        // Each click flips IsOpen, so a second click on the same button closes its popup.
        Button queueButton = new() { ToolTip = "任务中心：进度、暂停与继续" }; queueButton.Click += (_, _) => queuePopup.IsOpen = !queuePopup.IsOpen;
        Button budgetButton = new(); budgetButton.Click += (_, _) => budgetPopup.IsOpen = !budgetPopup.IsOpen;
        SetToolGlyph(settings, "设置", "M9,2 L11,3 L14,2 L16,5 L15,7 L17,9 L16,12 L14,12 L12,15 L9,14 L6,16 L3,13 L4,10 L2,8 L3,5 L6,5 Z M7,8 A3,3 0 1 0 13,8 A3,3 0 1 0 7,8");
        SetToolGlyph(history, "历史", "M3,5 A7,7 0 1 1 2,11 M3,1 L3,5 L7,5 M9,5 L9,9 L12,11");
        SetToolGlyph(queueButton, "任务", "M3,3 L15,3 L15,16 L3,16 Z M6,6 L12,6 M6,10 L12,10 M6,13 L10,13");
        SetToolGlyph(budgetButton, "预算", "M3,5 L15,5 L15,15 L3,15 Z M4,5 L4,2 L13,2 L13,5 M11,9 L16,9 L16,12 L11,12 Z");
        Button helpButton = new(); SetToolGlyph(helpButton, "帮助", "M2,6 A7,7 0 0 1 15,5 M15,1 L15,5 L11,5 M16,12 A7,7 0 0 1 3,13 M3,17 L3,13 L7,13"); helpButton.ToolTip = "使用帮助与常见问题"; helpButton.Click += (_, _) => helpPopup.IsOpen = !helpPopup.IsOpen;
        SetToolGlyph(updateButton, "更新", "M2,6 A7,7 0 0 1 15,5 M15,1 L15,5 L11,5 M16,12 A7,7 0 0 1 3,13 M3,17 L3,13 L7,13");
        // Update checks run through SafeAsync, the same wrapper the primary and drop paths use.
        updateButton.Click += async (_, _) => await SafeAsync(CheckUpdateAsync);
        // Each popup lists the dialogs its button stands for; choosing one closes the popup first.
        void Menu(Popup popup, Button anchor, params (string Name, Func<Task> Open)[] items)
        {
            StackPanel list = new();
            // The foreach variable is fresh on each pass, so each entry's lambda opens its own
            // item.
            foreach (var item in items) { Button entry = Button(item.Name, () => { popup.IsOpen = false; return item.Open(); }); entry.HorizontalContentAlignment = HorizontalAlignment.Left; entry.Background = Brushes.Transparent; entry.BorderThickness = new Thickness(0); entry.Padding = new Thickness(10, 8, 10, 8); list.Children.Add(entry); }
            // The popup is anchored to its tool button, with a 6 px vertical offset as a gap.
            popup.PlacementTarget = anchor; popup.VerticalOffset = 6;
            popup.Child = new Border { MinWidth = 180, Background = ColorBrush("#292929"), BorderBrush = ColorBrush("#4C4C4C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(12), Padding = new Thickness(8), Margin = new Thickness(6), Child = list };
        }
        Menu(queuePopup, queueButton, ("任务中心", OpenTasksAsync));
        Menu(budgetPopup, budgetButton, ("费用与预算", OpenSpendingAsync));
        Menu(helpPopup, helpButton, ("使用帮助", ShowProductHelpAsync), ("使用引导与一键排查", () => OpenUtilityAsync("guide")));
        // Buttons are added in display order, queue first and history last, which differs from the
        // order in which they are created above.
        foreach (Button tool in new[] { queueButton, budgetButton, helpButton, settings, updateButton, history }) navigation.Children.Add(tool);
        cancel.Margin = new Thickness(0, 0, 8, 0);
        // Only a Yes answer goes on. With no current task the null-conditional call does nothing,
        // and a failure from Cancel is shown in the status line instead of escaping the handler.
        cancel.Click += (_, _) =>
        {
            if (MessageBox.Show(this, "任务已停止。已完成的镜头会保存；未完成镜头可稍后继续。", "停止任务？", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            try { current?.Cancel(); }
            catch (Exception e) { status.Text = StudioUserText.Reason(e); }
        };
        controls.Children.Add(cancel);

        primary.Background = Accent;
        primary.Foreground = ColorBrush("#082B29");
        primary.BorderBrush = Accent;
        primary.FontWeight = FontWeights.SemiBold;
        primary.Padding = new Thickness(20, 7, 20, 7);
        primary.Click += (_, _) =>
        {
            // The first two guards refuse silently. Only an active batch explains the refusal in
            // the status line.
            if (current != null) return;
            if (primaryPending) return;
            // Do not let a stale status label such as an already reported
            // transient failure invert the operation class chosen by the user.
            // An active local batch refreshes its state from jobs; a primary
            // action is always the batch-generation action of the current editor.
            // Resume/retry is exposed by Task Center for individual shots.
            if (batch != null) { status.Text = "当前任务仍在处理。请等待完成，或使用“停止”。"; return; }
            // The returned task is not awaited, so the click handler returns at once.
            SafeAsync(() => RunExportCommandAsync());
        };
        controls.Children.Add(primary);

        // Re-runs header layout each time the bar's size changes.
        bar.SizeChanged += (_, _) => LayoutHeader();
        return bar;
    }

    private UIElement BuildLibrary()
    {
        // Dock order matters: the title and the import buttons dock to the top, the tool row docks
        // to the bottom, and the canvas, added last, fills what is left.
        DockPanel panel = new() { Margin = new Thickness(14, 0, 14, 12) };
        DockPanel head = new() { Height = 44 };
        head.Children.Add(SectionTitle("素材库"));
        DockPanel.SetDock(head, Dock.Top);
        panel.Children.Add(head);

        // Two uniform columns give import and folder equal width. The import button's 5 px right
        // margin makes the gap between them.
        UniformGrid actions = new() { Columns = 2, Margin = new Thickness(0, 0, 0, 10) };
        var addFile = Button("＋ 导入", AddFilesAsync);
        addFile.Background = ColorBrush("#3B3B3B"); addFile.Foreground = Accent;
        addFile.Margin = new Thickness(0, 0, 5, 0);
        actions.Children.Add(addFile);
        addFile.Content = LibraryActionContent("导入", "M9,2 L9,11 M5.5,7.5 L9,11 L12.5,7.5 M3,9 L2,9 Q1,9 1,10 L1,14 Q1,16 3,16 L15,16 Q17,16 17,14 L17,10 Q17,9 16,9 L15,9");
        System.Windows.Automation.AutomationProperties.SetName(addFile, "导入素材");
        Button addFolder = Button("文件夹", AddFolderAsync);
        addFolder.Content = LibraryActionContent("文件夹", "M1.5,6 L1.5,4 Q1.5,2.5 3,2.5 L6.5,2.5 Q7,2.5 7.5,3 L9,4.5 L15,4.5 Q16.5,4.5 16.5,6 L16.5,13.5 Q16.5,15.5 14.5,15.5 L3.5,15.5 Q1.5,15.5 1.5,13.5 Z M1.5,6 L16.5,6");
        System.Windows.Automation.AutomationProperties.SetName(addFolder, "导入文件夹");
        actions.Children.Add(addFolder);
        DockPanel.SetDock(actions, Dock.Top);
        panel.Children.Add(actions);

        DockPanel tools = new() { Margin = new Thickness(0, 8, 0, 0) };
        // The collection expression copies the current selection into an array before the call, so
        // the list handed over does not change as items are removed.
        Button remove = Button("移除", () => RemoveLibraryAsync([.. sourceGrid.SelectedItems.Cast<TranscodeJob>()], true));
        remove.Padding = new Thickness(10, 3, 10, 3);
        tools.Children.Add(remove);
        Button screenRecord = new()
        {
            Content = "屏幕录制",
            Margin = new Thickness(8, 0, 0, 0),
            Padding = new Thickness(10, 3, 10, 3)
        };
        // This button goes through RegisterEditorTool instead of the Button helper. Its initial
        // text content is replaced on the next line.
        RegisterEditorTool(screenRecord, OpenScreenRecordingAsync);
        screenRecord.Content = LibraryActionContent("屏幕录制", "M2,3 L16,3 L16,12 L2,12 Z M9,12 L9,16 M5,16 L13,16 M7,5 L12,8 L7,10 Z");
        System.Windows.Automation.AutomationProperties.SetName(screenRecord, "屏幕录制");
        tools.Children.Add(screenRecord);
        var hint = Label("支持多选、拖入"); hint.Foreground = Muted; hint.VerticalAlignment = VerticalAlignment.Center; hint.HorizontalAlignment = HorizontalAlignment.Right;
        tools.Children.Add(hint);
        // The hint shows only when the tool row is at least 285 px wide. At 280 px it collapses,
        // leaving the two buttons.
        tools.SizeChanged += (_, _) => hint.Visibility = tools.ActualWidth >= 285 ? Visibility.Visible : Visibility.Collapsed;
        DockPanel.SetDock(tools, Dock.Bottom);
        panel.Children.Add(tools);

        // Each job becomes one headerless 72 px row, drawn by the MediaTile template in a single
        // star-width column.
        sourceGrid.HeadersVisibility = DataGridHeadersVisibility.None;
        sourceGrid.RowHeight = 72;
        sourceGrid.ItemsSource = jobs;
        sourceGrid.Columns.Add(new DataGridTemplateColumn { CellTemplate = (DataTemplate)Resources["MediaTile"], Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        // Later children draw on top, so the empty guide overlays the media cards in the same grid
        // cell.
        var sourceCanvas = new Grid();
        sourceCanvas.Children.Add(BuildMediaCards());
        var empty = Label("▧", 36); empty.Foreground = ColorBrush("#797979"); empty.HorizontalAlignment = HorizontalAlignment.Center;
        emptyLibrary.Children.Add(empty);
        var emptyText = Label("拖入视频、图片或音频\n开始创作你的作品", 11, new Thickness(0, 8, 0, 0)); emptyText.Foreground = Muted; emptyText.TextAlignment = TextAlignment.Center;
        emptyLibrary.Children.Add(emptyText);
        // The empty library guide takes no hits, so the underlying library
        // canvas receives the drop through its visual bounds.
        emptyLibrary.IsHitTestVisible = false;
        sourceCanvas.Children.Add(emptyLibrary);
        sourceCanvas.AllowDrop = true;
        // Copy is offered only for file drops while no task, batch or pending primary action is
        // running. Every other case shows no-drop, and the event is marked handled either way.
        sourceCanvas.DragOver += (_, e) => { e.Effects = current == null && batch == null && !primaryPending && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None; e.Handled = true; };
        sourceCanvas.Drop += async (_, e) =>
        {
            // The drop re-checks the busy state and also refuses while logging out or exiting.
            // DragOver does not test those two, so such a drop is accepted visually but ignored
            // here.
            if (current != null || batch != null || primaryPending || loggingOut || exiting) return;
            object? data = e.Data.GetData(DataFormats.FileDrop);
            // Drop data that is not a string array of paths is ignored.
            if (data is string[] files) await SafeAsync(() => AddPathsAsync(files));
        };
        panel.Children.Add(sourceCanvas);
        return panel;
    }

    /// <summary>
    /// Builds the icon-and-label content used by library and topbar buttons. Geometry.Parse throws
    /// on malformed path data, and the path is stroked only, with no fill.
    /// </summary>
    private static UIElement LibraryActionContent(string title, string geometry)
    {
        StackPanel stack = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        Path icon = new() { Data = Geometry.Parse(geometry), Width = 16, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Margin = new Thickness(0, 0, 7, 0), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // The stroke binds to the Foreground of the nearest ancestor Button, so the icon follows
        // the button's text colour, for example Accent on the import button. Outside a Button the
        // binding finds no source and the stroke stays unset.
        icon.SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
        stack.Children.Add(icon);
        stack.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
        return stack;
    }
}
