/*
 * Keeps a two-item comparison task: the chosen sources, default options and up to fifty comparison
 * jobs, stored as one JSON file in a folder. Validate checks the session, each source and each job
 * with its options and attached result. SaveAsync holds a lease on the folder, runs a persistence
 * check, then SaveCoreAsync validates, enforces a size limit and writes. LoadAsync refuses
 * oversized files and validates what it reads before returning it.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Text; using System.Text.Json; using System.Threading; using System.Threading.Tasks;
namespace VideoWorkbench;
internal sealed class MediaComparisonSession
{ public int Version { get; set; } = 1; public Guid Id { get; set; } = Guid.NewGuid(); public MediaComparisonSource? First { get; set; } public MediaComparisonSource? Second { get; set; } public MediaComparisonOptions Options { get; set; } = new(); public List<MediaComparisonJob> Jobs { get; set; } = new(); public Guid ActiveJobId { get; set; }
 internal void Validate()
 { if(Version!=1||Id==Guid.Empty||Options is null||Jobs is null||Jobs.Count>50||Jobs.Select(job=>job.Id).Distinct().Count()!=Jobs.Count||(ActiveJobId!=Guid.Empty&&!Jobs.Any(job=>job.Id==ActiveJobId)))
   throw new IOException("两片对比任务记录不完整，每任务最多保留50次比较，请找回原任务或另建任务。");
  // Both sides of a job must be the same kind, its state must be one of six fixed values, and
  // finished or non-comparable jobs must reference a result file with a 64-character hash.
  Options.Validate(); Validate(First);Validate(Second); foreach(var job in Jobs){Validate(job.First);Validate(job.Second);if(job.Id==Guid.Empty||job.First is null||job.Second is null||job.First.Kind!=job.Second.Kind||job.Fingerprint.Length!=64||job.State is not ("待处理" or "处理中" or "已暂停" or "未完成" or "已完成" or "不可比较")||job.Options is null||job.Error is null||job.Error.Length>2000||job.ResultFile is null||job.ResultHash is null||(job.State is "已完成" or "不可比较"&&(job.ResultFile.Length==0||job.ResultHash.Length!=64))) throw new IOException("已保存的比较记录缺失，请找回原结果，不会默认重新比较成功项。");job.Options.Validate();job.Result?.Validate();}
 }
 /// <summary>
 /// A null source passes; a present one must not be audio and needs an id, a 64-character hash, a
 /// path and a thumbnail.
 /// </summary>
 internal static void Validate(MediaComparisonSource? value) { if(value is not null&&(value.Id==Guid.Empty||value.Info is null||value.Info.Kind==MediaKind.Audio||value.Sha256.Length!=64||string.IsNullOrWhiteSpace(value.Info.Path)||value.Thumbnail is null))throw new IOException("比较来源记录不完整，请重新选择原素材。");}
 /// <summary>
 /// Work runs on the thread pool while the lease is held across both the check and the write.
 /// </summary>
 internal async Task SaveAsync(string folder, CancellationToken token = default) => await Task.Run(async () => { await using var lease = MediaComparisonProduction.Lease(folder); await MediaComparisonProduction.CheckPersistedAsync(this, folder);await SaveCoreAsync(folder, token);}, token);
 internal async Task SaveCoreAsync(string folder, CancellationToken token = default)
 { Validate(); var json=JsonSerializer.Serialize(this,JsonStore.Options); if(Encoding.UTF8.GetByteCount(json)>8_000_000)throw new IOException("比较任务记录较多，请另建任务；已经保存的结果保留。"); Directory.CreateDirectory(folder); await JsonStore.SaveAsync(Path.Combine(folder,"两片对比.json"),this,token);}
 /// <summary>
 /// The file length is checked before reading, so an oversized file fails without being parsed.
 /// </summary>
 internal static async Task<MediaComparisonSession> LoadAsync(string folder) { string file=Path.Combine(folder,"两片对比.json"); if(File.Exists(file)&&new FileInfo(file).Length>8_000_000)throw new IOException("比较任务记录过大，请恢复原任务。"); var value=await StudioStorage.ReadAsync(file,()=>new MediaComparisonSession());value.Validate();return value;}
}
