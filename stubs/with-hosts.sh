#!/usr/bin/env bash
# Starts the stand-ins that the tests and the example run against, runs the command given to it with
# them, then stops them: moto's S3 server (with the bucket of Globals.S3Bucket) on S3_PORT and the
# SQL Server stand-in in stubs/SqlServer on 14330, the port in the App.config files.
set -u
cd "$(dirname "$0")/.."
S3_PORT=${S3_PORT:-5055}
SQL_PORT=14330
logs=$(mktemp -d)
python3 -m moto.server -H 127.0.0.1 -p "$S3_PORT" > "$logs/moto.log" 2>&1 &
moto=$!
dotnet run --project stubs/SqlServer -- "$SQL_PORT" > "$logs/sqlserver.log" 2>&1 &
sqlserver=$!
trap 'kill $moto $sqlserver 2>/dev/null; pkill -f "SqlServer $SQL_PORT" 2>/dev/null; rm -rf "$logs"' EXIT

for i in $(seq 120); do
    curl -s -o /dev/null "http://127.0.0.1:$S3_PORT/" && break
    sleep 0.5
done
if ! curl -s -f -o /dev/null -X PUT "http://127.0.0.1:$S3_PORT/example-loadtest-bucket"; then
    echo "moto's S3 server did not come up on port $S3_PORT:" >&2; cat "$logs/moto.log" >&2; exit 1
fi
for i in $(seq 240); do
    (echo > "/dev/tcp/127.0.0.1/$SQL_PORT") 2>/dev/null && break
    sleep 0.5
done
if ! (echo > "/dev/tcp/127.0.0.1/$SQL_PORT") 2>/dev/null; then
    echo "The SQL Server stand-in did not come up on port $SQL_PORT:" >&2; cat "$logs/sqlserver.log" >&2; exit 1
fi

AWS_ENDPOINT_URL_S3="http://127.0.0.1:$S3_PORT" "$@"
