#!/bin/bash
# Starts the stand-ins of tests and tries in the background, each on 127.0.0.1: the account's
# SMTP server (smtp_server.py, port 2525) and POP3 server (Dovecot, dovecot.conf, port 1110),
# both for user alice with password secret and the Maildir /tmp/quavero-stubs/mail, and the
# QuaveRo network (quavero_server.py, ports 6573 and 6574). Stand-ins already up are kept.
here=$(cd "$(dirname "$0")" && pwd)
state=/tmp/quavero-stubs
mkdir -p $state/mail/cur $state/mail/new $state/mail/tmp
chown -R mail:mail $state/mail
echo "alice:{PLAIN}secret" > $state/passwd

up() { (exec 3<>/dev/tcp/127.0.0.1/$1) 2>/dev/null; }
up 2525 || nohup /usr/bin/python3 "$here/smtp_server.py" 2525 alice secret $state/mail > $state/smtp.log 2>&1 &
up 1110 || dovecot -c "$here/dovecot.conf"
up 6574 || nohup python3 "$here/quavero_server.py" > $state/quavero.log 2>&1 &
for port in 2525 1110 6573 6574; do
  for try in $(seq 50); do up $port && break; sleep 0.2; done
  up $port || { echo "stand-in on port $port did not start"; exit 1; }
done
