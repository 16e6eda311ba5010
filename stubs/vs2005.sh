#!/usr/bin/env bash
# Stand-in for a Visual Studio 2005 installation: creates the two keys its setup leaves behind,
# HKLM\SOFTWARE\Microsoft\VisualStudio\8.0\DataProviders and ...\DataSources, in the stand-in
# registry (stubs/Registry.cs) under $REGISTRY_ROOT (default ~/.registry).
set -e
vs="${REGISTRY_ROOT:-$HOME/.registry}/HKEY_LOCAL_MACHINE/SOFTWARE/Microsoft/VisualStudio/8.0"
mkdir -p "$vs/DataProviders" "$vs/DataSources"
