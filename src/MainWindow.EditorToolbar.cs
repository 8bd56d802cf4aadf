/*
 * Builds the editor's tool panel: a heading with a category radio group and a search box, above a
 * scrolling stack of tool groups. Each group is a StackPanel stored in toolGroups under a category
 * key and holds one or more WrapPanels of thumbnail buttons. Every button gets an icon from
 * CreateIosToolIcon and its async handler through RegisterEditorTool. Some buttons made by helper
 * methods are later moved between WrapPanels, so the helpers must run before the moves. Resize
 * handlers rewrite the shared icon-size resources and the button and cell sizes, and choosing a
 * category stores it and reapplies the search filter.
 */
using Microsoft.Win32;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Returns a DockPanel whose header is docked to the top. The scroller is added last, so it
    /// fills the remaining space under DockPanel's default LastChildFill. The build also fills
    /// toolCategories, toolGroups, studioTools, workflowShortcuts and advancedShortcuts.
    /// </summary>
    private UIElement BuildEditorToolbar()
    {
        // Seeds both sizing resources so the keys exist before any handler runs; UpdateToolSizing
        // overwrites them at the end of the build and on every window resize.
        Resources["ToolIconSize"] = 36.0;
        Resources["ToolIconRowHeight"] = new GridLength(36);
        SizeChanged += delegate
        {
            UpdateToolSizing();
        };
        var panel = new DockPanel { Margin = new Thickness(12, 4, 12, 12) };
        // The resize handler below captures the variable rather than its value, so it sees the
        // grid assigned further down.
        UniformGrid menu = null!;
        SizeChanged += delegate
        {
            double width = panel.ActualWidth;
            // Width thresholds, for example: 250 gives 2 columns, 350 gives 3 and 380 or more
            // gives 4. The initial value of 6 holds only until this handler first runs.
            int compactColumns = width < 300 ? 2 : width < 380 ? 3 : 4;
            // Assigns only when the count changes, so repeated resizes at the same breakpoint
            // leave the grid untouched.
            if (menu.Columns != compactColumns) menu.Columns = compactColumns;
        };
        var headingRow = new DockPanel { LastChildFill = true };
        var title = SectionTitle("工具");
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new(0, 0, 12, 0);
        DockPanel.SetDock(title, Dock.Left);
        headingRow.Children.Add(title);

        menu = new UniformGrid { Columns = 6, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center };
        // A GroupName unique to this build keeps these radios mutually exclusive only among
        // themselves.
        string groupName = "ToolCategory" + Guid.NewGuid().ToString("N");
        // Item1 is the key passed to FilterTools and stored in toolCategories, Item2 is the
        // visible label and Item3 is the tooltip. 全部 has no matching entry in toolGroups.
        foreach (var category in new[] { ("全部", "全部", "显示所有基础工具"), ("常用", "常用", "裁剪、转码、配音与内容制作"), ("增强", "增强", "画面、人声、动画、调色与修复"), ("项目", "项目", "项目管理、音乐、分组与发布"), ("字幕", "字幕", "字幕、镜头、批注与编排"), ("AI", "AI", "本机对齐、分离、跟踪与清除字幕") })
        {
            var radio = new RadioButton { Content = category.Item2, GroupName = groupName, Style = (Style)Resources["ToolCategoryButton"], FontSize = 10.5, ToolTip = category.Item3 };
            AutomationProperties.SetName(radio, "工具分类 · " + category.Item2);
            // Checked fires only for the radio that becomes selected, so each category switch
            // triggers exactly one filter pass.
            radio.Checked += (_, _) => FilterTools(category.Item1);
            toolCategories.Add(category.Item1, radio);
            menu.Children.Add(radio);
        }
        headingRow.Children.Add(new Border { Background = ColorBrush("#171717"), BorderBrush = ColorBrush("#383838"), BorderThickness = new(1), CornerRadius = new(10), Padding = new(3), Margin = new(0, 5, 0, 5), Child = menu });
        // Between 280 and 500 exclusive (for example 400) the grid gets Dock.Bottom, Stretch
        // alignment and a top margin of 7. At 280 or less, or at 500 or more, it gets Dock.Right,
        // Right alignment and no margin.
        headingRow.SizeChanged += (_, _) =>
        {
            double width = headingRow.ActualWidth;
            bool stackCategories = width > 280 && width < 500;
            if (stackCategories)
            {
                DockPanel.SetDock(menu, Dock.Bottom);
                menu.HorizontalAlignment = HorizontalAlignment.Stretch;
                menu.Margin = new(0, 7, 0, 0);
            }
            else
            {
                DockPanel.SetDock(menu, Dock.Right);
                menu.HorizontalAlignment = HorizontalAlignment.Right;
                menu.Margin = new(0);
            }
        };

        var headingBand = new Border
        {
            MinHeight = 38,
            Child = headingRow
        };
        var toolHeader = new StackPanel();
        toolHeader.Children.Add(headingBand);
        toolHeader.Children.Add(BuildToolSearch());
        // The header is added before the scroller, so the scroller becomes the last child and
        // takes the remaining height.
        DockPanel.SetDock(toolHeader, Dock.Top);
        panel.Children.Add(toolHeader);
        var toolStructure = new StackPanel();

        // This WrapPanel holds the 常用 tools. The 66x74 cell size is only a starting value, because
        // UpdateToolSizing rewrites ItemWidth, ItemHeight and Margin for every WrapPanel directly
        // inside a group.
        var group = new WrapPanel { ItemWidth = 66, ItemHeight = 74, Margin = new(0, 14, 0, 0) };
        var commonTools = new StackPanel();
        commonTools.Children.Add(group);
        toolStructure.Children.Add(commonTools);
        toolGroups.Add("常用", commonTools);
        // These panels are placed later: studioGroup under 字幕, contentGroup under AI, productGroup
        // under 项目 and editGroup under 增强.
        var studioGroup = new WrapPanel { ItemWidth = 66, ItemHeight = 74, Margin = new(0, 14, 0, 0) };
        var contentGroup = new WrapPanel { ItemWidth = 66, ItemHeight = 74, Margin = new(0, 14, 0, 0) };
        var productGroup = new WrapPanel { ItemWidth = 66, ItemHeight = 74, Margin = new(0, 14, 0, 0) };
        var editGroup = new WrapPanel { ItemWidth = 66, ItemHeight = 74, Margin = new(0, 14, 0, 0) };

        // transcodeTool and the buttons after it are existing fields configured here rather than
        // created. Tag carries the thumbnail ImageSource.
        transcodeTool.Style = (Style)Resources["ToolThumbnailButton"];
        transcodeTool.Content = "重新转码";
        transcodeTool.Tag = CreateTranscodeThumbnail();
        transcodeTool.Width = 60;
        transcodeTool.Height = 68;
        transcodeTool.Margin = new(0, 0, 6, 6);
        AutomationProperties.SetName(transcodeTool, "重新转码");
        // RegisterEditorTool pairs the button with the Func<Task> it should run.
        RegisterEditorTool(transcodeTool, OpenRetranscodeAsync);
        group.Children.Add(transcodeTool);
        cropTool.Style = (Style)Resources["ToolThumbnailButton"];
        cropTool.Content = "基础裁剪";
        cropTool.Tag = CreateCropThumbnail();
        cropTool.Width = 60;
        cropTool.Height = 68;
        cropTool.Margin = new(0, 0, 6, 6);
        AutomationProperties.SetName(cropTool, "基础裁剪");
        RegisterEditorTool(cropTool, OpenBasicCropAsync);
        group.Children.Add(cropTool);
        creativeTool.Style = (Style)Resources["ToolThumbnailButton"];
        creativeTool.Content = "画面改编";
        creativeTool.Tag = CreateIosToolIcon(c => { var p = ToolIconPen(); c.DrawRoundedRectangle(null, p, new Rect(29, 32, 70, 64), 7, 7); c.DrawGeometry(null, p, Geometry.Parse("M47,59 L58,59 M52.5,53.5 L52.5,64.5 M67,76 L85,76 M76,67 L76,85 M89,21 L89,37 M81,29 L97,29")); });
        creativeTool.Width = 60;
        creativeTool.Height = 68;
        creativeTool.Margin = new(0, 0, 6, 6);
        AutomationProperties.SetName(creativeTool, "画面改编");
        RegisterEditorTool(creativeTool, OpenCreativeAsync);
        group.Children.Add(creativeTool);
        dubbingTool.Style = (Style)Resources["ToolThumbnailButton"];
        dubbingTool.Content = "替换配音";
        dubbingTool.Tag = CreateIosToolIcon(c => { var p = ToolIconPen(); c.DrawRoundedRectangle(null, p, new Rect(52, 27, 24, 47), 12, 12); c.DrawGeometry(null, p, Geometry.Parse("M42,60 L42,66 C42,95 86,95 86,66 L86,60 M64,88 L64,102 M50,102 L78,102 M35,37 L25,37 M31,31 L25,37 L31,43 M93,91 L103,91 M97,85 L103,91 L97,97")); });
        dubbingTool.Width = 60;
        dubbingTool.Height = 68;
        dubbingTool.Margin = new(0, 0, 6, 6);
        AutomationProperties.SetName(dubbingTool, "替换配音");
        RegisterEditorTool(dubbingTool, OpenDubbingAsync);
        group.Children.Add(dubbingTool);
        semanticTool.Style = (Style)Resources["ToolThumbnailButton"];
        semanticTool.Content = "语义改编";
        semanticTool.Tag = CreateIosToolIcon(c => { var p = ToolIconPen(); c.DrawGeometry(null, p, Geometry.Parse("M35,35 L85,35 M35,57 L67,57 M35,79 L85,79 M83,49 L98,57 L83,65 M48,93 L33,101 L48,109 M33,101 L90,101")); });
        semanticTool.Margin = new(0, 0, 6, 6);
        AutomationProperties.SetName(semanticTool, "语义改编");
        RegisterEditorTool(semanticTool, OpenSemanticAsync);
        group.Children.Add(semanticTool);
        coverTool.Style = (Style)Resources["ToolThumbnailButton"];
        coverTool.Content = "修改封面";
        coverTool.Tag = CreateIosToolIcon(c => { var p = ToolIconPen(); c.DrawRoundedRectangle(null, p, new Rect(29, 27, 70, 75), 9, 9); c.DrawEllipse(null, p, new Point(49, 47), 7, 7); c.DrawGeometry(null, p, Geometry.Parse("M38,78 L53,62 L69,78 L84,61 L91,69 M39,91 L82,91")); });
        coverTool.Margin = new(0, 0, 6, 6);
        AutomationProperties.SetName(coverTool, "修改封面");
        RegisterEditorTool(coverTool, OpenCoverAsync);
        group.Children.Add(coverTool);
        workflowTool.Style = (Style)Resources["ToolThumbnailButton"];
        workflowTool.Content = "智能编排";
        workflowTool.Tag = CreateIosToolIcon(c => { var p = ToolIconPen(); c.DrawRoundedRectangle(null, p, new Rect(27, 29, 74, 66), 9, 9); c.DrawGeometry(null, p, Geometry.Parse("M38,46 L89,46 M38,61 L57,61 M67,61 L89,61 M38,79 L73,79 M82,105 L97,105 M90,98 L90,112")); });
        workflowTool.Margin = new(0, 0, 6, 6);
        AutomationProperties.SetName(workflowTool, "智能编排");
        RegisterEditorTool(workflowTool, OpenWorkflowAsync);
        group.Children.Add(workflowTool);
        // Each tuple is a display name, icon path data and handler. The Func<Task> casts give
        // every tuple the same type, so the array can be inferred.
        foreach (var entry in new[] { ("多角色配音", "M43,29 A12,12 0 1 0 43,30 M84,29 A12,12 0 1 0 84,30 M24,76 C24,47 61,47 61,76 M67,76 C67,47 104,47 104,76 M40,98 L47,88 L54,107 L63,82 L73,107 L81,91 L89,98", (Func<Task>)OpenCharacterVoicesAsync), ("前后对比", "M27,30 L101,30 L101,100 L27,100 Z M64,30 L64,100 M37,61 L53,72 L37,83 Z M76,61 L92,72 L76,83 Z", (Func<Task>)OpenComparisonAsync), ("成品检查", "M31,28 L90,28 L90,101 L31,101 Z M43,45 L75,45 M43,59 L65,59 M46,79 L57,90 L80,66", (Func<Task>)OpenQualityAsync), ("一键创作", "M28,100 L78,50 M72,44 L84,56 M88,22 L88,38 M80,30 L96,30 M102,56 L102,68 M96,62 L108,62 M42,28 L42,40 M36,34 L48,34", (Func<Task>)OpenPipelineAsync) })
        {
            var item = entry;
            // The icon lambda captures this iteration's tuple, so each button draws its own path.
            var studioButton = new Button { Style = (Style)Resources["ToolThumbnailButton"], Content = item.Item1, Width = 60, Height = 68, Margin = new(0, 0, 6, 6), Tag = CreateIosToolIcon(c => c.DrawGeometry(null, ToolIconPen(), Geometry.Parse(item.Item2))) };
            AutomationProperties.SetName(studioButton, item.Item1);
            RegisterEditorTool(studioButton, item.Item3);
            // studioTools is keyed by the display name.
            studioTools.Add(item.Item1, studioButton);
            group.Children.Add(studioButton);
        }

        var experienceBlock = new StackPanel();
        toolStructure.Children.Add(experienceBlock);
        toolGroups.Add("增强", experienceBlock);
        Section(experienceBlock, "");
        experienceBlock.Children.Add(editGroup);
        // AddCreatorTools and the AddExperienceTool calls fill editGroup. The names passed to
        // AddExperienceTool are the keys read back from experienceTools below.
        AddCreatorTools(editGroup);
        AddExperienceTool(editGroup, "手机兼容", "M43,20 L86,20 L86,108 L43,108 Z M57,96 L72,96 M54,48 L63,58 L79,38", OpenPhoneCompatibilityAsync);
        AddExperienceTool(editGroup, "智能构图", "M20,42 L20,20 L42,20 M86,20 L108,20 L108,42 M108,86 L108,108 L86,108 M42,108 L20,108 L20,86 M50,30 L78,30 L78,98 L50,98 Z", OpenSmartFramingAsync);
        AddExperienceTool(editGroup, "平台预设", "M22,22 L106,22 L106,83 L22,83 Z M46,104 L82,104 M64,83 L64,104 M38,42 L53,57 L85,37", OpenPlatformPresetAsync);
        AddExperienceTool(editGroup, "音量统一", "M25,52 L25,76 L40,76 L62,94 L62,34 L40,52 Z M76,45 L76,83 M89,54 L89,74 M102,61 L102,67", OpenLoudnessAsync);
        AddExperienceTool(editGroup, "轨道波形", "M22,56 L22,72 M36,42 L36,86 M50,24 L50,104 M64,45 L64,83 M78,35 L78,93 M92,51 L92,77 M106,59 L106,69", OpenWaveformAsync);
        AddExperienceTool(editGroup, "直接录音", "M52,22 Q64,12 76,22 L76,65 Q64,79 52,65 Z M38,55 L38,65 Q64,105 90,65 L90,55 M64,91 L64,111 M46,111 L82,111", OpenDirectRecordingAsync);
        AddExperienceTool(editGroup, "包装模板", "M20,25 L108,25 L108,103 L20,103 Z M20,43 L108,43 M35,58 L93,58 M35,73 L76,73 M87,84 L99,84 L99,95 L87,95 Z", OpenPackagingTemplateAsync);
        AddExperienceTool(editGroup, "曲线变速", "M22,22 L22,104 L108,104 M30,89 C51,89 45,35 69,35 C89,35 88,81 105,55 M98,51 L108,51 L108,62", OpenSpeedCurveAsync);
        var projectGroup = new StackPanel();
        toolStructure.Children.Add(projectGroup);
        toolGroups.Add("项目", projectGroup);
        Section(projectGroup, "");
        projectGroup.Children.Add(productGroup);
        // AddUtilityTools has to run before the moves below, because they look up its entries in
        // utilityTools by key.
        AddUtilityTools(productGroup);
        // A UIElement can have only one visual parent, so each button is removed from editGroup
        // before it is added to another panel.
        foreach (var name in new[] { "平台预设", "包装模板" })
        {
            editGroup.Children.Remove(experienceTools[name]);
            productGroup.Children.Add(experienceTools[name]);
        }
        // Trace of the resulting order at the head of group: the three index-0 inserts give
        // smartmix, drama, montage, and the inserts at 1 to 6 then give smartmix, effects,
        // videomix, categorymix, textrewrite, contentextract, dramamix, drama, montage, followed
        // by the buttons added earlier.
        editGroup.Children.Remove(utilityTools["montage"]);
        group.Children.Insert(0, utilityTools["montage"]);
        editGroup.Children.Remove(utilityTools["drama"]);
        group.Children.Insert(0, utilityTools["drama"]);
        editGroup.Children.Remove(utilityTools["smartmix"]);
        group.Children.Insert(0, utilityTools["smartmix"]);
        editGroup.Children.Remove(utilityTools["effects"]);
        group.Children.Insert(1, utilityTools["effects"]);
        editGroup.Children.Remove(utilityTools["videomix"]);
        group.Children.Insert(2, utilityTools["videomix"]);
        editGroup.Children.Remove(utilityTools["categorymix"]);
        group.Children.Insert(3, utilityTools["categorymix"]);
        editGroup.Children.Remove(utilityTools["textrewrite"]);
        group.Children.Insert(4, utilityTools["textrewrite"]);
        editGroup.Children.Remove(utilityTools["contentextract"]);
        group.Children.Insert(5, utilityTools["contentextract"]);
        editGroup.Children.Remove(utilityTools["dramamix"]);
        group.Children.Insert(6, utilityTools["dramamix"]);

        var subtitleGroup = new StackPanel();
        toolStructure.Children.Add(subtitleGroup);
        toolGroups.Add("字幕", subtitleGroup);
        Section(subtitleGroup, "");
        subtitleGroup.Children.Add(studioGroup);
        // Makes one button per shortcut, keyed in workflowShortcuts by shortcut.Entry. The lambdas
        // capture the per-iteration shortcut for both the icon and the handler.
        foreach (var shortcut in WorkflowEntries.Shortcuts)
        {
            var button = new Button { Style = (Style)Resources["ToolThumbnailButton"], Content = shortcut.Name, Width = 60, Height = 68, Margin = new(0, 0, 6, 6), ToolTip = shortcut.Description, Tag = CreateIosToolIcon(canvas => DrawWorkflowShortcutIcon(canvas, shortcut)) };
            AutomationProperties.SetName(button, shortcut.Name);
            RegisterEditorTool(button, () => OpenWorkflowShortcutAsync(shortcut));
            workflowShortcuts.Add(shortcut.Entry, button);
            studioGroup.Children.Add(button);
        }
        // AddProductivityTools receives three panels, so it can add tools to the 项目, 增强 and 字幕
        // groups.
        AddProductivityTools(productGroup, editGroup, studioGroup);
        var aiGroup = new StackPanel();
        toolStructure.Children.Add(aiGroup);
        toolGroups.Add("AI", aiGroup);
        Section(aiGroup, "");
        aiGroup.Children.Add(contentGroup);
        // Path data indexed by (int)entry. Every AdvancedEntry other than ShortVideoPackage must
        // have an integer value from 0 to 3, or the lookup fails when the icon callback runs.
        var advancedSymbols = new[] { "M29,39 L99,39 M29,63 L99,63 M29,87 L99,87 M43,29 L43,97 M77,29 L77,97", "M42,43 A13,13 0 1 0 42,44 M84,43 A13,13 0 1 0 84,44 M22,93 C22,65 61,65 61,93 M67,93 C67,65 106,65 106,93", "M28,47 L28,28 L47,28 M81,28 L100,28 L100,47 M100,81 L100,100 L81,100 M47,100 L28,100 L28,81 M64,46 A12,12 0 1 0 64,47 M43,87 C43,65 85,65 85,87", "M28,32 L100,32 L100,97 L28,97 Z M40,78 L56,78 M69,78 L88,78 M44,108 L99,53" };
        // One button per AdvancedEntry value, in enum order, each keyed in advancedShortcuts and
        // opening OpenAdvancedProductionAsync with its entry.
        foreach (var entry in Enum.GetValues<AdvancedEntry>())
        {
            var button = new Button { Style = (Style)Resources["ToolThumbnailButton"], Content = AdvancedProduction.Name(entry), Width = 60, Height = 68, Margin = new(0, 0, 6, 6), ToolTip = "本机处理，自动安装运行环境，可预览、暂停和撤销。", Tag = CreateIosToolIcon(c => {
                var p = ToolIconPen();
                if (entry == AdvancedEntry.ShortVideoPackage)
                {
                    c.DrawRoundedRectangle(null, p, new Rect(29, 27, 70, 76), 10, 10);
                    c.DrawGeometry(null, p, Geometry.Parse("M29,41 L99,41 M41,28 L41,40 M55,87 L91,51 M77,87 L91,87 L91,73"));
                    // The last stroke uses a separately coloured pen, so it stands out from the
                    // rest of the icon.
                    c.DrawGeometry(null, ToolIconPen(ColorBrush("#FACC15"), 1.6), Geometry.Parse("M65,58 L48,71 L70,84 L70,60"));
                }
                else c.DrawGeometry(null, p, Geometry.Parse(advancedSymbols[(int)entry]));
            }) };
            AutomationProperties.SetName(button, AdvancedProduction.Name(entry));
            RegisterEditorTool(button, () => OpenAdvancedProductionAsync(entry));
            advancedShortcuts.Add(entry, button);
            contentGroup.Children.Add(button);
        }
        // BuildWorkflowToolCards appends to toolStructure and also receives the 常用 panel.
        // UpdateToolSizing skips workflowCardPanel when it resizes the WrapPanels.
        BuildWorkflowToolCards(toolStructure, group);

        toolScroller = Scroll(toolStructure);
        toolScroller.FocusVisualStyle = null;
        // Card sizing follows the scroller's own size as well as the window's height.
        toolScroller.SizeChanged += (_, _) => UpdateWorkflowToolCardSizing();
        panel.Children.Add(toolScroller);
        // Checking 全部 raises Checked, which runs FilterTools, so the first filter pass happens
        // during the build.
        toolCategories["全部"].IsChecked = true;
        UpdateToolSizing();
        return panel;
    }
    /// <summary>
    /// compact is true only when the window has a measured height below 740, so before the first
    /// layout (ActualHeight 0) full sizes apply. At height 700: icon 32, buttons 54 wide and 56
    /// high, cells 60x62, top margin 6. At 800: icon 36, buttons 60x60, cells 66x66, top margin 12.
    /// </summary>
    private void UpdateToolSizing()
    {
        bool compact = ActualHeight > 0 && ActualHeight < 740;
        double icon = compact ? 32 : 36;
        Resources["ToolIconSize"] = icon;
        Resources["ToolIconRowHeight"] = new GridLength(icon);
        // Only guided tools whose Original uses the same ToolThumbnailButton style instance get
        // new button sizes.
        foreach (var tool in guidedTools.Values.Where(tool => ReferenceEquals(tool.Original.Style, Resources["ToolThumbnailButton"])))
        {
            tool.Original.Height = icon + 24;
            tool.Original.Width = compact ? 54 : 60;
        }
        // Only WrapPanels that are direct children of a group StackPanel are resized, so nested
        // panels keep their own sizes.
        foreach (var panel in toolGroups.Values.OfType<Panel>())
            foreach (var wrap in panel.Children.OfType<WrapPanel>().Where(wrap => !ReferenceEquals(wrap, workflowCardPanel)))
            {
                wrap.ItemHeight = icon + 30;
                wrap.ItemWidth = compact ? 60 : 66;
                wrap.Margin = compact ? new(0, 6, 0, 0) : new(0, 12, 0, 0);
            }

        UpdateWorkflowToolCardSizing();
    }

    /// <summary>
    /// Category choice and text search share one filtering pass: the chosen key is kept in
    /// selectedToolCategory and then ApplyToolSearch runs.
    /// </summary>
    private void FilterTools(string category)
    {
        selectedToolCategory = category;
        ApplyToolSearch();
    }

    /// <summary>
    /// Unlike the inline path icons, this mixes stroked shapes with one filled shape: the triangle
    /// is drawn with a fill brush and no pen.
    /// </summary>
    private static ImageSource CreateTranscodeThumbnail()
    {
        return CreateIosToolIcon(canvas =>
        {
            var pen = ToolIconPen();
            canvas.DrawRoundedRectangle(null, pen, new Rect(37, 40, 54, 46), 7, 7);
            canvas.DrawLine(pen, new Point(37, 51), new Point(91, 51));
            foreach (double x in new[] { 48.0, 61.0, 74.0 }) canvas.DrawLine(pen, new Point(x, 41), new Point(x, 50));
            canvas.DrawGeometry(ColorBrush("#E5E5E5"), null, Geometry.Parse("M59,59 L59,76 L73,67.5 Z"));
            canvas.DrawGeometry(null, pen, Geometry.Parse("M32,96 C50,107 79,104 96,89 M86,89 L96,89 L96,99"));
            canvas.DrawGeometry(null, pen, Geometry.Parse("M95,29 C77,19 49,22 32,36 M42,36 L32,36 L32,26"));
        });
    }
}
