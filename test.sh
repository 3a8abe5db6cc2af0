#!/usr/bin/env bash
# Builds every part and runs the tests under Mono, on a new machine too:
# installs Mono, mono-service and MariaDB when missing, starts MariaDB, creates the
# databases, the guest user and the tables (each part's schema.sql), builds the
# solution, runs xunit's console runner and prints "N passed, N failed".
set -u
cd "$(dirname "$0")"

if ! command -v mono >/dev/null || ! command -v mono-service >/dev/null || ! command -v mariadbd >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-complete mono-4.0-service mariadb-server || exit 1
fi

if ! mysql -uroot -e 'select 1' >/dev/null 2>&1; then
  service mariadb start || exit 1
fi
mysql -uroot -e "CREATE USER IF NOT EXISTS 'guest'@'localhost'; CREATE USER IF NOT EXISTS 'guest'@'127.0.0.1';" || exit 1
for schema in */schema.sql; do
  [ -f "$schema" ] || continue
  mysql -uroot < "$schema" || { echo "schema $schema failed"; exit 1; }
done

dotnet build mProjects.sln -nologo -v q || { echo "0 passed, 1 failed"; exit 1; }

runner=$(find "$(dotnet nuget locals global-packages -l | sed 's/^[^/]*//')" -path '*xunit.runner.console/2.9.3/tools/net472/xunit.console.exe' | head -1)
export MONO_IOMAP=all
rm -f tests/bin/results.xml
mono "$runner" tests/bin/Debug/Tests.dll -noshadow -xml tests/bin/results.xml "$@"
rc=$?
passed=$(grep -o '<assembly [^>]*' tests/bin/results.xml 2>/dev/null | grep -o ' passed="[0-9]*"' | grep -o '[0-9]*')
failed=$(grep -o '<assembly [^>]*' tests/bin/results.xml 2>/dev/null | grep -o ' failed="[0-9]*"' | grep -o '[0-9]*')
echo "${passed:-0} passed, ${failed:-1} failed"
[ "$rc" -eq 0 ] && [ "${failed:-1}" -eq 0 ]
