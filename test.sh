#!/usr/bin/env bash
# The test command: builds every project and runs the tests under Mono against the web services' stand-in.
source "$(dirname "$0")/common.sh"
install_mono
build
start_web_services
http_proxy=$PROXY dotnet test tests/Wox.Plugin.Weather.Tests.csproj --no-build
