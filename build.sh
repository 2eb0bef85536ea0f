#!/usr/bin/env bash
# Installs what the service needs (Debian packages; NuGet packages come with the restore) and builds
# the service, the stand-ins in stubs/ and the tests. The site's build output goes into its bin/.
set -e
cd "$(dirname "$0")"
packages="mono-devel mono-fastcgi-server4 nginx-light libsqlite3-0 sqlite3"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y $packages
fi
dotnet build tests/WcfService1TestUploader.Tests.csproj
