/*
 * Finds short highlight candidates in a composition document, lets the user edit, preview and tick
 * them, then renders standalone clips or joins the ticked ones into a new project. It also stores
 * the home-page card list in a JSON file and provides a picker window for that list, plus two
 * records describing an update manifest. In the highlight dialog, the find command or the
 * load-time cache restore fills the shared `analysis` field, and every later command reaches it
 * through `Commit`/`Selected`, which throw while it is still null. Rendered files are named by a
 * hash of the serialized clip project, so a file whose name already exists is reused instead of
 * rendered again.
 */
namespace VideoWorkbench;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

/// <summary>爆款高光提取；先返回候选，再生成项目、独立短片或拼接项目。</summary>
internal sealed class HighlightsDialog : UtilityDialog {
    /// <summary>
    /// `analysis` stays null until a search finishes or a cached result is restored on load;
    /// `playing` mirrors the player's state because the toggle command must know whether to pause
    /// or play.
    /// </summary>
    private HighlightAnalysis? analysis; private bool playing;
    private readonly TextBox seconds = new() { Text = "30" }, count = new() { Text = "6" };
    /// <summary>
    /// With manual load and unload behaviour, playback starts only on explicit `Play` calls, and
    /// the `Closed` handler releases the media.
    /// </summary>
    private readonly DataGrid grid = Table(240); private readonly MediaElement player = new() { Height = 220, LoadedBehavior = System.Windows.Controls.MediaState.Manual, UnloadedBehavior = System.Windows.Controls.MediaState.Manual };
    internal HighlightsDialog(CompositionDocument document, string? folder = null) : base("精彩片段提取", "按对白内容寻找短片候选，长视频会分段分析。候选显示起止时间和内容摘要，可修改时间、预览并勾选。确认后生成独立短片，或把勾选内容连成一个新项目；候选需要结合剧情自行确认。", "highlights", document, folder) {
        // Restores the last-used options, falling back to a fresh `HighlightOptions`; the saved
        // `Choices` are reused in the `Loaded` handler.
        var options = LoadOptions<HighlightOptions>(() => new HighlightOptions());
        seconds.Text = options.Seconds.ToString(); count.Text = options.Count.ToString();
        var settings = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 }; Field(settings, "每段长度（秒）", seconds); Field(settings, "候选数量", count); Body.Children.Add(settings);
        grid.Columns.Add(new DataGridCheckBoxColumn { Header = "选择", Binding = new Binding("Selected") }); Column(grid, "开始秒", nameof(HighlightCandidate.Start)); Column(grid, "结束秒", nameof(HighlightCandidate.End)); Column(grid, "内容摘要", nameof(HighlightCandidate.Summary), true, 4); Body.Children.Add(grid); Body.Children.Add(player);
        Command("寻找候选片段", () => { RequireIdle(); var options = Read(); Begin(options, async token => { analysis = await HighlightTools.AnalyzeAsync(Document, options, Folder, Progress, token); grid.ItemsSource = analysis.Candidates; Message.Text = $"找到{analysis.Candidates.Count}个候选，请预览后勾选。"; }); return Task.CompletedTask; });
        // The preview file name hashes the extracted project, so unchanged start and end times
        // reuse the earlier render. `player.Close()` runs before the new source is set so the
        // previous file is released.
        Command("预览所选", () => { RequireIdle(); Commit(); var target = grid.SelectedItem as HighlightCandidate ?? throw new IOException("请选择候选片段。"); Begin(Read(), async token => { var previewProject = HighlightTools.Extract(Document.Project, analysis!, target); var path = Path.Combine(Folder, $"预览_{DubbingProject.Hash(JsonSerializer.Serialize(previewProject, JsonStore.Options))}.mp4"); if(!File.Exists(path)) await CompositionRenderer.RenderAsync(previewProject, CreationPipeline.PreviewPlan(previewProject, Document.AspectRatio, 360), path, (status, _) => Progress(status), token, true); player.Close(); player.Source = new(path); player.Play(); }); return Task.CompletedTask; }, false);
        // A position within 50 ms of the end counts as finished and is rewound to zero, so
        // toggling after playback ends replays the clip instead of doing nothing.
        Command("播放 / 暂停", () => { if(player.Source is null) throw new IOException("请先准备预览。"); if(playing) { player.Pause(); playing = false; } else { if(player.NaturalDuration.HasTimeSpan && player.Position >= player.NaturalDuration.TimeSpan - TimeSpan.FromMilliseconds(50)) player.Position = TimeSpan.Zero; player.Play(); playing = true; } return Task.CompletedTask; }, false);
        // The preview command calls `Play` right after setting the source, so opening the media
        // marks the player as playing.
        player.MediaOpened += (_, _) => playing = true; player.MediaEnded += (_, _) => playing = false;
        // Files are named from the start time with up to three decimals and the first eight hash
        // characters, e.g. start 12.5 gives `片段_12.5_` plus eight characters. The project file and
        // SRT are rewritten even when the video render is skipped.
        Command("生成勾选的独立短片", () => { RequireIdle(); var selected = Selected(); Begin(Read(), async token => { var destination = Path.Combine(Folder, "独立短片"); Directory.CreateDirectory(destination); foreach(var candidate in selected) { var clip = HighlightTools.Extract(Document.Project, analysis!, candidate); var signature = DubbingProject.Hash(JsonSerializer.Serialize(clip, JsonStore.Options)); var path = Path.Combine(destination, $"片段_{candidate.Start:0.###}_{signature[..8]}.mp4"); if(!File.Exists(path)) await CompositionRenderer.RenderAsync(clip, CreationPipeline.PreviewPlan(clip, Document.AspectRatio, 720), path, (status, _) => Progress(status), token, false); await JsonStore.SaveAsync(Path.ChangeExtension(path, ".vwbproject"), StudioStorage.Document(clip, Document.AspectRatio), token); await File.WriteAllTextAsync(Path.ChangeExtension(path, ".srt"), CaptionRenderer.Srt(clip), token); } Message.Text = "独立短片已生成，可打开工作文件夹查看。"; }); return Task.CompletedTask; }, false);
        // Candidates arrive sorted by start time from `Selected`, so the joined project follows
        // timeline order rather than grid order; the dialog result is the new document.
        Command("勾选片段加入新项目", () => { RequireIdle(); var selected = Selected(); Begin(Read(), _ => { var joined = ProjectSlices.Join(selected.Select(candidate => HighlightTools.Extract(Document.Project, analysis!, candidate))); Result = StudioStorage.Document(joined, Document.AspectRatio); return Task.CompletedTask; }); return Task.CompletedTask; }, true);
        // `UseShellExecute` lets the shell open the folder path with its default handler.
        Command("打开工作文件夹", () => { Directory.CreateDirectory(Folder); Process.Start(new ProcessStartInfo(Folder) { UseShellExecute=true }); return Task.CompletedTask; }, false);
        Closed += (_, _) => player.Close();
        // The fingerprint of the document and current options locates a cached analysis. If
        // options saved candidate choices, those replace the cached list so earlier edits and
        // ticks survive. Errors go to the message line because nothing can catch exceptions from
        // this async handler.
        Loaded += async (_, _) => { try { var current = Read(); var signature = HighlightTools.Fingerprint(Document, current); var savedPath = Path.Combine(Folder, $"候选片段_{signature}.json"); if(File.Exists(savedPath)) { var saved = await StudioStorage.ReadAsync(savedPath, () => new HighlightAnalysis()); analysis=saved; if(options.Choices.Count > 0) analysis.Candidates=options.Choices; grid.ItemsSource=analysis.Candidates; } } catch(Exception error) { Message.Text=StudioUserText.Reason(error); } };
    }
    /// <summary>
    /// Pending cell and row edits are committed first so typed values are in the candidates before
    /// they are captured as `Choices`; unparsable length or count throws before validation.
    /// </summary>
    private HighlightOptions Read() { grid.CommitEdit(); grid.CommitEdit(DataGridEditingUnit.Row, true); if(!double.TryParse(seconds.Text, out var length) || !int.TryParse(count.Text, out var amount)) throw new IOException("请填写片段长度与数量。"); var options=new HighlightOptions{Seconds=length,Count=amount,Choices=analysis?.Candidates??[]}; HighlightTools.Validate(Document.Project,options); return options; }
    /// <summary>
    /// Each candidate must start at or after zero, end within the project duration and last from
    /// 0.034 to 120 seconds; e.g. 10 to 10.02 fails because 0.02 is below 0.034.
    /// </summary>
    private void Commit() { grid.CommitEdit(); grid.CommitEdit(DataGridEditingUnit.Row, true); _=analysis ?? throw new IOException("请先寻找候选片段。"); foreach(var candidate in analysis.Candidates) if(!double.IsFinite(candidate.Start)||!double.IsFinite(candidate.End)||candidate.Start<0||candidate.End>Document.Project.Duration||candidate.End-candidate.Start<0.034||candidate.End-candidate.Start>120) throw new IOException("候选起止时间无效，每段最多120秒。"); }
    /// <summary>
    /// Returns only ticked candidates ordered by start time and throws when none is ticked.
    /// </summary>
    private HighlightCandidate[] Selected() { Commit(); var selected=analysis!.Candidates.Where(candidate=>candidate.Selected).OrderBy(candidate=>candidate.Start).ToArray(); if(selected.Length==0) throw new IOException("请勾选需要制作的片段。"); return selected; }
}

/// <summary>首页默认功能和用户自定义卡片偏好。</summary>
internal sealed class HomeCardPreferences {
    public List<string> Tools { get; set; } = [];
    /// <summary>
    /// A test root, when set, replaces the local application data folder as the base directory.
    /// </summary>
    internal static string FilePath => Path.Combine(StudioStorage.TestRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DramaCutAssistant", "v1"), "home-cards.json");
    internal static HomeCardPreferences Load() {
        // A missing file yields an empty list. A null list becomes empty, blank names are dropped,
        // duplicates removed by ordinal comparison and the list capped at 100. Only IO and JSON
        // errors are logged and swallowed; other exceptions propagate.
        try { if(!File.Exists(FilePath)) return new(); var loaded=JsonSerializer.Deserialize<HomeCardPreferences>(File.ReadAllText(FilePath), JsonStore.Options)??new(); loaded.Tools=(loaded.Tools??[]).Where(name=>!string.IsNullOrWhiteSpace(name)).Distinct(StringComparer.Ordinal).Take(100).ToList(); return loaded; }
        catch(Exception error) when(error is IOException or JsonException) { Trace.TraceWarning("首页卡片偏好读取失败：{0}", error.GetType().Name); return new(); }
    }
    /// <summary>
    /// Saving removes duplicates but applies neither the blank filter nor the 100-item cap used by
    /// `Load`; the directory is created first so the write can succeed.
    /// </summary>
    internal async Task SaveAsync() { Tools=Tools.Distinct(StringComparer.Ordinal).ToList(); Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); await JsonStore.SaveAsync(FilePath,this); }
}

/// <summary>首页“添加卡片”使用的搜索与勾选窗口。</summary>
internal sealed class HomeCardPicker : StudioDialog {
    internal List<string> Selected { get; private set; } = [];
    internal HomeCardPicker(IEnumerable<(string Id, string Name, ImageSource Icon)> tools, IReadOnlyCollection<string> selected) : base("添加首页卡片", "选择常用功能，保存到首页。取消勾选即可移除自定义卡片，原有工具仍可从全部工具打开。") {
        Width=780; Height=700;
        var search = new TextBox { MinHeight=40, ToolTip="搜索功能名称", Margin=new Thickness(0,0,0,16) }; AutomationProperties.SetName(search,"搜索可添加功能"); Body.Children.Add(search);
        var grid=new UniformGrid{Columns=3}; Body.Children.Add(grid);
        var choices=new List<(string Id,string Name,CheckBox Check)>();
        foreach(var tool in tools) {
            var content=new StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal}; content.Children.Add(new System.Windows.Controls.Image{Source=tool.Icon,Width=34,Height=34,Margin=new Thickness(4,0,8,0)}); content.Children.Add(new TextBlock{Text=tool.Name,VerticalAlignment=VerticalAlignment.Center,TextWrapping=TextWrapping.Wrap});
            var check=new CheckBox{Content=content,IsChecked=selected.Contains(tool.Id),Margin=new Thickness(0,0,8,14),VerticalContentAlignment=VerticalAlignment.Center}; AutomationProperties.SetName(check,tool.Name); grid.Children.Add(check); choices.Add((tool.Id,tool.Name,check));
        }
        // The trimmed search text is matched case-insensitively; empty text matches every name.
        // Hidden boxes keep their checked state.
        search.TextChanged += (_,_)=>{foreach(var choice in choices) choice.Check.Visibility=choice.Name.Contains(search.Text.Trim(),StringComparison.OrdinalIgnoreCase)?Visibility.Visible:Visibility.Collapsed;};
        Command("取消",()=>{Close();return Task.CompletedTask;},false);
        // Ticked boxes hidden by the search are still saved. Cancelling closes without setting the
        // dialog result, leaving `Selected` empty.
        Command("保存到首页",()=>{Selected=choices.Where(choice=>choice.Check.IsChecked==true).Select(choice=>choice.Id).ToList();DialogResult=true;return Task.CompletedTask;},true);
    }
}

/// <summary>更新清单中的校验化文件。</summary>
internal sealed record UpdateFile(string Path, string Url, long Bytes, string Sha256, long? DownloadBytes = null, string? DownloadSha256 = null, string Compression = "none");

/// <summary>更新清单的结构化版本记录。</summary>
internal sealed record UpdateFiles(string Product, string Version, List<UpdateFile> Files);
