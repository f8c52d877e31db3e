#!/bin/bash
# Builds the example and the host's stand-in, then runs the example with the arguments given (a
# box name and a program, such as DefaultBox calc.exe) on a fresh copy of the sample configuration.
cd "$(dirname "$0")"
. stubs/sandboxie/prepare.sh example
mono example/bin/Debug/net48/Example.exe "$@"
