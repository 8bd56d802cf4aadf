# Stand-in for the program's subtitle-removal helper (action "clean"), which needs text detection and
# an inpainting model: the whole request box is the mask, and ffmpeg's removelogo fills it from the
# pixels around it. A preview gives the mask and one repaired frame at the request's time.
import os

from stand_in_media import VIDEO_OUTPUT, answer, box_pixels, ffmpeg, progress, request, run, video_size

req, result = request()
tool, video, output = ffmpeg(req), req["video"], req["output"]
width, height = video_size(tool, video)
left, top, w, h = box_pixels(req.get("box"), width, height)
folder = os.path.dirname(os.path.abspath(output))
os.makedirs(folder, exist_ok=True)
mask = os.path.join(folder, "字幕遮罩.png")
run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-f", "lavfi", "-i", "color=black:s=%dx%d" % (width, height),
     "-vf", "drawbox=x=%d:y=%d:w=%d:h=%d:color=white:t=fill,format=gray" % (left, top, w, h), "-frames:v", "1", mask])
warnings = ["未识别文字，整块框选区域按背景修补。"]
if req.get("preview"):
    preview = os.path.join(folder, "修复预览.png")
    progress("正在生成修复预览")
    run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-ss", "%.3f" % float(req.get("at") or 0), "-i", video,
         "-vf", "removelogo=f=%s" % mask.replace(":", "\\:"), "-frames:v", "1", preview])
    answer(result, {"mask": mask, "preview": preview, "warnings": warnings})
else:
    progress("正在清除字幕区域")
    temporary = output + ".partial.mp4"
    run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", video, "-map", "0:v:0",
         "-vf", "removelogo=f=%s" % mask.replace(":", "\\:")] + VIDEO_OUTPUT + [temporary])
    os.replace(temporary, output)
    answer(result, {"output": output, "warnings": warnings})
