#!/usr/bin/env bash
# Installs what a fresh Debian machine needs (beside the .NET SDK), builds both programs and the
# stand-ins, and runs all tests.
set -euo pipefail
cd "$(dirname "$0")"
packages="mono-devel libgdiplus xvfb xauth ffmpeg vlc libvlc-dev tesseract-ocr xclip xcompmgr"
missing=$(for p in $packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    sudo=$([ "$(id -u)" = 0 ] || echo sudo)
    $sudo apt-get update -q
    DEBIAN_FRONTEND=noninteractive $sudo apt-get install -y -q $missing
fi
dotnet build Valnorio.Patcher
dotnet build stubs/ValnorioServer
dotnet build Valnorio
dotnet test tests/Valnorio.Patcher.Tests
xvfb-run -a dotnet test tests/Valnorio.Tests
