#!/bin/sh
# The sample app's uninstaller: removes its folder and its per-user Uninstall key.
rm -rf "$(dirname "$0")" "$MONO_REGISTRY_PATH/Users/s-1-5-20/software/microsoft/windows/currentversion/uninstall/contosonotes"
echo "Contoso Notes removed ($*)"
