#!/bin/sh
# Launcher of the stand-in local payment server: runs MivoNoEIServer.exe beside it under Mono.
# The library finds the server by its process name, which Mono takes from the running binary, so
# the build puts a copy of the Mono runtime named like the server in runtime/.
dir="$(dirname "$0")"
exec "$dir/runtime/MivoNoEIServer" "$dir/MivoNoEIServer.exe" "$@"
