#!/usr/bin/env bash
# Stand-in for Active Directory: starts OpenLDAP's slapd on 127.0.0.1:PORT with the entries of
# LDIF (its first dn is the base DN) and the bind DN cn=admin,<base DN> with PASSWORD.
# slapd runs in the foreground in place of this script, so it stops with its caller.
# Usage: start-slapd.sh PORT LDIF [PASSWORD]
set -euo pipefail
port=$1 ldif=$2 password=${3:-secret}
here=$(cd "$(dirname "$0")" && pwd)
dir=$(mktemp -d)
suffix=$(sed -n 's/^dn: *//p' "$ldif" | head -1)
mkdir -p "$dir/db"
sed -e "s|@DIR@|$dir|g" -e "s|@SUFFIX@|$suffix|g" -e "s|@PASSWORD@|$password|g" -e "s|@SCHEMA@|$here/ad.schema|g" \
  "$here/slapd.conf" > "$dir/slapd.conf"
slapadd -q -f "$dir/slapd.conf" -l "$ldif"
exec slapd -d 0 -h "ldap://127.0.0.1:$port/" -f "$dir/slapd.conf"
