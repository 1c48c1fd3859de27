#!/usr/bin/env bash
# Test stand-in: a throw-away Samba AD DC for corp.test, seeded for PelviVan's tests.
# Run as root on Debian 12. Re-running wipes everything and starts fresh.
# LDAP: ldap://127.0.0.1:389, simple bind allowed (no TLS / strong auth).
#   Admin: CN=Administrator,CN=Users,DC=corp,DC=test / Pelvi-Van-2026!
#   Users alice, bob, carol, dave: User-Pass-2026!
set -euo pipefail

DIR=/tmp/pelvivan-ad
CONF=$DIR/etc/smb.conf
ADMINPASS='Pelvi-Van-2026!'
USERPASS='User-Pass-2026!'

# Serialise concurrent runs (lock file lives outside $DIR, which gets wiped).
exec 9>/tmp/pelvivan-ad.lock
flock 9

# 1. Packages (only if missing).
if ! command -v samba-tool >/dev/null; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y \
    samba samba-dsdb-modules samba-ad-provision samba-vfs-modules
fi

# 2. Keep the distro's samba services off port 389/445.
for svc in samba-ad-dc smbd nmbd winbind; do
  service "$svc" stop >/dev/null 2>&1 || true
  update-rc.d "$svc" disable >/dev/null 2>&1 || true
done

# Stop a samba started earlier by this script (pid file in $DIR).
if [ -f "$DIR/samba.pid" ]; then
  pid=$(cat "$DIR/samba.pid")
  if kill -0 "$pid" 2>/dev/null; then
    kill "$pid" 2>/dev/null || true
    for _ in $(seq 50); do kill -0 "$pid" 2>/dev/null || break; sleep 0.2; done
    kill -9 "$pid" 2>/dev/null || true
  fi
fi
rm -rf "$DIR" && mkdir -p "$DIR"

# 3. Provision a DC that serves LDAP only, on loopback only.
samba-tool domain provision --realm=CORP.TEST --domain=CORP \
  --server-role=dc --dns-backend=NONE --adminpass="$ADMINPASS" \
  --targetdir="$DIR" \
  --option="server services = ldap" \
  --option="interfaces = 127.0.0.1" \
  --option="bind interfaces only = yes" \
  --option="pid directory = $DIR/run" \
  --option="log file = $DIR/log.%m" >"$DIR/provision.log" 2>&1 \
  || { cat "$DIR/provision.log" >&2; exit 1; }
# provision drops this one from smb.conf, so add it (allows plain simple binds).
sed -i '/^\[global\]/a\\tldap server require strong auth = no' "$CONF"

# 4. Seed directly into the local sam.ldb (before samba starts).
st() { samba-tool "$@" --configfile="$CONF" >/dev/null; }
st ou create OU=Nurses
st user create alice "$USERPASS" --given-name=Alice --surname=Adams --mail-address=alice.adams@corp.test
st user create bob   "$USERPASS" --given-name=Bob   --surname=Brown --mail-address=bob.brown@corp.test
st user create carol "$USERPASS" --given-name=Carol --surname=Clark
st user create dave  "$USERPASS" --given-name=Dave  --surname=Davis --mail-address=dave.davis@corp.test --userou=OU=Nurses
st group add Staff
st group add Cardiology
st group addmembers Staff alice,bob,carol
st group addmembers Cardiology alice

# 5. Start samba in the background and wait (max 60 s) for a simple bind.
nohup samba -i -s "$CONF" >"$DIR/samba.log" 2>&1 9>&- &
echo $! >"$DIR/samba.pid"
for _ in $(seq 120); do
  if ldbsearch -H ldap://127.0.0.1 \
       --simple-bind-dn='CN=Administrator,CN=Users,DC=corp,DC=test' \
       --password="$ADMINPASS" -b DC=corp,DC=test -s base dn >/dev/null 2>&1; then
    echo "Samba AD DC ready on ldap://127.0.0.1:389 (pid $(cat "$DIR/samba.pid"))"
    exit 0
  fi
  kill -0 "$(cat "$DIR/samba.pid")" 2>/dev/null || break
  sleep 0.5
done
echo "samba did not come up; see $DIR/samba.log" >&2
tail -20 "$DIR/samba.log" >&2
exit 1
