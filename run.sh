#!/usr/bin/env bash
# Build, lay out, start and test the shop pay service on this machine (see README).
#   ./run.sh build       build every project
#   ./run.sh standins    start the SQL Server and platform stand-ins (127.0.0.1:14330, :18080)
#   ./run.sh stop        stop the stand-ins and the services started here
#   ./run.sh start       lay out run/ (shopPayer, shopPayMonitor, shopPayUI), start the stand-ins and BraroNor
#   ./run.sh monitor     start the watchdog SylaRel from run/shopPayMonitor
#   ./run.sh ui          start the configuration tool IxneVik from run/shopPayUI
#   ./run.sh test        build, start the stand-ins, run the tests, stop the stand-ins
set -euo pipefail
top=$(cd "$(dirname "$0")" && pwd)
run="$top/run"
SQL_USER=sa
SQL_PASSWORD=StandIn2026
export MONO_IOMAP=all

build() { dotnet build "$top/Cyrera.sln" -nologo -v q; }

pack() { # the channel pack the platform stand-in hands out: the channel stand-in's DLL
  mkdir -p "$run/pack"
  cp "$top/stubs/ShopPayChannel/bin/Debug/net48/ShopPayChannel.dll" "$run/pack/"
}

wait_port() { for _ in $(seq 1 100); do (echo > "/dev/tcp/127.0.0.1/$1") 2>/dev/null && return 0; sleep 0.2; done; echo "port $1 did not open"; return 1; }

standins() {
  mkdir -p "$run"
  pack
  if ! (echo > /dev/tcp/127.0.0.1/14330) 2>/dev/null; then
    nohup dotnet "$top/stubs/SqlServer/bin/Debug/net10.0/SqlServerStandIn.dll" "$run/sqldata" "$SQL_USER" "$SQL_PASSWORD" > "$run/sqlserver.log" 2>&1 &
    echo $! > "$run/sqlserver.pid"
  fi
  if ! (echo > /dev/tcp/127.0.0.1/18080) 2>/dev/null; then
    nohup dotnet "$top/stubs/Platform/bin/Debug/net10.0/PlatformStandIn.dll" "$run/pack" > "$run/platform.log" 2>&1 &
    echo $! > "$run/platform.pid"
  fi
  wait_port 14330; wait_port 18080
}

stop() { # each process by the id in its pid file, or in the lock file that mono-service wrote
  for f in sqlserver.pid platform.pid BraroNor.lock SylaRel.lock; do
    if [ -s "$run/$f" ]; then
      pid=$(cat "$run/$f")
      kill "$pid" 2>/dev/null || true
      for _ in $(seq 1 25); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
      kill -9 "$pid" 2>/dev/null || true
    fi
    rm -f "$run/$f"
  done
}

settings() { # systemConfig.json for this machine, ServiceFolder pointing at run/
  sed "s|\"ServiceFolder\": \"\"|\"ServiceFolder\": \"$run/\"|" "$top/src/BraroNor/systemConfig.json"
}

layout() {
  mkdir -p "$run/shopPayer" "$run/shopPayMonitor" "$run/shopPayUI" "$run/packBak"
  cp "$top/src/BraroNor/bin/Debug/net48/"*.{exe,dll,config} "$run/shopPayer/"
  cp "$top/stubs/ShopPayChannel/bin/Debug/net48/ShopPayChannel.dll" "$run/shopPayer/"
  cp "$top/src/SylaRel/bin/Debug/net48/"*.{exe,dll,config} "$run/shopPayMonitor/"
  cp "$top/src/IxneVik/bin/Debug/net48/"*.{exe,dll,config} "$run/shopPayUI/"
  for d in shopPayer shopPayMonitor shopPayUI; do settings > "$run/$d/systemConfig.json"; done
}

case "${1:-}" in
  build) build ;;
  standins) standins ;;
  stop) stop ;;
  start)
    layout; standins
    nohup mono-service --debug -l:"$run/BraroNor.lock" -d:"$run/shopPayer" "$run/shopPayer/BraroNor.exe" > "$run/BraroNor.log" 2>&1 &
    wait_port 8888
    echo "BraroNor started (output in run/BraroNor.log): curl http://127.0.0.1:8888/shopapi/ShopPay/test" ;;
  monitor)
    nohup mono-service --debug -l:"$run/SylaRel.lock" -d:"$run/shopPayMonitor" "$run/shopPayMonitor/SylaRel.exe" > "$run/SylaRel.log" 2>&1 &
    echo "SylaRel started (output in run/SylaRel.log)" ;;
  ui)
    cd "$run/shopPayUI"
    if [ -n "${DISPLAY:-}" ]; then mono IxneVik.exe; else xvfb-run -a mono IxneVik.exe; fi ;;
  test)
    build
    trap stop EXIT
    rm -rf "$run/sqldata"
    standins
    xvfb-run -a dotnet test "$top/tests/Cyrera.Tests/Cyrera.Tests.csproj" --no-build -nologo -v q --logger "console;verbosity=normal" ;;
  *) sed -n '2,10p' "$0"; exit 2 ;;
esac
