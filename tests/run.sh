#!/usr/bin/env bash
# Runs the built service under mono-service, with the stand-ins from stubs/ beside it, in folders of its own.
out=$(cd "$(dirname "$0")/../src/bin/Release/net48" && pwd)
work=$(mktemp -d)
passed=0
failed=0

check()
{
    if eval "$2"; then passed=$((passed + 1)); echo "ok: $1"; else failed=$((failed + 1)); echo "FAILED: $1"; fi
}

# Waits up to 70 s for the log in folder $1 to show $2.
wait_log()
{
    for _ in $(seq 140); do grep -q "$2" "$1/Log/SimpatiService.log" 2>/dev/null && return 0; sleep 0.5; done
    return 1
}

# Starts the service in folder $2 from folder $1.
start()
{
    (cd "$1" && mono-service -l:"$1/lock" "${@:3}" "$2/SimpatiService.exe")
}

# Sends SIGTERM to the service in folder $1 and waits up to 70 s for it to end.
stop()
{
    local pid
    pid=$(cat "$1/lock") || return 1
    kill "$pid"
    for _ in $(seq 140); do kill -0 "$pid" 2>/dev/null || return 0; sleep 0.5; done
    kill -9 "$pid"; rm -f "$1/lock"
}

cleanup()
{
    for dir in "$work"/*/; do
        [ -f "$dir/lock" ] && stop "$dir"
        [ -f "$dir/Simpati.pid" ] && kill "$(cat "$dir/Simpati.pid")"
    done
    rm -rf "$work"
}
trap cleanup EXIT

mkdir "$work/a" "$work/b" "$work/c"
cp "$out"/SimpatiService.exe "$out"/SimStart.exe "$out"/SimSet "$work/a"
cp "$work"/a/* "$work/b"
start "$work/a" "$work/a"
check "start logs started and runs Simpati" 'wait_log "$work/a" "SimpatiService started!" && kill -0 "$(cat "$work/a/Simpati.pid")"'
simpati=$(cat "$work/a/Simpati.pid")
stop "$work/a"
check "stop logs stopped and ends Simpati" '[ "$(tail -1 "$work/a/Log/SimpatiService.log" | cut -d" " -f2-)" = "SimpatiService stopped!" ] && ! kill -0 "$simpati" 2>/dev/null && [ ! -e "$work/a/lock" ]'

mkdir "$work/b/Log"
head -c 1024001 /dev/zero | tr '\0' x > "$work/b/Log/SimpatiService.log"
start "$work/b" "$work/b"
check "a log over 1024000 bytes is rotated on start" 'wait_log "$work/b" "SimpatiService started!" && [ "$(stat -c %s "$work"/b/Log/SimpatiService.log_*.bak)" = 1024001 ] && [ "$(head -c 10 "$work/b/Log/SimpatiService.log")" != xxxxxxxxxx ]'
stop "$work/b"

start "$work/c" "$out" -d:"$work/c"
check "a failed launch logs the exception" 'wait_log "$work/c" "EXCEPTION: "'
stop "$work/c"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
