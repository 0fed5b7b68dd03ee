#!/usr/bin/env python3
# Stand-in for the SeldeRix update server (the fixed address in UpdateConfig.ManifestUri).
# Serves on 127.0.0.1 a manifest at /manifest.json and the package file of a folder (the first
# file by name). The manifest's size and SHA-256 are computed from that file on every request.
#
#   python3 stubs/UpdateServer/serve.py FOLDER VERSION [--port 8765] [--kbps N] [--wrong-hash]
#
# Point the designer at it in settings.json (~/.config/Dravonix/ReportDesigner/settings.json):
#   "UpdateManifestUrl": "http://127.0.0.1:8765/manifest.json"
# --kbps slows the download (to watch the progress or cancel it); --wrong-hash publishes a hash
# the package doesn't have (the designer must report it and remove the file).
import argparse, datetime, hashlib, http.server, json, os, platform, time

args = argparse.ArgumentParser()
args.add_argument("folder")
args.add_argument("version")
args.add_argument("--port", type=int, default=8765)
args.add_argument("--kbps", type=int, default=0)
args.add_argument("--wrong-hash", action="store_true")
args = args.parse_args()

# Same key as UpdateChecker.PlatformKey, e.g. "linux-x64".
ARCH = {"x86_64": "x64", "amd64": "x64", "aarch64": "arm64", "arm64": "arm64"}
OS = {"Linux": "linux", "Windows": "win", "Darwin": "osx"}
KEY = OS.get(platform.system(), "other") + "-" + ARCH.get(platform.machine().lower(), platform.machine().lower())


def package():
    name = sorted(f for f in os.listdir(args.folder) if os.path.isfile(os.path.join(args.folder, f)))[0]
    return name, os.path.join(args.folder, name)


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        name, path = package()
        if self.path == "/manifest.json":
            data = open(path, "rb").read()
            sha = hashlib.sha256(b"other" if args.wrong_hash else data).hexdigest()
            body = json.dumps({
                "version": args.version,
                "date": datetime.date.today().isoformat(),
                "notes": "Versión " + args.version + " servida por el servidor de prueba.",
                "packages": {KEY: {"url": f"http://127.0.0.1:{args.port}/{name}", "sizeBytes": len(data), "sha256": sha}},
            }).encode()
        elif self.path == "/" + name:
            body = open(path, "rb").read()
        else:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        step = args.kbps * 1024 // 10 if args.kbps > 0 else len(body) or 1
        try:
            for i in range(0, len(body), step):
                self.wfile.write(body[i:i + step])
                if args.kbps > 0:
                    time.sleep(0.1)
        except (BrokenPipeError, ConnectionResetError):
            pass  # the designer cancelled the download


print(f"Update server on http://127.0.0.1:{args.port}/manifest.json ({KEY}, version {args.version}, package {package()[0]})", flush=True)
http.server.ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
