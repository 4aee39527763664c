#!/bin/bash
# The README's start command: the bridge with its stand-ins (stubs/setup.sh) and the sample label
# and receipt jobs in the stand-in website's queue. Its arguments go on to the program.
set -e
cd "$(dirname "$0")/.."
source stubs/setup.sh
cp stubs/label-job.json stubs/receipt-job.json "$STUB_QUEUE"/
dotnet build src -c Release -nologo -v q
echo "In the window, enter the website $STUB_URL and the token $STUB_TOKEN, then Save settings and Start bridge."
mono src/bin/Release/net48/QualaVo.exe "$@"
