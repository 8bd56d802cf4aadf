# Stand-in for the program's caption-extraction helper (action "ocr"), which needs a text recogniser:
# ffmpeg reads the request's box ten times a second as small grey pictures; a caption is a stretch in
# which the box shows sharp detail (text strokes), cut where the picture in the box changes. No text is
# recognised: each caption comes back with empty text and zero confidence, for the user to fill in.
from stand_in_media import answer, box_pixels, ffmpeg, progress, request, run, video_size

WIDTH, HEIGHT, RATE = 96, 24, 10
req, result = request()
tool, video = ffmpeg(req), req["video"]
duration = float(req.get("duration") or 0)
width, height = video_size(tool, video)
left, top, w, h = box_pixels(req.get("box"), width, height)
progress("正在查找字幕出现的时间")
data, _ = run([tool, "-hide_banner", "-nostdin", "-v", "error", "-i", video, "-an", "-vf",
               "fps=%d,crop=%d:%d:%d:%d,scale=%d:%d:flags=area,format=gray" % (RATE, w, h, left, top, WIDTH, HEIGHT), "-f", "rawvideo", "-"], binary=True)
step = WIDTH * HEIGHT
frames = [data[i:i + step] for i in range(0, len(data) - step + 1, step)]


def detail(picture):
    """Share of neighbouring pixel pairs in a row whose brightness differs strongly: text strokes."""
    edges = sum(1 for row in range(HEIGHT) for column in range(WIDTH - 1)
                if abs(picture[row * WIDTH + column] - picture[row * WIDTH + column + 1]) > 40)
    return edges / (HEIGHT * (WIDTH - 1))


def change(first, second):
    return sum(abs(a - b) for a, b in zip(first, second)) / step


cues, start = [], None
for index, picture in enumerate(frames + [None]):
    text = picture is not None and detail(picture) > 0.01
    # A caption ends where the box loses its detail or its picture changes (the next line replaces it).
    if start is not None and (not text or change(frames[index - 1], picture) > 12):
        end = min(index / RATE, duration or index / RATE)
        if end - start / RATE >= 0.3:
            cues.append({"start": round(start / RATE, 3), "end": round(end, 3), "text": "", "confidence": 0.0})
        start = None
    if text and start is None:
        start = index
progress("找到 %d 段字幕" % len(cues))
answer(result, {"cues": cues, "warnings": ["未识别文字，请按画面逐句填写字幕内容。"] if cues else ["框选区域内没有找到字幕。"]})
