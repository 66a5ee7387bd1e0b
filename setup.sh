#!/usr/bin/env bash
# 在全新的 Debian 上装好构建、运行、测试要用的东西（以 root 运行）
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete xvfb fonts-droid-fallback gcc libx11-dev >/dev/null
# Windows PowerShell 的替代：真的 PowerShell 7，以 powershell.exe 的名字放进 ~/.dotnet/tools
dotnet tool list --global | grep -q '^powershell ' || dotnet tool install --global PowerShell --version 7.6.10
ln -sf "$HOME/.dotnet/tools/pwsh" "$HOME/.dotnet/tools/powershell.exe"
