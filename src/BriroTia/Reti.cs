/*
 * Keeps the list of networks in a JSON config file and answers network entry, info and block-list
 * requests over TCP, both as client and as server. All state sits in one lazily loaded object,
 * guarded by a single lock. Each change to it runs caricafnz first, then mutates under the lock,
 * then writes the whole file with salvafnz. Entry passwords are stored twice: as a salted PBKDF2
 * hash, used to check incoming attempts, and as a blob encrypted for the current Windows user,
 * used when the plain text must be sent on. Block lists and origin policies carry integer
 * versions, so hosts only take a value newer than the one they hold.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace BriroTia;

// ─────────────────────────────────────────────────────────────────────────────
// RETI — gestione delle reti (nome, password d'ingresso, contatori) su
// cfg\cfg_reti_BriroTia.json, e verifica password d'ingresso.
// ─────────────────────────────────────────────────────────────────────────────
static class Reti
{
    // PBKDF2 per le password d'ingresso: iterazioni forti (attesa una tantum)
    // e hash a lunghezza fissa + confronto a tempo costante per non rendere
    // possibile il confronto per prefissi.
    const int gloiterazionipbkdf2 = 210000;
    /// <summary>
    /// Length in bytes of the derived PBKDF2 output. It is also the length FixedTimeEquals compares
    /// against the stored hash.
    /// </summary>
    const int glodimensionehash = 32;
    /// <summary>
    /// Salt size in bytes. A fresh salt is drawn every time a password is set, so the same password
    /// gives a different stored hash in each network and on each host.
    /// </summary>
    const int glodimensionesalt = 16;
    /// <summary>
    /// Connect timeout shared by all three client calls below (entry, info and block list). Only
    /// the connect is bounded by it; the JSON exchange that follows has no timeout set here.
    /// </summary>
    const int glotimeoutconnessionemillisecondi = 2000;

    /// <summary>
    /// Guards gloretecfg and the Rete objects inside it. C# lock is re-entrant, so helpers that
    /// lock again, such as caricafnz called from generanomeunivocofnz, do not deadlock while a
    /// caller already holds it.
    /// </summary>
    static readonly object glolucchetto = new object();
    /// <summary>
    /// Null until the first caricafnz. After that it stays the single in-memory copy, and every
    /// salvafnz serializes exactly this object.
    /// </summary>
    static ContenutoRetiCfg gloretecfg = null;
    // Vero se il cfg esiste ma non si e' potuto leggere: in questa sessione non viene sovrascritto.
    static bool glocfgnonletto;

    // ── API delle reti locali ────────────────────────────────────────────────
    // Restituisce l'elenco reti nell'ordine pensato per l'auto-scelta: per
    // prima la predefinita, poi per ContatoreUso decrescente, in parità la più
    // recente per UltimoUso.
    internal static List<Rete> ElencoOrdinatofnz()
    {
        // ToList copies only the references, so callers get the same Rete instances held in the
        // config. Methods such as RegistraUsofnz rely on this to change entries that came from
        // this list.
        caricafnz();
        lock (glolucchetto)
        {
            // OrderByDescending on a bool puts true first. UltimoUso is a sortable
            // "yyyy-MM-ddTHH:mm:ss" string, so the descending string order is also newest first.
            // An empty UltimoUso, as on a new network, sorts after any stamp.
            return gloretecfg.Elenco
                .OrderByDescending(r => r.Predefinita)
                .ThenByDescending(r => r.ContatoreUso)
                .ThenByDescending(r => r.UltimoUso)
                .ToList();
        }
    }

    // Crea una nuova rete locale. Se predefinita, azzera il flag
    // sulle altre. Se idesistente è valorizzato la rete riusa quell'Id e non
    // è proprietaria; altrimenti riceve un Id nuovo ed è proprietaria.
    internal static Rete CreaRetefnz(string nome, bool richiedepasswordingresso, string passwordingresso, bool predefinita, string idesistente = null)
    {
        caricafnz();
        string salt = "";
        string hash = "";
        string cifrata = "";
        // Hashing and DPAPI encryption run before the lock is taken. The derivation takes 210000
        // iterations, and this keeps other callers from waiting on it.
        if (richiedepasswordingresso)
        {
            byte[] bytesalt = RandomNumberGenerator.GetBytes(glodimensionesalt);
            byte[] bytehash = calcolahashfnz(passwordingresso, bytesalt);
            salt = Convert.ToBase64String(bytesalt);
            hash = Convert.ToBase64String(bytehash);
            cifrata = cifrapasswordfnz(passwordingresso);
        }

        lock (glolucchetto)
        {
            // The name is made unique inside the lock, so two concurrent creations cannot both
            // pick the same free name.
            string nomesicuro = generanomeunivocofnz(nome);
            var rete = new Rete
            {
                Id = !string.IsNullOrWhiteSpace(idesistente) ? idesistente! : Guid.NewGuid().ToString("N"),
                Nome = nomesicuro,
                RichiedePasswordIngresso = richiedepasswordingresso,
                SaltPasswordIngresso = salt,
                HashPasswordIngresso = hash,
                PasswordIngressoCifrata = cifrata,
                Proprietaria = string.IsNullOrWhiteSpace(idesistente),
                Predefinita = predefinita,
                ContatoreUso = 0,
                UltimoUso = "",
            };
            // The new network is added after the reset loop, so it ends up as the only default.
            if (predefinita)
            {
                foreach (Rete altra in gloretecfg.Elenco)
                {
                    altra.Predefinita = false;
                }
            }
            gloretecfg.Elenco.Add(rete);
            salvafnz();
            LogDiagnostico.Scrivifnz("Reti", "creazione rete", "OK", nomesicuro);
            return rete;
        }
    }

    // Adotta nel cfg locale una rete pubblicata dal server, dopo .entrainrete verificato:
    // cerca per Id, altrimenti crea sintetica con proprietaria=false. Se il server ha
    // inviato una policy origine con versione valida, la adotta.
    internal static Rete EntraInReteRemotafnz(
        string ipserver, string idrete, string nomerete, bool richiedepasswordingresso,
        string password, bool usasempre)
    {
        // The remote server must accept the password before anything is written locally. On
        // refusal or any network error, nothing changes and null is returned.
        if (!VerificaPasswordRetefnz(ipserver, idrete, password,
                out int policyorigine, out int versionepolicyorigine))
        {
            return null;
        }
        caricafnz();
        Rete esistente = null;
        if (!string.IsNullOrWhiteSpace(idrete))
        {
            lock (glolucchetto)
            {
                // Matching is by Id only. A network with the same name but a different Id is not
                // reused; it leads to a new entry whose name gets a " (n)" suffix.
                esistente = gloretecfg.Elenco.FirstOrDefault(r => r.Id == idrete);
            }
        }
        if (esistente != null)
        {
            lock (glolucchetto)
            {
                // Passing the existing entry as the exclusion stops it from clashing with its own
                // current name.
                esistente.Nome = generanomeunivocofnz(nomerete, esistente);
                esistente.RichiedePasswordIngresso = richiedepasswordingresso;
                if (richiedepasswordingresso)
                {
                    // The password the server just accepted is re-hashed with a fresh local salt.
                    // The local check (VerificaPasswordIngressofnz) then accepts the same password
                    // if this host later serves the network.
                    byte[] sale = RandomNumberGenerator.GetBytes(glodimensionesalt);
                    esistente.SaltPasswordIngresso = Convert.ToBase64String(sale);
                    esistente.HashPasswordIngresso = Convert.ToBase64String(calcolahashfnz(password, sale));
                    esistente.PasswordIngressoCifrata = cifrapasswordfnz(password);
                }
                else
                {
                    esistente.SaltPasswordIngresso = "";
                    esistente.HashPasswordIngresso = "";
                    esistente.PasswordIngressoCifrata = "";
                }
                // When usasempre is false, the current default flags are left as they are.
                if (usasempre)
                {
                    foreach (Rete rete in gloretecfg.Elenco)
                    {
                        rete.Predefinita = (rete == esistente);
                    }
                }
                salvafnz();
            }
            // Called after the lock is released. RegistraUsofnz takes the lock itself and saves a
            // second time.
            RegistraUsofnz(esistente);
            // A version of 0 means the server sent no usable policy. Any local policy is then
            // kept.
            if (versionepolicyorigine > 0)
            {
                AdottaPolicyOrigineWirefnz(esistente, policyorigine, versionepolicyorigine);
            }
            return esistente;
        }
        // The server's Id is passed on, so the new entry keeps that Id and is marked not owned.
        // usasempre becomes its default flag.
        Rete sintetica = CreaRetefnz(nomerete, richiedepasswordingresso, password, usasempre, idrete);
        RegistraUsofnz(sintetica);
        if (versionepolicyorigine > 0)
        {
            AdottaPolicyOrigineWirefnz(sintetica, policyorigine, versionepolicyorigine);
        }
        return sintetica;
    }

    // Confronta in tempo costante l'hash della password ricevuta con quello della rete.
    internal static bool VerificaPasswordIngressofnz(Rete rete, string passwordtentativo)
    {
        // Networks without a password accept any attempt, including null. Their salt and hash
        // fields are empty strings and are never decoded.
        if (!rete.RichiedePasswordIngresso)
        {
            return true;
        }
        byte[] sale = Convert.FromBase64String(rete.SaltPasswordIngresso);
        byte[] attesa = Convert.FromBase64String(rete.HashPasswordIngresso);
        byte[] calcolato = calcolahashfnz(passwordtentativo, sale);
        // FixedTimeEquals also returns false when the two lengths differ, for example if the
        // stored hash is not 32 bytes.
        return CryptographicOperations.FixedTimeEquals(attesa, calcolato);
    }

    // Password d'ingresso in chiaro, decifrata col DPAPI della sessione utente
    // (sul cfg_reti è scritta solo cifrata). Vuota se la rete non la richiede
    // o se il blob non esiste.
    internal static string ChiavePairingRetefnz(Rete rete)
    {
        // The blob is encrypted with DataProtectionScope.CurrentUser, so only the same Windows
        // user can decrypt it.
        if (!rete.RichiedePasswordIngresso || string.IsNullOrEmpty(rete.PasswordIngressoCifrata))
        {
            return "";
        }
        try
        {
            byte[] blob = Convert.FromBase64String(rete.PasswordIngressoCifrata);
            byte[] chiaro = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
            string testo = Encoding.UTF8.GetString(chiaro);
            // Only the byte array is wiped. The returned string stays in managed memory.
            CryptographicOperations.ZeroMemory(chiaro);
            return testo;
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Reti", "decifratura password ingresso", "ERRORE", ex.Message);
            // A decryption failure gives the same empty string as "no password", so callers cannot
            // tell the two apart.
            return "";
        }
    }

    /// <summary>
    /// Encrypts the password with DPAPI for the current user and returns the blob as Base64. The
    /// finally block wipes the UTF-8 bytes even when Protect throws; the exception still reaches
    /// the caller.
    /// </summary>
    static string cifrapasswordfnz(string password)
    {
        byte[] chiaro = Encoding.UTF8.GetBytes(password);
        byte[] blob;
        try
        {
            blob = ProtectedData.Protect(chiaro, null, DataProtectionScope.CurrentUser);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(chiaro);
        }
        return Convert.ToBase64String(blob);
    }

    /// <summary>
    /// Increments the use counter and stamps the local time. Both feed the ordering in
    /// ElencoOrdinatofnz.
    /// </summary>
    internal static void RegistraUsofnz(Rete rete)
    {
        caricafnz();
        lock (glolucchetto)
        {
            rete.ContatoreUso++;
            // This format sorts lexically in time order, which the ThenByDescending on UltimoUso
            // depends on.
            rete.UltimoUso = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            salvafnz();
        }
    }

    // Porta il flag RichiedePasswordTrasferimento della rete sul valore passato
    // e persiste subito sul cfg. Scrive SEMPRE, anche con lo stesso valore di
    // prima.
    internal static void ImpostaRichiedePasswordTrasferimentofnz(Rete rete, bool richiede)
    {
        caricafnz();
        lock (glolucchetto)
        {
            rete.RichiedePasswordTrasferimento = richiede;
            salvafnz();
        }
    }

    /// <summary>
    /// Sets the stored origine policy. The version goes up only when this host is the active server
    /// or the owner, so a change made on a joined network is not announced as newer to other hosts.
    /// </summary>
    internal static void ImpostaPolicyOrigineFilefnz(Rete rete, PolicyOrigineFileRete valore)
    {
        caricafnz();
        lock (glolucchetto)
        {
            rete.PolicyOrigineFileRete = valore;
            if (RuoloServer.EAttivofnz(rete.Nome) || rete.Proprietaria)
            {
                rete.VersionePolicyOrigine++;
            }
            salvafnz();
        }
    }

    /// <summary>
    /// Makes the given network the only default. Matching is by reference, so an instance not in
    /// the list leaves every flag false.
    /// </summary>
    internal static void ImpostaPredefinitafnz(Rete rete)
    {
        caricafnz();
        lock (glolucchetto)
        {
            foreach (Rete r in gloretecfg.Elenco)
            {
                r.Predefinita = (r == rete);
            }
            salvafnz();
        }
    }

    /// <summary>
    /// Only the active server may rename. On other hosts this is a silent no-op.
    /// </summary>
    internal static void RinominaRetefnz(Rete rete, string nuovonome)
    {
        if (!RuoloServer.EAttivofnz(rete.Nome))
        {
            return;
        }
        caricafnz();
        string nomevecchio;
        string nomenuovo;
        lock (glolucchetto)
        {
            nomevecchio = rete.Nome;
            nomenuovo = generanomeunivocofnz(nuovonome, rete);
            rete.Nome = nomenuovo;
            // Done under the lock and before saving. RuoloServer is queried by name
            // (EAttivofnz(rete.Nome)), so its state has to follow the new name.
            RuoloServer.RinominaRetefnz(nomevecchio, nomenuovo);
            salvafnz();
        }
        LogDiagnostico.Scrivifnz("Reti", "rinomina rete", "OK", nomevecchio + " -> " + nomenuovo);
    }

    /// <summary>
    /// Only the active server may change the password. Turning the password off also clears the
    /// salt, the hash and the encrypted copy.
    /// </summary>
    internal static void CambiaPasswordIngressofnz(Rete rete, bool richiedepasswordingresso, string nuovapassword)
    {
        if (!RuoloServer.EAttivofnz(rete.Nome))
        {
            return;
        }
        caricafnz();
        lock (glolucchetto)
        {
            rete.RichiedePasswordIngresso = richiedepasswordingresso;
            if (richiedepasswordingresso)
            {
                byte[] sale = RandomNumberGenerator.GetBytes(glodimensionesalt);
                byte[] hash = calcolahashfnz(nuovapassword, sale);
                rete.SaltPasswordIngresso = Convert.ToBase64String(sale);
                rete.HashPasswordIngresso = Convert.ToBase64String(hash);
                rete.PasswordIngressoCifrata = cifrapasswordfnz(nuovapassword);
            }
            else
            {
                rete.SaltPasswordIngresso = "";
                rete.HashPasswordIngresso = "";
                rete.PasswordIngressoCifrata = "";
            }
            salvafnz();
        }
        LogDiagnostico.Scrivifnz("Reti", "cambio password ingresso", "OK", rete.Nome);
    }

    /// <summary>
    /// Does nothing unless this host is the active server and the id is not empty.
    /// </summary>
    internal static void BloccaDispositivofnz(Rete rete, string iddispositivo)
    {
        if (!RuoloServer.EAttivofnz(rete.Nome) || string.IsNullOrEmpty(iddispositivo))
        {
            return;
        }
        caricafnz();
        lock (glolucchetto)
        {
            // An id already on the list returns early, so VersioneBlocchi rises only on a real
            // change. Example: blocking the same device twice leaves the version at n+1, not n+2.
            if (rete.DispositiviBloccati.Contains(iddispositivo))
            {
                return;
            }
            rete.DispositiviBloccati.Add(iddispositivo);
            rete.VersioneBlocchi++;
            salvafnz();
        }
        LogDiagnostico.Scrivifnz("Reti", "blocco dispositivo", "OK", rete.Nome + ": " + iddispositivo);
    }

    /// <summary>
    /// Removes a device from the block list. Only the active server may do this, and the version
    /// rises only if the id was actually present.
    /// </summary>
    internal static void SbloccaDispositivofnz(Rete rete, string iddispositivo)
    {
        if (!RuoloServer.EAttivofnz(rete.Nome))
        {
            return;
        }
        caricafnz();
        lock (glolucchetto)
        {
            if (!rete.DispositiviBloccati.Remove(iddispositivo))
            {
                return;
            }
            rete.VersioneBlocchi++;
            salvafnz();
        }
        LogDiagnostico.Scrivifnz("Reti", "sblocco dispositivo", "OK", rete.Nome + ": " + iddispositivo);
    }

    /// <summary>
    /// Stores the received list object and version as given, without comparing them to the current
    /// version. Any version check is up to the caller.
    /// </summary>
    internal static void ImpostaBlocchiRicevutifnz(Rete rete, List<string> elenco, int versione)
    {
        caricafnz();
        lock (glolucchetto)
        {
            rete.DispositiviBloccati = elenco;
            rete.VersioneBlocchi = versione;
            salvafnz();
        }
    }

    // True se la policy origine locale della rete è stata aggiornata: la si
    // adotta solo con versione valida e più recente di quella conosciuta.
    internal static bool AdottaPolicyOrigineRicevutafnz(Rete rete, PolicyOrigineFileRete valore, int versione)
    {
        // Versions start at 1. A version of 0 or below means no policy was sent.
        if (versione <= 0)
        {
            return false;
        }
        // Values outside Copia and Taglia are rejected, so an unknown policy is never stored.
        if (valore != PolicyOrigineFileRete.Copia && valore != PolicyOrigineFileRete.Taglia)
        {
            return false;
        }
        caricafnz();
        bool adottata = false;
        lock (glolucchetto)
        {
            // Only a strictly newer version wins. Example: local v3 with v3 received is ignored,
            // while v4 received is stored and returns true.
            if (versione > rete.VersionePolicyOrigine)
            {
                rete.PolicyOrigineFileRete = valore;
                rete.VersionePolicyOrigine = versione;
                salvafnz();
                adottata = true;
            }
        }
        if (adottata)
        {
            LogDiagnostico.Scrivifnz("Reti", "adozione policy origine rete", "OK",
                rete.Nome + ": " + valore + " v" + versione);
        }
        return adottata;
    }

    // Conversione intera wire: Copia=0/Taglia=1 con la relativa versione;
    // (0, 0) se la policy non è nota o non ha versione.
    internal static (int valore, int versione) PolicyOrigineWirefnz(Rete rete)
    {
        // On the authoritative side (active server or owner), the value comes from the effective
        // setting in Impostazioni, not from the stored field. Example: version 5 with Taglia in
        // effect gives (1, 5).
        if (RuoloServer.EAttivofnz(rete.Nome) || rete.Proprietaria)
        {
            if (rete.VersionePolicyOrigine <= 0)
            {
                return (0, 0);
            }
            bool taglia = Impostazioni.PolicyOrigineEffettivafnz(rete.Nome) == PolicyOrigineFile.Taglia;
            return (taglia ? 1 : 0, rete.VersionePolicyOrigine);
        }
        // On other hosts, the value last adopted is passed on only if it is valid and has a
        // version.
        if (rete.VersionePolicyOrigine > 0
            && (rete.PolicyOrigineFileRete == PolicyOrigineFileRete.Copia
                || rete.PolicyOrigineFileRete == PolicyOrigineFileRete.Taglia))
        {
            bool taglia = rete.PolicyOrigineFileRete == PolicyOrigineFileRete.Taglia;
            return (taglia ? 1 : 0, rete.VersionePolicyOrigine);
        }
        return (0, 0);
    }

    /// <summary>
    /// Decodes the wire integer: 1 means Taglia, and any other value means Copia. Version checks
    /// are left to AdottaPolicyOrigineRicevutafnz.
    /// </summary>
    internal static bool AdottaPolicyOrigineWirefnz(Rete rete, int valore, int versione)
    {
        return AdottaPolicyOrigineRicevutafnz(rete, valore == 1
            ? PolicyOrigineFileRete.Taglia
            : PolicyOrigineFileRete.Copia, versione);
    }

    /// <summary>
    /// Applies a policy announced by another host. The network is looked up by Id first and by name
    /// only if the Id fails.
    /// </summary>
    internal static bool AdottaPolicyOrigineAnnunciofnz(string idrete, string nomerete, int valore, int versione)
    {
        if (versione <= 0)
        {
            return false;
        }
        List<Rete> retilocali = ElencoOrdinatofnz();
        Rete rete = null;
        if (!string.IsNullOrEmpty(idrete))
        {
            rete = retilocali.FirstOrDefault(r => r.Id == idrete);
        }
        if (rete == null && !string.IsNullOrEmpty(nomerete))
        {
            // With the name fallback, the first match in ElencoOrdinatofnz order wins, so a
            // default network with that name is picked first.
            rete = retilocali.FirstOrDefault(r => r.Nome == nomerete);
        }
        if (rete == null)
        {
            return false;
        }
        return AdottaPolicyOrigineWirefnz(rete, valore, versione);
    }

    /// <summary>
    /// Removes the network by reference. If the instance is not in the list, the file is still
    /// rewritten and the deletion is still logged.
    /// </summary>
    internal static void EliminaRetefnz(Rete rete)
    {
        caricafnz();
        lock (glolucchetto)
        {
            gloretecfg.Elenco.Remove(rete);
            salvafnz();
        }
        LogDiagnostico.Scrivifnz("Reti", "eliminazione rete", "OK", rete.Nome);
    }

    // ── Helper interni ───────────────────────────────────────────────────────
    static string generanomeunivocofnz(string nomedesiderato, Rete escludi = null)
    {
        caricafnz();
        // Il confronto di collisione considera tutte le reti del cfg tranne
        // 'escludi' (la rete in mutazione).
        if (!gloretecfg.Elenco.Any(r => r != escludi && r.Nome == nomedesiderato))
        {
            return nomedesiderato;
        }
        // Suffixes start at 2. Example: with "Casa" and "Casa (2)" taken, the loop tries "Casa
        // (2)" and then returns "Casa (3)".
        int progressivo = 2;
        string candidato;
        do
        {
            candidato = nomedesiderato + " (" + progressivo + ")";
            progressivo++;
        } while (gloretecfg.Elenco.Any(r => r != escludi && r.Nome == candidato));
        return candidato;
    }

    // Hash dell'autenticazione di rete: l'accesso di rete va fortificato —
    // le password di rete possono essere corte.
    static byte[] calcolahashfnz(string password, byte[] salt)
    {
        // PBKDF2 with SHA-256 and a fixed iteration count. Changing the count or the output length
        // makes all stored hashes stop matching.
        using var derivatore = new Rfc2898DeriveBytes(password, salt, gloiterazionipbkdf2, HashAlgorithmName.SHA256);
        return derivatore.GetBytes(glodimensionehash);
    }

    static void caricafnz()
    {
        // The whole load runs under the lock, so concurrent first callers read the file only once.
        lock (glolucchetto)
        {
            if (gloretecfg != null)
            {
                return;
            }
            string percorso = Path.Combine(
                Comuni.CartellaDatifnz(),
                "cfg",
                "cfg_reti_BriroTia.json"
            );

            ContenutoRetiCfg lista = null;
            try
            {
                if (File.Exists(percorso))
                {
                    // Deserialize returns null for a JSON "null" body. That case, like a missing
                    // file, falls through to an empty config.
                    lista = System.Text.Json.JsonSerializer.Deserialize<ContenutoRetiCfg>(File.ReadAllText(percorso));
                }
            }
            catch (Exception ex)
            {
                LogDiagnostico.Scrivifnz("Reti", "lettura cfg reti", "ERRORE", ex.Message);
                // A read or parse error marks the file as unreadable. The session then runs on an
                // empty list, and salvafnz refuses to overwrite the file.
                glocfgnonletto = true;
            }
            if (lista == null)
            {
                lista = new ContenutoRetiCfg();
            }

            // Migrazione: file obsoleti senza campo Id ricevono Guid al primo caricamento.
            bool qualcheModifica = false;
            foreach (Rete rete in lista.Elenco)
            {
                if (string.IsNullOrEmpty(rete.Id))
                {
                    rete.Id = Guid.NewGuid().ToString("N");
                    qualcheModifica = true;
                }
            }
            // Assigned before salvafnz, which serializes gloretecfg, so the migrated Ids are what
            // gets written.
            gloretecfg = lista;
            if (qualcheModifica)
            {
                salvafnz();
            }
        }
    }

    /// <summary>
    /// Callers hold the lock. This method does not take it.
    /// </summary>
    static void salvafnz()
    {
        // Keeps an unreadable config from being replaced by the empty in-memory list.
        if (glocfgnonletto)
        {
            LogDiagnostico.Scrivifnz("Reti", "salvataggio cfg reti", "ERRORE", "cfg illeggibile al caricamento: non sovrascritto");
            return;
        }
        string percorso = Path.Combine(
            Comuni.CartellaDatifnz(),
            "cfg",
            "cfg_reti_BriroTia.json"
        );
        try
        {
            string json = System.Text.Json.JsonSerializer.Serialize(
                gloretecfg,
                new System.Text.Json.JsonSerializerOptions { WriteIndented = true }
            );
            // Errors are only logged. Callers keep their in-memory changes with no sign that the
            // file was not updated.
            PersistenzaFile.ScriviTestoAtomicofnz(percorso, json);
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Reti", "salvataggio cfg reti", "ERRORE", ex.Message);
        }
    }

    // ── Ingresso REMOTO ──────────────────────────────────────────────────────
    // Interroga la porta 47900 (server_rete) dell'host indicato inviando Id
    // rete, password e Id dispositivo. True se il server consente l'ingresso;
    // restituisce inoltre la policy origine annunciata dal server.
    internal static bool VerificaPasswordRetefnz(
        string ipserver, string idrete, string password,
        out int policyorigine, out int versionepolicyorigine)
    {
        policyorigine = 0;
        versionepolicyorigine = 0;
        // Disposed when the method returns, including on timeout. The NetworkStream below does not
        // own the socket, so this using is what closes it.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            var connattesa = socket.BeginConnect(ipserver, Trasferimento.gloportatrasferimento, null, null);
            // WaitOne returns false on timeout. The Connected check also covers a connect that
            // finished but failed.
            if (!connattesa.AsyncWaitHandle.WaitOne(glotimeoutconnessionemillisecondi) || !socket.Connected)
            {
                return false;
            }
            socket.EndConnect(connattesa);
            using var flusso = new NetworkStream(socket, false);
            // The password is sent as given, inside the JSON request, together with this device's
            // Id so the server can check its block list.
            ProtocolloTrasferimento.scrivijsonfnz(flusso, new RichiestaIngressoRete
            {
                IdRete = idrete,
                Password = password,
                IdDispositivo = Identita.LeggiIdDispositivofnz(),
            });
            RispostaIngressoRete risposta = ProtocolloTrasferimento.leggijsonfnz<RispostaIngressoRete>(flusso);
            // The out values are filled whenever a response arrives, even if entry is refused.
            // EntraInReteRemotafnz reads them only on success.
            if (risposta != null)
            {
                policyorigine = risposta.PolicyOrigine;
                versionepolicyorigine = risposta.VersionePolicyOrigine;
            }
            // True only if a response arrived and its Esito is true. A missing response counts as
            // refused.
            return risposta?.Esito == true;
        }
        catch (Exception ex)
        {
            // Rete non raggiungibile o risposta non valida: nessun dettaglio oltre a
            // quello strettamente necessario.
            LogDiagnostico.Scrivifnz("Reti", "verifica ingresso rete", "WARN", ex.Message);
            return false;
        }
    }

    // Lato server di .entrainrete: consente l'ingresso solo se la rete esiste,
    // questo host ne è il server attivo, il dispositivo non è bloccato e la
    // password è corretta.
    internal static void GestisciRichiestaIngressofnz(NetworkStream flusso, RichiestaIngressoRete richiesta)
    {
        bool esito = false;
        // Looked up by Id. A request for an unknown Id, or for a network this host does not
        // actively serve, is refused.
        Rete rete = ElencoOrdinatofnz().FirstOrDefault(r => r.Id == richiesta.IdRete);
        if (rete != null && RuoloServer.EAttivofnz(rete.Nome))
        {
            // Un dispositivo già escluso/revocato non può rientrare con una password
            // anche corretta.
            esito = !(!string.IsNullOrEmpty(richiesta.IdDispositivo)
                        && rete.DispositiviBloccati.Contains(richiesta.IdDispositivo))
                    && VerificaPasswordIngressofnz(rete, richiesta.Password);
        }
        (int policyorigine, int versionepolicyorigine) =
            rete == null ? (0, 0) : PolicyOrigineWirefnz(rete);
        // The network name and the policy are sent even when entry is refused.
        ProtocolloTrasferimento.scrivijsonfnz(flusso, new RispostaIngressoRete
        {
            Esito = esito,
            Nome = rete?.Nome,
            PolicyOrigine = policyorigine,
            VersionePolicyOrigine = versionepolicyorigine,
        });
        LogDiagnostico.Scrivifnz("Reti", "risposta ingresso rete", "OK",
            richiesta.IdRete + ": " + (esito ? "consentito" : "negato"));
    }

    // ── Ricerca reti condivise in LAN ────────────────────────────────────────
    // Interroga .infocondivisione (porta 47900) di UN host: il nome della rete
    // si legge anche senza password. Ritorna null se l'host non risponde entro
    // il timeout o non espone alcuna rete.
    internal static ReteScoperta InterrogaInfoRetefnz(string ipserver)
    {
        // Same connect-with-timeout pattern as VerificaPasswordRetefnz. Any failure returns null,
        // so an unreachable host looks the same as one with no network.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            var connattesa = socket.BeginConnect(ipserver, Trasferimento.gloportatrasferimento, null, null);
            if (!connattesa.AsyncWaitHandle.WaitOne(glotimeoutconnessionemillisecondi) || !socket.Connected)
            {
                return null;
            }
            socket.EndConnect(connattesa);
            using var flusso = new NetworkStream(socket, false);
            ProtocolloTrasferimento.scrivijsonfnz(flusso, new RichiestaInfoRete());
            RispostaInfoRete risposta = ProtocolloTrasferimento.leggijsonfnz<RispostaInfoRete>(flusso);
            if (risposta == null || risposta.NessunaRete)
            {
                return null;
            }
            // Missing fields become empty strings. The display name goes through RuoloServer only
            // when an Id is present.
            string nomerete = risposta.Nome ?? "";
            string idrete = risposta.IdRete ?? "";
            return new ReteScoperta
            {
                Nome = nomerete,
                NomeVisualizzato = !string.IsNullOrEmpty(idrete)
                    ? RuoloServer.NomeVisualizzatoRetefnz(idrete, nomerete)
                    : nomerete,
                Id = idrete,
                RichiedePasswordIngresso = risposta.RichiedePasswordIngresso,
                IpServer = ipserver,
                UltimoVisto = DateTime.Now,
            };
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Reti", "interrogazione info rete", "WARN", ex.Message);
            return null;
        }
    }

    // Lato server di .infocondivisione: risponde con la prima rete di cui
    // questo host è server attivo. Non modifica le reti locali.
    internal static void GestisciRichiestaInfofnz(NetworkStream flusso)
    {
        // With several actively served networks, the first in ElencoOrdinatofnz order is reported,
        // so the default wins.
        Rete rete = ElencoOrdinatofnz().FirstOrDefault(r => RuoloServer.EAttivofnz(r.Nome));

        (int policyorigine, int versionepolicyorigine) = rete == null ? (0, 0) : PolicyOrigineWirefnz(rete);
        RispostaInfoRete risposta = rete == null
            ? new RispostaInfoRete { NessunaRete = true }
            : new RispostaInfoRete
            {
                NessunaRete = false,
                Nome = rete.Nome,
                IdRete = rete.Id,
                RichiedePasswordIngresso = rete.RichiedePasswordIngresso,
                PolicyOrigine = policyorigine,
                VersionePolicyOrigine = versionepolicyorigine,
            };
        ProtocolloTrasferimento.scrivijsonfnz(flusso, risposta);
        LogDiagnostico.Scrivifnz("Reti", "risposta info rete", "OK", rete != null ? rete.Nome : "nessuna rete condivisa come server");
    }

    // ── Lista nera via porta 47900 ───────────────────────────────────────────
    // Interroga .listablocchi di UN altro host. Null se non risponde o se la
    // risposta non è autorevole: in quel caso il chiamante non sostituisce il
    // proprio stato locale.
    internal static (List<string> Elenco, int Versione)? RichiediListaBlocchifnz(string ipserver, string idrete)
    {
        // Asks another host for its block list and version. Only an authoritative reply is
        // returned; a timeout, an error or a non-authoritative reply gives null.
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            var connattesa = socket.BeginConnect(ipserver, Trasferimento.gloportatrasferimento, null, null);
            if (!connattesa.AsyncWaitHandle.WaitOne(glotimeoutconnessionemillisecondi) || !socket.Connected)
            {
                return null;
            }
            socket.EndConnect(connattesa);
            using var flusso = new NetworkStream(socket, false);
            ProtocolloTrasferimento.scrivijsonfnz(flusso, new RichiestaListaBlocchi { IdRete = idrete });
            RispostaListaBlocchi risposta = ProtocolloTrasferimento.leggijsonfnz<RispostaListaBlocchi>(flusso);
            if (risposta == null || !risposta.Autorevole)
            {
                return null;
            }
            // A missing list becomes an empty list, so the caller always gets a non-null Elenco
            // along with the version.
            return (risposta.DispositiviBloccati ?? new List<string>(), risposta.VersioneBlocchi);
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Reti", "richiesta lista blocchi", "WARN", ex.Message);
            return null;
        }
    }

    // Lato server di .listablocchi: risponde con la propria lista, autorevole
    // SOLO se questo host è il server attivo di quella rete (EAttivofnz);
    // altrimenti la risposta è marcata non autorevole.
    internal static void GestisciRichiestaListaBlocchifnz(NetworkStream flusso, RichiestaListaBlocchi richiesta)
    {
        // Any host may answer, but only the active server of the network marks its reply as
        // authoritative.
        Rete rete = ElencoOrdinatofnz().FirstOrDefault(r => r.Id == richiesta.IdRete);
        RispostaListaBlocchi risposta;
        if (rete == null || !RuoloServer.EAttivofnz(rete.Nome))
        {
            risposta = new RispostaListaBlocchi { Autorevole = false };
        }
        else
        {
            // The live DispositiviBloccati list is passed straight to the serializer, without
            // taking the lock.
            risposta = new RispostaListaBlocchi
            {
                Autorevole = true,
                DispositiviBloccati = rete.DispositiviBloccati,
                VersioneBlocchi = rete.VersioneBlocchi,
            };
        }
        ProtocolloTrasferimento.scrivijsonfnz(flusso, risposta);
    }

}
