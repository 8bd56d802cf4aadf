# Stand-in for the program's adaptive shot-detection helper (action "shot-adaptive"): ffmpeg's scene
# score of every frame, and a cut where a frame's score stands out from its neighbours' by the
# request's threshold (2 sensitive, 3 normal, 4.5 strict).
import re

from stand_in_media import answer, ffmpeg, progress, request, run

req, result = request()
duration, threshold = float(req["duration"]), float(req.get("threshold") or 3.0)
progress("正在检测镜头")
out, _ = run([ffmpeg(req), "-hide_banner", "-nostdin", "-v", "error", "-i", req["video"], "-an",
              "-vf", "select='gte(scene,0)',metadata=print:file=-", "-f", "null", "-"])
frames = [(float(t), float(s)) for t, s in re.findall(r"pts_time:(\S+)[\s\S]*?lavfi\.scene_score=(\S+)", out)]
cuts, window, shortest = [], 2, 0.5
for index, (time, score) in enumerate(frames):
    around = [s for _, s in frames[max(0, index - window):index] + frames[index + 1:index + 1 + window]]
    average = sum(around) / len(around) if around else 0.0
    # A cut needs a real change of picture (score 0.08 or more) and a score `threshold` times the neighbours'.
    if score >= 0.08 and score >= threshold * max(average, 1e-3) and time - (cuts[-1] if cuts else 0.0) >= shortest and duration - time >= shortest:
        cuts.append(time)
edges = [0.0] + cuts + [duration]
shots = [{"start": round(a, 3), "end": round(b, 3)} for a, b in zip(edges, edges[1:]) if b - a >= 2.0 / 60]
progress("找到 %d 个镜头" % len(shots))
answer(result, {"completed": True, "shots": shots})
