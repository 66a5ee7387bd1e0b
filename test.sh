#!/usr/bin/env bash
# 构建并跑全部测试；没有 DISPLAY 时放进 xvfb-run
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x900x24" bash "$0" "$@"; fi
export MONO_IOMAP=all PATH="$HOME/.dotnet/tools:$PATH"
dotnet test tests -nologo
