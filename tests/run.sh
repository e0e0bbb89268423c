#!/usr/bin/env bash
# Builds DalreTra, then runs it under Mono on temporary folders beside stand-in processes (stubs/process.sh).
cd "$(dirname "$0")/.." || exit 1
dotnet build -nologo -v q || exit 1
T=$(mktemp -d); export TMPDIR=$T
pids=(); pass=0; fail=0
trap 'kill -9 "${pids[@]}" 2>/dev/null; rm -rf "$T"' EXIT

start() { $as sh -s "$@" < stubs/process.sh & pids+=($!); while [[ $(readlink /proc/$!/exe) != */$1 ]]; do sleep 0.1; done; }
# running, 0 when it quit by itself, 137 when it was killed
status() { local s; read -r _ _ s _ 2>/dev/null < /proc/$1/stat && [ "$s" != Z ] && echo running || { wait $1; echo $?; }; }
reg() { mkdir -p $D/reg/LocalMachine/$1; echo "<values><value name=\"$2\" type=\"string\">$3</value></values>" > $D/reg/LocalMachine/$1/values.xml; }
run() { out=$($as env XDG_DATA_HOME=$D/data MONO_REGISTRY_PATH=$D/reg "ProgramFiles(x86)=$D/pf" MONO_IOMAP=all mono bin/Debug/net48/DalreTra.exe "$@" 2>&1); }
check() { if eval "$2"; then pass=$((pass+1)); else fail=$((fail+1)); echo "FAIL: $1"; echo "$out"; fi; }

D=$T/a
start Ixledor $D/data/Ixledor/Ixledor.exit; ui=$!
start IxledorService $D/pf/Ixledor/IxledorService.exit; svc=$!
run
check "no argument: the UI quits through its exit file, which is removed" '[ $(status $ui) = 0 ] && [ ! -e $D/data/Ixledor/Ixledor.exit ]'
check "no registry value: IxledorService quits through ProgramFiles(x86)\Ixledor" '[ $(status $svc) = 0 ] && [ -z "$(ls -A $D/pf/Ixledor)" ]'
check "no service key: the error is printed and the run goes on" '[[ $out == *InvalidOperationException*"Exiting DualServer"* ]]'

D=$T/b
reg software/ixledor "" $D/inst
start Ixledor; ui=$!
start IxledorService $D/inst/IxledorService.exit; svc=$!
start Ixledord; dd=$!
start DualServer; ds=$!
run -noui
check "-noui: the UI is left alone" '[ $(status $ui) = running ]'
check "IxledorService quits through the install folder the registry names" '[ $(status $svc) = 0 ]'
check "Ixledord is waited on, then killed" '[ $(status $dd) = 137 ] && [[ $out == *"Waiting for Ixledord to exit"* ]]'
check "DualServer is killed without a wait" '[ $(status $ds) = 137 ] && [[ $out != *"Waiting for DualServer"* ]]'
check "no exit file is left" '[ -z "$(ls -A $D/inst)" ]'

D=$T/c
reg software/ixledor "" $D/inst
reg system/currentcontrolset/services/ixledor ImagePath 'C:\Program Files\Ixledor\IxledorService.exe'
mkdir -p $D/data $D/inst; touch $D/inst/IxledorService.exit
start Ixledor; ui=$!
start IxledorService; svc=$!
run
check "a UI without its exit-file folder is killed at once" '[ $(status $ui) = 137 ] && [[ $out == *"Could not create exit file"* && $out != *"Waiting for Ixledor to"* ]]'
check "the service step stops IxledorService, and its stale exit file is removed" '[ $(status $svc) = 137 ] && [[ $out != *"Asking IxledorService"* ]] && [ ! -e $D/inst/IxledorService.exit ]'

D=$T/d; chmod 1777 $T
as="setpriv --reuid=nobody --regid=nogroup --clear-groups" start IxledorService; other=$!
start IxledorService; svc=$!
as="setpriv --inh-caps=-kill --bounding-set=-kill" run -noui
check "an instance that cannot be killed does not spare the next one" '[ $(status $other) = running ] && [ $(status $svc) = 137 ]'

echo "$pass passed, $fail failed"
[ $fail = 0 ]
