#!/bin/sh
# tools/ffmpeg.exe of the test output folder: Debian's ffmpeg 5.1 under the name the program looks
# for. The program's own ffmpeg (7 and later) reads an option's value from a file with the form
# "-/filter_complex FILE"; 5.1 spells that "-filter_complex_script FILE".
for argument; do
  shift
  if [ "$argument" = "-/filter_complex" ]; then set -- "$@" -filter_complex_script; else set -- "$@" "$argument"; fi
done
exec /usr/bin/ffmpeg "$@"
