#!/usr/bin/env bash
# Starts the relay server stand-in and the launcher (under Mono and Xvfb) from the release folder
# that `dotnet build` laid out. The run gets a scratch HOME holding a copy of the stand-in Steam
# folder, which the launcher finds through the registry value HKCU\Software\Valve\Steam SteamPath
# (Mono keeps its registry under $HOME/.mono/registry). Arguments go to the launcher.
set -euo pipefail
repo="$(cd "$(dirname "$0")/.." && pwd)"
port="${RELAY_PORT:-27880}"
export HOME="$(mktemp -d)"
cp -r "$repo/stubs/Steam" "$HOME/Steam"
sed -i "s|\"path\".*|\"path\"\t\t\"$HOME/Steam\"|" "$HOME/Steam/steamapps/libraryfolders.vdf"
key="$HOME/.mono/registry/CurrentUser/software/valve/steam"
mkdir -p "$key"
printf '<values>\n<value name="SteamPath" type="string">%s</value>\n</values>\n' "$HOME/Steam" > "$key/values.xml"
echo "Scratch HOME: $HOME"
mono "$repo/stubs/RelayServer/bin/Debug/net48/RelayServer.exe" --port "$port" &
relay=$!
trap 'kill $relay' EXIT
cd "$HOME"
MONO_IOMAP=all LAUNCHER_SERVER_URL="http://127.0.0.1:$port" xvfb-run -a -s "-screen 0 1024x768x24" mono "$repo/SurrounDeadOnlineLauncher/bin/Debug/net48/SurrounDeadOnlineLauncher.exe" "$@"
