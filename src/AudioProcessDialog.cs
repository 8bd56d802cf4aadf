using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace VideoWorkbench;

internal sealed class AudioProcessDialog:UtilityDialog
{
 readonly ComboBox clips,strength;
 readonly CheckBox keepVoice,keepBackground;
 readonly TextBlock sample;
 readonly MediaPlayer player=new();
 readonly string action;
 CompositionClip? imported;
 JsonElement? prepared;
 /// <summary>
 /// Clips without an audio stream or longer than 600 seconds are not offered; imported samples and
 /// restored samples use the same 600-second limit.
 /// </summary>
 static bool Eligible(CompositionClip c)=>c.Info.AudioTracks>0&&c.Duration<=600;
 async void Import(object a,RoutedEventArgs b){try{RequireIdle();var d=new OpenFileDialog{Filter="声音文件|*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg"};if(d.ShowDialog(DialogOwner)==true){var m=await new Transcoder().ProbeAsync(d.FileName);if(m.Kind!=MediaKind.Audio||m.Duration>600)throw new IOException("请选择十分钟以内的声音文件。");imported=new CompositionClip(Guid.NewGuid(),m.Path,m,0,0,m.Duration);sample.Text="已选择声音样本："+Path.GetFileName(m.Path);}}catch(Exception x){Message.Text=StudioUserText.Reason(x);}}
 async void RestoreSample(ClipProcessOptions saved)
 {
  try
  {
   var m=await new Transcoder().ProbeAsync(saved.File);
   if(m.Kind!=MediaKind.Audio||m.Duration>600)throw new IOException("保存的声音样本不符合要求，请重新导入。");
   // An empty saved id gets a fresh one so the restored sample still has a distinct identity.
   imported=new CompositionClip(saved.ClipId==Guid.Empty?Guid.NewGuid():saved.ClipId,m.Path,m,0,0,m.Duration);
   sample.Text="已恢复声音样本："+Path.GetFileName(m.Path);
  }catch(Exception x){Message.Text=StudioUserText.Reason(x);}
 }
 CompositionClip Selected()=>imported??CreatorControls.Clip(Document,clips);
 /// <summary>
 /// Strength maps the three choices to 12, 24 and 100; any index other than 0 or 2 gives 24.
 /// </summary>
 ClipProcessOptions Read(CompositionClip clip)=>new(){ClipId=clip.Id,File=imported?.Source??"",Strength=strength.SelectedIndex==0?12:strength.SelectedIndex==2?100:24,KeepVoice=keepVoice.IsChecked==true,KeepBackground=keepBackground.IsChecked==true};
 /// <summary>
 /// Changing the clip drops any imported sample and the last preview result, since both belong to
 /// the previous selection; changing options only drops the preview.
 /// </summary>
 void Selection(object a,SelectionChangedEventArgs b){imported=null;prepared=null;sample.Text="";}void Options(object a,SelectionChangedEventArgs b)=>prepared=null;
 void Execute(object a,RoutedEventArgs b)
 {
  RequireIdle();
  var clip=Selected();var options=Read(clip);
  // Separating while keeping neither voice nor background would produce nothing, so it is refused
  // before any work starts.
  if(action=="separate"&&!options.KeepVoice&&!options.KeepBackground)throw new IOException("请至少选择一种要保留的声音。");
  Begin(options,async token=>
  {
   var separation=action=="separate";
   var produced=await CreatorProduction.AudioProcessAsync(action,clip,Folder,Progress,token,options.Strength,false);
   var selected=produced.GetProperty(separation?"voice":"audio").GetString()!;
   CompositionProject project;
   // With an imported sample the processed voice goes onto a new audio-only track at the cursor,
   // and the selected clip is left unchanged.
   if(imported is not null)
   {
    // The project is cloned so a failure partway leaves the open document untouched.
    project=Document.Project.Clone();
    // At 32 tracks no new track is added.
    if(project.Tracks.Count>=32)throw new IOException("轨道数量已满，请先移除空轨道。");
    var info=await new Transcoder().ProbeAsync(selected,token);
    project.Tracks.Add(new CompositionTrack{Name="净化配音",AudioOnly=true,Clips=new List<CompositionClip>{new(Guid.NewGuid(),info.Path,info,Document.Cursor,0,info.Duration)}});
    project.Engaged=true;
   }
   else project=await CreatorProduction.ApplyAudioAsync(Document.Project,clip.Id,selected,separation?produced.GetProperty("background").GetString():null,!separation||options.KeepVoice,separation&&options.KeepBackground,token);
   Result=StudioStorage.Document(project,Document.AspectRatio,Document.Cursor,Document.Library);
  });
 }
 void Play(string path){player.Stop();player.Open(new Uri(Path.GetFullPath(path)));player.Play();}
 void PreviewOriginal(object a,RoutedEventArgs b)
 {
  try
  {
   RequireIdle();var clip=Selected();
   Begin(Read(clip),async token=>
   {
    var path=Path.Combine(Folder,"原声试听",CreatorProduction.Key(clip));
    // Preview renders at most the first 12 seconds, so a 5-second clip yields 5 seconds.
    var result=await CreatorProduction.AudioAsync(clip,path,48000,1,token,Math.Min(12,clip.Duration));
    Play(result);Message.Text="正在试听原声前12秒。";
   });
  }catch(Exception x){Message.Text=StudioUserText.Reason(x);}
 }
 async void PreviewResult(object a,RoutedEventArgs b){try{await PreviewAsync(false);}catch(Exception x){Message.Text=StudioUserText.Reason(x);}}
 async void PreviewBackground(object a,RoutedEventArgs b){try{await PreviewAsync(true);}catch(Exception x){Message.Text=StudioUserText.Reason(x);}}
 Task PreviewAsync(bool background)
 {
  RequireIdle();var clip=Selected();var options=Read(clip);
  Begin(options,async token=>
  {
   var produced=await CreatorProduction.AudioProcessAsync(action,clip,Folder,Progress,token,options.Strength,true);
   prepared=produced;var path=produced.GetProperty(background?"background":action=="separate"?"voice":"audio").GetString()!;
   Play(path);Message.Text=background?"正在试听分离后的背景声音前12秒。":"正在试听处理后的人声前12秒。";
  });
  // Begin is not awaited here, so errors raised inside the work are not seen by the callers'
  // catch.
  return Task.CompletedTask;
 }
 void Stop(object a,RoutedEventArgs b){player.Stop();}void Close(object a,EventArgs b){player.Close();}
}

internal sealed class PauseOptions
{
 public Guid TrackId{get;set;}public double Retain{get;set;}=0.3;public double Minimum{get;set;}=0.6;
 public List<PauseWindow> Windows{get;set;}=new();
}
