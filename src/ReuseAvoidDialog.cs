/*
 * A window that collects source clips and reference videos, compares them for shared segments,
 * records an avoid-or-keep choice for each candidate and hands the result to a mix task. All
 * choices live in one session object, loaded from saved options at construction and written back
 * through SaveAsync. Long work goes through RunAsync, which saves first, runs the action as a
 * background job and rebuilds the lists afterwards. The mix command writes or checks a request
 * file in a per-session folder, then sets HandoffFolder and closes.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Threading; using System.Threading.Tasks; using System.Diagnostics; using System.IO; using System.IO.Pipes; using System.Reflection; using System.Security.Cryptography; using System.Security.Principal; using System.Text; using System.Text.Encodings.Web; using System.Text.Json; using System.Text.Json.Serialization; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media; using WpfApplication=System.Windows.Application;
namespace VideoWorkbench;
internal sealed class ReuseAvoidDialog : UtilityDialog {
    readonly ReuseAvoidSession session;
    readonly StackPanel sources=new(), references=new(), candidates=new();
    readonly TextBlock summary=new() { TextWrapping=TextWrapping.Wrap, Margin=new(0,12,0,14), Foreground=ProductVisuals.Muted };
    /// <summary>
    /// Admits one save at a time, so combo changes, removals, runs and closing cannot write the two
    /// files in an interleaved way.
    /// </summary>
    readonly SemaphoreSlim saveGate=new(1,1);
    /// <summary>
    /// closingSaved lets a later Close pass straight through the Closing handler. starting is true
    /// from the start of a RunAsync save until its job finishes, and other buttons and combo
    /// changes are refused while it is set.
    /// </summary>
    bool closingSaved, starting; internal string? HandoffFolder { get; private set; }
    internal ReuseAvoidDialog(CompositionDocument document,string?folder=null):base("复用避让","先与参考视频比较，逐项确认需要避开的来源范围。剩余素材按文案匹配，成片后重新对照；取样结果不能代表平台判断。","reuseavoid",document,folder) {
        Width=1120;Height=850;MinWidth=760;Background=ProductVisuals.Background;
        // Validate runs before any rows are built from the loaded or new session.
        session=LoadOptions(()=>new ReuseAvoidSession());session.Validate();
        Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("ProductHomeTheme.xaml",UriKind.Relative)});
        Body.Children.Add(summary);
        var buttons=new WrapPanel();
        AddButton(buttons,"添加画面素材",()=>PickAsync(false));AddButton(buttons,"添加避让参考",()=>PickAsync(true));
        // Saves a copy of the current document into the folder, then imports only the video items
        // of the prepared library, as references.
        AddButton(buttons,"载入当前编辑视频作为参考",()=>RunAsync(async t=>{var prepared=await StandaloneTimelineInput.PrepareAsync(Document,Progress,t);await JsonStore.SaveAsync(Path.Combine(Folder,"原始编辑工程.vwbproject"),Document,t);await ReuseAvoid.ImportAsync(session,prepared.Library.Where(i=>i.Kind==MediaKind.Video).Select(i=>i.Path),true,t);}));
        Body.Children.Add(buttons);Body.Children.Add(new TextBlock{Text="01  可选画面素材",FontWeight=FontWeights.SemiBold,Margin=new(0,14,0,8)});Body.Children.Add(sources);Body.Children.Add(new TextBlock{Text="02  避让参考",FontWeight=FontWeights.SemiBold,Margin=new(0,18,0,8)});Body.Children.Add(references);Body.Children.Add(new TextBlock{Text="03  共同片段复核",FontWeight=FontWeights.SemiBold,Margin=new(0,18,0,8)});Body.Children.Add(candidates);
        Command("保存选择",async()=>{RequireIdle();await SaveAsync();Message.Text="来源、参考与逐项选择已保存。";},false);
        Command("检查共同片段",()=>RunAsync(t=>ReuseAvoid.AnalyzeAsync(session,Folder,Progress,t)),true);
        // CreateMix runs before the evidence check. An existing MixFolder is reused; otherwise a
        // new folder gets 12 hex characters of a GUID. If a request already exists there, its
        // excluded ranges and references are compared as serialized JSON with the new options, and
        // any difference throws instead of overwriting. After saving, closingSaved makes the Close
        // skip the save-on-close path.
        Command("避让后混剪",async()=>{RequireIdle();var options=ReuseAvoid.CreateMix(session,Document);await ReuseAvoid.ValidateEvidenceAsync(session,Folder,CancellationToken.None);session.MixFolder=session.MixFolder.Length>0?session.MixFolder:Path.Combine(Folder,"避让后混剪_"+Guid.NewGuid().ToString("N")[..12]);Directory.CreateDirectory(session.MixFolder);var request=Path.Combine(session.MixFolder,"制作任务.json");if(File.Exists(request)){using var json=JsonDocument.Parse(await File.ReadAllTextAsync(request));var existing=JsonSerializer.Deserialize<SmartMixOptions>(json.RootElement.GetProperty("Options").GetString()!,JsonStore.Options)??throw new IOException("后续混剪记录不完整。");if(JsonSerializer.Serialize(existing.ExcludedRanges,JsonStore.Options)!=JsonSerializer.Serialize(options.ExcludedRanges,JsonStore.Options)||JsonSerializer.Serialize(existing.ReuseReferences,JsonStore.Options)!=JsonSerializer.Serialize(options.ReuseReferences,JsonStore.Options))throw new IOException("避让选择已变化，请保留原混剪任务，并点击“按新选择另建混剪”；不会覆盖已有文案或镜头。");}else await JsonStore.SaveAsync(request,new UtilityRequest{Entry="smartmix",Document=Document.Clone(),Options=JsonSerializer.Serialize(options,JsonStore.Options)});await SaveAsync();HandoffFolder=session.MixFolder;closingSaved=true;Close();},true);
        // Clearing MixFolder makes the next mix command create a fresh folder instead of checking
        // the old request.
        Command("按新选择另建混剪",async()=>{RequireIdle();ReuseAvoid.Exclusions(session);session.MixFolder="";await SaveAsync();Message.Text="已准备单独的新任务；点击“避让后混剪”继续。原任务和手动编辑仍保留。";},false);
        // e.Cancel is set before the first await so it takes effect. While a RunAsync is starting,
        // the window stays open without saving. After a successful save, the repeated Close
        // re-enters this handler and passes through on closingSaved. A failed save re-enables the
        // body and shows the reason.
        Closing+=async(_,e)=>{if(closingSaved||Busy)return;e.Cancel=true;if(starting)return;Body.IsEnabled=false;try{await SaveAsync();closingSaved=true;Close();}catch(Exception error){Body.IsEnabled=true;Message.Text=StudioUserText.Reason(error);}};Refresh();
    }
    /// <summary>
    /// Errors from the action, including the busy checks, are shown in Message and not rethrown
    /// from the click handler.
    /// </summary>
    void AddButton(Panel panel,string name,Func<Task> action) {var b=new Button{Content=name,Margin=new(0,4,8,4),Padding=new(12,8,12,8)};AutomationProperties.SetName(b,name);b.Click+=async(_,_)=>{try{RequireIdle();if(starting)throw new IOException("正在保存选择，请稍候。");await action();}catch(Exception e){Message.Text=StudioUserText.Reason(e);}};panel.Children.Add(b);}
    /// <summary>
    /// A cancelled file dialog imports nothing; the flag decides whether the files count as
    /// references or sources.
    /// </summary>
    Task PickAsync(bool reference) {var picker=new Microsoft.Win32.OpenFileDialog{Title=reference?"选择需要避开的参考视频":"选择可用于混剪的素材",Multiselect=true,Filter="视频|*.mp4;*.mov;*.mkv;*.avi;*.webm"};return picker.ShowDialog(DialogOwner)==true?RunAsync(t=>ReuseAvoid.ImportAsync(session,picker.FileNames,reference,t)):Task.CompletedTask;}
    /// <summary>
    /// The session is validated before either write, so an invalid state throws before anything is
    /// saved.
    /// </summary>
    async Task SaveAsync() {await saveGate.WaitAsync();try{session.Validate();Directory.CreateDirectory(Folder);await PersistOptionsAsync(session);await JsonStore.SaveAsync(Path.Combine(Folder,"避让选择.json"),session);}finally{saveGate.Release();}}
    /// <summary>
    /// starting is set before the save is awaited, so a second click during the save is refused. If
    /// the save throws, Begin is never called. Refresh runs in the job's finally so the lists show
    /// whatever state the action left.
    /// </summary>
    async Task RunAsync(Func<CancellationToken,Task> action) {RequireIdle();if(starting)throw new IOException("正在保存选择，请稍候。");starting=true;Body.IsEnabled=false;try{await SaveAsync();Begin(session,async t=>{try{await action(t);}finally{Refresh();}});await Completion;}finally{starting=false;Body.IsEnabled=true;}}
    void Refresh() {
        // Removing a clip also drops every candidate that points to it and clears the completed
        // pairs, so comparisons are redone. The rows are rebuilt before the save.
        void AddSources(Panel panel,List<ReuseSource> items){foreach(var source in items){var row=new WrapPanel();row.Children.Add(new TextBlock{Text=$"{Path.GetFileName(source.Info.Path)} · {source.Info.Duration:0.##} 秒",VerticalAlignment=VerticalAlignment.Center,Margin=new(0,0,14,0),ToolTip=source.Info.Path});AddButton(row,"移除",async()=>{items.Remove(source);session.Candidates.RemoveAll(candidate=>candidate.Source==source||candidate.Reference==source);session.CompletedPairs.Clear();Refresh();await SaveAsync();});panel.Children.Add(row);}}
        sources.Children.Clear();references.Children.Clear();candidates.Children.Clear();
        summary.Text=$"{session.Sources.Count} 份素材 · {session.References.Count} 份参考 · {session.CompletedPairs.Count} 组已完成比较\n{session.Candidates.Count} 个共同片段候选 · {session.Candidates.Count(candidate=>candidate.Avoid==true)} 个已确认避开。长片取样可能遗漏短镜头；静态相近画面不能确定时间对应，请回看原片再决定。";
        AddSources(sources,session.Sources);AddSources(references,session.References);
        foreach(var candidate in session.Candidates){var range=candidate.Range;var row=new StackPanel{Margin=new(0,8,0,8)};row.Children.Add(new TextBlock{Text=$"{Path.GetFileName(candidate.Source.Info.Path)}  {range.FirstStart:0.##}–{range.FirstEnd:0.##} 秒\n参考 {Path.GetFileName(candidate.Reference.Info.Path)}  {range.SecondStart:0.##}–{range.SecondEnd:0.##} 秒 · {range.Similarity:0.#}% 取样相近\n{range.Note}",TextWrapping=TextWrapping.Wrap});
            // Index 0 maps to null (unconfirmed), 1 to true (avoid), 2 to false (keep).
            // SelectedIndex is set in the initializer before the handler is attached, so building
            // a row triggers no save.
            var choice=new ComboBox{ItemsSource=new[]{"尚未确认","避开这个来源范围","保留这个来源范围"},SelectedIndex=candidate.Avoid==true?1:candidate.Avoid==false?2:0,MinWidth=180,Margin=new(0,4,12,4)};AutomationProperties.SetName(choice,"复核共同片段 "+candidate.Id);choice.SelectionChanged+=async(_,_)=>{if(Busy||starting)return;candidate.Avoid=choice.SelectedIndex==0?null:choice.SelectedIndex==1;try{await SaveAsync();summary.Text=$"已保存选择 · {session.Candidates.Count(i=>i.Avoid==null)} 项尚未确认";}catch(Exception error){Message.Text=StudioUserText.Reason(error);}};
            var actions=new WrapPanel();actions.Children.Add(choice);
            // The stored job is validated as current first. The HTML report is exported only when
            // the file is missing, then opened with the shell.
            AddButton(actions,"查看对照报告",()=>RunAsync(async token=>{var comparison=await MediaComparisonSession.LoadAsync(candidate.PairFolder);var job=comparison.Jobs.Single(item=>item.Id==candidate.JobId);await MediaComparisonProduction.ValidateCurrentAsync(comparison,job,token);var report=Path.Combine(candidate.PairFolder,"共同片段报告.html");if(!File.Exists(report))await MediaComparisonProduction.ExportReportAsync(comparison,job,report,token);Process.Start(new ProcessStartInfo(report){UseShellExecute=true});}));
            AddButton(actions,"回看素材范围",()=>PreviewAsync(candidate,true));AddButton(actions,"回看参考范围",()=>PreviewAsync(candidate,false));row.Children.Add(actions);
            candidates.Children.Add(new Border{Child=row,Padding=new(16),Margin=new(0,6,0,6),CornerRadius=new(12),Background=ProductVisuals.Brush("#F3F4FA"),BorderBrush=ProductVisuals.Brush("#DADFEF"),BorderThickness=new(1)});
        }
    }
    /// <summary>
    /// The preview is capped at 30 seconds from the range start. For a 12.5–80 range it asks for 30
    /// seconds, and for 12.5–20 it asks for 7.5. first chooses the source times or the reference
    /// times.
    /// </summary>
    Task PreviewAsync(ReuseCandidate candidate,bool first)=>RunAsync(async token=>{var comparison=await MediaComparisonSession.LoadAsync(candidate.PairFolder);var job=comparison.Jobs.Single(item=>item.Id==candidate.JobId);double start=first?candidate.Range.FirstStart:candidate.Range.SecondStart,end=first?candidate.Range.FirstEnd:candidate.Range.SecondEnd;var path=await MediaComparisonProduction.PreviewSourceAsync(comparison,job,first,start,Math.Min(30,end-start),candidate.PairFolder,p=>Progress(p.Stage),token);Process.Start(new ProcessStartInfo(path){UseShellExecute=true});});
}
