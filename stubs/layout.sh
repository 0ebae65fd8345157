#!/bin/sh
# Lays out an install folder of Dígame here: the built Digame.exe, Debian's python3 copied (not
# linked: the launcher knows its interpreter by the binary's path) as python/python.exe and
# python/pythonw.exe, and the stand-in app/interpreter.py. Usage: stubs/layout.sh DIR
set -e
stubs=$(dirname "$0")
python=$(readlink -f /usr/bin/python3)
mkdir -p "$1/python" "$1/app"
cp "$stubs/../src/Launcher/bin/Debug/net48/Digame.exe" "$1/"
cp "$python" "$1/python/python.exe"
cp "$python" "$1/python/pythonw.exe"
cp "$stubs/app/interpreter.py" "$1/app/"
