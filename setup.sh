#!/usr/bin/env bash
# 在全新的 Debian 上装好构建、运行、测试要用的东西（以 root 运行）
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete xvfb fonts-droid-fallback gcc libx11-dev >/dev/null
# Windows PowerShell 的替代：真的 PowerShell 7，以 powershell.exe 的名字放进 ~/.dotnet/tools。
# 指向工具包里的 pwsh 本体（不是 ~/.dotnet/tools/pwsh 那个会另起子进程的启动器），这样一次运行只有一个进程
dotnet tool list --global | grep -q '^powershell ' || dotnet tool install --global PowerShell --version 7.6.10
ln -sf "$(ls "$HOME"/.dotnet/tools/.store/powershell/7.6.10/powershell/7.6.10/tools/net*/any/unix/pwsh)" "$HOME/.dotnet/tools/powershell.exe"
