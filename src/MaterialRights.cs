/*
 * Keeps one provenance record per clip source and checks that each record still matches its files.
 * RegisterAsync validates the details, hashes the source, stores any proof under a name taken from
 * its own hash and replaces the source's earlier record. MissingAsync re-hashes sources and proofs
 * and lists one message per stale or incomplete record.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Threading; using System.Threading.Tasks;
namespace VideoWorkbench;
/// <summary>Record provenance and permission evidence for each source before final export.</summary>
public sealed class MaterialRight{
 public string Source{get;set;}="";
 public string SourceHash{get;set;}="";
 public string Kind{get;set;}="自有拍摄";
 public string Owner{get;set;}="";
 public string Scope { get; set; } = "";
 public string Evidence { get; set; } = "";
 public string EvidenceHash { get; set; } = "";
 public DateTimeOffset RecordedAt { get; set; } = DateTimeOffset.UtcNow;
 public MaterialRight Clone() => (MaterialRight)MemberwiseClone();
}
internal static class MaterialRights {
 internal static async Task<List<string>> MissingAsync(CompositionProject project,CancellationToken token){
  var missing=new List<string>();
  // Sources are de-duplicated ignoring case, so a file used by several clips is checked once.
  foreach(var source in project.Clips.Select(c=>c.Source).Distinct(StringComparer.OrdinalIgnoreCase)){
   var right=project.Rights.FirstOrDefault(r=>string.Equals(r.Source,source,StringComparison.OrdinalIgnoreCase));
   // Cheap checks run first and the source is hashed only if they pass; continue keeps it to one
   // message per source.
   if(!File.Exists(source)||right is null||string.IsNullOrWhiteSpace(right.Owner)||string.IsNullOrWhiteSpace(right.Scope)||right.SourceHash!=await ProjectTransport.HashAsync(source,token)){missing.Add(Path.GetFileName(source)+"：尚未登记来源或素材已变化");continue;}
   // Kinds other than own footage also need a stored proof whose hash still matches.
   if(right.Kind!="自有拍摄"&&(string.IsNullOrEmpty(right.Evidence)||!File.Exists(right.Evidence)||await ProjectTransport.HashAsync(right.Evidence,token)!=right.EvidenceHash))missing.Add(Path.GetFileName(source)+"：缺少有效的授权或公版证明");
  }
  return missing;
 }
 internal static async Task RegisterAsync(CompositionProject project,string source,string kind,string owner,string scope,string proof,string folder,CancellationToken token){
  if(!project.Clips.Any(c=>c.Source==source)||kind is not("自有拍摄"or"已获授权"or"公版素材")||string.IsNullOrWhiteSpace(owner)||owner.Length>200||string.IsNullOrWhiteSpace(scope)||scope.Length>2000||kind!="自有拍摄"&&string.IsNullOrWhiteSpace(proof))throw new IOException("请填写素材来源、权利人和使用范围；授权或公版素材需附上证明。");
  var right=new MaterialRight{Source=source,Kind=kind,Owner=owner.Trim(),Scope=scope.Trim(),SourceHash=await ProjectTransport.HashAsync(source,token)};
  if(!string.IsNullOrWhiteSpace(proof)){
   var info=new FileInfo(proof);if(!info.Exists||info.Length>20_000_000L||!new[]{".pdf",".png",".jpg",".jpeg",".txt",".docx"}.Contains(info.Extension.ToLowerInvariant()))throw new IOException("请选择20MB以内的证明文档或图片。");
   // Naming the copy by its hash lets identical proofs share one stored file.
   Directory.CreateDirectory(folder);right.EvidenceHash=await ProjectTransport.HashAsync(proof,token);right.Evidence=Path.Combine(folder,right.EvidenceHash+info.Extension.ToLowerInvariant());
   // Copying to a unique temp name and then moving means a partial copy never takes the final
   // name; finally removes the temp if the move did not happen.
   if(!File.Exists(right.Evidence)){var temp=right.Evidence+"."+Guid.NewGuid().ToString("N")+".tmp";try{await using(var input=File.OpenRead(proof))await using(var output=File.Create(temp))await input.CopyToAsync(output,token);File.Move(temp,right.Evidence,true);}finally{if(File.Exists(temp))File.Delete(temp);}}
   if(await ProjectTransport.HashAsync(right.Evidence,token)!=right.EvidenceHash){File.Delete(right.Evidence);throw new IOException("证明文件保存不完整，请重新选择。");}
  }
  // Any earlier record for the source, matched ignoring case, is replaced.
  project.Rights.RemoveAll(r=>string.Equals(r.Source,source,StringComparison.OrdinalIgnoreCase));project.Rights.Add(right);
 }
}
