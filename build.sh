#!/usr/bin/env bash
# ./build.sh          build every project (launcher, SDK, tools, models into model/<id>/<id>.model/)
# ./build.sh stamp    write version.json (root and model/) and each model manifest's build hash
# ./build.sh test     build, stamp, then the unit tests and the harness (update chain + screenshots)
# ./build.sh run      build and start the launcher
set -euo pipefail
cd "$(dirname "$0")"
export DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1

build() { dotnet build EarthModelStudio.sln -c Debug -nologo -v q -clp:ErrorsOnly; }
stamp() { dotnet run --project VersionStamp/VersionStamp.csproj -c Debug --no-build -- "$PWD"; }
harness() { LANG=zh_CN.UTF-8 dotnet EarthModelStudio.Tests/bin/Debug/net10.0/EarthModelStudio.Tests.dll "$@"; }

case "${1:-build}" in
  build) build ;;
  stamp) build; stamp ;;
  test)
    build
    stamp
    unit=$(dotnet test EarthModelStudio.UnitTests/EarthModelStudio.UnitTests.csproj -c Debug --no-build -nologo 2>&1 | tee /dev/stderr)
    harness --update-test "$PWD"
    out=$(harness screenshots | tee /dev/stderr)
    # The screenshot run must have played both earth models and rendered every page.
    for want in "page -> screenshots/page-home.png" "page -> screenshots/page-player.png" "page -> screenshots/page-player-rotation.png" \
                "缩放=1.00→1.25→1.00" "捏合 100→150px = 1.50×" "夏至按钮: 已定格=True 角度=90 课堂卡显示 23.5°N=True" \
                "earth-revolution: 节气定位=True 视图切换=True" "earth-rotation: 课堂演示卡=True 交互提示=True"; do
      grep -qF "$want" <<<"$out" || { echo "harness: missing $want" >&2; exit 1; }
    done
    summary=$(grep -E "Passed: +[0-9]+" <<<"$unit" | tail -1)
    echo "unit: $(sed -E 's/.*Passed: +([0-9]+).*/\1/' <<<"$summary") passed, $(sed -E 's/.*Failed: +([0-9]+).*/\1/' <<<"$summary") failed"
    ;;
  run) build; dotnet run --project EarthModelStudio/EarthModelStudio.csproj -c Debug --no-build ;;
  *) echo "usage: ./build.sh [build|stamp|test|run]" >&2; exit 2 ;;
esac
