# Sourced with a project folder by test.sh and example.sh: builds that project, and the host's
# stand-in beside its assemblies, then prepares a fresh copy of the sample configuration in a
# temporary folder and exports what the stand-in, the tests and the example read.
set -e
stand_in=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
out=$1/bin/Debug/net48
dotnet build -nologo -v q "$1"
gcc -shared -fPIC -Wall -o "$out/libSbieDll.so" "$stand_in/SbieDll.c"

folder=$(mktemp -d)
export SBIE_INI=$folder/Sandboxie.ini SBIE_ROOT=$folder/root SBIE_START=$stand_in/Start MONO_IOMAP=all
sed 's/$/\r/' "$stand_in/Sandboxie.ini" | iconv -f UTF-8 -t UTF-16LE >"$SBIE_INI"
mkdir -p "$SBIE_ROOT/$(id -un)/DefaultBox" "$folder/bin"
echo "a file in the box" >"$SBIE_ROOT/$(id -un)/DefaultBox/file.txt"

# The programs started inside a box: they stay running about a minute, then end.
for program in calc.exe iexplore.exe; do
    printf '#!/bin/sh\nsleep 60\n' >"$folder/bin/$program"
    chmod +x "$folder/bin/$program"
done
export PATH=$folder/bin:$PATH
