# Stand-in for the program's comparison-preview helper (action "media-thumbnail"): ffmpeg saves one
# picture of the source (a tenth of the way into a video) as the PNG the request names.
import os

from stand_in_media import answer, ffmpeg, progress, request, run

req, result = request()
source, output = req["source"], req["output"]
progress("正在生成素材预览")
at = float(source.get("duration") or 0) * 0.1 if source.get("kind") == "Video" else 0.0
os.makedirs(os.path.dirname(os.path.abspath(output)), exist_ok=True)
temporary = output + ".writing.png"
run([ffmpeg(req), "-hide_banner", "-nostdin", "-v", "error", "-y", "-ss", "%.3f" % at, "-i", source["path"],
     "-frames:v", "1", "-vf", "scale='min(640,iw)':-2", temporary])
os.replace(temporary, output)
answer(result, {"thumbnail": output})
