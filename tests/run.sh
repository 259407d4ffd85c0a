#!/usr/bin/env bash
# Builds the solution, then runs every test inside the isolated network namespace of tests/isolated.sh.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build WeltaVan.slnx
bash tests/isolated.sh dotnet test WeltaVan.slnx --no-build
