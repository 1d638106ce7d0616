#!/usr/bin/env bash
# End-to-end tests of out/Launcher.exe (built by build.sh) under mono; run inside xvfb-run, see README.
# One test a job, each run with its own all-lowercase desktop folder and copy of the game folder.
set -u
cd "$(dirname "$0")/.."
T=/tmp/launcher-test-$$; S=登录器远程配置服务器; pass=0; fail=0
trap 'pkill -f "$T/"; rm -rf "$T"' EXIT
ok() { if eval "$2"; then pass=$((pass + 1)); else fail=$((fail + 1)); echo "FAIL $1: $2"; fi; }
# game NAME [full]: new desktop $D and game folder $G; only "full" copies bin/ (loader and server)
game() { D=$T/$1/desk; G=$T/$1/game; mkdir -p "$D" "$G"; cp out/Launcher.exe out/WScriptShell.dll "$G"; [ -z "${2:-}" ] || cp -r out/bin "$G"; }
lnk() { printf '%s\n' "${@:2}" > "$D/$1"; }  # lnk NAME TARGET [WORKDIR ICON DESCRIPTION], as the stand-in saves it
start() { XDG_DESKTOP_DIR=$D mono "$G/Launcher.exe" & L=$!; }
loader() { pgrep -f "$G/bin/loader.exe" > /dev/null; }
await_loader() { for i in $(seq 150); do loader && return; sleep 0.1; done; }
servers() { pgrep -f "$1/$S.exe"; }  # pids of the servers run from folder $1

game stale; lnk 游龙旧.lnk ""; lnk 传奇旧.lnk ""; lnk a.lnk "$G/bin/loader.exe"; lnk b.lnk "$G/readme.txt"
lnk c.lnk /usr/bin/other; lnk d.lnk "$G/Launcher.exe"; lnk e.lnk ""; start; wait $L
ok clean-stale '! ls "$D"/{游龙旧,传奇旧,a,b}.lnk 2> /dev/null | grep -q . && [ -e "$D/c.lnk" ] && [ -e "$D/d.lnk" ] && [ -e "$D/e.lnk" ]'

game wrong; lnk 游龙传奇.lnk /wrong x y z; start; wait $L
ok shortcut-rewritten '[ "$(cat "$D/游龙传奇.lnk")" = "$(printf "%s\n" "$G/Launcher.exe" "$G" "$G/mir.ico,0" 游龙传奇)" ]'
game right; lnk 游龙传奇.lnk "$G/Launcher.exe" x y z; cp "$D/游龙传奇.lnk" "$T/kept"; start; wait $L
ok shortcut-kept 'cmp -s "$D/游龙传奇.lnk" "$T/kept"'

game server full; start; await_loader
ok server-started '[ $(servers "$G/bin/_lsrv" | wc -l) = 1 ]'; wait $L
game running full; "$G/bin/_lsrv/$S.exe" & P=$!; disown; sleep 1; start; await_loader
ok server-not-again '[ "$(servers "$G/bin/_lsrv")" = $P ]'; wait $L

game sweep full; lnk keep.lnk /usr/bin/other; start; await_loader
touch "$D/new.lnk"; rm "$D/游龙传奇.lnk"; sleep 2.5
ok sweep-during-run 'loader && [ ! -e "$D/new.lnk" ] && [ -e "$D/游龙传奇.lnk" ]'
while loader; do sleep 0.2; done; touch "$D/late.lnk"; wait $L
ok sweep-after-run '[ ! -e "$D/late.lnk" ] && [ -e "$D/keep.lnk" ]'

game exit full; mkdir "$T/other"; cp "$G/bin/_lsrv/$S.exe" "$T/other"
"$T/other/$S.exe" & O=$!; "$G/bin/_lsrv/$S.exe" & disown -a; sleep 1; start; wait $L
ok exit-ends-servers '[ -z "$(servers "$G/bin/_lsrv")" ] && servers "$T/other" | grep -qx $O'; kill $O

game fail full; rm -r "$G/bin/_lsrv"; echo garbage > "$G/bin/loader.exe"; chmod -x "$G/bin/loader.exe"; start
box() { for i in $(seq 100); do xwininfo -root -tree | grep -q '"启动失败"' && return; sleep 0.2; done; return 1; }
ok failure-box box; kill $L

echo "$pass passed, $fail failed"
[ $fail = 0 ]
