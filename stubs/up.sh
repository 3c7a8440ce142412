# Sourced by start.sh and test.sh: starts each stand-in that is not running yet (Debian's
# PostgreSQL with the database EH_DB, the SQL Anywhere proxy, the PHP web stand-in, an Xvfb
# where there is no DISPLAY) and exports what the program needs to reach them.
stubs=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)
root=$(dirname "$stubs")
export EH_DB=${EH_DB:-ocdata} EH_AUTH_CODE=${EH_AUTH_CODE:-demo-auth-code}
export EH_WEB_PORT=${EH_WEB_PORT:-8642} EH_WEB_DATA=${EH_WEB_DATA:-$root/var/web}
export ODBCINI=$stubs/db/odbc.ini
listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }
await() { for _ in $(seq 50); do listening "$1" && return; sleep 0.2; done; echo "port $1 did not open" >&2; return 1; }
as_postgres() { (cd / && runuser -u postgres -- "$@"); }

if ! listening 5432; then
	cluster=$(pg_lsclusters -h | head -n 1)
	pg_ctlcluster ${cluster%% *} main start
	await 5432
fi
if [ -z "$(as_postgres psql -tAc "SELECT 1 FROM pg_database WHERE datname='$EH_DB'")" ]; then
	as_postgres psql -qc "DO \$\$ BEGIN CREATE ROLE enterprise LOGIN PASSWORD 'enterprise';
		EXCEPTION WHEN duplicate_object THEN NULL; END \$\$"
	as_postgres createdb -O enterprise "$EH_DB"
	mkdir -p "$root/var/import/S001" "$root/var/import/S002"
	PGPASSWORD=enterprise psql -qX -v ON_ERROR_STOP=1 -h 127.0.0.1 -U enterprise -d "$EH_DB" \
		-v port="$EH_WEB_PORT" -v auth="$EH_AUTH_CODE" -v imports="$root/var/import" \
		-f "$root/db/schema.sql" -f "$stubs/db/data.sql"
fi
listening 2638 || { setsid python3 "$stubs/db/proxy.py" >/dev/null 2>&1 & await 2638; }
mkdir -p "$EH_WEB_DATA"
listening "$EH_WEB_PORT" || { setsid php -d upload_max_filesize=1G -d post_max_size=1G -S "127.0.0.1:$EH_WEB_PORT" -t "$stubs/web" >/dev/null 2>&1 & await "$EH_WEB_PORT"; }
if [ -z "${DISPLAY:-}" ]; then
	export DISPLAY=:87
	xdotool getmouselocation >/dev/null 2>&1 || { setsid Xvfb :87 -screen 0 1280x1600x24 >/dev/null 2>&1 & sleep 1; }
fi
