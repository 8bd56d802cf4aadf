# Stand-in for the program's privacy-cover helper (action "privacy" with mode blur or mosaic), which
# would follow faces with a model: ffmpeg blurs or pixelates the request's box for the whole clip.
import os

from stand_in_media import VIDEO_OUTPUT, answer, box_pixels, ffmpeg, progress, request, run, video_size

req, result = request()
mode = req.get("mode") or "blur"
if mode not in ("blur", "mosaic"):
    raise SystemExit("人物抠像需要本机抠像模型，当前无法处理。")
tool, video, output = ffmpeg(req), req["video"], req["output"]
width, height = video_size(tool, video)
left, top, w, h = box_pixels(req.get("box"), width, height)
cover = "boxblur=20:2" if mode == "blur" else "scale=max(2\\,trunc(iw/16)*2):-2:flags=area,scale=%d:%d:flags=neighbor" % (w, h)
progress("正在遮挡所选区域")
os.makedirs(os.path.dirname(os.path.abspath(output)), exist_ok=True)
run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", video, "-filter_complex",
     "[0:v]split[a][b];[b]crop=%d:%d:%d:%d,%s[c];[a][c]overlay=%d:%d[v]" % (w, h, left, top, cover, left, top),
     "-map", "[v]"] + VIDEO_OUTPUT + [output])
answer(result, {"output": output, "warnings": ["未识别人物，遮挡固定在框选区域。"]})
