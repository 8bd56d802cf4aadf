/*
 * Evens out audio loudness with ffmpeg's loudnorm filter in two passes and exposes it through a
 * dialog. MeasureAsync runs an analysis pass on one audio stream and captures the JSON block
 * ffmpeg prints. PrepareAsync measures each audio stream, then re-encodes the file once with
 * linear loudnorm fed those figures, caching the output beside a .json probe record. ApplyAsync
 * copies a composition document and points every eligible clip at the prepared file, processing
 * each source path once. The dialog previews an excerpt before and after, then applies.
 */
namespace VideoWorkbench;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
internal sealed record Loudness(double Integrated,double Peak,double Range,double Threshold,double Offset);
internal static class AudioNormalization
{
/// <summary>
/// Invariant culture keeps a dot decimal separator in filter arguments, and at most eight decimals
/// are kept, e.g. 0.1234567891 becomes "0.12345679".
/// </summary>
static string N(double value)=>value.ToString("0.########",CultureInfo.InvariantCulture);
internal static async Task<Loudness?> MeasureAsync(string path,int stream,int target,CancellationToken token)
{
 var lines=new StringBuilder();var collecting=false;var sync=new object();
 // Collection restarts at every line that is exactly "{" and stops at "}", so only the last braced
 // block survives. The 8000-character cap bounds the buffer if no closing brace arrives.
 await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,["-hide_banner","-nostdin","-i",path,"-map",$"0:a:{stream}","-vn","-sn","-af",$"loudnorm=I={target}:TP=-1.5:LRA=11:print_format=json","-f","null","-"],null,token,line=>{lock(sync){if(line.Trim()=="{"){collecting=true;lines.Clear();}if(collecting&&lines.Length<8000)lines.AppendLine(line);if(line.Trim()=="}")collecting=false;}});
 using var json=JsonDocument.Parse(lines.ToString());
 // A silent stream reports infinite integrated loudness, and null lets PrepareAsync skip it
 // instead of passing infinities to the second pass.
 var input=json.RootElement.GetProperty("input_i").GetString();if(input is"-inf"or"inf")return null;
 // loudnorm writes these values as JSON strings, so they are parsed from text with invariant
 // culture.
 double Number(string key)=>double.Parse(json.RootElement.GetProperty(key).GetString()!,CultureInfo.InvariantCulture);
 return new(Number("input_i"),Number("input_tp"),Number("input_lra"),Number("input_thresh"),Number("target_offset"));
}
internal static async Task<VideoInfo> PrepareAsync(VideoInfo source,int target,string folder,Action<string> progress,CancellationToken token)
{
 // Only the three presets offered by the dialog are accepted.
 if(target is not(-20 or -18 or -16))throw new ArgumentException("请选择列表中的音量强度。");
 // The fresh probe is compared with the stored record to detect a file that changed since import.
 if(source.AudioTracks==0)return source;var engine=new Transcoder();if(await engine.ProbeAsync(source.Path,token)!=source)throw new IOException("素材已改变，请重新导入。");Directory.CreateDirectory(folder);
 // The cache key covers path, stamp and target, so a new target or a changed file gives a new
 // output name.
 var output=Path.Combine(folder,CreatorProduction.Key((source.Path,source.Stamp,target,1))+(source.Kind==MediaKind.Audio?".m4a":".mp4"));
 // A cached output is reused only when its sidecar deserializes and equals a fresh probe of that
 // output.
 if(File.Exists(output)&&File.Exists(output+".json")){var saved=JsonSerializer.Deserialize<VideoInfo>(await File.ReadAllTextAsync(output+".json",token),JsonStore.Options);if(saved!=null&&saved==await engine.ProbeAsync(output,token))return saved;}
 // The temporary name keeps the output extension so ffmpeg can infer the container.
 var temporary=output+"."+Guid.NewGuid().ToString("N")+Path.GetExtension(output);
 var args=new List<string>{"-v","error","-nostdin","-y","-i",source.Path};
 // Video is stream-copied and every audio stream is re-encoded. Unmapped streams are dropped.
 if(source.Kind==MediaKind.Video)args.AddRange(["-map","0:v:0","-c:v","copy"]);args.AddRange(["-map","0:a","-c:a","aac","-b:a","192k","-ar","48000"]);
 var audible=false;
 for(var stream=0;stream<source.AudioTracks;stream++)
 {
  progress($"检查声音 · {stream+1}/{source.AudioTracks}");
  var measured=await MeasureAsync(source.Path,stream,target,token);if(measured==null)continue;audible=true;
  // Per-stream filters apply the measurements, e.g. stream 1 gets -filter:a:1. A silent stream
  // gets no filter but is still re-encoded.
  args.AddRange([$"-filter:a:{stream}",$"loudnorm=I={target}:TP=-1.5:LRA=11:measured_I={N(measured.Integrated)}:measured_TP={N(measured.Peak)}:measured_LRA={N(measured.Range)}:measured_thresh={N(measured.Threshold)}:offset={N(measured.Offset)}:linear=true"]);
 }
 if(!audible){progress("这份素材没有可调整的声音，已保留。");return source;}
 args.AddRange(["-movflags","+faststart","-progress","pipe:1","-nostats",temporary]);
 try
 {
  // out_time_us is in microseconds: 30,000,000 in a 60-second source gives 50%. The clamp holds
  // the figure at 99 until verification ends.
  await ProcessRunner.RunAsync(engine.Ffmpeg,args,folder,token,line=>{if(line.StartsWith("out_time_us=",StringComparison.Ordinal)&&double.TryParse(line.AsSpan(12),NumberStyles.Float,CultureInfo.InvariantCulture,out var time))progress($"统一音量 · {Math.Clamp(time/1_000_000/source.Duration*100,0,99):0}%");});
  var saved=await engine.ProbeAsync(temporary,token);
  // The result must keep the track count, stay within 0.2 s of the duration and, for video, keep
  // the frame size.
  if(saved.AudioTracks!=source.AudioTracks||Math.Abs(saved.Duration-source.Duration)>.2||(source.Kind==MediaKind.Video&&(saved.Width!=source.Width||saved.Height!=source.Height)))throw new IOException("声音处理结果未通过检查，原素材保留。");
  // The final location is probed again so the saved record describes the moved file.
  if(await engine.ProbeAsync(source.Path,token)!=source)throw new IOException("处理中原素材已改变。");File.Move(temporary,output,true);saved=await engine.ProbeAsync(output,token);
  await JsonStore.SaveAsync(output+".json",saved,token);progress("音量统一完成，保留当前轨道音量与静音设置。");return saved;
 }
 finally{if(File.Exists(temporary))File.Delete(temporary);}
}
internal static async Task<CompositionDocument> ApplyAsync(CompositionDocument document,Guid selected,bool all,int target,string folder,Action<string>progress,CancellationToken token)
{
 // The JSON round trip gives a deep copy, so the caller's document is left unmodified if anything
 // throws.
 var result=JsonSerializer.Deserialize<CompositionDocument>(JsonSerializer.Serialize(document,JsonStore.Options),JsonStore.Options)!;
 var clips=result.Project.Tracks.Where(t=>!t.Locked).SelectMany(t=>t.Clips).Where(c=>c.Info.AudioTracks>0&&(all||c.Id==selected)).ToArray();if(clips.Length==0)throw new IOException("请选择带声音且未锁定的片段。");
 // Clips sharing a source path, ignoring case, are prepared once from the first clip's Info.
 foreach(var group in clips.GroupBy(c=>c.Source,StringComparer.OrdinalIgnoreCase))
 {
  var prepared=await PrepareAsync(group.First().Info,target,folder,progress,token);
  // Clips are replaced by index with a copied record. Single throws unless exactly one track holds
  // the clip.
  foreach(var clip in group){var track=result.Project.Tracks.Single(t=>t.Clips.Contains(clip));track.Clips[track.Clips.IndexOf(clip)]=clip with{Source=prepared.Path,Info=prepared};}
  if(!result.Library.Contains(prepared))result.Library.Add(prepared);
 }
 result.Validate();return result;
}
}
internal sealed class AudioNormalizationOptions{public Guid ClipId{get;set;}public bool All{get;set;}=true;public int Target{get;set;}=-16;}
internal sealed class AudioNormalizationDialog:UtilityDialog
{
internal AudioNormalizationDialog(CompositionDocument document,Guid selected,string? folder=null):base("音量统一","减小不同素材之间忽大忽小的差异，让声音更容易听清。选择处理范围和合适的音量，先试听再应用。保留原素材、静音和手动音量设置；背景音乐仍可在轨道上调低。锁定的轨道会跳过。","normalize",document,folder)
{
var options=LoadOptions(()=>new AudioNormalizationOptions());var clips=CreatorControls.Clips(Document,c=>c.Info.AudioTracks>0,options.ClipId==Guid.Empty?selected:options.ClipId);
var scope=new System.Windows.Controls.ComboBox{ItemsSource=new[]{"全部未锁定声音","只处理所选片段"},SelectedIndex=options.All?0:1};
// Index 0, 1 and 2 map to -16, -18 and -20, matching the array in Options. Any other saved target
// selects index 0.
var strength=new System.Windows.Controls.ComboBox{ItemsSource=new[]{"清晰人声","自然音量","轻柔声音"},SelectedIndex=options.Target==-18?1:options.Target==-20?2:0};
Field(Body,"处理范围",scope);Field(Body,"片段",clips);Field(Body,"音量风格",strength);var player=new System.Windows.Media.MediaPlayer();Closing+=(_,_)=>player.Close();
AudioNormalizationOptions Options()=>new(){ClipId=clips.SelectedValue is Guid id?id:System.Guid.Empty,All=scope.SelectedIndex==0,Target=new[]{-16,-18,-20}[strength.SelectedIndex]};
Command("试听原声",()=>{RequireIdle();var clip=CreatorControls.Clip(Document,clips);Begin(Options(),async(token)=>{var audio=await CreatorProduction.AudioAsync(clip,Path.Combine(Folder,"试听原声"),48000,2,token,Math.Min(12,clip.Duration));player.Open(new(audio));player.Play();});return Task.CompletedTask;},false);
// The excerpt is extracted the same way as the original preview, then prepared in its own folder,
// so repeated previews can hit the cache.
Command("试听统一后",()=>{RequireIdle();var options=Options();var clip=CreatorControls.Clip(Document,clips);Begin(options,async(token)=>{var audio=await CreatorProduction.AudioAsync(clip,Path.Combine(Folder,"试听原声"),48000,2,token,Math.Min(12,clip.Duration));var prepared=await AudioNormalization.PrepareAsync(await new Transcoder().ProbeAsync(audio,token),options.Target,Path.Combine(Folder,"试听统一"),Progress,token);player.Open(new(prepared.Path));player.Play();});return Task.CompletedTask;},false);
Command("停止试听",()=>{player.Stop();return Task.CompletedTask;},false);
Command("统一并应用",()=>{RequireIdle();var options=Options();Begin(options,async token=>Result=await AudioNormalization.ApplyAsync(Document,options.ClipId,options.All,options.Target,Folder,Progress,token));return Task.CompletedTask;},true);
}
}
