#!/usr/bin/env bash
# On a clean checkout: installs what is missing, builds, starts the stand-ins and runs the tests.
set -e
here=$(cd "$(dirname "$0")" && pwd)
packages="mono-complete unixodbc odbc-postgresql postgresql php-cli xvfb xdotool"
if ! dpkg -s $packages >/dev/null 2>&1; then
	apt-get update -qq
	DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $packages >/dev/null
fi
dotnet build "$here/src/EnterpriseHelper.csproj"
EH_DB=ehtest . "$here/stubs/up.sh"
dotnet test "$here/tests/EnterpriseHelper.Tests.csproj"
