# A throwaway FTP server on loopback for the tests (pyftpdlib from Debian's python3-pyftpdlib).
# usage: ftp_server.py <port> <home> <user> <password> [<pem with key and certificate> for FTPS [tls1.2|tls1.3, the only version taken]]
import sys
from pyftpdlib.authorizers import DummyAuthorizer
from pyftpdlib.handlers import FTPHandler, TLS_FTPHandler
from pyftpdlib.servers import FTPServer

port, home, user, password = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
authorizer = DummyAuthorizer()
authorizer.add_user(user, password, home, perm="elradfmwMT")
handler = TLS_FTPHandler if len(sys.argv) > 5 else FTPHandler
if len(sys.argv) > 5:
    handler.certfile = sys.argv[5]
if len(sys.argv) > 6:
    from OpenSSL import SSL
    handler.ssl_options |= {"tls1.2": SSL.OP_NO_TLSv1_3, "tls1.3": SSL.OP_NO_TLSv1 | SSL.OP_NO_TLSv1_1 | SSL.OP_NO_TLSv1_2}[sys.argv[6]]
handler.authorizer = authorizer
server = FTPServer(("127.0.0.1", port), handler)
server.serve_forever()
