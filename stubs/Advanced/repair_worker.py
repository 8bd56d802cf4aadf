# Stand-in for the program's picture-repair helper (action "repair"), which needs a restoration model:
# ffmpeg denoises (hqdn3d), enlarges by the request's scale (lanczos) and sharpens (unsharp); a video
# keeps its length and its sound.
import os

from stand_in_media import answer, ffmpeg, progress, request, run

req, result = request()
source, output, scale = req["source"], req["output"], int(req.get("scale") or 1)
os.makedirs(os.path.dirname(os.path.abspath(output)), exist_ok=True)
picture = "hqdn3d=2:1.5:3:3,scale=trunc(iw*%d/2)*2:trunc(ih*%d/2)*2:flags=lanczos,unsharp=5:5:0.8" % (scale, scale)
temporary = output + ".partial" + os.path.splitext(output)[1]
progress("正在修复画质")
arguments = [ffmpeg(req), "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", source, "-vf", picture]
if req.get("image"):
    arguments += ["-frames:v", "1", temporary]
else:
    arguments += ["-map", "0:v:0", "-map", "0:a?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "copy", temporary]
run(arguments)
os.replace(temporary, output)
answer(result, {"output": output})
