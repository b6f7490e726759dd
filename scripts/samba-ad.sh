#!/usr/bin/env bash
# Installs (apt), provisions into .samba/ and starts Samba's AD DC on this machine, once; reuses a running one.
# A throwaway test domain: realm ELMERIO.TEST, administrator password below. Waits until LDAPS (636) answers.
set -euo pipefail
root="$(cd "$(dirname "$0")/.." && pwd)/.samba"
password="${AD_PASSWORD:-Elmerio-Test-1}"
ldaps_up() { LDAPTLS_REQCERT=never ldapsearch -H ldaps://localhost -x -D "Administrator@elmerio.test" -w "$password" -b "" -s base >/dev/null 2>&1; }
ldaps_up && exit 0
missing=""
for p in samba-ad-dc samba-ad-provision libgdiplus ldap-utils; do dpkg -s "$p" >/dev/null 2>&1 || missing="$missing $p"; done
if [ -n "$missing" ]; then
  apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq $missing >/dev/null
fi
if [ ! -f "$root/etc/smb.conf" ]; then
  rm -rf "$root"; mkdir -p "$root/pid"
  samba-tool domain provision --realm=ELMERIO.TEST --domain=ELMERIO --server-role=dc --dns-backend=NONE \
    --adminpass="$password" --targetdir="$root" --option="server services = ldap" \
    --option="pid directory = $root/pid" --option="interfaces = lo" --option="bind interfaces only = yes" >/dev/null
fi
nohup samba -s "$root/etc/smb.conf" -i >"$root/samba.log" 2>&1 &
echo $! >"$root/samba.pid"
for _ in $(seq 60); do ldaps_up && exit 0; sleep 1; done
echo "Samba AD DC did not answer on ldaps://localhost:636; see $root/samba.log" >&2; exit 1
