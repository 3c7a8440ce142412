#!/usr/bin/env bash
# Starts Enterprise Helper with the given arguments, under Mono (MONO_IOMAP=all for its
# backslash paths), with the stand-ins of stubs/.
set -e
here=$(cd "$(dirname "$0")" && pwd)
. "$here/stubs/up.sh"
MONO_IOMAP=all exec mono "$here/src/bin/Debug/net48/EnterpriseHelper.exe" "$@"
