#!/bin/sh
# Builds every part (and the stand-ins under stubs/) and runs the tests. README's test command.
set -e
cd "$(dirname "$0")"
[ -f stubs/Makefile ] && make -s -C stubs
dotnet test SroRemote.slnx "$@"
