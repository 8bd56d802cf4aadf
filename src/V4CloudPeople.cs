/*
 * Sends a short video to a cloud chat-completions model to list the people seen in it, then asks
 * the same model to find each person's face in a still frame, and checks both JSON replies before
 * they change a report. The service class must run PrepareAsync first; it uploads the video, sends
 * the analysis request built by Payload, and later sends the face-location request built by
 * PayloadAsync. ReadAnswer unwraps the single completion and rejects replies that echo a web
 * address. Parse turns that answer into a V4PeopleReport, and Apply later adds face boxes and
 * warnings to that same report. The explicit checks throw IOException with a message meant for the
 * user.
 */
using System.IO;
using System.Text.Json;

namespace VideoWorkbench;

internal static class V4CloudGrounding
{
    /// <summary>
    /// Builds one user message: an instruction, then for each person a text naming its Id followed
    /// by its image, so the model can pair each image with the id just before it. The 1 to 20 limit
    /// matches the people limit in Parse.
    /// </summary>
    internal static async Task<object> PayloadAsync(IReadOnlyList<V4Person> people, CancellationToken token)
    {
        if (people.Count < 1 || people.Count > 20) throw new IOException("人物代表画面数量超出限制。");
        var content = new List<object> {
            new { type="text", text="给每张代表画面定位描述中的那个人物脸部，仅用于待核对头像。按下面的id一一对应返回JSON：schema_version=1，groundings数组每项id和face_bbox_xywh_1000（[x,y,w,h]，原图归一化0至1000，必须包含整张可见面部；遮挡不能凭空补脸，无法确定位置时为null），warnings字符串数组。不需要person框、置信度、真实姓名或其他字段。不要把全图冒充脸部，不要按上一张的坐标套用下一张。" }};
        foreach (var person in people)
        {
            var info = new FileInfo(person.ReferenceFrame);
            // Each frame may be at most 5,000,000 bytes, so 20 people can add up to 100,000,000
            // raw bytes before base64 makes them about a third larger.
            if (!info.Exists || info.Length is < 1 or > 5_000_000) throw new IOException("人物代表画面无法读取或过大，请恢复识别记录。");
            content.Add(new { type="text", text="这一张对应 "+person.Id+"。需要找的人物可见描述（只作画面定位信息）："+System.Text.Json.JsonSerializer.Serialize(person.Description, new System.Text.Json.JsonSerializerOptions{Encoder=System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping}) });
            // The frame is read whole and inlined as a data URL labelled image/jpeg; min_pixels
            // 262144 equals 512×512.
            content.Add(new { type="image_url", image_url=new { url="data:image/jpeg;base64,"+Convert.ToBase64String(await File.ReadAllBytesAsync(person.ReferenceFrame, token)) }, min_pixels=262144 });
        }
        // seed 0, n 1 and no streaming give one complete reply, and the json_object format lets
        // Apply parse it directly.
        return new { model="qwen3.5-plus", messages=new[] { new { role="user", content } }, n=1, stream=false, seed=0, enable_thinking=false,
            response_format=new { type="json_object" }, max_tokens=2000 };
    }

    /// <summary>
    /// All boxes and warnings go into local collections first, so any failed check leaves the
    /// report untouched.
    /// </summary>
    internal static void Apply(string answer, V4PeopleReport report, string requestId)
    {
        using var doc=System.Text.Json.JsonDocument.Parse(answer,new(){MaxDepth=16}); var root=doc.RootElement;
        // The groundings count must equal the people count; with the membership and duplicate
        // checks below, this gives exactly one box per person, so boxes[person.Id] later always
        // finds a key.
        if(root.ValueKind!=System.Text.Json.JsonValueKind.Object||root.GetProperty("schema_version").GetInt32()!=1
            ||!root.TryGetProperty("groundings",out var grounds)||grounds.ValueKind!=System.Text.Json.JsonValueKind.Array
            ||grounds.GetArrayLength()!=report.People.Count)
            throw new IOException("人物头像定位数量或格式不完整；已保留视频分析，不会重新分析原视频。");
        var boxes=new Dictionary<string,double[]>(StringComparer.Ordinal);
        foreach(var item in grounds.EnumerateArray())
        {
            var id=item.GetProperty("id").GetString()??"";
            if(!report.People.Any(person=>person.Id==id)||boxes.ContainsKey(id)) throw new IOException("人物头像定位编号不一致。");
            var portrait=item.GetProperty("face_bbox_xywh_1000");
            // An empty array marks a face that could not be located; later code checks Length == 0
            // to detect it.
            if(portrait.ValueKind==System.Text.Json.JsonValueKind.Null)boxes.Add(id,Array.Empty<double>());
            else
            {
                if(portrait.ValueKind!=System.Text.Json.JsonValueKind.Array||portrait.GetArrayLength()!=4)throw new IOException("人物头像框格式无效。");
                // Converts the 0 to 1000 scale to fractions, e.g. [250,100,300,400] becomes
                // [0.25,0.1,0.3,0.4], so the right edge is at 0.55 and the bottom at 0.5.
                var box=portrait.EnumerateArray().Select(number=>number.GetDouble()/1000).ToArray();
                // The 0.000001 slack lets edges that sum to just over 1000 through after division,
                // but the whole-frame box [0,0,1000,1000] is rejected because it does not locate a
                // face.
                if(box.Any(number=>!double.IsFinite(number))||box[0]<0||box[1]<0||box[2]<=0||box[3]<=0
                   ||box[0]+box[2]>1.000001||box[1]+box[3]>1.000001||box.SequenceEqual(new[]{0.0,0,1,1}))
                    throw new IOException("云端未给出有效的头像框，已保留定位记录供核对，不会自动重新付费。");
                boxes.Add(id,box);
            }
        }
        var warnings=new List<string>();
        if(root.TryGetProperty("warnings",out var items)){
            // Warnings are optional; when present they must be an array of at most 40 strings.
            if(items.ValueKind!=System.Text.Json.JsonValueKind.Array||items.GetArrayLength()>40)throw new IOException("头像定位提示数量无效。");
            foreach(var item in items.EnumerateArray())
            {
                if(item.ValueKind!=System.Text.Json.JsonValueKind.String)throw new IOException("头像定位提示格式无效。");
                var value=item.GetString()??"";
                // Each warning must be 1000 characters or fewer and contain no "://" and no
                // control characters.
                if (value.Length>1000||value.Contains("://",StringComparison.Ordinal)||value.Any(char.IsControl)) throw new IOException("头像定位提示超出限制。");
                warnings.Add(value);
            }
        }
        foreach(var person in report.People)
        {
            person.PortraitBox=boxes[person.Id];
            // A person with no box keeps the empty array and gets a warning by name, so the card
            // falls back to the full frame.
            if(person.PortraitBox.Length==0)warnings.Add(person.Name+"的脸部未可靠定位，卡片显示完整代表画面，请播放片段核对。");
        }
        // The report changes only here, after every check has passed.
        report.LocationRequestId=requestId; report.Warnings.AddRange(warnings);
    }
}

/// <summary>
/// PrepareAsync stores the client that AnalyzeAsync and LocateAsync need; those calls throw
/// InvalidOperationException until it has run.
/// </summary>
internal sealed class TornerexV4PeopleService : IV4CloudPeopleService
{
    TornerexClient? client;
    public async Task PrepareAsync(CancellationToken token)
    {
        AiAccountSetup.Ensure(AiService.Tornerex, token);
        client = new TornerexClient(AiAccountSetup.Key(AiService.Tornerex), null, null);
        // A saved login is restored only when no user is already signed in; if the restore fails,
        // preparation stops.
        if (AccountClient.User==null && !await AccountClient.RestoreAsync(token)) throw new IOException("请先登录软件，再进行云端人物识别。");
    }
    /// <summary>
    /// The returned Url goes to AnalyzeAsync and the Id goes to RemoveAsync.
    /// </summary>
    public Task<(string Id,string Url)> UploadAsync(string path, CancellationToken token)=>AccountClient.RelayVideoAsync(path, token);
    /// <summary>
    /// The analysis quote has a quantity of 1, while LocateAsync quotes people.Count, one for each
    /// frame sent.
    /// </summary>
    public Task<System.Text.Json.JsonElement> AnalyzeAsync(string url,double duration,CancellationToken token)=>
        (client??throw new InvalidOperationException("人物服务未准备。")).RequestAsync("chat/completions",V4CloudPeople.Payload(url,duration),token,false,
            new SpendingQuote("云端人物分析","tornerex:qwen3.5-plus:analysis",1,null,"典名按视频视觉输入和输出 Token 计费；仅作人物候选分析，费用以典名账单为准。"));
    public async Task<System.Text.Json.JsonElement> LocateAsync(IReadOnlyList<V4Person> people,CancellationToken token)
    {
        var ai=client??throw new InvalidOperationException("人物服务未准备。"); var payload=await V4CloudGrounding.PayloadAsync(people,token);
        return await ai.RequestAsync("chat/completions",payload,token,false,
            new SpendingQuote("人物头像定位","tornerex:qwen3.5-plus:portrait",people.Count,null,"视频分组完成后，按代表画面定位头像；不是连续跟踪或换人生成，实际费用以典名账单为准。"));
    }
    /// <summary>
    /// Cleanup is best effort: an empty id means nothing was uploaded, and it uses its own 8-second
    /// timeout rather than a caller token.
    /// </summary>
    public async Task RemoveAsync(string id)
    {
        if(id.Length==0)return;
        try
        {
            // IO, HTTP and cancellation failures are only logged by exception type, so cleanup
            // cannot hide the caller's result; other exceptions still propagate.
            using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(8));
            await AccountClient.RemoveRelayAsync(id,timeout.Token);
        }
        catch(Exception exception) when(exception is IOException or HttpRequestException or OperationCanceledException)
        {System.Diagnostics.Trace.TraceWarning("人物临时视频清理待到期执行：{0}",exception.GetType().Name);}
    }
}

/// <summary>
/// Defaults take the current Revision and Model constants, and separate answer, request-id and
/// pending fields exist for the analysis request and the location request.
/// </summary>
internal sealed class V4CloudPeopleState{public int Revision{get;set;}=V4CloudPeople.Revision;public string Model{get;set;}=V4CloudPeople.Model;
 public string SourceHash{get;set;}="";public string UploadId{get;set;}="";public string Answer{get;set;}="";public string RequestId{get;set;}="";
 public string Rejected{get;set;}="";public string LocationAnswer{get;set;}="";public string LocationRequestId{get;set;}="";
 public bool SubmissionPending{get;set;} public bool LocationPending{get;set;}}

internal static partial class V4CloudPeople
{
    internal const int Revision=1;
    internal const string Model="qwen3.5-plus";

    internal static object Payload(string url,double duration)
    {
        // Accepts only absolute https URLs that are not loopback, and durations from 2 to 120.2
        // seconds.
        if(!Uri.TryCreate(url,UriKind.Absolute,out var remote)||remote.Scheme!="https"||remote.IsLoopback||!double.IsFinite(duration)||duration<2||duration>120.2)throw new IOException("云端人物分析的视频地址或时长无效。");
        // Invariant culture keeps a dot as the decimal separator in the prompt, e.g. 45.5 gives
        // "45.5" and 30 gives "30".
        string limit=duration.ToString("0.######",System.Globalization.CultureInfo.InvariantCulture);
        return new { model=Model, messages=new object[] { new { role="system", content="你是视频人物候选整理助手。只分析可见画面，不推断真实姓名或身份，不识别声音。输出有效 JSON，不输出 Markdown。结果供用户核对，不是精确跟踪。无法确定是否同一人时分开列出并说明疑点。不要仅凭服装相同合并人物。" },
            new { role="user", content=new object[] {
                new { type="video_url", video_url=new { url }, fps=1, min_pixels=262_144, total_pixels=16_777_216 },
                new { type="text", text="视频总时长 "+limit+" 秒。整理主要可见人物及镜头。返回 JSON 对象：schema_version=1，people数组，shots数组，warnings字符串数组。people最多20项，每项含id（p1起编号）、label（人物1等）、appearance（可见服装外貌）、representative_second（最清楚出现时间）、bbox_xywh_1000（代表时间原视频坐标[x,y,w,h]，0至1000，不含播放器黑边，定位不可靠则null）、sightings数组（每项start_second、end_second、view，view仅front/side/back/occluded/unknown）、uncertainty。shots每项含start_second、end_second、people_ids。时间在0到"+limit+"之间，start必须小于end。每人最多30段。只列确实出现的片段，不将首次到末次时间整段当作出场。不要输出URL，不推断声音，不声称覆盖每一帧。" } } } },
            stream=false, n=1, seed=0, enable_thinking=false, response_format=new { type="json_object" }, max_tokens=4096 };
    }

    /// <summary>
    /// Requires exactly one choice that ended with finish_reason "stop", so a reply cut short is
    /// rejected rather than partly used.
    /// </summary>
    internal static (string Answer,string RequestId) ReadAnswer(System.Text.Json.JsonElement root)
    {
        if(!root.TryGetProperty("choices",out var choices)||choices.ValueKind!=System.Text.Json.JsonValueKind.Array||choices.GetArrayLength()!=1)throw new IOException("云端没有返回唯一人物分析，未覆盖已有结果。");
        var first=choices[0]; if(!first.TryGetProperty("finish_reason",out var finish)||finish.GetString()!="stop")throw new IOException("人物分析尚未完整返回，已保留记录，不会自动重复付费。");
        string answer=first.GetProperty("message").GetProperty("content").GetString()??"";
        if(String.IsNullOrWhiteSpace(answer)||answer.Length>100000)throw new IOException("云端人物分析为空或超出限制。");
        // Parsing here confirms the answer is valid JSON no deeper than 24 levels before it is
        // scanned for addresses.
        using var document=System.Text.Json.JsonDocument.Parse(answer,new(){MaxDepth=24});
        if(ContainsAddress(document.RootElement))throw new IOException("人物分析回显了临时地址，未将该地址写入任务；本次不会自动重复提交。");
        // A missing, over-long or control-character request id becomes empty instead of failing
        // the answer.
        string requestId=root.TryGetProperty("id",out var idElement)&&idElement.ValueKind==System.Text.Json.JsonValueKind.String?idElement.GetString()??"":"";
        if(requestId.Length>256||requestId.Any(char.IsControl))requestId="";
        return (answer,requestId);
    }
    /// <summary>
    /// Walks strings, array items, property names and property values recursively, so an address
    /// anywhere in the reply is found.
    /// </summary>
    static bool ContainsAddress(System.Text.Json.JsonElement value)=>value.ValueKind switch{
        System.Text.Json.JsonValueKind.String=>HasWebScheme(value.GetString()??""),
        System.Text.Json.JsonValueKind.Array=>value.EnumerateArray().Any(ContainsAddress),
        System.Text.Json.JsonValueKind.Object=>value.EnumerateObject().Any(property=>HasWebScheme(property.Name)||ContainsAddress(property.Value)),
        _=>false};

    internal static V4PeopleReport Parse(string answer,string hash,VideoInfo info,string folder,string requestId)
    {
        if(answer.Length>100_000)throw new IOException("人物分析超出大小限制。");
        using var doc=System.Text.Json.JsonDocument.Parse(answer,new(){MaxDepth=24});var root=doc.RootElement;
        if(root.ValueKind!=System.Text.Json.JsonValueKind.Object||!root.TryGetProperty("schema_version",out var version)||version.GetInt32()!=Revision)throw new IOException("人物分析格式未通过核对，已保留服务结果。");
        var people=Array(root,"people",20);var messages=Array(root,"warnings",40);
        // SamplesAnalyzed matches the one-frame-per-second request, e.g. a 45.2 second video gives
        // Ceiling = 46, and a zero duration still gives 1.
        var result=new V4PeopleReport{Version=2,Provider="CloudVision",Model=Model,Revision=Revision,RequestId=requestId,SourceHash=hash,Duration=info.Duration,Width=info.Width,Height=info.Height,Interval=1,SamplesAnalyzed=Math.Max(1,(int)Math.Ceiling(info.Duration))};
        foreach(var message in messages.EnumerateArray())result.Warnings.Add(Text(message,1000));
        result.Warnings.Add("云端抽样结果仅为候选；侧脸、背影和遮挡可能遗漏或分组不准。请核对每个出场片段，再确认处理范围。");
        foreach(var item in people.EnumerateArray())
        {
            // Allows p1 to p999; "p0", "p01" and "p1000" are rejected.
            var identifier=Text(item.GetProperty("id"),40); if(!System.Text.RegularExpressions.Regex.IsMatch(identifier,"^p[1-9][0-9]{0,2}$"))throw new IOException("人物候选编号无效。");
            double at=Number(item,"representative_second",info.Duration);
            var uncertainty=item.GetProperty("uncertainty");
            var person=new V4Person{Id=identifier,Name=Text(item.GetProperty("label"),80),Description=Text(item.GetProperty("appearance"),1200),
                Uncertainty=uncertainty.ValueKind==System.Text.Json.JsonValueKind.Null?"":Text(uncertainty,500)};
            var sightings=Array(item,"sightings",240);
            if(sightings.GetArrayLength()==0)throw new IOException("人物候选缺少可核对的出场片段。");
            foreach(var sight in sightings.EnumerateArray())
            {
                double start=Number(sight,"start_second",info.Duration),end=Number(sight,"end_second",info.Duration);
                string view=Text(sight.GetProperty("view"),20);
                // Each sighting must have start strictly before end and one of the five listed
                // views.
                if(start>=end||view is not ("front"or"side"or"back"or"occluded"or"unknown"))throw new IOException("人物片段时段或视角无效。");
                person.Ranges.Add(new V4PersonRange{Start=start,End=end,View=view,Confirmed=false});
            }
            person.FirstAt=person.Ranges.Min(range=>range.Start);person.LastAt=person.Ranges.Max(range=>range.End);
            // The representative second must fall inside at least one sighting, with both ends
            // included.
            if(!person.Ranges.Any(range=>at>=range.Start&&at<=range.End))throw new IOException("人物代表画面不在其出场片段内，请人工核对服务结果。");
            var box=item.GetProperty("bbox_xywh_1000");
            // A null box falls back to the whole frame, and Trim removes the leading space when
            // Uncertainty was empty.
            var normalized=new[]{0.0,0,1,1};
            if(box.ValueKind!=System.Text.Json.JsonValueKind.Null)
            {
                if(box.ValueKind!=System.Text.Json.JsonValueKind.Array||box.GetArrayLength()!=4)throw new IOException("人物候选的画面坐标格式无效。");
                normalized=box.EnumerateArray().Select(number=>number.GetDouble()/1000).ToArray();
                // Unlike Apply, this check has no slack, so the edges must stay within 1 exactly.
                if(normalized.Any(value=>!double.IsFinite(value))||normalized[0]<0||normalized[1]<0||normalized[2]<=0||normalized[3]<=0||normalized[0]+normalized[2]>1||normalized[1]+normalized[3]>1)throw new IOException("人物候选的画面坐标超出原片范围。");
            }
            else person.Uncertainty=(person.Uncertainty+" 未可靠定位，头像显示完整代表画面。").Trim();
            // The paths come from the id, e.g. p3 gives p3-frame.jpg and p3-portrait.jpg;
            // PayloadAsync reads ReferenceFrame and throws if that file is missing.
            person.SampleCount=person.Ranges.Count;person.ReferenceFrame=Path.Combine(folder,identifier+"-frame.jpg");
            person.Thumbnail=Path.Combine(folder,identifier+"-portrait.jpg");
            person.Appearances.Add(new V4PersonAppearance{At=at,Box=normalized,Frame=person.ReferenceFrame});
            result.People.Add(person);
        }
        if(result.People.Select(person=>person.Id).Distinct(StringComparer.Ordinal).Count()!=result.People.Count)throw new IOException("云端人物编号重复。");
        // Shots are optional and are only checked here: their times must be valid and they must
        // name known people, but they are not stored in the result.
        if(root.TryGetProperty("shots",out var shots))
        {
            if(shots.ValueKind!=System.Text.Json.JsonValueKind.Array||shots.GetArrayLength()>240)throw new IOException("镜头列表超出限制。");
            foreach(var item in shots.EnumerateArray())
            {
                if(Number(item,"start_second",info.Duration)>=Number(item,"end_second",info.Duration))throw new IOException("镜头时间无效。");
                foreach(var id in Array(item,"people_ids",20).EnumerateArray())if(!result.People.Any(person=>person.Id==Text(id,40)))throw new IOException("镜头引用了不存在的人物。");
            }
        }
        result.ValidateForStorage(folder,hash);
        return result;
    }

    /// <summary>
    /// Throws when the property is missing, is not an array, or has more items than maximum.
    /// </summary>
    static JsonElement Array(JsonElement value,string name,int maximum){
        var array=value.GetProperty(name); if(array.ValueKind!=System.Text.Json.JsonValueKind.Array||array.GetArrayLength()>maximum)throw new IOException("人物分析的 "+name+" 数量或格式无效。");return array;}
    static string Text(JsonElement value,int maximum){
        if(value.ValueKind!=System.Text.Json.JsonValueKind.String)throw new IOException("人物分析文字格式无效。"); string text=value.GetString()??"";
        // Tab, newline and carriage return are the only control characters allowed, and "://" is
        // rejected here too.
        if(text.Length>maximum||text.Any(character=>char.IsControl(character)&&character is not('\t'or'\n'or'\r'))||text.Contains("://",StringComparison.Ordinal))throw new IOException("人物分析文字超出限制。"); return text;}
    /// <summary>
    /// Both 0 and the full duration are accepted as valid times.
    /// </summary>
    static double Number(JsonElement value,string name,double duration){double number=value.GetProperty(name).GetDouble();if(!double.IsFinite(number)||number<0||number>duration)throw new IOException("人物分析时间超出原视频范围。");return number;}
    /// <summary>
    /// Matches "http:" or "https:" anywhere in the text, in any letter case; the NonBacktracking
    /// option keeps matching time linear in the text length.
    /// </summary>
    internal static bool HasWebScheme(string text) => System.Text.RegularExpressions.Regex.IsMatch(text,"https?:",System.Text.RegularExpressions.RegexOptions.IgnoreCase|System.Text.RegularExpressions.RegexOptions.NonBacktracking);
}
