#!/usr/bin/env python3
"""Stand-in for the update server that FunctionFdc's UpdateService asks: serves a folder over HTTP
on 127.0.0.1, as the server serves latest.json and the packages beside it. UPDATE_SERVER_URL
points the program at it, e.g. http://127.0.0.1:8090/.

    python3 update_server.py PORT FOLDER                  serves FOLDER
    python3 update_server.py publish FOLDER FILE VERSION  copies FILE into FOLDER and writes
                                                          FOLDER/latest.json naming it, its version
                                                          and its real SHA-256
"""
import datetime, functools, hashlib, http.server, json, os, shutil, sys


def publish(folder, file, version):
    os.makedirs(folder, exist_ok=True)
    name = os.path.basename(file)
    if os.path.abspath(file) != os.path.abspath(os.path.join(folder, name)):
        shutil.copyfile(file, os.path.join(folder, name))
    with open(os.path.join(folder, name), "rb") as f:
        sha256 = hashlib.sha256(f.read()).hexdigest()
    latest = {"updates": [{"file": name, "sha256": sha256, "version": version,
                           "timestamp": datetime.datetime.now(datetime.timezone.utc).isoformat()}]}
    with open(os.path.join(folder, "latest.json"), "w") as f:
        json.dump(latest, f, indent=2)
    print(f"latest.json: {name} {version} sha256 {sha256}")


def serve(port, folder):
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    print(f"Update server on http://127.0.0.1:{port}/ serving {folder}", flush=True)
    http.server.ThreadingHTTPServer(("127.0.0.1", int(port)), handler).serve_forever()


if __name__ == "__main__":
    if sys.argv[1] == "publish":
        publish(*sys.argv[2:5])
    else:
        serve(*sys.argv[1:3])
