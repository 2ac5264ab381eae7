#!/usr/bin/env python3
"""Stand-in for the game's update server (not the real one, which this project does not have).

Writes manifest.txt into FOLDER, in the format that src/TalreTo/Updater.cs reads: the data
version, the news and one row a file (relative '/' path, size, SHA-256), computed from the files
in FOLDER and its subfolders; then serves FOLDER over HTTP on 127.0.0.1 with python3's http.server.
"""
import argparse, functools, hashlib, http.server, os

MANIFEST = "manifest.txt"

def write_manifest(folder, version, news):
    rows = [f"version\t{version}"] + [f"news\t{line}" for line in news.splitlines()]
    for top, dirs, files in os.walk(folder):
        dirs.sort()
        for name in sorted(files):
            path = os.path.join(top, name)
            rel = os.path.relpath(path, folder).replace(os.sep, "/")
            if rel == MANIFEST:
                continue
            with open(path, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            rows.append(f"file\t{rel}\t{os.path.getsize(path)}\t{sha}")
    with open(os.path.join(folder, MANIFEST), "w", encoding="utf-8", newline="\n") as f:
        f.write("\n".join(rows) + "\n")

def main():
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("folder", help="the files to deliver, laid out as in the game folder")
    p.add_argument("--version", required=True, help="the data version the launcher shows")
    p.add_argument("--news", default="", help="the news text; one line a row")
    p.add_argument("--port", type=int, default=8000)
    a = p.parse_args()
    folder = os.path.abspath(a.folder)
    write_manifest(folder, a.version, a.news)
    handler = functools.partial(http.server.SimpleHTTPRequestHandler, directory=folder)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", a.port), handler)
    print(f"serving {folder} at http://127.0.0.1:{a.port}/", flush=True)
    server.serve_forever()

if __name__ == "__main__":
    main()
