# Stand-in for the program's voice-cleanup helper (action "cleanup"), which needs a denoising model:
# ffmpeg's FFT noise reduction (afftdn) with the request's strength as the reduction in dB, and a
# high-pass against rumble; the length of the audio is kept.
import os

from stand_in_media import answer, ffmpeg, progress, request, run

req, result = request()
folder = req["folder"]
os.makedirs(folder, exist_ok=True)
strength = max(1.0, min(97.0, float(req.get("strength") or 24)))
output = os.path.join(folder, "净化人声.wav")
progress("正在净化声音")
run([ffmpeg(req), "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", req["audio"], "-vn",
     "-af", "highpass=f=70,afftdn=nr=%g:nf=-40" % strength, "-c:a", "pcm_s16le", output])
answer(result, {"audio": output})
