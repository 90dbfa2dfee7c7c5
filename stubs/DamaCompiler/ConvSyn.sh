#!/bin/sh
# Stand-in for the compiler's syntax converter (ConvSyn.exe): DriveCompiler only writes it beside the compiler; nothing here runs it.
exit 0
