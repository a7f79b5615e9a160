#!/bin/sh
# Stand-in for ClinicOS-Server.cmd, the ClinicOS server's start script (the server, a host program, is not rebuilt):
# serves stubs/server, its health file and page, on 127.0.0.1, port CLINICOS_PORT (default 8000), logging to stdout.
exec python3 -m http.server -b 127.0.0.1 -d "$(dirname "$(readlink -f "$0")")/server" "${CLINICOS_PORT:-8000}" 2>&1
