#!/bin/bash
# Builds what the SDK stand-in needs and git does not keep: the Target Manager library stand-in (Tools/Tm/lib/x64/net45/Nintendo.Tm.dll).
set -e
sdk="$(cd "$(dirname "$0")" && pwd)"
lib="$sdk/Tools/Tm/lib/x64/net45"
if [ -z "$(find "$lib/Nintendo.Tm.dll" -newer "$sdk/Tools/Tm/src/TargetManager.cs" 2>/dev/null)" ]; then
    dotnet build -nologo -v q -c Release "$sdk/Tools/Tm/src/Nintendo.Tm.csproj" -o "$lib" >&2
fi
