#!/usr/bin/env bash
# Builds the program and runs its tests, with app data kept in a throw-away folder.
set -euo pipefail
cd "$(dirname "$0")/.."
data=$(mktemp -d)
export XDG_DATA_HOME="$data/share" XDG_CONFIG_HOME="$data/config"
mkdir -p "$XDG_DATA_HOME" "$XDG_CONFIG_HOME"
dotnet test tests/AFOQTTBASPrep.Tests "$@"
