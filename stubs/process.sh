#!/bin/sh
# Stand-in for the product's other programs (the Ixledor UI, IxledorService, Ixledord, DualServer):
# a process named NAME that runs until EXITFILE appears or, with no EXITFILE, until it is killed.
# Usage: stubs/process.sh NAME [EXITFILE]
dir=$(mktemp -d)
cp /bin/sh "$dir/$1"
[ -z "$2" ] || mkdir -p "$(dirname "$2")"
exec "$dir/$1" -c 'while [ ! -e "$0" ]; do sleep 0.2; done' "$2"
