#!/bin/bash
# Builds RalreVik and the stand-ins, publishes RalreVik and Demo 1.0.0.1 on the stand-in update server
# (127.0.0.1:8765, as src/RalreVik.xml says) and starts RalreVik from its build folder. Arguments go to RalreVik;
# the server prints each request it answers and runs until Ctrl+C.
set -e
cd "$(dirname "$0")"
dotnet build RalreVik.csproj && dotnet build stubs/Demo/Demo.csproj && dotnet build stubs/Vendor/Vendor.csproj
out=bin/Debug/net48 www=bin/www stage=bin/stage vendor="dotnet stubs/Vendor/bin/Debug/net10.0/Vendor.dll"
rm -rf $www $stage && mkdir -p $stage/RalreVik $stage/Demo
cp $out/RalreVik.exe $out/Newtonsoft.Json.dll $stage/RalreVik/
cp stubs/Demo/bin/Debug/net48/Demo.exe $stage/Demo/ && echo "Demo 1.0.0.1: первая версия." > $stage/Demo/about.txt
$vendor publish $stage/RalreVik $www RalreVik RalreVik.exe 1.0.0.0
for channel in stable beta; do
  $vendor publish $stage/Demo $www/Demo/$channel Demo Demo.exe 1.0.0.1 .demo "Файл Demo" Demo.File Demo.exe
done
(cd $out && MONO_IOMAP=all http_proxy=http://127.0.0.1:8765 mono RalreVik.exe "$@" &)
exec $vendor serve $www 8765
