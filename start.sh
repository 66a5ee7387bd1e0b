#!/usr/bin/env bash
# 构建并启动自动爆灯；没有 DISPLAY 时放进 xvfb-run
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x900x24" "$0" "$@"; fi
export MONO_IOMAP=all
dotnet build src -nologo -v q
exec mono src/bin/Debug/net48/AutoBaodeng.exe
