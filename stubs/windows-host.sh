#!/usr/bin/env bash
# Stand-in for what a Windows machine holds in its registry, in the files in which Mono keeps the
# registry: HKCU under $HOME/.mono/registry/CurrentUser, HKLM, HKCR and HKEY_USERS under
# $MONO_REGISTRY_PATH (else /etc/mono/registry). It makes the keys that TorsaLix opens without
# creating them, records 7-Zip as installed in stubs/7-Zip, then runs its arguments with
# MONO_IOMAP=all, so that paths with backslashes work.
# Usage: stubs/windows-host.sh mono src/bin/Debug/net48/TorsaLix.exe [function ...]
set -e
machine="${MONO_REGISTRY_PATH:-/etc/mono/registry}"
user="$HOME/.mono/registry/CurrentUser"
version="$machine/LocalMachine/software/microsoft/windows/currentversion"

mkdir -p "$version/app paths" "$machine/LocalMachine/software/classes" \
	"$machine/ClassesRoot/clsid" "$machine/ClassesRoot/wow6432node/clsid" \
	"$user/software" "$machine/Users"

programs="$HOME/Program Files"
programs="${programs//&/&amp;}"
programs="${programs//</&lt;}"
cat > "$version/values.xml" <<VALUES
<values>
<value name="ProgramFilesDir" type="string">$programs</value>
<value name="ProgramFilesDir (x86)" type="string">$programs</value>
</values>
VALUES

# 7-Zip, installed in stubs/7-Zip.
mkdir -p "$user/software/7-zip"
sevenzip="$(cd "$(dirname "$0")" && pwd)/7-Zip"
cat > "$user/software/7-zip/values.xml" <<VALUES
<values>
<value name="Path" type="string">${sevenzip//&/&amp;}</value>
</values>
VALUES

# HKEY_USERS holds the logged-on user's hive, the very same store as HKCU.
ln -sfn "$user" "$machine/Users/s-1-5-21-$(id -u)"

export MONO_IOMAP=all
exec "$@"
