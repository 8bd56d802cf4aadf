# Stand-in for the program's two-source comparison helper (action "media-compare"): ffmpeg reads
# evenly spaced frames of each chosen range and region as 32x32 colour pictures; each frame of the
# first is matched with the closest frame of the second, and the scores, shared ranges and
# side-by-side pictures are computed from those frames.
import hashlib
import os

from stand_in_media import answer, ffmpeg, progress, request, run

SIZE = 32
req, result = request()
tool = ffmpeg(req)
first, second, options = req["first"], req["second"], req.get("options") or {}
video = first.get("kind") == "Video"
output = req["output"]
os.makedirs(output, exist_ok=True)


def crop(region):
    region = region or {}
    x, y = float(region.get("x", 0)), float(region.get("y", 0))
    w, h = float(region.get("width", 1)), float(region.get("height", 1))
    return "crop=iw*%.6f:ih*%.6f:iw*%.6f:ih*%.6f" % (w, h, x, y)


def frames(source, region, start, end, wanted, label):
    """Evenly spaced frames of [start, end] as (time, 32x32 RGB bytes)."""
    arguments = [tool, "-hide_banner", "-nostdin", "-v", "error"]
    if video:
        span = max(end - start, 0.04)
        count = max(2, min(wanted, int(span * 4) + 1))
        interval = span / count
        arguments += ["-ss", "%.3f" % start, "-t", "%.3f" % span, "-i", source["path"], "-an", "-vf",
                      "fps=%.6f,%s,scale=%d:%d:flags=area,format=rgb24" % (1 / interval, crop(region), SIZE, SIZE)]
    else:
        interval = 0.0
        arguments += ["-i", source["path"], "-frames:v", "1", "-vf", "%s,scale=%d:%d:flags=area,format=rgb24" % (crop(region), SIZE, SIZE)]
    data, _ = run(arguments + ["-f", "rawvideo", "-"], binary=True)
    step = SIZE * SIZE * 3
    pictures = [data[i:i + step] for i in range(0, len(data) - step + 1, step)]
    progress("%s取样 %d/%d" % (label, len(pictures), len(pictures)))
    return [(min(end, start + (i + 0.5) * interval) if video else 0.0, p) for i, p in enumerate(pictures)], interval


def grey(picture):
    return [(picture[i] * 299 + picture[i + 1] * 587 + picture[i + 2] * 114) // 1000 for i in range(0, len(picture), 3)]


def scores(a, b):
    """Structure (gradient signs), colour (channel means), detail (gradient strength) and pixel
    (mean absolute difference), each 0..100."""
    ga, gb = grey(a), grey(b)
    def gradients(g):
        return [g[r * SIZE + c + 1] - g[r * SIZE + c] for r in range(SIZE) for c in range(SIZE - 1)]
    da, db = gradients(ga), gradients(gb)
    structure = 100.0 * sum((x > 0) == (y > 0) for x, y in zip(da, db)) / len(da)
    colour = 100.0 - sum(abs(sum(a[k::3]) - sum(b[k::3])) for k in range(3)) / (3 * 255.0 * SIZE * SIZE) * 100
    ea, eb = sum(map(abs, da)) / len(da), sum(map(abs, db)) / len(db)
    detail = 100.0 * (min(ea, eb) + 1) / (max(ea, eb) + 1)
    pixel = 100.0 - sum(abs(x - y) for x, y in zip(ga, gb)) / (255.0 * len(ga)) * 100
    overall = (structure + colour + detail + pixel) / 4
    return overall, structure, colour, detail, pixel


first_start, first_end = float(options.get("firstStart", 0)), float(options.get("firstEnd", 0) or first.get("duration") or 0)
second_start, second_end = float(options.get("secondStart", 0)), float(options.get("secondEnd", 0) or second.get("duration") or 0)
wanted = max(2, min(480, int(options.get("maxSamples") or 240)))
threshold = float(options.get("matchThreshold") or 0.88) * 100
progress("正在读取第一段")
a_frames, a_interval = frames(first, options.get("firstRegion"), first_start, first_end, wanted, "第一段")
progress("正在读取第二段")
b_frames, b_interval = frames(second, options.get("secondRegion"), second_start, second_end, wanted, "第二段")
comparable = bool(a_frames and b_frames)
matches = []
progress("正在查找对应画面")
for at, picture in a_frames:
    best = max(((scores(picture, other), other_at) for other_at, other in b_frames), key=lambda item: item[0][0], default=None)
    if best:
        matches.append((at, best[1], best[0]))
# Shared ranges: runs of matches above the threshold whose second-side times move forward.
ranges, run_ = [], []
for match in matches + [None]:
    if match and match[2][0] >= threshold and (not run_ or match[1] > run_[-1][1]):
        run_.append(match)
        continue
    if len(run_) >= 2:
        fs, fe, ss, se = run_[0][0], run_[-1][0], run_[0][1], run_[-1][1]
        ratio = (fe - fs) / (se - ss) if se > ss else 0
        if fe > fs and se > ss and 0.2 <= ratio <= 5:
            ranges.append({"firstStart": round(fs, 3), "firstEnd": round(fe, 3), "secondStart": round(ss, 3), "secondEnd": round(se, 3),
                           "speedRatio": round(ratio, 3), "similarity": round(sum(m[2][0] for m in run_) / len(run_), 2),
                           "matchedSamples": len(run_), "static": False, "note": "连续%d帧相近" % len(run_)})
    run_ = [match] if match and match[2][0] >= threshold else []
ranges = ranges[:24]
averages = [sum(m[2][k] for m in matches) / len(matches) if matches else 0.0 for k in range(5)]


def picture(source, region, at, path):
    arguments = [tool, "-hide_banner", "-nostdin", "-v", "error", "-y"]
    if video:
        arguments += ["-ss", "%.3f" % at]
    run(arguments + ["-i", source["path"], "-frames:v", "1", "-vf", "%s,scale=320:180:force_original_aspect_ratio=decrease,pad=320:180:(ow-iw)/2:(oh-ih)/2" % crop(region), path])


def digest(path):
    with open(path, "rb") as handle:
        return hashlib.sha256(handle.read()).hexdigest()


samples = []
chosen = sorted(matches, key=lambda m: -m[2][0])[:6] if matches else []
for number, (at, other_at, score) in enumerate(sorted(chosen), 1):
    names = [os.path.join(output, "对照%d_%s.png" % (number, side)) for side in ("第一份", "第二份", "差异")]
    picture(first, options.get("firstRegion"), at, names[0])
    picture(second, options.get("secondRegion"), other_at, names[1])
    run([tool, "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", names[0], "-i", names[1], "-filter_complex",
         "[0][1]blend=all_mode=difference", "-frames:v", "1", names[2]])
    samples.append({"firstAt": round(at, 3), "secondAt": round(other_at, 3), "similarity": round(score[0], 2),
                    "firstImage": names[0], "secondImage": names[1], "differenceImage": names[2],
                    "firstImageHash": digest(names[0]), "secondImageHash": digest(names[1]), "differenceImageHash": digest(names[2])})
exact = bool(first.get("sha256")) and first.get("sha256") == second.get("sha256")
summary = ("两份素材为同一文件。" if exact else "画面整体相近度 %.1f / 100，找到 %d 段共同片段。" % (averages[0], len(ranges))) if comparable else "没有读到可比较的画面。"
answer(result, {
    "kind": "视频" if video else "图片", "analysisVersion": 0, "summary": summary,
    "scores": {"overall": round(averages[0], 2), "structure": round(averages[1], 2), "color": round(averages[2], 2), "detail": round(averages[3], 2), "pixel": round(averages[4], 2)},
    "differences": [], "localRegions": [], "commonRanges": ranges, "samples": samples,
    "comparable": comparable, "exact": exact, "firstSampleCount": len(a_frames), "secondSampleCount": len(b_frames), "reusedSamples": 0,
    "firstInterval": round(a_interval, 4), "secondInterval": round(b_interval, 4),
    "firstWidth": int(first.get("width") or 0), "firstHeight": int(first.get("height") or 0),
    "secondWidth": int(second.get("width") or 0), "secondHeight": int(second.get("height") or 0),
    "warnings": ["局部差异与共同区域未检查。"]})
