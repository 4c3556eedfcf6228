#!/usr/bin/env python3
"""Stand-in for a home router with UPnP (an Internet Gateway Device), for the tray item
"Apri porta sul router (UPnP)".

It answers SSDP M-SEARCH for the gateway on UDP 1900 (group 239.255.255.250) with the address of its
description, serves that description over HTTP, and handles the WANIPConnection:1 calls the program
makes (AddPortMapping, DeletePortMapping, GetExternalIPAddress), keeping the mappings it was given and
printing them as they change.

    python3 stubs/router_upnp.py [--porta 5000] [--esterno 198.51.100.7]
Run it on the same network (namespace) as the program; it stops with Ctrl-C.
"""
import argparse, re, socket, struct, threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

SERVIZIO = "urn:schemas-upnp-org:service:WANIPConnection:1"
DISPOSITIVO = "urn:schemas-upnp-org:device:InternetGatewayDevice:1"
mappature = {}


def descrizione():
    return f"""<?xml version="1.0"?>
<root xmlns="urn:schemas-upnp-org:device-1-0"><device><deviceType>{DISPOSITIVO}</deviceType>
<friendlyName>Router di prova</friendlyName><deviceList><device>
<deviceType>urn:schemas-upnp-org:device:WANDevice:1</deviceType><deviceList><device>
<deviceType>urn:schemas-upnp-org:device:WANConnectionDevice:1</deviceType><serviceList><service>
<serviceType>{SERVIZIO}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>
<controlURL>/controllo</controlURL><SCPDURL>/scpd.xml</SCPDURL></service></serviceList>
</device></deviceList></device></deviceList></device></root>"""


def campo(corpo, nome):
    trovato = re.search(f"<{nome}>([^<]*)</{nome}>", corpo)
    return trovato.group(1) if trovato else ""


class Gestore(BaseHTTPRequestHandler):
    def do_GET(self):
        self.rispondi(200, descrizione())

    def do_POST(self):
        corpo = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode()
        azione = self.headers.get("SOAPAction", "").strip('"').split("#")[-1]
        argomenti = ""
        if azione == "AddPortMapping":
            chiave = (campo(corpo, "NewExternalPort"), campo(corpo, "NewProtocol"))
            mappature[chiave] = (campo(corpo, "NewInternalClient"), campo(corpo, "NewInternalPort"),
                                 campo(corpo, "NewPortMappingDescription"), campo(corpo, "NewLeaseDuration"))
            print(f"aggiunta {chiave[1]} {chiave[0]} -> {mappature[chiave][0]}:{mappature[chiave][1]} "
                  f"({mappature[chiave][2]}, durata {mappature[chiave][3]} s)", flush=True)
        elif azione == "DeletePortMapping":
            chiave = (campo(corpo, "NewExternalPort"), campo(corpo, "NewProtocol"))
            if mappature.pop(chiave, None) is None:
                self.rispondi(500, "<s:Envelope><s:Body><s:Fault><faultstring>NoSuchEntryInArray</faultstring></s:Fault></s:Body></s:Envelope>")
                return
            print(f"rimossa {chiave[1]} {chiave[0]}", flush=True)
        elif azione == "GetExternalIPAddress":
            argomenti = f"<NewExternalIPAddress>{self.server.esterno}</NewExternalIPAddress>"
        else:
            self.rispondi(500, "<s:Envelope><s:Body><s:Fault><faultstring>Invalid Action</faultstring></s:Fault></s:Body></s:Envelope>")
            return
        print("mappature attive:", len(mappature), flush=True)
        self.rispondi(200, f'<?xml version="1.0"?><s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body>'
                           f'<u:{azione}Response xmlns:u="{SERVIZIO}">{argomenti}</u:{azione}Response></s:Body></s:Envelope>')

    def rispondi(self, codice, testo):
        dati = testo.encode()
        self.send_response(codice)
        self.send_header("Content-Type", "text/xml")
        self.send_header("Content-Length", str(len(dati)))
        self.end_headers()
        self.wfile.write(dati)

    def log_message(self, *argomenti):
        pass


def ssdp(porta):
    presa = socket.socket(socket.AF_INET, socket.SOCK_DGRAM, socket.IPPROTO_UDP)
    presa.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    presa.bind(("", 1900))
    presa.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP, struct.pack("4sl", socket.inet_aton("239.255.255.250"), socket.INADDR_ANY))
    while True:
        dati, mittente = presa.recvfrom(2048)
        testo = dati.decode(errors="replace")
        if not testo.startswith("M-SEARCH") or (DISPOSITIVO not in testo and "ssdp:all" not in testo):
            continue
        # L'indirizzo da cui il programma raggiunge il router.
        prova = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
        prova.connect(mittente)
        locale = prova.getsockname()[0]
        prova.close()
        risposta = (f"HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\nST: {DISPOSITIVO}\r\n"
                    f"USN: uuid:router-di-prova::{DISPOSITIVO}\r\nLOCATION: http://{locale}:{porta}/descrizione.xml\r\n\r\n")
        presa.sendto(risposta.encode(), mittente)


def main():
    parametri = argparse.ArgumentParser(description="Router UPnP di prova")
    parametri.add_argument("--porta", type=int, default=5000)
    parametri.add_argument("--esterno", default="198.51.100.7")
    argomenti = parametri.parse_args()
    server = ThreadingHTTPServer(("", argomenti.porta), Gestore)
    server.esterno = argomenti.esterno
    threading.Thread(target=ssdp, args=(argomenti.porta,), daemon=True).start()
    print(f"router UPnP di prova: SSDP su 1900, descrizione su http://*:{argomenti.porta}/descrizione.xml", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
