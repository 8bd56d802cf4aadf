# Stand-in for the program's forced-alignment helper (action "align"), which needs an acoustic model:
# each caption is fitted to the sound heard inside its range (ffmpeg's silencedetect), and its words
# (single characters, or runs of Latin letters and digits) are spread over that range by their length.
import re

from stand_in_media import answer, ffmpeg, progress, request, silences, speech

req, result = request()
progress("正在对齐字幕与人声")
silent, duration = silences(ffmpeg(req), req["audio"], -35.0, 0.15)
regions = speech(silent, duration, 0.03)
cues, warnings, count = [], [], 0
for index, cue in enumerate(req.get("cues") or []):
    start, end, text = float(cue["start"]), float(cue["end"]), cue.get("text") or ""
    heard = [(max(start, a), min(end, b)) for a, b in regions if min(end, b) - max(start, a) > 0]
    coverage = sum(b - a for a, b in heard) / max(1e-9, end - start)
    if heard and heard[-1][1] - heard[0][0] >= 0.034:
        start, end = heard[0][0], heard[-1][1]
    else:
        warnings.append("第%d句没有检测到人声，保留原时间。" % (index + 1))
    units = re.findall(r"\s*(?:[A-Za-z0-9']+|\S)\s*", text)
    if "".join(units) != text or not units:
        units = [text] if text else []
    total = sum(len(u.strip()) or 1 for u in units)
    words, cursor = [], start
    for unit in units:
        step = (end - start) * (len(unit.strip()) or 1) / total
        words.append({"text": unit, "start": round(cursor, 4), "end": round(cursor + step, 4), "confidence": round(min(1.0, coverage), 3)})
        cursor += step
    if words:
        words[-1]["end"] = round(end, 4)
    if any(w["end"] <= w["start"] for w in words):
        words = [{"text": text, "start": round(start, 4), "end": round(end, 4), "confidence": round(min(1.0, coverage), 3)}]
    count += len(words)
    cues.append({"id": cue["id"], "start": round(start, 4), "end": round(end, 4), "words": words})
progress("已对齐 %d 句" % len(cues))
answer(result, {"cues": cues, "acousticWords": count, "warnings": warnings})
