#!/usr/bin/env bash
# Stand-in for a Windows machine that has just booted and logged on: writes a fresh folder DIR with
# wmi.xml (WMI's boot time and logon session) and Security.xml (the Security event log's 4688
# process-creation events), minutes before now, since the collector only looks an hour back and
# takes explorer.exe starts up to 8 minutes old.
# Usage: bash stubs/machine.sh DIR
set -euo pipefail
now=$(date -u +%s)
at() { date -u -d "@$((now - $1))" "+$2"; }
event() {
  echo -n "<Event><System><EventID>4688</EventID><TimeCreated SystemTime=\"$(at "$1" '%Y-%m-%dT%H:%M:%S.0000000Z')\"/></System>"
  echo -n "<EventData><Data Name=\"NewProcessName\">$3</Data><Data Name=\"ParentProcessName\">$2</Data></EventData></Event>"
}
rm -rf "$1"
mkdir -p "$1"
wmi='%Y%m%d%H%M%S.000000+000'
echo "<Wmi><Win32_OperatingSystem LastBootUpTime=\"$(at 300 "$wmi")\"/><Win32_LogonSession StartTime=\"$(at 240 "$wmi")\"/></Wmi>" > "$1/wmi.xml"
echo "<Events>$(event 255 winlogon.exe LogonUI.exe)$(event 220 userinit.exe explorer.exe)</Events>" > "$1/Security.xml"
