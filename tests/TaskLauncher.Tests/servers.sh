#!/usr/bin/env bash
# Test servers of the TaskLauncher tests on 127.0.0.1, from Debian's packages
# (python3-pyftpdlib python3-asyncssh python3-aiosmtpd dovecot-imapd dovecot-pop3d):
#   FTP 2121 (pyftpdlib), SFTP 2222 (asyncssh), SMTP 2525 (aiosmtpd, delivers into the mailbox),
#   IMAP 1143 and POP3 1110 (dovecot, one Maildir). The packages are installed when missing (run as root).
# User "tluser", password "tlpass" on all of them. Data under $TL_SERVERS_DIR (default /tmp/tl_servers):
#   ftp/ and sftp/ are the server roots, home/tluser/Maildir the mailbox (two messages at start).
# Usage: servers.sh start|stop
set -u
D=${TL_SERVERS_DIR:-/tmp/tl_servers}
U=tluser P=tlpass
# Debian's python (it has the packages above), not another one earlier in PATH
PY=/usr/bin/python3

start() {
	stop >/dev/null 2>&1
	if ! command -v dovecot >/dev/null || ! $PY -c "import pyftpdlib, asyncssh, aiosmtpd" 2>/dev/null; then
		apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq \
			python3-pyftpdlib python3-asyncssh python3-aiosmtpd dovecot-imapd dovecot-pop3d >/dev/null || return 1
	fi
	rm -rf "$D"; mkdir -p "$D/ftp" "$D/sftp" "$D/run" "$D/home/$U/Maildir/"{new,cur,tmp}
	for i in 1 2; do
		printf 'From: sender@example.org\r\nTo: %s@example.org\r\nSubject: Test message %s\r\nMessage-ID: <m%s@example.org>\r\nDate: Mon, 1 Jan 2024 10:00:0%s +0000\r\n\r\nBody %s\r\n' \
			"$U" "$i" "$i" "$i" "$i" > "$D/home/$U/Maildir/new/100000000$i.M$i.tl"
	done

	# FTP
	nohup $PY -m pyftpdlib -i 127.0.0.1 -p 2121 -w -u "$U" -P "$P" -d "$D/ftp" > "$D/ftp.log" 2>&1 &
	echo $! > "$D/run/ftp.pid"

	# SFTP: asyncssh with a fresh host key, password login, chrooted into sftp/
	$PY -c "import asyncssh; asyncssh.generate_private_key('ssh-rsa').write_private_key('$D/run/ssh_host_key')"
	cat > "$D/run/sftp.py" <<EOF
import asyncio, asyncssh
class Server(asyncssh.SSHServer):
    def begin_auth(self, username): return True
    def password_auth_supported(self): return True
    def validate_password(self, username, password): return username == '$U' and password == '$P'
class SFTP(asyncssh.SFTPServer):
    def __init__(self, chan): super().__init__(chan, chroot='$D/sftp')
async def main():
    await asyncssh.listen('127.0.0.1', 2222, server_factory=Server, server_host_keys=['$D/run/ssh_host_key'], sftp_factory=SFTP)
    await asyncio.Future()
asyncio.run(main())
EOF
	nohup $PY "$D/run/sftp.py" > "$D/sftp.log" 2>&1 &
	echo $! > "$D/run/sftp.pid"

	# SMTP: every message received is stored in the Maildir (new/)
	cat > "$D/run/smtp.py" <<EOF
import time, uuid, os
os.umask(0)
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult
class Handler:
    async def handle_DATA(self, server, session, envelope):
        name = '%d.%s.smtp' % (time.time(), uuid.uuid4().hex)
        with open(os.path.join('$D/home/$U/Maildir/tmp', name), 'wb') as f: f.write(envelope.original_content)
        os.rename(os.path.join('$D/home/$U/Maildir/tmp', name), os.path.join('$D/home/$U/Maildir/new', name))
        return '250 OK'
def auth(server, session, envelope, mechanism, data):
    return AuthResult(success=data.login.decode() == '$U' and data.password.decode() == '$P')
c = Controller(Handler(), hostname='127.0.0.1', port=2525, authenticator=auth, auth_require_tls=False)
c.start()
while True: time.sleep(3600)
EOF
	nohup $PY "$D/run/smtp.py" > "$D/smtp.log" 2>&1 &
	echo $! > "$D/run/smtp.pid"

	# IMAP and POP3: dovecot with its own configuration, one user from a passwd file; the mail is accessed
	# as the caller, or as nobody for root (dovecot refuses uid 0), so the Maildir is open to all.
	local muid=$(id -u) mgid=$(id -g)
	if [ "$muid" = 0 ]; then muid=$(id -u nobody); mgid=$(id -g nobody); fi
	chmod -R a+rwX "$D/home"
	echo "$U:{PLAIN}$P" > "$D/run/passwd"
	cat > "$D/run/dovecot.conf" <<EOF
protocols = imap pop3
listen = 127.0.0.1
base_dir = $D/run/dovecot
state_dir = $D/run/state
log_path = $D/dovecot.log
ssl = no
disable_plaintext_auth = no
auth_mechanisms = plain login
first_valid_uid = 0
pop3_uidl_format = %08Xu%08Xv
mail_location = maildir:$D/home/%u/Maildir
passdb {
  driver = passwd-file
  args = $D/run/passwd
}
userdb {
  driver = static
  args = uid=$muid gid=$mgid home=$D/home/%u
}
service imap-login {
  inet_listener imap {
    port = 1143
  }
  inet_listener imaps {
    port = 0
  }
}
service pop3-login {
  inet_listener pop3 {
    port = 1110
  }
  inet_listener pop3s {
    port = 0
  }
}
service submission-login {
  inet_listener submission {
    port = 0
  }
}
EOF
	mkdir -p "$D/run/state"
	dovecot -c "$D/run/dovecot.conf" || echo "dovecot did not start (see $D/dovecot.log)" >&2

	for port in 2121 2222 2525 1143 1110; do
		for _ in $(seq 50); do (exec 3<>/dev/tcp/127.0.0.1/$port) 2>/dev/null && break; sleep 0.2; done
	done
	echo "servers started in $D"
}

stop() {
	[ -f "$D/run/dovecot.conf" ] && dovecot -c "$D/run/dovecot.conf" stop 2>/dev/null
	for s in ftp sftp smtp; do
		[ -f "$D/run/$s.pid" ] && kill "$(cat "$D/run/$s.pid")" 2>/dev/null
		rm -f "$D/run/$s.pid"
	done
	return 0
}

case "${1:-}" in
	start) start ;;
	stop) stop ;;
	*) echo "usage: $0 start|stop" >&2; exit 2 ;;
esac
