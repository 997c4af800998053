# Stands in for the Ulaa release servers (browser and updater manifests, installers):
# a static HTTPS server for DIR/www on 127.0.0.1:443, logging to DIR/server.log.
# Usage: python3 server.py DIR   (started and stopped by world.sh)
import functools, http.server, os, ssl, sys

world = sys.argv[1]
log = open(os.path.join(world, "server.log"), "a", buffering=1)

class Handler(http.server.SimpleHTTPRequestHandler):
    def log_message(self, fmt, *args):
        log.write("%s %s\n" % (self.log_date_time_string(), fmt % args))

server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", 443), functools.partial(Handler, directory=os.path.join(world, "www")))
ctx = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
ctx.load_cert_chain(os.path.join(world, "tls.pem"), os.path.join(world, "tls.key"))
server.socket = ctx.wrap_socket(server.socket, server_side=True)
server.serve_forever()
