# Stand-in for the release server: serves one folder over HTTPS on localhost:8443 with the test
# certificate feed.crt. Usage: python3 stubs/feed.py [folder], the folder defaulting to stubs/feed.
import functools, http.server, os, ssl, sys

here = os.path.dirname(os.path.abspath(__file__))
folder = sys.argv[1] if len(sys.argv) > 1 else os.path.join(here, "feed")
os.makedirs(folder, exist_ok=True)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(os.path.join(here, "feed.crt"), os.path.join(here, "feed.key"))
handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
server = http.server.ThreadingHTTPServer(("localhost", 8443), handler)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
