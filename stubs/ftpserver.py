# Test stand-in for a real FTP server: Debian's pyftpdlib on 127.0.0.1, for the tests and the example.
"""Usage: /usr/bin/python3 stubs/ftpserver.py PORT ROOT USER PASSWORD [plain|explicit|implicit|nomlsd]

plain     plain FTP
explicit  AUTH TLS, PBSZ and PROT (pyftpdlib's TLS_FTPHandler)
implicit  TLS from the first byte; PBSZ 0 and PROT P are taken as done
nomlsd    plain FTP without MLSD and MLST, so that clients fall back to LIST

The TLS modes use a throwaway self-signed certificate made at start with openssl."""
import os
import subprocess
import sys
import tempfile

from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer


class ImplicitTLSHandler(TLS_FTPHandler):
    def handle(self):
        self.secure_connection(self.ssl_context)
        self._pbsz = self._prot = True
        super().handle()


class NoMlsdHandler(FTPHandler):
    proto_cmds = {k: v for k, v in FTPHandler.proto_cmds.items() if k not in ("MLSD", "MLST")}


def main():
    port, root, user, password = sys.argv[1:5]
    mode = sys.argv[5] if len(sys.argv) > 5 else "plain"
    handler = {"plain": FTPHandler, "explicit": TLS_FTPHandler,
               "implicit": ImplicitTLSHandler, "nomlsd": NoMlsdHandler}[mode]
    if handler in (TLS_FTPHandler, ImplicitTLSHandler):
        cert = os.path.join(tempfile.mkdtemp(), "cert.pem")
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1",
                        "-subj", "/CN=127.0.0.1", "-keyout", cert, "-out", cert],
                       check=True, capture_output=True)
        handler.certfile = cert
    authorizer = DummyAuthorizer()
    authorizer.add_user(user, password, root, perm="elradfmwMT")
    handler.authorizer = authorizer
    handler.auth_failed_timeout = 0
    os.makedirs(root, exist_ok=True)
    FTPServer(("127.0.0.1", int(port)), handler).serve_forever()


if __name__ == "__main__":
    main()
