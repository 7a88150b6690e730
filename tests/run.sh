#!/usr/bin/env bash
# Runs each job of the updater from the start command, under the X display
# that `make test` starts, against the update server stand-in, answering the
# dialogs with xdotool. Ends with the line "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
root=$PWD
download=$root/stubs/update-server/app/update/main.exe
passed=0 failed=0 port=8700

# Prints the id of the first window whose name matches the glob $1, waiting
# up to 15 s for it.
window() {
  for _ in $(seq 75); do
    for w in $(xdotool search --onlyvisible --name . 2>/dev/null); do
      [[ $(xdotool getwindowname "$w" 2>/dev/null) == $1 ]] && echo "$w" && return 0
    done
    sleep 0.2
  done
  return 1
}
# xdotool stays for 2 s after the key, so that no process of the test
# ends while the updater, going on, reads the names in the process list (Mono
# throws for a process that has ended in between).
press_ok() { w=$(window "$1") && xdotool windowfocus --sync "$w" key Return sleep 2; }
click() { w=$(window "$1") && xdotool mousemove --window "$w" 12 12 click 1; }

# Makes a fresh install folder ($dir/install; update.dat holds [file0] ver=$1
# unless $1 is empty) and a served folder whose update.htm holds the lines $2
# unless $2 is empty, then starts the updater there in the background
# ($updater; output in $out).
start() {
  dir=$(mktemp -d)
  mkdir -p "$dir/install" "$dir/served/app/update"
  [ -n "$1" ] && printf '[file0]\r\nver=%s\r\n' "$1" > "$dir/install/update.dat"
  [ -n "$2" ] && printf '%b' "$2" > "$dir/served/app/update/update.htm"
  cp "$download" "$dir/served/app/update/main.exe"
  out=$dir/out port=$((port + 1))
  PORT=$port timeout 120 "$root/stubs/start.sh" "$dir/install" "$dir/served" > "$out" 2>&1 &
  updater=$!
}
# Whether the updater exits by itself with status 0 within the timeout.
exits() { wait "$updater"; }
# Runs the test $1, then ends the updater where it is still running.
run() {
  if "$1"; then passed=$((passed + 1)); echo "ok: $1"
  else failed=$((failed + 1)); echo "FAILED: $1"; cat "$out"; fi
  kill "$updater" 2> /dev/null
  wait "$updater" 2> /dev/null
}
htm='[file0]\r\nver=2.0\r\nurl=http://update-server.example/app/update/main.exe\r\n'

current_version_exits_quietly() {
  start 2.0 "$htm"
  exits && cmp -s "$dir/install/temp/tmp.html" "$dir/served/app/update/update.htm" &&
    [ "$(ls "$dir/install")" = "$(printf 'libkernel32.so\ntemp\nupdate.dat\nupdate.exe')" ] &&
    [ "$(cat "$dir/install/update.dat")" = "$(printf '[file0]\r\nver=2.0\r')" ]
}

declined_update_changes_nothing() {
  start 1.0 "$htm"
  click Cancel && exits && [ "$(cat "$dir/install/update.dat")" = "$(printf '[file0]\r\nver=1.0\r')" ] &&
    [ "$(ls "$dir/install/temp")" = tmp.html ] && [ ! -e "$dir/install/决策星.exe" ]
}

# Started from another working directory, it still updates its install folder.
update_replaces_and_starts_main_application() {
  WORKDIR=/ start "" "$htm"
  cp /bin/sleep "$dir/决策星" && { "$dir/决策星" 300; echo $? > "$dir/main-status"; } 2> /dev/null &
  echo old > "$dir/install/决策星.exe"
  local size=$(stat -c %s "$download") server
  # The server holds the download until the update window has loaded: Mono's
  # WebClient drops the progress of a download made before its handler is set.
  window 消息提示 > /dev/null && server=$(pgrep -f "server.py $port ") && kill -STOP "$server" &&
    press_ok 消息提示 && window 决策星自动更新 > /dev/null && kill -CONT "$server" &&
    window "已经下载$size 字节，全部共有${size}字节" > /dev/null && press_ok 信息提示 && exits &&
    [ "$(cat "$dir/main-status")" = 137 ] && cmp -s "$download" "$dir/install/决策星.exe" &&
    [ "$(ls "$dir/install/temp")" = tmp.html ] && grep -q "main application started" "$out" &&
    [ "$(cat "$dir/install/update.dat")" = "$(printf '[File0]\r\nver=2.0\r')" ] &&
    PORT=$((port + 50)) timeout 60 "$root/stubs/start.sh" "$dir/install" "$dir/served" > /dev/null 2>&1 &&
    [ "$(ls "$dir/install/temp")" = tmp.html ]
}

# The update shows its error in a 信息提示 box; the install folder keeps its
# main application and update.dat, and the update window stays open.
update_fails() {
  start 1.0 "$1"
  echo old > "$dir/install/决策星.exe"
  press_ok 消息提示 && press_ok 信息提示 && window 决策星自动更新 > /dev/null && sleep 1 &&
    [ "$(cat "$dir/install/决策星.exe")" = old ] &&
    grep -q "ver=1.0" "$dir/install/update.dat" && kill -0 "$updater"
}
update_without_url_fails() { update_fails '[file0]\r\nver=2.0\r\n'; }
update_of_missing_download_fails() {
  update_fails '[file0]\r\nver=2.0\r\nurl=http://update-server.example/app/update/missing.exe\r\n'
}

# A main application that still runs from its file (under another name, so the
# updater doesn't end it) can't be replaced: the error shows, the download
# stays for the next run and update.dat keeps the old ver.
update_over_running_main_application_fails() {
  start 1.0 "$htm"
  cp /bin/sleep "$dir/install/决策星.exe" && ln "$dir/install/决策星.exe" "$dir/running" &&
    ("$dir/running" 300 &) && press_ok 消息提示 && press_ok 信息提示 && press_ok 信息提示 &&
    window 决策星自动更新 > /dev/null && cmp -s /bin/sleep "$dir/install/决策星.exe" &&
    cmp -s "$download" "$dir/install/temp/决策星.exe" && grep -q "ver=1.0" "$dir/install/update.dat"
  local status=$?
  pkill -f "$dir/running"
  return $status
}

# When update.htm can't be had, the check shows the error and exits on OK.
failed_check_shows_error() {
  start 1.0 ""
  press_ok 信息提示 && exits && grep -q "ver=1.0" "$dir/install/update.dat"
}

# Whether the tray icon docks within 15 s: the panel of an empty tray is 2
# pixels wide and grows when the icon docks.
docked() {
  for _ in $(seq 75); do
    xwininfo -id "$(window panel)" | grep -q 'Width: 2$' || return 0
    sleep 0.2
  done
  return 1
}

tray_icon_click_opens_updater_window() {
  trayer --edge bottom --align right --widthtype request --height 24 > /dev/null 2>&1 &
  local tray=$!
  window panel > /dev/null && start 1.0 "$htm" && window 消息提示 > /dev/null && docked && click panel &&
    window 2.0 > /dev/null && window 1.0 > /dev/null &&
    xwininfo -id "$(window 决策星自动更新程序)" | grep -q IsViewable && click Cancel && exits
  local status=$?
  kill $tray
  wait $tray 2> /dev/null
  return $status
}

run current_version_exits_quietly
run declined_update_changes_nothing
run update_replaces_and_starts_main_application
run update_without_url_fails
run update_of_missing_download_fails
run update_over_running_main_application_fails
run failed_check_shows_error
run tray_icon_click_opens_updater_window
echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
