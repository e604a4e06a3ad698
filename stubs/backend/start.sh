#!/usr/bin/env bash
# Stand-in for the TV device API: makes the media clips if they are missing (Debian's ffmpeg), then
# runs the server on 127.0.0.1. Settings: PELVADEX_STUB_PORT (default 5080), PELVADEX_API_TOKEN
# (default: a new random token), PELVADEX_STUB_INGEST_SECONDS (default 5).
set -euo pipefail
cd "$(dirname "$0")"

./media.sh

export PELVADEX_STUB_PORT="${PELVADEX_STUB_PORT:-5080}"
export PELVADEX_API_TOKEN="${PELVADEX_API_TOKEN:-$(head -c 16 /dev/urandom | od -An -tx1 | tr -d ' \n')}"
echo "TV device API stand-in: PELVADEX_API_BASE_URL=http://127.0.0.1:$PELVADEX_STUB_PORT PELVADEX_API_TOKEN=$PELVADEX_API_TOKEN"
exec dotnet run --project PelvaDex.Backend.csproj --no-launch-profile
