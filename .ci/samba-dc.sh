#!/usr/bin/env bash
# .ci/samba-dc.sh — start (or stop) a REAL Samba Active Directory domain
# controller for the Hybrid AD Manager tests and for trying the console by
# hand.  Loopback only: it binds to `lo` (127.0.0.1) and nothing else, and
# contacts nothing but loopback (apt-get aside, on first install).
#
#   bash .ci/samba-dc.sh [start]   install (if missing), provision (first time),
#                                  start, seed demo data; idempotent
#   bash .ci/samba-dc.sh stop      stop the DC (state is kept)
#   bash .ci/samba-dc.sh status    exit 0 when the DC answers LDAP
#   bash .ci/samba-dc.sh reset     start, then put the seeded users/groups back
#                                  (passwords, enabled state, lockout, members)
#
# Domain:      CONTOSO.TEST (NetBIOS CONTOSO), DC dc01.contoso.test
# Base DN:     DC=contoso,DC=test
# LDAP:        ldap://127.0.0.1:389  (StartTLS; simple binds need TLS)
# LDAPS:       ldaps://127.0.0.1:636 (Samba's self-signed certificate,
#              CA at $SAMBA_DIR/private/tls/ca.pem)
# Admin:       Administrator@contoso.test / Adm1n!Passw0rd
#              (CN=Administrator,CN=Users,DC=contoso,DC=test)
# Service acct svc-hybridad@contoso.test / Us3r!Passw0rd (never expires)
#              (CN=HybridAd Service,OU=Service Accounts,DC=contoso,DC=test)
# Users:       alice.morgan, ben.okafor, chloe.patel, dan.reid (disabled),
#              all with password Us3r!Passw0rd, UPN/mail <sam>@contoso.test
#
# State dir: ${SAMBA_DIR:-/var/lib/hybridad-samba}  (delete it, after `stop`,
# to reprovision from scratch).  Must run as root.
set -euo pipefail

ACTION="${1:-start}"
SAMBA_DIR="${SAMBA_DIR:-/var/lib/hybridad-samba}"
START_TIMEOUT="${SAMBA_START_TIMEOUT:-120}"

REALM=CONTOSO.TEST
DOMAIN=CONTOSO
DNS_DOMAIN=contoso.test
HOST_NAME=dc01
BASE_DN="DC=contoso,DC=test"
ADMIN_UPN="Administrator@${DNS_DOMAIN}"
ADMIN_PASS='Adm1n!Passw0rd'
USER_PASS='Us3r!Passw0rd'
SVC_SAM=svc-hybridad

CONF="$SAMBA_DIR/etc/smb.conf"
PIDFILE="$SAMBA_DIR/run/samba.pid"
LOGFILE="$SAMBA_DIR/log/samba.log"
SEED_MARKER="$SAMBA_DIR/.hybridad-seeded-v1"

export DEBIAN_FRONTEND=noninteractive
export LDAPTLS_REQCERT=never

log()  { printf '[samba-dc] %s\n' "$*" >&2; }
die()  {
  printf '[samba-dc] ERROR: %s\n' "$*" >&2
  if [[ -f "$LOGFILE" ]]; then
    printf '[samba-dc] --- last 40 lines of %s ---\n' "$LOGFILE" >&2
    tail -n 40 "$LOGFILE" >&2 || true
  fi
  exit 1
}

[[ $(id -u) -eq 0 ]] || die "must run as root"

# ---------------------------------------------------------------- helpers ---

samba_pid() {
  # Prints the PID of our running samba master process, or fails.
  local pid
  [[ -s "$PIDFILE" ]] || return 1
  pid=$(tr -dc '0-9' <"$PIDFILE")
  [[ -n "$pid" ]] && kill -0 "$pid" 2>/dev/null || return 1
  tr '\0' ' ' <"/proc/$pid/cmdline" 2>/dev/null | grep -q 'samba' || return 1
  echo "$pid"
}

ldap_rootdse_ok() {
  timeout 10 ldapsearch -x -H ldap://127.0.0.1 -b '' -s base \
    defaultNamingContext >/dev/null 2>&1
}

ldaps_admin_ok() {
  timeout 10 ldapsearch -H ldaps://127.0.0.1 -x -D "$ADMIN_UPN" -w "$ADMIN_PASS" \
    -b "$BASE_DN" -s base dn >/dev/null 2>&1
}

# ldapsearch/ldapmodify over LDAPS as Administrator.
lsearch() { ldapsearch -LLL -o ldif-wrap=no -H ldaps://127.0.0.1 -x -D "$ADMIN_UPN" -w "$ADMIN_PASS" "$@"; }
lmodify() { ldapmodify -H ldaps://127.0.0.1 -x -D "$ADMIN_UPN" -w "$ADMIN_PASS"; }

stool() { samba-tool "$@" -s "$CONF"; }

dn_exists() {
  lsearch -b "$1" -s base dn >/dev/null 2>&1
}

# ---------------------------------------------------------------- install ---

install_packages() {
  local p missing=0
  for p in samba samba-ad-dc samba-ad-provision ldap-utils; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q 'ok installed' || missing=1
  done
  command -v samba-tool >/dev/null 2>&1 || missing=1
  [[ $missing -eq 0 ]] && return 0

  log "installing Samba AD DC packages (apt-get)"
  # Keep the distro's samba/smbd/nmbd/winbind/samba-ad-dc services from being
  # started by the maintainer scripts: policy-rc.d 101 = "action forbidden".
  local made_policy=0
  if [[ ! -e /usr/sbin/policy-rc.d ]]; then
    printf '#!/bin/sh\nexit 101\n' >/usr/sbin/policy-rc.d
    chmod 755 /usr/sbin/policy-rc.d
    made_policy=1
  fi
  local rc=0
  {
    apt-get update -qq &&
    apt-get install -y -qq --no-install-recommends \
      -o Dpkg::Options::=--force-confdef -o Dpkg::Options::=--force-confold \
      samba samba-ad-dc samba-ad-provision ldap-utils ca-certificates \
      </dev/null
  } >"/tmp/samba-dc-apt.$$.log" 2>&1 || rc=$?
  [[ $made_policy -eq 1 ]] && rm -f /usr/sbin/policy-rc.d
  if [[ $rc -ne 0 ]]; then
    tail -n 30 "/tmp/samba-dc-apt.$$.log" >&2
    die "apt-get install failed (log: /tmp/samba-dc-apt.$$.log)"
  fi
  rm -f "/tmp/samba-dc-apt.$$.log"
}

stop_distro_services() {
  # The Debian packages ship smbd/nmbd/winbind/samba-ad-dc services; none of
  # them may run (they would grab ports or use /etc/samba/smb.conf).
  if [[ -d /run/systemd/system ]] && command -v systemctl >/dev/null 2>&1; then
    local u
    for u in samba-ad-dc smbd nmbd winbind samba; do
      systemctl disable --now "$u" >/dev/null 2>&1 || true
      systemctl mask "$u" >/dev/null 2>&1 || true
    done
  fi
  # Without systemd: stop whatever the init scripts may have started, by the
  # PIDs in the distro's pid files only.
  local f pid
  for f in /run/samba/smbd.pid /run/samba/nmbd.pid /run/samba/winbindd.pid /run/samba/samba.pid; do
    [[ -s "$f" ]] || continue
    pid=$(tr -dc '0-9' <"$f")
    if [[ -n "$pid" ]] && kill -0 "$pid" 2>/dev/null; then
      log "stopping distro daemon from $f (pid $pid)"
      kill "$pid" 2>/dev/null || true
    fi
  done
}

# ------------------------------------------------------------ machine fixes ---

fix_hosts() {
  # dc01 / dc01.contoso.test must resolve to loopback (TLS hostname checks,
  # Kerberos, samba's own lookups).  Never to another address.
  if ! grep -Eq "^127\.0\.0\.1[[:space:]].*\b${HOST_NAME}\.${DNS_DOMAIN}\b" /etc/hosts 2>/dev/null; then
    log "adding '127.0.0.1 ${HOST_NAME}.${DNS_DOMAIN} ${HOST_NAME}' to /etc/hosts"
    printf '127.0.0.1\t%s.%s %s\n' "$HOST_NAME" "$DNS_DOMAIN" "$HOST_NAME" >>/etc/hosts \
      || log "warning: could not write /etc/hosts (continuing)"
  fi
}

# --------------------------------------------------------------- provision ---

provision() {
  log "provisioning ${REALM} in ${SAMBA_DIR} (first time)"
  rm -rf "$SAMBA_DIR"
  mkdir -p "$SAMBA_DIR"/{etc,run,log}
  local t0=$SECONDS
  # --targetdir keeps every file of this DC under $SAMBA_DIR.  Starting from an
  # empty --configfile stops samba-tool from copying the distro's
  # /etc/samba/smb.conf settings (unix password sync, passwd program, homes,
  # printers, ...) into the DC's smb.conf; /etc/samba is neither read nor written.
  : >"$CONF"
  if ! samba-tool domain provision \
      --configfile="$CONF" \
      --targetdir="$SAMBA_DIR" \
      --realm="$REALM" --domain="$DOMAIN" \
      --server-role=dc --dns-backend=SAMBA_INTERNAL \
      --adminpass="$ADMIN_PASS" \
      --host-name="$HOST_NAME" --host-ip=127.0.0.1 \
      --option="interfaces=lo" \
      --option="bind interfaces only=yes" \
      --option="disable netbios=yes" \
      --option="server services=-dns -nbt -winbindd -ntp_signd -kcc -dnsupdate -drepl -s3fs -wrepl" \
      --option="dns forwarder=127.0.0.1" \
      --option="pid directory=$SAMBA_DIR/run" \
      --option="log file=$LOGFILE" \
      --option="max log size=10000" \
      --option="log level=1" \
      >"$SAMBA_DIR/log/provision.log" 2>&1 </dev/null; then
    tail -n 40 "$SAMBA_DIR/log/provision.log" >&2
    rm -f "$CONF"   # so the next run provisions again
    die "samba-tool domain provision failed (full log: $SAMBA_DIR/log/provision.log)"
  fi
  log "provisioned in $((SECONDS - t0)) s"

  # Tests change passwords repeatedly; keep complexity on, allow instant
  # re-changes, never expire; lock out after 5 bad passwords for 1 minute.
  stool domain passwordsettings set \
    --complexity=on --min-pwd-age=0 --max-pwd-age=0 --history-length=0 \
    --account-lockout-threshold=5 --account-lockout-duration=1 \
    --reset-account-lockout-after=1 >/dev/null \
    || die "samba-tool domain passwordsettings set failed"
  touch "$SAMBA_DIR/.provisioned"
}

# ------------------------------------------------------------ start / stop ---

start_samba() {
  local pid
  if pid=$(samba_pid); then
    log "samba already running (pid $pid)"
  else
    # A killed DC leaves a stale pid file behind; samba would refuse to start
    # if its PID had been reused.
    rm -f "$SAMBA_DIR"/run/*.pid
    if ss -ltn 2>/dev/null | grep -Eq '[:.](389|636)[[:space:]]'; then
      ss -ltnp 2>/dev/null | grep -E '[:.](389|636)[[:space:]]' >&2 || true
      die "another process already listens on port 389/636"
    fi
    log "starting samba -s $CONF"
    samba -s "$CONF" </dev/null >>"$SAMBA_DIR/log/samba.stdout" 2>&1 \
      || die "samba failed to start"
  fi

  local deadline=$((SECONDS + START_TIMEOUT))
  until ldap_rootdse_ok; do
    (( SECONDS < deadline )) || die "LDAP on 127.0.0.1:389 did not answer within ${START_TIMEOUT}s"
    samba_pid >/dev/null || die "samba exited during start-up"
    sleep 1
  done
  # LDAPS needs the TLS key, which samba generates on its first start.
  until ldaps_admin_ok; do
    (( SECONDS < deadline )) || die "LDAPS bind as $ADMIN_UPN did not work within ${START_TIMEOUT}s"
    samba_pid >/dev/null || die "samba exited during start-up"
    sleep 1
  done
  log "LDAP and LDAPS answer (pid $(samba_pid || echo '?'))"
}

stop_samba() {
  local pid i
  if ! pid=$(samba_pid); then
    log "samba is not running"
    rm -f "$SAMBA_DIR"/run/*.pid
    return 0
  fi
  log "stopping samba (pid $pid)"
  kill -TERM "$pid" 2>/dev/null || true
  for ((i = 0; i < 30; i++)); do
    kill -0 "$pid" 2>/dev/null || break
    sleep 0.5
  done
  if kill -0 "$pid" 2>/dev/null; then
    log "samba did not stop in 15 s; killing its process group"
    kill -KILL -- "-$pid" 2>/dev/null || kill -KILL "$pid" 2>/dev/null || true
  fi
  # samba's children share the master's session/process group (setsid);
  # give them a moment to follow it.
  for ((i = 0; i < 20; i++)); do
    pgrep -g "$pid" >/dev/null 2>&1 || break
    sleep 0.5
  done
  pgrep -g "$pid" >/dev/null 2>&1 && kill -KILL -- "-$pid" 2>/dev/null || true
  rm -f "$SAMBA_DIR"/run/*.pid
  log "stopped"
}

# -------------------------------------------------------------------- seed ---
# Every user's CN is its display name.  RESET=1 (the `reset` action) also puts
# back the seeded passwords, enabled/disabled state, unlocks the accounts and
# sets the groups' members back to exactly the seeded ones.
RESET=0

ensure_ou() {  # ensure_ou "OU=Sales,OU=Staff"
  local rdn=$1
  if dn_exists "$rdn,$BASE_DN"; then return 0; fi
  stool ou create "$rdn,$BASE_DN" >/dev/null || die "could not create $rdn"
}

user_dn() {  # prints the DN of sAMAccountName $1, or nothing
  lsearch -b "$BASE_DN" "(sAMAccountName=$1)" dn 2>/dev/null \
    | sed -n 's/^dn: //p' | head -n1
}

# ensure_user sam display ou-rdn [given surname]
ensure_user() {
  local sam=$1 display=$2 ou=$3 given=${4:-} sn=${5:-} dn
  local want="CN=$display,$ou,$BASE_DN"
  local -a names=()
  [[ -n "$given" ]] && names+=(--given-name="$given" --surname="$sn")
  dn=$(user_dn "$sam")
  if [[ -z "$dn" ]]; then
    stool user create "$sam" "$USER_PASS" --userou="$ou" "${names[@]}" \
      --mail-address="$sam@$DNS_DOMAIN" >/dev/null \
      || die "could not create user $sam"
    dn=$(user_dn "$sam")
  fi
  [[ -n "$dn" ]] || die "user $sam not found after create"
  if [[ "${dn,,}" != "${want,,}" ]]; then
    ldapmodrdn -H ldaps://127.0.0.1 -x -D "$ADMIN_UPN" -w "$ADMIN_PASS" -r \
      -s "$ou,$BASE_DN" "$dn" "CN=$display" >/dev/null \
      || die "could not move/rename $dn to $want"
    dn=$want
  fi
  # samba-tool sets UPN sam@realm and displayName "Given Surname" itself;
  # make UPN / displayName / mail exactly what the tests expect anyway.
  lmodify >/dev/null <<EOF || die "could not set attributes of $sam"
dn: $dn
changetype: modify
replace: userPrincipalName
userPrincipalName: $sam@$DNS_DOMAIN
-
replace: displayName
displayName: $display
-
replace: mail
mail: $sam@$DNS_DOMAIN
-
EOF
  if [[ $RESET -eq 1 ]]; then
    stool user setpassword "$sam" --newpassword="$USER_PASS" >/dev/null \
      || die "could not reset the password of $sam"
    if lsearch -b "$dn" -s base '(lockoutTime>=1)' dn | grep -q '^dn:'; then
      lmodify >/dev/null <<EOF || die "could not unlock $sam"
dn: $dn
changetype: modify
replace: lockoutTime
lockoutTime: 0
-
EOF
    fi
    stool user enable "$sam" >/dev/null || die "could not enable $sam"
  fi
}

ensure_group() {  # ensure_group "name" member-sam...
  local name=$1; shift
  local gdn="CN=$name,OU=Groups,$BASE_DN" m mdn
  if ! dn_exists "$gdn"; then
    stool group add "$name" --groupou="OU=Groups" \
      --group-scope=Global --group-type=Security >/dev/null \
      || die "could not create group $name"
  fi
  if [[ $RESET -eq 1 ]]; then
    { printf 'dn: %s\nchangetype: modify\nreplace: member\n' "$gdn"
      for m in "$@"; do printf 'member: %s\n' "$(user_dn "$m")"; done
      printf -- '-\n'; } | lmodify >/dev/null || die "could not reset members of $name"
    return 0
  fi
  for m in "$@"; do
    mdn=$(user_dn "$m")
    if ! lsearch -b "$gdn" -s base "(member=$mdn)" dn | grep -q '^dn:'; then
      stool group addmembers "$name" "$m" >/dev/null || die "could not add $m to $name"
    fi
  done
}

seed() {
  if [[ -f "$SEED_MARKER" && $RESET -eq 0 ]]; then
    return 0
  fi
  log "seeding OUs, users and groups"
  ensure_ou "OU=Staff"
  ensure_ou "OU=Sales,OU=Staff"
  ensure_ou "OU=Groups"
  ensure_ou "OU=Service Accounts"

  ensure_user alice.morgan "Alice Morgan" "OU=Staff"          Alice Morgan
  ensure_user ben.okafor   "Ben Okafor"   "OU=Staff"          Ben   Okafor
  ensure_user chloe.patel  "Chloe Patel"  "OU=Sales,OU=Staff" Chloe Patel
  ensure_user dan.reid     "Dan Reid"     "OU=Staff"          Dan   Reid
  ensure_user "$SVC_SAM"   "HybridAd Service" "OU=Service Accounts"
  stool user disable dan.reid >/dev/null || die "could not disable dan.reid"
  stool user setexpiry "$SVC_SAM" --noexpiry >/dev/null \
    || die "could not set $SVC_SAM to never expire"

  ensure_group "HybridAd Admins"  alice.morgan
  ensure_group "HybridAd Readers" ben.okafor chloe.patel
  ensure_group "Sales Team"       chloe.patel

  # Sanity: the service account can bind with its password.
  ldapsearch -H ldaps://127.0.0.1 -x -D "$SVC_SAM@$DNS_DOMAIN" -w "$USER_PASS" \
    -b "$BASE_DN" -s base dn >/dev/null 2>&1 || die "bind as $SVC_SAM@$DNS_DOMAIN failed"
  touch "$SEED_MARKER"
  log "seeded"
}

summary() {
  cat <<EOF
[samba-dc] Samba AD DC is running (loopback only), state in $SAMBA_DIR
  LDAP   ldap://127.0.0.1:389   (StartTLS; simple binds need TLS)
  LDAPS  ldaps://127.0.0.1:636  (self-signed; CA $SAMBA_DIR/private/tls/ca.pem)
  host   ${HOST_NAME}.${DNS_DOMAIN} -> 127.0.0.1, realm $REALM, NetBIOS $DOMAIN
  base   $BASE_DN
  admin  $ADMIN_UPN / $ADMIN_PASS
  svc    $SVC_SAM@$DNS_DOMAIN / $USER_PASS (password never expires)
  users  (password $USER_PASS):
EOF
  lsearch -b "$BASE_DN" "(&(objectCategory=person)(objectClass=user)(|(sAMAccountName=*.*)(sAMAccountName=$SVC_SAM)))" \
      dn userAccountControl 2>/dev/null \
    | awk '/^dn: /{dn=substr($0,5)} /^userAccountControl: /{s=((int($2/2)%2)==1?" (disabled)":""); print "         " dn s}' \
    | sort || true
  echo "  groups:"
  lsearch -b "OU=Groups,$BASE_DN" "(objectClass=group)" dn 2>/dev/null \
    | sed -n 's/^dn: /         /p' | sort || true
}

# -------------------------------------------------------------------- main ---

case "$ACTION" in
  start)
    install_packages
    stop_distro_services
    fix_hosts
    if [[ ! -f "$CONF" || ! -f "$SAMBA_DIR/.provisioned" ]]; then
      if samba_pid >/dev/null; then stop_samba; fi
      provision
    fi
    mkdir -p "$SAMBA_DIR"/{run,log}
    start_samba
    seed
    summary
    ;;
  reset)
    # Put the seeded objects back as seeded (see RESET above); start first.
    RESET=1
    bash "$0" start >/dev/null || die "start failed"
    seed
    summary
    ;;
  stop)
    stop_samba
    ;;
  status)
    if samba_pid >/dev/null && ldap_rootdse_ok; then
      log "running (pid $(samba_pid))"
    else
      log "not running"; exit 1
    fi
    ;;
  *)
    echo "usage: bash $0 [start|stop|status|reset]" >&2
    exit 2
    ;;
esac
