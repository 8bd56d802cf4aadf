# Shared pieces of the stand-ins for the program's local Python helpers (Advanced/*_worker.py):
# reading the request, finding ffmpeg, and measuring media with it. Python 3 standard library only.
import json
import os
import re
import shutil
import subprocess
import sys
from array import array


def request():
    """The request the program wrote (argv[1]) and the path the answer goes to (argv[2])."""
    if len(sys.argv) != 3:
        raise SystemExit("usage: <worker>.py request.json result.json")
    with open(sys.argv[1], encoding="utf-8") as handle:
        return json.load(handle), sys.argv[2]


def answer(path, value):
    """Writes the result object atomically, so a half-written file is never read as an answer."""
    temporary = path + ".writing"
    with open(temporary, "w", encoding="utf-8") as handle:
        json.dump(value, handle, ensure_ascii=False)
    os.replace(temporary, path)


def progress(text):
    print(text, flush=True)


def ffmpeg(req=None):
    """The ffmpeg the request names, else the program's tools folder beside Advanced, else PATH."""
    named = (req or {}).get("ffmpeg")
    if named and os.path.isfile(named):
        return named
    program = os.path.dirname(os.path.dirname(os.path.abspath(sys.argv[0])))
    for candidate in (os.path.join(program, "tools", "ffmpeg.exe"), os.path.join(program, "ffmpeg.exe")):
        if os.path.isfile(candidate):
            return candidate
    found = shutil.which("ffmpeg") or shutil.which("ffmpeg.exe")
    if not found:
        raise SystemExit("找不到 ffmpeg")
    return found


def run(arguments, binary=False):
    completed = subprocess.run(arguments, stdout=subprocess.PIPE, stderr=subprocess.PIPE)
    if completed.returncode != 0:
        raise SystemExit(completed.stderr.decode("utf-8", "replace")[-2000:])
    return completed.stdout if binary else completed.stdout.decode("utf-8", "replace"), completed.stderr.decode("utf-8", "replace")


def duration_of(text):
    match = re.search(r"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", text)
    return int(match.group(1)) * 3600 + int(match.group(2)) * 60 + float(match.group(3)) if match else None


def silences(tool, path, noise_db=-35.0, minimum=0.3):
    """Silent stretches as (start, end) from ffmpeg's silencedetect, and the media duration.
    A silence that runs to the end of the media ends at the duration."""
    _, log = run([tool, "-hide_banner", "-nostdin", "-i", path, "-vn", "-af",
                  "silencedetect=noise=%gdB:d=%g" % (noise_db, minimum), "-f", "null", "-"])
    duration = duration_of(log)
    times = re.findall(r"time=(\d+):(\d+):(\d+(?:\.\d+)?)", log)
    if duration is None and times:
        duration = int(times[-1][0]) * 3600 + int(times[-1][1]) * 60 + float(times[-1][2])
    result, start = [], None
    for kind, value in re.findall(r"silence_(start|end):\s*(-?\d+(?:\.\d+)?)", log):
        if kind == "start":
            start = max(0.0, float(value))
        elif start is not None:
            result.append((start, float(value)))
            start = None
    if start is not None and duration is not None:
        result.append((start, duration))
    return result, duration or 0.0


def speech(silent, duration, shortest=0.05):
    """The stretches between the silences: where something is heard."""
    regions, cursor = [], 0.0
    for start, end in sorted(silent):
        if start - cursor >= shortest:
            regions.append((cursor, start))
        cursor = max(cursor, end)
    if duration - cursor >= shortest:
        regions.append((cursor, duration))
    return regions


def pcm(tool, path, rate=16000):
    """Mono 16-bit samples of the media's sound at the given rate."""
    data, _ = run([tool, "-hide_banner", "-nostdin", "-v", "error", "-i", path, "-vn", "-ac", "1", "-ar", str(rate),
                   "-f", "s16le", "-"], binary=True)
    samples = array("h")
    samples.frombytes(data[: len(data) // 2 * 2])
    if sys.byteorder == "big":
        samples.byteswap()
    return samples


def frame_hash(tool, path, at):
    """64-bit difference hash of the picture at `at` seconds (9x8 grey), or None when no frame is read."""
    data, _ = run([tool, "-hide_banner", "-nostdin", "-v", "error", "-ss", "%.3f" % max(0.0, at), "-i", path,
                   "-frames:v", "1", "-vf", "scale=9:8:flags=area,format=gray", "-f", "rawvideo", "-"], binary=True)
    if len(data) < 72:
        return None
    bits = 0
    for row in range(8):
        for column in range(8):
            bits = bits << 1 | (data[row * 9 + column] > data[row * 9 + column + 1])
    return bits


def hamming(first, second):
    return bin(first ^ second).count("1")


def video_size(tool, path):
    """Width and height of the first video stream, read from ffmpeg's description of the input."""
    completed = subprocess.run([tool, "-hide_banner", "-nostdin", "-i", path], stdout=subprocess.PIPE, stderr=subprocess.PIPE)
    match = re.search(r"Video:.*?(\d{2,5})x(\d{2,5})", completed.stderr.decode("utf-8", "replace"))
    if not match:
        raise SystemExit("无法读取视频画面：" + path)
    return int(match.group(1)), int(match.group(2))


def box_pixels(box, width, height):
    """The request's box [x, y, width, height] (fractions of the frame) as even pixel numbers inside the frame."""
    x, y, w, h = (float(v) for v in (box or [0, 0.65, 1, 0.35]))
    left, top = int(x * width) // 2 * 2, int(y * height) // 2 * 2
    right, bottom = min(width, int((x + w) * width + 1) // 2 * 2), min(height, int((y + h) * height + 1) // 2 * 2)
    if right - left < 2 or bottom - top < 2:
        raise SystemExit("框选区域过小")
    return left, top, right - left, bottom - top


VIDEO_OUTPUT = ["-map", "0:a?", "-c:v", "libx264", "-preset", "veryfast", "-crf", "18", "-pix_fmt", "yuv420p", "-c:a", "copy"]
