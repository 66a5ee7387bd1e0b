#!/usr/bin/env bash
# 在全新的 Debian 上装好构建、运行、测试要用的东西（以 root 运行）
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update -qq
apt-get install -y -qq mono-complete xvfb fonts-droid-fallback >/dev/null
