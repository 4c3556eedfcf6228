/*
 * Manages a single pending hand-off of a file to a phone, with the shared session field guarded by
 * glolucchetto. Registration creates a one-time hex code and a ten-minute deadline. When a phone
 * connects, gestiscipontefnz checks that the session is still open and runs an ephemeral key
 * exchange bound to the code. The two sides then trade HMAC confirmations, so a peer without the
 * code fails. Only a matching phone confirmation marks the session used; the ticket, file header
 * and encrypted blocks follow, and the send waits for a "ricevuto" step.
 */
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;

namespace BriroTia;

// Ponte CreaLink: una sessione alla volta consegna un file al telefono che inquadra il QR
// (nspt:1:<ip>:47900:<codice>). Il codice vale una sola volta e scade dopo 10 minuti; chiave e conferma
// derivano dall'accordo X25519 e dal codice, cosi' chi non ha il codice viene rifiutato.
internal static partial class Trasferimento
{
    private const int glominutivaliditaponte = 10;
    /// <summary>
    /// 65536-byte read size; every block but the last is full, and the last one carries only the
    /// bytes read.
    /// </summary>
    private const int glodimensionebloccoponte = 64 * 1024;

    private sealed class SessionePonte
    {
        internal string Percorso = "";
        internal string Pacchetto = "";
        internal string Token = "";
        internal string Codice = "";
        internal DateTime Scadenza;
        /// <summary>
        /// Set once the phone's confirmation matches, so a second phone that completes the
        /// handshake afterwards is turned away.
        /// </summary>
        internal bool Usata;
        /// <summary>
        /// Assigned only after confirmation, so cancelling closes the stream of a delivery already
        /// under way and leaves a merely pending session with nothing to close.
        /// </summary>
        internal NetworkStream? Flusso;
    }

    private static SessionePonte? glosessioneponte;
    // File consegnati al telefono dall'avvio: la schermata conta quelli della propria sequenza.
    internal static int gloconsegneponte;

    // Registra la sessione del file e restituisce il codice monouso per il QR; sostituisce quella in attesa.
    internal static string RegistraSessionePontefnz(string percorsofile, string pacchetto, string token)
    {
        // Clears any previous session first, closing its stream if a delivery was running.
        AnnullaSessionePontefnz();
        SessionePonte sessione = new()
        {
            Percorso = percorsofile,
            Pacchetto = pacchetto,
            Token = token,
            Codice = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant(),
            Scadenza = DateTime.Now.AddMinutes(glominutivaliditaponte)
        };
        lock (glolucchetto)
        {
            glosessioneponte = sessione;
        }
        LogDiagnostico.Scrivifnz("Ponte", "sessione registrata", "OK", Path.GetFileName(percorsofile));
        return sessione.Codice;
    }

    internal static void AnnullaSessionePontefnz()
    {
        SessionePonte? sessione;
        lock (glolucchetto)
        {
            sessione = glosessioneponte;
            glosessioneponte = null;
        }
        if (sessione?.Flusso != null)
        {
            // Close errors are ignored; closing under a running send makes its next write or read
            // throw, which ends in the catch path.
            try { sessione.Flusso.Close(); } catch { }
            LogDiagnostico.Scrivifnz("Ponte", "sessione annullata", "OK", Path.GetFileName(sessione.Percorso));
        }
    }

    // Vero dalla registrazione finche' il file non e' consegnato, fallito, scaduto o annullato.
    internal static bool SessionePonteInCorsofnz()
    {
        lock (glolucchetto)
        {
            // A session already in use is never expired here, so a long transfer stays "in
            // progress" past its deadline.
            if (glosessioneponte != null && !glosessioneponte.Usata && DateTime.Now > glosessioneponte.Scadenza)
            {
                LogDiagnostico.Scrivifnz("Ponte", "sessione scaduta", "WARN", Path.GetFileName(glosessioneponte.Percorso));
                glosessioneponte = null;
            }
            return glosessioneponte != null;
        }
    }

    // Chiave di sessione e conferme dei due lati, dall'accordo e dal codice del QR.
    internal static (byte[] Chiave, string ConfermaPc, string ConfermaTelefono)? ChiaviPontefnz(Key chiave, string chiavepubblicaremota, string codice)
    {
        // The code is part of the derivation label, so both sides reach the same key only if they
        // hold the same code.
        byte[]? chiaveaes = Sicurezza.DerivaChiaveSessionefnz(chiave, chiavepubblicaremota, "BriroTia ponte " + codice);
        if (chiaveaes == null)
        {
            return null;
        }
        using HMACSHA256 hmac = new(chiaveaes);
        // Two HMACs of distinct labels under the session key let each side prove it has the key
        // without echoing the other's value.
        return (chiaveaes,
            Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("ponteBenvenuto"))),
            Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes("ponteConferma"))));
    }

    private static void gestiscipontefnz(NetworkStream flusso, MessaggioPonteSalve salve)
    {
        SessionePonte? sessione;
        lock (glolucchetto)
        {
            sessione = glosessioneponte;
            // This check and the key exchange run separately, so the session state is checked
            // again before it is claimed.
            if (sessione == null || sessione.Usata || DateTime.Now > sessione.Scadenza)
            {
                LogDiagnostico.Scrivifnz("Ponte", "collegamento telefono", "WARN", "nessuna sessione in attesa (codice gia' usato, scaduto o annullato)");
                return;
            }
        }
        using Key chiave = Sicurezza.CreaChiaveEffimerafnz();
        var chiavi = ChiaviPontefnz(chiave, salve.ChiavePubblica, sessione.Codice);
        if (chiavi == null)
        {
            return;
        }
        ProtocolloTrasferimento.scrivirigafnz(flusso, new MessaggioPonteBenvenuto
        {
            ChiavePubblica = Sicurezza.EsportaChiavePubblicafnz(chiave),
            ConfermaChiave = chiavi.Value.ConfermaPc
        });
        MessaggioPonteConferma? conferma = ProtocolloTrasferimento.leggirigafnz<MessaggioPonteConferma>(flusso);
        // FixedTimeEquals compares the UTF-8 bytes of the base64 texts and returns false for
        // different lengths.
        if (conferma == null || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(conferma.ConfermaChiave), Encoding.UTF8.GetBytes(chiavi.Value.ConfermaTelefono)))
        {
            LogDiagnostico.Scrivifnz("Ponte", "collegamento telefono", "WARN", "conferma della chiave errata: codice sbagliato");
            return;
        }
        lock (glolucchetto)
        {
            // During the handshake another phone may have claimed the session, or it may have been
            // replaced or cancelled.
            if (glosessioneponte != sessione || sessione.Usata)
            {
                return;
            }
            // Il codice vale una volta sola.
            sessione.Usata = true;
            sessione.Flusso = flusso;
        }
        bool consegnato = false;
        try
        {
            byte[] chiaveaes = chiavi.Value.Chiave;
            ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioPonteBiglietto { Pacchetto = sessione.Pacchetto, Token = sessione.Token });
            using FileStream origine = new(sessione.Percorso, FileMode.Open, FileAccess.Read);
            ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioPonteFile
            {
                NomeFile = Path.GetFileName(sessione.Percorso),
                Dimensione = origine.Length,
                DimBlocco = glodimensionebloccoponte
            });
            byte[] blocco = new byte[glodimensionebloccoponte];
            int letti;
            while ((letti = origine.Read(blocco, 0, blocco.Length)) > 0)
            {
                // For a 150000-byte file the frames carry 65536, 65536 and then a copied
                // 18928-byte slice.
                ProtocolloTrasferimento.scriviframefnz(flusso, Sicurezza.Cifrafnz(chiaveaes, letti == blocco.Length ? blocco : blocco.AsSpan(0, letti).ToArray()));
            }
            MessaggioPasso? passo = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioPasso>(flusso, chiaveaes);
            // A null reply or any step other than "ricevuto" counts as a failed delivery.
            consegnato = passo?.Passo == "ricevuto";
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Ponte", "invio al telefono", "ERRORE", eccezione.Message);
        }
        finally
        {
            lock (glolucchetto)
            {
                if (consegnato) gloconsegneponte++;
                // Clears the field only if no newer session was registered meanwhile.
                if (glosessioneponte == sessione) glosessioneponte = null;
            }
        }
        LogDiagnostico.Scrivifnz("Ponte", "invio al telefono", consegnato ? "OK" : "ERRORE", Path.GetFileName(sessione.Percorso));
        notificafnz(consegnato ? "Ponte CreaLink: " + Path.GetFileName(sessione.Percorso) + " consegnato al telefono" : "Ponte CreaLink: consegna non riuscita");
    }
}
