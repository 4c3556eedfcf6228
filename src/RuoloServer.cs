using System.IO;
using System.Text.Json;

namespace BriroTia;

// Gestione del ruolo e del catalogo dei dispositivi per singola rete, nella versione Windows.
// In sintesi separa due cose per rete:
// il ruolo di server, attivabile o disattivabile quando non emerge un conflitto,
// e il catalogo dei dispositivi noti con i loro IP e i momenti in cui sono stati visti.
// Per il server segna anche, dove il conflitto con un altro server viene rilevato,
// l'avvio di un'elezione di fallback con attesa graduata per priorita' di candidatura.
internal static class RuoloServer
{
    // Secondi di attesa per ogni livello di priorita' nell'elezione di fallback:
    // il candidato di posizione n aspetta n per questo valore prima di promuoversi,
    // cosi' a vincere e' il dispositivo con la priorita' piu' alta.
    private const int glosecondiattesaperlivellopriorita = 3;

    // Stato di server di questa istanza per ogni rete: chiave nome della rete.
    private static readonly Dictionary<string, bool> gloattivoperrete = new();
    // Catalogo dei dispositivi noti per ogni rete: chiave nome della rete.
    private static readonly Dictionary<string, List<DispositivoCatalogo>> glocatalogoperrete = new();
    // Vero dopo il primo caricamento del roster persistente, fatto una volta alla prima consultazione del catalogo.
    private static bool glorostercaricato;
    // Vero se il roster su disco esiste ma non si e' potuto leggere: in questa sessione non viene sovrascritto.
    private static bool glorosternonletto;
    // Reti annunciate su UDP e viste come spazio, per il riquadro "Reti vicine" senza rete condivisa.
    private static readonly Dictionary<string, ReteScoperta> gloretescoperte = new();
    /// <summary>
    /// This lock guards server state, the catalogs, the roster flags, discovered networks and
    /// out-of-network devices. Roster load and save run under it.
    /// </summary>
    private static readonly object glolucchetto = new();
    // Dispositivi visti su UDP ma senza rete condivisa, per il riquadro "Dispositivi fuori rete": chiave id.
    private static readonly Dictionary<string, DispositivoFuoriRete> glodispositivifuorirete = new();
    // Cfg dei nomi visualizzati locali, caricato pigramente alla prima lettura dei nomi.
    private static ContenutoNomiVisualizzatiRetiCfg? glonomivisualizzaticfg;
    // Vero se il cfg dei nomi visualizzati esiste ma non si e' potuto leggere: non viene sovrascritto.
    private static bool glonomivisualizzatinonletti;
    /// <summary>
    /// The name lock is separate. In the shown code it is never taken while glolucchetto is held,
    /// or the other way round. The two are only taken one after the other.
    /// </summary>
    private static readonly object glolucchettonomi = new();
    // Reti per le quali e' in corso un'elezione di fallback: evita candidature doppie nella stessa attesa.
    private static readonly HashSet<string> gloelezioneincorsoperrete = new();
    // Finestra di tolleranza prima di considerare un dispositivo fuori rete.
    private const int glosecondiscadenzadispositivo = 20;

    internal static bool EAttivofnz(string nomerete)
    {
        lock (glolucchetto)
        {
            // A network that has never been activated counts as not active.
            return gloattivoperrete.TryGetValue(nomerete, out bool attivo) && attivo;
        }
    }

    // Nomi delle reti per cui questa istanza e' attualmente server.
    internal static List<string> RetiAttiveElencofnz()
    {
        lock (glolucchetto)
        {
            return gloattivoperrete.Where(coppia => coppia.Value).Select(coppia => coppia.Key).ToList();
        }
    }

    // Attiva il ruolo di server solo se non emerge un conflitto su quella rete.
    internal static bool AttivaServerfnz(string nomerete)
    {
        lock (glolucchetto)
        {
            // This call takes glolucchetto again on the same thread. C# locks are reentrant, so
            // this does not deadlock.
            if (rilevaconflittofnz(nomerete))
            {
                LogDiagnostico.Scrivifnz("RuoloServer", "attivazione server", "WARN", $"conflitto rilevato su rete '{nomerete}'");
                return false;
            }
            gloattivoperrete[nomerete] = true;
        }
        LogDiagnostico.Scrivifnz("RuoloServer", "attivazione server", "OK", nomerete);
        // Adding the firewall exception runs in the background, outside the lock, and is not
        // awaited.
        _ = Task.Run(Programma.AggiungiEccezioneFirewallSeNecessariofnz);
        return true;
    }

    // Riattiva il ruolo di server per la rete di cui questo dispositivo e' proprietario, senza verifica di conflitto.
    internal static void RiattivaServerProprietariofnz(string nomerete)
    {
        lock (glolucchetto)
        {
            gloattivoperrete[nomerete] = true;
        }
        LogDiagnostico.Scrivifnz("RuoloServer", "riattivazione server proprietario", "OK", nomerete);
        _ = Task.Run(Programma.AggiungiEccezioneFirewallSeNecessariofnz);
    }

    internal static void DisattivaServerfnz(string nomerete)
    {
        lock (glolucchetto)
        {
            // The key is kept with false rather than removed, so RetiAttiveElencofnz simply skips
            // it.
            gloattivoperrete[nomerete] = false;
        }
        LogDiagnostico.Scrivifnz("RuoloServer", "disattivazione server", "OK", nomerete);
    }

    // La rinomina cambia il nome della rete: le chiavi di stato e catalogo devono seguirlo.
    internal static void RinominaRetefnz(string vecchionome, string nuovonome)
    {
        lock (glolucchetto)
        {
            // The roster is loaded before the keys move. Otherwise a later first load would re-add
            // entries from disk under the old name.
            caricarosterfnz();
            // If the new name already has an entry, it is overwritten by the old one's state.
            if (gloattivoperrete.Remove(vecchionome, out bool eraAttivo))
            {
                gloattivoperrete[nuovonome] = eraAttivo;
            }
            if (glocatalogoperrete.Remove(vecchionome, out List<DispositivoCatalogo>? catalogo))
            {
                glocatalogoperrete[nuovonome] = catalogo;
                // Only the catalog is persisted. Server state is in memory only and does not
                // trigger a save.
                salvarosterfnz();
            }
        }
    }

    // Inserisce o aggiorna un dispositivo nel catalogo locale dalla risposta all'annuncio di presenza.
    // La graduatoria multischeda dell'handshake dice quale via e' la migliore, cosi' l'IP in catalogo
    // resta quello che la telemetria ha gia' misurato come piu' reattivo tra le schede comuni.
    internal static void AggiornaCatalogofnz(string nomerete, DispositivoCatalogo dispositivo, bool aggiornacandidatura = false, IEnumerable<string>? indirizzipropri = null)
    {
        // Blank and duplicate addresses are dropped. An empty result is treated as having no
        // ranking at all.
        List<string> indirizzi = indirizzipropri is null ? new List<string>() : indirizzipropri
            .Where(a => !string.IsNullOrWhiteSpace(a)).Distinct().ToList();
        bool graduatoriaricevuta = indirizzi.Count > 0;
        if (graduatoriaricevuta)
        {
            // OrderBy is ascending and stable, so the address with the lowest rank wins. On a tie,
            // the earliest one in the input wins.
            dispositivo.Ip = indirizzi.OrderBy(a => ViaMigliore.ClassificaPrioritafnz(a)).First();
        }
        // Vero quando c'e' un dispositivo nuovo, che merita un salvataggio su disco.
        bool salva = false;
        lock (glolucchetto)
        {
            caricarosterfnz();
            if (!glocatalogoperrete.TryGetValue(nomerete, out List<DispositivoCatalogo>? catalogo))
            {
                catalogo = new List<DispositivoCatalogo>();
                glocatalogoperrete[nomerete] = catalogo;
            }
            DispositivoCatalogo? esistente = catalogo.FirstOrDefault(d => d.Id == dispositivo.Id);
            if (esistente is not null)
            {
                // I dati di candidatura sono ingestione locale del solo annuncio del membro,
                // mai rumore di handshake e roster, a meno che la chiamata li chieda.
                if (!aggiornacandidatura)
                {
                    // Candidacy fields are carried over from the existing entry unless the caller
                    // asks to replace them.
                    dispositivo.CandidatoServer = esistente.CandidatoServer;
                    dispositivo.PrioritaCandidatura = esistente.PrioritaCandidatura;
                }
                // Il rumore dell'handshake o del roster non deve abbassare una versione gia' nota.
                dispositivo.VersioneProtocollo = Math.Max(dispositivo.VersioneProtocollo, esistente.VersioneProtocollo);
                if (string.IsNullOrEmpty(dispositivo.VersioneApp))
                {
                    dispositivo.VersioneApp = esistente.VersioneApp;
                }
                // Senza graduatoria conservata l'IP in catalogo e' quello di telemetria gia' misurato,
                // e non va sovrascritto dal primo IP anonimo della risposta di roster.
                if (!graduatoriaricevuta && !string.IsNullOrEmpty(esistente.Ip)
                    && ViaMigliore.ClassificaPrioritafnz(esistente.Ip) < ViaMigliore.ClassificaPrioritafnz(dispositivo.Ip))
                {
                    dispositivo.Ip = esistente.Ip;
                }
                // The entry is replaced by the incoming object, which is appended at the end. List
                // order therefore follows the most recent update.
                catalogo.Remove(esistente);
            }
            else
            {
                // Un dispositivo nuovo entra sempre nell'elenco locale cosi' l'interfaccia lo mostra
                // subito, e il roster viene salvato su disco.
                salva = true;
            }
            dispositivo.Presente = true;
            catalogo.Add(dispositivo);
            // Only new devices trigger a save here. A name change on a known device is not written
            // by this method.
            if (salva)
            {
                salvarosterfnz();
            }
        }
        // La graduatoria completa con scoperta di tutti gli IP della scheda entra in telemetria;
        // senza annuncio (handshake o roster) resta il vecchio registro di un solo indirizzo.
        if (graduatoriaricevuta)
        {
            // Telemetry is updated outside glolucchetto, so the catalog lock is not held during
            // these calls.
            ViaMigliore.ReimpostaIndirizzifnz(dispositivo.Id, indirizzi);
        }
        else
        {
            ViaMigliore.RegistraIndirizzofnz(dispositivo.Id, dispositivo.Ip);
        }
        // Il dispositivo visto e' raggiungibile al suo IP, quindi questo server gli e' raggiungibile.
        ViaMigliore.RegistraContattoRiuscitofnz(dispositivo.Id);
    }

    // Registra la piu' recente versione del protocollo vista per un id, in qualsiasi catalogo,
    // senza creare voci nuove: serve a non degradare la compatibilita' gia' nota.
    internal static void AggiornaVersioneProtocollofnz(string id, int versione)
    {
        // Empty ids and non-positive versions are ignored, so an unknown version never lowers or
        // creates anything.
        if (string.IsNullOrEmpty(id) || versione <= 0)
        {
            return;
        }
        lock (glolucchetto)
        {
            caricarosterfnz();
            foreach (List<DispositivoCatalogo> catalogo in glocatalogoperrete.Values)
            {
                DispositivoCatalogo? dispositivo = catalogo.FirstOrDefault(x => x.Id == id);
                if (dispositivo is not null)
                {
                    // Quando un id e' visibile su piu' reti ogni catalogo condiviso va
                    // aggiornato: lo stato della tabella logica non viene mai indebolito.
                    dispositivo.VersioneProtocollo = Math.Max(dispositivo.VersioneProtocollo, versione);
                }
            }
        }
    }

    // Posizione di candidatura della rete data: quanti candidati presenti hanno priorita'
    // strettamente migliore di quella propria, quindi quanto aspettare prima di promuoversi in
    // un'elezione di fallback.
    internal static int PosizioneCandidaturafnz(string nomerete, int propriapriorita)
    {
        // A lower PrioritaCandidatura value ranks better, and only present candidates count. For
        // example, with present candidates at 1, 2 and 5 and own priority 4, the position is 2.
        // Candidates with equal priority do not count, so they wait the same time.
        return CatalogoRetefnz(nomerete)
            .Count(d => d.CandidatoServer && d.PrioritaCandidatura < propriapriorita);
    }

    // Snapshot dei soli dispositivi presenti nel catalogo di una rete, ordinato come arriva (un elemento per id).
    internal static List<DispositivoCatalogo> CatalogoRetefnz(string nomerete)
    {
        lock (glolucchetto)
        {
            caricarosterfnz();
            if (!glocatalogoperrete.TryGetValue(nomerete, out List<DispositivoCatalogo>? catalogo))
            {
                return new List<DispositivoCatalogo>();
            }
            // The list is new, but its elements are the same objects held in the catalog. Changes
            // made through them affect the catalog.
            return catalogo.Where(d => d.Presente).ToList();
        }
    }

    // Tutto il roster del catalogo della rete: anche i dispositivi non piu' Presente, cosi' l'interfaccia
    // puo' mostrarli col badge Offline invece di nasconderli.
    internal static List<DispositivoCatalogo> CatalogoRosterfnz(string nomerete)
    {
        lock (glolucchetto)
        {
            caricarosterfnz();
            // This is a shallow copy like CatalogoRetefnz, and it includes non-present devices.
            return glocatalogoperrete.TryGetValue(nomerete, out List<DispositivoCatalogo>? catalogo)
                ? new List<DispositivoCatalogo>(catalogo)
                : new List<DispositivoCatalogo>();
        }
    }

    // Tutte le reti note di cui il dispositivo e' membro: serve al server per includere anche gli
    // assenti, cosi' il roster propagato resta un'unione e non un neo-istantanea che una ripetizione
    // su una rete potrebbe cancellare dalle altre.
    internal static List<string> RetiDelDispositivofnz(string iddispositivo)
    {
        List<string> risultato = new();
        if (string.IsNullOrEmpty(iddispositivo))
        {
            return risultato;
        }
        lock (glolucchetto)
        {
            caricarosterfnz();
            foreach (KeyValuePair<string, List<DispositivoCatalogo>> coppia in glocatalogoperrete)
            {
                if (coppia.Value.Any(d => d.Id == iddispositivo))
                {
                    risultato.Add(coppia.Key);
                }
            }
        }
        return risultato;
    }

    // Ultimo segnale valido del dispositivo nella rete, o minimo se non e' in catalogo.
    internal static DateTime UltimoVistoDispositivofnz(string nomerete, string id)
    {
        lock (glolucchetto)
        {
            if (glocatalogoperrete.TryGetValue(nomerete, out List<DispositivoCatalogo>? catalogo)
                && catalogo.FirstOrDefault(x => x.Id == id) is DispositivoCatalogo dispositivo)
            {
                return dispositivo.UltimoVisto;
            }
            // MinValue also stands for entries loaded from the roster or members that have never
            // announced themselves.
            return DateTime.MinValue;
        }
    }

    // L'assenza non cancella il roster: il dispositivo resta in catalogo, segnato come non presente.
    internal static void ImpostaPresentefnz(string nomerete, string id, bool presente)
    {
        lock (glolucchetto)
        {
            // Presence lives only in memory. The roster file does not store it, so nothing is
            // saved here.
            if (glocatalogoperrete.TryGetValue(nomerete, out List<DispositivoCatalogo>? catalogo)
                && catalogo.FirstOrDefault(x => x.Id == id) is DispositivoCatalogo dispositivo)
            {
                dispositivo.Presente = presente;
            }
        }
    }

    // Rimuove un dispositivo dal roster di una rete. Serve al server che ne revoca un membro.
    internal static void RimuoviDalRosterfnz(string nomerete, string iddispositivo)
    {
        lock (glolucchetto)
        {
            caricarosterfnz();
            if (glocatalogoperrete.TryGetValue(nomerete, out List<DispositivoCatalogo>? catalogo)
                && catalogo.RemoveAll(d => d.Id == iddispositivo) > 0)
            {
                salvarosterfnz();
            }
        }
    }

    // Aggiunge al roster della rete i membri letti da una risposta roster, senza presenza: servono a
    // mostrare i dispositivi assenti, che non comparirebbero con il solo annuncio di presenza.
    internal static void AggiungiMembriRosterfnz(string nomerete, IEnumerable<(string Id, string Nome)> membri)
    {
        if (string.IsNullOrEmpty(nomerete))
        {
            return;
        }
        // Vero quando almeno un membro nuovo e' stato aggiunto e il roster va salvato.
        bool servesalvare = false;
        lock (glolucchetto)
        {
            caricarosterfnz();
            if (!glocatalogoperrete.TryGetValue(nomerete, out List<DispositivoCatalogo>? catalogo))
            {
                catalogo = new List<DispositivoCatalogo>();
                glocatalogoperrete[nomerete] = catalogo;
            }
            foreach ((string id, string nome) in membri)
            {
                // Empty ids, this device's own id and ids already in the catalog are skipped. The
                // names of existing entries are not updated.
                if (string.IsNullOrEmpty(id) || id == Identita.LeggiIdDispositivofnz() || catalogo.Any(d => d.Id == id))
                {
                    continue;
                }
                // IP vuoto: non e' raggiungibile finche' il dispositivo non si annuncia, e l'interfaccia
                // converte l'assenza in "Dispositivo non raggiungibile".
                catalogo.Add(new DispositivoCatalogo { Id = id, Nome = nome, Ip = "", UltimoVisto = DateTime.MinValue, Presente = false });
                servesalvare = true;
            }
            if (servesalvare)
            {
                salvarosterfnz();
            }
        }
    }

    // Persistenza del roster su disco, cosi' un server che riparta conosce chi condivide la rete
    // anche mentre gli altri dispositivi sono spenti. Scritto atomicamente.
    private static string percorsocfgrosterfnz()
    {
        return Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_roster_BriroTia.json");
    }

    private static void caricarosterfnz()
    {
        if (glorostercaricato)
        {
            return;
        }
        // The flag is set before reading, so a failed or partial read is never retried in this
        // session. A missing file is not a failure, and saving stays allowed.
        glorostercaricato = true;
        try
        {
            string percorso = percorsocfgrosterfnz();
            if (!File.Exists(percorso))
            {
                return;
            }
            ContenutoRosterCfg? contenuto = JsonSerializer.Deserialize<ContenutoRosterCfg>(File.ReadAllText(percorso));
            // A file holding only a JSON null gives null here. That case is not marked as
            // unreadable, so the next save overwrites the file.
            if (contenuto is null)
            {
                return;
            }
            foreach (VoceRoster voce in contenuto.Elenco)
            {
                if (string.IsNullOrEmpty(voce.NomeRete) || string.IsNullOrEmpty(voce.Id))
                {
                    continue;
                }
                if (!glocatalogoperrete.TryGetValue(voce.NomeRete, out List<DispositivoCatalogo>? catalogo))
                {
                    catalogo = new List<DispositivoCatalogo>();
                    glocatalogoperrete[voce.NomeRete] = catalogo;
                }
                // Duplicate network and id pairs in the file collapse into one entry.
                if (!catalogo.Any(d => d.Id == voce.Id))
                {
                    catalogo.Add(new DispositivoCatalogo { Id = voce.Id, Nome = voce.Nome, Ip = "", UltimoVisto = DateTime.MinValue, Presente = false });
                }
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("RuoloServer", "lettura roster", "ERRORE", eccezione.Message);
            // Entries added before the exception stay in memory even though saving is now blocked.
            glorosternonletto = true;
        }
    }

    private static void salvarosterfnz()
    {
        // After a failed read, nothing is written for the rest of the session. This keeps the file
        // on disk from being replaced by whatever partial roster is in memory.
        if (glorosternonletto)
        {
            return;
        }
        try
        {
            ContenutoRosterCfg contenuto = new();
            // Only network, id and name are written, for present and absent devices alike. IP,
            // presence, versions and candidacy exist only in memory.
            foreach (KeyValuePair<string, List<DispositivoCatalogo>> coppia in glocatalogoperrete)
            {
                foreach (DispositivoCatalogo dispositivo in coppia.Value)
                {
                    contenuto.Elenco.Add(new VoceRoster { NomeRete = coppia.Key, Id = dispositivo.Id, Nome = dispositivo.Nome });
                }
            }
            PersistenzaFile.ScriviTestoAtomicofnz(percorsocfgrosterfnz(), JsonSerializer.Serialize(contenuto, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("RuoloServer", "salvataggio roster", "ERRORE", eccezione.Message);
        }
    }

    // Rete scoperta in locale dagli annunci UDP di presenza: usata dal riquadro "Reti vicine" come
    // fallback quando il primo avvio non ha ancora popolato la cache su disco.
    internal static void RegistraReteScopertafnz(string nomerete, string idrete, bool richiedepasswordingresso, string ipserver)
    {
        // Chiave per rete: con lo stesso nome e' possibile che ne esistano piu' d'una
        // (id diversi), quindi l'id e' la chiave corretta; se l'annuncio non porta id
        // si ricade su un segnaposto per nome, perche' l'id non e' disponibile.
        string chiave = !string.IsNullOrEmpty(idrete) ? idrete : $"nome:{nomerete}";
        // Il nome a video e' quello locale personalizzato dall'utente, non quello annunciato.
        string visualizzato = !string.IsNullOrEmpty(idrete)
            ? NomeVisualizzatoRetefnz(idrete, nomerete)
            : nomerete;
        ReteScoperta scoperta = new()
        {
            Nome = nomerete,
            NomeVisualizzato = visualizzato,
            Id = idrete,
            RichiedePasswordIngresso = richiedepasswordingresso,
            IpServer = ipserver,
            UltimoVisto = DateTime.Now
        };
        bool primavolta;
        lock (glolucchetto)
        {
            // The map is always updated, but only the first sighting of a key is logged.
            primavolta = !gloretescoperte.ContainsKey(chiave);
            gloretescoperte[chiave] = scoperta;
        }
        if (primavolta)
        {
            LogDiagnostico.Scrivifnz("RuoloServer", "rete scoperta registrata", "OK", $"'{nomerete}' id={idrete} ip={ipserver}");
        }
    }

    // Elenco delle reti viste dagli annunci UDP, scartando quelle scadute.
    internal static List<ReteScoperta> RetiScoperteElencofnz()
    {
        lock (glolucchetto)
        {
            // Entries silent for more than 20 seconds are removed before the list is returned.
            foreach (string chiave in gloretescoperte.Where(c => (DateTime.Now - c.Value.UltimoVisto).TotalSeconds > 20).Select(c => c.Key).ToList())
            {
                gloretescoperte.Remove(chiave);
            }
            return gloretescoperte.Values.ToList();
        }
    }

    // Dispositivo visto su UDP che non condivide nessuna rete: cadrebbe invisibile, quindi viene
    // tenuto a parte per il riquadro dedicato, scartandolo dopo 20 secondi senza segnali validi.
    internal static void RegistraDispositivoFuoriRetefnz(string iddispositivo, string nomedispositivo, string ip, string idreteannunciata, string nomereteannunciata)
    {
        string rete = !string.IsNullOrEmpty(idreteannunciata)
            ? NomeVisualizzatoRetefnz(idreteannunciata, nomereteannunciata)
            : nomereteannunciata;
        DispositivoFuoriRete dispositivo = new()
        {
            Id = iddispositivo,
            Nome = nomedispositivo,
            Ip = ip,
            NomeRete = nomereteannunciata,
            NomeVisualizzatoRete = rete,
            UltimoVisto = DateTime.Now
        };
        lock (glolucchetto)
        {
            glodispositivifuorirete[iddispositivo] = dispositivo;
        }
    }

    // Elenco dei dispositivi fuori rete, scartando quelli scaduti.
    internal static List<DispositivoFuoriRete> DispositiviFuoriReteElencofnz()
    {
        lock (glolucchetto)
        {
            // The dictionary is keyed by device id, so the Id of each stale value is its key.
            foreach (string chiave in glodispositivifuorirete.Values
                .Where(d => (DateTime.Now - d.UltimoVisto).TotalSeconds > glosecondiscadenzadispositivo)
                .Select(d => d.Id)
                .ToList())
            {
                glodispositivifuorirete.Remove(chiave);
            }
            return glodispositivifuorirete.Values.ToList();
        }
    }

    // Nome visualizzato locale per una rete vista dall'esterno, identificata dall'id. Se per quell'id
    // esiste gia' un nome personalizzato viene restituito quello; altrimenti, se una rete conosciuta
    // da questo PC o un nome visualizzato gia' assegnato usa lo stesso testo, il nome originale viene
    // seguito da un numero crescente, per non rendere la riga indistinguibile dalle altre.
    internal static string NomeVisualizzatoRetefnz(string idrete, string nomeoriginale)
    {
        // Known networks are read before the name lock is taken, so that call runs without it.
        List<string> nomiconosciuti = Reti.ElencoOrdinatofnz()
            .Select(r => r.Nome)
            .ToList();

        lock (glolucchettonomi)
        {
            caricanomivisualizzatifnz();
            // Once assigned, a display name sticks to its id. Later announcements with a different
            // original name do not change it.
            NomeVisualizzatoRete? esistente = glonomivisualizzaticfg!.Elenco.FirstOrDefault(n => n.IdRete == idrete);
            if (esistente is not null)
            {
                return esistente.NomeVisualizzato;
            }

            // The comparison ignores case, so "Casa" is taken if "casa" already exists. Names
            // assigned to any other id also count as taken.
            HashSet<string> occupati = new(nomiconosciuti, StringComparer.OrdinalIgnoreCase);
            foreach (NomeVisualizzatoRete gia in glonomivisualizzaticfg!.Elenco)
            {
                occupati.Add(gia.NomeVisualizzato);
            }

            // Prova il nome originale; se e' gia' usato da una rete conosciuta o da un nome
            // personalizzato gia' assegnato a un'altra rete vicina, lo seguono una parentesi e un
            // numero crescenti finche' non ne risulta uno libero (ad esempio "Nome (2)", poi "Nome (3)").
            string nomenuovo = nomeoriginale;
            int progressivo = 2;
            // The suffix is always added to the original name. For example, if "Casa" and "Casa
            // (2)" are taken, the result is "Casa (3)".
            while (occupati.Contains(nomenuovo))
            {
                nomenuovo = $"{nomeoriginale} ({progressivo})";
                progressivo++;
            }

            glonomivisualizzaticfg.Elenco.Add(new NomeVisualizzatoRete { IdRete = idrete, NomeVisualizzato = nomenuovo });
            // Every id seen for the first time causes a write of the names file.
            salvanomivisualizzatifnz();
            return nomenuovo;
        }
    }

    // Rinomina locale di una rete vista dall'esterno: aggiorna il nome visualizzato, per id, nella
    // cache su disco e nella memoria corrente, senza alcun annuncio di rete verso il resto dello spazio.
    internal static void RinominaLocalmenteRetescopertafnz(string idrete, string nuovonomevisualizzato)
    {
        lock (glolucchettonomi)
        {
            caricanomivisualizzatifnz();
            NomeVisualizzatoRete? esistente = glonomivisualizzaticfg!.Elenco.FirstOrDefault(n => n.IdRete == idrete);
            if (esistente is not null)
            {
                esistente.NomeVisualizzato = nuovonomevisualizzato;
            }
            else
            {
                glonomivisualizzaticfg.Elenco.Add(new NomeVisualizzatoRete { IdRete = idrete, NomeVisualizzato = nuovonomevisualizzato });
            }
            salvanomivisualizzatifnz();
        }
        lock (glolucchetto)
        {
            // Discovered networks are keyed by id here. An entry stored under the "nome:" key of
            // an announcement without id is not renamed.
            if (gloretescoperte.TryGetValue(idrete, out ReteScoperta? scoperta))
            {
                scoperta.NomeVisualizzato = nuovonomevisualizzato;
            }
        }
    }

    // Cfg dei nomi personalizzati delle reti vicine: tenuti in cache su disco, indipendenti dal
    // catalogo dei dispositivi conosciuti.
    private static string percorsocfgnomivisualizzatifnz()
    {
        return Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_nomivisualizzati_retiscoperte_BriroTia.json");
    }

    private static void caricanomivisualizzatifnz()
    {
        if (glonomivisualizzaticfg is not null)
        {
            return;
        }
        string percorso = percorsocfgnomivisualizzatifnz();
        try
        {
            if (File.Exists(percorso))
            {
                glonomivisualizzaticfg = JsonSerializer.Deserialize<ContenutoNomiVisualizzatiRetiCfg>(File.ReadAllText(percorso));
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("RuoloServer", "lettura cfg nomi visualizzati reti scoperte", "ERRORE", eccezione.Message);
            glonomivisualizzatinonletti = true;
        }
        // A missing file, a null deserialization or a read error all leave an empty cfg. After an
        // error, names assigned this session stay only in memory.
        glonomivisualizzaticfg ??= new ContenutoNomiVisualizzatiRetiCfg();
    }

    private static void salvanomivisualizzatifnz()
    {
        if (glonomivisualizzatinonletti)
        {
            return;
        }
        string percorso = percorsocfgnomivisualizzatifnz();
        try
        {
            string contenuto = JsonSerializer.Serialize(glonomivisualizzaticfg, new JsonSerializerOptions { WriteIndented = true });
            PersistenzaFile.ScriviTestoAtomicofnz(percorso, contenuto);
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("RuoloServer", "salvataggio cfg nomi visualizzati reti scoperte", "ERRORE", eccezione.Message);
        }
    }

    // Elezione di fallback per una rete rimasta senza server: il dispositivo si candida e aspetta
    // un'attesa proporzionale alla propria posizione di candidatura (solo i candidati abilitati
    // contano) prima di promuoversi. Se in quel tempo un annuncio mostra un altro server attivo,
    // la candidatura viene scartata: cosi' a vincere e' chi ha la priorita' piu' alta e ancora vivo.
    internal static void AvviaElezionefnz(string nomerete)
    {
        ContenutoImpostazioniCfg impostazioni = Impostazioni.Correntifnz();
        if (!impostazioni.PuoFareDaServerCandidatura)
        {
            return;
        }
        // Se lo stato locale dice gia' server attivo per la rete corrente, l'elezione non parte.
        if (EAttivofnz(nomerete))
        {
            return;
        }
        // Impedisce candidature doppie se il segnale di assenza arriva due volte.
        lock (gloelezioneincorsoperrete)
        {
            // Add returns false when an election for this network is already waiting, so the
            // second request just returns.
            if (!gloelezioneincorsoperrete.Add(nomerete))
            {
                return;
            }
        }
        int posizione = PosizioneCandidaturafnz(nomerete, impostazioni.PrioritaCandidaturaServer);
        // For example, position 2 gives 2 * 3 = 6 seconds of waiting. Position 0 promotes without
        // waiting.
        int secondiattesa = posizione * glosecondiattesaperlivellopriorita;
        LogDiagnostico.Scrivifnz("RuoloServer", "elezione failover", "OK", $"rete '{nomerete}': candidatura avviata, attesa {secondiattesa}s (posizione {posizione}, priorita' {impostazioni.PrioritaCandidaturaServer})");
        _ = Task.Run(async () =>
        {
            try
            {
                if (secondiattesa > 0)
                {
                    await Task.Delay(secondiattesa * 1000);
                }
                // Un server annunciato nel frattempo vale piu' di una candidatura: si ritira senza agire.
                if (rilevaconflittofnz(nomerete))
                {
                    LogDiagnostico.Scrivifnz("RuoloServer", "elezione failover", "OK", $"rete '{nomerete}': candidatura annullata, un altro server e' gia' apparso");
                    return;
                }
                // AttivaServerfnz repeats the conflict check under the lock, so it can still
                // return false here. In that case no promotion announcement is sent.
                if (AttivaServerfnz(nomerete))
                {
                    Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
                    // If no known network has this name, the announcement carries an empty id.
                    Discovery.InviaAnnuncioPromozioneServerfnz(nomerete, rete?.Id ?? "", Identita.LeggiIdDispositivofnz(), Identita.LeggiNomeDispositivofnz());
                    LogDiagnostico.Scrivifnz("RuoloServer", "elezione failover", "OK", $"rete '{nomerete}': auto-promozione a server completata");
                }
            }
            catch (Exception eccezione)
            {
                LogDiagnostico.Scrivifnz("RuoloServer", "elezione failover", "ERRORE", $"rete '{nomerete}': {eccezione.Message}");
            }
            finally
            {
                // Removal in finally lets a later absence signal start a new election, even after
                // an exception or a withdrawal.
                lock (gloelezioneincorsoperrete)
                {
                    gloelezioneincorsoperrete.Remove(nomerete);
                }
            }
        });
    }

    // Conflitto quando una rete con quel nome e' ancora visibile negli annunci non scaduti.
    private static bool rilevaconflittofnz(string nomerete)
    {
        lock (glolucchetto)
        {
            // Same 20-second expiry as RetiScoperteElencofnz, applied before the check so stale
            // announcements cannot block activation.
            foreach (string chiave in gloretescoperte.Where(c => (DateTime.Now - c.Value.UltimoVisto).TotalSeconds > 20).Select(c => c.Key).ToList())
            {
                gloretescoperte.Remove(chiave);
            }
            // The match is by announced name with case-sensitive equality, not by id. A different
            // network that happens to share the name still counts as a conflict.
            return gloretescoperte.Values.Any(r => r.Nome == nomerete);
        }
    }

}
