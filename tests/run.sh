#!/usr/bin/env bash
# Builds, starts the program, and tests the save job and its error path over HTTP against MariaDB.
cd "$(dirname "$0")/.." && dotnet build -v q -nologo || exit 1
./start.sh & server=$!
trap 'kill $server; wait' EXIT
jar=$(mktemp) passed=0 failed=0
post() { curl -s -b "$jar" -c "$jar" http://127.0.0.1:8080/src/expensedatajson.aspx "$@"; }
refused() { post "$@" | grep -c '"status":0, "mesg":"..*"'; }
rows() { mysql -N pos -e "SELECT ShopID, ExpenseDataID, ExpenseAmount, ExpenseMonth, ExpenseYear, InputBy, UpdateBy
  FROM expenseshopdata WHERE ShopID=901 ORDER BY ExpenseDataID" | tr '\t\n' ' ,'; }
check() { if [ "$2" = "$3" ]; then passed=$((passed+1)); else failed=$((failed+1)); echo "FAIL $1: got '$2', want '$3'"; fi; }
month='{"ExpenseMonth":4,"ExpenseYear":2026,"ExpenseDataList":['

for i in $(seq 60); do curl -sf -b "$jar" -c "$jar" '127.0.0.1:8080/stubs/signin.aspx?StaffID=42' && break; sleep 1; done
mysql pos -e "DELETE FROM expenseshopdata WHERE ShopID=901"
a=$(post --data-urlencode "expenseList=$month"'{"ShopId":901,"ExpenseDataId":1,"ExpenseAmount":"150.50"},{"ShopId":901,"ExpenseDataId":2,"ExpenseAmount":"20"}]}')
b=$(post --data-urlencode "expenseList=$month"'{"ShopId":901,"ExpenseDataId":1,"ExpenseAmount":"99.99"}]}')
check "save a month, then one item again" "$a $b $(rows)" \
  '{"status":1, "mesg":""} {"status":1, "mesg":""} 901 1 99.9900 4 2026 42 42,901 2 20.0000 4 2026 42 42,'

before=$(rows)
check "a failed insert" "$(refused --data-urlencode "expenseList=$month"'{"ShopId":901,"ExpenseDataId":1,"ExpenseAmount":"1000000000000000"}]}') $(rows)" "1 $before"
check "no expenseList" "$(refused -d x=1) $(rows)" "1 $before"

echo "$passed passed, $failed failed"
[ "$failed" = 0 ]
