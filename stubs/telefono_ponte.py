#!/usr/bin/env python3
"""Stand-in for the DorlaFen phone app of the Ponte CreaLink (a device these machines lack).

It takes the text of the QR code shown by the program (nspt:1:<ip>:<port>:<code>), connects to the PC,
does the phone's side of the bridge exchange (ponteSalve, ponteBenvenuto, ponteConferma, then the
encrypted ponteBiglietto, ponteFile and the file's blocks) and saves the file and the ticket
(biglietto.json) in the folder it is given. It uploads nothing.

    python3 stubs/telefono_ponte.py 'nspt:1:10.250.1.1:47900:0123abcd...' /tmp/telefono
The QR text can be read from a screenshot with zbarimg (Debian package zbar-tools).
Needs the Python package cryptography (Debian: python3-cryptography).
"""
import base64, hashlib, hmac, json, os, socket, struct, sys

from cryptography.hazmat.primitives import hashes, serialization
from cryptography.hazmat.primitives.asymmetric.x25519 import X25519PrivateKey, X25519PublicKey
from cryptography.hazmat.primitives.ciphers.aead import AESGCM
from cryptography.hazmat.primitives.kdf.hkdf import HKDF


def leggi_riga(presa):
    riga = b""
    while not riga.endswith(b"\n"):
        byte = presa.recv(1)
        if not byte:
            raise ConnectionError("connessione chiusa dal PC")
        riga += byte
    return json.loads(riga)


def leggi_esatti(presa, quanti):
    dati = b""
    while len(dati) < quanti:
        parte = presa.recv(quanti - len(dati))
        if not parte:
            raise ConnectionError("connessione chiusa dal PC")
        dati += parte
    return dati


def leggi_frame(presa, chiave):
    lunghezza = struct.unpack(">i", leggi_esatti(presa, 4))[0]
    cifrato = leggi_esatti(presa, lunghezza)
    return AESGCM(chiave).decrypt(cifrato[:12], cifrato[12:], None)


def scrivi_frame(presa, chiave, oggetto):
    nonce = os.urandom(12)
    cifrato = nonce + AESGCM(chiave).encrypt(nonce, json.dumps(oggetto).encode(), None)
    presa.sendall(struct.pack(">i", len(cifrato)) + cifrato)


def main():
    if len(sys.argv) != 3:
        sys.exit(__doc__)
    parti = sys.argv[1].strip().split(":")
    if len(parti) != 5 or parti[0] != "nspt" or parti[1] != "1":
        sys.exit("testo QR non riconosciuto: " + sys.argv[1])
    _, _, ip, porta, codice = parti
    cartella = sys.argv[2]
    os.makedirs(cartella, exist_ok=True)

    privata = X25519PrivateKey.generate()
    pubblica = privata.public_key().public_bytes(serialization.Encoding.Raw, serialization.PublicFormat.Raw)
    with socket.create_connection((ip, int(porta)), timeout=30) as presa:
        presa.sendall((json.dumps({"tipo": "ponteSalve", "chiavePubblica": base64.b64encode(pubblica).decode()}) + "\n").encode())
        benvenuto = leggi_riga(presa)
        segreto = privata.exchange(X25519PublicKey.from_public_bytes(base64.b64decode(benvenuto["chiavePubblica"])))
        chiave = HKDF(algorithm=hashes.SHA256(), length=32, salt=None, info=("BriroTia ponte " + codice).encode()).derive(segreto)
        attesa = base64.b64encode(hmac.new(chiave, b"ponteBenvenuto", hashlib.sha256).digest()).decode()
        if not hmac.compare_digest(attesa, benvenuto.get("confermaChiave", "")):
            sys.exit("conferma del PC errata: codice del QR sbagliato")
        conferma = base64.b64encode(hmac.new(chiave, b"ponteConferma", hashlib.sha256).digest()).decode()
        presa.sendall((json.dumps({"tipo": "ponteConferma", "confermaChiave": conferma}) + "\n").encode())

        biglietto = json.loads(leggi_frame(presa, chiave))
        descrittore = json.loads(leggi_frame(presa, chiave))
        nome = os.path.basename(descrittore["nomeFile"])
        ricevuti = 0
        with open(os.path.join(cartella, nome), "wb") as uscita:
            while ricevuti < descrittore["dimensione"]:
                blocco = leggi_frame(presa, chiave)
                uscita.write(blocco)
                ricevuti += len(blocco)
        with open(os.path.join(cartella, "biglietto.json"), "w") as uscita:
            json.dump({"pacchetto": biglietto["pacchetto"], "token": biglietto["token"], "file": nome}, uscita)
        scrivi_frame(presa, chiave, {"passo": "ricevuto"})
    print(f"ricevuto {nome} ({ricevuti} byte), biglietto del pacchetto {biglietto['pacchetto']}")


if __name__ == "__main__":
    main()
