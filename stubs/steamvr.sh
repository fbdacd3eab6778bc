#!/usr/bin/env bash
# A stand-in SteamVR install, written for this project: lays out DIR/openvr/openvrpaths.vrpath whose runtime is
# DIR/SteamVR and whose config is DIR/config (both made, no drivers yet), and prints the line that points Bridge at it.
set -euo pipefail
mkdir -p "${1:?usage: stubs/steamvr.sh DIR}"
dir=$(cd "$1" && pwd)
mkdir -p "$dir/openvr" "$dir/SteamVR" "$dir/config"
cat > "$dir/openvr/openvrpaths.vrpath" <<EOF
{
  "config": [ "$dir/config" ],
  "external_drivers": null,
  "jsonid": "vrpathreg",
  "runtime": [ "$dir/SteamVR" ],
  "version": 1
}
EOF
echo "export XDG_DATA_HOME=$dir"
