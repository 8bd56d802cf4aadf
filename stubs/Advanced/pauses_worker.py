# Stand-in for the program's pause-detection helper (action "pauses"): the long pauses come from
# ffmpeg's silencedetect on the voice audio; the start and the end of the audio are left as they are.
from stand_in_media import answer, ffmpeg, progress, request, silences

req, result = request()
retain = float(req.get("retain", 0.3))
minimum = float(req.get("minimum", 0.6))
progress("正在检查人声停顿")
silent, duration = silences(ffmpeg(req), req["audio"], -35.0, minimum)
windows = []
for start, end in silent:
    # A pause that touches the start or the end of the audio is the lead-in or the tail: kept.
    if start <= 0.01 or end >= duration - 0.01:
        continue
    # Half of the breathing gap stays on each side of the cut.
    cut_start, cut_end = start + retain / 2, end - retain / 2
    if cut_end - cut_start >= 0.05:
        windows.append({"start": round(cut_start, 3), "end": round(cut_end, 3), "selected": True})
progress("找到 %d 处停顿" % len(windows))
answer(result, {"windows": windows, "duration": round(duration, 3)})
