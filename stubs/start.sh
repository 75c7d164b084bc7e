#!/bin/bash
# Starts what the program needs on this machine, unless it runs already: mosquitto on
# 127.0.0.1:1885, letting in only the user of src/App.config, and the cloud API stand-in (api.py)
# on 127.0.0.1:8080. Their logs go to a new folder under /tmp.
cd "$(dirname "$0")"
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
setting() { sed -n "s/.*key=\"$1\" value=\"\([^\"]*\)\".*/\1/p" ../src/App.config; }
dir=$(mktemp -d)
if ! up 1885; then
	mosquitto_passwd -c -b "$dir/passwd" "$(setting username)" "$(setting password)"
	printf 'listener 1885 127.0.0.1\nallow_anonymous false\npassword_file %s/passwd\n' "$dir" >"$dir/mosquitto.conf"
	chmod -R a+rX "$dir"
	mosquitto -d -c "$dir/mosquitto.conf" >"$dir/mosquitto.log" 2>&1
fi
up 8080 || python3 api.py >"$dir/api.log" 2>&1 &
until up 8080 && up 1885; do sleep 0.2; done
