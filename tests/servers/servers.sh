#!/usr/bin/env bash
# Local test servers for the engine's mail and transfer jobs, from Debian's packages, all on 127.0.0.1:
#   ftp   2121  vsftpd (passive data ports 21100-21110; plain FTP, explicit FTPS offered when openssl is there)
#   sftp  2222  OpenSSH sshd with internal-sftp (password, or the key $STATE/tluser_key)
#   imap  1143  dovecot (STARTTLS offered, not required)
#   pop3  1110  dovecot
#   smtp  2525  tests/servers/smtp_sink.py (python3 standard library): each message received is written to
#               $STATE/smtp-out/NNNNNN.eml, its envelope to NNNNNN.env
# One user for all: tluser / tlpass (a system user, made with useradd when missing). Its home is the FTP and
# SFTP start folder and holds, after each start: download/hello.txt, an empty upload/, and Maildir/ with two
# messages in INBOX ("Test message 1", plain; "Test message 2", with an attachment hello.txt), unread, and an
# empty subscribed folder Archive.
# Usage (as root): servers.sh start | stop
#   start installs the missing packages (apt-get), starts each daemon in its foreground mode as a background
#   process with its own configuration in $STATE, saves its PID there and prints "NAME PORT ready|failed";
#   exits non-zero when one failed. stop kills each by its PID and removes $STATE (packages and user stay).
# The state folder and the ports can be moved by environment variables (TL_SERVERS_STATE, TL_FTP_PORT,
# TL_FTP_PASV_MIN, TL_FTP_PASV_MAX, TL_SSH_PORT, TL_IMAP_PORT, TL_POP3_PORT, TL_SMTP_PORT); stop needs the same
# TL_SERVERS_STATE as start.
set -u
STATE=${TL_SERVERS_STATE:-/tmp/torlaria-servers}
FTP_PORT=${TL_FTP_PORT:-2121}
PASV_MIN=${TL_FTP_PASV_MIN:-21100}
PASV_MAX=${TL_FTP_PASV_MAX:-21110}
SSH_PORT=${TL_SSH_PORT:-2222}
IMAP_PORT=${TL_IMAP_PORT:-1143}
POP3_PORT=${TL_POP3_PORT:-1110}
SMTP_PORT=${TL_SMTP_PORT:-2525}
U=tluser
P=tlpass
HERE=$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)

# ---------------- packages and user ----------------

installed() { dpkg-query -W -f='${Status}' "$1" 2>/dev/null | grep -q 'ok installed'; }

install_packages() {
	local need=() pkg made_policy=0 rc=0
	for pkg in vsftpd openssh-server dovecot-imapd dovecot-pop3d python3 openssl; do
		installed "$pkg" || need+=("$pkg")
	done
	[ ${#need[@]} -eq 0 ] && return 0
	# A package install must not start the system's own services (port 21, 22, 143, 110 on all addresses):
	# Debian's policy-rc.d hook says no to that while the install runs.
	if [ ! -e /usr/sbin/policy-rc.d ]; then
		printf '#!/bin/sh\nexit 101\n' > /usr/sbin/policy-rc.d && chmod 755 /usr/sbin/policy-rc.d && made_policy=1
	fi
	apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends "${need[@]}" >/dev/null || rc=1
	[ $made_policy = 1 ] && rm -f /usr/sbin/policy-rc.d
	[ $rc = 0 ] || echo "apt-get install ${need[*]} failed" >&2
	return $rc
}

ensure_user() {
	id -u "$U" >/dev/null 2>&1 || useradd -m -s /bin/bash "$U" || return 1
	echo "$U:$P" | chpasswd || return 1
	H=$(getent passwd "$U" | cut -d: -f6)
	case "$H" in /|'') echo "home of $U is '$H'" >&2; return 1 ;; esac
	mkdir -p "$H"
}

message() { # NUMBER: one message of the seeded mailbox, CRLF line ends
	local n=$1 date
	date=$(date -u -R -d "-$((3 - n)) hour")
	if [ "$n" = 1 ]; then
		printf '%s\r\n' "Return-Path: <sender@example.org>" \
			"Received: from client.example.org by 127.0.0.1; $date" \
			"From: Sender One <sender@example.org>" "To: $U@example.org" "Subject: Test message 1" \
			"Date: $date" "Message-ID: <seed1.torlaria@example.org>" "MIME-Version: 1.0" \
			"Content-Type: text/plain; charset=utf-8" "" "Body of test message 1." "Second line."
	else
		printf '%s\r\n' "Return-Path: <other@example.org>" \
			"Received: from client.example.org by 127.0.0.1; $date" \
			"From: Sender Two <other@example.org>" "To: $U@example.org" "Subject: Test message 2" \
			"Date: $date" "Message-ID: <seed2.torlaria@example.org>" "MIME-Version: 1.0" \
			"Content-Type: multipart/mixed; boundary=\"b-torlaria\"" "" "--b-torlaria" \
			"Content-Type: text/plain; charset=utf-8" "" "Body of test message 2, with an attachment." "" \
			"--b-torlaria" "Content-Type: text/plain; name=hello.txt" \
			"Content-Disposition: attachment; filename=hello.txt" "Content-Transfer-Encoding: base64" "" \
			"$(printf 'Hello from the test attachment.\n' | base64)" "" "--b-torlaria--"
	fi
}

seed_home() { # the user's files and mailbox, as new at every start
	find "$H" -mindepth 1 -maxdepth 1 ! -name '.*' -exec rm -rf {} +
	mkdir -p "$H/download" "$H/upload" "$H/Maildir/"{cur,new,tmp} "$H/Maildir/.Archive/"{cur,new,tmp}
	printf 'INBOX\nArchive\n' > "$H/Maildir/subscriptions"
	printf 'Hello from the test server.\n' > "$H/download/hello.txt"
	local n now
	now=$(date +%s)
	for n in 1 2; do
		message "$n" > "$H/Maildir/new/$((now - 10 + n)).M${n}P$$.torlaria"
	done
	chown -R "$U:" "$H"
}

# ---------------- daemons ----------------

write_configs() {
	local tls=0
	mkdir -p "$STATE/smtp-out" "$STATE/vsftpd-empty" "$STATE/dovecot-state"
	chmod 755 "$STATE" "$STATE/vsftpd-empty"
	if command -v openssl >/dev/null && openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=127.0.0.1 \
			-keyout "$STATE/tls.key" -out "$STATE/tls.crt" >/dev/null 2>&1; then
		chmod 600 "$STATE/tls.key"
		tls=1
	fi

	cat > "$STATE/vsftpd.conf" <<EOF
listen=YES
listen_ipv6=NO
listen_address=127.0.0.1
listen_port=$FTP_PORT
background=NO
anonymous_enable=NO
local_enable=YES
write_enable=YES
local_umask=022
pam_service_name=vsftpd
seccomp_sandbox=NO
isolate=NO
isolate_network=NO
secure_chroot_dir=$STATE/vsftpd-empty
connect_from_port_20=NO
pasv_enable=YES
pasv_address=127.0.0.1
pasv_min_port=$PASV_MIN
pasv_max_port=$PASV_MAX
utf8_filesystem=YES
dirmessage_enable=NO
use_localtime=NO
xferlog_enable=YES
xferlog_file=$STATE/vsftpd-xfer.log
vsftpd_log_file=$STATE/vsftpd.log
log_ftp_protocol=YES
ftpd_banner=torlaria test FTP
EOF
	if [ $tls = 1 ]; then
		cat >> "$STATE/vsftpd.conf" <<EOF
ssl_enable=YES
rsa_cert_file=$STATE/tls.crt
rsa_private_key_file=$STATE/tls.key
force_local_logins_ssl=NO
force_local_data_ssl=NO
allow_anon_ssl=NO
require_ssl_reuse=NO
strict_ssl_read_eof=NO
ssl_tlsv1=NO
ssl_sslv2=NO
ssl_sslv3=NO
ssl_ciphers=HIGH
EOF
	fi

	rm -f "$STATE"/ssh_host_* "$STATE"/tluser_key*
	ssh-keygen -q -t ed25519 -N '' -f "$STATE/ssh_host_ed25519_key" &&
	ssh-keygen -q -t rsa -b 3072 -N '' -f "$STATE/ssh_host_rsa_key" &&
	ssh-keygen -q -t rsa -b 3072 -m PEM -N '' -C tluser-test-key -f "$STATE/tluser_key" || return 1
	cp "$STATE/tluser_key.pub" "$STATE/authorized_keys"
	chmod 644 "$STATE/authorized_keys"
	cat > "$STATE/sshd_config" <<EOF
Port $SSH_PORT
ListenAddress 127.0.0.1
HostKey $STATE/ssh_host_ed25519_key
HostKey $STATE/ssh_host_rsa_key
PidFile $STATE/sshd.pidfile
AllowUsers $U
PermitRootLogin no
PasswordAuthentication yes
KbdInteractiveAuthentication no
PubkeyAuthentication yes
AuthorizedKeysFile $STATE/authorized_keys
StrictModes no
UsePAM no
X11Forwarding no
AllowTcpForwarding no
AllowAgentForwarding no
PrintMotd no
Subsystem sftp internal-sftp
LogLevel VERBOSE
EOF

	echo "$U:{PLAIN}$P" > "$STATE/dovecot.passwd"
	chmod 644 "$STATE/dovecot.passwd"  # read by dovecot's auth process (user dovecot)
	cat > "$STATE/dovecot.conf" <<EOF
instance_name = torlaria-test
protocols = imap pop3
listen = 127.0.0.1
base_dir = $STATE/dovecot-run
state_dir = $STATE/dovecot-state
log_path = $STATE/dovecot.log
disable_plaintext_auth = no
auth_mechanisms = plain login
mail_location = maildir:~/Maildir
pop3_uidl_format = %08Xu%08Xv
passdb {
  driver = passwd-file
  args = scheme=PLAIN $STATE/dovecot.passwd
}
userdb {
  driver = static
  args = uid=$U gid=$(id -gn "$U") home=$H
}
service imap-login {
  inet_listener imap {
    address = 127.0.0.1
    port = $IMAP_PORT
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    address = 127.0.0.1
    port = $POP3_PORT
  }
  inet_listener pop3s {
    port = 0
  }
}
EOF
	if [ $tls = 1 ]; then
		printf 'ssl = yes\nssl_cert = <%s\nssl_key = <%s\n' "$STATE/tls.crt" "$STATE/tls.key" >> "$STATE/dovecot.conf"
	else
		echo 'ssl = no' >> "$STATE/dovecot.conf"
	fi
}

launch() { # NAME COMMAND...: runs it in the background, detached from the caller's output, PID to NAME.pid
	local name=$1
	shift
	nohup "$@" < /dev/null > "$STATE/$name.out" 2>&1 &
	echo $! > "$STATE/$name.pid"
}

port_open() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

greeting() { # PORT: the first line the server sends, within 5 s
	local line=""
	{ exec 3<>"/dev/tcp/127.0.0.1/$1"; } 2>/dev/null || return 1
	IFS= read -r -t 5 line <&3
	exec 3<&- 3>&-
	printf '%s' "$line"
}

ready() { # NAME PORT EXPECTED-GREETING-START PIDNAME
	local name=$1 port=$2 want=$3 pidname=$4 pid i g
	pid=$(cat "$STATE/$pidname.pid" 2>/dev/null)
	for i in $(seq 100); do
		[ -n "$pid" ] && kill -0 "$pid" 2>/dev/null || break
		if port_open "$port"; then
			g=$(greeting "$port")
			case "$g" in "$want"*) return 0 ;; esac
		fi
		sleep 0.1
	done
	return 1
}

# ---------------- start and stop ----------------

start() {
	[ -d "$STATE" ] && stop >/dev/null
	install_packages || return 1
	ensure_user || { echo "user $U could not be made" >&2; return 1; }
	mkdir -p "$STATE"
	seed_home
	write_configs || { echo "configuration could not be written" >&2; return 1; }

	# a port already taken by another program would look like a ready server: not started then
	local name port busy=""
	for name in ftp:$FTP_PORT sftp:$SSH_PORT imap:$IMAP_PORT pop3:$POP3_PORT smtp:$SMTP_PORT; do
		port_open "${name#*:}" && busy="$busy ${name%%:*}"
	done

	case " $busy " in *" ftp "*) ;; *) launch ftp /usr/sbin/vsftpd "$STATE/vsftpd.conf" ;; esac
	if [ ! -d /run/sshd ]; then mkdir -p /run/sshd && chmod 755 /run/sshd; fi  # sshd's privilege separation folder
	case " $busy " in *" sftp "*) ;; *) launch sftp /usr/sbin/sshd -D -e -f "$STATE/sshd_config" ;; esac
	case " $busy " in *" imap "*|*" pop3 "*) ;; *) launch dovecot /usr/sbin/dovecot -F -c "$STATE/dovecot.conf" ;; esac
	case " $busy " in *" smtp "*) ;; *) launch smtp python3 "$HERE/smtp_sink.py" "$SMTP_PORT" "$STATE/smtp-out" "$U" "$P" ;; esac

	local rc=0
	report() { # NAME PORT GREETING-START PIDNAME
		case " $busy " in
			*" $1 "*) echo "$1 $2 failed (port already in use by another program)"; rc=1; return ;;
		esac
		if ready "$@"; then
			echo "$1 $2 ready"
		else
			echo "$1 $2 failed (see $STATE/$4.out and the logs there)"
			rc=1
		fi
	}
	report ftp "$FTP_PORT" "220" ftp
	report sftp "$SSH_PORT" "SSH-" sftp
	report imap "$IMAP_PORT" "* OK" dovecot
	report pop3 "$POP3_PORT" "+OK" dovecot
	report smtp "$SMTP_PORT" "220" smtp
	return $rc
}

tree() { # PID: the PID and all its descendants, children first
	local c
	for c in $(ps -o pid= --ppid "$1" 2>/dev/null); do tree "$c"; done
	echo "$1"
}

stop() {
	local f pid pids all=()
	for f in "$STATE"/*.pid; do
		[ -f "$f" ] || continue
		pid=$(cat "$f")
		rm -f "$f"
		[ -n "$pid" ] && kill -0 "$pid" 2>/dev/null || continue
		grep -qaF "$STATE" "/proc/$pid/cmdline" 2>/dev/null || continue  # not ours (any more)
		pids=$(tree "$pid")
		kill $pids 2>/dev/null
		all+=($pids)
	done
	local i
	for i in $(seq 50); do
		local alive=0
		for pid in "${all[@]}"; do kill -0 "$pid" 2>/dev/null && alive=1; done
		[ $alive = 0 ] && break
		sleep 0.1
	done
	for pid in "${all[@]}"; do kill -0 "$pid" 2>/dev/null && kill -9 "$pid" 2>/dev/null; done
	rm -rf "$STATE"
	echo "servers stopped"
	return 0
}

case "${1:-}" in
	start) start ;;
	stop) stop ;;
	*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
