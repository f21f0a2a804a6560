#!/usr/bin/env bash
# Builds every project and runs every test.
set -euo pipefail
cd "$(dirname "$0")"
dotnet build 001_ElteTo/Example
dotnet test 001_ElteTo/tests/ElteTo.Tests
