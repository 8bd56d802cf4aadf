# Stand-in for the program's voice-separation helper (action "separate"), which needs a separation
# model: ffmpeg splits the stereo sound into its centre (where a voice is usually mixed, band-limited
# to the voice range) and its sides (what differs between left and right: the background).
import os

from stand_in_media import answer, ffmpeg, progress, request, run

req, result = request()
folder = req["folder"]
os.makedirs(folder, exist_ok=True)
voice, background = os.path.join(folder, "人声.wav"), os.path.join(folder, "背景.wav")
progress("正在分离人声与背景")
run([ffmpeg(req), "-hide_banner", "-nostdin", "-v", "error", "-y", "-i", req["audio"], "-vn", "-filter_complex",
     "[0:a]aformat=channel_layouts=stereo,asplit[a][b];"
     "[a]pan=mono|c0=0.5*c0+0.5*c1,highpass=f=90,lowpass=f=7500[voice];"
     "[b]pan=stereo|c0=0.5*c0-0.5*c1|c1=0.5*c1-0.5*c0[background]",
     "-map", "[voice]", "-c:a", "pcm_s16le", voice, "-map", "[background]", "-c:a", "pcm_s16le", background])
answer(result, {"voice": voice, "background": background})
