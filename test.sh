#!/usr/bin/env bash
# Builds every project and runs every test: 001_ElteTo on .NET, 002_MelneRia's engine-side rules under Mono.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 001_ElteTo/Example
dotnet test 001_ElteTo/tests/ElteTo.Tests

melneria=002_MelneRia/tests/MelneRia.Tests
dotnet build "$melneria"
runner="$(dotnet msbuild "$melneria" -getProperty:PkgXunit_runner_console)/tools/net48/xunit.console.exe"
# Mono keeps its registry under $HOME (HKLM under MONO_REGISTRY_PATH): give the tests a fresh one
registry="$(mktemp -d)"
trap 'rm -rf "$registry"' EXIT
HOME="$registry" MONO_REGISTRY_PATH="$registry" mono "$runner" "$melneria/bin/Debug/net48/MelneRia.Tests.dll"
