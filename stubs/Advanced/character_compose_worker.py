# Stand-in for the program's helper that blends a character swap back into the original (action
# "character-compose"), which needs matting models for the person's edges: ffmpeg puts the changed clip's
# picture, scaled to the original frame, over the original inside the request's box, or for an
# identity-tracked full-body swap where the character check's body mask (originalMaskCache) is white.
# The original's sound and length are kept.
import os

from stand_in_media import VIDEO_OUTPUT, answer, box_pixels, ffmpeg, progress, request, run, video_size

# The composition revision the program expects; the full-body mask composition is the next one.
REVISION = 6

req, result = request()
tool, video, changed, output = ffmpeg(req), req["video"], req["changed"], req["output"]
width, height = video_size(tool, video)
body = req.get("targetEmbeddings") is not None and req.get("faceOnly", True) is False
# A changed clip a little shorter than the original holds its last picture; the original's end ends the result.
picture = "[1:v]scale=%d:%d,setsar=1,tpad=stop_mode=clone:stop_duration=1" % (width, height)
arguments = [tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", video, "-i", changed]
if body:
    mask = os.path.join(req.get("originalMaskCache") or "", "遮罩.mkv")
    if not os.path.isfile(mask):
        raise SystemExit("所选人物的身体检查记录不完整")
    arguments += ["-i", mask, "-filter_complex", picture + "[c];[2:v]scale=%d:%d,format=gray,tpad=stop_mode=clone:stop_duration=1[m];"
                  "[c][m]alphamerge[b];[0:v][b]overlay=0:0:shortest=1,format=yuv420p[v]" % (width, height)]
else:
    left, top, w, h = box_pixels(req.get("box"), width, height)
    arguments += ["-filter_complex", picture + ",crop=%d:%d:%d:%d[c];[0:v][c]overlay=%d:%d:shortest=1[v]" % (w, h, left, top, left, top)]
progress("正在把替换画面合回原片")
os.makedirs(os.path.dirname(os.path.abspath(output)), exist_ok=True)
run(arguments + ["-map", "[v]"] + VIDEO_OUTPUT + [output])
answer(result, {"output": output, "revision": REVISION + 1 if body else REVISION,
                "warnings": ["未识别人物边缘，替换画面按" + ("身体范围" if body else "框选区域") + "合成。"]})
