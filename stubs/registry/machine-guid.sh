#!/bin/sh
# Stand-in for Windows' MachineGuid: writes HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid into Mono's
# registry (MONO_REGISTRY_PATH, else /etc/mono/registry), taken from /etc/machine-id.
set -e
guid=$(tr -d '\n' < /etc/machine-id | sed -E 's/^(.{8})(.{4})(.{4})(.{4})(.{12})$/\1-\2-\3-\4-\5/')
dir="${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/microsoft/cryptography"
mkdir -p "$dir"
printf '<values>\n<value name="MachineGuid"\ntype="string">%s</value>\n</values>\n' "$guid" > "$dir/values.xml"
