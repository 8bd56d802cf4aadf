# Stand-in for the program's person-cutout helper (action "cutout"), which needs a matting model: the
# kept person is what inside the request's box differs in colour from the background, whose colour is
# the average of the first frame outside the box (ffmpeg's colorkey removes it). The rest of the frame
# is blurred (mode "background") or replaced by the request's picture (mode "cutout").
import os

from stand_in_media import answer, box_pixels, ffmpeg, progress, request, run, video_size

req, result = request()
tool, video, output, mode = ffmpeg(req), req["video"], req["output"], req.get("mode") or "background"
width, height = video_size(tool, video)
left, top, w, h = box_pixels(req.get("box") or [0.25, 0.1, 0.5, 0.9], width, height)
size = 64
frame, _ = run([tool, "-hide_banner", "-nostdin", "-v", "error", "-i", video, "-frames:v", "1", "-vf",
                "scale=%d:%d:flags=area,format=rgb24" % (size, size), "-f", "rawvideo", "-"], binary=True)
outside = [frame[(row * size + column) * 3:(row * size + column) * 3 + 3] for row in range(size) for column in range(size)
           if not (left <= column * width / size < left + w and top <= row * height / size < top + h)]
if len(frame) < size * size * 3 or not outside:
    raise SystemExit("框选区域过大，无法判断背景")
colour = "0x%02x%02x%02x" % tuple(sum(p[k] for p in outside) // len(outside) for k in range(3))
person = "[0:v]crop=%d:%d:%d:%d,format=rgba,colorkey=%s:0.3:0.1[person]" % (w, h, left, top, colour)
arguments = [tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", video]
if mode == "cutout":
    if not os.path.isfile(req.get("background") or ""):
        raise SystemExit("找不到替换背景图片")
    arguments += ["-loop", "1", "-i", req["background"], "-filter_complex", person +
                  ";[1:v]scale=%d:%d:force_original_aspect_ratio=increase,crop=%d:%d,setsar=1[back]" % (width, height, width, height) +
                  ";[back][person]overlay=%d:%d:shortest=1,format=yuv420p[v]" % (left, top)]
else:
    arguments += ["-filter_complex", person + ";[0:v]boxblur=20:2[back];[back][person]overlay=%d:%d,format=yuv420p[v]" % (left, top)]
progress("正在分离人物与背景")
os.makedirs(os.path.dirname(os.path.abspath(output)), exist_ok=True)
run(arguments + ["-map", "[v]", "-map", "0:a?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-c:a", "copy", output])
answer(result, {"output": output, "warnings": ["未识别人物轮廓，只保留框选区域内与背景颜色不同的部分。"]})
