# Stand-in for the program's publishing duplicate check helper (action "publishing-compare"): the
# finished video is compared with each reference video by the video algorithm, and the publishing
# cover with three frames of each reference video, or with each reference picture, by the image
# algorithm (both in publishing_legacy_algorithms.py). One row per reference, in request order.
from publishing_legacy_algorithms import ALGORITHM_VERSION, VIDEO_SAMPLES, duration, image_similarity, picture, video_similarity
from stand_in_media import answer, ffmpeg, progress, request

req, result = request()
tool = ffmpeg(req)
references = req.get("references") or []
cover = picture(tool, req["cover"])
if cover is None:
    raise SystemExit("无法读取发布封面：" + req["cover"])
rows = []
for number, item in enumerate(references, 1):
    path = item["path"]
    progress("正在比较参考素材 %d/%d" % (number, len(references)))
    row = {"path": path, "kind": item.get("kind", "")}
    if item.get("kind") == "Video":
        row["video"] = video_similarity(tool, req["video"], path)
        length = duration(tool, path)
        pictures = [value for value in (picture(tool, path, length * share) for share in (0.25, 0.5, 0.75)) if value]
        scores = [image_similarity(cover, value)["overall"] for value in pictures]
        if not scores:
            raise SystemExit("无法读取参考画面：" + path)
        row["image"] = {"frames": scores, "maximum": max(scores)}
    else:
        reference = picture(tool, path)
        if reference is None:
            raise SystemExit("无法读取参考图片：" + path)
        row["cover"] = image_similarity(cover, reference)
    rows.append(row)
videos = [row["video"]["overall_score"] for row in rows if "video" in row]
images = [row["image"]["maximum"] if "image" in row else row["cover"]["overall"] for row in rows]
answer(result, {
    "algorithmVersion": ALGORITHM_VERSION, "completed": True, "rows": rows,
    "videoMaximum": max(videos) if videos else None, "imageMaximum": max(images) if images else None,
    "scope": "成品视频均匀取%d帧与每个参考视频比较；发布封面与参考视频的三帧或参考图片比较。共%d个参考素材。" % (VIDEO_SAMPLES, len(rows)),
    "videoAlgorithm": "视频算法：逐帧寻找参考视频中最接近的画面，取结构、颜色、细节与像素四项平均。",
    "imageAlgorithm": "图片算法：封面与参考画面缩为32×32后比较结构、颜色、细节与像素。",
    "notice": "分数只反映有限采样画面的粗特征接近程度。"})
