#!/usr/bin/env bash
# Stand-in for Active Directory: starts OpenLDAP's slapd on 127.0.0.1:PORT with the entries of
# LDIF (its first dn is the base DN) and the bind DN cn=admin,<base DN> with the password secret.
# slapd runs in the foreground until it or this script is stopped; then the script removes its
# working folder.
# Usage: start-slapd.sh PORT LDIF
set -euo pipefail
port=$1 ldif=$2
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
trap 'rm -rf "$dir"' EXIT
trap 'kill $slapd 2> /dev/null; wait $slapd; exit 143' TERM INT
suffix=$(sed -n 's/^dn: *//p' "$ldif" | head -1)
mkdir -p "$dir/db"
sed -e "s|@DIR@|$dir|g" -e "s|@SUFFIX@|$suffix|g" -e "s|@SCHEMA@|$here/ad.schema|g" "$here/slapd.conf" > "$dir/slapd.conf"
slapadd -q -f "$dir/slapd.conf" -l "$ldif"
slapd -d 0 -h "ldap://127.0.0.1:$port/" -f "$dir/slapd.conf" &
slapd=$!
wait $slapd
