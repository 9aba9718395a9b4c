#!/usr/bin/env bash
# Builds the Listener once, runs it as a user does, sends it a ddfplus feed by hand and reads what it prints.
cd "$(dirname "$0")/.." || exit 2
out=$(mktemp -d)
trap 'kill $pid 2>/dev/null; rm -rf "$out"' EXIT
dotnet build src/Listener/ddfcsharp-1.65/Listener -o "$out" -nologo -v q || exit 1
export DOTNET_SYSTEM_GLOBALIZATION_INVARIANT=1   # the expected date text below is the invariant culture's
passed=0 failed=0

check() # name, file, text expected in it
{
    if grep -qF -- "$3" "$2"
    then passed=$((passed + 1))
    else failed=$((failed + 1)); echo "FAIL: $1: '$3' in:"; cat "$2"
    fi
}

start() # starts the Listener in the background with the given arguments and waits for it to listen
{
    rm -f "$out/trace.txt"
    dotnet "$out/Listener.dll" "$@" > "$out/console.txt" 2>&1 &
    pid=$!
    for _ in $(seq 100); do grep -q "to 'Listening'" "$out/console.txt" && return; sleep 0.1; done
}

wait_for() # text: waits until the Listener has printed it, then stops the Listener
{
    for _ in $(seq 50); do grep -qF -- "$1" "$out/console.txt" && break; sleep 0.1; done
    kill $pid; wait $pid 2>/dev/null
}

# a bad value or an unknown argument ends the program with its error line
for bad in "-port=abc|Invalid port value 'abc'" "-protocol=xyz|Invalid protocol value 'xyz'" \
    "-property=queuethreshold|Invalid property value 'queuethreshold'" "-verbose|Invalid argument '-verbose'"; do
    timeout 20 dotnet "$out/Listener.dll" "${bad%%|*}" > "$out/console.txt" 2>&1
    echo "exit code $?" >> "$out/console.txt"
    check "${bad%%|*}" "$out/console.txt" "${bad#*|}"
    check "${bad%%|*} ends" "$out/console.txt" "exit code 0"
done

start -help -port=20301
wait_for "TCP Listener set to port 20301"
for text in "Usage of Listener: Listener [-port=value]" "ddfplus Listener Version 1.0.0.0" \
    "ddfplus Library Version 1.0.0.0" "TCP Listener set to port 20301"; do
    check "-help" "$out/console.txt" "$text"
done

# TCP: two timestamps, the second cut across two writes; a message that is not a timestamp is skipped
start -port=20302
printf '\001#20261211103000\003\0012ESZ6,0\003' > /dev/tcp/127.0.0.1/20302
{ printf '\001#2026121110'; sleep 0.3; printf '3001\003'; } > /dev/tcp/127.0.0.1/20302
wait_for "12/11/2026 10:30:01"
for text in "from 'Disconnected' to 'Listening'" "from 'Listening' to 'Connected'" "from 'Connected' to 'Listening'" \
    "Listener received timestamp: 12/11/2026 10:30:00" "Listener received timestamp: 12/11/2026 10:30:01"; do
    check "TCP" "$out/console.txt" "$text"
done
check "TCP trace.txt" "$out/trace.txt" "Listener received timestamp: 12/11/2026 10:30:01"
[ "$(grep -c 'received timestamp' "$out/console.txt")" = 2 ] && passed=$((passed + 1)) || { failed=$((failed + 1)); echo "FAIL: TCP: not two timestamps"; }

start -protocol=UDP -property=queuethreshold:200 -port=20303
printf '\001#20261211103002\003' > /dev/udp/127.0.0.1/20303
wait_for "12/11/2026 10:30:02"
check "UDP" "$out/console.txt" "UDP Listener set to port 20303"
check "UDP" "$out/console.txt" "Listener received timestamp: 12/11/2026 10:30:02"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
