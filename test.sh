#!/bin/bash
# Builds the library, its tests and the host's stand-in, then runs every test with nunit-console
# on a fresh copy of the sample configuration; the results go to TestResult.xml.
cd "$(dirname "$0")"
. stubs/sandboxie/prepare.sh SBAPI_Test
nunit-console -nologo -noshadow SBAPI_Test/bin/Debug/net48/SBAPI_Test.dll
