#!/usr/bin/env python3
"""Stand-in for the DravoRia website's print-agent API, for trying and testing the bridge here.

Serves HTTPS on 127.0.0.1 with a self-signed certificate for localhost, enrolls one print-agent
token and hands out the jobs queued as *.json files ({"printer": NAME, "document": {label fields}})
in the queue folder, oldest first. Mono trusts the certificate after `cert-sync --user <cert.pem>`.
"""
import argparse, http.server, json, os, re, secrets, ssl, subprocess, tempfile, uuid

AGENT = "/api/v1/print/agent/v2"


class Website:
    def __init__(self, token, queue):
        self.token, self.queue = token, queue
        self.printers, self.jobs, self.completed = None, {}, {}

    def claim(self):
        waiting = sorted((f for f in os.listdir(self.queue) if f.endswith(".json")),
                         key=lambda f: (os.path.getmtime(os.path.join(self.queue, f)), f))
        if not waiting:
            return {"job": None}
        path = os.path.join(self.queue, waiting[0])
        with open(path, encoding="utf-8") as f:
            queued = json.load(f)
        # Renamed so that a job is handed out once only.
        os.replace(path, path + ".claimed")
        job = {"id": str(uuid.uuid4()), "dispatch_token": secrets.token_urlsafe(24), "printer": queued["printer"]}
        self.jobs[job["id"]] = dict(job, document=queued["document"], outcome=None)
        return {"job": job}

    def answer(self, path, body):
        """Returns (status, answer) for a POST that carries the enrolled token."""
        if path == AGENT + "/printers":
            self.printers = body
            return 200, {"ok": True}
        if path == AGENT + "/claim":
            return 200, self.claim()
        m = re.fullmatch(AGENT + r"/jobs/([^/]+)/(document|result)", path)
        if m:
            job = self.jobs.get(m.group(1))
            if job is None:
                return 404, {"error": "unknown job"}
            if m.group(2) == "document":
                return 200, job["document"]
            if body.get("dispatch_token") != job["dispatch_token"]:
                return 409, {"error": "dispatch token does not match"}
            job["outcome"] = {k: body.get(k) for k in ("outcome", "spooler_id", "error")}
            return 200, {"ok": True}
        m = re.fullmatch(r"/api/v1/print/jobs/([^/]+)/complete", path)
        if m:
            self.completed[m.group(1)] = {"ok": body.get("ok"), "error": body.get("error")}
            return 200, {"ok": True}
        return 404, {"error": "not found"}


def handler(site):
    class Handler(http.server.BaseHTTPRequestHandler):
        def send(self, status, data, kind="application/json"):
            raw = data if isinstance(data, bytes) else json.dumps(data).encode()
            self.send_response(status)
            self.send_header("Content-Type", kind)
            self.send_header("Content-Length", str(len(raw)))
            self.end_headers()
            self.wfile.write(raw)

        def do_GET(self):
            if self.path != "/":
                return self.send(404, {"error": "not found"})
            page = "<!doctype html><title>DravoRia (stand-in)</title><h1>Print-agent token</h1><p><code>%s</code></p>" % site.token
            self.send(200, page.encode(), "text/html; charset=utf-8")

        def do_POST(self):
            text = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode("utf-8")
            if self.headers.get("Authorization") != "Print " + site.token:
                status, answer = 401, {"error": "unknown print-agent token"}
            else:
                try:
                    status, answer = site.answer(self.path, json.loads(text or "{}"))
                except ValueError:
                    status, answer = 400, {"error": "body is not JSON"}
            print("POST %s %s -> %d %s" % (self.path, text, status, json.dumps(answer)[:300]), flush=True)
            self.send(status, answer)

        def log_message(self, *args):
            pass
    return Handler


def certificate(folder):
    """Makes the self-signed localhost certificate once and reuses it afterwards."""
    os.makedirs(folder, exist_ok=True)
    cert, key = os.path.join(folder, "cert.pem"), os.path.join(folder, "key.pem")
    if not os.path.exists(cert):
        subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "3650",
                        "-subj", "/CN=localhost", "-addext", "subjectAltName=DNS:localhost",
                        "-keyout", key, "-out", cert], check=True, capture_output=True)
    return cert, key


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8443)
    parser.add_argument("--token", default=None)
    parser.add_argument("--queue", default=None)
    parser.add_argument("--certs", default=os.path.expanduser("~/.cache/dravoria-stub"))
    args = parser.parse_args()
    token = args.token or "tbmp_" + secrets.token_urlsafe(32)
    queue = args.queue or tempfile.mkdtemp(prefix="dravoria-queue-")
    os.makedirs(queue, exist_ok=True)
    cert, key = certificate(args.certs)
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server = http.server.HTTPServer(("127.0.0.1", args.port), handler(Website(token, queue)))
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print("Website: https://localhost:%d\nToken: %s\nQueue: %s\nCertificate: %s" % (args.port, token, queue, cert), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
