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

/// <summary>
/// Runs either voice separation or voice cleanup on one clip, or for cleanup on an imported
/// recording, and lets the user preview the result. Applying it builds a new project that becomes
/// Result.
/// </summary>
internal sealed class AudioProcessDialog:UtilityDialog
{
 readonly ComboBox clips,strength;
 readonly CheckBox keepVoice,keepBackground;
 readonly TextBlock sample;
 readonly MediaPlayer player=new();
 /// <summary>
 /// Holds "separate" or "cleanup". It is passed to CreatorProduction and decides which result
 /// property is read.
 /// </summary>
 readonly string action;
 /// <summary>
 /// When set, Selected() uses this sample instead of the clip chosen in the combo box. Choosing
 /// another clip clears it.
 /// </summary>
 CompositionClip? imported;
 /// <summary>
 /// Cleared whenever the clip, strength or keep options change, so it never holds a result made
 /// under old settings.
 /// </summary>
 JsonElement? prepared;
 /// <summary>
 /// 600 is the ten-minute limit stated in the dialog text. A clip with no audio track is never
 /// offered.
 /// </summary>
 static bool Eligible(CompositionClip c)=>c.Info.AudioTracks>0&&c.Duration<=600;
 internal AudioProcessDialog(CompositionDocument document,bool separate,Guid selectedClip,string folder)
  :base(separate?"人声分离":"人声净化",separate?"把所选片段的人声和背景声音分开，试听后选择保留哪一种，分离结果放到新的音频轨道，原片段静音保留。支持十分钟以内、带声音的片段。":"减弱所选片段人声中的噪声和混响，试听后应用到新的音频轨道，原片段静音保留。也可以导入一段录音单独净化，放到当前位置。支持十分钟以内的声音。",separate?"separate":"cleanup",document,folder)
 {
  action=separate?"separate":"cleanup";
  var saved=LoadOptions(()=>new ClipProcessOptions{ClipId=selectedClip});
  clips=CreatorControls.Clips(Document,Eligible,saved.ClipId);
  // Strength is saved as 12, 24 or 100. A saved 12 selects index 0 and 100 selects index 2.
  // Anything else, including 24 or an unknown value, falls back to index 1.
  strength=new ComboBox{ItemsSource=new[]{"轻度","标准","强力"},SelectedIndex=saved.Strength==12?0:saved.Strength==100?2:1};
  keepVoice=new CheckBox{Content="保留人声",IsChecked=saved.KeepVoice,Margin=new Thickness(0,4,24,10)};
  keepBackground=new CheckBox{Content="保留背景声音",IsChecked=saved.KeepBackground,Margin=new Thickness(0,4,24,10)};
  sample=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,4,0,10)};
  Field(Body,"要处理的片段",clips);Field(Body,"处理强度",strength);
  if(separate){var keep=new WrapPanel();keep.Children.Add(keepVoice);keep.Children.Add(keepBackground);Body.Children.Add(keep);}
  else{var import=new Button{Content="导入声音样本",HorizontalAlignment=HorizontalAlignment.Left,Padding=new Thickness(14,8,14,8)};import.Click+=Import;Body.Children.Add(import);Body.Children.Add(sample);}
  clips.SelectionChanged+=Selection;strength.SelectionChanged+=Options;
  keepVoice.Click+=(_,_)=>prepared=null;keepBackground.Click+=(_,_)=>prepared=null;
  // Command takes async delegates, so each synchronous handler is wrapped and returns a completed
  // task.
  Command("试听原声",()=>{PreviewOriginal(this,new RoutedEventArgs());return Task.CompletedTask;});
  Command(separate?"试听人声":"试听净化结果",()=>{PreviewResult(this,new RoutedEventArgs());return Task.CompletedTask;});
  if(separate)Command("试听背景",()=>{PreviewBackground(this,new RoutedEventArgs());return Task.CompletedTask;});
  Command("停止试听",()=>{Stop(this,new RoutedEventArgs());return Task.CompletedTask;});
  Command(separate?"分离并加入轨道":"净化并加入轨道",()=>{Execute(this,new RoutedEventArgs());return Task.CompletedTask;},true);
  // Only cleanup takes an imported sample, so only its saved sample is restored.
  if(!separate&&saved.File.Length>0)RestoreSample(saved);
  Closed+=Close;
 }
 /// <summary>
 /// Probes the chosen file and rejects anything that is not audio or is longer than 600. The
 /// accepted file is wrapped as a clip covering its whole duration. Errors are shown in Message
 /// instead of being thrown.
 /// </summary>
 async void Import(object a,RoutedEventArgs b){try{RequireIdle();var d=new OpenFileDialog{Filter="声音文件|*.wav;*.mp3;*.m4a;*.aac;*.flac;*.ogg"};if(d.ShowDialog(DialogOwner)==true){var m=await new Transcoder().ProbeAsync(d.FileName,CancellationToken.None);if(m.Kind!=MediaKind.Audio||m.Duration>600)throw new IOException("请选择十分钟以内的声音文件。");imported=new CompositionClip(Guid.NewGuid(),m.Path,m,0,0,m.Duration);sample.Text="已选择声音样本："+Path.GetFileName(m.Path);}}catch(Exception x){Message.Text=StudioUserText.Reason(x);}}
 async void RestoreSample(ClipProcessOptions saved)
 {
  try
  {
   var m=await new Transcoder().ProbeAsync(saved.File,CancellationToken.None);
   if(m.Kind!=MediaKind.Audio||m.Duration>600)throw new IOException("保存的声音样本不符合要求，请重新导入。");
   // Reuses the saved ClipId as the sample's id, or a fresh Guid when none was saved.
   imported=new CompositionClip(saved.ClipId==Guid.Empty?Guid.NewGuid():saved.ClipId,m.Path,m,0,0,m.Duration);
   sample.Text="已恢复声音样本："+Path.GetFileName(m.Path);
  }catch(Exception x){Message.Text=StudioUserText.Reason(x);}
 }
 CompositionClip Selected()=>imported??CreatorControls.Clip(Document,clips);
 /// <summary>
 /// File stays empty when nothing is imported. Strength maps back as index 0 to 12, index 2 to 100
 /// and anything else to 24.
 /// </summary>
 ClipProcessOptions Read(CompositionClip clip)=>new(){ClipId=clip.Id,File=imported?.Source??"",Strength=strength.SelectedIndex==0?12:strength.SelectedIndex==2?100:24,KeepVoice=keepVoice.IsChecked==true,KeepBackground=keepBackground.IsChecked==true};
 void Selection(object a,SelectionChangedEventArgs b){imported=null;prepared=null;sample.Text="";}void Options(object a,SelectionChangedEventArgs b)=>prepared=null;
 void Execute(object a,RoutedEventArgs b)
 {
  RequireIdle();
  var clip=Selected();var options=Read(clip);
  // Checked before Begin, so no processing starts when neither kind of sound is kept.
  if(action=="separate"&&!options.KeepVoice&&!options.KeepBackground)throw new IOException("请至少选择一种要保留的声音。");
  Begin(options,async token=>
  {
   var separation=action=="separate";
   // Same call as in PreviewAsync except for the final flag, which is false here and true there.
   var produced=await CreatorProduction.AudioProcessAsync(action,clip,Folder,Progress,token,options.Strength,false);
   var selected=produced.GetProperty(separation?"voice":"audio").GetString()!;
   CompositionProject project;
   // An imported sample has no clip in the project. It goes on a new audio-only track at the
   // cursor in a cloned project, with at most 32 tracks.
   if(imported is not null)
   {
    project=Document.Project.Clone();
    if(project.Tracks.Count>=32)throw new IOException("轨道数量已满，请先移除空轨道。");
    var info=await new Transcoder().ProbeAsync(selected,token);
    project.Tracks.Add(new CompositionTrack{Name="净化配音",AudioOnly=true,Clips=new List<CompositionClip>{new(Guid.NewGuid(),info.Path,info,Document.Cursor,0,info.Duration)}});
    project.Engaged=true;
   }
   else project=await CreatorProduction.ApplyAudioAsync(Document.Project,clip.Id,selected,separation?produced.GetProperty("background").GetString():null,!separation||options.KeepVoice,separation&&options.KeepBackground,token);
   Result=StudioStorage.Document(project,Document.AspectRatio,Document.Cursor,Document.Library);
  });
 }
 /// <summary>
 /// Stops the previous preview first. GetFullPath is needed because a relative path would not form
 /// an absolute Uri.
 /// </summary>
 void Play(string path){player.Stop();player.Open(new Uri(Path.GetFullPath(path)));player.Play();}
 void PreviewOriginal(object a,RoutedEventArgs b)
 {
  try
  {
   RequireIdle();var clip=Selected();
   Begin(Read(clip),async token=>
   {
    var path=Path.Combine(Folder,"原声试听",CreatorProduction.Key(clip));
    // The length is capped at 12, so a 5-second clip renders 5 seconds and a 90-second clip
    // renders 12.
    var result=await CreatorProduction.AudioAsync(clip,path,48000,1,token,Math.Min(12,clip.Duration));
    Play(result);Message.Text="正在试听原声前12秒。";
   });
  }catch(Exception x){Message.Text=StudioUserText.Reason(x);}
 }
 async void PreviewResult(object a,RoutedEventArgs b){try{await PreviewAsync(false);}catch(Exception x){Message.Text=StudioUserText.Reason(x);}}
 async void PreviewBackground(object a,RoutedEventArgs b){try{await PreviewAsync(true);}catch(Exception x){Message.Text=StudioUserText.Reason(x);}}
 /// <summary>
 /// Begin runs the work, and the task returned here is already complete. The awaiting handlers
 /// therefore only catch errors thrown before Begin, such as from RequireIdle.
 /// </summary>
 Task PreviewAsync(bool background)
 {
  RequireIdle();var clip=Selected();var options=Read(clip);
  Begin(options,async token=>
  {
   var produced=await CreatorProduction.AudioProcessAsync(action,clip,Folder,Progress,token,options.Strength,true);
   // The background preview reads "background". Otherwise separation reads "voice" and cleanup
   // reads "audio".
   prepared=produced;var path=produced.GetProperty(background?"background":action=="separate"?"voice":"audio").GetString()!;
   Play(path);Message.Text=background?"正在试听分离后的背景声音前12秒。":"正在试听处理后的人声前12秒。";
  });
  return Task.CompletedTask;
 }
 /// <summary>
 /// The player is closed when the window closes, which releases the file being previewed.
 /// </summary>
 void Stop(object a,RoutedEventArgs b){player.Stop();}void Close(object a,EventArgs b){player.Close();}
}

/// <summary>
/// Holds the settings for one track and its windows. Windows starts as an empty list.
/// </summary>
internal sealed class PauseOptions
{
 public Guid TrackId{get;set;}public double Retain{get;set;}=0.3;public double Minimum{get;set;}=0.6;
 public List<PauseWindow> Windows{get;set;}=new();
}
