#!/usr/bin/env bash
# 빌드하고 모든 테스트를 Xvfb 안에서 돌린 뒤 "N passed, N failed"로 끝낸다.
# 테스트가 카메라·파킹 서버·업데이트 서버 대역을 직접 띄우고 끈다(stubs/는 PATH에 넣는다).
set -u
cd "$(dirname "$0")/.."
if ! dotnet build tests/ParkingNvr.Tests/ParkingNvr.Tests.csproj -nologo -v q; then
  echo "0 passed, 1 failed"; exit 1
fi
runner=${NUGET_PACKAGES:-$HOME/.nuget/packages}/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe
log=$(mktemp)
PATH="$PWD/stubs:$PATH" xvfb-run -a -s "-screen 0 1600x1000x24" \
  mono "$runner" tests/ParkingNvr.Tests/bin/Debug/net48/ParkingNvr.Tests.dll -parallel none 2>&1 | tee "$log"
summary=$(grep -E "Total: [0-9]+, Errors: [0-9]+, Failed: [0-9]+" "$log" | tail -n 1)
rm -f "$log"
n() { sed -E "s/.*$1: ([0-9]+).*/\1/" <<<"$summary"; }
if [ -z "$summary" ]; then echo "0 passed, 1 failed"; exit 1; fi
failed=$(( $(n Errors) + $(n Failed) ))
echo "$(( $(n Total) - failed - $(n Skipped) )) passed, $failed failed"
[ "$failed" -eq 0 ]
