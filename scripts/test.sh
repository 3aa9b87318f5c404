#!/usr/bin/env bash
# Builds the solution and runs the xunit tests under Mono; prints "N passed, N failed".
# The tests write the registry (Mono's machine store) into a folder of their own. They run in the
# runner's own AppDomain: Mono can hang unloading a test domain (a timer thread aborted by the unload
# raises an unhandled exception, and the runner's Environment.Exit then waits on the unload).
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/Zennotec.Tests.csproj -nologo -v quiet
export MONO_REGISTRY_PATH="$(mktemp -d)" MONO_IOMAP=all
# what the start gives the apps: the domain and the identity the directory stand-in uses
export USERDNSDOMAIN=example.test DIRECTORY_USER='EXAMPLE\svc-directory' DIRECTORY_PASSWORD='Svc-Passw0rd!'

result="$(mktemp)"
set +e
mono "$HOME/.nuget/packages/xunit.runner.console/2.9.3/tools/net472/xunit.console.exe" \
    tests/bin/Debug/net48/Zennotec.Tests.dll -noshadow -appdomains denied -xml "$result" "$@"
status=$?
set -e
total=$(grep -o '<assembly [^>]*' "$result" | sed -n 's/.* passed="\([0-9]*\)".* failed="\([0-9]*\)".*/\1 passed, \2 failed/p')
echo "${total:-0 passed, 0 failed}"
exit $status
