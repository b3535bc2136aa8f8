#!/usr/bin/env bash
# Builds the program and runs its tests.
set -e
cd "$(dirname "$0")"
dotnet build src
dotnet test tests/RenteRa.Tests
