#!/usr/bin/python3
"""Stand-in for an account's SMTP server, for tests and tries: Debian's aiosmtpd on 127.0.0.1.

Usage: smtp_server.py PORT USER PASSWORD MAILDIR
It takes AUTH LOGIN (and PLAIN) for that one user and password, refuses mail before it, and
stores each message as a file in the Maildir MAILDIR, which Dovecot (dovecot.conf) serves.
"""
import sys
import time

from aiosmtpd.controller import Controller
from aiosmtpd.handlers import Mailbox
from aiosmtpd.smtp import SMTP, AuthResult, syntax


class HeloAuthSMTP(SMTP):
    """aiosmtpd offers AUTH only after EHLO; this session takes it after HELO too."""

    @syntax("AUTH <mechanism>")
    async def smtp_AUTH(self, arg):
        self.session.extended_smtp = True
        await super().smtp_AUTH(arg)


class StandInController(Controller):
    def factory(self):
        return HeloAuthSMTP(self.handler, **self.SMTP_kwargs)


def main():
    port, user, password, maildir = sys.argv[1:5]

    def authenticator(server, session, envelope, mechanism, auth_data):
        ok = auth_data.login == user.encode() and auth_data.password == password.encode()
        return AuthResult(success=ok)

    controller = StandInController(Mailbox(maildir), hostname="127.0.0.1", port=int(port),
                                   authenticator=authenticator, auth_required=True,
                                   auth_require_tls=False)
    controller.start()
    while True:
        time.sleep(3600)


if __name__ == "__main__":
    main()
