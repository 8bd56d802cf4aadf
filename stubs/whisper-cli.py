#!/usr/bin/env python3
# Stand-in for whisper.cpp's whisper-cli (run by LocalSpeech as whisper-cli.exe), whose speech model
# can't be had here: the segments are the stretches ffmpeg's silencedetect hears in the input, and
# since no words can be recognised without the model, each one is honestly named "片段N".
# Takes the arguments LocalSpeech passes (-m -f -l -t -ng -ml -sow -ojf -of -pp) and writes <of>.json.
import json
import re
import shutil
import subprocess
import sys

options, index, argv = {}, 0, sys.argv[1:]
flags = {"-ng", "-sow", "-ojf", "-oj", "-pp"}
while index < len(argv):
    name = argv[index]
    if name in flags:
        options[name] = True
        index += 1
    elif name.startswith("-") and index + 1 < len(argv):
        options[name] = argv[index + 1]
        index += 2
    else:
        sys.exit("whisper-cli: 无法识别的参数 " + name)
if "-f" not in options or "-of" not in options:
    sys.exit("whisper-cli: 需要 -f 输入和 -of 输出")
tool = shutil.which("ffmpeg") or shutil.which("ffmpeg.exe")
if not tool:
    sys.exit("whisper-cli: 找不到 ffmpeg")
completed = subprocess.run([tool, "-hide_banner", "-nostdin", "-i", options["-f"], "-af", "silencedetect=noise=-35dB:d=0.3",
                            "-f", "null", "-"], stdout=subprocess.PIPE, stderr=subprocess.PIPE)
log = completed.stderr.decode("utf-8", "replace")
if completed.returncode != 0:
    sys.exit("whisper-cli: 无法读取音频\n" + log[-1000:])
match = re.search(r"Duration:\s*(\d+):(\d+):(\d+(?:\.\d+)?)", log)
duration = int(match.group(1)) * 3600 + int(match.group(2)) * 60 + float(match.group(3)) if match else 0.0
silent, start = [], None
for kind, value in re.findall(r"silence_(start|end):\s*(-?\d+(?:\.\d+)?)", log):
    if kind == "start":
        start = max(0.0, float(value))
    elif start is not None:
        silent.append((start, float(value)))
        start = None
if start is not None:
    silent.append((start, duration))
segments, cursor = [], 0.0
for begin, end in silent:
    if begin - cursor >= 0.1:
        segments.append((cursor, begin))
    cursor = max(cursor, end)
if duration - cursor >= 0.1:
    segments.append((cursor, duration))
transcription = []
for number, (begin, end) in enumerate(segments, 1):
    if options.get("-pp"):
        print("whisper_print_progress_callback: progress = %3d%%" % (number * 100 // len(segments)), file=sys.stderr, flush=True)
    milliseconds = {"from": int(round(begin * 1000)), "to": int(round(end * 1000))}
    transcription.append({"offsets": milliseconds, "text": "片段%d" % number})
with open(options["-of"] + ".json", "w", encoding="utf-8") as handle:
    json.dump({"params": {"language": options.get("-l", "auto")}, "transcription": transcription}, handle, ensure_ascii=False)
