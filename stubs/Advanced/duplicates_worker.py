# Stand-in for the program's material-check helper (action "duplicates"): identical files by SHA-256,
# and similar pictures by 64-bit difference hashes of frames ffmpeg reads at five places in each file.
# Signatures are kept in the request's cache file, keyed by path, size and modification time.
import hashlib
import json
import os

from stand_in_media import answer, ffmpeg, frame_hash, hamming, progress, request

req, result = request()
tool = ffmpeg(req)
files = req.get("files") or []
cache_path = req.get("cache")
cache = {}
if cache_path and os.path.isfile(cache_path):
    try:
        with open(cache_path, encoding="utf-8") as handle:
            cache = json.load(handle)
    except (OSError, ValueError):
        cache = {}
signatures, checked, issues = {}, [], []
for number, item in enumerate(files, 1):
    path, duration = item["path"], float(item.get("duration") or 0)
    progress("正在读取素材 %d/%d" % (number, len(files)))
    try:
        state = os.stat(path)
    except OSError:
        issues.append({"path": path, "reason": "找不到文件"})
        continue
    key = "%s|%d|%d" % (path, state.st_size, int(state.st_mtime))
    signature = cache.get(key)
    if not signature:
        digest = hashlib.sha256()
        with open(path, "rb") as handle:
            for block in iter(lambda: handle.read(1 << 20), b""):
                digest.update(block)
        places = [duration * share for share in (0.1, 0.3, 0.5, 0.7, 0.9)] if duration > 0 else [0.0]
        hashes = [frame_hash(tool, path, at) for at in places]
        if any(value is None for value in hashes):
            issues.append({"path": path, "reason": "无法读取画面"})
            continue
        signature = {"sha256": digest.hexdigest(), "frames": hashes}
        cache[key] = signature
    signatures[path] = signature
    checked.append(path)
pairs = []
for index, first in enumerate(checked):
    for second in checked[index + 1:]:
        a, b = signatures[first], signatures[second]
        if a["sha256"] == b["sha256"]:
            pairs.append({"first": first, "second": second, "similarity": 1.0, "exact": True})
            continue
        # Each frame of one file is matched with the closest frame of the other, so a trimmed copy still matches.
        scores = [max(1 - hamming(x, y) / 64 for y in b["frames"]) for x in a["frames"]]
        similarity = sum(scores) / len(scores)
        if similarity >= 0.9:
            pairs.append({"first": first, "second": second, "similarity": round(similarity, 4), "exact": False})
if cache_path:
    os.makedirs(os.path.dirname(os.path.abspath(cache_path)), exist_ok=True)
    answer(cache_path, cache)
pairs.sort(key=lambda pair: (not pair["exact"], -pair["similarity"]))
answer(result, {"checked": len(checked), "pairs": pairs, "warnings": [], "checkedFiles": checked, "issues": issues})
