#!/usr/bin/env bash
# The start command: ./run.sh [TEXT...] builds, then runs the launcher's stand-in on the plug-in
# with TEXT as the typed search, the web services' stand-in answering for both services.
source "$(dirname "$0")/common.sh"
install_mono
build
start_web_services
http_proxy=$PROXY mono stubs/Wox/bin/Debug/net48/Wox.exe src/bin/Debug/net48 "$@"
