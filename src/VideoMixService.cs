/*
 * Holds the saved state of a video mix batch: a session with its options, jobs, identities and
 * issues, written to and read from one fixed JSON file in a folder. Each job carries its picks,
 * output paths, hash and separate status text for the overall job, the video and the draft.
 * Loading rejects a malformed record with an IOException before the options are validated.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace VideoWorkbench;

internal sealed class VideoMixJob
{
    /// <summary>
    /// Each new job gets a fresh Id; loading requires every job Id to be non-empty and unique.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Batch { get; set; } = "";
    public Guid DirectoryId { get; set; }
    public Guid InputId { get; set; }
    public int Copy { get; set; }
    public string DirectoryFingerprint { get; set; } = "";
    public SmartMixNarration? Narration { get; set; }
    public string Name { get; set; } = "";
    public double Seconds { get; set; }
    public string State { get; set; } = "待准备";
    public string Error { get; set; } = "";
    public VideoMixSettings EffectiveSettings { get; set; } = new();
    public List<VideoMixPick> Picks { get; set; } = [];
    public string ProjectFile { get; set; } = "";
    public string Video { get; set; } = "";
    public string VideoState { get; set; } = "待生成";
    public string OutputHash { get; set; } = "";
    public VideoInfo? OutputInfo { get; set; }
    public string Draft { get; set; } = "";
    public string DraftState { get; set; } = "待生成";
    public string DraftError { get; set; } = "";
    public List<string> Warnings { get; set; } = [];
    public override string ToString() => Name + " · " + State;
}

internal sealed class VideoMixSession
{
    public int Version { get; set; } = 1;
    public VideoMixOptions Options { get; set; } = new();
    public string Batch { get; set; } = "";
    public string PreparedFingerprint { get; set; } = "";
    public List<VideoMixJob> Jobs { get; set; } = [];
    public List<VideoMixIdentity> Identities { get; set; } = [];
    public List<VideoMixIssue> Issues { get; set; } = [];
    /// <summary>
    /// Cancellation is checked before the folder is created, so a cancelled save creates no
    /// directory; the file name must match the one LoadAsync reads.
    /// </summary>
    internal Task SaveAsync(string folder, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested(); System.IO.Directory.CreateDirectory(folder);
        return JsonStore.SaveAsync(System.IO.Path.Combine(folder, "视频混剪.json"), this, token);
    }
    internal static async Task<VideoMixSession> LoadAsync(string folder)
    {
        var file=System.IO.Path.Combine(folder,"视频混剪.json");
        var value=await StudioStorage.ReadAsync(file,()=>new VideoMixSession());
        // For example, two jobs sharing one Id give 1 distinct Id against a count of 2, so the
        // load fails.
        if(value.Version!=1||value.Options==null||value.Jobs==null||value.Jobs.Count>1200||
            value.Jobs.Any(job=>job==null||job.Id==Guid.Empty)||
            value.Jobs.Select(job=>job.Id).Distinct().Count()!=value.Jobs.Count||
            value.Identities==null||value.Identities.Count>4000||value.Issues==null)
            throw new IOException("视频混剪任务记录不完整，请从任务中心恢复。");
        // Options were already checked for null above, so Validate always receives an object.
        value.Options.Validate(false); return value;
    }
}
