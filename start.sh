#!/usr/bin/env bash
# Starts one program of the project with the stand-in server: bash start.sh <case>
#   server           the stand-in server in the foreground
#   upgrade-service  the upgrade service under mono-service in the foreground (server in the background)
#   powerpoint       the presentation add-in inside the Office host stand-in, commands on standard input
#                    (server in the background; under Xvfb when no DISPLAY is set)
#   excel            the workbook add-in, likewise
#   word             the document add-in, likewise
#   outlook          the mail add-in, likewise, with the mail acts (newmail, attach, send, receive, select ...)
# Port ${BOX_STUB_PORT:-18765}, server data folder ${BOX_STUB_DATA:-$HOME/.box-stub-server}.
set -u
cd "$(dirname "$0")"
ROOT=$(pwd)
PORT=${BOX_STUB_PORT:-18765}
DATA=${BOX_STUB_DATA:-$HOME/.box-stub-server}
SERVER="http://127.0.0.1:$PORT"
export MONO_IOMAP=all

build() { for p in "$@"; do dotnet build "$p" -nologo -v q >/dev/null || { echo "build failed: $p"; exit 1; }; done; }

# Writes a string value under HKLM\Software\Box\Box for Office, the key the programs read their settings from
# (Mono keeps the registry in files under /etc/mono/registry).
setting() { csharp -e "Microsoft.Win32.Registry.SetValue(@\"HKEY_LOCAL_MACHINE\\Software\\Box\\Box for Office\", \"$1\", \"$2\");" >/dev/null; }

server_up() { curl -s -o /dev/null "$SERVER/"; }

# Starts the stand-in server in the background unless it already answers on GET /.
server_background() {
  server_up && return
  build stubs/Server/Server.csproj
  mkdir -p "$DATA"
  mono stubs/Server/bin/Debug/Server.exe "$PORT" "$DATA" >"${TMPDIR:-/tmp}/box-stub-server.log" 2>&1 &
  for i in $(seq 50); do server_up && return; sleep 0.2; done
  echo "the stand-in server did not start, see ${TMPDIR:-/tmp}/box-stub-server.log"; exit 1
}

# Points the metrics intake (sync and json records) at the stand-in server.
metrics_settings() {
  setting MetricsCollectionURL "$SERVER/metrics/index.php?rm=gen204_sync_record"
  setting MetricsJsonURL "$SERVER/metrics/index.php?rm=gen204_json_record"
}

case "${1:-}" in
  server)
    build stubs/Server/Server.csproj
    mkdir -p "$DATA"
    exec mono stubs/Server/bin/Debug/Server.exe "$PORT" "$DATA"
    ;;
  upgrade-service)
    build stubs/Installer/Installer.csproj 006_UpgradeService/UpgradeService.csproj
    server_background
    # The feed offers the installer stand-in, zipped, as the default track with a 100% rollout.
    exe=stubs/Installer/bin/Debug/BoxForOfficeInstaller.exe
    version=$(csharp -e "print(System.Reflection.AssemblyName.GetAssemblyName(\"$exe\").Version)")
    mkdir -p "$DATA/upgrades"
    zip="$DATA/upgrades/BoxForOfficeInstaller.exe.zip"
    rm -f "$zip" && python3 -m zipfile -c "$zip" "$exe"
    sum=$(sha1sum "$zip" | cut -d' ' -f1)
    cat >"$DATA/upgrades/feed.json" <<JSON
{"tracks": {"default": {"version": "$version", "roullout": 100, "check_sum": "$sum",
  "download_url": "$SERVER/upgrades/files/BoxForOfficeInstaller.exe.zip",
  "custom_metadata": {"install_executable": "BoxForOfficeInstaller.exe"}}}}
JSON
    setting AutoUpgradesURL "$SERVER/upgrades/feed"
    metrics_settings
    dir=006_UpgradeService/bin/Debug
    echo "upgrade service log: $ROOT/$dir/Logs/UpgradeService.log"
    exec mono-service -d:"$dir" -l:"$ROOT/$dir/UpgradeService.lock" --no-daemon UpgradeService.exe
    ;;
  powerpoint|excel|word|outlook)
    case "$1" in
      powerpoint) project=002_Box/Box.PowerPoint.AddIn.csproj ;;
      excel) project=003_Box/Box.Excel.AddIn.csproj ;;
      word) project=007_BoxBackstageUtils/Box.Word.AddIn.csproj ;;
      outlook) project=005_Box/Box.OutLook_AddIn.csproj ;;
    esac
    build "$project" stubs/OfficeHost/OfficeHost.csproj
    server_background
    setting ApiBaseURL "$SERVER/2.0"
    setting OAuthBaseURL "$SERVER/oauth2"
    setting AuthorizeURL "$SERVER/api/oauth2/authorize"
    metrics_settings
    dll=$(basename "$project" .csproj).dll
    host=(mono stubs/OfficeHost/bin/Debug/OfficeHost.exe "$1" "$ROOT/$(dirname "$project")/bin/Debug/$dll")
    if [ -z "${DISPLAY:-}" ]; then exec xvfb-run -a "${host[@]}"; else exec "${host[@]}"; fi
    ;;
  *)
    echo "usage: bash start.sh <server|upgrade-service|powerpoint|excel|word|outlook>"; exit 2
    ;;
esac
