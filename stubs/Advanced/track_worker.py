# Stand-in for the program's person-tracking helper (action "track"), which needs a person detector:
# with no detector the frame is fixed on the request's box, cut to the request's ratio and zoom by
# ffmpeg, so the framing follows the box, not the person.
import os

from stand_in_media import VIDEO_OUTPUT, answer, box_pixels, ffmpeg, progress, request, run, video_size

req, result = request()
tool, video, output = ffmpeg(req), req["video"], req["output"]
width, height = video_size(tool, video)
left, top, w, h = box_pixels(req.get("box") or [0.25, 0.25, 0.5, 0.5], width, height)
ratio, zoom = float(req.get("ratio") or width / height), max(1.0, float(req.get("zoom") or 1))
# The largest window of the wanted ratio that fits the frame, made smaller by the zoom, centred on the box.
crop_h = min(height, width / ratio) / zoom
crop_w = crop_h * ratio
cx, cy = left + w / 2, top + h / 2
x = min(max(0, cx - crop_w / 2), width - crop_w)
y = min(max(0, cy - crop_h / 2), height - crop_h)
out_h = int(min(height, width / ratio)) // 2 * 2
out_w = int(out_h * ratio) // 2 * 2
progress("正在按框选位置取景")
os.makedirs(os.path.dirname(os.path.abspath(output)), exist_ok=True)
run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", video, "-map", "0:v:0", "-vf",
     "crop=%d:%d:%d:%d,scale=%d:%d,setsar=1" % (int(crop_w), int(crop_h), int(x), int(y), out_w, out_h)] + VIDEO_OUTPUT + [output])
answer(result, {"output": output, "warnings": ["未检测人物，取景固定在框选位置。"]})
