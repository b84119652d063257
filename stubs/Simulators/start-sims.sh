#!/bin/bash
# Starts the device stand-ins for VirgoRT on this machine: one socat pty pair per serial port named in
# the RT's System.sccfg (/tmp/virgo-pty/<PM>-<Device> for the RT, sim-<PM>-<Device> for the simulator)
# and the simulator process, which takes the EFEM and Comet RF addresses from the same file
# (EFEM.IPAddress, PMx.BiasRf.IPAddress) and serves the EPD on net.tcp 8731/8732 and a control port 10119.
#   start-sims.sh [start] [key=value ...]   build if needed, start, wait until ready (options go to Simulators.exe)
#   start-sims.sh stop                      stop what start started
#   start-sims.sh status                    show what runs
#   start-sims.sh ctl <command...>          one control command, e.g. "ctl place 1", "ctl remove 2",
#                                           "ctl map 1 1111100000...", "ctl fault PMA-Rf 3", "ctl fault EFEM NAK BUSY LOAD",
#                                           "ctl status EFEM", "ctl devices"
set -u
here=$(cd "$(dirname "$0")" && pwd)
PTY_DIR=${VIRGO_PTY_DIR:-/tmp/virgo-pty}
RUN_DIR=${VIRGO_SIM_DIR:-/tmp/virgo-sims}
CTL_PORT=${VIRGO_SIM_CTL:-10119}
SCCFG=${VIRGO_SCCFG:-$here/../../src/Config/System.sccfg}
DEVICES=${VIRGO_SIM_DEVICES:-$(grep -o 'default="/tmp/virgo-pty/[^"]*"' "$SCCFG" 2>/dev/null | sed 's|.*/||; s|"||' | sort -u | tr '\n' ' ')}

# Kills a process this script started (pid file), only if it still is that program.
stop_pid() {
    local file=$1 what=$2 pid
    [ -f "$file" ] || return 0
    pid=$(cat "$file")
    if [ -n "$pid" ] && [ -r "/proc/$pid/cmdline" ] && tr '\0' ' ' < "/proc/$pid/cmdline" | grep -q "$what"; then
        kill "$pid" 2>/dev/null
        for _ in 1 2 3 4 5 6 7 8 9 10; do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
        kill -9 "$pid" 2>/dev/null
    fi
    rm -f "$file"
}

do_stop() {
    stop_pid "$RUN_DIR/sims.pid" Simulators.exe
    for f in "$RUN_DIR"/socat-*.pid; do [ -e "$f" ] && stop_pid "$f" socat; done
    for d in $DEVICES; do rm -f "$PTY_DIR/$d" "$PTY_DIR/sim-$d"; done
    return 0
}

find_exe() {
    if [ -n "${SIM_EXE:-}" ]; then echo "$SIM_EXE"; return; fi
    ls -t "$here"/bin/*/net48/Simulators.exe 2>/dev/null | head -1
}

do_start() {
    command -v socat >/dev/null || { echo "start-sims: socat is not installed" >&2; exit 1; }
    command -v mono >/dev/null || { echo "start-sims: mono is not installed" >&2; exit 1; }
    do_stop
    mkdir -p "$PTY_DIR" "$RUN_DIR"
    local exe
    exe=$(find_exe)
    # Built here when missing or older than its sources (SIM_EXE is used as given).
    if [ -z "${SIM_EXE:-}" ] && { [ -z "$exe" ] || [ -n "$(find "$here" -maxdepth 1 \( -name '*.cs' -o -name '*.csproj' \) -newer "$exe")" ]; }; then
        echo "start-sims: building Simulators"
        dotnet build "$here/Simulators.csproj" -nologo -v:q > "$RUN_DIR/build.log" 2>&1 || { tail -20 "$RUN_DIR/build.log" >&2; exit 1; }
        exe=$(find_exe)
    fi
    [ -f "$exe" ] || { echo "start-sims: Simulators.exe not found" >&2; exit 1; }

    for d in $DEVICES; do
        setsid socat -d -d "pty,raw,echo=0,link=$PTY_DIR/$d" "pty,raw,echo=0,link=$PTY_DIR/sim-$d" \
            < /dev/null > "$RUN_DIR/socat-$d.log" 2>&1 &
        echo $! > "$RUN_DIR/socat-$d.pid"
    done
    for _ in $(seq 1 50); do
        local missing=0
        for d in $DEVICES; do [ -e "$PTY_DIR/sim-$d" ] && [ -e "$PTY_DIR/$d" ] || missing=1; done
        [ $missing = 0 ] && break
        sleep 0.1
    done

    setsid mono "$exe" "ptyDir=$PTY_DIR" "ctl=$CTL_PORT" "sccfg=$SCCFG" "$@" < /dev/null > "$RUN_DIR/sims.log" 2>&1 &
    echo $! > "$RUN_DIR/sims.pid"
    for _ in $(seq 1 300); do
        if grep -q "READY" "$RUN_DIR/sims.log" 2>/dev/null; then
            echo "start-sims: ready ($(grep -m1 READY "$RUN_DIR/sims.log" | sed 's/.*READY //')); log $RUN_DIR/sims.log"
            return 0
        fi
        kill -0 "$(cat "$RUN_DIR/sims.pid")" 2>/dev/null || break
        sleep 0.2
    done
    echo "start-sims: simulators did not start; log:" >&2
    tail -30 "$RUN_DIR/sims.log" >&2
    do_stop
    exit 1
}

do_ctl() {
    exec 3<>"/dev/tcp/127.0.0.1/$CTL_PORT" || { echo "start-sims: simulators not running" >&2; exit 1; }
    echo "$*" >&3
    local reply
    read -r -t 5 reply <&3
    exec 3>&-
    echo "$reply"
    case "$reply" in OK*) return 0 ;; *) return 1 ;; esac
}

cmd=${1:-start}
case "$cmd" in
    start) shift $(( $# > 0 ? 1 : 0 )); do_start "$@" ;;
    stop) do_stop; echo "start-sims: stopped" ;;
    status)
        for f in "$RUN_DIR"/*.pid; do [ -e "$f" ] && { p=$(cat "$f"); kill -0 "$p" 2>/dev/null && echo "$(basename "$f" .pid) $p running" || echo "$(basename "$f" .pid) $p dead"; }; done ;;
    ctl) shift; do_ctl "$@" ;;
    *=*) do_start "$@" ;;
    *) echo "usage: $0 [start [key=value ...]|stop|status|ctl <command>]" >&2; exit 2 ;;
esac
