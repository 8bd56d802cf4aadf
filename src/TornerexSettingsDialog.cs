/*
 * Builds and runs a modal settings window with three switchable areas. The first holds the general
 * output-folder and storage options. The second is the 典名 key and model panel. The third is a Volc
 * page holding Ark, speech, music and MediaKit credentials. The constructor loads stored
 * preferences, model settings and speech settings, then wires the buttons. RefreshAsync replaces
 * the model catalog fetched with the typed key, and SaveAsync validates every draft before writing
 * preferences, settings and then each non-blank key. Both async operations share the pending flag
 * and the lifetime token, so only one runs at a time and closing the window cancels it.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace VideoWorkbench;
sealed class TornerexSettingsDialog : Window
{
    /// <summary>
    /// Drafts only: key also authenticates RefreshAsync before anything is saved, and a blank box
    /// on save leaves the stored key as it is.
    /// </summary>
    readonly PasswordBox key=new PasswordBox{Height=36}, miniKey=new PasswordBox{Height=36};
    readonly TextBlock message=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0),Foreground=Paint("#A7A7A7")};
    readonly Button refresh=new Button{Content="刷新可用模型"},save=new Button{Content="保存设置",IsDefault=true,MinWidth=100};
    /// <summary>
    /// Cancelled on close; disposed there only when nothing is pending, otherwise by the pending
    /// operation's finally block, so an awaited call never holds a disposed source.
    /// </summary>
    readonly System.Threading.CancellationTokenSource lifetime=new System.Threading.CancellationTokenSource();
    readonly TornerexSettings settings;
    /// <summary>
    /// Maps the typed key to a client; the default passes null for the other two arguments, and
    /// callers may inject their own factory.
    /// </summary>
    readonly Func<string,TornerexClient> createClient;
    /// <summary>
    /// When set, the visual-match selector is not shown, and the dialog opens on area 1 unless a
    /// Volc service was requested.
    /// </summary>
    readonly bool cloudOnly;
    readonly TextBox outputFolder=new TextBox{Height=36};
    readonly ProductPreferences preferences=ProductPreferences.Load();
    /// <summary>
    /// visualMatchProvider index 0 saves as "tornerex" and index 1 as "local"; the setting is
    /// mapped back the same way on load.
    /// </summary>
    readonly ComboBox analysisModel=new ComboBox{DisplayMemberPath="Name",SelectedValuePath="Id"},textModel=new ComboBox{DisplayMemberPath="Name",SelectedValuePath="Id"},speechModel=new ComboBox{DisplayMemberPath="Name",SelectedValuePath="Id"},visualMatchProvider=new ComboBox{ItemsSource=new[]{"典名 AI · 在线候选排序（推荐）","本机 CPU · CLIP 匹配（可选）"}};
    /// <summary>
    /// pending blocks a second refresh or save while one is awaiting; closed tells resumed code to
    /// stop touching the window.
    /// </summary>
    bool pending,closed;
    readonly PasswordBox mediaKitKey=new PasswordBox{Height=36,MaxLength=1200};
    readonly Button musicSettings=new Button{Content="设置火山 AI 配乐（AK / SK）",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,10,0,12),MinHeight=36};
    readonly TextBlock mediaKitState=Text("",11),musicState=Text("",11);
    readonly PasswordBox volcArkKey=new PasswordBox{MinHeight=36,MaxLength=1200};
    readonly TextBlock volcArkState=Text("",11);
    readonly ComboBox speechAuth=new ComboBox{ItemsSource=new[]{"新版语音 API Key（推荐）","旧版 APP ID + Access Token"},MinHeight=36};
    readonly PasswordBox speechApiKey=new PasswordBox{MinHeight=36,MaxLength=1200};
    readonly PasswordBox speechAccessToken=new PasswordBox{MinHeight=36,MaxLength=1200};
    readonly TextBox speechAppId=new TextBox{MinHeight=36,MaxLength=32};
    readonly TextBlock speechState=Text("",11);
    StackPanel? speechServicePanel;
    /// <summary>
    /// Set only by user edits on the speech card; while false, speech validation and saving are
    /// skipped, so an untouched card never rewrites stored speech settings.
    /// </summary>
    bool speechEdited;
    internal TornerexSettingsDialog(Func<string,TornerexClient>? createClient=null, Func<Task>? openStorage=null, bool cloudOnly=false, AiService initialService=AiService.None)
    {
        this.cloudOnly=cloudOnly;
        // Without an injected factory, each refresh builds a fresh client from the current key
        // box.
        this.createClient=createClient??(value=>new TornerexClient(value,null,null));
        // Loaded once; RefreshAsync and SaveAsync mutate this same instance, so refreshed models
        // are kept only if the user then saves.
        settings=TornerexSettings.Load();
        Title="设置";Width=740;Height=800;MinWidth=450;MinHeight=380;WindowStartupLocation=WindowStartupLocation.CenterOwner;ShowInTaskbar=false;
        Background=Paint("#17191D");Foreground=Paint("#E6E8EE");FontFamily=new FontFamily("Microsoft YaHei UI");FontSize=12;UseLayoutRounding=true;
        Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("EditorTheme.xaml",UriKind.Relative)});
        Icon=new System.Windows.Media.Imaging.BitmapImage(Brand.IconUri);
        V5StudioVisuals.Apply(this);
        var root=new DockPanel{Background=Background};
        var actions=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,20,0,0)};
        actions.Children.Add(new Button{Content="取消",IsCancel=true,Margin=new Thickness(0,0,10,0),MinWidth=90,Height=38});
        save.Background=ProductVisuals.Accent;save.Foreground=System.Windows.Media.Brushes.White;save.Height=38;actions.Children.Add(save);
        DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        var header=new StackPanel();
        header.Children.Add(V5StudioVisuals.Heading("偏好设置","设置作品目录与 AI 服务，配置会安全保存在本机。","settings"));
        var switch0=new StackPanel{Orientation=Orientation.Horizontal};
        var toGeneral=new RadioButton{Content="常规设置",GroupName="SettingsArea",IsChecked=true,Style=(Style)Resources["DubbingModeButton"],FontSize=13};
        var toServices=new RadioButton{Content="火山 AI 服务",GroupName="SettingsArea",Style=(Style)Resources["DubbingModeButton"],FontSize=13};
        // toVolc is not placed in the switch row; only the service link checks it, and the shared
        // group name unchecks the other two buttons.
        var toVolc=new RadioButton{Content="火山服务",GroupName="SettingsArea",Style=(Style)Resources["DubbingModeButton"],FontSize=13};
        switch0.Children.Add(toGeneral);switch0.Children.Add(toServices);
        header.Children.Add(new Border{Background=ProductVisuals.Brush("#EDF0F8"),CornerRadius=new CornerRadius(12),Padding=new Thickness(3),Margin=new Thickness(0,0,0,22),Child=switch0});
        DockPanel.SetDock(header,Dock.Top);root.Children.Add(header);
        var general=new StackPanel();
        general.Children.Add(Text("作品保存",18));general.Children.Add(Text("为新建任务选择默认的成品目录。",12));outputFolder.Text=preferences.OutputFolder;AddField(general,"默认成品目录",outputFolder);
        var pickFolder=new Button{Content="选择文件夹",Margin=new Thickness(0,10,0,12),HorizontalAlignment=HorizontalAlignment.Left,Height=36};
        pickFolder.Click+=(_,_)=>{var dialog=new Microsoft.Win32.OpenFolderDialog{Title="选择默认成品目录"};if(dialog.ShowDialog(this).GetValueOrDefault())outputFolder.Text=dialog.FolderName;};
        general.Children.Add(pickFolder);
        general.Children.Add(Text("修改后用于新任务。已保存任务和成品仍保留原来的位置。",11));
        general.Children.Add(new Border{Height=1,Background=ProductVisuals.Brush("#DADFEF"),Margin=new Thickness(0,24,0,20)});
        general.Children.Add(Text("本机空间",18));general.Children.Add(Text("查看缓存和制作记录，为后续创作保留充足空间。",12));
        var storageButton=new Button{Content="打开存储管理",Margin=new Thickness(0,12,0,0),HorizontalAlignment=HorizontalAlignment.Left,Height=36};
        general.Children.Add(storageButton);
        // An injected storage callback replaces the built-in dialog. The fallback prunes preview
        // media with an empty, case-insensitive keep-set and awaits the dialog's Completion after
        // it closes. Failures from either path appear in the message line.
        storageButton.Click+=async (_,_)=>{try{if(openStorage!=null){await openStorage();return;}var window=new StorageManagementDialog(
            (cutoff,token)=>PreviewMedia.PruneAsync(cutoff,new HashSet<string>(StringComparer.OrdinalIgnoreCase),token))
        {Owner=this};window.ShowDialog();await window.Completion;}catch(Exception error){message.Text=StudioUserText.Reason(error);}};
        var services=new StackPanel{Visibility=Visibility.Collapsed};
        var serviceLink=new Button{Content="火山服务设置 →",HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(0,0,0,16)};serviceLink.Click+=(_,_)=>toVolc.IsChecked=true;services.Children.Add(serviceLink);
        services.Children.Add(Text("内容分析与文案",18));
        services.Children.Add(Text("典名用于高光分析和短解说文案；对白识别、配音与字幕时间在“火山服务”中配置。普通导入、编辑与导出可直接使用。",12));
        // TextChoices falls back to the built-in text models when the stored catalog has none, so
        // this list is never empty for lack of a catalog.
        textModel.ItemsSource=TextChoices();textModel.SelectedValue=settings.TextModel;
        analysisModel.ItemsSource=settings.Models.Where(item=>item.Purpose=="analysis").ToArray();analysisModel.SelectedValue=settings.AnalysisModel;
        speechModel.ItemsSource=settings.Models.Where(item=>item.Purpose=="speech").ToArray();speechModel.SelectedValue=settings.SpeechModel;
        AddField(services,"典名 AI Key",key);AutomationProperties.SetName(key,"典名 API Key");
        var keyActions=new WrapPanel{Margin=new Thickness(0,10,0,14)};
        keyActions.Children.Add(refresh);
        var getKey=new Button{Content="获取典名 Key",Margin=new Thickness(10,0,0,0)};
        getKey.Click+=(_,_)=>OpenAccountPage("https://www.aa.com.cn/?icode=YOUR_INVITE_CODE");
        keyActions.Children.Add(getKey);
        services.Children.Add(keyActions);
        AddField(services,"MiniMax 官方 API Key",miniKey);AutomationProperties.SetName(miniKey,"MiniMax 官方 API Key");
        AddField(services,"文案改写模型（文字）",textModel);AddField(services,"画面内容分析模型（视觉）",analysisModel);
        // Any stored value other than "local" selects the online option.
        visualMatchProvider.SelectedIndex=settings.VisualMatchProvider=="local"?1:0;AutomationProperties.SetName(visualMatchProvider,"素材匹配方式");
        // Cloud-only mode shows a note instead of the selector, but SaveAsync still writes the
        // selector's current index back.
        if(!cloudOnly){AddField(services,"新任务的素材匹配方式",visualMatchProvider);services.Children.Add(Text("用于查找素材和智能混剪的新任务。在线方式只发送抽样画面与描述，候选排序需人工预览；每次最多96个代表帧、256句，可拆批处理。本机方式在CPU上运行，首次使用需准备CLIP组件。已保存任务保留原方式、镜头、字幕和声音。",11));}else services.Children.Add(Text("短剧工作流仅按需调用云端分析和对白识别。有字幕时优先只分析文字；视觉推荐最多抽样8张图片，不运行本地AI模型。原有任务的匹配设置保持不变。",11));
        services.Children.Add(new Border{Height=1,Background=ProductVisuals.Brush("#DADFEF"),Margin=new Thickness(0,22,0,16)});
        services.Children.Add(Text("对白与配音统一使用火山豆包语音。请点击上方“火山服务设置”，配置语音识别 2.0 与语音合成 2.0 的凭据。",12));
        services.Children.Add(Text("Key 加密保存在这台电脑上，不会写入作品或分享的项目。在线调用按服务商规则计费。",11));
        var volc=BuildVolcServices();volc.Visibility=Visibility.Collapsed;
        var body=new StackPanel();body.Children.Add(general);body.Children.Add(services);body.Children.Add(volc);
        body.Children.Add(message);
        var scroll=new ScrollViewer{Content=body,Style=(Style)Resources["EditorScrollViewer"],VerticalScrollBarVisibility=ScrollBarVisibility.Auto};
        // Areas 1 and 2 both show the Volc page; area 1 shows the 典名 services panel above it and
        // its link leads to area 2, the Volc page alone. Only area 0 shows the general settings.
        void ShowArea(int area){general.Visibility=area==0?Visibility.Visible:Visibility.Collapsed;services.Visibility=area==1?Visibility.Visible:Visibility.Collapsed;volc.Visibility=area==0?Visibility.Collapsed:Visibility.Visible;scroll.ScrollToTop();}
        toGeneral.Checked+=(_,_)=>ShowArea(0);toServices.Checked+=(_,_)=>ShowArea(1);toVolc.Checked+=(_,_)=>ShowArea(2);
        root.Children.Add(scroll);Border surface=new Border{Background=Background,Padding=new Thickness(28),Child=root};
        Content=surface;
        // Ark and MediaKit entry points open straight on the Volc page alone (area 2) with the
        // services switch checked; cloud-only mode opens area 1, the 典名 panel above that page.
        if(initialService is AiService.VolcArk or AiService.MediaKit){toServices.IsChecked=true;ShowArea(2);}
        else if(cloudOnly)toServices.IsChecked=true;
        // Default hint; refresh and save outcomes overwrite it.
        message.Text="混剪的分析、文案、对白识别、配音与字幕统一使用火山服务。不同功能的凭据需要分别配置。";
        refresh.Click+=async(_,_)=>await RefreshAsync();
        save.Click+=async(_,_)=>await SaveAsync();
        // If a refresh or save is awaiting, disposal is left to its finally block; disposing here
        // would break the token it still uses.
        Closed+=(_,_)=>{closed=true;lifetime.Cancel();if(!pending)lifetime.Dispose();};
        // Clamps the window to the owner's monitor working area in device-independent units minus
        // 24. For example, a 1040-pixel-high area at 150% scale gives 1040/1.5−24 ≈ 669, so the
        // 800 height shrinks to 669. MinWidth and MinHeight still win on tiny screens.
        SourceInitialized+=(_,_)=>{EditorWindowChrome.Apply(this);var area=System.Windows.Forms.Screen.FromHandle(new System.Windows.Interop.WindowInteropHelper(Owner??this).Handle).WorkingArea;var dpi=VisualTreeHelper.GetDpi(Owner??this);MaxWidth=Math.Max(MinWidth,area.Width/dpi.DpiScaleX-24);MaxHeight=Math.Max(MinHeight,area.Height/dpi.DpiScaleY-24);Width=Math.Min(Width,MaxWidth);Height=Math.Min(Height,MaxHeight);};
    }
    static SolidColorBrush Paint(string color)=>ProductPalette.Paint(color);
    /// <summary>
    /// Opens the address with the shell's default handler; a failure is traced and shown in the
    /// message line instead of propagating.
    /// </summary>
    void OpenAccountPage(string url){try{Process.Start(new ProcessStartInfo(url){UseShellExecute=true});}catch(Exception error){Trace.TraceWarning("打开账号页面失败：{0}",error.Message);message.Text="没有打开浏览器，请稍后重试。";}}
    /// <summary>
    /// Sizes below 12 render in the grey secondary color, larger sizes in the main text color.
    /// </summary>
    static TextBlock Text(string value,double size)=>UiSpacing.Copy(value,size,Paint(size<12?"#A7A7A7":"#E6E8EE"),new Thickness(0,0,0,14));
    static void AddField(Panel body,string title,Control input)=>UiSpacing.Field(body,title,input,Paint("#C2C2C2"));
    void Busy(bool value)
    {
        // Disables the inputs a running operation reads or replaces, including the whole speech
        // card and the Ark key through SetVolcSpeechBusy.
        pending=value;refresh.IsEnabled=save.IsEnabled=key.IsEnabled=miniKey.IsEnabled=mediaKitKey.IsEnabled=musicSettings.IsEnabled=visualMatchProvider.IsEnabled=!value;SetVolcSpeechBusy(value);
    }
    async Task RefreshAsync()
    {
        // Reentry guard: a second click while refreshing or saving is ignored.
        if(pending)return;
        Busy(true);
        message.Text="正在读取典名模型目录";
        try
        {
            // Uses the key as currently typed, not the stored one, so a new key can be tested
            // before saving.
            var result=await createClient(key.Password).GetModelsAsync(lifetime.Token);
            // The window closed during the await; nothing may be touched, and the finally block
            // disposes the token source.
            if(closed)return;
            // The catalog is rejected unless it has at least one model for each of analysis, video
            // and speech. This check is also what lets Available below call First on those
            // purposes without throwing.
            if(new[]{"analysis","video","speech"}.Any(purpose=>!result.Models.Any(m=>m.Purpose==purpose)))throw new IOException("典名返回的目录缺少本流程需要的模型分组，已保留原目录。请检查 Key 权限或稍后重试。");
            settings.Models=result.Models;
            // Text models are optional in the catalog; when absent, the old text choice is kept
            // and TextChoices shows the built-in list.
            if(result.Models.Any(item=>item.Purpose=="text"))settings.TextModel=Available("text",settings.TextModel);
            settings.RefreshedAt=DateTimeOffset.UtcNow;
            // Each selection is kept if its id still exists for that purpose, otherwise it moves
            // to the first model of that purpose.
            settings.AnalysisModel=Available("analysis",settings.AnalysisModel);settings.VideoModel=Available("video",settings.VideoModel);settings.SpeechModel=Available("speech",settings.SpeechModel);
            textModel.ItemsSource=TextChoices();textModel.SelectedValue=settings.TextModel;
            analysisModel.ItemsSource=settings.Models.Where(item=>item.Purpose=="analysis").ToArray();analysisModel.SelectedValue=settings.AnalysisModel;
            speechModel.ItemsSource=settings.Models.Where(item=>item.Purpose=="speech").ToArray();speechModel.SelectedValue=settings.SpeechModel;
            message.Text=$"已检查 {result.Scanned} 个模型，筛选出 {result.Models.Count} 个适合当前制作流程的模型。点击保存后生效。";
        }
        catch(OperationCanceledException){if(!closed)message.Text="模型刷新已取消，原目录保留。";}
        catch(Exception error){if(!closed)message.Text=error.Message;}
        finally{if(closed)lifetime.Dispose();else Busy(false);}
    }
    TornerexModel[] TextChoices()
    {
        var values=settings.Models.Where(model=>model.Purpose=="text").ToArray();
        return values.Length==0?TornerexCatalog.BuiltIn.Where(model=>model.Purpose=="text").ToArray():values;
    }
    /// <summary>
    /// Returns the selected id if a model with that purpose and id exists, else the first model of
    /// that purpose. For example, selected "a" with analysis models [b, c] returns "b". It throws
    /// if the purpose has no models.
    /// </summary>
    string Available(string purpose,string selected)=>settings.Models.FirstOrDefault(m=>m.Purpose==purpose&&m.Id==selected)?.Id??settings.Models.First(m=>m.Purpose==purpose).Id;
    async Task SaveAsync()
    {
        if(pending)return;
        Busy(true);
        try
        {
            // All validation, including every key draft through ValidateMediaKitKey, runs before
            // the first write, so invalid input rejects the save before anything is stored.
            preferences.OutputFolder=outputFolder.Text.Trim();preferences.Validate();ValidateMediaKitKey();
            // An empty combo selection yields null and keeps the previous model id.
            settings.TextModel=textModel.SelectedValue as string??settings.TextModel;settings.AnalysisModel=analysisModel.SelectedValue as string??settings.AnalysisModel;settings.VisualMatchProvider=visualMatchProvider.SelectedIndex==1?"local":"tornerex";settings.Validate();
            // Preferences, settings and then the keys are written in sequence. DialogResult is set
            // only if the window is still open, since setting it after close is not allowed.
            await preferences.SaveAsync(lifetime.Token);await settings.SaveAsync(lifetime.Token);SaveMediaKitKey();if(!closed)DialogResult=true;
        }
        catch(Exception error){if(!closed)message.Text="未保存："+error.Message;}
        finally{if(closed)lifetime.Dispose();else Busy(false);}
    }

    /// <summary>火山服务配置分页：方舟 Key、语音服务凭据、背景音乐 AK/SK 与 MediaKit 字幕擦除。</summary>
    StackPanel BuildVolcServices()
    {
        var page=new StackPanel();
        page.Children.Add(Text("火山引擎 · 按功能配置",20));
        page.Children.Add(Text("语音识别与解说配音使用豆包语音凭据，AI 配乐使用独立 AK / SK，字幕擦除使用 MediaKit Key。保存设置不会提交付费任务。",12));
        page.Children.Add(BuildArkSettings());
        page.Children.Add(BuildSpeechSettings());
        page.Children.Add(new Border{Height=1,Background=ProductVisuals.Brush("#DADFEF"),Margin=new Thickness(0,8,0,18)});
        page.Children.Add(Text("背景音乐 · 火山 AI 配乐",17));
        page.Children.Add(musicSettings);page.Children.Add(musicState);
        page.Children.Add(new Border{Height=1,Background=ProductVisuals.Brush("#DADFEF"),Margin=new Thickness(0,8,0,18)});
        page.Children.Add(Text("原字幕擦除 · AI MediaKit",17));
        page.Children.Add(Text("开通精细化字幕擦除，创建 MediaKit 专用 API Key，再填入下方。这里只用于擦除原画面内嵌字幕。",12));
        AddField(page,"火山 MediaKit API Key",mediaKitKey);AutomationProperties.SetName(mediaKitKey,"火山 MediaKit API Key");page.Children.Add(mediaKitState);
        var links=new WrapPanel{Margin=new Thickness(0,0,0,12)};
        foreach(var link in new[]{("开通与获取 MediaKit Key","https://docs.volcengine.com/docs/Intelligentprocessing/Subtitleerasure?lang=zh"),("完整申请引导","https://guide.example/assets/ai-guide.html")})
        {
            var linkButton=new Button{Content=link.Item1,Margin=new Thickness(0,0,8,6),MinHeight=32};
            // The guide entry is recognized by its caption and opens an in-app guide; every other
            // link opens its address in the browser.
            linkButton.Click+=(_,_)=>{if(link.Item1=="完整申请引导")V5AiGuide.Show(this);else OpenAccountPage(link.Item2);};
            links.Children.Add(linkButton);
        }
        page.Children.Add(links);
        // The music credentials dialog saves on its own, so the states are refreshed right after
        // it returns rather than on the main save.
        musicSettings.Click+=(_,_)=>{try{V4AutoMixWindow.ConfigureMusicService(this,lifetime.Token);RefreshVolcState();}catch(Exception error){message.Text=StudioUserText.Reason(error);}};
        page.Children.Add(Text("音乐凭据在弹窗内单独确认保存。MediaKit Key 随右下角“保存设置”保存；留空会保留已存凭据。密钥加密存于本机，不写入工程或作品。",11));
        page.Children.Add(Text("方舟负责内容分析，豆包语音负责识别与解说；AI 配乐和画面处理按所选功能单独配置。本地背景音乐无需音乐凭据。",11));
        // Fills the Ark, music, MediaKit and speech status lines once while building; they are
        // refreshed again after the music dialog and after a speech save.
        RefreshVolcState();return page;
    }

    /// <summary>火山方舟配置卡片：只收集当前功能所需的方舟 Key；留空时保留原本机密钥。</summary>
    FrameworkElement BuildArkSettings()
    {
        var card=new StackPanel{Margin=new Thickness(16)};
        card.Children.Add(Text("火山方舟 · 剧情分析与解说文案",18));
        card.Children.Add(Text("高光选段、剧情衔接和短解说文案统一使用火山方舟。当前模型：豆包 Seed 2.1 Pro。",12));
        AddField(card,"火山方舟 API Key",volcArkKey);card.Children.Add(volcArkState);
        AutomationProperties.SetAutomationId(volcArkKey,"VolcArkApiKey");AutomationProperties.SetName(volcArkKey,"火山方舟 API Key");
        var openArk=new Button{Content="开通方舟与获取 API Key",HorizontalAlignment=HorizontalAlignment.Left,MinHeight=32,Margin=new Thickness(0,2,0,10)};
        openArk.Click+=(_,_)=>OpenAccountPage("https://console.volcengine.com/ark/region:cn-beijing/apiKey");
        card.Children.Add(openArk);
        card.Children.Add(Text("方舟 Key 只用于内容分析与文案，与豆包语音 API Key 不同。输入框留空保留本机原值，填写新 Key 后点击“保存设置”。",11));
        // The card is wrapped in a bordered panel; the Ark key itself is validated and saved
        // through ValidateMediaKitKey and SaveMediaKitKey.
        return new Border{Background=ProductVisuals.Brush("#FFFFFF"),BorderBrush=ProductVisuals.Brush("#DEE5F3"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Margin=new Thickness(0,0,0,18),Child=card};
    }

    /// <summary>
    /// Builds the speech card with two auth modes. The API-key panel is shown for index 0 and the
    /// APP ID plus token panel for index 1, and only the active mode's fields are validated and
    /// saved.
    /// </summary>
    FrameworkElement BuildSpeechSettings()
    {
        // Kept so SetVolcSpeechBusy can disable the whole card during refresh or save.
        var card=new StackPanel{Margin=new Thickness(16)};speechServicePanel=card;
        card.Children.Add(Text("火山语音 · 识别与解说",18));
        card.Children.Add(Text("原片对白识别、短解说配音和字幕时间均使用火山豆包语音。请先开通录音文件识别 2.0 与语音合成 2.0；同一账号的方舟 Key、音乐 AK/SK 和 MediaKit Key 不能代替。",12));
        AddField(card,"语音认证方式",speechAuth);
        StackPanel api=new StackPanel(),legacy=new StackPanel();
        AddField(api,"豆包语音 API Key",speechApiKey);AddField(legacy,"APP ID",speechAppId);AddField(legacy,"Access Token",speechAccessToken);
        card.Children.Add(api);card.Children.Add(legacy);card.Children.Add(speechState);
        AutomationProperties.SetAutomationId(speechAuth,"VolcSpeechAuthMode");AutomationProperties.SetAutomationId(speechApiKey,"VolcSpeechApiKey");
        AutomationProperties.SetAutomationId(speechAppId,"VolcSpeechAppId");AutomationProperties.SetAutomationId(speechAccessToken,"VolcSpeechAccessToken");
        AutomationProperties.SetName(speechApiKey,"火山豆包语音 API Key");AutomationProperties.SetName(speechAccessToken,"火山豆包语音 Access Token");
        // Only the mode and APP ID are restored; secret boxes always start blank, and a blank box
        // means keep the stored secret. A load failure falls back to API-key mode and reports the
        // reason.
        try{var saved=VolcSpeechSettings.Load();speechAuth.SelectedIndex=saved.AuthMode=="legacy"?1:0;speechAppId.Text=saved.AppId;}
        catch(Exception error){speechAuth.SelectedIndex=0;speechState.Text="现有语音设置需要核对："+StudioUserText.Reason(error);}
        void UpdateAuth(){api.Visibility=speechAuth.SelectedIndex==1?Visibility.Collapsed:Visibility.Visible;legacy.Visibility=speechAuth.SelectedIndex==1?Visibility.Visible:Visibility.Collapsed;}
        UpdateAuth();
        // Attached after the initial SelectedIndex is set, so loading does not mark the card as
        // edited.
        speechAuth.SelectionChanged+=(_,_)=>{speechEdited=true;UpdateAuth();RefreshSpeechState();};
        speechApiKey.PasswordChanged+=(_,_)=>speechEdited=true;speechAccessToken.PasswordChanged+=(_,_)=>speechEdited=true;speechAppId.TextChanged+=(_,_)=>speechEdited=true;
        var links=new WrapPanel{Margin=new Thickness(0,2,0,8)};
        foreach(var link in new[]{("开通语音服务","https://docs.volcengine.com/docs/DoubaoVoice/QuickStartNewConsole?lang=zh"),("创建语音 API Key","https://console.volcengine.com/speech/new/setting/apikeys?projectName=default"),("录音文件识别 2.0","https://docs.volcengine.com/docs/DoubaoVoice/task-submission-http-1?lang=zh"),("语音合成 2.0","https://docs.volcengine.com/docs/DoubaoVoice/unidirectional-streaming-text-to-speech-http?lang=zh")})
        {var button=new Button{Content=link.Item1,Margin=new Thickness(0,0,8,7),MinHeight=32};button.Click+=(_, _)=>OpenAccountPage(link.Item2);links.Children.Add(button);}
        card.Children.Add(links);
        card.Children.Add(Text("密钥输入框留空会保留本机原值；填写新值后随右下角“保存设置”保存。密钥仅写入 Windows 凭据管理器，不写入设置 JSON、工程或作品。",11));
        RefreshSpeechState();
        return new Border{Background=ProductVisuals.Brush("#FFFFFF"),BorderBrush=ProductVisuals.Brush("#DEE5F3"),BorderThickness=new Thickness(1),CornerRadius=new CornerRadius(12),Margin=new Thickness(0,0,0,18),Child=card};
    }
    void RefreshSpeechState()
    {
        try
        {
            // Each mode has its own credential target, so the status describes only the mode
            // currently selected.
            var target=speechAuth.SelectedIndex==1?"MaShangBaoLiangV5/VolcSpeech/AccessToken":"MaShangBaoLiangV5/VolcSpeech/ApiKey";
            // Only presence is checked; the secret itself is never shown.
            speechState.Text=string.IsNullOrWhiteSpace(CredentialStore.Load(target))
                ?"当前认证方式尚未保存凭据；填写后点击“保存设置”。"
                :"当前认证方式已有加密凭据。留空保留，填写新值后替换；实际服务开通与权限以火山控制台为准。";
        }
        catch(Exception)
        {speechState.Text="暂时无法读取本机语音凭据状态，可重新填写并保存。";}
    }
    /// <summary>
    /// Index 1 maps to "legacy" and any other index to "api-key"; the APP ID is trimmed.
    /// </summary>
    VolcSpeechSettings DraftSpeechSettings()=>new() {AuthMode=speechAuth.SelectedIndex==1?"legacy":"api-key",AppId=speechAppId.Text.Trim()};
    void ValidateSpeechSettings()
    {
        if(!speechEdited)return;var settings=DraftSpeechSettings();settings.Validate();
        var key=settings.AuthMode=="legacy"?speechAccessToken.Password.Trim():speechApiKey.Password.Trim();
        var target=settings.AuthMode=="legacy"?"MaShangBaoLiangV5/VolcSpeech/AccessToken":"MaShangBaoLiangV5/VolcSpeech/ApiKey";
        // Validates the secret that would take effect. With a blank box in API-key mode, the
        // stored API key is loaded and validated instead, so switching modes without a stored or
        // typed secret fails here.
        new VolcSpeechCredentials {AuthMode=settings.AuthMode,AppId=settings.AppId,Secret=key.Length>0?key:CredentialStore.Load(target).Trim()}.Validate();
    }
    void SaveSpeechSettings()
    {
        // Validation runs again here because this is also reached through SaveMediaKitKey after
        // the settings file writes.
        if(!speechEdited)return;ValidateSpeechSettings();var settings=DraftSpeechSettings();
        var key=settings.AuthMode=="legacy"?speechAccessToken.Password.Trim():speechApiKey.Password.Trim();
        if(key.Length>0)CredentialStore.Save(key,settings.AuthMode=="legacy"?"MaShangBaoLiangV5/VolcSpeech/AccessToken":"MaShangBaoLiangV5/VolcSpeech/ApiKey");
        // Boxes are cleared and the edited flag reset so a second save does not rewrite the same
        // secret; the status line then reflects the new credential.
        settings.Save();speechApiKey.Clear();speechAccessToken.Clear();speechEdited=false;RefreshSpeechState();
    }
    void SetVolcSpeechBusy(bool value)
    {if(speechServicePanel!=null)speechServicePanel.IsEnabled=!value;volcArkKey.IsEnabled=!value;}

    /// <summary>刷新火山服务页面的凭据状态。只检查是否已保存，不显示密钥内容。</summary>
    void RefreshVolcState()
    {
        // Reports only whether a MediaKit key is stored; a read failure becomes a retry hint
        // instead of an error.
        try{mediaKitState.Text=string.IsNullOrWhiteSpace(AiAccountSetup.Read(AiService.MediaKit))?"尚未配置。填写后点击右下角“保存设置”。":"已保存 MediaKit Key。输入框留空保留原值；填入新 Key 后保存可替换。";}
        catch(Exception){mediaKitState.Text="暂时无法读取本机凭据状态；可重新填写并保存。";}
        // Music status comes from the music configuration's Enabled flag, not from the credential
        // store.
        musicState.Text=V4AutoMixMusicConfiguration.Enabled?"已保存音乐服务配置及开通确认。实际权限与余额以火山控制台为准。":"尚未完成音乐服务配置。点击下方按钮填写独立 AK / SK。";
        try{volcArkState.Text=string.IsNullOrWhiteSpace(AiAccountSetup.Read(AiService.VolcArk))?"尚未配置方舟 Key。填写后点击“保存设置”。":"已保存加密方舟 Key。留空保留原值，实际模型权限以方舟控制台为准。";}
        catch(Exception){volcArkState.Text="暂时无法读取方舟凭据状态，可重新填写并保存。";}
        RefreshSpeechState();
    }

    void ValidateMediaKitKey()
    {
        var draft=mediaKitKey.Password.Trim();
        // A blank draft passes and later keeps the stored key. The length check mirrors the box's
        // MaxLength of 1200.
        if(draft.Length>1200||draft.Any(char.IsWhiteSpace))throw new ArgumentException("MediaKit Key 不能包含空白字符，请重新复制完整 API Key。");
        var ark=volcArkKey.Password.Trim();
        // A blank Ark draft is allowed; otherwise it must be 8 to 1200 characters with no
        // whitespace or control characters. For example, "abc" is rejected as too short.
        if(ark.Length>0&&(ark.Length<8||ark.Length>1200||ark.Any(char.IsWhiteSpace)||ark.Any(char.IsControl)))throw new ArgumentException("请填写完整有效的火山方舟 API Key，不能包含空白字符。");
        ValidateSpeechSettings();
    }

    /// <summary>
    /// Saves each non-blank draft for MediaKit, 典名, the second service key and Ark, then the speech
    /// settings; blank drafts leave stored keys unchanged.
    /// </summary>
    void SaveMediaKitKey()
    {
        ValidateMediaKitKey();
        var draft=mediaKitKey.Password.Trim();
        if(draft.Length>0)AiAccountSetup.Save(AiService.MediaKit,draft);
        var tornerex=key.Password.Trim();
        if(tornerex.Length>0)AiAccountSetup.Save(AiService.Tornerex,tornerex);
        var mini=miniKey.Password.Trim();
        if(mini.Length>0)AiAccountSetup.Save(AiService.MiniMax,mini);
        var ark=volcArkKey.Password.Trim();
        if(ark.Length>0)AiAccountSetup.Save(AiService.VolcArk,ark);
        SaveSpeechSettings();
    }
}
