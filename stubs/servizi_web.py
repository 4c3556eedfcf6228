#!/usr/bin/env python3
"""Stand-in for the two web services the program calls over HTTPS, which these machines cannot reach:

- a dyndns2 update server: GET /nic/update?hostname=<name>[&myip=<ip>] with basic authentication;
  it checks the credentials it was started with, records the address given (or the caller's) and
  answers "good <ip>" / "nochg <ip>", or "badauth" for wrong credentials;
- the update host: GET /manifest.json gives the manifest (version, minimum version, SHA-256 and
  address of the installer, on this same host) and GET /installer/BriroTia.exe the installer file.
  With --manomesso the installer served differs from the one the manifest describes.

    sh stubs/certificato_locale.sh localhost        # once, as root: makes and installs the certificate
    python3 stubs/servizi_web.py --utente casa --password segreta --versione 9.000 \\
        --installer /path/to/file --certificato stubs/locale.crt --chiave stubs/locale.key [--porta 8443]
In the program: DDNS "Server aggiornamento personalizzato" = localhost:8443 (with a hostname that is not
*.duckdns.org nor a known dyndns2 suffix); "urlmanifest" in cfg/cfg_autoaggiornamento_BriroTia.json =
https://localhost:8443/manifest.json.
"""
import argparse, base64, hashlib, json, ssl
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

record = {}


class Gestore(BaseHTTPRequestHandler):
    def do_GET(self):
        cfg = self.server.cfg
        indirizzo = urlparse(self.path)
        if indirizzo.path == "/nic/update":
            attese = "Basic " + base64.b64encode(f"{cfg.utente}:{cfg.password}".encode()).decode()
            if self.headers.get("Authorization") != attese:
                print("aggiornamento DDNS rifiutato: credenziali errate", flush=True)
                self.rispondi(401, "badauth", "text/plain")
                return
            parametri = parse_qs(indirizzo.query)
            nome = parametri.get("hostname", [""])[0]
            ip = parametri.get("myip", [self.client_address[0]])[0]
            esito = "nochg" if record.get(nome) == ip else "good"
            record[nome] = ip
            print(f"DDNS {nome} -> {ip} ({esito})", flush=True)
            self.rispondi(200, f"{esito} {ip}", "text/plain")
        elif indirizzo.path == "/manifest.json":
            host = self.headers.get("Host", f"localhost:{self.server.server_port}")
            manifest = {"versione": cfg.versione, "versioneminima": cfg.versioneminima,
                        "sha256installer": hashlib.sha256(cfg.contenuto).hexdigest(),
                        "urlinstaller": f"https://{host}/installer/BriroTia.exe"}
            self.rispondi(200, json.dumps(manifest), "application/json")
        elif indirizzo.path == "/installer/BriroTia.exe":
            dati = cfg.contenuto + (b"manomesso" if cfg.manomesso else b"")
            print(f"installer servito ({len(dati)} byte{', manomesso' if cfg.manomesso else ''})", flush=True)
            self.rispondi(200, dati, "application/octet-stream")
        else:
            self.rispondi(404, "non trovato", "text/plain")

    def rispondi(self, codice, corpo, tipo):
        dati = corpo if isinstance(corpo, bytes) else corpo.encode()
        self.send_response(codice)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(dati)))
        self.end_headers()
        self.wfile.write(dati)

    def log_message(self, *argomenti):
        pass


def main():
    parametri = argparse.ArgumentParser(description="Server dyndns2 e degli aggiornamenti di prova (HTTPS)")
    parametri.add_argument("--porta", type=int, default=8443)
    parametri.add_argument("--utente", required=True)
    parametri.add_argument("--password", required=True)
    parametri.add_argument("--versione", required=True)
    parametri.add_argument("--versioneminima", default="")
    parametri.add_argument("--installer", required=True, help="file servito come installer")
    parametri.add_argument("--manomesso", action="store_true")
    parametri.add_argument("--certificato", required=True)
    parametri.add_argument("--chiave", required=True)
    cfg = parametri.parse_args()
    with open(cfg.installer, "rb") as origine:
        cfg.contenuto = origine.read()
    server = ThreadingHTTPServer(("", cfg.porta), Gestore)
    server.cfg = cfg
    contesto = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    contesto.load_cert_chain(cfg.certificato, cfg.chiave)
    server.socket = contesto.wrap_socket(server.socket, server_side=True)
    print(f"servizi web di prova su https://*:{cfg.porta} (versione {cfg.versione})", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
