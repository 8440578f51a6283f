#!/bin/sh
# Stand-in for the Windows machine around the module (other programs): a CB-Link SV installation
# (ROOT/Windows/cbsyssv.ini naming ROOT/Program Files/CB-Link SV, whose System_Info.ini holds the
# version, 2.06.0.0 unless given), SV's Addon, Addon/System and start menu folders where the code
# looks for them (under Mono's common application data folder, /usr/share), the registry keys
# that Windows always has (HKLM Run, HKCU Control Panel\Desktop) in Mono's registry, and the
# controller driver, out/IRTSCON.exe, installed as ROOT/Program Files/IRTSCON/IRTSCON.exe. In
# ROOT/Windows/System32, for PATH: reg.exe, which starts out/reg.exe, and msiexec.exe, which only
# records what it was asked in msiexec.log beside itself. (Mono starts a managed .exe that it
# finds on PATH by its bare name, from the working folder, so these two are shell scripts.)
# Use: stubs/drive.sh ROOT [version]; a run then sets windir=ROOT/Windows,
# ProgramFiles="ROOT/Program Files" and PATH=ROOT/Windows/System32:$PATH.
set -e
mkdir -p "$1/Windows/System32" "$1/Program Files/CB-Link SV" "$1/Program Files/IRTSCON"
root=$(cd "$1" && pwd)
printf '[APPLICATION]\r\nfolder=%s\r\n' "$root/Program Files/CB-Link SV" > "$root/Windows/cbsyssv.ini"
printf '[SYSTEM_VERSION]\r\nSYS_VER=%s\r\n' "${2:-2.06.0.0}" > "$root/Program Files/CB-Link SV/System_Info.ini"
out=$(cd "$(dirname "$0")/../out" && pwd)
cp "$out/IRTSCON.exe" "$root/Program Files/IRTSCON/"
printf '#!/bin/sh\nexec mono "%s/reg.exe" "$@"\n' "$out" > "$root/Windows/System32/reg.exe"
printf '#!/bin/sh\necho "$*" >> "$(dirname "$0")/msiexec.log"\n' > "$root/Windows/System32/msiexec.exe"
chmod +x "$root/Windows/System32/reg.exe" "$root/Windows/System32/msiexec.exe"
mkdir -p "/usr/share/Dorlaren/CB-Link SV/Addon/System" "/usr/share/Microsoft/Windows/Start Menu/Programs/CB-Link SV"
mkdir -p "${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/windows/currentversion/run"
mkdir -p "$HOME/.mono/registry/CurrentUser/control panel/desktop"
