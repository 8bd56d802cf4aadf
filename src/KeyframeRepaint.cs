/*
 * Builds the request body for a cloud video-to-video edit from a repaint session. Reframe and
 * angle modes send only the video URL with a fixed prompt wrapper. Every other mode validates one
 * to five edited keyframes and embeds each one as a base64 data URI with its position.
 */
namespace VideoWorkbench;

sealed record RepaintFrame(string Path,string Sha256,double Seconds);

static class KeyframeRepaint
{
 internal static async Task<object> PayloadAsync(string url,TimelineRepaintSession session,CancellationToken token)
 {
  if(session.Mode=="reframe")return new{model="aleph2",videoUri=url,promptText="向原画面外扩展场景："+session.Prompt+"。保留原人物和中央主体，保持动作时序，新增合理的周围空间，不以裁切或拉伸替代扩景，不生成字幕。",ratio=session.TargetRatio,outputFormat="mp4"};
  if(session.Mode=="angle")return new{model="aleph2",videoUri=url,promptText="重新拍摄这个镜头，"+session.Prompt+"。保持人物身份、动作顺序和事件，改变摄像机视角；不使用简单裁切代替新视角，不生成文字。",outputFormat="mp4"};
  if(session.Frames.Count is<1 or>5)throw new IOException("请添加1至5张改好的关键帧，并填写它们在短段中的位置。");
  var frames=new List<object>();
  foreach(var frame in session.Frames)
  {
   // Positions must lie in [0, End−Start): a segment from 10 to 14 seconds allows 0 up to just
   // under 4. Each file must still exist, be at most 5,000,000 bytes and match its recorded hash.
   if(!double.IsFinite(frame.Seconds)||frame.Seconds<0||frame.Seconds>=session.End-session.Start||!File.Exists(frame.Path)||new FileInfo(frame.Path).Length>5_000_000||await ProjectTransport.HashAsync(frame.Path,token)!=frame.Sha256)throw new IOException("关键帧位置或文件已变化，请重新选择。");
   var probe=await new Transcoder().ProbeAsync(frame.Path,token);if(probe.Kind!=MediaKind.Image)throw new IOException("关键帧必须是图片。");
   var extension=Path.GetExtension(frame.Path).ToLowerInvariant();var mime=extension==".png"?"image/png":extension is ".jpg"or".jpeg"?"image/jpeg":extension==".webp"?"image/webp":throw new IOException("关键帧支持PNG、JPEG和WebP。");
   frames.Add(new{position=frame.Seconds,uri="data:"+mime+";base64,"+Convert.ToBase64String(await File.ReadAllBytesAsync(frame.Path,token))});
  }
  return new{model="aleph2",videoUri=url,promptText=session.Prompt,references=frames,outputFormat="mp4"};
 }
}
