#!/bin/bash
# Stands in for the Windows machine and the internet the updater runs against: one folder DIR holds
# HOME, the HKLM registry, a test CA with TLS and code-signing certificates, the HTTPS update server
# (server.py), the mini installer builds (MiniInstaller.cs), the WinVerifyTrust stand-in (wintrust.c),
# Task Scheduler's state (bin/schtasks.exe), Xvfb, and DIR/env for running the program.
# Usage: world.sh up DIR | down DIR | publish-ulaa DIR 1.1.0|1.2.0 [--wrong-sha] [--unsigned]
#        | publish-updater DIR EXE VERSION | sign DIR IN OUT
set -euo pipefail
STUBS=$(cd "$(dirname "$0")" && pwd)
cmd=${1:-}; [ $# -ge 2 ] || { sed -n 6,7p "$0" >&2; exit 2; }
W=$(mkdir -p "$2" && cd "$2" && pwd)
URL=https://updates.example

alive() { [ -n "${1:-}" ] && kill -0 "$1" 2>/dev/null; }
sign() { rm -f "$2"; osslsigncode sign -certs "$W/codesign.pem" -key "$W/codesign.key" -n Ulaa -in "$1" -out "$2" >/dev/null; }
chromium_of() { case $1 in 1.1.0) echo 130.0.6723.92 ;; 1.2.0) echo 131.0.6778.86 ;; *) echo "unknown Ulaa version $1" >&2; exit 2 ;; esac; }

cert() { # name subject extensions: key and CA-signed cert
  [ -f "$W/$1.pem" ] && return
  openssl req -new -newkey rsa:2048 -nodes -keyout "$W/$1.key" -subj "$2" -out "$W/$1.csr" 2>/dev/null
  printf '%s\n' "$3" > "$W/$1.ext"
  openssl x509 -req -in "$W/$1.csr" -CA "$W/ca.pem" -CAkey "$W/ca.key" -CAcreateserial -days 3650 \
    -extfile "$W/$1.ext" -out "$W/$1.pem" 2>/dev/null
}

publish_ulaa() { # VERSION [--wrong-sha] [--unsigned]
  local v=$1 file sha; shift; local chromium; chromium=$(chromium_of "$v")
  file=ulaa-$v-mini_installer.exe
  for o in "$@"; do case $o in
    --unsigned) [ "$v" = 1.1.0 ] || { echo "--unsigned exists for 1.1.0 only" >&2; exit 2; }; file=ulaa-1.1.0-mini_installer-unsigned.exe ;;
    --wrong-sha) ;; *) echo "unknown option $o" >&2; exit 2 ;; esac; done
  sha=$(sha256sum "$W/www/files/$file" | cut -d' ' -f1)
  case " $* " in *" --wrong-sha "*) sha=$(printf %s "$sha" | tr 0-9a-f 1-9a-f0) ;; esac
  printf '{"releases":[{"version":"%s","url":"%s/files/%s","sha256":"%s","chromium_version":"%s"}]}\n' \
    "$v" "$URL" "$file" "$sha" "$chromium" > "$W/www/release/win/release-manifest.json"
}

up() {
  mkdir -p "$W/home/.mono" "$W/machine-registry" "$W/www/files" "$W/www/release/win" "$W/build" "$W/tasks"
  touch "$W/pids"
  # certificates
  [ -f "$W/ca.pem" ] || openssl req -x509 -new -newkey rsa:2048 -nodes -days 3650 -keyout "$W/ca.key" \
    -subj "/CN=Ulaa World Test CA" -addext basicConstraints=critical,CA:TRUE \
    -addext keyUsage=critical,keyCertSign,cRLSign -out "$W/ca.pem" 2>/dev/null
  cert tls /CN=updates.example "subjectAltName=DNS:updates.example
extendedKeyUsage=serverAuth"
  cert codesign "/CN=Evdeza/O=Evdeza" "keyUsage=critical,digitalSignature
extendedKeyUsage=codeSigning"
  [ -f "$W/home/.cert-synced" ] || { HOME=$W/home cert-sync --user "$W/ca.pem" > "$W/cert-sync.log" 2>&1; touch "$W/home/.cert-synced"; }
  awk '$1=="127.0.0.1"{for(i=2;i<=NF;i++) if($i=="updates.example") f=1} END{exit !f}' /etc/hosts \
    || echo "127.0.0.1 updates.example" >> /etc/hosts
  # WinVerifyTrust stand-in
  [ "$W/libwintrust.so" -nt "$STUBS/wintrust.c" ] || gcc -shared -fPIC -O2 -DWORLD_CA="\"$W/ca.pem\"" \
    -o "$W/libwintrust.so" "$STUBS/wintrust.c"
  echo "<configuration><dllmap dll=\"wintrust.dll\" target=\"$W/libwintrust.so\"/></configuration>" > "$W/home/.mono/config"
  # Mono's WinForms mend (x11fix.c), mapped through a Mono config folder of the world's own
  [ "$W/libx11fix.so" -nt "$STUBS/x11fix.c" ] || gcc -shared -fPIC -O2 -o "$W/libx11fix.so" "$STUBS/x11fix.c" -l:libX11.so.6
  mkdir -p "$W/etc" && cp -r /etc/mono "$W/etc/" && mkdir -p "$W/etc/mono/assemblies/System.Windows.Forms"
  echo "<configuration><dllmap dll=\"libX11\" target=\"libX11.so.6\"><dllentry dll=\"$W/libx11fix.so\" name=\"XSetLocaleModifiers\" target=\"ulaa_XSetLocaleModifiers\"/></dllmap></configuration>" \
    > "$W/etc/mono/assemblies/System.Windows.Forms/System.Windows.Forms.config"
  # mini installers
  for v in 1.1.0 1.2.0; do
    local c; c=$(chromium_of "$v"); local exe=$W/build/ulaa-$v-mini_installer.exe
    if ! [ "$exe" -nt "$STUBS/MiniInstaller.cs" ]; then
      printf '[assembly: System.Reflection.Assembly%s]\n' 'Product("Ulaa")' "Version(\"$v\")" \
        "FileVersion(\"$c\")" "InformationalVersion(\"$c\")" > "$W/build/AssemblyInfo-$v.cs"
      mcs -nologo -out:"$exe" "$STUBS/MiniInstaller.cs" "$W/build/AssemblyInfo-$v.cs"
    fi
    [ "$W/www/files/ulaa-$v-mini_installer.exe" -nt "$exe" ] || sign "$exe" "$W/www/files/ulaa-$v-mini_installer.exe"
  done
  cp "$W/build/ulaa-1.1.0-mini_installer.exe" "$W/www/files/ulaa-1.1.0-mini_installer-unsigned.exe"
  publish_ulaa 1.1.0
  # Xvfb
  if ! alive "$(cat "$W/xvfb.pid" 2>/dev/null)"; then
    local d=90
    while [ -e /tmp/.X$d-lock ] || [ -e /tmp/.X11-unix/X$d ]; do d=$((d + 1)); done
    setsid Xvfb ":$d" -nolisten tcp -screen 0 1280x1024x24 > "$W/xvfb.log" 2>&1 &
    echo $! > "$W/xvfb.pid"; echo $! >> "$W/pids"; echo ":$d" > "$W/display"
    for _ in $(seq 50); do [ -e /tmp/.X11-unix/X$d ] && break; sleep 0.1; done
    [ -e /tmp/.X11-unix/X$d ] || { echo "Xvfb :$d did not start, see $W/xvfb.log" >&2; exit 1; }
  fi
  # update server
  if ! alive "$(cat "$W/server.pid" 2>/dev/null)"; then
    setsid "$(command -v /usr/bin/python3 || command -v python3)" "$STUBS/server.py" "$W" >> "$W/server.log" 2>&1 &
    echo $! > "$W/server.pid"; echo $! >> "$W/pids"
  fi
  for _ in $(seq 50); do curl -sf --cacert "$W/ca.pem" -o /dev/null "$URL/release/win/release-manifest.json" && break; sleep 0.1; done
  curl -sf --cacert "$W/ca.pem" -o /dev/null "$URL/release/win/release-manifest.json" \
    || { echo "update server does not answer, see $W/server.log" >&2; exit 1; }
  printf '%s\n' "HOME=$W/home" "MONO_REGISTRY_PATH=$W/machine-registry" "DISPLAY=$(cat "$W/display")" \
    MONO_WINFORMS_XIM_STYLE=disabled "MONO_CFG_DIR=$W/etc" "PATH=$STUBS/bin:$PATH" "WORLD_DIR=$W" > "$W/env"
  echo "world up in $W (set -a; . $W/env; set +a)"
}

# Every recorded pid leads its own process group (setsid): Xvfb, the server, task runs.
gone() { ps -eo pid=,pgid=,stat= | awk -v p="$1" '($1==p || $2==p) && $3 !~ /^Z/ {f=1} END {exit f}'; }
stop() { kill -s "$2" -- "-$1" 2>/dev/null || kill -s "$2" "$1" 2>/dev/null || true; }
down() {
  local pids p left; pids=$(cat "$W/pids" 2>/dev/null || true)
  for p in $pids; do stop "$p" TERM; done
  for _ in $(seq 30); do
    left=0; for p in $pids; do gone "$p" || left=1; done
    [ $left = 0 ] && break; sleep 0.1
  done
  for p in $pids; do gone "$p" || stop "$p" KILL; done
  : > "$W/pids"; rm -f "$W/xvfb.pid" "$W/server.pid"
}

case $cmd in
  up) up ;;
  down) down ;;
  publish-ulaa) shift 2; [ $# -ge 1 ] || exit 2; publish_ulaa "$@" ;;
  publish-updater)
    [ $# -eq 4 ] || exit 2; name=$(basename "$3"); cp "$3" "$W/www/files/$name"
    printf '{"releases":[{"version":"%s","url":"%s/files/%s","sha256":"%s"}]}\n' "$4" "$URL" "$name" \
      "$(sha256sum "$W/www/files/$name" | cut -d' ' -f1)" > "$W/www/release/win/updaterv2-release-manifest.json" ;;
  sign) [ $# -eq 4 ] || exit 2; if [ "$3" = "$4" ]; then cp "$3" "$W/sign.tmp"; sign "$W/sign.tmp" "$4"; rm -f "$W/sign.tmp"; else sign "$3" "$4"; fi ;;
  *) sed -n 6,7p "$0" >&2; exit 2 ;;
esac
