#!/bin/bash
# Builds and runs the tests from a clean checkout: installs with apt-get what is missing, points
# the QuaveRo names at this machine in /etc/hosts, starts the stand-ins (stubs/start.sh), then
# runs the xunit tests under Mono, in Xvfb for the dialogs.
set -e
cd "$(dirname "$0")/.."
need=""
command -v mono > /dev/null || need="$need mono-complete"
command -v xvfb-run > /dev/null || need="$need xvfb"
command -v dovecot > /dev/null || need="$need dovecot-pop3d"
/usr/bin/python3 -c "import aiosmtpd" 2> /dev/null || need="$need python3-aiosmtpd"
if [ -n "$need" ]; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $need
fi
grep -q "central.quavero.example" /etc/hosts || echo "127.0.0.1 central.quavero.example quavero.dns.example" >> /etc/hosts
bash stubs/start.sh
MONO_IOMAP=all xvfb-run -a dotnet test tests
