/*
 * Keeps one video workflow task as a JSON file in a per-task folder under a shared root. The file
 * holds the original composition, optional stage results (character replacement, caption cleaning,
 * voice) and the fingerprints that tie each result to its input. Computed properties pick the
 * document each stage consumes: picture input prefers the character result, voice input prefers a
 * frozen snapshot while its picture fingerprint still matches, and Current prefers the voice
 * result. Validate runs before every save and after every load. Saves are serialized through one
 * static semaphore and also write the task path to recent.json.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
namespace VideoWorkbench;
internal sealed class V4Session
{
	public int Version { get; set; }=1;
	public System.Guid Id { get; set; }=System.Guid.NewGuid();
	public string Name { get; set; }="未命名任务";
	public System.DateTimeOffset UpdatedAt { get; set; }=System.DateTimeOffset.UtcNow;
	public CompositionDocument Original { get; set; }=new CompositionDocument();
	/// <summary>
	/// The folder name is Id in "N" format (32 hex digits, no hyphens), so the task's location
	/// depends on both Id and the static Root.
	/// </summary>
	[JsonIgnore]internal string Folder=>Path.Combine(Root,"tasks",Id.ToString("N"));
	[JsonIgnore]internal string FileName=>Path.Combine(Folder,"工作流.v4task");
	public CompositionDocument? CharacterResult{get;set;}
	public CompositionDocument? CleanPictureResult{get;set;}
	public CompositionDocument? VoiceResult{get;set;}
	public CompositionDocument? VoiceInputSnapshot{get;set;}
	public string CleanPictureFingerprint{get;set;}="";
	public Dictionary<string,string> CleanPictureSourceHashes { get; set; } = new();
	public string VoiceInputPictureFingerprint { get; set; } = "";
	public CompositionDocument? CaptionPictureResult { get; set; }
	public string CaptionPictureFingerprint { get; set; } = "";
	public Dictionary<string,string> CaptionPictureSourceHashes { get; set; } = new();
	public int Step{get;set;}
	public int WizardStep { get; set; }
	public int WizardRevision { get; set; } = 1;
	/// <summary>
	/// Holds one signature per wizard step, matching WizardStep's range 0..3. An empty string means
	/// no signature is stored, so MatchesWizardFingerprints returns false for that step.
	/// </summary>
	public string[] WizardFingerprints { get; set; } = { "", "", "", "" };
	/// <summary>True when the step has a stored signature and it equals the expected one.</summary>
	internal bool MatchesWizardFingerprints(string expected, int step) => step >= 0 && step < WizardFingerprints.Length && WizardFingerprints[step].Length > 0 && WizardFingerprints[step] == expected;
	public string Script{get;set;}="";
	public string VoiceId{get;set;}="male-qn-qingse";
	public double VoiceSpeed{get;set;}=1;
	public string VoiceName{get;set;}="清澈男声";
	public bool EnableCharacter{get;set;}=true;
	public bool EnableVoice{get;set;}=true;
	public bool VoiceOfficial { get; set; }
	public string Photo{get;set;}="";
	/// <summary>
	/// Holds x, y, width and height as fractions of the frame. Validate needs width and height
	/// above 0.02 and x+width, y+height no more than 1 plus a small tolerance. The default gives
	/// 0.2+0.6=0.8 and 0.08+0.55=0.63.
	/// </summary>
	public double[] Box{get;set;}=new[]{0.2,0.08,0.6,0.55};
	public bool FaceOnly { get; set; } = true;
	public V4PeopleReport? People { get; set; }
	public string SelectedPersonId { get; set; } = "";
	public V4RoleVoiceState? RoleVoices { get; set; }
	public V4CaptionState? Captions { get; set; }
	public V4WatermarkState? Watermark { get; set; }
	public List<V4WatermarkTask> WatermarkTasks { get; set; } = new();
	public bool RecognitionPending { get; set; }
	public string OriginalHash{get;set;}="";
	public string CharacterFingerprint{get;set;}="";
	public Dictionary<string,string> CharacterSourceHashes{get;set;}=new();
	public string VoiceFingerprint{get;set;}="";
	public Dictionary<string,string> VoiceSourceHashes{get;set;}=new();
	public string ExportDirectory{get;set;}=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),"DRALENO");
	public string State{get;set;}="准备素材";
	public string SpeechModel{get;set;}="speech-2.8-hd";
	public string ExportPath{get;set;}="";
	public string ExportFingerprint{get;set;}="";
	public string ExportHash{get;set;}="";
	public string ExportRate{get;set;}="source";
	public int ExportShortSide { get; set; }
	public string ExportQuality{get;set;}="标准画质";
	public string OutputAspect{get;set;}="source";
	public bool EnhanceClarity { get; set; }
	/// <summary>
	/// Each of these getters returns a Clone, so callers can edit the result without touching the
	/// stored documents.
	/// </summary>
	[JsonIgnore]internal CompositionDocument PictureInput=>(EnableCharacter&&CharacterResult!=null?CharacterResult:Original).Clone();
	/// <summary>
	/// This hash changes whenever the picture input's project changes, including when
	/// EnableCharacter is toggled.
	/// </summary>
	[JsonIgnore]internal string PictureFingerprint=>DubbingProject.Hash(JsonSerializer.Serialize(PictureInput.Project,JsonStore.Options));
	/// <summary>
	/// An existing snapshot is used only while VoiceInputPictureFingerprint equals the current
	/// PictureFingerprint; otherwise the picture input is used, not the cleaned picture. Without a
	/// snapshot, the cleaned picture is used only when RemoveOriginal is set and its fingerprint
	/// matches the current cleaning fingerprint.
	/// </summary>
	[JsonIgnore]internal CompositionDocument VoiceInput=>(VoiceInputSnapshot!=null
		?(VoiceInputPictureFingerprint==PictureFingerprint?VoiceInputSnapshot:PictureInput)
		:(Captions?.RemoveOriginal==true&&CleanPictureResult!=null&&CleanPictureFingerprint==V4CaptionStages.CleaningFingerprint(this)
			?CleanPictureResult
			:PictureInput)).Clone();
	/// <summary>
	/// The voice result wins only while voice is enabled; otherwise the result falls through to the
	/// voice input chain above.
	/// </summary>
	[JsonIgnore]internal CompositionDocument Current=>(EnableVoice&&VoiceResult!=null?VoiceResult:VoiceInput).Clone();
	internal void Validate()
	{
		// Each group throws an IOException on its first failed check. Step is limited to 0..2,
		// separately from WizardStep.
		if(Version!=1||Id==Guid.Empty||Name==null||Name.Length>200||Step is<0 or>2||Script==null||Script.Length>24000
			||!double.IsFinite(VoiceSpeed)||VoiceSpeed<0.5||VoiceSpeed>2||Original==null||Box is not{Length:4}
			||Box.Any(value=>!double.IsFinite(value))||Box[0]<0||Box[1]<0||Box[2]<=0.02||Box[3]<=0.02
			||Box[0]+Box[2]>1.00001||Box[1]+Box[3]>1.00001
			||Photo==null||Photo.Length>4096
			||VoiceSourceHashes==null||CharacterSourceHashes==null||ExportDirectory==null||ExportDirectory.Length>4096||VoiceId==null||VoiceId.Length>256||VoiceName==null||VoiceName.Length>300
			||State==null||State.Length>2048)throw new IOException("V4 任务内容不完整，请选择原来的工作流任务。");
		// Each fingerprint may be empty; a non-empty one must pass V4RoleVoices.IsHash.
		if(WizardRevision!=1||WizardStep<0||WizardStep>3||WizardFingerprints==null||WizardFingerprints.Length!=4
			||WizardFingerprints.Any(value=>value==null||(value.Length>0&&!V4RoleVoices.IsHash(value)))
			||VoiceInputPictureFingerprint==null||((VoiceInputPictureFingerprint.Length>0)&&!V4RoleVoices.IsHash(VoiceInputPictureFingerprint))
			||CaptionPictureFingerprint==null||((CaptionPictureFingerprint.Length>0)&&!V4RoleVoices.IsHash(CaptionPictureFingerprint))
			||CaptionPictureSourceHashes==null)throw new IOException("四步向导的恢复记录不完整，请保留原任务后检查。");
		if(OutputAspect!="source"&&OutputAspect!="9:16"&&OutputAspect!="16:9"&&OutputAspect!="1:1"&&OutputAspect!="4:3"&&OutputAspect!="3:4")
			throw new IOException("请选择列表中的输出画面比例。");
		// People is checked against this task's people folder and OriginalHash, so it is tied to
		// the same source video.
		Original.Validate();CharacterResult?.Validate();CleanPictureResult?.Validate();VoiceResult?.Validate();VoiceInputSnapshot?.Validate();CaptionPictureResult?.Validate();People?.ValidateForStorage(V4People.Folder(this),OriginalHash);
		// A non-empty selection must name a person in the stored report; an empty selection is
		// always accepted.
		if(SelectedPersonId==null||SelectedPersonId.Length>100
			||(SelectedPersonId.Length>0&&(People?.People==null||People.People.All(person=>person.Id!=SelectedPersonId)))) throw new IOException("所选人物不在任务中，请重新识别和选择。");
		RoleVoices?.ValidateForStorage(Original.Project.Duration,OriginalHash);
		Captions?.ValidateForStorage(Original.Project.Duration,OriginalHash);
		Watermark?.Validate();
		if(WatermarkTasks==null||WatermarkTasks.Count>100)
			throw new IOException("去水印历史记录不完整或超过数量限制，请保留原任务目录。");
		foreach(var task in WatermarkTasks)task.Validate();
		if(CleanPictureSourceHashes==null||CleanPictureFingerprint==null||CleanPictureFingerprint.Length>100)
			throw new IOException("清理原字幕的缓存记录不完整。");
	}
	internal async Task SaveAsync(CancellationToken token=default)
	{
		// Validation happens before the gate is taken, so an invalid session throws without
		// writing anything.
		Validate();
		// SaveGate is static, so saves from every session instance run one at a time.
		await SaveGate.WaitAsync(token);
		try
		{
			Directory.CreateDirectory(Folder);
			UpdatedAt=DateTimeOffset.UtcNow;
			// A round trip through JSON builds a separate instance that is written instead of this
			// one.
			var copy=JsonSerializer.Deserialize<V4Session>(JsonSerializer.Serialize(this,JsonStore.Options),JsonStore.Options)!;
			await JsonStore.SaveAsync(FileName,copy,token);
			await JsonStore.SaveAsync(Path.Combine(Root,"recent.json"),FileName,token);
		}
		finally { SaveGate.Release(); }
	}
	internal static async Task<V4Session> LoadAsync(string path)
	{
		// The 20,000,000-byte limit is checked on the file's size before any text is read.
		if(new FileInfo(path).Length>20_000_000)throw new IOException("工作流任务超过大小限制。");
		var session=JsonSerializer.Deserialize<V4Session>(await File.ReadAllTextAsync(path),JsonStore.Options)??throw new IOException("工作流任务为空。");
		// Voice files that have a voice result but no snapshot get one from the current voice
		// input before validation.
		if(session.VoiceInputSnapshot==null&&session.VoiceResult!=null)session.FreezeVoiceInput(session.VoiceInput);
		session.Validate();
		// The path must equal the file location derived from Id under the current Root, compared
		// case-insensitively. A task file copied elsewhere is therefore rejected.
		if(!string.Equals(Path.GetFullPath(path),Path.GetFullPath(session.FileName),StringComparison.OrdinalIgnoreCase))
			throw new IOException("请打开 V4 原任务目录中的工作流文件，素材仍保留在原位置。");
		return session;
	}
	internal static async Task<V4Session> ImportAsync(string path,CancellationToken token)
	{
		var info=await new Transcoder().ProbeAsync(Path.GetFullPath(path),token);
		if(info.Kind!=MediaKind.Video||!double.IsFinite(info.Duration)||info.Duration<=0)throw new IOException("请选择可以正常播放的视频。");
		var project=new CompositionProject{Engaged=true};
		// The new project holds one clip on the first track that spans the whole probed duration.
		project.Tracks[0].Clips.Add(new CompositionClip(Guid.NewGuid(),info.Path,info,0,0,info.Duration));
		var session=new V4Session{Name=Path.GetFileNameWithoutExtension(path),Original=StudioStorage.Document(project,"source",0,[info])};
		session.OriginalHash=await ProjectTransport.HashAsync(info.Path,token);
		session.SpeechModel=TornerexSettings.Load().SpeechModel;
		await session.SaveAsync(token);return session;
	}
	internal async Task ApplyCharacterAsync(CompositionDocument result)
	{
		// The tolerance is 0.15 seconds, so a 60.2 s result for a 60.0 s original is rejected.
		result.Validate();if(Math.Abs(result.Project.Duration-Original.Project.Duration)>0.15)throw new IOException("换人结果时长与原片不一致，尚未接入下一步。");
		// Every stage built from the old picture is cleared, because all of them derive from the
		// character result.
		CharacterResult=result.Clone();CleanPictureResult=null;CleanPictureFingerprint="";VoiceResult=null;VoiceInputSnapshot=null;VoiceInputPictureFingerprint="";
		V4CaptionStages.Invalidate(this);
		InvalidateExport();
		await SaveAsync();
	}
	internal void InvalidateExport(){ExportPath="";ExportFingerprint="";ExportHash="";}
	internal void FreezeVoiceInput(CompositionDocument input){VoiceInputSnapshot=input.Clone();VoiceInputPictureFingerprint=PictureFingerprint;}
	/// <summary>
	/// Root is a settable static; Folder, FileName and the recent.json location all follow it.
	/// </summary>
	internal static string Root{get;set;}=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ObnoVio","V4");
	private static readonly SemaphoreSlim SaveGate=new(1);
}
