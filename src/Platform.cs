/*
 * Defines publishing presets that turn a chosen scene into export settings and a text-safe
 * rectangle, plus a dialog that applies one. It also keeps a cache of smaller preview copies of
 * video clips. PreviewMedia loads its settings once per settings path under a lock. It encodes
 * each preview with ffmpeg into a partial file, checks it, then moves it into place with a JSON
 * stamp beside it. Resolve returns that preview only while its size and write time still match the
 * stamp. One semaphore keeps preparing and pruning from overlapping, and ProcessRunner locates and
 * runs the external tools.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using Rect=System.Windows.Rect;
using ComboBox=System.Windows.Controls.ComboBox;
using CheckBox=System.Windows.Controls.CheckBox;

namespace VideoWorkbench;

internal sealed record PlatformPreset(string Id,string Name,string Ratio,double Left,double Top,double Right,double Bottom)
{
  /// <summary>
  /// The four fractions are insets from each edge. For the vertical preset on 1080x1920 this gives
  /// x 64.8, y 192, width 1080*(1-.06-.18)=820.8 and height 1920*(1-.10-.20)=1344.
  /// </summary>
  internal Rect SafeRect(double width,double height)=>new(width*Left,height*Top,width*(1-Left-Right),height*(1-Top-Bottom));
  public override string ToString()=>Name;
}
internal static class PlatformPresets
{
  /// <summary>
  /// The empty Id keeps the current ratio, short side, frame rate and bitrate. Any other preset
  /// forces its own ratio, a 1080 short side, "30" fps and 8 Mbps. HighQuality and Output are
  /// always carried over.
  /// </summary>
  internal static TranscodeOptions Apply(PlatformPreset preset,TranscodeOptions current,bool safe)=>new()
  {AspectRatio=preset.Id==""?current.AspectRatio:preset.Ratio,ShortSide=preset.Id==""?current.ShortSide:1080,FrameRate=preset.Id==""?current.FrameRate:"30",BitrateMbps=preset.Id==""?current.BitrateMbps:8,HighQuality=current.HighQuality,Output=current.Output,Platform=preset.Id,SafeAreas=safe};
  /// <summary>
  /// The dialog looks entries up with Single, so every Id must be unique and the stored Platform
  /// must match one of them.
  /// </summary>
  internal static readonly PlatformPreset[] All=[
    new("","自由设置","source",.06,.06,.06,.06),new("vertical","抖音 / 视频号 · 竖屏","9:16",.06,.10,.18,.20),
    new("portrait","小红书 · 竖幅","3:4",.06,.08,.12,.18),new("wide","哔哩哔哩 / 长视频 · 横屏","16:9",.05,.08,.05,.12),
    new("square","方形动态","1:1",.07,.07,.07,.15)];
}
internal sealed class PlatformPresetDialog:StudioDialog
{
  internal TranscodeOptions? Options{get;private set;}
  internal PlatformPresetDialog(TranscodeOptions current):base("平台预设","选择常用发布场景，一次设置画幅、画质与流畅度。文字安全区只在预览中显示，帮助避开常见按钮和标题位置，不会出现在成品中。这里是制作建议，发布前仍需在目标平台预览；应用后可以继续手动调整。")
  {
    // Single throws if current.Platform matches no preset.
    var choice=new ComboBox {ItemsSource=PlatformPresets.All,SelectedItem=PlatformPresets.All.Single(p=>p.Id==current.Platform),
      MinWidth=300};
    var safe=new CheckBox {Content="显示文字安全区",IsChecked=current.SafeAreas,Margin=new(0,18,0,18)};
    Field(Body,"发布场景",choice);Body.Children.Add(safe);
    var detail=Text("");Body.Children.Add(detail);
    void Render()
    {
      var p=(PlatformPreset)choice.SelectedItem;
      detail.Text=p.Id==""?"保留当前画幅和导出设置。":$"画幅 {p.Ratio} · 高清画面 · 流畅播放\n原素材不变，画面按比例适应画布。需要主体填满画面时，可先使用智能构图。";
    }
    // Render is called once right away so the detail text matches the starting selection before
    // any change.
    choice.SelectionChanged+=(_,_)=>Render();Render();
    Command("取消",()=>{Close();return Task.CompletedTask;},false);
    Command("应用预设",()=>
    {
      // DialogResult is set only after Validate returns, so an invalid result does not close the
      // dialog as accepted.
      Options=PlatformPresets.Apply((PlatformPreset)choice.SelectedItem,current,safe.IsChecked==true);
      Options.Validate();DialogResult=true;return Task.CompletedTask;
    },true);
  }
}
internal sealed class SmoothPreviewOptions
{
  public bool Enabled{get;set;}=true;public int ShortSide{get;set;}=360;
  /// <summary>
  /// Only 360, 540 and 720 pass. The IOException lets Settings treat a bad saved value like an
  /// unreadable file.
  /// </summary>
  internal void Validate(){if(ShortSide is not(360 or 540 or 720))throw new IOException("请选择预览清晰度。");}
}
internal static class PreviewMedia
{
  /// <summary>
  /// Single permit: PrepareAsync waits for it, while PruneAsync refuses at once if it is taken.
  /// </summary>
  static readonly SemaphoreSlim Gate=new(1);
  /// <summary>
  /// Caches parsed stamps by preview path, ignoring case, so Resolve does not reread the JSON each
  /// time.
  /// </summary>
  static readonly System.Collections.Concurrent.ConcurrentDictionary<string,VideoInfo>Ready=new(StringComparer.OrdinalIgnoreCase);
  static readonly object SettingsGate=new();
  /// <summary>
  /// The cached settings are tied to the path they came from, so a changed storage root forces a
  /// reload.
  /// </summary>
  static SmoothPreviewOptions?loadedSettings;static string loadedSettingsPath="";
  internal static string Root=>Path.Combine(StudioStorage.Root,"smooth-preview");
  static string SettingsPath=>Path.Combine(StudioStorage.Root,"smooth-preview.json");
  internal static SmoothPreviewOptions Settings()
  {
    lock(SettingsGate)
    {
      if(loadedSettings==null||loadedSettingsPath!=SettingsPath)
      {
        try
        {
          // Oversized files are refused before reading and fall into the catch below, which uses
          // defaults.
          if(File.Exists(SettingsPath)&&new FileInfo(SettingsPath).Length>64_000)throw new IOException("预览偏好文件过大。");
          loadedSettings=File.Exists(SettingsPath)?JsonSerializer.Deserialize<SmoothPreviewOptions>(File.ReadAllText(SettingsPath),JsonStore.Options)??new():new();
          loadedSettings.Validate();
        }catch(Exception ex)when(ex is IOException or JsonException or UnauthorizedAccessException)
        {Trace.TraceWarning("预览偏好读取失败：{0}",ex.Message);loadedSettings=new();}
        // The path is recorded even after a failure, so a bad file is not reread until the path
        // changes or SaveAsync replaces the cache.
        loadedSettingsPath=SettingsPath;
      }
      // A fresh copy is returned so callers cannot change the cached instance.
      return new(){Enabled=loadedSettings.Enabled,ShortSide=loadedSettings.ShortSide};
    }
  }
  internal static async Task SaveAsync(SmoothPreviewOptions settings,CancellationToken token)
  {
    // Validating and copying before the first await fixes what is written and cached, even if the
    // caller later edits its object.
    settings.Validate(); var copy=new SmoothPreviewOptions{Enabled=settings.Enabled,ShortSide=settings.ShortSide};
    var path=SettingsPath;Directory.CreateDirectory(Path.GetDirectoryName(path)!);
    await JsonStore.SaveAsync(path,copy,token);
    // Clearing Ready makes the next Resolve reread stamps from disk.
    lock(SettingsGate){loadedSettingsPath=path;loadedSettings=copy;}Ready.Clear();
  }
  internal static string Identity=>JsonSerializer.Serialize(Settings(),JsonStore.Options);
  /// <summary>
  /// ShortSide is part of the key, so each preview size gets its own file for the same source.
  /// </summary>
  internal static string PathFor(VideoInfo source,SmoothPreviewOptions settings)=>
    Path.Combine(Root,CreatorProduction.Key(new{source,settings.ShortSide})+".mp4");
  internal static string Resolve(VideoInfo source)
  {
    var settings=Settings();if(!settings.Enabled||source.Kind!=MediaKind.Video)return source.Path;
    var file=PathFor(source,settings);var info=file+".json";
    // Both the media file and its stamp must exist, or the original is used.
    if(!File.Exists(file)||!File.Exists(info))return source.Path;
    try
    {
      if(!Ready.TryGetValue(file,out var expected))
      {
        expected=JsonSerializer.Deserialize<VideoInfo>(File.ReadAllText(info),JsonStore.Options)??
          throw new IOException("预览记录不完整。");Ready[file]=expected;
      }
      var actual=new FileInfo(file);
      // A preview whose length or write time differs from its stamp is ignored, not deleted, and
      // the source path is returned.
      return actual.Length==expected.Bytes&&actual.LastWriteTimeUtc.Ticks==expected.ModifiedTicks?file:source.Path;
    }
    catch(Exception ex)when(ex is IOException or JsonException)
    {Trace.TraceWarning("预览记录读取失败：{0}",ex.Message);return source.Path;}
  }
  internal static async Task PrepareAsync(CompositionProject project,Action<string>progress,CancellationToken token,bool force=false)
  {
    var settings=Settings();if(!settings.Enabled)return;settings.Validate();
    // With force or more than one clip, every video qualifies. Otherwise a lone clip needs a long
    // side over 720 or a duration over 60. Duplicate paths are dropped, ignoring case.
    var sources=project.Clips.Where(c=>c.Info.Kind==MediaKind.Video&&
      (force||project.Clips.Count()>1||Math.Max(c.Info.Width,c.Info.Height)>720||c.Info.Duration>60)).Select(c=>c.Info)
      .DistinctBy(i=>i.Path,StringComparer.OrdinalIgnoreCase).ToArray();
    await Gate.WaitAsync(token);
    try
    {
      Directory.CreateDirectory(Root);var engine=new Transcoder();
      for(int s=0;s<sources.Length;s++)
      {
        // Any source whose fresh probe differs from its stored info stops the whole run.
        var source=sources[s];if(await engine.ProbeAsync(source.Path,token)!=source)
          throw new IOException("有素材发生变化，请重新导入后再准备预览。");
        if(Resolve(source)!=source.Path){progress($"预览已准备 · {s+1}/{sources.Length}");continue;}
        var free=new DriveInfo(Path.GetPathRoot(Root)!).AvailableFreeSpace;
        // Needs the larger of 100,000,000 bytes or 300,000 per second of duration. A 600-second
        // clip needs 180,000,000.
        if(free<Math.Max(100_000_000.0,source.Duration*300_000))throw new IOException("剩余空间不足，请清理预览内容或释放空间后重试。");
        progress($"正在准备流畅预览 · {s+1}/{sources.Length}");
        var output=PathFor(source,settings);var partial=output+".partial.mp4";
        // Capping at the source's short side avoids upscaling.
        int side=Math.Min(settings.ShortSide,Math.Min(source.Width,source.Height));
        double aspect=source.DisplayAspect;
        // Sizes are rounded to even numbers for yuv420p. A 16:9 source at 360 gives
        // round(640/2)*2=640 by 360. A 9:16 source gives 360 by 640.
        int w=Math.Max(2,(int)Math.Round((aspect>=1?side*aspect:side)/2)*2);
        int h=Math.Max(2,(int)Math.Round((aspect>=1?side:side/aspect)/2)*2);
        // Interlaced sources are deinterlaced before scaling, and setsar=1 makes the pixels
        // square.
        var filters=(source.Interlaced?"bwdif=mode=send_frame,":"")+$"scale={w}:{h},setsar=1";
        // The finally block removes the partial file on failure. After a successful move there is
        // nothing left to delete.
        try
        {
          // Maps the first video stream and any audio, keeps the source frame rate, and strips
          // metadata.
          await ProcessRunner.RunAsync(engine.Ffmpeg,["-v","error","-nostdin","-y","-threads","2","-i",source.Path,
            "-map","0:v:0","-map","0:a?","-vf",filters,"-filter_threads","2","-r",AdvancedProduction.N(source.Fps),
            "-c:v","libx264","-preset","veryfast","-crf","23","-g","30","-pix_fmt","yuv420p","-c:a","aac",
            "-b:a","192k","-threads","2","-map_metadata","-1","-movflags","+faststart",partial],Root,token);
          var built=await engine.ProbeAsync(partial,token);
          // Allowed drift is 0.1 s plus two frames, for example 0.18 s at 25 fps. Audio track
          // count and exact size must match.
          if(Math.Abs(built.Duration-source.Duration)>0.1+2.0/source.Fps||built.AudioTracks!=source.AudioTracks||built.Width!=w||built.Height!=h)
            throw new IOException("预览内容与素材不一致，请重新准备。");
          var actual=new FileInfo(source.Path);
          // The source is checked again after encoding, since it could change while ffmpeg ran.
          if(actual.Length!=source.Bytes||actual.LastWriteTimeUtc.Ticks!=source.ModifiedTicks)
            throw new IOException("准备时素材发生变化，请重新导入。");
          // Cancellation is checked last before the move, which overwrites any older preview.
          token.ThrowIfCancellationRequested();File.Move(partial,output,true);
          // The stamp is probed from the final file, so its size and ticks are what Resolve
          // compares against.
          var stamp=await engine.ProbeAsync(output,token);await JsonStore.SaveAsync(output+".json",stamp,token);Ready[output]=stamp;
        }finally{File.Delete(partial);}
      }
    }finally{Gate.Release();}
    // Zero sources means no clip needed a preview.
    progress(sources.Length==0?"当前素材已经适合预览，无需另外准备。":"流畅预览已准备好，最终导出仍使用原素材。");
  }
  /// <summary>
  /// Passes the latest possible cutoff and no protected files to the same sweep.
  /// </summary>
  internal static async Task ClearAsync(CancellationToken token)=>await PruneAsync(DateTime.MaxValue,new HashSet<string>(StringComparer.OrdinalIgnoreCase),token);
  internal static async Task<StorageCleanup>PruneAsync(DateTime cutoff,IReadOnlySet<string>protectedFiles,CancellationToken token)
  {
    // A zero timeout fails at once instead of waiting for preparation to finish.
    if(!await Gate.WaitAsync(0,token))throw new IOException("预览仍在准备，请先暂停后再清理。");
    // Ready is cleared even if the sweep throws, so stamps for removed files are not reused.
    try{return await StorageManagement.SweepPreviewAsync(cutoff,protectedFiles,token);}
    finally{Ready.Clear();Gate.Release();}
  }
}
public static class ProcessRunner
{
  public static string Locate(string name)
  {
    // Search order: the tools folder, then the program folder, then each PATH entry.
    string[] folders=[Path.Combine(AppContext.BaseDirectory,"tools"),AppContext.BaseDirectory,
      ..(Environment.GetEnvironmentVariable("PATH")??"").Split(Path.PathSeparator)];
    // Quotes around PATH entries are trimmed, and the first existing match wins.
    foreach(var folder in folders){var candidate=Path.Combine(folder.Trim('"'),name+".exe");if(File.Exists(candidate))return candidate;}
    throw new FileNotFoundException($"缺少 {name}.exe，请将 FFmpeg 和 FFprobe 放入程序 tools 目录。");
  }
  public static async Task<string> RunAsync(string exe,IEnumerable<string>args,string? workingDirectory=null,CancellationToken token=default,Action<string>?onLine=null,
    IReadOnlyDictionary<string,string>?environment=null)
  {
    token.ThrowIfCancellationRequested();
    // Both streams are redirected as UTF-8. The working directory defaults to the current one.
    var startInfo=new ProcessStartInfo(exe){UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=System.Text.Encoding.UTF8,StandardErrorEncoding=System.Text.Encoding.UTF8,WorkingDirectory=workingDirectory??Environment.CurrentDirectory};
    foreach(var a in args)startInfo.ArgumentList.Add(a);
    if(environment!=null)foreach(var item in environment)startInfo.Environment[item.Key]=item.Value;
    using var process=new Process{StartInfo=startInfo};if(!process.Start())throw new IOException("无法启动媒体处理程序。");
    // Cancellation kills the whole process tree. Errors from a process that has just exited are
    // ignored.
    using var registration=token.Register(()=>{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}});
    // Stdout is kept up to about 16 million characters, while only the last 100 stderr lines are
    // kept for error messages.
    var output=new System.Text.StringBuilder();var tail=new Queue<string>();var callbackGate=new object();
    async Task Read(StreamReader reader,bool stdout)
    {
      // If reading fails, the process is killed before the exception is rethrown, so it is not
      // left running.
      try
      {
        while(await reader.ReadLineAsync().ConfigureAwait(false) is{ } line)
        {
          if(stdout){if(output.Length<16_000_000)output.AppendLine(line);}
          else {tail.Enqueue(line);if(tail.Count>100)tail.Dequeue();}
          // Both readers run at once, so the lock keeps onLine calls from overlapping.
          if(onLine!=null)lock(callbackGate)onLine(line);
        }
      }
      catch{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}catch(System.ComponentModel.Win32Exception){}throw;}
    }
    // Reading both streams while waiting keeps a full pipe from blocking the child process.
    await Task.WhenAll(Task.Run(()=>Read(process.StandardOutput,true)),Task.Run(()=>Read(process.StandardError,false)),process.WaitForExitAsync()).ConfigureAwait(false);
    // A cancelled run ends in OperationCanceledException before its exit code is checked.
    token.ThrowIfCancellationRequested();
    // A nonzero exit raises an IOException that includes the kept stderr tail.
    if(process.ExitCode!=0)throw new IOException($"{Path.GetFileName(exe)} 处理失败（{process.ExitCode}）\n{string.Join('\n',tail)}");
    return output.ToString();
  }
}
