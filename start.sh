#!/usr/bin/env bash
# Starts Driver_Lormelin under Mono on this machine, with the stand-ins of stubs/: a host folder
# build/host with one USB receipt printer plugged in on USB001, and a LAN receipt printer on
# 127.0.0.1:9100 that saves its jobs to build/host/lan. Without a display it runs in Xvfb.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build src -nologo -v q
export WINDOWS_STANDIN_DIR=$PWD/build/host
source stubs/env.sh
device='USBPRINT\LORMELINPOS-80\7&2A1B3C4D&0&USB001'
if ! grep -qsF "$device" "$WINDOWS_STANDIN_DIR/Win32_PnPEntity.txt"; then
    printf 'PNPDeviceID=%s\tName=Lormelin POS-80\tDescription=Lormelin POS-80\tManufacturer=Lormelin\tPNPClass=Printer\tConfigManagerErrorCode=0\tHardwareID=USBPRINT\\LormelinPOS-80\n' "$device" >> "$WINDOWS_STANDIN_DIR/Win32_PnPEntity.txt"
fi
key="$MONO_REGISTRY_PATH/LocalMachine/system/currentcontrolset/enum/$(echo "$device" | tr '\\A-Z' '/a-z')/device parameters"
mkdir -p "$key"
printf '<values>\n<value name="PortName" type="string">USB001</value>\n</values>\n' > "$key/values.xml"
python3 stubs/lan-printer.py "$WINDOWS_STANDIN_DIR/lan" &
trap 'kill $!' EXIT
if [ -n "${DISPLAY:-}" ]; then
    mono src/bin/Debug/net48/Driver_Lormelin.exe
else
    xvfb-run -a mono src/bin/Debug/net48/Driver_Lormelin.exe
fi
