#!/usr/bin/env bash
# Stand-in for the Couchbase server: memcached on 127.0.0.1:8091, where CouchbaseKeyValueCache
# looks. Runs the command it is given while memcached serves, then stops it and exits with the
# command's code. Usage: stubs/couchbase-server.sh COMMAND [ARGUMENT...]
set -u
if ! command -v memcached >/dev/null; then
	apt-get update && apt-get install -y memcached || exit 1
fi
user=()
if [ "$(id -u)" = 0 ]; then
	user=(-u memcache)
fi
memcached "${user[@]}" -l 127.0.0.1 -p 8091 &
server=$!
for _ in $(seq 50); do
	(exec 3<>/dev/tcp/127.0.0.1/8091) 2>/dev/null && break
	sleep 0.1
done
"$@"
code=$?
kill "$server"
exit $code
