# Stand-in for the program's body check before an identity-tracked full-body character swap (action
# "character-check"), which needs face identity and matting models: the body is what inside the request's
# box differs in colour from the background, whose colour is the average of the frame at "at" outside the
# box (ffmpeg's colorkey removes it). The body mask of every frame goes to the answer's originalMaskCache.
import os

from stand_in_media import answer, box_pixels, ffmpeg, progress, request, run, video_size

req, result = request()
tool, video, folder = ffmpeg(req), req["video"], req["output"]
width, height = video_size(tool, video)
left, top, w, h = box_pixels(req.get("box"), width, height)
at = "%.3f" % max(0.0, float(req.get("at") or 0))
size = 64
frame, _ = run([tool, "-hide_banner", "-nostdin", "-v", "error", "-ss", at, "-i", video, "-frames:v", "1", "-vf",
                "scale=%d:%d:flags=area,format=rgb24" % (size, size), "-f", "rawvideo", "-"], binary=True)
if len(frame) < size * size * 3:
    raise SystemExit("无法读取所选位置的画面")
outside = [frame[(row * size + column) * 3:(row * size + column) * 3 + 3] for row in range(size) for column in range(size)
           if not (left <= column * width / size < left + w and top <= row * height / size < top + h)]
if not outside:
    raise SystemExit("框选区域过大，无法判断背景")
colour = "0x%02x%02x%02x" % tuple(sum(p[k] for p in outside) // len(outside) for k in range(3))
progress("正在检查所选人物的身体范围")
cache = os.path.join(folder, "原人物遮罩")
os.makedirs(cache, exist_ok=True)
mask = os.path.join(cache, "遮罩.mkv")
run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", video, "-map", "0:v:0", "-vf",
     "crop=%d:%d:%d:%d,format=rgba,colorkey=%s:0.3:0.1,alphaextract,pad=%d:%d:%d:%d:black" % (w, h, left, top, colour, width, height, left, top),
     "-c:v", "ffv1", "-pix_fmt", "gray", mask])
# The chosen person has to stand in the box at "at": at least 1% of the box is body there.
seen, _ = run([tool, "-hide_banner", "-nostdin", "-v", "error", "-ss", at, "-i", mask, "-frames:v", "1", "-vf",
               "crop=%d:%d:%d:%d,format=gray" % (w, h, left, top), "-f", "rawvideo", "-"], binary=True)
if sum(1 for value in seen if value > 127) < w * h // 100:
    raise SystemExit("框选范围内没有找到所选人物，请重新框选。")
answer(result, {"originalMaskCache": cache, "warnings": ["未识别人物身份，身体范围为框选区域内与背景颜色不同的部分。"]})
