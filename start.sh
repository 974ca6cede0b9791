#!/usr/bin/env bash
# Starts MariaDB, prepares the database, and serves this folder on http://127.0.0.1:8080 until stopped.
cd "$(dirname "$0")"
service mariadb start >/dev/null
mysql -e "CREATE DATABASE IF NOT EXISTS pos; CREATE USER IF NOT EXISTS 'pos'@'localhost' IDENTIFIED BY 'pos'; GRANT ALL ON pos.* TO 'pos'@'localhost';"
mysql pos < sql/expenseshopdata.sql
fastcgi-mono-server4 /applications=/:"$PWD" /socket=tcp:127.0.0.1:9000 & pids=$!
nginx -e /tmp/expense-nginx.log -c "$PWD/conf/nginx.conf" & pids="$pids $!"
trap 'kill $pids 2>/dev/null' EXIT
trap exit INT TERM
wait
