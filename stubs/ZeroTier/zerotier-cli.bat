#!/bin/sh
# Stands in for zerotier-cli.bat of ZeroTier One (install folder): the node binary in the data
# folder, run with -q, is the command-line client; it asks the running node service.
exec /usr/share/ZeroTier/One/zerotier-one_x64.exe -q "$@"
