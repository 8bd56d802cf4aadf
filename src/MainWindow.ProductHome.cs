/*
 * Builds the start screen that sits over the editor and switches between the two. BuildProductHost
 * stacks the editor and a home view in one Grid cell with the editor collapsed, and the diagnostic
 * flag picks the card home or the menu home. The card home has a header of actions, a hero with
 * tabs that swap the card grid for the tool catalog, a card grid that adapts to height, and a
 * footer. OpenPreviewMenu keeps one shared popup of choices in previewPopup, and ShowProductHome
 * brings the home view back in front of the editor.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Collections.Concurrent;
using Microsoft.Win32;
using System.Windows.Ink;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;
namespace VideoWorkbench;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Acts as a toggle. Clicking the same anchor while its menu is open closes it and builds
    /// nothing. Any other call closes the old menu and opens a new one for this anchor.
    /// </summary>
    private void OpenPreviewMenu(Button anchor, string title, IReadOnlyList<PreviewChoice> choices, string? notice = null)
    {
        if (previewPopup is not null)
        {
            // Read before IsOpen is set to false, because after closing, IsOpen is always false
            // and the same-anchor check could never pass.
            bool reopenSameAnchor = previewPopup.PlacementTarget == anchor && previewPopup.IsOpen;
            previewPopup.IsOpen = false; //再次点击同一按钮时关闭旧菜单。
            if (reopenSameAnchor) return;
        }
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock{Text=title,FontSize=10,Foreground=Muted,Margin=new Thickness(10,3,10,8)});
        if (notice is not null) stack.Children.Add(new TextBlock{Text=notice,TextWrapping=TextWrapping.Wrap,Foreground=ProductVisuals.Accent,FontSize=11,Margin=new Thickness(10,0,10,10)});
        var popup = new Popup{PlacementTarget=anchor,Placement=PlacementMode.Bottom,VerticalOffset=6,AllowsTransparency=true,StaysOpen=false,PopupAnimation=PopupAnimation.Fade};
        foreach (var choice in choices)
        {
            var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)}); grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(20)});
            var text = new StackPanel(); text.Children.Add(new TextBlock{Text=choice.Name,FontSize=11,Foreground=choice.Selected?Accent:Foreground});
            // The description line appears only when it is non-empty and either there is no notice
            // or the choice is enabled. With a notice, a disabled choice shows just its name, and
            // its description stays reachable through the tooltip.
            if (choice.Description.Length > 0 && (notice is null || choice.Enabled)) text.Children.Add(new TextBlock{Text=choice.Description,TextWrapping=TextWrapping.Wrap,FontSize=10,Foreground=Muted,Margin=new Thickness(0,4,0,0)});
            grid.Children.Add(text);
            var mark = new TextBlock{Text=choice.Selected?"✓":"",FontSize=13,Foreground=Accent,VerticalAlignment=VerticalAlignment.Center}; Grid.SetColumn(mark,1); grid.Children.Add(mark);
            var item = new Button{Content=grid,IsEnabled=choice.Enabled,HorizontalContentAlignment=HorizontalAlignment.Stretch,Background=choice.Selected?ColorBrush("#3D3D3D"):Brushes.Transparent,BorderThickness=new Thickness(0),Padding=new Thickness(10,8,8,8),Margin=new Thickness(0,2,0,0),ToolTip=choice.Description};
            // The tooltip is allowed on disabled items so their description can still be read. The
            // popup closes before the chosen action is awaited, so the menu is gone while that
            // work runs.
            AutomationProperties.SetName(item, choice.Name); ToolTipService.SetShowOnDisabled(item, true); item.Click += async (_,_) => {popup.IsOpen=false; await SafeAsync(choice.Choose);}; stack.Children.Add(item);
        }
        popup.Child = new Border{Width=226,Background=ColorBrush("#292929"),BorderBrush=ColorBrush("#4C4C4C"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Padding=new Thickness(8),Margin=new Thickness(6),Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=14,ShadowDepth=3,Opacity=.25},Child=stack};
        // Stored so the next call can find this menu, close it and run the same-anchor check.
        previewPopup = popup; popup.IsOpen = true;
    }
    /// <summary>
    /// Matches on display names rather than raw keys, so any guidedTools key whose display name
    /// equals that of name counts as allowed. The scan is linear over all keys.
    /// </summary>
    private bool ProductToolAllowed(string name) => guidedTools.Keys.Any(key => FeatureNames.Display(key) == FeatureNames.Display(name));
    private Grid BuildProductHost(FrameworkElement editor)
    {
        // The editor goes in first, so the home view added after it draws on top in the same cell.
        // Only Visibility decides which one is seen.
        productEditor = editor; editor.Visibility = Visibility.Collapsed; productHost = new Grid(); productHost.Children.Add(editor);
        // The diagnostic flag selects the full card home; otherwise the menu home is built.
        productHome = diagnostic ? BuildProductHome() : BuildMenuHome();
        productHost.Children.Add(productHome); return productHost;
    }
    private FrameworkElement BuildProductHome() //首页整体设计
    {
        // Loads the theme dictionary before any of the Resources[...] style lookups below, which
        // would otherwise find no style.
        Resources.MergedDictionaries.Add(new ResourceDictionary {Source=new Uri("ProductHomeTheme.xaml",UriKind.Relative)});
        var root = new Grid { Background = ProductVisuals.Background };
        // Three rows: an auto-sized header, a body that takes the rest of the height, and an
        // auto-sized footer.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new DockPanel{Margin=new Thickness(36,18,36,18),LastChildFill=false};
        var brand=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
        var logo=Brand.CreateLogo(40);
        logo.Margin=new Thickness(0,0,10,0); brand.Children.Add(logo);
        brand.Children.Add(new TextBlock{Text="马上爆量 V5",FontSize=19,FontWeight=FontWeights.SemiBold,Foreground=ProductVisuals.Text,VerticalAlignment=VerticalAlignment.Center});
        brand.Children.Add(new TextBlock{Text="创作工作台",FontSize=11,Foreground=ProductVisuals.Muted,VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(15,2,0,0)});
        DockPanel.SetDock(brand,Dock.Left); header.Children.Add(brand);
        var nav = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var item in new (string Name, Func<Task> Click)[] {("任务中心", OpenTasksAsync), ("设置", OpenTornerexSettingsAsync), ("帮助", ShowProductHelpAsync), ("更新", CheckUpdateAsync)})
        {
            var entry=Button(item.Name,item.Click); entry.Style=(Style)Resources["HeaderActionButton"];
            entry.FontSize=12;entry.Margin=new Thickness(2,0,2,0);entry.Padding=new Thickness(13,9,13,9);
            AutomationProperties.SetName(entry,item.Name); nav.Children.Add(entry);
            // The label set by Button is replaced with icon-plus-text content. Each name maps to
            // an icon key, and any name not listed falls through to "help".
            entry.Content=ProductVisuals.Navigation(item.Name,item.Name=="任务中心"?"tasks":item.Name=="设置"?"settings":item.Name=="更新"?"update":"help");
        }
        // Shows the logged-in username, or a generic account label when no user is signed in.
        var account = Button(AccountClient.User?.Username??"我的账号", ShowProductAccountAsync); account.Padding=new Thickness(15,9,15,9); account.Margin=new Thickness(15,0,0,0);
        account.Background=ProductVisuals.Brush("#DFE4F5");account.BorderBrush=Brushes.Transparent;account.Foreground=ProductVisuals.Accent;
        AutomationProperties.SetName(account,"我的账号");account.Content=ProductVisuals.Navigation(AccountClient.User?.Username??"我的账号","account");
        nav.Children.Add(account); DockPanel.SetDock(nav,Dock.Right); header.Children.Add(nav);
        var headerBand = new Border{Background=ProductVisuals.Brush("#F3F4FA"),BorderBrush=ProductVisuals.Brush("#DADFEF"),BorderThickness=new Thickness(0,0,0,1),Child=header};
        root.Children.Add(headerBand);
        var body = new StackPanel { Margin = new Thickness(42, 32, 42, 18), MaxWidth = 1580, HorizontalAlignment = HorizontalAlignment.Center };
        var hero = new Grid{Margin=new Thickness(6,0,6,26)};
        hero.ColumnDefinitions.Add(new ColumnDefinition()); hero.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var introduction = new StackPanel();
        introduction.Children.Add(new TextBlock{Text="让好故事，从这里开始。",FontSize=29,FontWeight=FontWeights.SemiBold,Foreground=ProductVisuals.Text});
        introduction.Children.Add(new TextBlock{Text="把繁琐交给工具，把灵感留给创作。",FontSize=13,Foreground=ProductVisuals.Muted,Margin=new Thickness(0,10,0,0)});
        hero.Children.Add(introduction);
        var toolEntry=Button("自由编辑",() => OpenWorkflowCollectionAsync("editing"));
        toolEntry.Content=ProductVisuals.Navigation("自由编辑","edit");
        toolEntry.Style=(Style)Resources["ProductEditorEntry"];
        toolEntry.ToolTip="进入时间轴，自由调整画面、声音与字幕";
        AutomationProperties.SetName(toolEntry,"自由编辑");
        var switches = new StackPanel {Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Bottom };
        var workPage=new RadioButton{Content=ProductVisuals.Navigation("创作中心","creation"),GroupName="ProductHomePages",IsChecked=true,Style=(Style)Resources["ProductNavigationTab"]};
        var toolsPage=new RadioButton{Content=ProductVisuals.Navigation("全部工具","tools"),GroupName="ProductHomePages",Style=(Style)Resources["ProductNavigationTab"]};
        AutomationProperties.SetName(workPage,"创作中心");AutomationProperties.SetName(toolsPage,"全部工具");
        var tabs=new StackPanel{Orientation=Orientation.Horizontal};
        tabs.Children.Add(workPage); tabs.Children.Add(toolsPage);
        switches.Children.Add(new Border{Child=tabs,Padding=new Thickness(4),CornerRadius=new CornerRadius(14),Background=ProductVisuals.Brush("#E1E5F1"),BorderBrush=ProductVisuals.Brush("#D6DCEE"),BorderThickness=new Thickness(1)});
        toolEntry.Margin=new Thickness(14,0,0,0); switches.Children.Add(toolEntry); Grid.SetColumn(switches,1); hero.Children.Add(switches); body.Children.Add(hero);
        var cards = new UniformGrid { Columns = 4 }; cards.Resources["ProductCardIconSize"]=48d;
        foreach (var spec in DisplayedHomeSpecs)
        {
            // An entry of the form "tool:<key>" whose key exists in guidedTools reuses that tool's
            // original Tag as its icon; for example "tool:abc" looks up "abc" through [5..]. Every
            // other entry, including a tool key that is not found, gets an icon from
            // ProductVisuals.Icon using the full entry string.
            object icon = spec.Entry.StartsWith("tool:", StringComparison.Ordinal) && guidedTools.TryGetValue(spec.Entry[5..], out var tool) ? tool.Original.Tag : ProductVisuals.Icon(spec.Entry);
            var card = new Button { Content=spec.Name,Tag=icon,DataContext=spec,Style=(Style)Resources["ProductHomeCard"],MinHeight=214,Margin=new Thickness(6, 6, 12, 12) };
            AutomationProperties.SetName(card,"开始"+spec.Name); AutomationProperties.SetHelpText(card,spec.Description);
            // Cards are recorded in productCards under their entry string. The click hands the
            // whole spec to the workflow opener.
            productCards.Add(spec.Entry,card); card.Click += (_,_) => OpenWorkflowForSpecAsync(spec); cards.Children.Add(card);
        }
        {var a=new Button { Content = "添加卡片",DataContext=new WorkflowToolSpec("add","添加卡片",["自定义首页"],"从全部功能中选择常用工具，打造你的创作工作台。","选择功能  ＋"),Style=(Style)Resources["ProductHomeCard"],Tag=ProductVisuals.Icon("add"),MinHeight=214,Margin=new Thickness(6, 6, 12, 12)};
        // The "add card" button is appended after the loop, so it is always the last cell of the
        // grid, and it opens the home card editor instead of a workflow.
        AutomationProperties.SetName(a,"添加首页卡片");a.Click += (_,_) => EditHomeCardsAsync(); cards.Children.Add(a);}
        body.Children.Add(cards);
        var allTools=BuildProductToolCatalog(); allTools.Visibility=Visibility.Collapsed; body.Children.Add(allTools);
        // Both tabs share one GroupName, so checking one unchecks the other. Each Checked handler
        // shows exactly one of the card grid or the catalog.
        workPage.Checked+=(_,_)=>{cards.Visibility=Visibility.Visible; allTools.Visibility=Visibility.Collapsed;};
        toolsPage.Checked+=(_,_)=>{cards.Visibility=Visibility.Collapsed; allTools.Visibility=Visibility.Visible;};
        var scroll = new ScrollViewer { Content = body,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,Style=(Style)Resources["EditorScrollViewer"]};
        Grid.SetRow(scroll, 1); root.Children.Add(scroll);
        void UpdateWorkspaceScale()
        {
            // Uses the viewport height once the ScrollViewer has laid out (over 1 pixel). Before
            // that it estimates from the window height minus the header and 82 pixels of margin,
            // and never goes below 320.
            double usable = Math.Max(320, scroll.ViewportHeight > 1 ? scroll.ViewportHeight : ActualHeight - headerBand.ActualHeight - 82);
            // Columns and icon size follow the usable height, not the width. For example, 1000
            // gives 4 columns with 48 icons, 800 gives 3 with 40, and 500 gives 2 with 36.
            cards.Columns=usable>=920?4:usable>=700?3:2; cards.Resources["ProductCardIconSize"]=usable>=920?48d:usable>=700?40d:36d;
        }
        scroll.SizeChanged += (_,_) => UpdateWorkspaceScale();
        var footer=new DockPanel { Margin = new Thickness(48,7,48,18), LastChildFill = false };
        var tip=new TextBlock { Text="导入素材   /   核对内容   /   制作成片", Foreground = ProductVisuals.Muted, FontSize = 11};
        DockPanel.SetDock(tip,Dock.Left); footer.Children.Add(tip);
        // Docking order matters with LastChildFill=false: the assistant entry docks right first,
        // then the version text docks to its left.
        var assistant = BuildAssistantEntry();
        DockPanel.SetDock(assistant,Dock.Right); footer.Children.Add(assistant);
        var version = new TextBlock { Text = "马上爆量 V5  " + UpdateService.Current.ToString(3), Foreground = ProductVisuals.Brush("#8892AB"),FontSize=10,VerticalAlignment=VerticalAlignment.Center };
        DockPanel.SetDock(version,Dock.Right); footer.Children.Add(version);
        Grid.SetRow(footer, 2); root.Children.Add(footer);
        return root;
    }
    /// <summary>
    /// Enumerates WorkflowToolSpecs first, then the fixed specs in the order written. Because this
    /// is an expression-bodied property over lazy Append calls, each access builds new
    /// WorkflowToolSpec objects.
    /// </summary>
    internal static IEnumerable<WorkflowToolSpec> ProductHomeSpecs => WorkflowToolSpecs.Append(new WorkflowToolSpec("transcode","转码工具",["批量转码","画质调整","MP4 输出","原片保留"],"直接添加视频，一键调整或自定义分辨率、帧率与码率，逐条生成 MP4 成品。","打开工具  →")).Append(new WorkflowToolSpec("character","智能换人",["人物照片","形象替换","先看短段","保留原声"],"导入人物照片，先预览短段替换效果，确认后处理完整视频。","打开工具  →")).Append(new WorkflowToolSpec("soundpack","声音工坊",["配音解说","人声处理","背景音乐","14 项工具"],"整理人声、制作配音、搭配音乐，从一个功能包完成声音创作。","进入工坊  →")).Append(new WorkflowToolSpec("shotflow","镜头智组",["自适应分镜","候选复核","多版编排","成片检测"],"从实际画面划分镜头，确认素材后编排多个版本，成片附带重复度复核报告。","分镜编排  →")).Append(new WorkflowToolSpec("reuseavoid","复用避让",["参考视频","范围复核","避让选片","成片对照"],"确认与参考视频共同的来源片段，混剪时避开这些范围，成片再对照检查。","开始避让  →")).Append(new WorkflowToolSpec("broll","原声辅镜",["完整原声","时间对应","不同画面","逐段确认"],"保留当前编辑的声音与字幕，只在选定时间段换成不同的辅镜画面。","匹配辅镜  →")).Append(new WorkflowToolSpec("repaint","时段改绘",["云端改绘","仅选定段","保留原声","续查任务"],"在线改绘原工程的短段画面，检查并对齐后放回原时间轴，保留字幕与配音。","改绘短段  →")).Append(new WorkflowToolSpec("keyframe","定帧改绘",["关键帧引导","短段复核","保持时序","原声保留"],"用改好的关键帧引导云端编辑，逐段核对人物与画面后放回原工程。","进入流程  →")).Append(new WorkflowToolSpec("angle","视角重拍",["原视频引导","新机位","动作复核","原声保留"],"以原视频引导云端生成新的摄像机视角，检查动作和人物连续性后应用。","进入流程  →")).Append(new WorkflowToolSpec("bridge","首尾续镜",["首尾帧","中间动作","逐段检查","续查任务"],"从真实首尾画面生成中间镜头，核对人物、动作和时长后放回原时间轴。","进入流程  →")).Append(new WorkflowToolSpec("assetremake","资产重制",["设计参考","分镜核对","图生镜头","整条合成"],"核对分镜、统一人物场景与道具设计，再生成运动镜头并保留原声合成。","进入流程  →")).Append(new WorkflowToolSpec("diagram","图解叙事",["原文证据","关系图解","CPU绘图","云端解说"],"根据原文组织图解和解说，逐页记录资料对应，核对后生成新的叙事视频。","进入流程  →")).Append(new WorkflowToolSpec("materialpick","素材净选",["相同文件","相近画面","逐对复核","接续混剪"],"检查本地素材的相同文件和相近画面，逐对复核选出要保留的素材，再交给视频混剪。","开始净选  →")).Append(new WorkflowToolSpec("snapshot","工程快照",["代表画面","轨道说明","另存工程","素材打包"],"从当前工程选出代表画面，生成带轨道说明的工程图，另存可继续编辑的工程，原工程不变。","打开工具  →"));
    private Task ShowProductAccountAsync()
    {
        // ExpiresAt is read as Unix seconds and shown in local time. Without a user, a login
        // prompt replaces the date.
        var user=AccountClient.User; var time=user==null?"请登录后查看授权。":$"本产品有效期至 {DateTimeOffset.FromUnixTimeSeconds(user.ExpiresAt).LocalDateTime:yyyy年MM月dd日 HH:mm}";
        // Logs out only when Yes is chosen and a user exists. In preview mode (no user), Yes does
        // nothing and a completed task is returned.
        if(MessageBox.Show(this,$"账号：{user?.Username??"界面预览"}\n{time}\n\n使用原官网账号登录马上爆量。\n\n需要退出当前账号吗？","我的账号",MessageBoxButton.YesNo,MessageBoxImage.Information)==MessageBoxResult.Yes&&user!=null)return LogoutAsync();return Task.CompletedTask;
    }
    private void ShowProductHome()
    {
        // Does nothing until BuildProductHost has set both the home view and the editor.
        if (productHome is null || productEditor is null) return;
        productHome.Visibility = Visibility.Visible; productEditor.Visibility = Visibility.Collapsed;
        // The sound pack view also covers the editor area when present, so it is hidden too, or it
        // would stay over the home view.
        if (productSoundPack is not null) productSoundPack.Visibility = Visibility.Collapsed;
    }
}
