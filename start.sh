#!/usr/bin/env bash
# 构建并启动自动爆灯；没有 DISPLAY 时放进 xvfb-run。开播助手的替身没在跑就先把它开起来
set -e
cd "$(dirname "$0")"
if [ -z "$DISPLAY" ]; then exec xvfb-run -a -s "-screen 0 1280x900x24" bash "$0" "$@"; fi
export MONO_IOMAP=all PATH="$HOME/.dotnet/tools:$PATH"
dotnet build src -nologo -v q
dotnet build stubs/Assistant -nologo -v q
dotnet build stubs/System.Management -nologo -v q
# 缩小态用到的 Windows 调用：X11 替身库和 dllmap 放到 exe 旁边
gcc -shared -fPIC -O2 -o src/bin/Debug/net48/libwin32stub.so stubs/win32.c -lX11 -lpthread
cp stubs/AutoBaodeng.exe.config src/bin/Debug/net48/
# WMI 的替身：放在 exe 旁边，Mono 先用它
cp stubs/System.Management/bin/Debug/net48/System.Management.dll src/bin/Debug/net48/
if ! pgrep -f Assistant.exe >/dev/null; then
    mono stubs/Assistant/bin/Debug/net48/Assistant.exe &
    sleep 2
fi
exec mono src/bin/Debug/net48/AutoBaodeng.exe
