# Sourced by stubs/start.sh and tests/run.sh (not a stand-in itself): installs what the bridge needs
# when it is missing, starts the printer stand-in (stubs/printers.sh), a screen (Xvfb) when there is
# none, and the website stand-in (stubs/server.py), whose address, token and queue it exports as
# STUB_URL, STUB_TOKEN and STUB_QUEUE; its output goes on to the terminal. Both stop when the calling
# script exits.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
[ "$(id -u)" = 0 ] && as_root= || as_root=sudo
packages="mono-devel libgdiplus xvfb xauth cups printer-driver-cups-pdf ca-certificates-mono"
if ! dpkg -s $packages >/dev/null 2>&1; then
  $as_root apt-get update && DEBIAN_FRONTEND=noninteractive $as_root apt-get install -y --no-install-recommends $packages
fi
$as_root bash "$stubs/printers.sh"
stop=()
if [ -z "$DISPLAY" ]; then
  # A screen of its own on a free display: a socket left by an earlier Xvfb may have no server behind it.
  xvfb_display=$(mktemp)
  Xvfb -displayfd 3 -screen 0 1280x1024x24 3>"$xvfb_display" >/dev/null 2>&1 &
  stop+=($!)
  for i in $(seq 100); do [ -s "$xvfb_display" ] && break; sleep 0.1; done
  export DISPLAY=:$(cat "$xvfb_display")
fi
# One stand-in website at a time: an earlier one holds the port.
pkill -f "stubs/server.py" || true
export STUB_QUEUE=${STUB_QUEUE:-$(mktemp -d)} STUB_URL=https://localhost:8443
stub_log=$(mktemp)
python3 "$stubs/server.py" --queue "$STUB_QUEUE" | tee "$stub_log" &
trap 'pkill -f "$stubs/server.py"; kill ${stop[*]} 2>/dev/null' EXIT
for i in $(seq 100); do grep -q '^Certificate: ' "$stub_log" && break; sleep 0.1; done
export STUB_TOKEN=$(sed -n 's/^Token: //p' "$stub_log")
# Mono trusts the stand-in's self-signed certificate once it is in the user's store.
cert-sync --user "$(sed -n 's/^Certificate: //p' "$stub_log")" >/dev/null
