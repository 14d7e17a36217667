#!/usr/bin/env python3
"""SMTP sink for the tests (standard library only, so it runs on any python3, also 3.12+ without smtpd).

Usage: smtp_sink.py PORT OUTDIR [USER PASSWORD]
Listens on 127.0.0.1:PORT. Every message accepted is written to OUTDIR as NNNNNN.eml (the data as sent,
dot-stuffing undone, CRLF line ends), next to NNNNNN.env holding the envelope ("MAIL FROM:" and one
"RCPT TO:" line per recipient). AUTH PLAIN and LOGIN are offered and accept only USER/PASSWORD; a
client that does not authenticate may send all the same. No TLS.
"""
import base64
import itertools
import os
import socketserver
import sys
import threading

PORT = int(sys.argv[1])
OUT = sys.argv[2]
USER = sys.argv[3] if len(sys.argv) > 3 else "tluser"
PASSWORD = sys.argv[4] if len(sys.argv) > 4 else "tlpass"
MAX_SIZE = 50 * 1024 * 1024

_lock = threading.Lock()
_counter = itertools.count(1)


def _store(mail_from, rcpts, data):
    with _lock:
        while True:
            n = next(_counter)
            name = os.path.join(OUT, "%06d" % n)
            if not os.path.exists(name + ".eml"):
                break
        with open(name + ".env", "w") as f:
            f.write("MAIL FROM:<%s>\n" % mail_from)
            for r in rcpts:
                f.write("RCPT TO:<%s>\n" % r)
        # written under another name first, so a reader never sees half a message
        with open(name + ".tmp", "wb") as f:
            f.write(data)
        os.rename(name + ".tmp", name + ".eml")
    return os.path.basename(name) + ".eml"


def _address(arg):
    arg = arg.strip()
    if "<" in arg and ">" in arg:
        return arg[arg.index("<") + 1:arg.index(">")]
    return arg.split()[0] if arg else ""


class Session(socketserver.StreamRequestHandler):
    timeout = 300

    def reply(self, line):
        self.wfile.write((line + "\r\n").encode("ascii"))
        self.wfile.flush()

    def readline(self):
        line = self.rfile.readline(65536)
        if not line:
            raise EOFError
        return line.rstrip(b"\r\n")

    def check(self, user, password):
        return user == USER and password == PASSWORD

    def auth(self, arg):
        parts = arg.split()
        if not parts:
            return self.reply("501 5.5.4 Syntax: AUTH mechanism")
        mech = parts[0].upper()
        try:
            if mech == "PLAIN":
                if len(parts) > 1:
                    resp = parts[1]
                else:
                    self.reply("334 ")
                    resp = self.readline().decode("ascii")
                if resp == "*":
                    return self.reply("501 5.0.0 Authentication cancelled")
                fields = base64.b64decode(resp).split(b"\0")
                if len(fields) != 3:
                    return self.reply("501 5.5.2 Bad PLAIN response")
                user, password = fields[1].decode("utf-8"), fields[2].decode("utf-8")
            elif mech == "LOGIN":
                if len(parts) > 1:
                    user = base64.b64decode(parts[1]).decode("utf-8")
                else:
                    self.reply("334 VXNlcm5hbWU6")
                    user = base64.b64decode(self.readline()).decode("utf-8")
                self.reply("334 UGFzc3dvcmQ6")
                password = base64.b64decode(self.readline()).decode("utf-8")
            else:
                return self.reply("504 5.5.4 Unrecognized authentication type")
        except (ValueError, UnicodeDecodeError):
            return self.reply("501 5.5.2 Cannot decode response")
        if self.check(user, password):
            self.authenticated = True
            return self.reply("235 2.7.0 Authentication successful")
        return self.reply("535 5.7.8 Authentication credentials invalid")

    def data(self):
        self.reply("354 End data with <CR><LF>.<CR><LF>")
        lines, size = [], 0
        while True:
            line = self.readline()
            if line == b".":
                break
            if line.startswith(b"."):
                line = line[1:]
            size += len(line) + 2
            if size <= MAX_SIZE:
                lines.append(line)
        if size > MAX_SIZE:
            return self.reply("552 5.3.4 Message too big")
        name = _store(self.mail_from, self.rcpts, b"".join(l + b"\r\n" for l in lines))
        self.mail_from, self.rcpts = None, []
        self.reply("250 2.0.0 Ok: queued as " + name)

    def handle(self):
        self.mail_from, self.rcpts, self.authenticated = None, [], False
        self.reply("220 127.0.0.1 ESMTP test sink")
        try:
            while True:
                raw = self.readline().decode("utf-8", "replace")
                verb, _, arg = raw.partition(" ")
                verb = verb.upper()
                if verb == "EHLO":
                    self.mail_from, self.rcpts = None, []
                    self.reply("250-127.0.0.1")
                    self.reply("250-SIZE %d" % MAX_SIZE)
                    self.reply("250-8BITMIME")
                    self.reply("250-AUTH PLAIN LOGIN")
                    self.reply("250 HELP")
                elif verb == "HELO":
                    self.mail_from, self.rcpts = None, []
                    self.reply("250 127.0.0.1")
                elif verb == "AUTH":
                    self.auth(arg)
                elif verb == "MAIL":
                    if not arg.upper().startswith("FROM:"):
                        self.reply("501 5.5.4 Syntax: MAIL FROM:<address>")
                    else:
                        self.mail_from, self.rcpts = _address(arg[5:]), []
                        self.reply("250 2.1.0 Ok")
                elif verb == "RCPT":
                    if self.mail_from is None:
                        self.reply("503 5.5.1 Need MAIL first")
                    elif not arg.upper().startswith("TO:"):
                        self.reply("501 5.5.4 Syntax: RCPT TO:<address>")
                    else:
                        self.rcpts.append(_address(arg[3:]))
                        self.reply("250 2.1.5 Ok")
                elif verb == "DATA":
                    if not self.rcpts:
                        self.reply("503 5.5.1 Need RCPT first")
                    else:
                        self.data()
                elif verb == "RSET":
                    self.mail_from, self.rcpts = None, []
                    self.reply("250 2.0.0 Ok")
                elif verb == "NOOP":
                    self.reply("250 2.0.0 Ok")
                elif verb == "VRFY":
                    self.reply("252 2.0.0 Cannot verify")
                elif verb == "HELP":
                    self.reply("214 EHLO HELO AUTH MAIL RCPT DATA RSET NOOP VRFY QUIT")
                elif verb == "QUIT":
                    self.reply("221 2.0.0 Bye")
                    return
                else:
                    self.reply("502 5.5.2 Command not recognized")
        except (EOFError, ConnectionError, OSError):
            return


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    os.makedirs(OUT, exist_ok=True)
    with Server(("127.0.0.1", PORT), Session) as server:
        server.serve_forever()
