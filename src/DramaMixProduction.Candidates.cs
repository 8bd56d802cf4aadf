/*
 * Turns a drama-mix session's recognized episode sentences into analysis candidates, checks
 * whether the session is ready for analysis, and checks requests and model quotations before and
 * after they reach the analysis service. Candidates feeds Inspect, Parts and the fingerprints.
 * Parts sizes batches by building real DramaMixRequest objects and measuring them with the same
 * Characters rule that ValidateRequest enforces, so planning and validation use the same limits.
 * InspectAsync runs the whole check under a folder lease. NormalizeQuote aligns a returned
 * quotation to the exact span of its source sentence.
 */
using System;
using System.Collections.Generic;
using System.Data;



using System.Drawing;
using System.IO;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Security.Authentication;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Forms=System.Windows.Forms;
using Clipboard=System.Windows.Clipboard;
using Binding=System.Windows.Data.Binding;
using MessageBox=System.Windows.MessageBox;
using HorizontalAlignment=System.Windows.HorizontalAlignment;
using System.Text.Json.Nodes;
using Drawing=System.Drawing;
using MediaColor=System.Windows.Media.Color;

namespace VideoWorkbench{
internal static partial class DramaMixProduction{
/// <summary>
/// Only episodes that are not skipped and whose state is "已识别" contribute sentences. Each candidate
/// carries the edited text of its neighbours as context, or an empty string at either end of an
/// episode. An empty selection means every available sentence. A selected id that is no longer
/// available fails the whole call rather than being dropped quietly.
/// </summary>
private static List<DramaMixCandidate> Candidates(DramaMixSession session){
var available=session.Episodes.Where(static episode=>!episode.Source.Skipped&&episode.Source.State=="已识别").SelectMany(static (episode,index)=>episode.Source.Sentences.Select((sentence,i)=>new DramaMixCandidate(sentence.Id,episode.Id,sentence.Start,sentence.End,sentence.EditedText,i>0?episode.Source.Sentences[i-1].EditedText:"",i+1<episode.Source.Sentences.Count?episode.Source.Sentences[i+1].EditedText:""))).ToList();
if(session.Options.SelectedSentenceIds.Count==0)return available;
var wanted=session.Options.SelectedSentenceIds.ToHashSet();
if(wanted.Any(id=>!available.Any(candidate=>candidate.Id==id)))throw new IOException("选择来自已跳过、未识别或更换的分集，请重新选择；已有方案保留。");
return available.Where(candidate=>wanted.Contains(candidate.Id)).ToList();
}
/// <summary>
/// Context text that already appears as another candidate's text in the same episode counts as
/// empty, so a run of adjacent selected sentences is not measured twice.
/// </summary>
internal static string Context(DramaMixRequest request,DramaMixCandidate candidate,string text){return request.Candidates.Any(other=>other.EpisodeId==candidate.EpisodeId&&other.Text==text)?"":text;}
/// <summary>
/// Only the "分集分析" stage is size-limited by characters; every other stage returns 0, so the 24000
/// check in ValidateRequest cannot reject them.
/// </summary>
private static int Characters(DramaMixRequest request){if(request.Stage!="分集分析")return 0;return request.Candidates.Sum(candidate=>candidate.Text.Length+Context(request,candidate,candidate.ContextBefore).Length+Context(request,candidate,candidate.ContextAfter).Length);}
/// <summary>
/// Greedy batching in input order. A batch is closed just before the candidate that would push it
/// past 150 items or 24000 characters. Because the check needs current.Count&gt;0, a single
/// oversized candidate still gets a batch of its own. For example, 151 short candidates give
/// batches of 150 and 1.
/// </summary>
private static List<List<DramaMixCandidate>> Parts(List<DramaMixCandidate> candidates,DramaMixOptions options,List<DramaMixEpisodeContext> episodes){
// Planning uses real request partitioning, not an approximate copy of limits.
var batches=new List<List<DramaMixCandidate>>();var current=new List<DramaMixCandidate>();
// The trial request is rebuilt for every candidate because context de-duplication depends on the
// whole batch, so the size cannot be added up one item at a time.
foreach(var candidate in candidates){var next=current.Append(candidate).ToList();var request=new DramaMixRequest("分集分析",options.Purpose,options.Model,options.TargetSeconds,options.Versions,options.RequirementMode,options.Requirements,episodes,next,new List<DramaMixBeat>(),null,0);if(current.Count>0&&(next.Count>150||Characters(request)>24000)){batches.Add(current);current=new List<DramaMixCandidate>();}current.Add(candidate);}
if(current.Count>0)batches.Add(current);if(batches.Count>100)throw new IOException("所选分段较多或前后文较分散，请分组分析；本次尚未提交服务，已导入剧集保留。");return batches;
}
private static List<DramaMixEpisodeContext> Contexts(IReadOnlyList<DramaMixEpisodeSnapshot> episodes){return episodes.Select(static episode=>new DramaMixEpisodeContext(episode.Id,episode.Number,episode.Position,episode.Name)).ToList();}
/// <summary>
/// Gathers DramaMixIssue entries, where the boolean marks a blocking issue, instead of stopping at
/// the first problem. Exceptions from Candidates and Parts become issues, so the inspection always
/// returns.
/// </summary>
private static DramaMixInspection Inspect(DramaMixSession session){
var issues=new List<DramaMixIssue>();
var included=session.Episodes.Where(static episode=>!episode.Source.Skipped).ToArray();
var recognized=included.Count(static episode=>episode.Source.State=="已识别");
if(!OrderConfirmed(session))issues.Add(new DramaMixIssue("集序","请核对集号、来源与列表顺序后确认集序；文件名和集号不会自行决定故事事实。",true));
if(included.Length==0)issues.Add(new DramaMixIssue("分集","没有参与分析的分集，请添加视频或恢复跳过的分集。",true));
// Unrecognized episodes block only when nothing is explicitly selected, because in that case the
// whole story would be analysed.
if(recognized!=included.Length)issues.Add(new DramaMixIssue("分集","还有分集未取得可用原句，请继续识别、导入对应字幕，或主动跳过；未提供的剧情与结局不会补造。",session.Options.SelectedSentenceIds.Count==0));
if(session.Episodes.Any(static episode=>episode.Source.Skipped))issues.Add(new DramaMixIssue("分集","当前已跳过部分分集，只分析实际提供的选段，不代表完整剧情或结局。",false));
List<DramaMixCandidate> candidates;
try{candidates=Candidates(session);}catch(IOException error){issues.Add(new DramaMixIssue("选段",error.Message,true));candidates=new List<DramaMixCandidate>();}
if(candidates.Count==0)issues.Add(new DramaMixIssue("原句","没有可用原句，请先识别对白或导入对应字幕，不能用猜测生成剧情片段。",true));
if(session.Options.SelectedSentenceIds.Count>0)issues.Add(new DramaMixIssue("选段","当前仅分析明确选中的分段，其它原句仍保留；请确认没有遗漏理解剧情所需的前后文。",false));
var episodeById=session.Episodes.ToDictionary(static episode=>episode.Id);
// Independent ranges are distinct combinations of source file hash and sentence times. Sentences
// repeated across duplicate imports of the same file therefore count once.
var independent=candidates.Select(candidate=>Hash(new{episodeById[candidate.EpisodeId].Source.Sha256,candidate.Start,candidate.End})).Distinct().Count();
// Allowed versions by independent ranges: 3 or more allow 5, 2 allow 3, and 1 or 0 allow that same
// number. So 2 ranges with 4 requested versions is a blocking issue.
var maximumVersions=independent>=3?5:independent==2?3:independent;
if(session.Options.Versions>maximumVersions)issues.Add(new DramaMixIssue("份数",$"所选内容只有{independent}个独立来源范围，不足以形成{session.Options.Versions}套不同组合，请补选内容或减少份数；本次尚未提交分析。",true));
if(included.GroupBy(static episode=>episode.Source.Sha256).Any(static group=>group.Count()>1))issues.Add(new DramaMixIssue("重复内容","不同分集包含完全相同的文件内容，请核对是否重复导入；没有自动移除已添加分集。",false));
int batches=0;
// The batch estimate is the analysis batches plus one per requested version.
if(candidates.Count>0){try{batches=Parts(candidates,session.Options,Contexts(Snapshots(session))).Count+session.Options.Versions;}catch(IOException error){issues.Add(new DramaMixIssue("分析范围",error.Message,true));}}
return new DramaMixInspection(session.Episodes.Count,recognized,session.Content.Sources.Sum(static source=>source.Sentences.Count),candidates.Count,candidates.Sum(static candidate=>candidate.End-candidate.Start),batches,issues);
}
internal static Task<DramaMixInspection> InspectAsync(DramaMixSession session,string folder,Action<DramaMixProgress> progress,CancellationToken token){
// The folder lease is held until the lambda ends. Source files are checked only when the
// inspection allows analysis, once per distinct episode that supplies a candidate, with progress
// reported before each check.
return Task.Run(async()=>{await using var lease=Lease(folder);session.Options.Validate();await CheckPersistedAsync(session,folder);var inspection=Inspect(session);if(inspection.CanAnalyze)foreach(var episodeId in Candidates(session).Select(static item=>item.EpisodeId).Distinct()){var episode=Episode(session,episodeId);Report(session,"核对第"+episode.Number+"集来源",0,progress,episodeId,null);await ContentExtractProduction.CheckSourceAsync(episode.Source.Info,episode.Source.Sha256,token);}return inspection;},token);
}
internal static void ValidateRequest(DramaMixRequest request){
// Every limit is checked together and any failure throws the same exception. The stage controls
// several rules: analysis requests take at most 150 candidates, need non-blank text and must carry
// no beats, while combination requests take up to 10000 candidates and need at least one beat.
if(request==null||(request.Stage!="分集分析"&&request.Stage!="剧情组合")||(request.Purpose!="剧情精剪"&&request.Purpose!="高光提取")||TornerexCatalog.Resolve(request.Model)?.Purpose!="analysis"||!double.IsFinite(request.TargetSeconds)||request.TargetSeconds<1||request.TargetSeconds>7200||request.Versions<1||request.Versions>5||(request.RequirementMode!="通用"&&request.RequirementMode!="自定义")||request.Requirements==null||request.Requirements.Length>2000||request.Episodes==null||request.Episodes.Count<1||request.Episodes.Count>100||request.Episodes.Any(static episode=>episode.Id==Guid.Empty||episode.Number is<1 or>9999||episode.Position is<0 or>99||string.IsNullOrWhiteSpace(episode.Name)||episode.Name.Length>100)||request.Episodes.Select(static episode=>episode.Id).Distinct().Count()!=request.Episodes.Count||request.Candidates==null||request.Candidates.Count==0||request.Candidates.Count>(request.Stage=="分集分析"?150:10000)||request.Candidates.Select(static candidate=>candidate.Id).Distinct().Count()!=request.Candidates.Count||request.Candidates.Any(candidate=>candidate.Id==Guid.Empty||!request.Episodes.Any(episode=>episode.Id==candidate.EpisodeId)||!double.IsFinite(candidate.Start)||!double.IsFinite(candidate.End)||candidate.Start<0||candidate.End-candidate.Start<0.03233333333333333||(request.Stage=="分集分析"&&string.IsNullOrWhiteSpace(candidate.Text))||candidate.Text==null||candidate.Text.Length>160||candidate.ContextBefore==null||candidate.ContextBefore.Length>160||candidate.ContextAfter==null||candidate.ContextAfter.Length>160)||request.Beats==null||request.Beats.Count>600||(request.Stage=="分集分析"&&request.Beats.Count>0)||(request.Stage=="剧情组合"&&request.Beats.Count==0)||Characters(request)>24000)throw new ArgumentException("本次剧情资料超过范围或缺少真实来源，请分组选择或重新检查；尚未提交分析。");
// Each quote must point at one of its own beat's sentence ids, not just at any candidate.
if(request.Beats.Any(beat=>beat.Id==Guid.Empty||string.IsNullOrWhiteSpace(beat.Title)||beat.Title.Length>80||string.IsNullOrWhiteSpace(beat.Summary)||beat.Summary.Length>800||beat.SentenceIds.Count is<1 or>150||beat.SentenceIds.Distinct().Count()!=beat.SentenceIds.Count||beat.Quotes.Count is<1 or>6||beat.Quotes.Any(quote=>!beat.SentenceIds.Contains(quote.SentenceId)||string.IsNullOrWhiteSpace(quote.Quote)||quote.Quote.Length>160)))throw new ArgumentException("事件缺少对应原句与确切引用，请先核对剧情依据。");
// A nonzero VersionNumber is allowed only for a single-version combination request whose
// candidates all have text. Previous plans may name only sentences present in this request.
if(request.VersionNumber is<0 or>5||(request.VersionNumber>0&&(request.Stage!="剧情组合"||request.Versions!=1||request.Candidates.Any(static candidate=>string.IsNullOrWhiteSpace(candidate.Text))))||request.PreviousPlans?.Count>4||request.PreviousPlans?.Any(plan=>plan==null||string.IsNullOrWhiteSpace(plan.Name)||plan.Name.Length>100||plan.BeatIds==null||plan.BeatIds.Count>600||plan.SentenceIds==null||plan.SentenceIds.Count is<1 or>1500||plan.SentenceIds.Distinct().Count()!=plan.SentenceIds.Count||plan.SentenceIds.Any(id=>!request.Candidates.Any(candidate=>candidate.Id==id)))==true)throw new ArgumentException("逐份方案缺少完整原句或已成功选段记录，请重新检查；本次尚未提交。");
}
/// <summary>
/// Hashes the snapshots and candidates themselves, so a changed source or selection produces a new
/// value even when the selected ids stay the same.
/// </summary>
private static string Fingerprint(DramaMixOptions options,List<DramaMixEpisodeSnapshot> episodes,List<DramaMixCandidate> candidates){
// Episodes and their raw sentences can switch together while selected ids stay. Keep the
// fingerprint stable for the same operation version, but let a replacement video or a
// legitimately changed source selection start its own new combination/analysis operation.
return Hash(new{episodes,candidates,options.Purpose,options.TargetSeconds,options.Versions,options.RequirementMode,Requirements=options.RequirementMode=="自定义"?options.Requirements:"",options.Model});
}
/// <summary>
/// Differs from Fingerprint only by leaving out Versions, so changing the number of versions keeps
/// the same evidence value. In both hashes, requirements count only in custom mode.
/// </summary>
private static string EvidenceFingerprint(DramaMixOptions options,List<DramaMixEpisodeSnapshot> episodes,List<DramaMixCandidate> candidates){return Hash(new{episodes,candidates,options.Purpose,options.TargetSeconds,options.RequirementMode,Requirements=options.RequirementMode=="自定义"?options.Requirements:"",options.Model});}
/// <summary>
/// Falls back to the most recently added analysis when the active id matches none, and returns null
/// when there are no analyses.
/// </summary>
internal static DramaMixAnalysis? CurrentAnalysis(DramaMixSession session)=>session.Analyses.FirstOrDefault(analysis=>analysis.Id==session.ActiveAnalysisId)??session.Analyses.LastOrDefault();
/// <summary>
/// Merges candidates from every analysis-stage request; when an id repeats, the first occurrence is
/// kept.
/// </summary>
private static List<DramaMixCandidate> Pool(DramaMixAnalysis analysis)=>analysis.Stages.Where(static stage=>stage.Request.Stage=="分集分析").SelectMany(static stage=>stage.Request.Candidates).DistinctBy(static candidate=>candidate.Id).ToList();
internal static DramaMixQuote NormalizeQuote(DramaMixQuote quote,DramaMixCandidate candidate){
// Normalise only whitespace. No character is replaced: a different character or a quote
// cutting through a number is a source disagreement and cannot be turned into a verified quotation.
if(quote==null||candidate==null||quote.SentenceId!=candidate.Id||string.IsNullOrWhiteSpace(quote.Quote)||quote.Quote.Length>1024||string.IsNullOrWhiteSpace(candidate.Text)||candidate.Text.Length>160)throw new IOException("剧情依据缺少对应原句，请核对分析结果；不会建立虚构来源或自动重提。");
// Whitespace is removed from the quote before matching, and its length limit applies after
// removal.
var compact=new string(quote.Quote.Where(character=>!char.IsWhiteSpace(character)).ToArray());if(compact.Length is<1 or>160)throw new IOException("剧情引述超出原句范围，请核对答复，不会截断文字。");
// map records the original index of each non-whitespace character in the sentence, so a match in
// the compacted text can be mapped back to the original sentence.
var map=Enumerable.Range(0,candidate.Text.Length).Where(index=>!char.IsWhiteSpace(candidate.Text[index])).ToArray();var source=new string(map.Select(index=>candidate.Text[index]).ToArray());var start=source.IndexOf(compact,StringComparison.Ordinal);
if(start<0)throw new IOException("引用不对应所标原句：文字、数字或标点不同，请核对答复；只能归位多余空白，不能替换对白或猜改来源。");
// A second match anywhere after the first means the quote is ambiguous, and it is rejected.
if(source.IndexOf(compact,start+1,StringComparison.Ordinal)>=0)throw new IOException("这条引述在原句中有多个相同位置，不能确定唯一对应范围，请核对答复；不会猜选其中一处。");
int end=start+compact.Length;
// Checks whether the match starts or ends in the middle of a number. For example, text "cost 120"
// with quote "20" compacts to "cost120"; the match starts at index 5, source[4] is '1', and the
// quote is rejected. A sign or a decimal point next to a digit counts as part of the number.
var crossesNumberStart=char.IsDigit(compact[0])&&start>0&&(char.IsDigit(source[start-1])||source[start-1] is '+'or'-'or'−'||((source[start-1] is '.'or'．')&&start>1&&char.IsDigit(source[start-2])));
var crossesNumberEnd=char.IsDigit(compact[^1])&&end<source.Length&&(char.IsDigit(source[end])||((source[end] is '.'or'．')&&end+1<source.Length&&char.IsDigit(source[end+1])));
if(crossesNumberStart||crossesNumberEnd)throw new IOException("引述只取了数字的一部分，请核对完整原句；不能把部分数字当作原文金额或数量。");
// Maps the matched range back to the original sentence. For example, text "a b c" with quote "ab"
// gives map [0,2,4] and a match over 0..2, so begin is 0, finish is map[1]+1=3, and the aligned
// quote is "a b".
var begin=map[start];var finish=map[end-1]+1;
var aligned=candidate.Text[begin..finish];
// LayoutAdjusted stays set once it is set, and it is also set whenever alignment changed the text.
return quote with{Quote=aligned,LayoutAdjusted=quote.LayoutAdjusted||aligned!=quote.Quote};
}
/// <summary>
/// Resolves the quote's sentence from the supplied candidates; an unknown id fails before any
/// alignment.
/// </summary>
private static DramaMixQuote Quote(DramaMixQuote quote,IReadOnlyDictionary<Guid,DramaMixCandidate> candidates){if(quote==null||!candidates.TryGetValue(quote.SentenceId,out var candidate))throw new IOException("剧情依据引用了没有提供的原句，请核对答复；不会自动重提。");return NormalizeQuote(quote,candidate);}
}
}
