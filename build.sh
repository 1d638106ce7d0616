#!/usr/bin/env bash
# Builds Launcher.exe and the stand-ins of stubs/, and lays out the game folder out/.
set -e
cd "$(dirname "$0")"
dotnet build src/Launcher.csproj -c Release -o out
mkdir -p out/bin/_lsrv src/obj
mcs -target:library -out:out/WScriptShell.dll stubs/WScriptShell.cs
mcs -out:out/bin/loader.exe stubs/loader.cs
mcs -out:src/obj/lsrv.exe stubs/lsrv.cs
mkbundle --simple --machine-config /etc/mono/4.5/machine.config --config /etc/mono/config \
  -o out/bin/_lsrv/登录器远程配置服务器.exe src/obj/lsrv.exe
