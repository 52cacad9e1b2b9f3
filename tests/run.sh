#!/usr/bin/env bash
# Builds Enumerator and runs it under a terminal (ExitProgram waits for a key) against the stand-ins.
set -u
cd "$(dirname "$0")/.."
command -v script >/dev/null || { apt-get update && apt-get install -y util-linux; }
dotnet build src/Enumerator/Enumerator -v q -nologo || exit 1
exe=src/Enumerator/Enumerator/bin/Debug/net10.0/Enumerator
tmp=$(mktemp -d)
passed=0 failed=0

# check NAME COMPORT ARG WANTED_EXIT TEXT...: the texts must come out in this order
check()
{
    local name=$1 port=$2 arg=$3 want=$4 rest text ok=1
    shift 4
    FTDI_COMPORT=$port script -qec "$exe $arg" /dev/null </dev/null >"$tmp/out"
    [ $? = "$want" ] || ok=0
    rest=$(cat "$tmp/out")
    for text in "$@"; do
        [[ $rest == *"$text"* ]] && rest=${rest#*"$text"} || ok=0
    done
    if [ $ok = 1 ]; then
        passed=$((passed + 1)); echo "PASS $name"
    else
        failed=$((failed + 1)); echo "FAIL $name"; cat "$tmp/out"
    fi
}

check "/p sets program mode and resets" /dev/null /p 0 "SetBitMode mask=0xFF mode=0x20" "DTR on" "DTR off"
check "/d sets diag mode and resets" /dev/null /d 0 "SetBitMode mask=0xF0 mode=0x20" "DTR on" "DTR off"
check "unknown argument lists the options" /dev/null /x 1 "Options:" "/p - program mode"
check "no adapter attached" "$tmp/none" /p 1 "No FTDI device found."

python3 stubs/pcx.py "$tmp/pcx" "PCX-FW 4.2.7" & pcx=$!
sleep 1
check "/t reads the firmware version" "$tmp/pcx" /t 0 "SetBitMode mask=0xF0 mode=0x20" "DTR off" "Result = PCX-FW 4.2.7"
kill $pcx; wait $pcx
check "/t on a path that is no serial port" /dev/null /t 1 "DTR off" "occurred during reading serial info"

rm -rf "$tmp"
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
