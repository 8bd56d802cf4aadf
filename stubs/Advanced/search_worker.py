# Stand-in for the program's local material-search helper (action "search"), which scores picture ranges
# against each sentence with a CLIP model: each video is cut into equal ranges of about `interval` seconds
# (4096 ranges in all at most; past that the ranges widen and samplingAdjusted is set), an image is one
# 5 s range, and the frame in the middle of a range is saved and counted into a 12-colour histogram. A
# sentence scores a range by the share of its pixels in the colours the sentence names (红, 蓝, green, ...),
# with the share of the sentence's words found in the file name beside it. Ranges are kept in the work
# folder's index, keyed by path, size, modification time and range count, so only new ones are read.
import hashlib
import json
import os
import re
import struct

from stand_in_media import answer, ffmpeg, progress, request, run

LIMIT = 4096
PALETTE = [
    (("红", "赤", "red"), (220, 40, 40)),
    (("橙", "橘", "orange"), (240, 140, 30)),
    (("黄", "金", "yellow"), (235, 220, 40)),
    (("绿", "green"), (40, 170, 60)),
    (("青", "cyan"), (40, 200, 200)),
    (("蓝", "blue"), (40, 70, 210)),
    (("紫", "purple"), (140, 60, 180)),
    (("粉", "pink"), (240, 150, 190)),
    (("白", "white"), (240, 240, 240)),
    (("黑", "black"), (15, 15, 15)),
    (("灰", "gray", "grey"), (128, 128, 128)),
    (("棕", "褐", "brown"), (120, 75, 40)),
]

req, result = request()
tool = ffmpeg(req)
interval = int(req.get("interval") or 6)
items = req.get("items") or []
queries = req.get("queries") or []
work = os.path.dirname(os.path.abspath(result))
frames = os.path.join(work, "search-frames")
os.makedirs(frames, exist_ok=True)

# Range counts: one a picture, ceil(duration / interval) a video; a total past the limit is shared out
# in proportion, every source keeping at least one range.
wanted = [1 if item.get("image") else max(1, -(-float(item["duration"]) // interval)) for item in items]
wanted = [int(count) for count in wanted]
adjusted = sum(wanted) > LIMIT
if adjusted:
    spare, extra = LIMIT - len(items), sum(count - 1 for count in wanted)
    wanted = [1 + (count - 1) * spare // extra for count in wanted]


def histogram(pixels):
    """Share of the pixels nearest to each palette colour."""
    counts = [0] * len(PALETTE)
    total = len(pixels) // 3
    for index in range(total):
        r, g, b = pixels[index * 3:index * 3 + 3]
        nearest = min(range(len(PALETTE)), key=lambda c: (r - PALETTE[c][1][0]) ** 2 + (g - PALETTE[c][1][1]) ** 2 + (b - PALETTE[c][1][2]) ** 2)
        counts[nearest] += 1
    return [count / max(1, total) for count in counts]


index_path = os.path.join(work, "search-index-v2.json")
try:
    with open(index_path, encoding="utf-8") as handle:
        index = json.load(handle)
except (OSError, ValueError):
    index = {}
segments, fresh = [], 0
for number, (item, count) in enumerate(zip(items, wanted), 1):
    path, duration, image = item["path"], float(item["duration"]), bool(item.get("image"))
    state = os.stat(path)
    key = "%s|%d|%d|%d|%r" % (path, state.st_size, state.st_mtime_ns, count, duration)
    stored = index.get(key)
    if not stored or not all(os.path.isfile(part["picture"]) for part in stored):
        progress("正在建立画面索引 %d/%d · %s" % (number, len(items), os.path.basename(path)))
        stored = []
        for part in range(count):
            start, end = (0.0, 5.0) if image else (duration * part / count, duration * (part + 1) / count)
            at = 0.0 if image else min((start + end) / 2, max(0.0, duration - 0.001))
            picture = os.path.join(frames, hashlib.sha1(("%s|%d" % (key, part)).encode("utf-8")).hexdigest() + ".jpg")
            seek = [] if image else ["-ss", "%.3f" % at]
            pixels, _ = run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y"] + seek + ["-i", path, "-filter_complex",
                             "[0:v]split[a][b];[a]scale=320:320:force_original_aspect_ratio=decrease[p];[b]scale=16:16:flags=area,format=rgb24[h]",
                             "-map", "[p]", "-frames:v", "1", "-q:v", "3", picture,
                             "-map", "[h]", "-frames:v", "1", "-f", "rawvideo", "-"], binary=True)
            if len(pixels) < 3 or not os.path.isfile(picture):
                raise SystemExit("无法读取画面：" + path)
            stored.append({"start": start, "end": end, "picture": picture, "histogram": histogram(pixels)})
            fresh += 1
        index[key] = stored
    segments.extend(dict(part, source=path) for part in stored)
answer(index_path, index)


def words(text):
    """Runs of Latin letters and digits, and single Chinese characters other than 的."""
    return [w for w in re.findall(r"[a-z0-9]+|[\u4e00-\u9fff]", text.lower()) if w != "的"]


progress("正在比对文案与画面")
rows = []
for query in queries:
    text = query["text"].lower()
    named = [c for c, (names, _) in enumerate(PALETTE) if any(name in text for name in names)]
    wanted_words = words(text)
    for segment in segments:
        stem = os.path.splitext(os.path.basename(segment["source"]))[0].lower()
        name = sum(1 for w in wanted_words if w in stem) / len(wanted_words) if wanted_words else 0.0
        colour = sum(segment["histogram"][c] for c in named) / len(named) if named else 0.0
        rows.append(0.8 * colour + 0.2 * name if named else name)
digest = hashlib.sha256(json.dumps([[s["source"], s["start"], s["end"]] for s in segments] + [[q["id"], q["text"]] for q in queries],
                                   ensure_ascii=False).encode("utf-8")).hexdigest()
scores = os.path.join(work, "search-scores-v2-%s.bin" % digest)
with open(scores + ".writing", "wb") as handle:
    handle.write(struct.pack("<%df" % len(rows), *rows))
os.replace(scores + ".writing", scores)
answer(result, {
    "segments": [{"source": s["source"], "start": s["start"], "end": s["end"], "picture": s["picture"]} for s in segments],
    "indexed": len(segments), "newlyIndexed": fresh, "samplingAdjusted": adjusted,
    "queries": [{"id": q["id"]} for q in queries], "scores": scores})
