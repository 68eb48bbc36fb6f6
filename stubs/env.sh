# Builds the stand-ins of stubs/ into build/stubs and points Mono at them. Sourced by test.sh and
# start.sh after WINDOWS_STANDIN_DIR names the host folder (the Windows machine's state).
root=$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)
out=$root/build/stubs
mkdir -p "$out" "$WINDOWS_STANDIN_DIR"
gac=$(ls /usr/lib/mono/gac/System.Management/4.0.0.0__*/System.Management.dll | head -n 1)
sn -q -e "$gac" "$out/System.Management.pub"
mcs -nologo -target:library -delaysign+ -keyfile:"$out/System.Management.pub" -out:"$out/System.Management.dll" "$root/stubs/System.Management.cs"
gcc -shared -fPIC -O2 -Wall -o "$out/libsetupapi.so" "$root/stubs/winapi.c"
gcc -shared -fPIC -O2 -Wall -o "$out/libwinspool.drv.so" "$root/stubs/winapi.c"
export WINDOWS_STANDIN_DIR
export MONO_PATH=$out
export LD_LIBRARY_PATH=$out${LD_LIBRARY_PATH:+:$LD_LIBRARY_PATH}
export MONO_REGISTRY_PATH=$WINDOWS_STANDIN_DIR/registry
export PATH=$root/stubs/bin:$PATH
export LORMELIN_SCAN_SUBNETS=127.0.0
