/*
 * Holds the stored outcome of comparing two media items and the job record that points to it. A
 * result carries scores, local differences, shared regions, matching time ranges and sample
 * frames, and Validate rejects any loaded result whose fields are missing, out of range or too
 * numerous. Every failure surfaces as IOException, so callers can treat a damaged record as
 * unreadable rather than as evidence that the media differ. Jobs keep the result in a separate
 * file referenced by path and hash.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq;
using System.Text.Json.Serialization;
namespace VideoWorkbench;
/// <summary>
/// Each sample names three images, one from each side and their difference, and each image's hash;
/// the hashes default to empty but Validate demands 64 characters.
/// </summary>
internal sealed record MediaComparisonSample(double FirstAt, double SecondAt, double Similarity, string FirstImage, string SecondImage, string DifferenceImage, string FirstImageHash = "", string SecondImageHash = "", string DifferenceImageHash = "");
internal sealed class MediaComparisonResult
{ public string Kind { get; set; } = ""; public int AnalysisVersion { get; set; } public string Summary { get; set; } = "";
 /// <summary>
 /// The all-zero default scores pass validation, since zero is inside the allowed score range.
 /// </summary>
 public MediaComparisonScores Scores { get; set; } = new(0,0,0,0,0);
 public List<MediaComparisonDifference> Differences { get; set; } = new();
 public List<MediaComparisonLocal> LocalRegions { get; set; } = new();
 public List<MediaComparisonRange> CommonRanges { get; set; } = new();
 /// <summary>
 /// A null coverage means none was recorded and is skipped by Validate; a present value must be a
 /// valid score.
 /// </summary>
 public double? FirstAreaCoverage { get; set; }
 public double? SecondAreaCoverage { get; set; }
 public List<MediaComparisonSample> Samples { get; set; } = new();
 public bool Comparable { get; set; } public bool Exact { get; set; } public int FirstSampleCount { get; set; } public int SecondSampleCount { get; set; } public int ReusedSamples { get; set; } public double FirstInterval { get; set; } public double SecondInterval { get; set; } public int FirstWidth { get; set; } public int FirstHeight { get; set; } public int SecondWidth { get; set; } public int SecondHeight { get; set; }
 public List<string> Warnings { get; set; } = new();
 /// <summary>
 /// Checks run cheapest first: version, coverage, overall shape and counts, then each nested list
 /// item by item.
 /// </summary>
 internal void Validate()
 { if(AnalysisVersion<0||AnalysisVersion>100) throw new IOException("检测版本记录不完整，原结果保留，请恢复原任务。");
  if(new[]{FirstAreaCoverage,SecondAreaCoverage}.Any(value=>value.HasValue&&!scoreValue(value.Value))) throw new IOException("区域覆盖记录不完整，不能据此判断未检查的画面。");
  // Kind must be exactly one of two literal values, and every list has a fixed upper count, so a
  // corrupt file cannot inflate memory or the view.
  if((Kind!="图片"&&Kind!="视频")||Summary is null||Summary.Length>1000||Scores is null||new[]{Scores.Overall,Scores.Structure,Scores.Color,Scores.Detail,Scores.Pixel}.Any(value=>!scoreValue(value))||Differences is null||Differences.Count>32||LocalRegions is null||LocalRegions.Count>16||CommonRanges is null||CommonRanges.Count>24||Samples is null||Samples.Count>24||Warnings is null||Warnings.Count>100||Warnings.Any(text=>text is null||text.Length>1000))
  throw new IOException("比较结果不完整或超过范围，请恢复原任务，不会把无效结果解释为素材不同。");
  // A comparable result must carry real frame sizes of at least one pixel and at least one sample;
  // non-comparable results may leave these at zero.
  if(FirstSampleCount<0||FirstSampleCount>480||SecondSampleCount<0||SecondSampleCount>480||ReusedSamples<0||ReusedSamples>960||!double.IsFinite(FirstInterval)||FirstInterval<0||!double.IsFinite(SecondInterval)||SecondInterval<0||(Comparable&&(FirstWidth<1||FirstHeight<1||SecondWidth<1||SecondHeight<1||Samples.Count==0)))
   throw new IOException("比较结果不完整或超过范围，请恢复原任务，不会把无效结果解释为素材不同。");
  // Region checks throw ArgumentException, which is rewrapped as IOException with the original
  // kept as inner exception, so callers only need to catch one type.
  foreach(var item in Differences) { try { item.Region.Validate(1e-06); } catch(ArgumentException error) { throw new IOException("局部差异记录不完整。", error); } if(!scoreValue(item.Difference)||item.Note.Length>1000) throw new IOException("局部差异记录不完整。"); }
  foreach(var item in LocalRegions){ try { item.First.Validate(1e-06);item.Second.Validate(1e-06); } catch(ArgumentException error) { throw new IOException("共同区域记录不完整。", error); } if(!scoreValue(item.Similarity)||item.Note.Length>1000) throw new IOException("共同区域记录不完整。");}
  // Each common range must run forward on both sides, have a speed ratio between 0.2 and 5, and
  // rest on at least two matched samples.
  foreach(var item in CommonRanges) if(new[]{item.FirstStart,item.FirstEnd,item.SecondStart,item.SecondEnd,item.SpeedRatio}.Any(value=>!double.IsFinite(value))||item.FirstStart<0||item.SecondStart<0||item.FirstEnd<=item.FirstStart||item.SecondEnd<=item.SecondStart||item.SpeedRatio is<.2 or>5||!scoreValue(item.Similarity)||item.MatchedSamples<2||item.Note.Length>1000)throw new IOException("共同片段记录不完整，不能据此判断未比较的范围。");
  foreach(var item in Samples)if(!double.IsFinite(item.FirstAt)||item.FirstAt<0||!double.IsFinite(item.SecondAt)||item.SecondAt<0||!scoreValue(item.Similarity)||string.IsNullOrWhiteSpace(item.FirstImage)||string.IsNullOrWhiteSpace(item.SecondImage)||string.IsNullOrWhiteSpace(item.DifferenceImage)||item.FirstImageHash.Length!=64||item.SecondImageHash.Length!=64||item.DifferenceImageHash.Length!=64)throw new IOException("对应画面的对照文件记录不完整。");
 }
 /// <summary>
 /// Rejects NaN and infinities before the range test: 100 passes, 100.0001 and -0.1 fail.
 /// </summary>
 internal static bool scoreValue(double value) => double.IsFinite(value) && value is >= 0 and <= 100;
}
internal sealed class MediaComparisonJob
{ public Guid Id { get; set; } = Guid.NewGuid(); public MediaComparisonSource First { get; set; } = null!; public MediaComparisonSource Second { get; set; } = null!;
 public string Fingerprint { get; set; } = ""; public string State { get; set; } = "待处理"; public string Error { get; set; } = ""; public MediaComparisonOptions Options { get; set; } = new();
 /// <summary>
 /// Result is excluded from JSON, so the job stores only the result's file name and hash.
 /// </summary>
 public DateTimeOffset Created { get; set; } = DateTimeOffset.UtcNow; public string ResultFile { get; set; } = ""; public string ResultHash { get; set; } = ""; [JsonIgnore] public MediaComparisonResult? Result { get; set; }
 /// <summary>
 /// Label reads First.Name and Second.Name, so it needs both sources to be set.
 /// </summary>
 [JsonIgnore] public string Label => First.Name + " ↔ " + Second.Name + " · " + State; public override string ToString() => Label;
}
