#!/usr/bin/env bash
# The tests: builds the launcher, then runs it through stubs/start once per job of ../shared/jobs.md, each in a
# folder of its own with its own ClinicOS-Launcher.ini, answering its boxes with xdotool.
cd "$(dirname "$0")/.." || exit 1
[ -n "$DISPLAY" ] || exec xvfb-run -a bash "$0"
dotnet build -nologo -v q src/ClinicOS-Launcher || exit 1
export CLINICOS_PORT=18765
url=http://127.0.0.1:$CLINICOS_PORT
pass=0 fail=0
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT

# new INI-LINE...: a new folder $dir with the built .exe and an INI of these lines
new() {
    dir=$(mktemp -d -p "$tmp")
    cp src/ClinicOS-Launcher/bin/Debug/net48/ClinicOS-Launcher.exe "$dir"
    printf '%s\n' "$@" > "$dir/ClinicOS-Launcher.ini"
}

# run NAME TITLE KEYS CODE PATTERN...: starts the launcher in $dir, answers the box TITLE (none if empty) with KEYS,
# then wants exit CODE and each PATTERN in what it printed (a PATTERN that starts with ! must be absent)
run() {
    local name=$1 title=$2 keys=$3 want=$4 ok=1 p w code; shift 4
    setsid timeout 90 stubs/start "$dir/ClinicOS-Launcher.exe" > "$dir/out" 2>&1 &
    if [ -n "$title" ]; then
        w=$(timeout 40 xdotool search --sync --name "^$title\$" | head -n 1)
        [ -n "$w" ] && sleep 1 && xdotool key --window "$w" $keys 2>/dev/null || ok=
    fi
    wait $!; code=$?
    sleep 1
    kill -- -$! 2>/dev/null
    [ "$code" = "$want" ] || ok=
    for p; do
        case $p in
            !*) ! grep -qF -- "${p#!}" "$dir/out" || ok= ;;
            *) grep -qF -- "$p" "$dir/out" || ok= ;;
        esac
    done
    if [ -n "$ok" ]; then pass=$((pass + 1)); echo "ok: $name"
    else fail=$((fail + 1)); echo "FAILED: $name (exit $code)"; cat "$dir/out"; fi
}

# server up, started by the test itself: J1, and J6 where no browser serves the URL
setsid stubs/ClinicOS-Server.cmd >/dev/null &
server=$!
until curl -sf "$url/health" >/dev/null; do sleep 0.2; done
new '# a comment' 'no key here' " url = $url " 'HEALTH_URL='
run "J1 open" '' '' 0 "browser: $url" '<h1>ClinicOS</h1>' '!SUCCESS' '!ERROR'
new "URL=http://127.0.0.1:18766" "HEALTH_URL=$url/health"
run "J6 error box" ClinicOS Return 1 '!browser:'
kill -- -$server

# server down
new "URL=$url"
run "J2 through the task" '' '' 0 'SUCCESS: Attempted to run the scheduled task "ClinicOS Server".' '<h1>ClinicOS</h1>'
new "URL=$url" 'TASK_NAME=No Such Task'
ln -s "$PWD/stubs/ClinicOS-Server.cmd" "$dir"
run "J2 through ClinicOS-Server.cmd" '' '' 0 'ERROR:' '<h1>ClinicOS</h1>'
new "URL=$url" 'TASK_NAME=No Such Task' 'TIMEOUT_SECONDS=1'
run "J3 answered No" ClinicOS 'Tab Return' 2 '!browser:'
run "J3 answered Yes" ClinicOS Return 0 "browser: $url"
new "URL=$url" 'START_SERVER=0' 'TIMEOUT_SECONDS=1'
run "J4 station, server down" 'ClinicOS - Servidor indisponivel' Return 4 '!SUCCESS' '!ERROR'
new 'URL=http://servidor-clinicos:8000'
run "J5 unconfigured station" 'ClinicOS - Configuracao da Estacao' Return 3 "notepad: $dir/ClinicOS-Launcher.ini"

echo "$pass passed, $fail failed"
[ "$fail" = 0 ]
