#!/usr/bin/env bash
# Prepares a Debian machine (as root) for SOLMERA: installs Mono, Xvfb and MariaDB, starts MariaDB
# with WAMP's default login (root, empty password) let in over TCP and the schema loaded, and builds
# both programs into bin/ beside the shipped config.ini.
set -euo pipefail
cd "$(dirname "$0")"

apt-get update
DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete xvfb xauth mariadb-server

service mariadb start
mysql -uroot -e "ALTER USER root@localhost IDENTIFIED VIA unix_socket OR mysql_native_password USING PASSWORD('')"
mysql -uroot < 002_SOLMERACDRService/schema.sql

DOTNET_CLI_TELEMETRY_OPTOUT=1 DOTNET_NOLOGO=1 dotnet build SOLMERA.sln -c Release
