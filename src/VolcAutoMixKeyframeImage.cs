/*
 * Runs one paid image-edit request that turns a source JPG keyframe into a generated PNG, and can
 * resume after an interruption without resubmitting. GenerateForModelAsync freezes the source into
 * a per-folder work directory, writes the request body, and records every step in a JSON receipt
 * through SaveAsync; only then does it reserve budget and submit through the service.
 * ValidateReplyAsync checks the saved raw reply and extracts exactly one download URL, and
 * ImageInfoAsync probes both the source and the result. Each stage is tied to hashes stored in the
 * receipt, so a rerun either reuses verified files or stops with an error. A per-directory
 * semaphore and an exclusive lock file allow one run per directory at a time.
 */
namespace VideoWorkbench;
using System.IO;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

/// <summary>单张真实关键帧的可恢复图像编辑。</summary>
internal static class VolcAutoMixKeyframeImage
{
    /// <summary>
    /// Default model used by GenerateAsync and by the Receipt default; replies for it may name
    /// either this ID or AliasModel, while ProModel changes the payload shape and the price.
    /// </summary>
    internal const string Model = "doubao-seedream-5-0-lite-260128";
    internal const string AliasModel = "doubao-seedream-5-0-260128";
    internal const string ProModel = "doubao-seedream-5-0-pro-260628";
    internal const string Provider = "volcengine-ark";
    internal static readonly string Endpoint = (Environment.GetEnvironmentVariable("VIDEOWORKBENCH_VOLC_ARK_BASE") is { Length: > 0 } value ? value.TrimEnd('/') : "https://ark.cn-beijing.volces.com/api/v3") + "/images/generations";
    /// <summary>
    /// Stored in every receipt and fingerprint; changing it makes every existing work directory
    /// fail the receipt comparison.
    /// </summary>
    internal const int Revision = 1;
    /// <summary>
    /// Fixed output size; it is part of the fingerprint, and the generated-image ratio check in
    /// ImageInfoAsync expects 1600/2848.
    /// </summary>
    private const string Size = "1600x2848";
    /// <summary>
    /// One semaphore per full directory path, compared case-insensitively; entries are never
    /// removed, so they last for the process lifetime.
    /// </summary>
    private static readonly ConcurrentDictionary<string,SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);

    private const string Boundary="单张一般图像编辑，仅技术校验完成；人物身份、年龄、衣着、人数、动作和场景改变均待人工审看，不代表动态视频效果或平台检测结果。未声明真人授权或 AIGC 来源归属。";
    private static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    /// <summary>
    /// Stamps UpdatedAt and saves with CancellationToken.None, so a cancelled run still records how
    /// far it got.
    /// </summary>
    private static Task SaveAsync(string path,Receipt state){state.UpdatedAt=DateTimeOffset.UtcNow;return JsonStore.SaveAsync(path,state,CancellationToken.None);}

    /// <summary>
    /// Convenience entry point that always uses the lite Model.
    /// </summary>
    internal static Task<string> GenerateAsync(string sourceFrame,string prompt,string folder,Action<string> progress,CancellationToken token,Func<CancellationToken,Task<string>> keyProvider,IVolcAutoMixKeyframeImageService?service=null)
        => GenerateForModelAsync(sourceFrame,prompt,folder,Model,progress,token,keyProvider,service);

    /// <summary>
    /// Returns the path of a verified PNG. On a rerun in the same folder it continues from whatever
    /// the receipt shows and never sends a second request.
    /// </summary>
    internal static async Task<string> GenerateForModelAsync(string sourceFrame,string prompt,string folder,string actualModel,Action<string> progress,CancellationToken token,Func<CancellationToken,Task<string>> keyProvider,IVolcAutoMixKeyframeImageService?service=null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceFrame);ArgumentException.ThrowIfNullOrWhiteSpace(folder);ArgumentNullException.ThrowIfNull(progress);ArgumentNullException.ThrowIfNull(keyProvider);ValidateModel(actualModel);
        // Length is checked before trimming, so a 9-character prompt with one leading space passes
        // even though the stored, trimmed prompt has 8 characters; tab, newline and carriage
        // return are the only control characters allowed.
        if(string.IsNullOrWhiteSpace(prompt)||prompt.Length<8||prompt.Length>600||prompt.Any(character=>char.IsControl(character)&&character is not('\t'or'\n'or'\r')))throw new IOException("关键帧提示词需为 8 至 600 字，且不能包含控制字符。");
        token.ThrowIfCancellationRequested();
        // All state for one keyframe lives in this fixed subfolder, so one output folder handles
        // exactly one keyframe.
        string source=Path.GetFullPath(sourceFrame),fullPrompt=prompt.Trim(),directory=Path.Combine(Path.GetFullPath(folder),"火山关键帧");Directory.CreateDirectory(directory);
        // Rejects using the frozen copy or a downloaded result from the work directory as a new
        // source.
        if(source.StartsWith(directory+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new IOException("请提供独立来源 JPG，不使用本目录内的缓存作为新的来源。");
        // A zero timeout makes a second concurrent call for the same directory fail at once
        // instead of queueing behind the first.
        var gate=Gates.GetOrAdd(directory,static _=>new SemaphoreSlim(1,1));if(!await gate.WaitAsync(0,token))throw new IOException("本关键帧仍在处理，请等待或暂停，不会重复提交。");
        try{
        // FileShare.None keeps other processes out of the directory. This lock file is the only
        // entry tolerated when no receipt exists yet.
        await using var lease=new FileStream(Path.Combine(directory,"图片执行.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
        // Holding the source with FileShare.Read blocks writers for the whole run, while hashing,
        // probing and copying can still read it.
        await using var sourceLease=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read);
        // The fingerprint covers revision, provider, endpoint, model, path, content hash,
        // dimensions, trimmed prompt and size, so a change to any of them makes an existing
        // receipt mismatch.
        VideoInfo sourceInfo=await ImageInfoAsync(source,false,token);string sourceHash=await ProjectTransport.HashAsync(source,token);string fingerprint=Hash(JsonSerializer.Serialize(new{Revision,Provider,Endpoint,Model=actualModel,FilePath=source,FileHash=sourceHash,sourceInfo.Width,sourceInfo.Height,Prompt=fullPrompt,Size},JsonStore.Options));
        string statePath=Path.Combine(directory,"图片任务.json");Receipt state;
        // An existing receipt must match on every field, or the run stops rather than starting a
        // second paid generation in the same directory. Without a receipt, a new one is written
        // only if the directory holds nothing but the lock file.
        if(File.Exists(statePath)){if(new FileInfo(statePath).Length>100_000)throw new IOException("图片任务记录过大，保留已付费任务，不会重新提交。");try{state=JsonSerializer.Deserialize<Receipt>(await File.ReadAllTextAsync(statePath,token),JsonStore.Options)??throw new IOException("图片任务记录为空，不会重新提交。");}catch(JsonException exception){throw new IOException("图片任务记录损坏，请恢复记录，不会重新提交。",exception);}if(state.Revision!=Revision||state.Provider!=Provider||state.Endpoint!=Endpoint||state.Model!=actualModel||state.QuoteBasisCny!=UnitPrice(actualModel)||state.Fingerprint!=fingerprint||state.SourcePath!=source||state.SourceHash!=sourceHash||state.Prompt!=fullPrompt||state.PromptHash!=Hash(fullPrompt)||state.FrozenFile!="原帧.jpg"||state.RequestFile!="图片请求.json")throw new IOException("同目录的来源、提示词或模型已经变化；原请求和结果保留，不自动开启另一笔生成。");}
        else{if(Directory.EnumerateFileSystemEntries(directory).Any(path=>Path.GetFileName(path)!="图片执行.lock"))throw new IOException("目录已有未知文件但缺少任务凭据，不会覆盖或重复付费。");state=new(){Model=actualModel,QuoteBasisCny=UnitPrice(actualModel),Fingerprint=fingerprint,SourcePath=source,SourceHash=sourceHash,Prompt=fullPrompt,PromptHash=Hash(fullPrompt)};await SaveAsync(statePath,state);}
        // Local accepts only bare file names, so receipt fields cannot point outside the
        // directory.
        string frozen=Local(directory,state.FrozenFile);
        // If the frozen copy is gone after any later step was recorded, the run stops. Otherwise
        // the source is copied to a temporary name, hash-checked and moved without overwrite, so
        // the frozen file only ever appears complete.
        if(!File.Exists(frozen)){if(state.RequestHash.Length>0||state.SubmissionPending||state.ReplyFile.Length>0||state.OutputFile.Length>0)throw new IOException("冻结来源帧丢失，原请求保留且不会重发。");string temporary=Path.Combine(directory,"冻结_"+Guid.NewGuid().ToString("N")+".jpg");await using(var input=new FileStream(source,FileMode.Open,FileAccess.Read,FileShare.Read))await using(var output=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))await input.CopyToAsync(output,token);await VerifyHashAsync(temporary,state.SourceHash,token);token.ThrowIfCancellationRequested();File.Move(temporary,frozen,false);}
        // The request body is rebuilt from the frozen bytes on every run and must hash to any
        // previously stored RequestHash.
        await VerifyHashAsync(frozen,state.SourceHash,token);byte[] bytes=await File.ReadAllBytesAsync(frozen,token);JsonElement payload=Payload(fullPrompt,Convert.ToBase64String(bytes),actualModel);string requestJson=JsonSerializer.Serialize(payload,JsonStore.Options),requestHash=Hash(requestJson),requestFile=Local(directory,state.RequestFile);
        if(state.RequestHash.Length>0&&state.RequestHash!=requestHash)throw new IOException("冻结请求与任务凭据不一致，不会提交。");
        // An existing request file must match byte for byte. A fresh one is written with
        // CreateNew, but only if no submission was started.
        if(File.Exists(requestFile))await VerifyHashAsync(requestFile,requestHash,token);else{if(state.SubmissionPending||state.ReplyFile.Length>0)throw new IOException("已提交任务的请求文件丢失，不会重新生成。");await using var input=new FileStream(requestFile,FileMode.CreateNew,FileAccess.Write,FileShare.None);await input.WriteAsync(Encoding.UTF8.GetBytes(requestJson),CancellationToken.None);}
        // RequestHash is persisted before any submission, so later runs can prove they send the
        // same body.
        state.RequestHash=requestHash;await SaveAsync(statePath,state);
        await VerifyHashAsync(source,state.SourceHash,token);
        // Fast path: once an output hash is recorded, the file, reply and image are re-verified
        // and returned without contacting the service.
        if(state.OutputHash.Length>0){if(state.OutputFile.Length==0)throw new IOException("结果凭据缺少图片文件名，不会重新生成。");string path=Local(directory,state.OutputFile);await VerifyHashAsync(path,state.OutputHash,token);await ValidateReplyAsync(directory,state,statePath,token);state.OutputInfo=await ImageInfoAsync(path,true,token);await VerifyHashAsync(source,state.SourceHash,token);state.State="技术校验完成，效果待审看";await SaveAsync(statePath,state);progress("已校验并复用同一张关键帧，没有再次提交。"+Boundary);return path;}
        // The service is only created when work remains; callers may inject their own.
        service??=new VolcAutoMixKeyframeImageService(keyProvider);
        // A reply saved by an earlier run is revalidated instead of submitting again.
        if(state.ReplyFile.Length>0&&File.Exists(Local(directory,state.ReplyFile)))await ValidateReplyAsync(directory,state,statePath,token);
        else{if(state.SubmissionPending||state.ReplyHash.Length>0||state.ReplyFile.Length>0)throw new IOException("上次图片提交的受理情况尚未确认或完整答复已丢失，请核对火山方舟记录；没有自动重发。");
            // Any trace of an earlier submission blocks resending. The source, frozen copy and
            // request file are rechecked right before sending.
            await service.PrepareAsync(token);await VerifyHashAsync(source,state.SourceHash,token);await VerifyHashAsync(frozen,state.SourceHash,token);await VerifyHashAsync(requestFile,requestHash,token);token.ThrowIfCancellationRequested();
            // The reply file name and SubmissionPending are saved before sending, so if the
            // process dies during the call, the next run sees a pending submission without a reply
            // and refuses to resend.
            state.ReplyFile="原始答复_"+Guid.NewGuid().ToString("N")+".json";state.SubmissionPending=true;state.State="提交待确认";state.Failure="";await SaveAsync(statePath,state);
            // Reserves one image at the model's unit price. If the budget is not confirmed,
            // nothing was sent, so the pending markers are cleared and a later run may submit.
            SpendingEntry? spending=null;try{string modelCost=actualModel==ProModel?"按火山方舟 Seedream 5.0 Pro 公开价估算：固定 1600×2848 共 4,556,800 像素，超过 261 万像素，输出 0.60 元/张；仅一张输入参考图，首张输入免费。2026-10-16 核对；不假定免费额度抵扣，实际费用以火山方舟账单为准。":"按火山方舟公开图片价 0.22 元/张估算，2026-10-16 核对；本次固定只请求一张，不假定免费额度已抵扣，实际费用以火山方舟账单为准。";spending=await Spending.ReserveAsync(new("火山单张场景关键帧编辑","volcengine:"+actualModel+":image",1m,UnitPrice(actualModel),modelCost),token);}catch(BudgetNotSubmittedException){state.SubmissionPending=false;state.ReplyFile="";state.State="预算未确认，尚未提交";await SaveAsync(statePath,state);throw;}
            // The raw reply is written before its hash and the receipt are updated, and spending
            // is marked only after the reply is on disk; these writes ignore cancellation.
            try{token.ThrowIfCancellationRequested();progress("向火山方舟提交一次单张关键帧图像编辑，未知受理情况不自动重发");var reply=await service.SubmitAsync(payload,token);var saved=new ReplyFile{Fingerprint=fingerprint,RequestHash=requestHash,StatusCode=reply.StatusCode,Raw=reply.Raw,HeaderRequestId=reply.HeaderRequestId};await JsonStore.SaveAsync(Local(directory,state.ReplyFile),saved,CancellationToken.None);state.ReplyHash=await ProjectTransport.HashAsync(Local(directory,state.ReplyFile),CancellationToken.None);state.HttpStatus=reply.StatusCode;state.HeaderRequestId=reply.HeaderRequestId;state.State="完整答复已保存";await SaveAsync(statePath,state);await Spending.MarkAsync(spending,"已收到答复，费用以火山方舟账单为准");}
            catch(Exception exception){state.Failure=exception is OperationCanceledException?"提交期间暂停，受理待确认，不会自动重发。":"请求或答复保存未完成，受理待确认，不会自动重发。";await SaveAsync(statePath,state);throw;}
            // Reads back the saved reply and extracts the download URL.
            await ValidateReplyAsync(directory,state,statePath,token);
        }
        // The output name is recorded before downloading. If a download is interrupted, OutputHash
        // stays empty, and a rerun revalidates the reply and downloads to a fresh name.
        token.ThrowIfCancellationRequested();await VerifyHashAsync(source,state.SourceHash,token);string download="生成原图_"+Guid.NewGuid().ToString("N")+".png";state.OutputFile=download;state.State="下载同一次图片请求结果";await SaveAsync(statePath,state);
        // OutputHash is stored before probing, so a failed probe leaves a result that a rerun
        // reverifies through the fast path instead of downloading again.
        string until=Local(directory,download);progress("下载已保存答复中的单张图片，没有重新生成");await service.DownloadAsync(state.DownloadUrl,until,token);state.OutputHash=await ProjectTransport.HashAsync(until,CancellationToken.None);state.State="原始图片已保存，待校验";await SaveAsync(statePath,state);
        state.OutputInfo=await ImageInfoAsync(until,true,token);await VerifyHashAsync(source,state.SourceHash,token);state.State="技术校验完成，效果待审看";state.Failure="";await SaveAsync(statePath,state);progress(Boundary);return until;
        }finally{gate.Release();}
    }

    /// <summary>
    /// Builds the payload for the lite Model.
    /// </summary>
    internal static JsonElement Payload(string prompt,string imageBase64)=>Payload(prompt,imageBase64,Model);

    /// <summary>
    /// Pro requests use snake_case keys and disable the watermark; the other models use a separate
    /// set of camelCase keys. Either way the image goes as a JPEG data URI, which matches the
    /// JPEG-only source check.
    /// </summary>
    internal static JsonElement Payload(string prompt,string imageBase64,string actualModel)
    {
        ValidateModel(actualModel);
        if(actualModel==ProModel)return JsonSerializer.SerializeToElement(new{model=actualModel,prompt,image=new[]{"data:image/jpeg;base64,"+imageBase64},size=Size,output_format="png",response_format="url",watermark=false},JsonStore.Options);
        return JsonSerializer.SerializeToElement(new{model=actualModel,prompt,image=new[]{"data:image/jpeg;base64,"+imageBase64},size=Size,sequentialImageGeneration="disabled",outputFormat="png",returnBase64=false,responseFormat="url",enableInputQuota=false},JsonStore.Options);
    }

    /// <summary>
    /// Pro costs 0.60; the lite ID and its alias both cost 0.22. The price is stored as
    /// QuoteBasisCny and compared on resume.
    /// </summary>
    private static decimal UnitPrice(string actualModel)=>actualModel==ProModel?0.60m:0.22m;

    private static void ValidateModel(string actualModel)
    {
        // Only these three exact IDs are accepted.
        if(actualModel!=Model&&actualModel!=AliasModel&&actualModel!=ProModel)throw new IOException("火山关键帧编辑仅允许明确指定已核实的 Seedream 5.0 Lite 或 Pro 模型 ID，不猜别名，也不自动切换模型或服务。");
    }

    /// <summary>
    /// Checks that the saved reply belongs to this receipt and extracts its single download URL.
    /// Any parse or contract failure is recorded in the receipt before it is rethrown as an
    /// IOException.
    /// </summary>
    private static async Task ValidateReplyAsync(string directory,Receipt state,string statePath,CancellationToken token)
    {
        if(state.ReplyFile.Length==0)throw new IOException("没有完整图片答复，不会重新提交。");
        string file=Local(directory,state.ReplyFile);
        if(!File.Exists(file)||new FileInfo(file).Length>4_000_000)throw new IOException("完整图片答复缺失或过大，不会重新提交。");
        // The hash is only checked when one was recorded. A run that stopped after writing the
        // reply but before hashing it gets the hash filled in below.
        if(state.ReplyHash.Length>0)await VerifyHashAsync(file,state.ReplyHash,token);
        ReplyFile saved;
        try{
            string text=await File.ReadAllTextAsync(file,token);
            saved=JsonSerializer.Deserialize<ReplyFile>(text,JsonStore.Options)??throw new IOException("图片答复记录为空。");
        }catch(JsonException exception){throw new IOException("完整图片答复记录损坏，停止且不重发。",exception);}
        // Binds the reply to this fingerprint and request hash, with size caps on the raw text and
        // header ID.
        if(saved.Provider!=Provider||saved.Fingerprint!=state.Fingerprint||saved.RequestHash!=state.RequestHash||saved.Raw.Length>2_000_000||saved.HeaderRequestId.Length>1000)throw new IOException("图片答复与火山服务及冻结请求不匹配，不会重新提交。");
        state.ReplyHash=await ProjectTransport.HashAsync(file,token);state.HttpStatus=saved.StatusCode;state.HeaderRequestId=saved.HeaderRequestId;
        try{
            using JsonDocument document=JsonDocument.Parse(saved.Raw);JsonElement root=document.RootElement;
            // The request ID from the header wins; otherwise request_id is read from the body.
            state.RequestId=saved.HeaderRequestId.Length>0?saved.HeaderRequestId:Text(root,"request_id");
            if(saved.StatusCode<200||saved.StatusCode>=300)throw new IOException($"火山方舟图片接口返回 HTTP {saved.StatusCode}，原始答复已保留；请核对固定模型、额度或素材，不会自动重发或切换模型。");
            if(root.ValueKind!=JsonValueKind.Object||(root.TryGetProperty("error",out var error)&&error.ValueKind is not(JsonValueKind.Null or JsonValueKind.Undefined)))throw new IOException("火山图片接口返回错误，完整原生答复保留，不会自动重发。");
            state.ReturnedModel=Text(root,"model");
            // Pro must come back as ProModel; the lite path accepts Model or AliasModel.
            if(state.Model==ProModel?state.ReturnedModel!=ProModel:state.ReturnedModel is not(Model or AliasModel))throw new IOException("火山返回的实际模型与当前明确选定的模型及已核实别名不一致，原答复保留，不接受其他模型冒充，也不自动重发。");
            // The data array must hold exactly one object with no error.
            if(!root.TryGetProperty("data",out var data)||data.ValueKind!=JsonValueKind.Array||data.GetArrayLength()!=1||data[0].ValueKind!=JsonValueKind.Object||(data[0].TryGetProperty("error",out var itemError)&&itemError.ValueKind is not(JsonValueKind.Null or JsonValueKind.Undefined)))throw new IOException("火山原生 data 数组没有且仅有一张成功图片，不接受其他服务封装格式，也不重新生成。");
            if(!data[0].TryGetProperty("url",out var url)||url.ValueKind!=JsonValueKind.String)throw new IOException("火山成功图片缺少原生 URL，原答复保留且不重发。");
            // Usage is optional, but when generated_images is present it must be exactly 1.
            if(root.TryGetProperty("usage",out var usage)&&usage.ValueKind==JsonValueKind.Object){state.Usage=usage.Clone();if(usage.TryGetProperty("generated_images",out var generated)){if(!generated.TryGetInt32(out int generatedCount)||generatedCount!=1)throw new IOException("火山用量没有且仅有一张成功图片，停止并保留原答复。");state.GeneratedImages=generatedCount;}}
            // A URL stored by an earlier validation must match this one. Success clears
            // SubmissionPending.
            string download=url.GetString()!;ValidateUrl(download);if(state.DownloadUrl.Length>0&&state.DownloadUrl!=download)throw new IOException("已保存的图片下载地址与原答复不一致。");state.DownloadUrl=download;state.SubmissionPending=false;state.State="单张图片答复已核对";state.Failure="";await SaveAsync(statePath,state);
        }catch(Exception exception)when(exception is JsonException or IOException or InvalidOperationException){state.Failure=exception is IOException?exception.Message:"图片答复 JSON 结构无效，已保存完整答复且不自动重发。";state.State="答复需核对，禁止自动重发";await SaveAsync(statePath,state);throw new IOException(state.Failure,exception);}
    }

    /// <summary>
    /// Returns "" when the element is not an object or the property is missing or not a string;
    /// strings longer than 500 characters throw instead of being cut off.
    /// </summary>
    private static string Text(JsonElement element,string name)=>element.ValueKind!=JsonValueKind.Object||!element.TryGetProperty(name,out var value)||value.ValueKind!=JsonValueKind.String?"":(value.GetString()??"")is var text&&text.Length<=500?text:throw new IOException("图片接口标识符超过合同容量，完整答复已保留，不会截断后假作有效标识。");
    internal static void ValidateUrl(string url){if(url.Length is<10or>8192||!Uri.TryCreate(url,UriKind.Absolute,out Uri? uri)||uri.Scheme!="https"||uri.IsLoopback||uri.UserInfo.Length>0||IPAddress.TryParse(uri.Host,out _))throw new IOException("图片下载地址不符合 HTTPS 文件合同，原答复保留且不重发。");}
    /// <summary>
    /// Rejects names with path parts, such as "../x" or "a/b", and invalid file-name characters.
    /// </summary>
    private static string Local(string directory,string file){if(string.IsNullOrWhiteSpace(file)||file!=Path.GetFileName(file)||file.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new IOException("图片凭据中的本地文件名无效。");return Path.Combine(directory,file);}
    /// <summary>
    /// Requires a 64-character hash, so an empty recorded hash never verifies.
    /// </summary>
    private static async Task VerifyHashAsync(string path,string hash,CancellationToken token){if(hash.Length!=64||!File.Exists(path)||await ProjectTransport.HashAsync(path,token)!=hash)throw new IOException("关键帧输入、请求或已付费结果缺失或变化，不会覆盖或重新生成。");}
    /// <summary>
    /// Checks that a file is a single still image: a JPG for sources and a PNG for generated
    /// results. Returns its probed info.
    /// </summary>
    private static async Task<VideoInfo> ImageInfoAsync(string path,bool generated,CancellationToken token)
    {
        if(!File.Exists(path)||new FileInfo(path).Length is<4or>30_000_000)throw new IOException("图片不存在、为空或超过 30 MB。");string extension=Path.GetExtension(path).ToLowerInvariant();
        if(!generated&&extension is not(".jpg"or".jpeg"))throw new IOException("此单张编辑接口只接收明确的来源 JPG，不会假报图片类型。");
        // Sniffs the file header: FF D8 FF for JPEG and the 8-byte PNG signature.
        await using(var input=File.OpenRead(path)){byte[] bytes=new byte[8];int read=await input.ReadAsync(bytes,token);bool jpeg=read>=3&&bytes[0]==0xff&&bytes[1]==0xd8&&bytes[2]==0xff,png=read==8&&bytes.AsSpan().SequenceEqual(new byte[]{137,80,78,71,13,10,26,10});
        if(generated?!png:!jpeg)throw new IOException("来源必须是 JPG，火山生成结果必须符合明确请求的 PNG 格式。");}
        // The pixel count is computed as long so that large dimensions cannot overflow int.
        Transcoder engine=new();VideoInfo info=await engine.ProbeAsync(path,token);long pixels=(long)info.Width*info.Height;
        // Width and height must each be at least 300, with at most 16,777,216 pixels and an aspect
        // ratio between 0.4 and 2.5.
        if(info.Kind!=MediaKind.Image||info.Codec is not("mjpeg"or"png")||info.Width<300||info.Height<300||pixels>16_777_216||info.AudioTracks!=0||(double)info.Width/info.Height is<0.4or>2.5)throw new IOException("图片的格式、像素范围或音轨不符合单张图像合同。");
        // 1600/2848 ≈ 0.5618, with a 0.01 tolerance. The requested size is 4,556,800 pixels, above
        // the 3,686,400 minimum.
        if(generated&&(pixels<3_686_400||Math.Abs((double)info.Width/info.Height-0.5617977528089888)>0.01))throw new IOException("生成图片没有达到约定的 2K 竖屏比例，原结果已保留，不能标记效果通过。");
        // ffprobe counts the decoded frames of the first video stream, and the output must be
        // exactly "1".
        if((await ProcessRunner.RunAsync(ProcessRunner.Locate("ffprobe"),new[]{"-v","error","-select_streams","v:0","-count_frames","-show_entries","stream=nb_read_frames","-of","default=noprint_wrappers=1:nokey=1",path},null,token)).Trim()is not "1")throw new IOException("图片包含多帧或不能确认单帧，不作为单张关键帧接受。");
        // Decodes the whole stream to a null sink with -xerror, so ffmpeg stops on decode errors.
        await ProcessRunner.RunAsync(engine.Ffmpeg,new[]{"-v","error","-nostdin","-xerror","-i",path,"-map","0:v:0","-f","null","-"},null,token);return info;
    }
    /// <summary>
    /// Persisted raw reply, tied to the fingerprint and request hash it answered.
    /// </summary>
    private sealed class ReplyFile{public string Provider{get;set;}="volcengine-ark";public string Fingerprint{get;set;}="";public string RequestHash{get;set;}="";public int StatusCode{get;set;}public string Raw{get;set;}="";public string HeaderRequestId{get;set;}="";public DateTimeOffset ReceivedAt{get;set;}=DateTimeOffset.UtcNow;}
    /// <summary>
    /// Resumable receipt for one keyframe directory. The file names, hashes and SubmissionPending
    /// fields decide which steps a rerun may repeat.
    /// </summary>
    private sealed class Receipt{public bool SubmissionPending{get;set;}public int Revision{get;set;}=VolcAutoMixKeyframeImage.Revision;public string Provider{get;set;}=VolcAutoMixKeyframeImage.Provider;public string Endpoint{get;set;}=VolcAutoMixKeyframeImage.Endpoint;public string Model{get;set;}=VolcAutoMixKeyframeImage.Model;public string Fingerprint{get;set;}="";public string SourcePath{get;set;}="";public string SourceHash{get;set;}="";public string Prompt{get;set;}="";public string PromptHash{get;set;}="";public string FrozenFile{get;set;}="原帧.jpg";public string RequestFile{get;set;}="图片请求.json";public string RequestHash{get;set;}="";public string ReplyFile{get;set;}="";public string ReplyHash{get;set;}="";public string RequestId{get;set;}="";public string HeaderRequestId{get;set;}="";public string TaskId{get;set;}="";public string ReturnedModel{get;set;}="";public string DownloadUrl{get;set;}="";public int? GeneratedImages{get;set;}public JsonElement? Usage{get;set;}public int? HttpStatus{get;set;}public string OutputFile{get;set;}="";public string OutputHash{get;set;}="";public VideoInfo? OutputInfo{get;set;}public string State{get;set;}="未提交";public bool ContentQualityAccepted{get;set;}public string Failure{get;set;}="";public string QualityBoundary{get;set;}="单张一般图像编辑，仅技术校验完成；人物身份、年龄、衣着、人数、动作和场景改变均待人工审看，不代表动态视频效果或平台检测结果。未声明真人授权或 AIGC 来源归属。";public decimal QuoteBasisCny{get;set;}=0.22m;public string QuotaNotice{get;set;}="公开价仅作预算，不假定免费额度已抵扣；实际是否消耗免费张数或余额，以火山控制台用量和账单为准。";public bool? FreeQuotaApplied{get;set;}public DateTimeOffset UpdatedAt{get;set;}=DateTimeOffset.UtcNow;}
}
