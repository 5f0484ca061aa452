#!/usr/bin/env bash
# Runs a command with the serial link of this machine in place: builds stubs/libptyioctl.so and
# preloads it, so that Mono's SerialPort opens a pseudo-terminal. With --device first, it also
# starts the device stand-in (stubs/Device) behind a socat pty pair whose program end is PORT
# (default /dev/ttyUSB90, which the COM window lists), and stops both when the command ends.
# Usage: bash stubs/serial.sh [--device] COMMAND...
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
gcc -shared -fPIC -o "$stubs/libptyioctl.so" "$stubs/ptyioctl.c" -ldl
export LD_PRELOAD="$stubs/libptyioctl.so"
if [ "$1" = "--device" ]; then
  shift
  port=${PORT:-/dev/ttyUSB90}
  dotnet build "$stubs/Device" -v q -nologo
  socat pty,raw,echo=0,link="$port" pty,raw,echo=0,link=/tmp/device-standin &
  socat=$!
  while [ ! -e /tmp/device-standin ]; do sleep 0.1; done
  mono "$stubs/Device/bin/Debug/net48/Device.exe" /tmp/device-standin &
  device=$!
  trap 'kill $device $socat' EXIT
fi
"$@"
