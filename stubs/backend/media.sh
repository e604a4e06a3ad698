#!/usr/bin/env bash
# Stand-in for the TV device API: makes the media clips its stream URLs point at, if they are
# missing (Debian's ffmpeg). start.sh runs it before the server; the app's tests run it too.
set -euo pipefail
cd "$(dirname "$0")"

if ! command -v ffmpeg >/dev/null; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends ffmpeg >/dev/null
fi

mkdir -p media
make_clip() { # name seconds extra-ffmpeg-args...
  local out="media/$1" seconds="$2"; shift 2
  [ -s "$out" ] && return
  ffmpeg -loglevel error -y -f lavfi -i "testsrc=size=640x360:rate=25:duration=$seconds" \
    -f lavfi -i "sine=frequency=440:duration=$seconds" "$@" "$out.tmp.${out##*.}"
  mv "$out.tmp.${out##*.}" "$out"
}
make_clip live.mp4 60 -c:v libx264 -preset veryfast -c:a aac -movflags +faststart
make_clip movie.mp4 40 -c:v libx264 -preset veryfast -c:a aac -movflags +faststart
make_clip episode.mp4 20 -c:v libx264 -preset veryfast -c:a aac -movflags +faststart
if [ ! -s media/movie.mkv ]; then
  printf '1\n00:00:01,000 --> 00:00:30,000\nSubtitles from the stand-in.\n' > media/subs.srt
  make_clip movie.mkv 40 -f lavfi -i "sine=frequency=660:duration=40" -i media/subs.srt \
    -map 0:v -map 1:a -map 2:a -map 3:s -c:v libx264 -preset veryfast -c:a aac -c:s srt \
    -metadata:s:a:0 language=eng -metadata:s:a:1 language=spa -metadata:s:s:0 language=eng
  rm -f media/subs.srt
fi
