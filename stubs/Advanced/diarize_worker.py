# Stand-in for the program's speaker-separation helper (action "diarize"), which needs a speaker model:
# the speech stretches come from ffmpeg's silencedetect, and each is given to a speaker by grouping
# the stretches on their zero-crossing rate (a plain measure of pitch and timbre), computed from the audio.
import math

from stand_in_media import answer, ffmpeg, pcm, progress, request, silences, speech

req, result = request()
wanted = int(req.get("speakers") or 0)
tool = ffmpeg(req)
progress("正在查找说话段落")
silent, duration = silences(tool, req["audio"], -35.0, 0.3)
regions = [r for r in speech(silent, duration, 0.1)]
rate = 16000
samples = pcm(tool, req["audio"], rate)
features = []
for start, end in regions:
    part = samples[int(start * rate):int(end * rate)]
    crossings = sum(1 for a, b in zip(part, part[1:]) if (a < 0) != (b < 0))
    features.append(math.log(1 + crossings / max(1e-6, len(part) / rate)))


def cluster(values, k):
    """One-dimensional k-means from evenly spread starting centres; returns labels and centres."""
    ordered = sorted(values)
    centres = [ordered[int((i + 0.5) * len(ordered) / k)] for i in range(k)]
    labels = [0] * len(values)
    for _ in range(50):
        labels = [min(range(k), key=lambda c: abs(v - centres[c])) for v in values]
        moved = [sum(v for v, l in zip(values, labels) if l == c) / max(1, labels.count(c)) if c in labels else centres[c] for c in range(k)]
        if moved == centres:
            break
        centres = moved
    return labels, centres


warnings = []
if not regions:
    labels, centres, count = [], [], 0
    warnings.append("没有检测到人声。")
else:
    if wanted > 0:
        count = min(wanted, len(regions))
    else:
        # Two voices are told apart only when their rates differ clearly (more than 15 %).
        count = 1
        if len(regions) > 1:
            two, middle = cluster(features, 2)
            if len(set(two)) == 2 and abs(middle[0] - middle[1]) > math.log(1.15):
                count = 2
    labels, centres = cluster(features, count) if count > 1 else ([0] * len(regions), [sum(features) / len(features)])
names, segments = {}, []
for (start, end), label, value in zip(regions, labels, features):
    # Speakers are numbered in the order they first talk.
    names.setdefault(label, "说话人%d" % (len(names) + 1))
    others = [abs(value - c) for i, c in enumerate(centres) if i != label]
    own = abs(value - centres[label])
    confidence = 1.0 if not others else max(0.0, min(1.0, 1 - own / (own + min(others) + 1e-9)))
    segments.append({"start": round(start, 3), "end": round(min(end, duration), 3), "speaker": names[label], "confidence": round(confidence, 3)})
progress("已区分 %d 个说话人" % len(names))
answer(result, {"segments": segments, "speakers": len(names), "warnings": warnings})
