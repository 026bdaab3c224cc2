#!/usr/bin/env python3
"""Pengganti situs unduhan BraroRio (pembaruan.example dan shield.example) untuk stubs/mulai.sh.

Menyiapkan folder sajian dari berkas polos di stubs/situs: setiap feed/*.txt dipadatkan menjadi
feed/*.txt.gz, installer tiruan (Pemasang.cs) dikompilasi dengan mcs ke jalur "url" di
unduh/versi-windows.json, dan "sha256" yang kosong di sana diisi sidik installer itu (yang tidak
kosong dibiarkan, untuk mencoba sidik yang salah). Lalu menyajikannya lewat HTTPS statis.

Pakai: situs.py FOLDER_SAJIAN SERTIFIKAT KUNCI (melayani 127.0.0.1:443)
"""
import functools, gzip, hashlib, http.server, json, pathlib, shutil, ssl, subprocess, sys

stubs = pathlib.Path(__file__).resolve().parent
sajian, sertifikat, kunci = (pathlib.Path(a) for a in sys.argv[1:4])

shutil.rmtree(sajian, ignore_errors=True)
shutil.copytree(stubs / "situs", sajian)
for teks in (sajian / "feed").glob("*.txt"):
    teks.with_suffix(".txt.gz").write_bytes(gzip.compress(teks.read_bytes()))
berkas_versi = sajian / "unduh" / "versi-windows.json"
versi = json.loads(berkas_versi.read_text())
installer = sajian / versi["url"].lstrip("/")
subprocess.run(["mcs", "-nologo", f"-out:{installer}", str(stubs / "Pemasang.cs")], check=True)
if not versi["sha256"]:
    versi["sha256"] = hashlib.sha256(installer.read_bytes()).hexdigest()
    berkas_versi.write_text(json.dumps(versi, indent=2) + "\n")

server = http.server.ThreadingHTTPServer(
    ("127.0.0.1", 443), functools.partial(http.server.SimpleHTTPRequestHandler, directory=str(sajian)))
konteks = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
konteks.load_cert_chain(sertifikat, kunci)
server.socket = konteks.wrap_socket(server.socket, server_side=True)
print(f"situs tiruan: https://127.0.0.1:443/ menyajikan {sajian}", flush=True)
server.serve_forever()
