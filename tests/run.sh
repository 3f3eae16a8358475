#!/usr/bin/env bash
# Builds Set-7300Clock and runs it as a user would: the usage job, then each radio job against the stand-in
# IC-7300 of stubs/, checking what the program printed and what the stand-in received.
cd "$(dirname "$0")/.." || exit 1
dotnet build src -c Release -nologo -v q || exit 1
gcc -shared -fPIC -o stubs/modemlines.so stubs/modemlines.c -ldl || exit 1
exe=src/bin/Release/net48/Set-7300Clock.exe port=/dev/ttyUSB7300 log=$(mktemp) passed=0 failed=0
usage="usage: Set-7300Clock comport <baudrate> <-u>"
trap 'kill $radio 2>/dev/null; rm -f "$port" "$log"' EXIT

check() { # name, condition
    if eval "$2"; then passed=$((passed + 1)); echo "ok   $1"
    else failed=$((failed + 1)); printf 'FAIL %s\n%s\n--- stand-in received:\n%s\n' "$1" "$out" "$(cat "$log")"; fi
}
printed() { grep -qF "$1" <<<"$out"; }
received() { grep -qxF "$1" "$log"; }
run() { # PC clock, arguments
    : >"$log"
    out=$(TZ=Asia/Kolkata LD_PRELOAD=$PWD/stubs/modemlines.so faketime -f "@$1" mono "$exe" "${@:2}" 2>&1)
}

out=$(mono "$exe" 2>&1); check "U1 no arguments: usage" '[ "$out" = "$usage" ]'
out=$(mono "$exe" COM3 2>&1); check "U2 port that does not exist: usage" '[ "$out" = "$usage" ]'

python3 stubs/ic7300.py "$port" >>"$log" & radio=$!
for _ in $(seq 50); do [ -e "$port" ] && break; sleep 0.1; done

run "2026-12-31 23:59:57" "$port" -x
check "U3 unknown option: usage, nothing sent" '[ "$out" = "$usage" ] && ! grep -q baud "$log"'
run "2026-12-31 23:59:57" "$port"
check "J1 local time" 'printed "Time has been set." && printed "Date has been set" &&
    received "time 00:00 at 115200 baud" && received "date 2027-01-01 at 115200 baud"'
run "2026-12-31 23:59:57" "$port" -u
check "J2 UTC" 'printed "Date has been set" && received "time 18:30 at 115200 baud" && received "date 2026-12-31 at 115200 baud"'
run "2026-12-31 23:59:57" "$port" 19200
check "J3 baud rate" 'printed "Date has been set" && received "time 00:00 at 19200 baud" && received "date 2027-01-01 at 19200 baud"'
run "2100-01-01 00:00:57" "$port"
check "E2 date refused" 'printed "Time has been set." && printed "Setting date failed." &&
    received "time 00:01 at 115200 baud" && ! grep -q "^date" "$log"'

kill $radio; wait $radio 2>/dev/null
run "2026-12-31 23:59:57" "$port"
check "E3 no radio behind the port" 'printed "Error setting date and time" && printed "Date and time were not set"'

echo "$passed passed, $failed failed"
[ "$failed" -eq 0 ]
