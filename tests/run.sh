#!/bin/bash
# The one test command: installs what the tests need when it is missing, then builds the
# solution and runs every test.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet test RalviTec.slnx
