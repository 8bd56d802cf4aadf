using System.IO;
using System.Text.Json;

namespace VideoWorkbench;
internal sealed class VisualSearchSelection
{
    public int Version { get; set; } = 1; public string Provider { get; set; } = "tornerex"; public string Model { get; set; } = "qwen3-vl-32b-instruct";
    /// <summary>
    /// Accepts only version 1, a provider of "tornerex" or "local", and a model that
    /// TornerexCatalog resolves with Purpose "analysis"; an unknown model resolves to null and
    /// fails too, so a "local" provider still needs a catalog analysis model.
    /// </summary>
    internal void Validate() { bool ok=Version==1 && Provider is "tornerex" or "local" && TornerexCatalog.Resolve(Model)?.Purpose=="analysis"; if(!ok) throw new IOException("已保存的素材匹配方式无效，请保留任务并新建一次查找。"); }
}

/// <summary>
/// Reply shapes for the frame description and ranking steps; their initializers give missing fields
/// an empty string or list instead of null.
/// </summary>
internal sealed class CloudFrameDescription{public string Id{get;set;}=""; public string Description{get;set;}=""; public bool Usable{get;set;}}
internal sealed class CloudFrameDescriptions{public List<CloudFrameDescription>Frames{get;set;}=new();}
internal sealed class CloudFrameRank{public string Id{get;set;}=""; public double Score{get;set;}}
/// <summary>
/// One query's matches, each pairing a frame Id with its Score.
/// </summary>
internal sealed class CloudQueryRank{public string Id{get;set;}=""; public List<CloudFrameRank>Matches{get;set;}=new();}
internal sealed class CloudQueryRanks{public List<CloudQueryRank>Queries{get;set;}=new();}
/// <summary>
/// Holds one client for its lifetime: a supplied client is used as is, otherwise Prepare builds one
/// from the stored account key, and AnalyzeAsync throws until Prepare has done so.
/// </summary>
internal sealed class TornerexVisualSearchAnalysis(TornerexClient? supplied=null):IVisualSearchAnalysis
{
    private TornerexClient? client=supplied;
    public void Prepare(CancellationToken token)
    {
        // Cancellation is checked first, so a cancelled token throws even when a client already
        // exists.
        token.ThrowIfCancellationRequested();
        // Once a client exists, Prepare returns without repeating the account setup or building
        // another client.
        if(client!=null)return;
        AiAccountSetup.Ensure(AiService.Tornerex,token);
        client=new(AiAccountSetup.Key(AiService.Tornerex),null,null);
    }
    public Task<T>AnalyzeAsync<T>(string model,string prompt,IReadOnlyList<string>images,CancellationToken token)where T:class=>(client?? throw new InvalidOperationException("分析服务尚未准备。")).AnalyzeAsync<T>(model,prompt,images,token,true);
}

/// <summary>
/// Persisted record of one paid analysis call, starting in State "ready" with no Result.
/// </summary>
internal sealed class VisualSearchCall
{
    public int Version { get; set; } = 1;
    public string Fingerprint { get; set; } = "";
    public string State { get; set; } = "ready";
    public JsonElement? Result { get; set; }
    public DateTimeOffset? ReviewedAt { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>What the paid call was asked, kept so a pending call can be checked before any retry.</summary>
    public string Model { get; set; } = "";
    public string Prompt { get; set; } = "";
    public List<string> Images { get; set; } = [];
    /// <summary>
    /// Kept next to Images, so the pictures can be compared with what was sent.
    /// </summary>
    public List<string> ImageHashes { get; set; } = [];
    public DateTimeOffset? CreatedAt { get; set; }
    public int Attempts { get; set; }
    public DateTimeOffset? RepairedAt { get; set; }
}

/// <summary>
/// Coverage bounds are init-only and not positional, so they stay 0 unless set with an initializer
/// or a with-expression.
/// </summary>
internal sealed record VisualSearchFrame(string Id,VideoInfo Info,double Start,double End,double SampleAt,string Picture,string Hash){public double CoverageStart{get;init;} public double CoverageEnd{get;init;}}
internal sealed record VisualSourceSnapshot(VideoInfo Info,string Hash);
internal sealed class VisualSearchFrames
{
    /// <summary>
    /// Starts at 2, while the selection and call records start at 1.
    /// </summary>
    public int Version { get; set; } = 2;
    public string Fingerprint { get; set; } = "";
    public List<VisualSearchFrame> Frames { get; set; } = new();
}
