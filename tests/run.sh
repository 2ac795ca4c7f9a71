#!/usr/bin/env bash
# End-to-end test: the real program under mono on an Xvfb display of its own, trayer as the tray.
# Run after `dotnet build`; checks each job from outside, as a web page and a user's hands would.
cd "$(dirname "$0")/.."
URL=http://127.0.0.1:38123
tmp=$(mktemp -d) pids=() pass=0 fail=0
trap 'kill "${pids[@]}" 2>/dev/null; rm -rf "$tmp"' EXIT

if curl -s -m 2 "$URL/" >/dev/null; then echo "port 38123 is already in use"; exit 1; fi

Xvfb -displayfd 3 -screen 0 1024x768x24 3>"$tmp/display" 2>/dev/null & pids+=($!)
for i in $(seq 50); do [ -s "$tmp/display" ] && break; sleep 0.1; done
export DISPLAY=:$(cat "$tmp/display")
trayer --edge top --align right --widthtype pixel --width 200 --height 40 2>/dev/null & pids+=($!)
for i in $(seq 50); do xdotool search --class trayer >/dev/null && break; sleep 0.1; done
cp -r bin/Debug/net48 "$tmp/app"   # a copy whose setting allows the test's web origin
sed -i 's|"AllowedOrigins" value=""|"AllowedOrigins" value="http://app.test"|' "$tmp/app/JalroVo.exe.config"
mono "$tmp/app/JalroVo.exe" & app=$!; pids+=($app)
for i in $(seq 100); do curl -s -m 1 "$URL/" >/dev/null && break; sleep 0.2; done

# wait_for FILE PATTERN COUNT: true once PATTERN shows COUNT times in FILE, within 5 seconds
wait_for() { for i in $(seq 50); do [ "$(grep -c "$2" "$1")" -ge "$3" ] && return 0; sleep 0.1; done; return 1; }
listen() { curl -sN "$URL/events" >"$tmp/$1" & pids+=($!); wait_for "$tmp/$1" '"config"' 1; }
key() { xdotool keydown "$1"; sleep 0.3; xdotool keyup "$1"; sleep 0.3; }
set_vkey() { [ "$(curl -s "$URL/set_vkey?key=$1&vKey=$2")" = '{"ok":true}' ]; }
check() { if "$2"; then pass=$((pass + 1)); echo "ok   $1"; else fail=$((fail + 1)); echo "FAIL $1"; fi; }

test_status() {
    curl -si -H 'Origin: http://app.test' "$URL/" >"$tmp/status"
    grep -q '^Access-Control-Allow-Origin: http://app.test' "$tmp/status" &&
    grep -q '{"status":"active",.*"version":"1.5.1"}' "$tmp/status" &&
    [ "$(curl -s -o /dev/null -w '%{http_code}' -H 'Origin: http://other.test' "$URL/")" = 403 ] &&
    [ "$(curl -s -o /dev/null -w '%{http_code}' -X OPTIONS "$URL/")" = 204 ]
}

test_trigger_key() {
    listen config &&
    grep -q '"config","version":"1.5.1","key":"V","vKey":86}' "$tmp/config" &&
    set_vkey b 0x42 && wait_for "$tmp/config" '"key":"B","vKey":66}' 1 &&
    set_vkey v 86 && wait_for "$tmp/config" '"key":"V","vKey":86}' 2 &&
    set_vkey '' 0x43 && curl -s -H 'Origin: http://other.test' "$URL/set_vkey?key=c&vKey=0x43" && sleep 0.5 && [ "$(grep -c '"config"' "$tmp/config")" = 3 ]
}

test_push_to_talk() {
    listen ptt &&
    key b && [ "$(grep -c ptt_state "$tmp/ptt")" = 0 ] &&
    key v && wait_for "$tmp/ptt" '"isPressed":false' 1 &&
    grep ptt_state "$tmp/ptt" | head -1 | grep -q '"isPressed":true' &&
    set_vkey b 0x42 && key b && wait_for "$tmp/ptt" '"isPressed":false' 2
}

test_exit() {
    xdotool mousemove 1010 13 click 3 && sleep 1 && xdotool mousemove 900 76 click 1 &&
    for i in $(seq 50); do kill -0 $app 2>/dev/null || break; sleep 0.2; done &&
    ! kill -0 $app 2>/dev/null && ! curl -s -m 2 "$URL/" >/dev/null
}

check status test_status
check "trigger key and events" test_trigger_key
check push-to-talk test_push_to_talk
check exit test_exit
echo "$pass passed, $fail failed"
[ $fail = 0 ]
