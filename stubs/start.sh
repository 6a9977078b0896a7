#!/usr/bin/env bash
# Starts SollaVan.exe with the stand-ins of this folder in place of Prism Launcher and Java 25:
# copies them to <data>/SollaVan/Prism/prismlauncher.exe and <data>/SollaVan/Java/..., where the
# launcher looks before it would download the real ones. Build first (see README.md).
set -e
here=$(cd "$(dirname "$0")" && pwd)
data="${XDG_DATA_HOME:-$HOME/.local/share}/SollaVan"
mkdir -p "$data/Prism"
cp "$here/prismlauncher/bin/Debug/net48/prismlauncher.exe" "$data/Prism/prismlauncher.exe"
cp -r "$here/Java" "$data/"
exec mono "$here/../build/SollaVan/bin/Debug/net48/SollaVan.exe" "$@"
