#!/usr/bin/env bash
cd "$(dirname "$0")/.." && t=$(mktemp -d) && passed=0 failed=0
trap 'kill $(jobs -p) 2> /dev/null; rm -rf "$t"' EXIT
check() { eval "$2" && passed=$((passed+1)) || { failed=$((failed+1)); echo "FAIL: $1"; }; }
dotnet build src/Ngrok -o "$t/bin" -v q || exit 1
mkdir "$t/www" && head -c 99999 /dev/urandom > "$t/www/big" && echo hi > "$t/www/small"
python3 stubs/server.py 7000 > /dev/null &
python3 -m http.server 8080 -b 127.0.0.1 -d "$t/www" &> /dev/null &
cp src/Ngrok/work.ini "$t" && mkfifo "$t/in" && sleep 1
(cd "$t" && exec dotnet bin/Ngrok.dll < in > out) & app=$!
exec 3> "$t/in"
for i in {1..40}; do grep -q "Log Print" "$t/out" && break; sleep 0.5; done; sleep 1
check big 'curl -s 127.0.0.1:9080/big | cmp -s - "$t/www/big"'
check second '[ "$(curl -s 127.0.0.1:9080/small)" = hi ]'
check "no service" 'timeout 5 curl -s 127.0.0.1:9081; [ $? != 124 ]'
sleep 1
check Exception 'grep -q "9181 : Exception" "$t/out"'
check "Local Connent" '[ $(grep -c "9180 : Local Connent" "$t/out") = 2 ]'
echo quit >&3 && sleep 2
check Goodbye 'grep -q "Goodbye 21" "$t/out"'
check ended '! kill -0 $app 2> /dev/null'
check log 'grep -q "9180 : Local Connent" "$t"/*.log && grep -q "9181 : Exception" "$t"/*.log'
echo "$passed passed, $failed failed"
[ $failed = 0 ]
