#!/bin/sh
# Stand-in for the keys that every Windows holds in HKEY_CLASSES_ROOT: "*" and "Directory".
# Mono's registry starts empty. It keeps HKEY_CLASSES_ROOT as the folder ClassesRoot under
# $MONO_REGISTRY_PATH (default /etc/mono/registry), one folder a key, names in lower case.
root="${MONO_REGISTRY_PATH:-/etc/mono/registry}/ClassesRoot"
mkdir -p "$root/*" "$root/directory"
