using System.IO;
using System.Text.Json;
namespace VideoWorkbench;
public static class TornerexCatalog {
 public static TornerexModel Resolve(string id){
  // Blank ids and ids longer than 160 characters resolve to null before any lookup.
  if(string.IsNullOrWhiteSpace(id)||id.Length>160)return null;
  // An exact built-in id wins first, so unprefixed ids never reach the prefix rules below.
  var built=BuiltIn.FirstOrDefault(m=>m.Id==id);if(built!=null)return built;
  var parts=id.Split('/');var name=parts[^1];
  // At most one prefix segment is allowed, and it must be one of the three listed values; "a/b/c"
  // or "other/x" yield null.
  if(parts.Length>2||(parts.Length==2&&parts[0] is not "haiwai" and not "volc03" and not "volc04"))return null;
  var model=BuiltIn.FirstOrDefault(m=>m.Id==name);
  // A prefixed id resolves only for seedance models: "volc03/doubao-seedance-2-0-260128" gives a
  // copy with that full Id and Name "Seedance 2.0 · 视频 · volc03", while "volc03/kling-v2-6" gives
  // null.
  return model?.Adapter=="seedance"?model with{Id=id,Name=model.Name+" · "+parts[0]}:null;
 }
 /// <summary>
 /// Purpose and Adapter must also equal the resolved entry, so a saved entry with an edited purpose
 /// is rejected.
 /// </summary>
 public static bool IsSupported(TornerexModel value){var m=Resolve(value.Id);return m!=null&&m.Purpose==value.Purpose&&m.Adapter==value.Adapter;}
 /// <summary>
 /// Duplicates are dropped by ordinal comparison and unresolvable ids are discarded before sorting
 /// by purpose, then name.
 /// </summary>
 public static List<TornerexModel> Filter(IEnumerable<string> ids)=>ids.Distinct(StringComparer.Ordinal).Select(Resolve).OfType<TornerexModel>().OrderBy(m=>m.Purpose).ThenBy(m=>m.Name).ToList();
 public static readonly (string Id,string Name)[] Voices=[("male-qn-qingse","清澈男声"),("male-qn-jingying","沉稳男声"),("female-shaonv","清亮女声"),("female-yujie","成熟女声")];
 public static readonly TornerexModel[] BuiltIn=[
  new("qwen-plus","Qwen Plus · 文案改写","text","chat"),new("qwen-flash","Qwen Flash · 文案改写","text","chat"),
  new("qwen3-vl-32b-instruct","Qwen3 VL · 视觉分析","analysis","chat"),new("qwen3-vl-30b-a3b-instruct","Qwen3 VL 30B · 视觉分析","analysis","chat"),new("qwen3.5-plus","Qwen3.5 Plus · 视觉分析","analysis","chat"),new("qwen3.6-plus","Qwen3.6 Plus · 视觉分析","analysis","chat"),
  new("doubao-seedance-2-0-fast-260128","Seedance 2.0 Fast · 视频","video","seedance"),new("doubao-seedance-2-0-260128","Seedance 2.0 · 视频","video","seedance"),new("doubao-seedance-2-0-mini-260615","Seedance 2.0 Mini · 视频","video","seedance"),new("kling-v2-6","可灵 2.6 · 视频","video","kling"),new("kling-v2-5-turbo","可灵 2.5 Turbo · 视频","video","kling"),
  new("speech-2.8-hd","MiniMax Speech 2.8 HD · 口播","speech","minimax-speech"),new("speech-2.8-turbo","MiniMax Speech 2.8 Turbo · 口播","speech","minimax-speech"),new("speech-2.6-hd","MiniMax Speech 2.6 HD · 口播","speech","minimax-speech"),new("speech-2.6-turbo","MiniMax Speech 2.6 Turbo · 口播","speech","minimax-speech")];
}
public sealed class TornerexSettings {
 public string AnalysisModel{get;set;}="qwen3.5-plus";public string VideoModel{get;set;}="doubao-seedance-2-0-fast-260128";public string SpeechModel{get;set;}="speech-2.8-hd";public string Voice{get;set;}="male-qn-qingse";public string VisualMatchProvider{get;set;}="tornerex";public List<TornerexModel> Models{get;set;}=TornerexCatalog.BuiltIn.ToList();
 /// <summary>
 /// TextModel itself is not serialized; reads fall back to "qwen-plus" when nothing was saved.
 /// </summary>
 [System.Text.Json.Serialization.JsonIgnore]public string TextModel{get=>SavedTextModel??"qwen-plus";set=>SavedTextModel=value;}
 /// <summary>
 /// Written under the "TextModel" key, and omitted while null, so files without the key keep the
 /// default.
 /// </summary>
 [System.Text.Json.Serialization.JsonPropertyName("TextModel")][System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public string SavedTextModel{get;set;}
 public DateTimeOffset? RefreshedAt{get;set;}
 public static string SettingsPath=>Path.Combine(V4Session.Root,"tornerex-models.json");
 public static TornerexSettings Load(){
  if(!File.Exists(SettingsPath))return new();
  // A null deserialization result is turned into an IOException so the catch below returns
  // defaults.
  try{var value=JsonSerializer.Deserialize<TornerexSettings>(File.ReadAllText(SettingsPath),JsonStore.Options)??throw new IOException("模型设置为空。");
   if(value.Models==null)throw new ArgumentException("模型目录为空。");
   // Built-in text models absent from the saved catalog are appended before validation runs.
   foreach(var m in TornerexCatalog.BuiltIn.Where(m=>m.Purpose=="text"&&!value.Models.Any(saved=>saved.Id==m.Id)))value.Models.Add(m);
   value.Validate();return value;
  }catch(Exception ex) when(ex is JsonException or ArgumentException or IOException){return new();}
 }
 public void Validate(){
  // The text model is checked against the built-in catalog rather than the Models list.
  if(TornerexCatalog.Resolve(TextModel)?.Purpose!="text")throw new ArgumentException("请选择支持的文案改写模型。");
  if(VisualMatchProvider is not "tornerex" and not "local")throw new ArgumentException("请选择在线候选排序或本机 CPU 匹配。");
  if(Models==null||Models.Count>1000||Models.Any(m=>m==null||!TornerexCatalog.IsSupported(m)))throw new ArgumentException("模型目录包含未适配的接口。");
  // Each selected id must appear in Models with the matching purpose.
  if(!Models.Any(m=>m.Id==AnalysisModel&&m.Purpose=="analysis")||!Models.Any(m=>m.Id==VideoModel&&m.Purpose=="video")||!Models.Any(m=>m.Id==SpeechModel&&m.Purpose=="speech"))throw new ArgumentException("请选择列表中的分析、画面和口播模型。");
  if(!TornerexCatalog.Voices.Any(v=>v.Id==Voice))throw new ArgumentException("请选择列表中的音色。");
 }
 /// <summary>
 /// Validation runs before the directory is created or anything is written, so a failing check
 /// leaves the file untouched.
 /// </summary>
 public async Task SaveAsync(CancellationToken token=default){Validate();Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);await JsonStore.SaveAsync(SettingsPath,this,token);}
}
