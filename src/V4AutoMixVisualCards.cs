/*
 * Turns a finished narration script and the source video's rebuilt audio mix into a new video of
 * drawn story pages, one page per narration sentence group, each paired with the best-matching
 * quoted dialogue sentence. RenderAsync drives the work: BuildInputsAsync validates the session
 * and source video, splits the script into at most eight timed pages and fingerprints everything.
 * Pages are then drawn to PNG on an STA thread, encoded to per-page H.264 clips, concatenated and
 * muxed with the source's audio track. A JSON receipt in a per-fingerprint folder records every
 * finished step with file hashes, so a rerun resumes or reuses work and refuses to overwrite files
 * it cannot vouch for. Session and source hashes are rechecked between steps so changed input
 * never gets marked complete.
 */
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace VideoWorkbench;

internal static class V4AutoMixVisualCards
{
    /// <summary>
    /// Part of the fingerprint and checked against stored receipts, so changing it yields a new
    /// output folder and rejects receipts written under another value.
    /// </summary>
    private const int RendererVersion = 1;
    /// <summary>
    /// Per-page receipt entry. ImagePath and VideoPath are the final names. The Pending paths hold
    /// temporary file names while the files are recorded but not yet moved, and are blanked once
    /// the move is done. Text holds the measured placement of every text block drawn on the page.
    /// </summary>
    private sealed class PageResult
    {
        public int Number { get; set; }
        public string ImagePath { get; set; } = "";
        public string ImageHash { get; set; } = "";
        public string VideoPath { get; set; } = "";
        public string VideoHash { get; set; } = "";
        public string PendingImagePath { get; set; } = "";
        public string PendingVideoPath { get; set; } = "";
        public int Frames { get; set; }
        public List<TextPlacement> Text { get; set; } = [];
    }
    /// <summary>
    /// Persisted JSON state of one render folder, read back on the next run to resume page work or
    /// reuse a finished video. State starts unset, becomes the drawing state while pages are added,
    /// then the awaiting-publish state with PendingPath set, then the completed state once the
    /// output file sits at OutputPath.
    /// </summary>
    private sealed class Receipt
    {
        public int RendererVersion { get; set; }
        public string Fingerprint { get; set; }
        public string Strategy { get; set; }
        public string SourceVideo { get; set; }
        public string SourceHash { get; set; }
        public string Script { get; set; }
        public string Rate { get; set; }
        public int Frames { get; set; }
        public int OriginalVideoFrameInputs { get; set; }
        public int LocalAiInferences { get; set; }
        public int CloudRequests { get; set; }
        public string AudioMethod { get; set; }
        public string SourceAudioHash { get; set; }
        public string OutputAudioHash { get; set; }
        public string State { get; set; }
        public List<Page> Plan { get; set; }
        public List<PageResult> Pages { get; set; }
        public string OutputPath { get; set; }
        public string OutputHash { get; set; }
        public string PendingPath { get; set; }
        public VideoInfo OutputInfo { get; set; }
        public List<string> Warnings { get; set; }
    }
    /// <summary>
    /// Record equality lets Quotes drop duplicates that match in every field.
    /// </summary>
    private sealed record Quote(Guid SourceId, string SourceHash, int SourceNumber, double Start, double End, string Text);
    private sealed record Page(int Number, string Text, Quote Evidence, int Frames);
    /// <summary>
    /// Everything one render depends on, built once by BuildInputsAsync and compared against the
    /// session and source file again by VerifyInputAsync.
    /// </summary>
    private sealed record Inputs(string Fingerprint, string Script, string Strategy, string SourceHash, VideoInfo Source, string Rate, int TotalFrames, Page[] Pages, string SessionBasisHash);
    private sealed class TextPlacement
    {
        public string Role { get; set; } = "";
        public string Text { get; set; } = "";
        public double FontSize { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double AvailableWidth { get; set; }
        public double AvailableHeight { get; set; }
    }
    /// <summary>
    /// One single-slot semaphore per output folder, keyed case-insensitively, so two renders of the
    /// same folder in this process cannot overlap.
    /// </summary>
    private static readonly ConcurrentDictionary<string, SemaphoreSlim> Gates = new(StringComparer.OrdinalIgnoreCase);
    private static readonly CultureInfo Chinese = CultureInfo.GetCultureInfo("zh-CN");
    /// <summary>
    /// The font family string is a fallback list; WPF uses the first family that is installed.
    /// </summary>
    private static readonly Typeface Regular = new(new FontFamily("Microsoft YaHei UI, Microsoft YaHei, SimHei"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface Bold = new(new FontFamily("Microsoft YaHei UI, Microsoft YaHei, SimHei"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
    /// <summary>
    /// Formats numbers for ffmpeg arguments with invariant culture and up to eight decimals, e.g.
    /// 0.16 gives "0.16" and 2 gives "2", so no locale comma reaches the filter string.
    /// </summary>
    private static string N(double value) => value.ToString("0.########",CultureInfo.InvariantCulture);
    /// <summary>
    /// Parses an ffprobe rate such as "30000/1001" into 29.97…, or "25" into 25. Any unparsable
    /// value, extra slash or non-positive denominator ("0/0") yields 0, which callers treat as
    /// invalid.
    /// </summary>
    private static double Rate(string text)
    {
        var parts=text.Split('/');
        if(!double.TryParse(parts[0],NumberStyles.Float,CultureInfo.InvariantCulture,out var n)) return 0;
        if(parts.Length==1) return n;
        return parts.Length==2&&double.TryParse(parts[1],NumberStyles.Float,CultureInfo.InvariantCulture,out var d)&&d>0?n/d:0;
    }
    /// <summary>
    /// Uppercase hex SHA-256 of the UTF-8 text, used to compare serialized snapshots.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Serializes the session id, the rebuilt script, its mix hash and fingerprint, and every
    /// source's dialogue cues into one JSON string; hashing it detects any edit to narration or
    /// transcripts between steps. Throws unless the audio rebuild exists, is in the completed state
    /// and has both a script and a mix hash.
    /// </summary>
    private static string Basis(V4ShortDramaSession session)
    {
        var script=session.AudioRebuild??throw new IOException("请先完成新解说和新混音，再生成重绘画面。");
        if(script.State!="已完成"||string.IsNullOrWhiteSpace(script.Script)||string.IsNullOrWhiteSpace(script.MixedHash)) throw new IOException("新解说和新混音尚未完整完成，不能生成故事画面。");
        return JsonSerializer.Serialize(new {sessionId=session.Id,script.Script,script.MixedHash,script.Fingerprint,sources=session.Sources.Select(source=>new {id=source.Id,number=source.Number,hash=source.Hash,dialogue=V4ShortDramaCloud.Dialogue(source).Select(cue=>new {cue.Start,cue.End,cue.Text})})},JsonStore.Options);
    }
    /// <summary>
    /// Splits text after sentence-ending marks, keeping the mark and any directly following marks
    /// or closing quotes with the sentence: "Go now?!\" she said" gives "Go now?!\"" and "she
    /// said". Empty pieces are dropped and unterminated trailing text becomes a last sentence.
    /// </summary>
    private static string[] Sentences(string value)
    {
        var result=new List<string>();
        int start=0;
        for(int i=0;i<value.Length;i++)
        {
            if("。！？!?".Contains(value[i],StringComparison.Ordinal))
            {
                while(i+1<value.Length&&"。！？!?\"”’」』".Contains(value[i+1],StringComparison.Ordinal)) i++;
                var text=value[start..(i+1)].Trim();
                if(text.Length>0) result.Add(text);
                start=i+1;
            }
        }
        var tail=value[start..].Trim();
        if(tail.Length>0) result.Add(tail);
        return [.. result];
    }
    /// <summary>
    /// Returns one string per page: up to eight sentences pass through unchanged, while longer
    /// scripts are packed greedily into exactly eight pages of roughly equal character count.
    /// </summary>
    private static string[] GroupSentences(string script)
    {
        var sentences=Sentences(script);
        if(sentences.Length<3) throw new IOException("故事画面需要至少三句完整解说；当前解说不足三句，不能编造补页。");
        if(script.Length>10000) throw new IOException("解说超过一万字，无法在八页内保持可读，请先缩短解说。");
        if(sentences.Length<=8) return sentences;
        var result=new List<string>();
        int index=0;
        int remaining=sentences.Sum(sentence=>sentence.Length);
        // Each pass targets the remaining characters divided by the remaining pages. For ten
        // 10-character sentences: page 1 targets 100/8=12.5 and takes two sentences (20), page 2
        // targets 80/7≈11.4 and takes two, then each target is 10 and every later page takes one,
        // giving 2,2,1,1,1,1,1,1.
        while(index<sentences.Length)
        {
            int pageCount=8-result.Count;
            double target=(double)remaining/pageCount;
            var builder=new StringBuilder();
            do
            {
                builder.Append(sentences[index]);
                remaining-=sentences[index].Length;
                index++;
            }while(index<sentences.Length&&sentences.Length-index>pageCount-1&&builder.Length<target);
            result.Add(builder.ToString());
        }
        return [.. result];
    }
    /// <summary>
    /// Character bigrams of the text after NFKC normalization and removal of everything but letters
    /// and digits. "a b,c" becomes "abc" and yields {"ab","bc"}, while a single remaining character
    /// yields an empty set.
    /// </summary>
    private static HashSet<string> Terms(string value)
    {
        var clean=Regex.Replace(value.Normalize(NormalizationForm.FormKC),@"[^\p{L}\p{N}]","");
        return Enumerable.Range(0,Math.Max(0,clean.Length-1)).Select(index=>clean.Substring(index,2)).ToHashSet(StringComparer.Ordinal);
    }
    /// <summary>
    /// Every sentence of 6 to 200 characters from every source's dialogue cues becomes a candidate
    /// quote carrying its source and the cue's time span.
    /// </summary>
    private static Quote[] Quotes(V4ShortDramaSession session)=>session.Sources.SelectMany(source=>V4ShortDramaCloud.Dialogue(source).SelectMany(cue=>Sentences(cue.Text).Where(text=>text.Length is>=6 and<=200).Select(text=>new Quote(source.Id,source.Hash,source.Number,cue.Start,cue.End,text)))).Distinct().ToArray();
    private static Quote SelectQuote(string text,Quote[] quotes)
    {
        var terms=Terms(text);
        // Score is shared bigrams divided by the geometric mean of both set sizes: 5 shared with
        // sets of 10 and 40 gives 5/20 = 0.25. Ties go to more shared bigrams, then to the shorter
        // quote.
        var match=quotes.Select(quote=>{var set=Terms(quote.Text);int count=terms.Count(set.Contains);return (quote,score:count/Math.Sqrt(Math.Max(1,terms.Count*set.Count)),count);}).OrderByDescending(item=>item.score).ThenByDescending(item=>item.count).ThenBy(item=>item.quote.Text.Length).FirstOrDefault();
        // An empty quote array leaves the default tuple with a null quote. A best match with no
        // shared bigram is also rejected rather than used as evidence.
        if(match.quote==null||match.count==0) throw new IOException("当前解说句与完整 ASR 原句没有可核对的共同词组，不能将任意对白假作本页依据。");
        return match.quote;
    }
    /// <summary>
    /// Assigns each page its evidence quote and a frame count. The counts sum to the total and each
    /// page gets at least two frames.
    /// </summary>
    private static Page[] MakePages(V4ShortDramaSession session,int frames)
    {
        var sentences=GroupSentences(session.AudioRebuild!.Script.Trim());
        var quotes=Quotes(session);
        if(quotes.Length==0) throw new IOException("没有可直接摘引的完整 ASR 原句，不会编造引用或人物关系。");
        if(frames<sentences.Length*2) throw new IOException("画面帧数不足以完整展示故事页。");
        // Weights are rune counts floored at 12, so very short sentences still get a fair share of
        // screen time.
        var weights=sentences.Select(text=>Math.Max(12,text.EnumerateRunes().Count())).ToArray();
        int weightTotal=weights.Sum();
        int used=frames;
        var pages=new List<Page>();
        for(int i=0;i<sentences.Length;i++)
        {
            var evidence=SelectQuote(sentences[i],quotes);
            // Here used holds the frames still unassigned. With 300 frames and weights 20, 40, 60:
            // page 1 gets round(300*20/120)=50, page 2 gets 100, and the last takes the remaining
            // 150. The upper clamp keeps two frames for each later page, and the earlier
            // frames>=2*pages check keeps that bound at two or more.
            int pageFrames=i==sentences.Length-1?used:Math.Clamp((int)Math.Round((double)frames*weights[i]/weightTotal),2,used-2*(sentences.Length-i-1));
            used-=pageFrames;
            pages.Add(new Page(i+1,sentences[i],evidence,pageFrames));
        }
        return [.. pages];
    }
    /// <summary>
    /// Validates strategy and session, probes the source, counts its frames exactly, plans the
    /// pages and computes the fingerprint that names the output folder.
    /// </summary>
    private static async Task<Inputs> BuildInputsAsync(V4ShortDramaSession session,string sourceVideo,string strategy,CancellationToken token)
    {
        if(strategy!="cards"&&strategy!="timeline")throw new ArgumentException("画面方案仅支持 cards 或 timeline。",nameof(strategy));
        string basis=Basis(session);
        var engine=new Transcoder();
        var source=await engine.ProbeAsync(sourceVideo,token);
        // Accepts only video with one audio track, 5 to 600 seconds long, 1 to 120 fps, even
        // dimensions, a short side of at least 320, a long side of at most 4096, and an aspect
        // ratio no wider than 2.5:1.
        if(source.Kind!=MediaKind.Video||source.Width%2!=0||source.Height%2!=0||Math.Min(source.Width,source.Height)<320||Math.Max(source.Width,source.Height)>4096||source.Duration<5||source.Duration>600||source.Fps<1||source.Fps>120||source.AudioTracks!=1||(double)Math.Max(source.Width,source.Height)/Math.Min(source.Width,source.Height)>2.5) throw new IOException("故事画面需要 5 秒至 10 分钟、偶数尺寸、320 至 4096 像素且只有一条完整新混音的成片。");
        // -count_frames makes ffprobe decode the whole stream, so nb_read_frames is the counted
        // frame total rather than a header value.
        string countJson=await ProcessRunner.RunAsync(ProcessRunner.Locate("ffprobe"),new[]{"-v","error","-select_streams","v:0","-count_frames","-show_entries","stream=avg_frame_rate,nb_read_frames","-of","json",source.Path},null,token);
        using var frameCounts=JsonDocument.Parse(countJson);
        var stream=frameCounts.RootElement.GetProperty("streams")[0];
        string rate=stream.GetProperty("avg_frame_rate").GetString()??"";
        double exactRate=Rate(rate);
        // Rejects streams whose average rate differs from the probed fps or whose frame count
        // disagrees with the duration by more than two frames plus 40 ms. At 30 fps, 300 frames
        // must match a duration within about 0.107 s of 10 s.
        if(!double.IsFinite(exactRate)||exactRate<=0||Math.Abs(exactRate-source.Fps)>0.001||!int.TryParse(stream.GetProperty("nb_read_frames").GetString(),out int totalFrames)||totalFrames<1||Math.Abs(totalFrames/exactRate-source.Duration)>2/exactRate+0.04) throw new IOException("来源成片的帧数与帧率不一致，暂不自动改写可变帧率或不完整视频。");
        string sourceHash=await ProjectTransport.HashAsync(source.Path,token);
        var pages=MakePages(session,totalFrames);
        var basisHash=Hash(basis);
        // The fingerprint covers the renderer version, strategy, source and basis hashes,
        // geometry, rate, frame count and the full page plan, so any change yields a different
        // folder.
        var fingerprint=Hash(JsonSerializer.Serialize(new {rendererVersion=RendererVersion,strategy,sourceHash,basisHash,source.Width,source.Height,source.Duration,rate,totalFrames,pages},JsonStore.Options));
        // Rebuilding the basis after the slow probing and hashing catches narration or transcript
        // edits made meanwhile.
        if(Hash(Basis(session))!=basisHash) throw new IOException("读取期间解说或 ASR 内容发生变化，请重新执行画面方案。");
        return new(fingerprint,session.AudioRebuild.Script,strategy,sourceHash,source,rate,totalFrames,pages,basisHash);
    }
    /// <summary>
    /// Returns the final video path. Steps are ordered so each durable change is written to the
    /// receipt before files are moved, letting an interrupted run resume from the receipt.
    /// </summary>
    internal static async Task<string> RenderAsync(V4ShortDramaSession session,string sourceVideo,string strategy,string folder,Action<string> progress,CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(progress);
        token.ThrowIfCancellationRequested();
        var input=await BuildInputsAsync(session,sourceVideo,strategy,token);
        var directory=Path.Combine(Path.GetFullPath(folder),strategy+"_"+input.Fingerprint);
        Directory.CreateDirectory(directory);
        // The semaphore only guards this process. WaitAsync(0) fails at once instead of queueing
        // behind a running render.
        var gate=Gates.GetOrAdd(directory,_=>new SemaphoreSlim(1,1));
        if(!await gate.WaitAsync(0,token)) throw new IOException("当前画面方案仍在制作，请先等待或暂停。");
        try
        {
            // Opening the lock file with FileShare.None makes any other open of it fail while this
            // stream lives, which is the rest of this method.
            await using var lease=new FileStream(Path.Combine(directory,"绘图执行.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
            string receiptPath=Path.Combine(directory,"画面凭据.json");
            string expectedOutput=Path.Combine(directory,strategy=="cards"?"故事解读.mp4":"叙述事件线.mp4");
            Receipt receipt;
            if(File.Exists(receiptPath))
            {
                // Receipts over 3,000,000 bytes are refused before reading.
                if(new FileInfo(receiptPath).Length>3000000) throw new IOException("画面凭据过大，不会覆盖已有文件。");
                string receiptJson=await File.ReadAllTextAsync(receiptPath,token);
                receipt=JsonSerializer.Deserialize<Receipt>(receiptJson,JsonStore.Options)??throw new IOException("画面凭据无效，原文件保留。");
                // A receipt is reused only if it was written for the same renderer, fingerprint,
                // source and output name, and lists no more pages than the current plan.
                if(receipt.RendererVersion!=RendererVersion||receipt.Fingerprint!=input.Fingerprint||receipt.SourceHash!=input.SourceHash||receipt.Pages==null||receipt.Plan==null||receipt.OutputPath!=expectedOutput||receipt.Pages.Count>input.Pages.Length) throw new IOException("画面凭据与本次输入不一致，不会复用或覆盖旧成片。");
            }
            else
            {
                // A fresh receipt is saved before any file is produced, so every later file in the
                // folder is covered by it.
                receipt=new Receipt{RendererVersion=RendererVersion,Fingerprint=input.Fingerprint,Strategy=strategy,SourceVideo=input.Source.Path,SourceHash=input.SourceHash,Script=input.Script,Rate=input.Rate,Frames=input.TotalFrames,Plan=[.. input.Pages],Pages=[],OutputPath=expectedOutput};
                // A finished output with no receipt is treated as unknown content and left alone.
                if(File.Exists(receipt.OutputPath)) throw new IOException("目标同名文件没有可信凭据，不会覆盖。");
                await JsonStore.SaveAsync(receiptPath,receipt,token);
            }
            await VerifyInputAsync(session,input,token);
            // A receipt at or past the publish step means the full video exists at its final name
            // or under its pending temporary name. It is rehashed and fully decoded before being
            // returned without redrawing.
            if(receipt.State=="已完成"||receipt.State=="等待发布")
            {
                // The final file is preferred if it is already in place; otherwise the pending
                // temporary is used.
                string owned=File.Exists(receipt.OutputPath)?receipt.OutputPath:receipt.PendingPath;
                if(owned!=expectedOutput&&!IsTemporary(owned,directory,"complete-",".mp4")) throw new IOException("待发布成片路径无效，原文件保留。");
                if(receipt.OutputHash.Length==0||!File.Exists(owned)||await ProjectTransport.HashAsync(owned,token)!=receipt.OutputHash) throw new IOException("已有成片内容或哈希已改变，保留文件且不覆盖。");
                await VerifyOutputAsync(owned,input,token);await VerifyInputAsync(session,input,token);
                // Moving without overwrite completes a publish that was interrupted after the
                // receipt was saved.
                if(!File.Exists(receipt.OutputPath))File.Move(owned,receipt.OutputPath,false);
                receipt.State="已完成";receipt.PendingPath="";receipt.OutputInfo=await new Transcoder().ProbeAsync(receipt.OutputPath,token);await JsonStore.SaveAsync(receiptPath,receipt,token);
                progress("已校验并复用完整重绘成片，没有再次绘制或调用 AI");return receipt.OutputPath;
            }
            var engine=new Transcoder();
            foreach(var page in input.Pages)
            {
                token.ThrowIfCancellationRequested();
                progress($"重新绘制画面 {page.Number}/{input.Pages.Length} · {(strategy=="cards"?"故事解读":"叙述事件线")}");
                // Final page file names are zero-padded, e.g. page-03.png.
                string owned=Path.Combine(directory,$"page-{page.Number:00}.png");
                string video=Path.Combine(directory,$"page-{page.Number:00}.mp4");
                // A saved entry means the page was finished earlier, so its files are rehashed
                // instead of redrawn.
                var saved=receipt.Pages.SingleOrDefault(item=>item.Number==page.Number);
                if(saved!=null)
                {
                    // If a final file is missing, the pending temporary recorded before the
                    // interrupted move is used.
                    string ownedImage=File.Exists(owned)?owned:saved.PendingImagePath,ownedVideo=File.Exists(video)?video:saved.PendingVideoPath;
                    // Any mismatch in frames, names, file presence, temporary naming or hash
                    // aborts, so edited or foreign files are never silently adopted or replaced.
                    if(saved.Frames!=page.Frames||saved.ImagePath!=owned||saved.VideoPath!=video||!File.Exists(ownedImage)||!File.Exists(ownedVideo)||(ownedImage!=owned&&!IsTemporary(ownedImage,directory,"draw-",".png"))||(ownedVideo!=video&&!IsTemporary(ownedVideo,directory,"encode-",".mp4"))||await ProjectTransport.HashAsync(ownedImage,token)!=saved.ImageHash||await ProjectTransport.HashAsync(ownedVideo,token)!=saved.VideoHash)throw new IOException("已有故事页被修改，原页保留，不会静默覆盖。");
                    if(!File.Exists(owned))File.Move(ownedImage,owned,false);if(!File.Exists(video))File.Move(ownedVideo,video,false);
                    // The receipt is saved again only when pending names were actually cleared.
                    if(saved.PendingImagePath.Length>0||saved.PendingVideoPath.Length>0){saved.PendingImagePath="";saved.PendingVideoPath="";await JsonStore.SaveAsync(receiptPath,receipt,token);}
                    continue;
                }
                // Files with a final page name but no receipt entry are not overwritten.
                if(File.Exists(owned)||File.Exists(video)) throw new IOException("已有故事页缺少完成凭据，原文件保留，不会覆盖未知内容。");
                string imageTemporary=Path.Combine(directory,"draw-"+Guid.NewGuid().ToString("N")+".png");
                var text=await DrawAsync(imageTemporary,page,input.Pages,strategy,input.Source.Width,input.Source.Height,token);
                string videoTemporary=Path.Combine(directory,"encode-"+Guid.NewGuid().ToString("N")+".mp4");
                double seconds=page.Frames/input.Source.Fps;
                // Zoom grows linearly from 1 at the first output frame to 1.018 at the last: with
                // 90 frames, frame 89 gives 1+0.018*89/89. Math.Max keeps the divisor at least 1.
                string zoom="1+0.018*on/"+Math.Max(1,page.Frames-1).ToString(CultureInfo.InvariantCulture);
                // zoompan with d=1 emits one centered frame per input frame. Fade length is the
                // smaller of 0.16 s and a fifth of the page, so a 3 s page fades in from 0 and out
                // from 2.84 s, each over 0.16 s.
                string motion=$"zoompan=z='{zoom}':x='iw/2-iw/zoom/2':y='ih/2-ih/zoom/2':d=1:s={input.Source.Width}x{input.Source.Height}:fps={input.Rate},fade=t=in:st=0:d={N(Math.Min(.16,seconds/5))},fade=t=out:st={N(Math.Max(0,seconds-.16))}:d={N(Math.Min(.16,seconds/5))},format=yuv420p";
                // The still image is looped at the source rate, and -frames:v cuts it at exactly
                // the planned frame count, so the page clips add up to the source's frame total.
                await ProcessRunner.RunAsync(engine.Ffmpeg,new[]{"-v","error","-nostdin","-filter_threads","2","-loop","1","-framerate",input.Rate,"-i",imageTemporary,"-vf",motion,"-frames:v",page.Frames.ToString(CultureInfo.InvariantCulture),"-an","-c:v","libx264","-preset","fast","-crf","20","-threads","4","-r",input.Rate,"-fps_mode","cfr","-pix_fmt","yuv420p","-map_metadata","-1","-map_chapters","-1","-movflags","+faststart",videoTemporary},directory,token);
                var info=await engine.ProbeAsync(videoTemporary,token);
                // Size must equal the source, and duration must be within one frame plus 40 ms of
                // frames divided by fps.
                if(info.Width!=input.Source.Width||info.Height!=input.Source.Height||Math.Abs(info.Duration-seconds)>0.04+1.0/input.Source.Fps) throw new IOException("故事页尺寸或时长校验失败，未标记完成。");
                // The receipt entry keeps both the final names and the temporary names, so a crash
                // between saving and moving can be finished on the next run.
                saved=new PageResult{Number=page.Number,ImagePath=owned,ImageHash=await ProjectTransport.HashAsync(imageTemporary,token),VideoPath=video,VideoHash=await ProjectTransport.HashAsync(videoTemporary,token),PendingImagePath=imageTemporary,PendingVideoPath=videoTemporary,Frames=page.Frames,Text=text};
                // The input is verified before the page is recorded, so a page rendered against
                // changed narration is never marked done.
                await VerifyInputAsync(session,input,token);token.ThrowIfCancellationRequested();receipt.Pages.Add(saved);receipt.State="绘制中";await JsonStore.SaveAsync(receiptPath,receipt,token);
                // This is save, then move, then clear: the first save records the pending names,
                // the moves use no overwrite, and the second save marks the page settled.
                File.Move(imageTemporary,owned,false);File.Move(videoTemporary,video,false);saved.PendingImagePath="";saved.PendingVideoPath="";await JsonStore.SaveAsync(receiptPath,receipt,token);
            }
            progress("拼接全新画面，复制原成片的新混音音轨");
            // The concat demuxer resolves bare file names relative to the list file, which sits in
            // the same folder as the page clips. -safe 1 accepts such plain names.
            string list=Path.Combine(directory,"pages-"+Guid.NewGuid().ToString("N")+".txt");
            // Pages are listed in number order, regardless of the order in which they were
            // recorded in the receipt.
            await File.WriteAllLinesAsync(list,receipt.Pages.OrderBy(page=>page.Number).Select(page=>"file '"+Path.GetFileName(page.VideoPath)+"'"),new UTF8Encoding(false),token);
            string output=Path.Combine(directory,"complete-"+Guid.NewGuid().ToString("N")+".mp4");
            var audioCodec=(await ProcessRunner.RunAsync(ProcessRunner.Locate("ffprobe"),new[]{"-v","error","-select_streams","a:0","-show_entries","stream=codec_name","-of","default=noprint_wrappers=1:nokey=1",input.Source.Path},directory,token)).Trim();
            // The video stream is copied from the page clips without re-encoding. Only the
            // source's first audio stream is taken, and it is copied when it is already AAC.
            var arguments=new List<string>{"-v","error","-nostdin","-f","concat","-safe","1","-i",list,"-i",input.Source.Path,"-map","0:v:0","-map","1:a:0","-c:v","copy","-c:a",audioCodec=="aac"?"copy":"aac"};
            // Non-AAC audio is converted to 192 kb/s, 48 kHz AAC.
            if(audioCodec!="aac")arguments.AddRange(new[]{"-b:a","192k","-ar","48000"});
            // -t trims the output to total frames divided by fps, which is the source's length.
            arguments.AddRange(new[]{"-t",N(input.TotalFrames/input.Source.Fps),"-map_metadata","-1","-map_chapters","-1","-movflags","+faststart",output});
            await ProcessRunner.RunAsync(engine.Ffmpeg,arguments,directory,token);await VerifyOutputAsync(output,input,token);await VerifyInputAsync(session,input,token);
            receipt.AudioMethod=audioCodec=="aac"?"从 sourceVideo 复制唯一 AAC 新混音音轨，没有解码重编码或使用其原图像。":"从 sourceVideo 的唯一新混音音轨转换为 AAC；没有引用其原图像。";
            // Both hashes cover the encoded audio packets, so for a copied AAC track they must be
            // identical.
            receipt.SourceAudioHash=await AudioHashAsync(input.Source.Path,directory,token);receipt.OutputAudioHash=await AudioHashAsync(output,directory,token);
            if(audioCodec=="aac"&&receipt.SourceAudioHash!=receipt.OutputAudioHash) throw new IOException("AAC 音轨复制哈希不一致，不能标记完整保留新混音。");
            // The awaiting-publish state with PendingPath is saved before the move, so an
            // interruption here is picked up by the reuse branch on the next run.
            receipt.OutputHash=await ProjectTransport.HashAsync(output,token);receipt.PendingPath=output;receipt.State="等待发布";await JsonStore.SaveAsync(receiptPath,receipt,token);
            token.ThrowIfCancellationRequested();if(File.Exists(receipt.OutputPath)) throw new IOException("发布位置出现已有文件，保留成片且不覆盖。");
            // The move does not overwrite. The completed state and probe result are saved only
            // after the file is at its final name.
            File.Move(output,receipt.OutputPath,false);receipt.PendingPath="";receipt.State="已完成";receipt.OutputInfo=await engine.ProbeAsync(receipt.OutputPath,token);
            await JsonStore.SaveAsync(receiptPath,receipt,token);progress("完整故事画面已生成并完成全片解码校验");return receipt.OutputPath;
        }
        finally{gate.Release();}
    }
    /// <summary>
    /// True only for a non-empty path whose folder is the render folder (case-insensitive) and
    /// whose name has the given prefix and extension, the shape of the temporaries this code
    /// creates.
    /// </summary>
    private static bool IsTemporary(string path,string directory,string prefix,string extension)=>!string.IsNullOrWhiteSpace(path)&&string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)),directory,StringComparison.OrdinalIgnoreCase)&&Path.GetFileName(path).StartsWith(prefix,StringComparison.Ordinal)&&path.EndsWith(extension,StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Recomputes the basis hash and rehashes the source video. It is called between steps so that
    /// edits made during a long render stop it before anything is marked complete.
    /// </summary>
    private static async Task VerifyInputAsync(V4ShortDramaSession session,Inputs input,CancellationToken token)
    {
        if(Hash(Basis(session))!=input.SessionBasisHash||!File.Exists(input.Source.Path)||await ProjectTransport.HashAsync(input.Source.Path,token)!=input.SourceHash) throw new IOException("处理期间来源成片、解说或 ASR 已改变，已有输出保留，不会标记为当前方案完成。");
    }
    /// <summary>
    /// Checks codec, one audio track, size, fps within 0.001 and duration within one frame plus 40
    /// ms of the source. It then checks that the audio is AAC and decodes both streams end to end.
    /// </summary>
    private static async Task VerifyOutputAsync(string path,Inputs input,CancellationToken token)
    {
        var engine=new Transcoder();var info=await engine.ProbeAsync(path,token);
        if(info.Codec!="h264"||info.AudioTracks!=1||info.Width!=input.Source.Width||info.Height!=input.Source.Height||Math.Abs(info.Fps-input.Source.Fps)>0.001||Math.Abs(info.Duration-input.Source.Duration)>0.04+1.0/input.Source.Fps) throw new IOException("重绘成片的 H.264、音轨、尺寸、帧率或完整时长校验失败。");
        var audioCodec=(await ProcessRunner.RunAsync(ProcessRunner.Locate("ffprobe"),new[]{"-v","error","-select_streams","a:0","-show_entries","stream=codec_name","-of","default=noprint_wrappers=1:nokey=1",path},null,token)).Trim();
        if(audioCodec!="aac") throw new IOException("重绘成片音轨不是 AAC，不能作为完整成片返回。");
        // -xerror makes ffmpeg stop with an error on the first decode error, and output goes to
        // the null muxer, so this amounts to a full decode test.
        await ProcessRunner.RunAsync(engine.Ffmpeg,new[]{"-v","error","-nostdin","-xerror","-i",path,"-map","0:v:0","-map","0:a:0","-f","null","-"},null,token);
    }
    /// <summary>
    /// Hashes the first audio stream's packets with ffmpeg's hash muxer without decoding. The
    /// result is checked to be SHA256= followed by 64 hex digits.
    /// </summary>
    private static async Task<string> AudioHashAsync(string path,string folder,CancellationToken token)
    {
        string result=await ProcessRunner.RunAsync(new Transcoder().Ffmpeg,new[]{"-v","error","-nostdin","-i",path,"-map","0:a:0","-c:a","copy","-f","hash","-hash","sha256","-"},folder,token);
        string value=result.Trim();if(!Regex.IsMatch(value,@"^SHA256=[0-9a-fA-F]{64}$",RegexOptions.CultureInvariant)) throw new IOException("音轨哈希校验没有返回有效凭据。");return value;
    }
    /// <summary>
    /// WPF drawing objects need a single-threaded apartment, so drawing runs on its own STA
    /// background thread and reports back through a task.
    /// </summary>
    private static Task<List<TextPlacement>> DrawAsync(string path,Page page,Page[] pages,string strategy,int width,int height,CancellationToken token)
    {
        // RunContinuationsAsynchronously keeps the awaiting code from continuing on the drawing
        // thread.
        var completion=new TaskCompletionSource<List<TextPlacement>>(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread=new Thread(()=>{try{token.ThrowIfCancellationRequested();completion.SetResult(Draw(path,page,pages,strategy,width,height,token));}catch(OperationCanceledException){completion.TrySetCanceled(token);}catch(Exception exception){completion.TrySetException(exception);}}){IsBackground=true,Name="V4 普通故事绘图"};
        thread.SetApartmentState(ApartmentState.STA);thread.Start();return completion.Task;
    }
    /// <summary>
    /// Parses a color string into a new brush on every call.
    /// </summary>
    private static Brush Brush(string value)=>new SolidColorBrush((Color)ColorConverter.ConvertFromString(value));
    private static void Round(DrawingContext drawing,Rect rectangle,string fill,double radius,string stroke=null)=>drawing.DrawRoundedRectangle(Brush(fill),stroke==null?null:new Pen(Brush(stroke),1.3),rectangle,radius,radius);
    /// <summary>
    /// Shrinks the font one unit at a time from desired to minimum until the wrapped text fits the
    /// bounds, then draws it and records the placement. Text is never trimmed.
    /// </summary>
    private static void Text(DrawingContext drawing,List<TextPlacement> placements,string role,string text,Rect bounds,double desired,double minimum,string color,bool bold=false)
    {
        FormattedText? layout=null;
        double size=desired;
        for(;size>=minimum;size--)
        {
            // Line height is 1.48 times the size, so at size 40 each wrapped line takes 59.2
            // units.
            layout=new FormattedText(text,Chinese,FlowDirection.LeftToRight,bold?Bold:Regular,size,Brush(color),1){MaxTextWidth=bounds.Width,TextAlignment=TextAlignment.Left,Trimming=TextTrimming.None,LineHeight=size*1.48};
            if(layout.Height<=bounds.Height&&layout.WidthIncludingTrailingWhitespace<=bounds.Width+.1) break;
        }
        // Text that does not fit even at the minimum size fails the whole page instead of being
        // cut off.
        if(layout==null||size<minimum||layout.Height>bounds.Height+.1||layout.WidthIncludingTrailingWhitespace>bounds.Width+.1) throw new IOException("故事页的"+role+"文字过长，不能在保持可读性的前提下完整显示；不会截字或溢出。");
        drawing.DrawText(layout,bounds.TopLeft);placements.Add(new TextPlacement{Role=role,Text=text,FontSize=size,X=bounds.X,Y=bounds.Y,Width=layout.WidthIncludingTrailingWhitespace,Height=layout.Height,AvailableWidth=bounds.Width,AvailableHeight=bounds.Height});
    }
    /// <summary>
    /// Gives two-digit minutes and seconds with fractions dropped: 83.6 s gives 01:23.
    /// </summary>
    private static string Time(double seconds)=>TimeSpan.FromSeconds(seconds).ToString(@"mm\:ss",CultureInfo.InvariantCulture);
    /// <summary>
    /// Lays out in a design space 1080 units wide, scaled to the real width. A 720x1280 source
    /// gives scale 0.667 and design height 1920, so it is portrait. A 1920x1080 source gives height
    /// 607.5 and uses the landscape layout. A square 1080x1080 is below 1200 and also goes
    /// landscape.
    /// </summary>
    private static List<TextPlacement> Draw(string path,Page page,Page[] pages,string strategy,int width,int height,CancellationToken token)
    {
        double scale=width/1080.0;double w=1080,h=height/scale;bool portrait=h>=1200;double x=74;var placements=new List<TextPlacement>();
        var visual=new DrawingVisual();using(var drawing=visual.RenderOpen()){
            drawing.PushTransform(new ScaleTransform(scale,scale));
            drawing.DrawRectangle(Brush(strategy=="cards"?"#EFF0FA":"#10192F"),null,new Rect(0,0,w,h));
            if(!portrait)
            {
                DrawLandscape(drawing,placements,page,pages,strategy,w,h);
            }
            else if(strategy=="cards"){
                // Decorative circles sit partly off-canvas at the top-right and bottom-left
                // corners.
                drawing.DrawEllipse(Brush("#E1E4FF"),null,new Point(1030,90),310,310);drawing.DrawEllipse(Brush("#E4F4ED"),null,new Point(40,h-40),270,270);
                Text(drawing,placements,"栏目","故事解读",new Rect(x,64,650,65),34,24,"#505ABD",true);Text(drawing,placements,"页码",$"{page.Number:00} / {pages.Length:00}",new Rect(848,64,160,65),28,21,"#67708E");
                int top=portrait?190:150;double bottom=h-(portrait?140:82);Round(drawing,new Rect(x,top,w-x*2,bottom-top),"#FFFFFF",36,"#D8DDF2");
                double left=x+48,contentWidth=w-left*2;
                Text(drawing,placements,"导语","从对白，读懂这一段故事",new Rect(left,top+40,contentWidth,55),26,20,"#7B8297");
                double line=top+(bottom-top)*(portrait?.57:.54);
                Text(drawing,placements,"完整解说句",page.Text,new Rect(left,top+130,contentWidth,line-top-160),portrait?58:42,portrait?30:24,"#202A43",true);
                drawing.DrawLine(new Pen(Brush("#E4E8F4"),2),new Point(left,line),new Point(w-left,line));
                string evidenceLabel=$"对白原句 · 来源 {page.Evidence.SourceNumber} · 识别段 {Time(page.Evidence.Start)}–{Time(page.Evidence.End)}";
                Text(drawing,placements,"引用来源",evidenceLabel,new Rect(left,line+30,contentWidth,54),23,17,"#6976B7",true);
                Text(drawing,placements,"原文摘引","“"+page.Evidence.Text+"”",new Rect(left,line+102,contentWidth,bottom-line-144),portrait?34:27,portrait?23:19,"#626C84");
                Text(drawing,placements,"页脚","新解说 · 对白摘引 · 独立画面",new Rect(x,h-90,800,45),23,17,"#6E7794");
                // Bottom progress bar: one segment per page, filled up to and including the
                // current page. With eight pages each slot is (1080-148)/8=116.5 wide and each bar
                // is 9 less.
                for(int i=0;i<pages.Length;i++)Round(drawing,new Rect(x+i*((w-x*2)/pages.Length),h-36,(w-x*2)/pages.Length-9,5),i<page.Number?"#6874D8":"#D3D8ED",3);
            } else {
                Text(drawing,placements,"栏目","叙述事件线",new Rect(x,64,850,78),42,28,"#F6F7FD",true);
                Text(drawing,placements,"时间声明","按解说叙述顺序展示，非精确剧情时间",new Rect(x,145,930,64),26,19,"#9EAED1");
                // Node spacing places the first node at top and the last at bottom. Math.Max
                // avoids dividing by zero for a single page.
                double left=x+26,top=portrait?290:245,bottom=h-(portrait?290:100),step=(bottom-top)/Math.Max(1,pages.Length-1);
                drawing.DrawLine(new Pen(Brush("#354865"),4),new Point(left,top),new Point(left,bottom));
                // Nodes before the current page get a middle color, the current one is larger and
                // highlighted, and later ones stay dark.
                for(int i=0;i<pages.Length;i++){double y=top+i*step;bool active=i==page.Number-1;drawing.DrawEllipse(Brush(active?"#8EDDCB":i<page.Number-1?"#5776A5":"#273955"),null,new Point(left,y),active?21:13,active?21:13);Text(drawing,placements,"叙述节点",$"{i+1:00}",new Rect(x+65,y-21,80,48),active?30:23,18,active?"#ACF4E2":"#8195B8",active);}
                // textRight is passed as the text width here, not used as an x coordinate.
                double contentLeft=x+170,contentTop=portrait?264:236,contentBottom=h-(portrait?245:78),textRight=w-(contentLeft+36)-x-36;
                Round(drawing,new Rect(contentLeft,contentTop,w-contentLeft-x,contentBottom-contentTop),"#1B2943",28,"#334766");
                double textLeft=contentLeft+36;
                Text(drawing,placements,"当前节点",$"叙述 {page.Number:00} / {pages.Length:00}",new Rect(textLeft,contentTop+35,textRight,62),26,21,"#8EDDCB",true);
                Text(drawing,placements,"完整解说句",page.Text,new Rect(textLeft,contentTop+128,textRight,(contentBottom-contentTop)*.46-88),portrait?51:34,portrait?28:22,"#FFFFFF",true);
                double sourceTop=contentTop+(contentBottom-contentTop)*.59;
                Text(drawing,placements,"引用来源",$"对白依据 · 来源 {page.Evidence.SourceNumber}",new Rect(textLeft,sourceTop,textRight,50),22,18,"#9DB4DC");
                Text(drawing,placements,"原文摘引","“"+page.Evidence.Text+"”",new Rect(textLeft,sourceTop+66,textRight,contentBottom-sourceTop-100),portrait?31:25,portrait?22:18,"#CAD4E8");
                Text(drawing,placements,"页脚","沿着解说，逐句了解事件",new Rect(contentLeft,h-140,w-contentLeft-x,52),25,18,"#8FA6CD");
                if(portrait)Text(drawing,placements,"引用范围","本页引用识别段 "+Time(page.Evidence.Start)+"–"+Time(page.Evidence.End),new Rect(contentLeft,h-82,w-contentLeft-x,42),20,17,"#6983AF");
            }
            drawing.Pop();
        }
        token.ThrowIfCancellationRequested();
        // 96 DPI makes one device-independent unit equal one pixel, so the bitmap matches the
        // video frame size.
        var bitmap=new RenderTargetBitmap(width,height,96,96,PixelFormats.Pbgra32);bitmap.Render(visual);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // CreateNew refuses to overwrite an existing file. The temporary name is fresh for each
        // page.
        using var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);encoder.Save(output);token.ThrowIfCancellationRequested();return placements;
    }
    /// <summary>
    /// Landscape and square layout shared by both strategies. Narration fills the left 56% of the
    /// card, then a divider, then the quote with its source and time span on the right. The
    /// timeline strategy adds a node rail at the far left.
    /// </summary>
    private static void DrawLandscape(DrawingContext drawing,List<TextPlacement> placements,Page page,Page[] pages,string strategy,double width,double height)
    {
        bool cards=strategy=="cards";string ink=cards?"#26324D":"#F5F7FF",muted=cards?"#77829F":"#9CB0D1";
        Text(drawing,placements,"栏目",cards?"故事解读":"叙述事件线",new Rect(62,35,800,65),35,25,ink,true);
        Text(drawing,placements,"页码",$"{page.Number:00} / {pages.Length:00}",new Rect(width-190,41,135,48),24,18,muted);
        Text(drawing,placements,"表达说明",cards?"从对白，读懂这一段故事":"按解说叙述顺序展示，非精确剧情时间",new Rect(64,99,width-128,44),21,17,muted);
        double top=162,bottom=height-65;int left=cards?62:210;double right=width-62,contentHeight=bottom-top;
        // The content card needs at least 190 design units of height, which means a design height
        // of at least 417.
        if(contentHeight<190)throw new IOException("当前超宽画幅无法完整显示故事文字，请先选用常见横屏或竖屏比例。");
        if(!cards)
        {
            double railX=87,step=contentHeight/Math.Max(1,pages.Length-1);
            drawing.DrawLine(new Pen(Brush("#354865"),3),new Point(railX,top+10),new Point(railX,bottom-10));
            for(int i=0;i<pages.Length;i++)
            {
                // Subtracting 20/(n-1) per step spreads the nodes from top+10 to bottom-10: for
                // the last node, top+10+(n-1)*step-20 equals bottom-10.
                double y=top+10+i*(step-20.0/Math.Max(1,pages.Length-1));bool active=i==page.Number-1;
                drawing.DrawEllipse(Brush(active?"#8EDDCB":"#334B6D"),null,new Point(railX,y),active?12:8,active?12:8);
                Text(drawing,placements,"叙述节点",$"{i+1:00}",new Rect(116,y-13,70,34),20,16,active?"#ADF3E3":"#7B91B5",active);
            }
        }
        Round(drawing,new Rect(left,top,right-left,contentHeight),cards?"#FFFFFF":"#1B2943",24,cards?"#D8DDF2":"#334766");
        int textLeft=left+33;double textRight=right-33;
        // Narration width ends at 56% of the card, and the rest holds the quote column.
        double contentTextRight=left+(right-left)*0.56;
        Text(drawing,placements,"当前节点",cards?"这一段在说什么":$"叙述 {page.Number:00}",new Rect(textLeft,top+25,contentTextRight-textLeft-24,42),21,17,cards?"#6677BD":"#8EDDCB",true);
        Text(drawing,placements,"完整解说句",page.Text,new Rect(textLeft,top+92,contentTextRight-textLeft-28,contentHeight-122),37,22,ink,true);
        double divider=contentTextRight;drawing.DrawLine(new Pen(Brush(cards?"#E4E8F4":"#334766"),1.5),new Point(divider,top+35),new Point(divider,bottom-35));
        Text(drawing,placements,"引用来源",$"对白原句 · 来源 {page.Evidence.SourceNumber}",new Rect(divider+28,top+26,textRight-divider-28,42),20,17,cards?"#6976B7":"#9DB4DC",true);
        Text(drawing,placements,"原文摘引","“"+page.Evidence.Text+"”",new Rect(divider+28,top+92,textRight-divider-28,contentHeight-142),27,18,cards?"#626C84":"#CAD4E8");
        Text(drawing,placements,"引用范围","识别段 "+Time(page.Evidence.Start)+"–"+Time(page.Evidence.End),new Rect(divider+28,bottom-42,textRight-divider-28,33),17,15,muted);
        Text(drawing,placements,"页脚",cards?"新解说 · 对白摘引 · 独立画面":"沿着解说，逐句了解事件",new Rect(64,height-43,width-128,31),18,15,muted);
    }
}
