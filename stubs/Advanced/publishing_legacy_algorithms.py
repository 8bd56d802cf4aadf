# Stand-in for the program's two ordinary similarity algorithms that the publishing check
# (publishing_compare_worker.py) runs: a video algorithm that matches evenly spaced frames of two
# videos, and an image algorithm that compares two pictures. Both read 32x32 colour pictures
# through ffmpeg and score structure (gradient signs), colour (channel means), detail (gradient
# strength) and pixel closeness, each 0..100; the overall score is their mean.
import re
import subprocess

from stand_in_media import run

# The version the program requires in the answer (PublishingSimilarity.Version).
ALGORITHM_VERSION = "supplied-algorithms-2-decoded-io"
SIZE = 32
VIDEO_SAMPLES = 8


def duration(tool, path):
    """Seconds of the media from ffmpeg's description of the input, 0 for a still picture."""
    completed = subprocess.run([tool, "-hide_banner", "-nostdin", "-i", path], stdout=subprocess.PIPE, stderr=subprocess.PIPE)
    match = re.search(r"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", completed.stderr.decode("utf-8", "replace"))
    return int(match.group(1)) * 3600 + int(match.group(2)) * 60 + float(match.group(3)) if match else 0.0


def picture(tool, path, at=None):
    """The 32x32 RGB picture at `at` seconds (the first picture when at is None), or None when none is read."""
    arguments = [tool, "-hide_banner", "-nostdin", "-v", "error"]
    if at is not None:
        arguments += ["-ss", "%.3f" % max(0.0, at)]
    data, _ = run(arguments + ["-i", path, "-frames:v", "1", "-vf", "scale=%d:%d:flags=area,format=rgb24" % (SIZE, SIZE),
                               "-f", "rawvideo", "-"], binary=True)
    return data if len(data) == SIZE * SIZE * 3 else None


def frames(tool, path, count):
    """Pictures at the middles of `count` equal parts of the video."""
    length = duration(tool, path)
    found = [picture(tool, path, length * (index + 0.5) / count) for index in range(count)] if length > 0 else [picture(tool, path)]
    return [value for value in found if value]


def image_similarity(first, second):
    """Both pictures' closeness: overall, structure, color, detail and pixel, each 0..100."""
    def grey(value):
        return [(value[i] * 299 + value[i + 1] * 587 + value[i + 2] * 114) // 1000 for i in range(0, len(value), 3)]

    def gradients(value):
        return [value[r * SIZE + c + 1] - value[r * SIZE + c] for r in range(SIZE) for c in range(SIZE - 1)]

    ga, gb = grey(first), grey(second)
    da, db = gradients(ga), gradients(gb)
    structure = 100.0 * sum((x > 0) == (y > 0) for x, y in zip(da, db)) / len(da)
    color = 100.0 - sum(abs(sum(first[k::3]) - sum(second[k::3])) for k in range(3)) / (3 * 255.0 * SIZE * SIZE) * 100
    ea, eb = sum(map(abs, da)) / len(da), sum(map(abs, db)) / len(db)
    detail = 100.0 * (min(ea, eb) + 1) / (max(ea, eb) + 1)
    pixel = 100.0 - sum(abs(x - y) for x, y in zip(ga, gb)) / (255.0 * len(ga)) * 100
    return {"overall": round((structure + color + detail + pixel) / 4, 2), "structure": round(structure, 2),
            "color": round(color, 2), "detail": round(detail, 2), "pixel": round(pixel, 2)}


def video_similarity(tool, first, second):
    """Each sampled frame of the first video is matched with the closest frame of the second; the
    scores are the means over those matches."""
    a, b = frames(tool, first, VIDEO_SAMPLES), frames(tool, second, VIDEO_SAMPLES)
    if not a or not b:
        raise SystemExit("无法读取视频画面：" + (second if a else first))
    matches = [max((image_similarity(x, y) for y in b), key=lambda value: value["overall"]) for x in a]
    result = {key: round(sum(match[key] for match in matches) / len(matches), 2) for key in ("structure", "color", "detail", "pixel")}
    result["overall_score"] = round(sum(match["overall"] for match in matches) / len(matches), 2)
    result["samples"] = len(a)
    return result
