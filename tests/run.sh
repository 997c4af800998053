#!/usr/bin/env bash
# Builds the program (out/) and the tests (out/tests/), runs the tests under Mono and prints "N passed, N failed".
set -u
cd "$(dirname "$0")/.."
dotnet build src -o out -nologo -v q || exit 1
dotnet build tests -o out/tests -nologo -v q || exit 1
# The tests build the program too (offline build, self-update): keep the packages where the build put them.
export NUGET_PACKAGES="${NUGET_PACKAGES:-$HOME/.nuget/packages}" DOTNET_NOLOGO=1
runner="$NUGET_PACKAGES/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe"
results="$(mktemp)"
own="$(mktemp -d)"
trap 'rm -rf "$results" "$own"' EXIT
mkdir -p "$own/tmp"
# The unit tests write to the registry: give them a registry of their own.
HOME="$own" TMPDIR="$own/tmp" MONO_REGISTRY_PATH="$own/machine" MONO_WINFORMS_XIM_STYLE=disabled xvfb-run -a -s "-nolisten tcp" mono "$runner" out/tests/Tests.dll -noshadow -parallel none -xml "$results"
rc=$?
passed=$(grep -o 'passed="[0-9]*"' "$results" | head -1 | tr -dc 0-9)
failed=$(grep -o 'failed="[0-9]*"' "$results" | head -1 | tr -dc 0-9)
echo "${passed:-0} passed, ${failed:-0} failed"
exit $rc
