# Stand-in for the program's lip-sync helper (action "lipsync"), which needs face and lip models: with
# no model the mouth is not redrawn; ffmpeg keeps the picture as it is and puts the request's new
# voice in place of the clip's sound, cut to the length of the picture.
import os

from stand_in_media import answer, ffmpeg, progress, request, run

req, result = request()
video, audio, output = req["video"], req["audio"], req["output"]
os.makedirs(os.path.dirname(os.path.abspath(output)), exist_ok=True)
progress("正在换上新配音")
run([ffmpeg(req), "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", video, "-i", audio, "-map", "0:v:0", "-map", "1:a:0",
     "-c:v", "copy", "-c:a", "aac", "-b:a", "192k", "-shortest", output])
answer(result, {"output": output, "warnings": ["未调整口型，画面保持原样，只换上新配音。"]})
