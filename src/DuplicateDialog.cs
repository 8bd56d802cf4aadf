/*
 * Builds a two-tab WPF window that does two things: it checks the project library for identical or
 * similar media pairs, and it compares two chosen images or videos through a comparison session
 * restored from the working folder. Text boxes, check boxes and region boxes are parsed by
 * ReadOptions into session.Options. Long work goes through RunOperationAsync, which saves, hands
 * the work to the inherited Begin, awaits Completion, then restores the session from disk and
 * rebinds every control. The flags holding, binding, loaded and selectionDirty gate event handlers
 * and commands, while generation counters drop stale picture loads. SaveTaskCoreAsync, serialized
 * by a semaphore, persists the choices, the session, the library report and the task-list entry.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
namespace VideoWorkbench;

/// <summary>
/// Uses the inherited Body, Commands, Message, Folder, Document, Busy, Begin, Completion, Result,
/// DialogOwner, RequireIdle, LoadOptions and PersistOptionsAsync for layout, the work runner and
/// option storage.
/// </summary>
internal sealed class DuplicateDialog:UtilityDialog
{
    /// <summary>
    /// Window state persisted through LoadOptions and PersistOptionsAsync. An empty path means
    /// nothing is chosen. Page is clamped to 0 or 1 when restored, and Sample is only a preferred
    /// row index that is clamped against the result actually shown.
    /// </summary>
    sealed class SavedChoices
    {
        public string FirstPath{get;set;}="";
        public string SecondPath{get;set;}="";
        public string LibraryFirst{get;set;}="";
        public string LibrarySecond{get;set;}="";
        public int Page{get;set;}
        public Guid SelectedJob{get;set;}
        public int Sample{get;set;}
        public bool MoreOpen{get;set;}
        public bool RegionsOpen{get;set;}
    }

    /// <summary>
    /// ToString returns the bare file name, so the library ComboBoxes show names without a
    /// DisplayMemberPath.
    /// </summary>
    sealed record LibraryChoice(VideoInfo Info)
    {
        public string Name=>Path.GetFileName(Info.Path);
        public override string ToString()=>Name;
    }
    /// <summary>
    /// Display wrapper for the samples grid. Positions are rounded to two decimals, so 12.3456
    /// shows as 12.35, and similarity 87.24 shows as "87.2%".
    /// </summary>
    sealed record SampleRow(MediaComparisonSample Sample)
    {
        public double FirstAt=>Math.Round(Sample.FirstAt,2);
        public double SecondAt=>Math.Round(Sample.SecondAt,2);
        public string Similarity=>$"{Sample.Similarity:0.#}%";
    }
    /// <summary>
    /// Display wrapper for the common-ranges grid. A first range from 1.5 to 10 renders as "1.5–10
    /// 秒", with at most two decimals on each end.
    /// </summary>
    sealed record RangeRow(MediaComparisonRange Range)
    {
        public string First=>$"{Range.FirstStart:0.##}–{Range.FirstEnd:0.##} 秒";
        public string Second=>$"{Range.SecondStart:0.##}–{Range.SecondEnd:0.##} 秒";
        public string Speed=>Range.SpanRatioLabel;
        public string Similarity=>$"{Range.Similarity:0.#}%";
        public string Note=>Range.Note;
    }

    readonly TabControl pages=new();
    readonly StackPanel libraryPage = new(),comparePage = new(),timeSettings = new(),sampleSettings = new(),resultPanel = new(),playerPanel = new();
    readonly DataGrid pairs=StudioDialog.Table(190),samples=StudioDialog.Table(145),commonRanges=StudioDialog.Table(145);
    readonly Image libraryFirst=new(){Height=170,Stretch=Stretch.Uniform},librarySecond=new(){Height=170,Stretch=Stretch.Uniform};
    readonly Image firstPoster=new(){Height=160,Stretch=Stretch.Uniform},secondPoster=new(){Height=160,Stretch=Stretch.Uniform};
    readonly ComparisonResultPicture firstResult=new(){Height=190,Stretch=Stretch.Uniform},secondResult=new(){Height=190,Stretch=Stretch.Uniform};
    readonly Image difference=new(){Height=190,Stretch=Stretch.Uniform};
    /// <summary>
    /// Regions are fractions in the order x, y, width, height, the same order BindOptions and
    /// ReadOptions use. The box 0,0,1,1 is the whole picture.
    /// </summary>
    readonly PictureSelection firstRegion=new(){Height=180,Box=[0,0,1,1]},secondRegion=new(){Height=180,Box=[0,0,1,1]};
    readonly ComboBox firstLibrary=new(),secondLibrary=new(),history=new(){DisplayMemberPath="Label"};
    readonly TextBlock firstName=new(),secondName=new(),sourceHint=new(),libraryHint=new(),resultHint=new(),scoreHint=new(),coverageHint=new(),sampleHint=new(),rangeHint=new(),progressHint=new();
    readonly TextBox firstStart=new(),firstEnd=new(),secondStart=new(),secondEnd=new(),maxSamples=new(),threshold=new();
    readonly CheckBox detectSpeed=new(){Content="检查变速后的共同画面"},findLocal=new(){Content="查找局部共同内容"};
    readonly Expander more=new(),regions=new(),scoreGuide=new();
    readonly ProgressBar taskProgress=new(){Minimum=0,Maximum=100,Height=5,Margin=new(0,0,0,8)};
    readonly MixPreviewPlayback firstPlayback=new(),secondPlayback=new();
    /// <summary>
    /// Cancelled when the window closes. Every picture read, restore and playback call takes this
    /// token, so pending UI work stops instead of touching a closed window.
    /// </summary>
    readonly CancellationTokenSource uiLifetime=new();
    /// <summary>
    /// Lets only one SaveTaskCoreAsync run at a time. Examples are a close-time save racing an
    /// operation's save, or the save inside RunOperationAsync racing the one after reload.
    /// </summary>
    readonly SemaphoreSlim saveGate=new(1,1);
    /// <summary>
    /// Coalesces progress reports from background work into ApplyProgress on the UI.
    /// RunOperationAsync flushes and clears it once the work completes.
    /// </summary>
    readonly UiLatestProgress<MediaComparisonProgress> comparisonProgress;
    /// <summary>
    /// Buttons that need a loaded result. ShowSelectedResultAsync disables them at its start and
    /// enables them only after a result has been read and bound.
    /// </summary>
    readonly List<Button> resultButtons=[];
    readonly Button startButton;
    MediaComparisonSession session=new();
    DuplicateReport? libraryReport;
    SavedChoices choices;
    MediaComparisonJob? displayedJob;
    /// <summary>
    /// holding marks window-owned saving or reading and blocks commands, grid handlers and closing.
    /// binding suppresses change handlers while code fills controls. closingSaved lets the second
    /// Close pass straight through. selectionDirty marks edited options. pausedBeforeBegin records
    /// a pause that arrived before work started.
    /// </summary>
    bool loaded,holding,binding,closingSaved,selectionDirty,pausedBeforeBegin;
    /// <summary>
    /// Each result or sample load captures the incremented counter and discards its output if the
    /// counter moved while it awaited. This keeps an older slow load from overwriting a newer one.
    /// </summary>
    int resultGeneration,sampleGeneration;string lastReport="";
    /// <summary>
    /// Kept so callers that set history.SelectedItem can await the load the selection handler
    /// started.
    /// </summary>
    Task resultLoading=Task.CompletedTask,sampleLoading=Task.CompletedTask;
    IMediaComparisonEngine ComparisonEngine=>null;

    internal DuplicateDialog(CompositionDocument document,string? folder=null):base("重复检查","查找素材库的相同或相近素材，也可选择两张图片或两段视频查看共同内容与差异。分数只针对本次范围作参考，需回看原素材；不代表原创或任何平台审核结果。原文件保持完整。",
        "duplicates",document,folder)
    {
        Width=1180;Height=900;MinWidth=720;FontSize=13;
        Resources.MergedDictionaries.Add(new(){Source=new Uri("DuplicateTheme.xaml",UriKind.Relative)});
        // Choices must be loaded before the pages are built, because Page picks the opening tab
        // and MoreOpen and RegionsOpen are applied on first reload.
        choices=LoadOptions(()=>new SavedChoices());
        comparisonProgress=new(ApplyProgress);
        taskProgress.Style=(Style)Resources["DuplicateProgress"];
        foreach(var table in new[]{pairs,samples,commonRanges})table.Style=(Style)Resources["DuplicateGrid"];
        // Build order is visual order: sources, then settings, then results are appended to
        // comparePage in this sequence.
        BuildLibrary();BuildSources();BuildComparisonSettings();BuildResults();
        scoreGuide.Header="检测说明 · 旧工具分档与经验参考";scoreGuide.Content=DuplicateScoreGuide.BuildBody();scoreGuide.Style=(Style)Resources["DuplicateExpander"];Body.Children.Add(scoreGuide);
        pages.Items.Add(new TabItem{Header="素材库",Content=libraryPage});
        pages.Items.Add(new TabItem{Header="两片对比",Content=comparePage});
        pages.SelectedIndex=Math.Clamp(choices.Page,0,1);Body.Children.Add(pages);
        progressHint.Style=(Style)Resources["DuplicateHelp"];
        // These live on the action bar, where the scroll position
        // cannot move.
        var buttons=Commands.Parent as StackPanel??throw new InvalidOperationException("素材检查布局未准备好。");
        // Progress bar and hint go first in the action bar's parent panel, ahead of the existing
        // command row.
        buttons.Children.Insert(0,taskProgress);buttons.Children.Insert(1,progressHint);
        Command("保存任务",SaveTaskAsync,false);
        startButton=Command("开始对比",StartAsync);
        // First throws if no "暂停" button exists, and the constructor fails with it. Pause during
        // holding while the base runner is not yet Busy means RunOperationAsync is still saving.
        // The flag makes that call throw a cancellation before Begin instead of starting the work.
        Commands.Children.OfType<Button>().First(button=>Equals(button.Content,"暂停")).Click+=(_,_)=>
        {
            if(holding&&!Busy)pausedBeforeBegin=true;
            StopPlayers();
        };
        // SelectionChanged bubbles up from the DataGrids and ComboBoxes inside the tabs. The
        // source check keeps those from stopping players or relabelling the start button.
        pages.SelectionChanged+=(_,e)=>
        {
            if(!ReferenceEquals(e.Source,pages))return;
            StopPlayers();startButton.Content=pages.SelectedIndex==0 ? "检查素材库" : "开始对比";
        };
        // Sets the initial label, because assigning SelectedIndex earlier ran before this handler
        // was attached.
        startButton.Content=pages.SelectedIndex==0 ? "检查素材库" : "开始对比";
        AutomationProperties.SetName(this,"重复检查窗口");
        firstPlayback.Media.Height=160;secondPlayback.Media.Height=160;
        firstPlayback.Failed+=PlaybackFailed;secondPlayback.Failed+=PlaybackFailed;
        // Typing only changes the next comparison range. It must not
        // write the current task or directory between keystrokes.
        foreach(var box in new[]{firstStart,firstEnd,secondStart,secondEnd,maxSamples,threshold})box.TextChanged+=(_,_)=>MarkSelectionChanged();
        detectSpeed.Checked+=(_,_)=>MarkSelectionChanged();detectSpeed.Unchecked+=(_,_)=>MarkSelectionChanged();
        findLocal.Checked+=(_,_)=>MarkSelectionChanged();findLocal.Unchecked+=(_,_)=>MarkSelectionChanged();
        firstRegion.SelectionChanged+=MarkSelectionChanged;secondRegion.SelectionChanged+=MarkSelectionChanged;
        // loaded becomes true only after a successful first reload. Until then
        // MarkSelectionChanged ignores edits, RequireWindowIdle rejects commands and Closing does
        // not try to save.
        Loaded+=async(_,_)=>{try{await ReloadAsync(true);loaded=true;}catch(Exception error){Message.Text=StudioUserText.Reason(error);}};
        // The close is cancelled, the save is awaited, and then Close is called again with
        // closingSaved set, so the handler lets it through. If the save fails, the window stays
        // open. While Busy, the window closes without saving.
        Closing+=async(_,e)=>
        {
            if(closingSaved||Busy||!loaded)return;
            e.Cancel=true;
            if(holding){Message.Text="正在保存或读取结果，请稍候再关闭。";return;}
            try{await SaveTaskAsync();closingSaved=true;Close();}
            catch(Exception error)
            {
                Message.Text="任务保存未完成，请检查填写内容和保存位置后再关闭。";Trace.TraceWarning("重复检查关闭保存：{0}",error);
            }
        };
        // Cancelling uiLifetime first makes in-flight loads and RunOperationAsync stop updating
        // controls after the window is gone.
        Closed+=(_,_)=>{uiLifetime.Cancel();comparisonProgress.Dispose();StopPlayers();};
    }

    TextBlock Help(string text)=>new(){Text=text,Style=(Style)Resources["DuplicateHelp"]};
    StackPanel Section(string title,string help)
    {
        var panel=new StackPanel();panel.Children.Add(new TextBlock{Text=title,Style=(Style)Resources["DuplicateTitle"]});
        if(help.Length>0)panel.Children.Add(Help(help));
        return panel;
    }
    Border Card(UIElement content,bool primary=false)=>new(){Child=content,Style=(Style)Resources[primary ? "DuplicatePrimaryCard" : "DuplicateCard"]};
    /// <summary>
    /// With idle true, the click first requires an idle window. A cancellation is reported as a
    /// pause that kept finished content, and any other exception is shown as a user-facing reason
    /// instead of escaping the handler.
    /// </summary>
    Button Action(string name,Func<Task> action,bool idle=true)
    {
        var button=new Button{Content=name,Style=(Style)Resources["DuplicateAction"]};AutomationProperties.SetName(button,name);
        button.Click+=async(_,_)=>
        {
            try
            {
                if(idle)RequireWindowIdle();await action();
            }
            catch(OperationCanceledException){Message.Text="已暂停，成功内容保留。";}
            catch(Exception error){Message.Text=StudioUserText.Reason(error);}
        };
        return button;
    }
    Button ResultAction(string name,Func<Task> action)
    {
        var button=Action(name,action);button.IsEnabled=false;resultButtons.Add(button);return button;
    }
    /// <summary>
    /// The base check is extended with this window's own state: a save or read in progress, or a
    /// first reload that has not finished.
    /// </summary>
    void RequireWindowIdle()
    {
        RequireIdle();
        if(holding||!loaded)throw new IOException("正在读取或保存任务，请稍候。");
    }
    /// <summary>
    /// Labelled input fields in a grid that switches between one and two columns as its width
    /// changes. The wrapper panels are re-placed on every SizeChanged.
    /// </summary>
    UIElement Fields(params (string,FrameworkElement)[] fields)
    {
        var grid=new Grid();
        // The wider desktop layout keeps every field visible without
        // scrolling. Narrower windows collapse back to one reliable
        // column instead of clipping either field.
        grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        void Layout()
        {
            // Two columns need more than one field and at least 650 pixels. With four fields and
            // two columns, the row count is (4+1)/2 = 2, and field index 3 lands in row 1, column
            // 1. Rows are only added, never removed.
            var columns=fields.Length>1&&grid.ActualWidth>=650 ? 2 : 1;
            grid.ColumnDefinitions[1].Width=columns==1 ? new(0) : new(1,GridUnitType.Star);
            while(grid.RowDefinitions.Count<(fields.Length+columns-1)/columns)
                grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
            for(var index=0;index<grid.Children.Count;index++)
            {
                var child=(FrameworkElement)grid.Children[index];
                Grid.SetRow(child,index/columns);Grid.SetColumn(child,index%columns);
                // An 8-pixel gutter on each side of the column split and a 12-pixel gap below each
                // field. In one-column mode the left and right margins are 0.
                child.Margin=new(index%columns==1 ? 8 : 0,0,columns==2&&index%columns==0 ? 8 : 0,12);
            }
        }
        foreach(var field in fields)
        {
            var panel=new StackPanel();panel.Children.Add(Help(field.Item1));
            if(field.Item2 is TextBox box)box.Style=(Style)Resources["DuplicateBox"];
            if(field.Item2 is ComboBox choice)choice.Style=(Style)Resources["DuplicateChoice"];
            field.Item2.HorizontalAlignment=HorizontalAlignment.Stretch;
            panel.Children.Add(field.Item2);grid.Children.Add(panel);
        }
        // The first Layout call runs before measurement, when ActualWidth is 0, so it starts in
        // one column until the first size change.
        grid.SizeChanged+=(_,_)=>Layout();Layout();
        return grid;
    }
    /// <summary>
    /// Captioned pictures laid out one per column. With exactly three pictures narrower than 820
    /// pixels, two go on the first row and the third spans both columns below.
    /// </summary>
    UIElement Pictures(params (string,FrameworkElement)[] pictures)
    {
        var grid=new Grid();
        for(var index=0;index<pictures.Length;index++)grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        foreach(var picture in pictures)
        {
            var panel=new StackPanel();panel.Children.Add(Help(picture.Item1));
            panel.Children.Add(new Border{Style=(Style)Resources["DuplicatePicture"],Child=picture.Item2});
            grid.Children.Add(panel);
        }
        void Layout()
        {
            // Two pictures always use two columns. Unused columns collapse to width 0 instead of
            // being removed, so widening restores them.
            var columns=pictures.Length==3&&grid.ActualWidth<820 ? 2 : pictures.Length;
            while(grid.RowDefinitions.Count<2)grid.RowDefinitions.Add(new(){Height=GridLength.Auto});
            for(var index=0;index<grid.ColumnDefinitions.Count;index++)
                grid.ColumnDefinitions[index].Width=index<columns ? new(1,GridUnitType.Star) : new(0);
            for(var index=0;index<grid.Children.Count;index++)
            {
                var child=(FrameworkElement)grid.Children[index];
                Grid.SetRow(child,index/columns);Grid.SetColumn(child,index%columns);
                Grid.SetColumnSpan(child,pictures.Length==3&&columns==2&&index==2 ? 2 : 1);
                // Adjacent pictures get a 7-pixel gap on both sides of the split. Index 2 is
                // excluded from the right gap because in the three-picture wrap it spans both
                // columns.
                child.Margin=new(index%columns>0 ? 7 : 0,0,index%columns==0&&columns>1&&index!=2 ? 7 : 0,6);
            }
        }
        grid.SizeChanged+=(_,_)=>Layout();Layout();return grid;
    }

    void BuildLibrary()
    {
        var panel=Section("素材库检查","查看当前项目的相同文件或相近画面。检查不会自动移除引用，原文件保持完整。");
        // Grid columns bind to FirstName, SecondName, Kind and Score on the DuplicatePair items
        // set in ReloadAsync.
        StudioDialog.Column(pairs,"第一份素材","FirstName",true,3);StudioDialog.Column(pairs,"第二份素材","SecondName",true,3);
        StudioDialog.Column(pairs,"结果","Kind",true,2);StudioDialog.Column(pairs,"参考","Score",true,1);panel.Children.Add(pairs);
        var actions=new WrapPanel();
        actions.Children.Add(Action("检查素材库",CheckLibraryAsync));
        actions.Children.Add(Action("查看所选对比",ViewLibraryAsync));
        actions.Children.Add(Action("移除第二份的项目引用",RemoveReferenceAsync));
        panel.Children.Add(actions);libraryHint.Style=(Style)Resources["DuplicateHelp"];panel.Children.Add(libraryHint);
        panel.Children.Add(Pictures(("第一份",libraryFirst),("第二份",librarySecond)));
        libraryPage.Children.Add(Card(panel));
    }

    void BuildSources()
    {
        // Compare tab, step one. Files come from the file dialog or from project media, and
        // ImportAsync must run before the range controls are enabled.
        var panel=Section("01  选择两份素材","选择两张图片或两段视频。可直接选择外部文件，不需要先加入轨道；原素材不被修改。");
        var choose=new WrapPanel();
        choose.Children.Add(Action("选择第一份",()=>PickAsync(true)));
        choose.Children.Add(Action("选择第二份",()=>PickAsync(false)));
        choose.Children.Add(Action("交换两份",SwapAsync));choose.Children.Add(Action("读取素材",ImportAsync));
        panel.Children.Add(choose);firstName.Style=secondName.Style=(Style)Resources["DuplicateHelp"];panel.Children.Add(firstName);panel.Children.Add(secondName);
        var from=new StackPanel();
        // Both combos share one candidate array, built in ReloadAsync from library and clip media
        // other than audio.
        from.Children.Add(Fields(("从素材库选择第一份",firstLibrary),("从素材库选择第二份",secondLibrary)));
        from.Children.Add(Action("使用库选择",UseLibraryAsync));
        panel.Children.Add(new Expander{Header="使用项目素材",Content=from,Style=(Style)Resources["DuplicateExpander"]});
        panel.Children.Add(Pictures(("第一份缩略图",firstPoster),("第二份缩略图",secondPoster)));
        sourceHint.Style=(Style)Resources["DuplicateHelp"];panel.Children.Add(sourceHint);
        comparePage.Children.Add(Card(panel,true));
    }

    void BuildComparisonSettings()
    {
        // Range, region, sample and threshold inputs. Every edit only marks the selection dirty;
        // nothing is parsed until ReadOptions runs.
        var ranges=Section("02  本次比较范围","视频两边可分别设置时间，结束填 0 表示到结尾。改变文件或范围后，需要按新的选择对比；旧结果保留。");
        timeSettings.Children.Add(Fields(("第一份开始（秒）",firstStart),("第一份结束（秒，0 为结尾）",firstEnd),
            ("第二份开始（秒）",secondStart),("第二份结束（秒，0 为结尾）",secondEnd)));
        timeSettings.Children.Add(Action("完整范围",()=>
        {
            RequireImported();
            // Sets every start and end to 0, which the range help text presents as the whole file
            // on both sides.
            firstStart.Text=firstEnd.Text=secondStart.Text=secondEnd.Text="0";
            return Task.CompletedTask;
        }));
        ranges.Children.Add(timeSettings);
        var regionPanel=new StackPanel();
        regionPanel.Children.Add(Help("拖动画面框选比较范围。框选至少覆盖画面宽高的 5%，局部比较不代表整张图片或整段视频完全一致。"));
        regionPanel.Children.Add(Pictures(("第一份区域",firstRegion),("第二份区域",secondRegion)));
        var regionActions=new WrapPanel();
        // Resetting the box and re-showing the thumbnail redraws the full-frame selection. The
        // options change only at the next ReadOptions.
        regionActions.Children.Add(Action("第一份全图",()=>{firstRegion.Box=[0,0,1,1];firstRegion.InvalidateVisual();return RefreshRegionsAsync();}));
        regionActions.Children.Add(Action("第二份全图",()=>{secondRegion.Box=[0,0,1,1];secondRegion.InvalidateVisual();return RefreshRegionsAsync();}));
        regionPanel.Children.Add(regionActions);
        regions.Header="局部范围";regions.Style=(Style)Resources["DuplicateExpander"];regions.Content=regionPanel;ranges.Children.Add(regions);
        var settings=new StackPanel();
        sampleSettings.Children.Add(Help("增加取样数量会检查更多位置，也会花更久。取样检查可能遗漏很短的共同画面，不等于逐帧比较整段。"));
        sampleSettings.Children.Add(Fields(("每边最多取样（48 至 480）",maxSamples)));
        settings.Children.Add(sampleSettings);
        settings.Children.Add(Fields(("共同画面参考阈值（75% 至 98%）",threshold)));
        detectSpeed.Margin=findLocal.Margin=new(0,6,0,12);
        settings.Children.Add(detectSpeed);settings.Children.Add(findLocal);
        more.Header="更多设置";more.Style=(Style)Resources["DuplicateExpander"];more.Content=settings;ranges.Children.Add(more);
        comparePage.Children.Add(Card(ranges));
    }

    void BuildResults()
    {
        var panel=Section("03  对照与结果","查看本次比较的参考结果、实际共同范围与局部差异。未读到有效画面时会明确说明，不能当作素材不同。");
        history.Style=(Style)Resources["DuplicateChoice"];history.Margin=new(0,0,0,12);panel.Children.Add(history);
        // The handler is ignored while controls are being bound or work is running. Otherwise the
        // load task is stored in resultLoading so callers can await it.
        history.SelectionChanged+=(_,_)=>
        {
            if(binding||Busy||holding)return;
            resultLoading=ShowSelectedResultAsync();
        };
        resultHint.Style=sampleHint.Style=rangeHint.Style=coverageHint.Style=(Style)Resources["DuplicateHelp"];
        scoreHint.Style=(Style)Resources["DuplicateValue"];
        resultPanel.Children.Add(resultHint);resultPanel.Children.Add(scoreHint);resultPanel.Children.Add(coverageHint);
        resultPanel.Children.Add(Pictures(("第一份共同区域",firstResult),("第二份共同区域",secondResult),("差异图",difference)));
        StudioDialog.Column(samples,"第一份位置（秒）","FirstAt",true,2);StudioDialog.Column(samples,"第二份位置（秒）","SecondAt",true,2);
        StudioDialog.Column(samples,"画面参考","Similarity",true,1);
        resultPanel.Children.Add(samples);resultPanel.Children.Add(sampleHint);
        samples.SelectionChanged+=(_,_)=>
        {
            if(binding||Busy||holding)return;
            sampleLoading=ShowSampleGuardedAsync();
        };
        var actions=new WrapPanel();
        actions.Children.Add(ResultAction("查看当前结果",()=>
        {
            ReadOptions();RequireImported();
            // Requires the imported pair to match the current choices. Setting SelectedItem fires
            // the history handler, and the returned resultLoading is that load. If the job was
            // already selected, no event fires and the earlier load task is returned.
            var job=MediaComparisonProduction.CurrentJob(session)??throw new IOException("当前选择还没有结果，请先对比。历史结果可以在上方选择查看。");
            history.SelectedItem=job;return resultLoading;
        }));
        actions.Children.Add(ResultAction("回看位置",PreviewPairAsync));
        actions.Children.Add(ResultAction("保存报告",SaveReportAsync));
        actions.Children.Add(ResultAction("打开第一份",()=>OpenSourceAsync(true)));
        actions.Children.Add(ResultAction("打开第二份",()=>OpenSourceAsync(false)));
        resultPanel.Children.Add(actions);
        StudioDialog.Column(commonRanges,"第一份范围","First",true,2);StudioDialog.Column(commonRanges,"第二份范围","Second",true,2);
        StudioDialog.Column(commonRanges,"时长比","Speed",true,1);StudioDialog.Column(commonRanges,"相近参考","Similarity",true,1);StudioDialog.Column(commonRanges,"说明","Note",true,3);
        // A real common-content match can be dense and longer than the
        // small investigation area. Keep the whole result readable and
        // let the outer page provide scrolling instead of clipping it.
        var rangeBody=new StackPanel();rangeBody.Children.Add(commonRanges);rangeBody.Children.Add(rangeHint);
        resultPanel.Children.Add(new Expander{Header="共同片段与局部说明",Content=rangeBody,Style=(Style)Resources["DuplicateExpander"]});
        playerPanel.Children.Add(Pictures(("第一份原位置",firstPlayback),("第二份原位置",secondPlayback)));
        var player=new WrapPanel();
        // Playback toggles use the window lifetime token and skip the idle check, so they work
        // while other buttons are blocked.
        player.Children.Add(Action("第一份暂停",()=>firstPlayback.ToggleAsync(uiLifetime.Token)));
        player.Children.Add(Action("第二份暂停",()=>secondPlayback.ToggleAsync(uiLifetime.Token)));
        player.Children.Add(Action("停止播放",()=>{StopPlayers();return Task.CompletedTask;}));
        playerPanel.Children.Add(player);playerPanel.Visibility=Visibility.Collapsed;
        resultPanel.Children.Add(playerPanel);
        panel.Children.Add(resultPanel);comparePage.Children.Add(Card(panel));
    }

    /// <summary>
    /// Paths come from choices, not from controls, because only SetPathAsync, UseLibraryAsync and
    /// SwapAsync change them. The job and library pair fall back to the previous values when
    /// nothing is selected.
    /// </summary>
    SavedChoices SnapshotChoices()=>new()
    {
        Page=pages.SelectedIndex,FirstPath=choices.FirstPath,SecondPath=choices.SecondPath,
        SelectedJob=displayedJob?.Id??choices.SelectedJob,Sample=samples.SelectedIndex,
        LibraryFirst=(pairs.SelectedItem as DuplicatePair)?.First??choices.LibraryFirst,
        LibrarySecond=(pairs.SelectedItem as DuplicatePair)?.Second??choices.LibrarySecond,
        MoreOpen=more.IsExpanded,RegionsOpen=regions.IsExpanded
    };

    /// <summary>
    /// Parses the form into a new MediaComparisonOptions. The session's options are replaced, and
    /// the dirty flag cleared, only after Validate accepts them. A bad field throws with its own
    /// name before anything changes.
    /// </summary>
    void ReadOptions()
    {
        double Number(TextBox box,string name)
        {
            // Numbers follow the current culture's decimal separator. NaN and infinities are
            // rejected even when parsing succeeds.
            if(!double.TryParse(box.Text,NumberStyles.Float,CultureInfo.CurrentCulture,out var value)||!double.IsFinite(value))throw new ArgumentException("请填写有效的"+name+"。");
            return value;
        }
        if(!int.TryParse(maxSamples.Text,out var samplesCount))throw new ArgumentException("请填写有效的取样数量。");
        var options=new MediaComparisonOptions
        {
            FirstStart=Number(firstStart,"第一份开始时间"),FirstEnd=Number(firstEnd,"第一份结束时间"),
            SecondStart=Number(secondStart,"第二份开始时间"),SecondEnd=Number(secondEnd,"第二份结束时间"),
            MaxSamples=samplesCount,MatchThreshold=Number(threshold,"参考阈值")/100,
            DetectSpeed=detectSpeed.IsChecked==true,FindLocal=findLocal.IsChecked==true,
            FirstRegion=new(firstRegion.Box[0],firstRegion.Box[1],firstRegion.Box[2],firstRegion.Box[3]),
            SecondRegion=new(secondRegion.Box[0],secondRegion.Box[1],secondRegion.Box[2],secondRegion.Box[3])
        };options.Validate();session.Options=options;selectionDirty=false;
    }

    /// <summary>
    /// Writes session options back into the controls. Callers wrap it in binding, or run it before
    /// loaded is set, so the resulting text and check events do not mark the selection dirty.
    /// </summary>
    void BindOptions()
    {
        var options=session.Options;
        // "0.########" keeps up to eight decimals with no trailing zeros: 2.5 becomes "2.5" and 0
        // becomes "0".
        firstStart.Text=options.FirstStart.ToString("0.########");firstEnd.Text=options.FirstEnd.ToString("0.########");
        secondStart.Text=options.SecondStart.ToString("0.########");secondEnd.Text=options.SecondEnd.ToString("0.########");
        // The stored fraction is shown as a percentage, so 0.9 becomes "90", the inverse of
        // ReadOptions.
        maxSamples.Text=options.MaxSamples.ToString();threshold.Text=(options.MatchThreshold*100).ToString("0.##");
        detectSpeed.IsChecked=options.DetectSpeed;findLocal.IsChecked=options.FindLocal;
        firstRegion.Box=[options.FirstRegion.X,options.FirstRegion.Y,options.FirstRegion.Width,options.FirstRegion.Height];
        secondRegion.Box=[options.SecondRegion.X,options.SecondRegion.Y,options.SecondRegion.Width,options.SecondRegion.Height];
    }
    /// <summary>
    /// True only when the session holds both imported sources and their paths match the chosen
    /// paths. Choosing a new file makes it false until the next import.
    /// </summary>
    bool SourcesCurrent=>session.First!=null&&session.Second!=null
        &&SamePath(session.First.Info.Path,choices.FirstPath)&&SamePath(session.Second.Info.Path,choices.SecondPath);
    /// <summary>
    /// Flags the visible result as historical once the user edits anything after loading, outside
    /// programmatic binding.
    /// </summary>
    void MarkSelectionChanged()
    {
        if(binding||!loaded)return;
        selectionDirty=true;
        if(displayedJob!=null)resultHint.Text="当前设置已改变。下方是先前范围的历史结果，请按新选择重新对比；旧结果保留。";
    }
    /// <summary>
    /// An empty path never matches. Otherwise both sides are expanded to full paths and compared
    /// without case, so a relative path and its absolute form match.
    /// </summary>
    static bool SamePath(string first,string second)=>first.Length>0&&second.Length>0
        &&Path.GetFullPath(first).Equals(Path.GetFullPath(second),StringComparison.OrdinalIgnoreCase);
    void RequireImported()
    {
        if(!SourcesCurrent)throw new IOException("先选择两份素材并读取，确认缩略图后再设置范围。");
    }
    /// <summary>
    /// Range, region and advanced controls are enabled only for a current imported pair. For
    /// images, time ranges, speed detection and sample count are hidden, judged by the first
    /// source's kind.
    /// </summary>
    void BindSourceNames()
    {
        firstName.Text="第一份："+(choices.FirstPath.Length>0 ? Path.GetFileName(choices.FirstPath) : "尚未选择");
        secondName.Text="第二份："+(choices.SecondPath.Length>0 ? Path.GetFileName(choices.SecondPath) : "尚未选择");
        var imported=SourcesCurrent;
        timeSettings.IsEnabled=more.IsEnabled=regions.IsEnabled=imported;
        timeSettings.Visibility=session.First?.Kind==MediaKind.Image&&imported ? Visibility.Collapsed : Visibility.Visible;
        detectSpeed.Visibility=sampleSettings.Visibility=session.First?.Kind==MediaKind.Image&&imported ? Visibility.Collapsed : Visibility.Visible;
        sourceHint.Text=imported ? session.First!.Kind==MediaKind.Image
            ? $"已读取两张图片：{session.First.Info.Width}×{session.First.Info.Height} 与 {session.Second!.Info.Width}×{session.Second.Info.Height}，按可见画面保持比例比较。"
            : $"已读取两段视频：第一份 {session.First!.Info.Duration:0.##} 秒，第二份 {session.Second!.Info.Duration:0.##} 秒。两边范围可以不同。"
            : "先读取两份素材；当前显示的历史结果不会用作新选择的结果。";
    }
    /// <summary>
    /// The session is rebuilt from the working folder on every call, so earlier references to
    /// session or its jobs become stale. Controls are filled under binding to keep change handlers
    /// quiet. Pictures and results load after binding ends.
    /// </summary>
    async Task ReloadAsync(bool initial=false)
    {
        session=await MediaComparisonProduction.RestoreAsync(Folder,uiLifetime.Token);
        binding=true;
        try
        {
            // Stored choices win. The session's source paths are used only when nothing was chosen
            // yet.
            if(choices.FirstPath.Length==0)choices.FirstPath=session.First?.Info.Path??"";
            if(choices.SecondPath.Length==0)choices.SecondPath=session.Second?.Info.Path??"";
            BindOptions();BindSourceNames();
            // Candidates are library items plus clip media, without audio. Duplicates by path are
            // removed without case, and the first occurrence is kept.
            var candidates=Document.Library.Concat(Document.Project.Clips.Select(clip=>clip.Info)).Where(info=>info.Kind!=MediaKind.Audio)
                .DistinctBy(info=>info.Path,StringComparer.OrdinalIgnoreCase).Select(info=>new LibraryChoice(info)).ToArray();
            firstLibrary.ItemsSource=secondLibrary.ItemsSource=candidates;
            firstLibrary.SelectedItem=candidates.FirstOrDefault(item=>SamePath(item.Info.Path,choices.FirstPath));
            secondLibrary.SelectedItem=candidates.FirstOrDefault(item=>SamePath(item.Info.Path,choices.SecondPath));
            var report=Path.Combine(Folder,"素材库对比.json");
            if(File.Exists(report))
            {
                // A saved library report over 8,000,000 bytes aborts the reload instead of being
                // read. If the file is absent, any report already in memory is kept.
                if(new FileInfo(report).Length>8000000)throw new IOException("保存的素材库检查较多，请恢复原任务或分组检查。");
                libraryReport=await StudioStorage.ReadAsync(report,()=>new DuplicateReport());
            }
            pairs.ItemsSource=libraryReport?.Pairs;pairs.SelectedItem=libraryReport?.Pairs.FirstOrDefault(pair=>
                SamePath(pair.First,choices.LibraryFirst)&&SamePath(pair.Second,choices.LibrarySecond));
            libraryHint.Text=libraryReport==null ? "尚未检查。空素材库可以改用两片对比。" : $"已保存上次检查：{libraryReport.Checked} 份素材、{libraryReport.Pairs.Count} 组结果。原素材变动后请重新检查。";
            // History is shown newest first. Selection falls back from the saved job id to the
            // session's current job, then to the last job in the session's own order.
            history.ItemsSource=session.Jobs.OrderByDescending(job=>job.Created).ToArray();
            history.SelectedItem=session.Jobs.FirstOrDefault(job=>job.Id==choices.SelectedJob)
                ??MediaComparisonProduction.CurrentJob(session)??session.Jobs.LastOrDefault();
            // Expander state is restored only on the first load, so later reloads keep what the
            // user has opened.
            if(initial){more.IsExpanded=choices.MoreOpen;regions.IsExpanded=choices.RegionsOpen;}
        }finally{binding=false;}
        await RefreshSourcePicturesAsync();await ShowSelectedResultAsync();
        // Library thumbnails are restored only on the first load and only if the saved pair was
        // found.
        if(pairs.SelectedItem is DuplicatePair&&initial)await ViewLibraryPicturesAsync();
    }
    /// <summary>
    /// Decoding runs on a pool thread. OnLoad reads the file fully before EndInit returns,
    /// DecodePixelWidth 640 caps memory, and Freeze lets the finished bitmap be used on the UI
    /// thread.
    /// </summary>
    static async Task<BitmapImage> ReadPictureAsync(string path,CancellationToken token)
        =>await Task.Run(()=>
        {
            // WPF decode work belongs away from every interactive path.
            token.ThrowIfCancellationRequested();if(!File.Exists(path))throw new IOException("对照图片暂时找不到，请恢复原结果文件。");
            var image=new BitmapImage();image.BeginInit();image.CacheOption=BitmapCacheOption.OnLoad;image.DecodePixelWidth=640;
            image.UriSource=new(Path.GetFullPath(path));image.EndInit();image.Freeze();return image;
        },token);
    async Task RefreshSourcePicturesAsync()
    {
        // Old posters are cleared first, so a pair that is no longer current shows no thumbnails.
        firstPoster.Source=secondPoster.Source=null;if(!SourcesCurrent)return;
        var first=await ReadPictureAsync(session.First!.Thumbnail,uiLifetime.Token);var second=await ReadPictureAsync(session.Second!.Thumbnail,uiLifetime.Token);
        // Both bitmaps are assigned together after both reads succeed, so a failed second read
        // leaves both posters empty.
        firstPoster.Source=first;secondPoster.Source=second;firstRegion.Show(session.First.Thumbnail);secondRegion.Show(session.Second.Thumbnail);
    }
    Task RefreshRegionsAsync()
    {
        if(SourcesCurrent){firstRegion.Show(session.First!.Thumbnail);secondRegion.Show(session.Second!.Thumbnail);}
        return Task.CompletedTask;
    }
    async Task PickAsync(bool first)
    {
        var dialog=new OpenFileDialog{Filter="图片与视频|*.png;*.jpg;*.jpeg;*.bmp;*.webp;*.tif;*.tiff;*.mp4;*.mkv;*.mov;*.avi;*.webm;*.m4v|所有文件|*.*",CheckFileExists=true};
        if(dialog.ShowDialog(DialogOwner)!=true)return;await SetPathAsync(first,dialog.FileName);
    }
    /// <summary>
    /// ReadOptions runs first so an invalid form aborts before the path changes. The new path is
    /// saved at once, but the session is not re-imported, so SourcesCurrent turns false until
    /// ImportAsync.
    /// </summary>
    async Task SetPathAsync(bool first,string path)
    {
        ReadOptions();StopPlayers();
        if(first)choices.FirstPath=Path.GetFullPath(path);else choices.SecondPath=Path.GetFullPath(path);
        BindSourceNames();firstPoster.Source=secondPoster.Source=null;await SaveTaskCoreAsync();
        Message.Text="选择已保存。读取两份素材后可设置比较范围。";
    }
    async Task UseLibraryAsync()
    {
        var first=firstLibrary.SelectedItem as LibraryChoice??throw new IOException("请选择第一份项目素材。");
        var second=secondLibrary.SelectedItem as LibraryChoice??throw new IOException("请选择第二份项目素材。");
        // Library picks are imported immediately, unlike file-dialog picks.
        ReadOptions();choices.FirstPath=first.Info.Path;choices.SecondPath=second.Info.Path;BindSourceNames();await ImportAsync();
    }
    /// <summary>
    /// Paths, start and end times, and regions are swapped together so each range stays with its
    /// file.
    /// </summary>
    async Task SwapAsync()
    {
        ReadOptions();
        var importedPair=SourcesCurrent;
        // The swap is done on a clone, because ImportAsync restores a fresh session from disk and
        // would discard edits made to the old session's options.
        var swapped=session.Options.Clone();
        (choices.FirstPath,choices.SecondPath)=(choices.SecondPath,choices.FirstPath);
        (swapped.FirstStart,swapped.SecondStart)=(swapped.SecondStart,swapped.FirstStart);
        (swapped.FirstEnd,swapped.SecondEnd)=(swapped.SecondEnd,swapped.FirstEnd);
        (swapped.FirstRegion,swapped.SecondRegion)=(swapped.SecondRegion,swapped.FirstRegion);
        BindSourceNames();StopPlayers();
        if(importedPair)await ImportAsync();
        // Assigned only after the import, so the session restored by ImportAsync receives the
        // swapped ranges.
        session.Options=swapped;
        binding=true;
        try{BindOptions();}finally{binding=false;}
        await RefreshSourcePicturesAsync();await SaveTaskCoreAsync();
        // Marks the selection as changed so the result still shown is labelled as belonging to the
        // old order.
        MarkSelectionChanged();Message.Text="两份选择及对应时间、区域已交换并保存，请确认后再对比。";
    }
    async Task ImportAsync()
    {
        if(string.IsNullOrWhiteSpace(choices.FirstPath)||string.IsNullOrWhiteSpace(choices.SecondPath))throw new IOException("请分别选择两份图片或两份视频。");
        // Imports both sources through RunOperationAsync, which saves first and reloads the
        // restored session afterwards.
        await RunOperationAsync(token=>MediaComparisonProduction.ImportAsync(session,choices.FirstPath,choices.SecondPath,Folder,comparisonProgress.Report,token,ComparisonEngine));
        Message.Text="两份素材已读取。请选择范围，再开始对比。";
    }
    /// <summary>
    /// The shared start button runs the library check on tab 0 and the two-file comparison
    /// otherwise.
    /// </summary>
    Task StartAsync()
    {
        RequireWindowIdle();
        return pages.SelectedIndex==0 ? CheckLibraryAsync() : CompareAsync();
    }
    async Task CompareAsync()
    {
        RequireImported();ReadOptions();
        // The comparison is refused up front when inspection says the pair cannot be compared. All
        // of its warnings are joined into one message.
        var inspection=MediaComparisonProduction.Inspect(session);
        if(!inspection.CanCompare)throw new IOException(string.Join("；",inspection.Warnings));
        MediaComparisonJob? completed=null;
        // The completed job is captured from inside the worker. It belongs to the session object
        // that the restore afterwards replaces.
        await RunOperationAsync(async token=>completed=await MediaComparisonProduction.CompareAsync(session,Folder,comparisonProgress.Report,token,ComparisonEngine));
        if(completed!=null)
        {
            // The job is looked up by id in the freshly restored session before selecting it.
            // Selecting it starts the result load, which is awaited before saving so the saved
            // choices name this job.
            choices.SelectedJob=completed.Id;history.SelectedItem=session.Jobs.Single(job=>job.Id==completed.Id);await resultLoading;
            await SaveTaskCoreAsync();
            Message.Text=completed.State=="已完成" ? "对比已完成。请回看共同内容、差异和范围，再保存报告。" : "本次未得到可比较画面，请查看原因，不将它解释为素材不同。";
        }
    }
    /// <summary>
    /// Shared runner for import, compare, library check and preview. It blocks the window, saves,
    /// runs the action through Begin, restores the session even when the action fails, reloads the
    /// UI and saves again. Errors are rethrown only after the UI has been rebuilt.
    /// </summary>
    async Task RunOperationAsync(Func<CancellationToken,Task> action)
    {
        RequireWindowIdle();holding=true;Body.IsEnabled=false;pausedBeforeBegin=false;StopPlayers();
        Exception? failure=null;var succeeded=false;
        try
        {
            // The selection is saved before any work, so a pause or failure still keeps what the
            // user chose.
            ReadOptions();await SaveTaskCoreAsync();
            // A pause catches work that is still waiting for its first
            // token.
            if(pausedBeforeBegin)throw new OperationCanceledException("已暂停，当前选择已保存。");
            var selection=SnapshotChoices();
            // The worker records success or the exception itself. Its finally block restores the
            // session from the folder, because the action may have changed it only partly.
            Begin(selection,async token=>
            {
                try{await action(token);succeeded=true;}
                catch(Exception error){failure=error;throw;}
                finally{session=await MediaComparisonProduction.RestoreAsync(Folder);}
            });
            // Pending progress is flushed and then cleared, so a late report cannot overwrite the
            // final state.
            await Completion;comparisonProgress.Flush();comparisonProgress.Clear();
            // If the window has closed, the method returns early without reloading or saving.
            if(uiLifetime.IsCancellationRequested)return;
            // Body is disabled again for the reload, so the user cannot act on controls that are
            // still being rebound.
            Body.IsEnabled=false;await ReloadAsync();await SaveTaskCoreAsync();
            taskProgress.IsIndeterminate=false;
            if(failure!=null)
            {
                progressHint.Text=failure is OperationCanceledException ? "已暂停，当前选择与保存内容保留。" : "本次尚未完成，请查看提示。";
                throw failure;
            }
            // Reached when the action neither completed nor threw.
            if(!succeeded)
            {
                progressHint.Text="本次尚未完成，已保存的内容保留。";
                throw new IOException("检查尚未完成，已保存的内容保留。");
            }
            taskProgress.Value=100;progressHint.Text="本次操作已完成，保存内容保留。";
        }
        finally
        {
            holding=false;if(!uiLifetime.IsCancellationRequested)Body.IsEnabled=true;
        }
    }

    /// <summary>
    /// Snapshots the choices, then writes the session, the options, any library report and the
    /// task-list entry. The entry is matched by its request path, or created new.
    /// </summary>
    async Task SaveTaskCoreAsync()
    {
        await saveGate.WaitAsync();
        try
        {
            choices=SnapshotChoices();await session.SaveAsync(Folder);await PersistOptionsAsync(choices);
            if(libraryReport!=null)await JsonStore.SaveAsync(Path.Combine(Folder,"素材库对比.json"),libraryReport);
            var request=Path.Combine(Folder,"制作任务.json");
            var task=(await StudioTasks.ListAsync()).FirstOrDefault(item=>item.Request==request)??new(){Name="重复检查",Kind="utility",Request=request,Folder=Folder};
            // Task state is updated only when no base work is running. A finished library check on
            // tab 0, or a completed current job on tab 1, counts as done. A job marked "不可比较"
            // counts as unfinished, and everything else as paused. For example, on tab 1 with an
            // unimported pair, job is null, so the state is paused and the stage says it is
            // waiting to compare.
            if(!Busy)
            {
                var job=SourcesCurrent ? MediaComparisonProduction.CurrentJob(session) : null;
                task.State=(pages.SelectedIndex==0&&libraryReport!=null)||(pages.SelectedIndex==1&&job?.State=="已完成") ? "已完成"
                    : job?.State=="不可比较" ? "未完成" : "已暂停";
                task.Stage=pages.SelectedIndex==0 ? (libraryReport==null ? "素材库尚未检查" : $"素材库检查保留 {libraryReport.Pairs.Count} 组结果")
                    : (job==null ? "两片选择与范围已保存，等待对比" : job.Label);
                task.Result="";await StudioTasks.SaveAsync(task);
            }
        }
        finally{saveGate.Release();}
    }
    /// <summary>
    /// User-triggered save. It blocks the window while it runs and re-enables the body only if the
    /// window is still open.
    /// </summary>
    async Task SaveTaskAsync()
    {
        RequireWindowIdle();
        holding=true;Body.IsEnabled=false;
        try{ReadOptions();await SaveTaskCoreAsync();Message.Text="素材选择、范围、参考设置与已完成结果已保存。";}
        finally{holding=false;if(!uiLifetime.IsCancellationRequested)Body.IsEnabled=true;}
    }
    /// <summary>
    /// A fraction of 0.37 gives 37 on the bar, and values outside 0..1 are clamped. The bar becomes
    /// indeterminate only when there is no fraction and no total. A hint with a total reads like
    /// "stage · 12/48".
    /// </summary>
    void ApplyProgress(MediaComparisonProgress value)
    {
        taskProgress.Value=Math.Clamp(value.Fraction,0,1)*100;
        taskProgress.IsIndeterminate=value.Fraction<=0&&value.Total==0;
        progressHint.Text=StudioUserText.Stage(value.Stage)+(value.Total>0 ? $" · {value.Completed}/{value.Total}" : "");
    }

    async Task CheckLibraryAsync()
    {
        // Uses the same non-audio filter as the candidate list, so an audio-only library is
        // refused before any work starts.
        if(!Document.Library.Concat(Document.Project.Clips.Select(clip=>clip.Info)).Any(info=>info.Kind!=MediaKind.Audio))
            throw new IOException("素材库还没有图片或视频，可以切换两片对比选择电脑中的文件。");
        await RunOperationAsync(async token=>
        {
            // Library progress carries only a stage with zero counts, which keeps the bar
            // indeterminate. The report is saved inside the worker so it survives even if the
            // later reload fails.
            libraryReport=await ExtensionProduction.DuplicatesAsync(Document,Folder,stage=>comparisonProgress.Report(new(stage,0,0,0)),token,ComparisonEngine);
            await JsonStore.SaveAsync(Path.Combine(Folder,"素材库对比.json"),libraryReport,token);
        });
        // This line runs only after RunOperationAsync returned without throwing, when the worker
        // has assigned the report.
        Message.Text=$"已检查 {libraryReport!.Checked} 份素材，找到 {libraryReport.Pairs.Count} 组相同或相近画面。请查看对比再决定。"+
            ((libraryReport.Warnings.Count==0 ? "" : "\n以下素材未完成检查："+string.Join("；",libraryReport.Warnings)));
    }
    async Task ViewLibraryAsync()
    {
        holding=true;Body.IsEnabled=false;
        try{await ViewLibraryPicturesAsync();await SaveTaskCoreAsync();Message.Text="所选两份素材已显示，原文件保持完整。";}
        finally{holding=false;if(!uiLifetime.IsCancellationRequested)Body.IsEnabled=true;}
    }
    /// <summary>
    /// Creates or locates poster images for both paths of the selected pair and decodes them off
    /// the UI thread.
    /// </summary>
    async Task ViewLibraryPicturesAsync()
    {
        var pair=pairs.SelectedItem as DuplicatePair??throw new IOException("请先选择一组素材。");
        // A selection may change while the thumbnails are created and
        // read. Never show the old pair's images beside the newly
        // selected pair.
        var original=pair;
        var leftPath=await CreatorControls.PosterAsync(pair.First,Folder,uiLifetime.Token);
        var rightPath=await CreatorControls.PosterAsync(pair.Second,Folder,uiLifetime.Token);
        var left=await ReadPictureAsync(leftPath,uiLifetime.Token);var right=await ReadPictureAsync(rightPath,uiLifetime.Token);
        // If the selection changed during the awaits, the pictures are dropped, so the old pair's
        // images never appear beside a newly selected pair.
        if(!ReferenceEquals(original,pairs.SelectedItem))return;
        libraryFirst.Source=left;librarySecond.Source=right;
    }
    /// <summary>
    /// Collects clip ids whose source matches the pair's second path, compared without case. It
    /// refuses when any of them sits on a locked track, then asks for confirmation before running
    /// the removal through the base runner.
    /// </summary>
    Task RemoveReferenceAsync()
    {
        RequireWindowIdle();
        var pair=pairs.SelectedItem as DuplicatePair??throw new IOException("请先选择一组素材。");
        var references=Document.Project.Clips.Where(clip=>clip.Source.Equals(pair.Second,StringComparison.OrdinalIgnoreCase))
            .Select(clip=>clip.Id).ToHashSet();
        if(Document.Project.Tracks.Any(track=>track.Locked&&track.Clips.Any(clip=>references.Contains(clip.Id))))
            throw new IOException("第二份素材所在轨道已锁定，请先解锁。");
        if(MessageBox.Show(DialogOwner,"将移除第二份素材在当前项目中的片段和对应字幕，原文件保留。是否继续？","移除项目引用",MessageBoxButton.YesNo)!=MessageBoxResult.Yes)return Task.CompletedTask;
        Begin(SnapshotChoices(),token=>
        {
            token.ThrowIfCancellationRequested();Result=ExtensionProduction.RemoveDuplicate(Document,pair.Second);
            // closingSaved makes the Closing handler skip its own task save for this window.
            closingSaved=true;return Task.CompletedTask;
        });
        return Completion;
    }
    /// <summary>
    /// Resets every result control, then reads the selected job's result and fills the scores,
    /// hints, region boxes, samples and ranges. A load that is no longer the latest generation
    /// stops without touching controls.
    /// </summary>
    async Task ShowSelectedResultAsync()
    {
        var generation=++resultGeneration;StopPlayers();
        displayedJob=history.SelectedItem as MediaComparisonJob;var selected=displayedJob;
        resultPanel.Visibility=selected==null ? Visibility.Collapsed : Visibility.Visible;
        foreach(var button in resultButtons)button.IsEnabled=false;
        firstResult.Source=secondResult.Source=difference.Source=null;firstResult.Regions=secondResult.Regions=[];
        coverageHint.Text=rangeHint.Text="";
        samples.ItemsSource=commonRanges.ItemsSource=null;if(selected==null)return;
        try
        {
            var result=await MediaComparisonProduction.ReadResultAsync(session,selected,uiLifetime.Token);
            if(generation!=resultGeneration||uiLifetime.IsCancellationRequested)return;
            selected.Result=result;
            // The result is labelled current only when it is the session's current job, the
            // imported pair is current and no edit is pending. Otherwise it is labelled
            // historical.
            resultHint.Text=((MediaComparisonProduction.CurrentJob(session)?.Id==selected.Id&&SourcesCurrent&&!selectionDirty)
                ? "当前选择的结果。" : "历史结果，仅对应当时的素材与范围；不代表当前选择。")+"\n"+result.Summary+
                (result.Warnings.Count==0?"":"\n"+string.Join("\n",result.Warnings));
            // Results whose analysis version is not 3 are still displayed, with a note that
            // starting a new comparison re-checks them and keeps the old one.
            if(result.AnalysisVersion!=3)resultHint.Text+="\n这是升级前保存的检测结果，仍可回看或导出报告。主动点击开始对比可按新方式重新检查，原结果保留。";
            scoreHint.Text=result.Comparable
                ? $"整体参考 {result.Scores.Overall:0.#}%   ·   结构 {result.Scores.Structure:0.#}%   ·   色彩 {result.Scores.Color:0.#}%   ·   细节 {result.Scores.Detail:0.#}%   ·   像素 {result.Scores.Pixel:0.#}%"
                : "不可比较 · 请查看原因，不当作低相近程度";
            coverageHint.Text=MediaComparisonPresentation.Summary(selected,result);
            firstResult.Regions=result.LocalRegions.Select(region=>region.First).ToArray();
            secondResult.Regions=result.LocalRegions.Select(region=>region.Second).ToArray();
            binding=true;try
            {
                samples.ItemsSource=result.Samples.Select(item=>new SampleRow(item)).ToArray();
                // A remembered sample index is clamped to the rows present: with choices.Sample 7
                // and 5 samples, row 4 is selected. It is set under binding, so the sample is
                // loaded explicitly below instead of by the handler.
                samples.SelectedIndex=result.Samples.Count==0 ? -1 : Math.Clamp(choices.Sample,0,result.Samples.Count-1);
                commonRanges.ItemsSource=result.CommonRanges.Select(item=>new RangeRow(item)).ToArray();
            }finally{binding=false;}
            // Each hint part is added only when relevant: the speed explanation for videos, the
            // region count and best local similarity when regions exist, and otherwise a
            // no-differences note.
            rangeHint.Text=(result.Kind=="视频" ? "时长比为共同画面中第二段用时÷第一段用时；0.5表示第二段约用一半时间。静止画面只表示取样相近，时间映射与变速关系未确定。\n" : "")+
                (result.LocalRegions.Count>0 ? $"青色框显示{result.LocalRegions.Count}处共同区域，最高局部参考 {result.LocalRegions.Max(item=>item.Similarity):0.#}%；框外部分仍须核对。\n" : "")+
                (result.Differences.Count>0 ? $"差异图有{result.Differences.Count}处高亮变化，位置和区域详见导出报告。" : "取样未发现明显局部差异，细小文字仍须放大核对。");
            sampleHint.Text=result.Kind=="图片" ? "图片按原比例、可见画面比较。差异图只是辅助，文字、数字和商品细节仍需回看。" :
                $"本次取样：第一份 {result.FirstSampleCount} 个位置、第二份 {result.SecondSampleCount} 个位置。对应画面不一定是同一秒，不能推广为所有帧都已检查。";
            foreach(var button in resultButtons)button.IsEnabled=true;
            await ShowSampleAsync();
        }
        catch(OperationCanceledException) when(uiLifetime.IsCancellationRequested){}
        catch(Exception error)
        {
            if(generation!=resultGeneration)return;
            resultHint.Text=StudioUserText.Reason(error);scoreHint.Text="本次结果尚未完成或无法读取，原记录保留。";
        }
    }
    /// <summary>
    /// The counter is bumped before the selection check, so clearing the selection still
    /// invalidates a slower load that is already running. All three images are assigned together
    /// after every read finishes.
    /// </summary>
    async Task ShowSampleAsync()
    {
        var generation=++sampleGeneration;
        if(samples.SelectedItem is not SampleRow row)return;
        var left=await ReadPictureAsync(row.Sample.FirstImage,uiLifetime.Token);
        var right=await ReadPictureAsync(row.Sample.SecondImage,uiLifetime.Token);
        var change=await ReadPictureAsync(row.Sample.DifferenceImage,uiLifetime.Token);
        if(generation!=sampleGeneration||uiLifetime.IsCancellationRequested)return;
        firstResult.Source=left;secondResult.Source=right;difference.Source=change;
    }
    /// <summary>
    /// Sample-grid wrapper that reports errors in the message line instead of leaving them in an
    /// unobserved task.
    /// </summary>
    async Task ShowSampleGuardedAsync()
    {
        try{await ShowSampleAsync();}
        catch(OperationCanceledException) when(uiLifetime.IsCancellationRequested){}
        catch(Exception error){Message.Text=StudioUserText.Reason(error);}
    }
    async Task PreviewPairAsync()
    {
        var job=displayedJob??throw new IOException("请选择一份已完成对比。");
        var sample=samples.SelectedItem as SampleRow??throw new IOException("请选择一个对应位置。");
        string? first=null,second=null;
        // Video positions are clamped into the job's range, stopping 0.1 seconds before its end.
        // With start 5, end 10 and a sample at 12, playback starts at 9.9. Images use 0.
        var firstAt=job.First.Kind==MediaKind.Video ? Math.Clamp(sample.Sample.FirstAt,job.Options.FirstStart,Math.Max(job.Options.FirstStart,job.Options.FirstEnd-.1)) : 0;
        var secondAt=job.Second.Kind==MediaKind.Video ? Math.Clamp(sample.Sample.SecondAt,job.Options.SecondStart,Math.Max(job.Options.SecondStart,job.Options.SecondEnd-.1)) : 0;
        // Both preview files are produced inside the shared runner, so this can be paused and the
        // session is reloaded afterwards.
        await RunOperationAsync(async token=>
        {
            first=await MediaComparisonProduction.PreviewSourceAsync(session,job,true,firstAt,5,Folder,comparisonProgress.Report,token);
            second=await MediaComparisonProduction.PreviewSourceAsync(session,job,false,secondAt,5,Folder,comparisonProgress.Report,token);
        });
        if(job.First.Kind==MediaKind.Image)
        {
            Message.Text="所选图片的对应画面已显示；可打开原素材查看完整细节。";return;
        }
        // No player is shown unless both preview paths were produced.
        if(first==null||second==null)return;
        playerPanel.Visibility=Visibility.Visible;
        await firstPlayback.ShowAsync(first,uiLifetime.Token);await secondPlayback.ShowAsync(second,uiLifetime.Token);
        Message.Text=$"回看原视频位置：第一份 {firstAt:0.##} 秒，第二份 {secondAt:0.##} 秒。两边分别播放，不强行同步时钟。";
    }
    /// <summary>
    /// The source is validated before the file is handed to the shell, which opens it with its
    /// default application.
    /// </summary>
    async Task OpenSourceAsync(bool first)
    {
        var job=displayedJob??throw new IOException("请选择一份对比结果。");
        await MediaComparisonProduction.ValidateSourceAsync(session,job,first,uiLifetime.Token);
        Process.Start(new ProcessStartInfo(first ? job.First.Info.Path : job.Second.Info.Path){UseShellExecute=true});
        Message.Text="已打开所选原素材，原文件保持不变。";
    }
    async Task SaveReportAsync()
    {
        var job=displayedJob??throw new IOException("请选择一份结果。");
        // The default name uses the job's local creation time and the first six hex digits of its
        // id without hyphens.
        var choice=new SaveFileDialog{Filter="比较报告|*.html",
            FileName=$"两片对比_{job.Created.ToLocalTime():yyyyMMdd_HHmm}_{job.Id.ToString("N")[..6]}.html",OverwritePrompt=true};
        if(choice.ShowDialog(DialogOwner)!=true)return;var output=choice.FileName;
        // holding blocks other commands and closing during the export, but the body stays enabled.
        holding=true;
        try
        {
            ReadOptions();await SaveTaskCoreAsync();
            lastReport=await MediaComparisonProduction.ExportReportAsync(session,job,output,uiLifetime.Token);
            Message.Text="报告已保存，包含本次范围与画面对照。原素材保持完整。";
        }
        finally{holding=false;}
    }
    /// <summary>
    /// Stops both players and hides the player panel. It is called before any result, page or
    /// operation change so playback never outlives its context.
    /// </summary>
    void StopPlayers()
    {
        firstPlayback.Stop();secondPlayback.Stop();playerPanel.Visibility=Visibility.Collapsed;
    }
    /// <summary>
    /// Playback errors are reported to the user and traced, and they are not rethrown.
    /// </summary>
    void PlaybackFailed(Exception error)
    {
        Message.Text="所选文件暂时无法在窗口内播放，请重新回看位置，或打开原素材检查。";
        Trace.TraceWarning("重复检查播放失败：{0}",error);
    }
}
