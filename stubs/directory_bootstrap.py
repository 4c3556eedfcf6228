#!/usr/bin/env python3
"""Stand-in for the bootstrap directory ("Bootstrap Aruba"), an outside server these machines cannot reach.

It keeps in memory the server cards that the program publishes and returns them, over HTTP:
POST <path> with a card (JSON object) stores it, replacing the card of the same device and network;
GET <path> returns the list of stored cards (JSON array). The program itself leaves out the cards
older than its expiry threshold.

    python3 stubs/directory_bootstrap.py [--porta 8470]
In the settings, "Bootstrap Aruba (opzionale)": Abilitato, URL endpoint http://<this machine>:8470/schede
"""
import argparse, json, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

schede = {}
lucchetto = threading.Lock()


class Gestore(BaseHTTPRequestHandler):
    def do_GET(self):
        with lucchetto:
            self.rispondi(200, json.dumps(list(schede.values())))

    def do_POST(self):
        try:
            scheda = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))))
            chiave = (scheda["idDispositivo"], scheda.get("idRete", ""))
        except (ValueError, KeyError, TypeError):
            self.rispondi(400, '{"errore":"scheda non valida"}')
            return
        with lucchetto:
            schede[chiave] = scheda
        print(f"scheda di {scheda.get('nomeDispositivo')} per la rete {scheda.get('nomeRete')}: "
              f"{scheda.get('indirizzoLocale')} {scheda.get('indirizzoDdns') or ''}", flush=True)
        self.rispondi(200, '{"esito":"ok"}')

    def rispondi(self, codice, testo):
        dati = testo.encode()
        self.send_response(codice)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(dati)))
        self.end_headers()
        self.wfile.write(dati)

    def log_message(self, *argomenti):
        pass


def main():
    parametri = argparse.ArgumentParser(description="Directory bootstrap di prova")
    parametri.add_argument("--porta", type=int, default=8470)
    porta = parametri.parse_args().porta
    print(f"directory bootstrap di prova su http://*:{porta}/schede", flush=True)
    ThreadingHTTPServer(("", porta), Gestore).serve_forever()


if __name__ == "__main__":
    main()
