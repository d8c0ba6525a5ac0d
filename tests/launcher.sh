#!/usr/bin/env bash
# Tests the built launcher (src/__-Windows-v1.6/bin/Release/net48/Fangcun.exe) under Mono with curl.
set -u
cd "$(dirname "$0")/.."
exe=src/__-Windows-v1.6/bin/Release/net48/Fangcun.exe
page=src/__-Windows-v1.6/app/index.html
work=$(mktemp -d)
P=8900
passed=0 failed=0
check() { if eval "$2"; then passed=$((passed + 1)); else failed=$((failed + 1)); echo "FAIL: $1"; fi; }
wait_for() { for _ in $(seq 100); do eval "$1" && return 0; sleep 0.3; done; return 1; }
code() { curl -s -o /dev/null -w "%{http_code}" "$@"; }
raw() { exec 3<>/dev/tcp/127.0.0.1/$P; printf "$1" >&3; head -n 1 <&3 | tr -d '\r'; exec 3<&-; }

# Serve only
mono "$exe" --serve-only --port=$P & server=$!
wait_for "curl -s -o /dev/null http://127.0.0.1:$P/"
curl -s -D "$work/get.head" -o "$work/get.body" http://127.0.0.1:$P/
curl -s -I http://127.0.0.1:$P/ > "$work/head.head"
check "GET / answers 200 with the page" 'head -n 1 "$work/get.head" | grep -q "^HTTP/1.1 200 OK" && cmp -s "$work/get.body" "$page"'
check "GET / sends its headers" 'grep -q "^Content-Type: text/html; charset=utf-8" "$work/get.head" && grep -q "^Content-Length: $(wc -c < "$page")" "$work/get.head" && grep -q "^Cache-Control: no-store" "$work/get.head" && grep -q "^X-Content-Type-Options: nosniff" "$work/get.head" && grep -q "^Content-Security-Policy: default-src '"'self'"'" "$work/get.head"'
check "HEAD / sends the same head and no body" 'cmp -s "$work/get.head" "$work/head.head" && [ "$(curl -s -X HEAD --max-time 5 http://127.0.0.1:$P/ | wc -c)" = 0 ]'

# Request rules
check "%-decoded path with its query dropped gives 200" '[ "$(code "http://127.0.0.1:$P/%69ndex.html?x=1")" = 200 ]'
check "unknown path gives 404" '[ "$(code http://127.0.0.1:$P/missing.js)" = 404 ]'
check "foreign Host gives 403" '[ "$(code -H "Host: example.com:$P" http://127.0.0.1:$P/)" = 403 ]'
check "POST gives 405" '[ "$(code -X POST http://127.0.0.1:$P/)" = 405 ]'
check "request line of two parts gives 400" '[ "$(raw "GET /\r\nHost: 127.0.0.1:$P\r\n\r\n")" = "HTTP/1.1 400 Bad Request" ]'
check "head of 16 KiB gives 400" '[ "$(raw "GET / HTTP/1.1\r\nX: $(head -c 16365 /dev/zero | tr "\0" a)")" = "HTTP/1.1 400 Bad Request" ]'
kill $server; wait $server 2>/dev/null

# Argument rules
for args in "--port=9000" "--serve-only --port=80" "--serve-only --port=abc"; do
  check "$args exits 2 at once" 'timeout 20 mono "$exe" $args; [ $? = 2 ]'
done
check "the refused starts serve nothing" '! curl -s -o /dev/null http://127.0.0.1:9000/ && ! curl -s -o /dev/null http://127.0.0.1:8878/'

# Open the game window, with a fake browser that records its arguments and fetches its page
export XDG_DATA_HOME=$work/with-browser
fake=$XDG_DATA_HOME/Google/Chrome/Application/chrome.exe
mkdir -p "$(dirname "$fake")"
printf '#!/usr/bin/env bash\nprintf "%%s\\n" "$@" > "%s/args"\nfor a; do case $a in --app=*) curl -s "${a#--app=}" > "%s/page";; esac; done\n' "$work" "$work" > "$fake"
chmod +x "$fake"
MONO_IOMAP=all timeout 120 xvfb-run -a mono "$exe"; rc=$?
check "windowed start exits 0" '[ $rc = 0 ]'
check "browser gets the app address, window size and profile" 'grep -qx -- "--app=http://127.0.0.1:8878/" "$work/args" && grep -qE -- "^--window-size=430,([6-8][0-9][0-9]|900)$" "$work/args" && grep -qx -- "--user-data-dir=$XDG_DATA_HOME/Fangcun/Browser" "$work/args"'
check "browser is served the page" 'cmp -s "$work/page" "$page"'

# Report a failed start: no browser
export XDG_DATA_HOME=$work/without-browser
MONO_IOMAP=all xvfb-run -a sh -c 'echo $$ > "$0"; exec mono "$1"' "$work/launcher.pid" "$exe" & runner=$!
check "missing browser is logged" 'wait_for "grep -q \"请先安装 Microsoft Edge 或 Google Chrome\" \"$XDG_DATA_HOME/Fangcun/launcher.log\" 2>/dev/null"'
kill "$(cat "$work/launcher.pid")"; wait $runner 2>/dev/null

rm -rf "$work"
echo "$passed passed, $failed failed"
[ $failed = 0 ]
