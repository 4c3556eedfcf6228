/*
 * Keeps a per-network list of known servers, saved as JSON, and decides which of them is the
 * active server for each network. Avviafnz loads the list and starts a 10 s timer that runs
 * controllaelencofnz. Each check copies the list and tests every server with TCP connects, first
 * to the local address and then to the DDNS one. It then updates each failure counter, removing
 * non-active servers that reach the threshold, runs the failover and asks for an election where no
 * active server is known. The catalog exchange uses the same port: InterrogaCatalogofnz is the
 * client side and GestisciRichiestaCatalogofnz answers it. All static state is guarded by
 * glolucchetto, and the methods that read the list call caricafnz first.
 */
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroTia;

// Instradamento: elenco centralizzato dei server noti per rete, controllo periodico di raggiungibilita'
// (scansione a intervalli di 10 secondi) con failover del server attivo
internal static class Instradamento
{
    /// <summary>
    /// SincronizzaServerfnz skips a sync if the same network|device key was synced less than this
    /// many seconds ago.
    /// </summary>
    private const int glosecondiminimitrasyncserver = 30; // intervallo minimo tra due sync dirette con lo stesso server
    /// <summary>
    /// The timer's first tick comes after 10000 ms, and later ticks follow every 10000 ms.
    /// </summary>
    private const int glointervallocontrollosecondi = 10;       // intervallo della scansione periodica dei server noti
    /// <summary>
    /// The counter only grows after a whole testaservernotofnz call fails, so reaching 5 means five
    /// failed check cycles, each with its own internal retries.
    /// </summary>
    private const int glosogliafallimenticonsecutivi = 5;       // quanti fallimenti consecutivi prima di considerare un server non raggiungibile
    /// <summary>
    /// Worst case for one unreachable server with both addresses set: 5 rounds × (2 s + 2 s) plus 4
    /// pauses of 300 ms, which is 21.2 s, longer than the 10 s timer period.
    /// </summary>
    private const int glotentativiinterni = 5;          // quante volte ritestare un server prima di darlo per perso
    private const int glopausatentativiinternimillisecondi = 300;    // pausa tra un tentativo interno e il successivo
    private const int glotimeoutconnessionemillisecondi = 2000;  // timeout del test di connessione

    /// <summary>
    /// Stays null until caricafnz runs. Its ServerNoto instances are also the values in
    /// gloserverattivoperrete, and the code compares them by reference.
    /// </summary>
    private static List<ServerNoto>? gloelenco;
    private static System.Threading.Timer? glotimer;
    /// <summary>
    /// Set while a check is running, so a timer tick that arrives during a slow check returns at
    /// once and checks never overlap.
    /// </summary>
    private static bool glocontrolloincorso;

    // Scambio diretto di catalogo e relay attivi fra due server della stessa rete:
    // ultimo istante di sync per coppia rete/dispositivo e relay attivi ricevuti via annuncio per rete
    private static readonly Dictionary<string, DateTime> gloultimosyncperdispositivo = new();
    /// <summary>
    /// Maps a network name to the relay entries merged by FondiRelayAttivifnz, one per
    /// sender/recipient pair.
    /// </summary>
    private static readonly Dictionary<string, List<VoceRelayAttivo>> glorelayattivinotidaannuncioperrete = new();
    /// <summary>
    /// Maps a network name to its active server. Entries are replaced here but never removed, so
    /// once a network has an entry it no longer triggers the bootstrap election.
    /// </summary>
    private static readonly Dictionary<string, ServerNoto> gloserverattivoperrete = new();
    /// <summary>
    /// One lock for every static collection in this class. Network I/O is always done outside it.
    /// </summary>
    internal static readonly object glolucchetto = new();

    /// <summary>
    /// Opens a direct connection, sends one RichiestaCatalogo and reads one RispostaCatalogo,
    /// merging its roster into RuoloServer. If the connection fails, an error is thrown or the
    /// response is null, it returns an empty list, so callers cannot tell a failure from an empty
    /// catalog.
    /// </summary>
    internal static List<VoceCatalogoRemoto> InterrogaCatalogofnz(ServerNoto server, string nomerete)
    {
        Socket? socket = connettiperinterrogazionefnz(server);
        if (socket == null) { return new List<VoceCatalogoRemoto>(); }
        try
        {
            // The stream is built with ownsSocket false, so the socket is closed by the outer
            // using, after the stream.
            using (socket)
            using (NetworkStream flusso = new(socket, ownsSocket: false))
            {
                // Se siamo il server attivo della rete, insieme alla richiesta inviamo anche
                // il nostro catalogo e i relay attivi
                bool sonoserverattivo = RuoloServer.EAttivofnz(nomerete);
                // If the network is not configured here, IdRete is sent empty, and the receiving
                // server then matches the network by name only.
                Rete? retelocale = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
                // Our own catalog and relays are sent only when we are the active server for this
                // network; otherwise both lists go out empty.
                ProtocolloTrasferimento.scrivijsonfnz(flusso, new RichiestaCatalogo
                {
                    IdDispositivo = Identita.LeggiIdDispositivofnz(),
                    NomeDispositivo = Identita.LeggiNomeDispositivofnz(),
                    NomeRete = nomerete,
                    IdRete = retelocale?.Id ?? "",
                    CatalogoMittente = sonoserverattivo
                        ? RuoloServer.CatalogoRetefnz(nomerete).Select(d => new VoceCatalogoRemoto { Id = d.Id, Nome = d.Nome, Ip = d.Ip, ProtocolloVersione = d.VersioneProtocollo }).ToList()
                        : new List<VoceCatalogoRemoto>(),
                    RelayAttiviMittente = sonoserverattivo
                        ? AttraversamentoNat.RelayAttivifnz(nomerete)
                        : new List<VoceRelayAttivo>()
                });
                RispostaCatalogo? risposta = ProtocolloTrasferimento.leggijsonfnz<RispostaCatalogo>(flusso);
                if (risposta != null && risposta.RelayAttivi.Count > 0)
                {
                    LogDiagnostico.Scrivifnz("Instradamento", "sync relay attivi", "OK", $"rete '{nomerete}': {risposta.RelayAttivi.Count} relay segnalati da {server.NomeDispositivo}");
                }
                if (risposta != null && risposta.Roster.Count > 0)
                {
                    // Only id and name are merged; the roster in the response carries no IP.
                    RuoloServer.AggiungiMembriRosterfnz(nomerete, risposta.Roster.Select(v => (v.Id, v.Nome)));
                }
                return risposta?.Dispositivi ?? new List<VoceCatalogoRemoto>();
            }
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Instradamento", "interrogazione catalogo remoto", "WARN", server.NomeDispositivo + ": " + ex.Message);
            return new List<VoceCatalogoRemoto>();
        }
    }

    // Server: risponde alla richiesta di catalogo di un client o di un altro server e, se e' il server
    // attivo della rete indicata, accoglie anche il catalogo del richiedente
    internal static void GestisciRichiestaCatalogofnz(NetworkStream flusso, RichiestaCatalogo richiesta)
    {
        // Compatibility example: an empty IdRete matches by name alone, while a non-empty IdRete
        // that differs from the local Id makes the network incompatible. The reply then holds
        // three empty lists instead of an error.
        Rete? retelocale = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == richiesta.NomeRete);
        bool reteCompatibile = retelocale != null
            && (string.IsNullOrEmpty(richiesta.IdRete) || richiesta.IdRete == retelocale.Id);
        bool sonoServerAttivoPerRete = reteCompatibile && RuoloServer.EAttivofnz(richiesta.NomeRete);
        // Only the active server accepts the sender's catalog. Each entry gets the current time as
        // UltimoVisto, and a protocol version of 0 or below is raised to 1.
        if (sonoServerAttivoPerRete && richiesta.CatalogoMittente.Count > 0)
        {
            foreach (VoceCatalogoRemoto voceMittente in richiesta.CatalogoMittente)
            {
                RuoloServer.AggiornaCatalogofnz(richiesta.NomeRete, new DispositivoCatalogo
                {
                    Id = voceMittente.Id,
                    Nome = voceMittente.Nome,
                    Ip = voceMittente.Ip,
                    UltimoVisto = DateTime.Now,
                    VersioneProtocollo = Math.Max(1, voceMittente.ProtocolloVersione)
                });
            }
            LogDiagnostico.Scrivifnz("Instradamento", "sync catalogo da altro server", "OK", $"rete '{richiesta.NomeRete}': {richiesta.CatalogoMittente.Count} voci da {richiesta.NomeDispositivo}");
        }
        // I relay attivi segnalati dal mittente vengono solo registrati nel log
        if (sonoServerAttivoPerRete && richiesta.RelayAttiviMittente.Count > 0)
        {
            LogDiagnostico.Scrivifnz("Instradamento", "sync relay attivi da altro server", "OK", $"rete '{richiesta.NomeRete}': {richiesta.RelayAttiviMittente.Count} relay segnalati da {richiesta.NomeDispositivo}");
        }
        // A server that is not active, or whose network does not match, answers with an empty
        // catalog and an empty roster.
        List<DispositivoCatalogo> catalogo = sonoServerAttivoPerRete ? RuoloServer.CatalogoRetefnz(richiesta.NomeRete) : new List<DispositivoCatalogo>();
        List<DispositivoCatalogo> roster = sonoServerAttivoPerRete ? RuoloServer.CatalogoRosterfnz(richiesta.NomeRete) : new List<DispositivoCatalogo>();
        ProtocolloTrasferimento.scrivijsonfnz(flusso, new RispostaCatalogo
        {
            Dispositivi = catalogo.Select(d => new VoceCatalogoRemoto { Id = d.Id, Nome = d.Nome, Ip = d.Ip, ProtocolloVersione = d.VersioneProtocollo }).ToList(),
            RelayAttivi = sonoServerAttivoPerRete ? AttraversamentoNat.RelayAttivifnz(richiesta.NomeRete) : new List<VoceRelayAttivo>(),
            Roster = roster.Select(d => new VoceCatalogoRemoto { Id = d.Id, Nome = d.Nome, Ip = "" }).ToList()
        });
        LogDiagnostico.Scrivifnz("Instradamento", "risposta catalogo remoto", "OK", $"{richiesta.NomeDispositivo} su rete '{richiesta.NomeRete}' ({catalogo.Count} dispositivi)");
    }

    // Sync diretta tra due server della stessa rete: se siamo il server attivo per quella rete
    // interroghiamo l'altro server e integriamo il catalogo ricevuto, al massimo una volta ogni
    // 30 s per coppia rete/dispositivo
    internal static void SincronizzaServerfnz(string nomerete, string iddispositivo, string nomedispositivo, string ip)
    {
        // Only the active server of the network starts a direct sync.
        if (!RuoloServer.EAttivofnz(nomerete))
        {
            return;
        }
        string chiavethrottle = nomerete + "|" + iddispositivo;
        lock (glolucchetto)
        {
            // The check and the timestamp happen under one lock, so of two concurrent calls for
            // the same key only one goes on. The time is stamped before the exchange, so a failed
            // exchange also counts. For example, a failure at t=0 followed by a call at t=20 s is
            // skipped because 20 < 30.
            if (gloultimosyncperdispositivo.TryGetValue(chiavethrottle, out DateTime ultimo)
                && (DateTime.Now - ultimo).TotalSeconds < glosecondiminimitrasyncserver)
            {
                return;
            }
            gloultimosyncperdispositivo[chiavethrottle] = DateTime.Now;
        }
        // This is a temporary entry that is not added to gloelenco, and it has only the local
        // address, so no DDNS fallback is tried.
        ServerNoto server = new()
        {
            NomeRete = nomerete,
            IdDispositivo = iddispositivo,
            NomeDispositivo = nomedispositivo,
            IndirizzoLocale = ip
        };
        // The network call runs outside the lock and can block for up to 2 s per address on
        // connect.
        List<VoceCatalogoRemoto> ricevuto = InterrogaCatalogofnz(server, nomerete);
        foreach (VoceCatalogoRemoto voce in ricevuto)
        {
            // Same version clamp as on the receiving side: 0 or below becomes 1.
            RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo
            {
                Id = voce.Id,
                Nome = voce.Nome,
                Ip = voce.Ip,
                UltimoVisto = DateTime.Now,
                VersioneProtocollo = Math.Max(1, voce.ProtocolloVersione)
            });
        }
        LogDiagnostico.Scrivifnz("Instradamento", "sync diretta tra server", "OK", $"rete '{nomerete}': scambio con '{nomedispositivo}' completato ({ricevuto.Count} voci ricevute)");
    }

    // Merge dei relay attivi segnalati dall'annuncio periodico del server attivo:
    // chiave mittente/destinatario, l'ultimo annuncio ricevuto vince sui dati precedenti
    internal static void FondiRelayAttivifnz(string nomerete, List<VoceRelayAttivo> statiricevuti)
    {
        // An empty input neither creates the network entry nor writes a log line.
        if (statiricevuti.Count == 0)
        {
            return;
        }
        lock (glolucchetto)
        {
            if (!glorelayattivinotidaannuncioperrete.TryGetValue(nomerete, out List<VoceRelayAttivo>? elencoesistente))
            {
                elencoesistente = new List<VoceRelayAttivo>();
                glorelayattivinotidaannuncioperrete[nomerete] = elencoesistente;
            }
            foreach (VoceRelayAttivo statoricevuto in statiricevuti)
            {
                // An entry with the same sender/recipient pair is removed and the new one
                // appended, so updated entries move to the end. For duplicates within the incoming
                // list, the last one wins.
                VoceRelayAttivo? esistente = elencoesistente.FirstOrDefault(v =>
                    v.IdMittente == statoricevuto.IdMittente && v.IdDestinatario == statoricevuto.IdDestinatario);
                if (esistente != null)
                {
                    elencoesistente.Remove(esistente);
                }
                elencoesistente.Add(statoricevuto);
            }
        }
        LogDiagnostico.Scrivifnz("Instradamento", "sync relay attivi da annuncio", "OK", $"rete '{nomerete}': {statiricevuti.Count} relay ricevuti via annuncio periodico");
    }

    // Connessione di interrogazione al catalogo: diretta, prima sull'indirizzo locale poi sul DDNS
    private static Socket? connettiperinterrogazionefnz(ServerNoto server)
    {
        // Tries the local address, then the DDNS one, skipping null or empty ones. Sockets are
        // IPv4 only.
        foreach (string? indirizzo in new[] { server.IndirizzoLocale, server.IndirizzoDdns })
        {
            if (string.IsNullOrEmpty(indirizzo)) { continue; }
            Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult tentativo = socket.BeginConnect(indirizzo, Trasferimento.gloportatrasferimento, null, null);
                // If WaitOne times out or the connect did not succeed, the socket is disposed
                // below and the next address is tried.
                if (tentativo.AsyncWaitHandle.WaitOne(glotimeoutconnessionemillisecondi) && socket.Connected)
                {
                    socket.EndConnect(tentativo);
                    return socket;
                }
            }
            catch (Exception) { }
            socket.Dispose();
        }
        // Reached when no address is set or neither connected.
        return null;
    }

    // Server attivo noto per la rete, se presente
    internal static ServerNoto? ServerAttivofnz(string nomerete)
    {
        lock (glolucchetto)
        {
            // Reads only the in-memory map and does not load the list.
            return gloserverattivoperrete.TryGetValue(nomerete, out ServerNoto? server) ? server : null;
        }
    }

    // Il server attivo della rete e' noto e sotto la soglia di fallimenti consecutivi
    internal static bool ServerAttivoRaggiungibilefnz(string nomerete)
    {
        lock (glolucchetto)
        {
            // False when no active server is known, or when its counter has reached 5.
            return gloserverattivoperrete.TryGetValue(nomerete, out ServerNoto? server)
                && server.TentativiFallitiConsecutivi < glosogliafallimenticonsecutivi;
        }
    }

    /// <summary>
    /// Loads the list before the first tick. Calling it again does not create a second timer.
    /// </summary>
    internal static void Avviafnz()
    {
        caricafnz();
        if (glotimer == null)
        {
            // The callback starts the asynchronous check without awaiting it, so overlapping runs
            // are stopped only by glocontrolloincorso.
            glotimer = new System.Threading.Timer(_ => controllaelencofnz(), null,
                glointervallocontrollosecondi * 1000, glointervallocontrollosecondi * 1000);
        }
    }

    /// <summary>
    /// Stops later ticks; a check that is already running goes on to its end.
    /// </summary>
    internal static void Fermafnz()
    {
        glotimer?.Dispose();
        glotimer = null;
    }

    // Aggiunge o aggiorna un server in elenco a partire da catalogo, invito ricevuto o annuncio discovery
    internal static void Notofnz(string nomerete, string iddispositivo, string nomedispositivo, string indirizzolocale, string? indirizzoddns = null)
    {
        // An entry is identified by network name plus device id. An existing entry keeps its
        // failure counter; the local address is always overwritten, the DDNS address only by a
        // non-empty value.
        caricafnz();
        lock (glolucchetto)
        {
            ServerNoto? esistente = gloelenco!.FirstOrDefault(s => s.NomeRete == nomerete && s.IdDispositivo == iddispositivo);
            if (esistente != null)
            {
                esistente.NomeDispositivo = nomedispositivo;
                esistente.IndirizzoLocale = indirizzolocale;
                if (!string.IsNullOrEmpty(indirizzoddns)) { esistente.IndirizzoDdns = indirizzoddns; }
            }
            else
            {
                gloelenco!.Add(new ServerNoto
                {
                    NomeRete = nomerete,
                    IdDispositivo = iddispositivo,
                    NomeDispositivo = nomedispositivo,
                    IndirizzoLocale = indirizzolocale,
                    IndirizzoDdns = indirizzoddns
                });
            }
            salvafnz();
        }
    }

    /// <summary>
    /// Returns a new list, but the ServerNoto objects in it are the same instances held in
    /// gloelenco.
    /// </summary>
    internal static List<ServerNoto> ElencoNotifnz(string nomerete)
    {
        caricafnz();
        lock (glolucchetto)
        {
            return gloelenco!.Where(s => s.NomeRete == nomerete).ToList();
        }
    }

    /// <summary>
    /// The server given here may not be an instance from gloelenco. In that case the reference
    /// checks in aggiornaesitofnz and valutafailoverserverattivofnz never match it, so it is
    /// neither kept nor failed over by the check.
    /// </summary>
    internal static void ImpostaServerAttivofnz(string nomerete, ServerNoto server)
    {
        lock (glolucchetto)
        {
            gloserverattivoperrete[nomerete] = server;
        }
    }

    // Cerca in elenco un server raggiungibile per la rete, testando prima l'indirizzo locale,
    // poi il fallback DDNS
    internal static async Task<ServerNoto?> TrovaServerRaggiungibilefnz(string nomerete)
    {
        // Tests the candidates one at a time in list order, and the first reachable one becomes
        // active. Each failure raises that server's counter and can remove it. If none answers,
        // the result is null and the active map is left unchanged.
        caricafnz();
        List<ServerNoto> candidati;
        lock (glolucchetto)
        {
            candidati = gloelenco!.Where(s => s.NomeRete == nomerete).ToList();
        }
        foreach (ServerNoto server in candidati)
        {
            bool raggiungibile = await testaservernotofnz(server);
            aggiornaesitofnz(server, raggiungibile);
            if (raggiungibile)
            {
                lock (glolucchetto)
                {
                    gloserverattivoperrete[nomerete] = server;
                }
                return server;
            }
        }
        return null;
    }

    // ------------------------- controllo periodico di raggiungibilita' -------------------------

    private static async Task controllaelencofnz()
    {
        // The flag is checked and set under one lock, so only one check runs at a time.
        lock (glolucchetto)
        {
            if (glocontrolloincorso) { return; }
            glocontrolloincorso = true;
        }
        try
        {
            caricafnz();
            List<ServerNoto> daControllare;
            lock (glolucchetto)
            {
                // Works on a copy, because aggiornaesitofnz can remove entries from gloelenco
                // during the loop.
                daControllare = gloelenco!.ToList();
            }
            // Keyed by instance; ServerNoto does not override Equals here.
            Dictionary<ServerNoto, bool> risultati = new();
            foreach (ServerNoto server in daControllare)
            {
                bool raggiungibile = await testaservernotofnz(server);
                risultati[server] = raggiungibile;
                aggiornaesitofnz(server, raggiungibile);
            }
            // Failover runs before bootstrap, so a network whose active server was replaced
            // already has an entry and is not sent to election.
            valutafailoverserverattivofnz(risultati);
            valutabootstrapserverassentefnz();
        }
        finally
        {
            // Runs even after an exception, so later ticks are not blocked forever.
            lock (glolucchetto)
            {
                glocontrolloincorso = false;
            }
        }
    }

    // Per le reti di cui questo PC non e' server attivo e per cui non e' noto alcun server attivo,
    // avvia l'elezione
    private static void valutabootstrapserverassentefnz()
    {
        // For each configured network that this machine does not serve and that has no active
        // entry, an election is requested on every 10 s cycle until an active server is recorded.
        foreach (Rete rete in Reti.ElencoOrdinatofnz())
        {
            string nomerete = rete.Nome;
            if (RuoloServer.EAttivofnz(nomerete)) { continue; }
            bool attivoNoto;
            lock (glolucchetto)
            {
                attivoNoto = gloserverattivoperrete.ContainsKey(nomerete);
            }
            if (!attivoNoto)
            {
                RuoloServer.AvviaElezionefnz(nomerete);
            }
        }
    }

    /// <summary>
    /// Success resets the counter to 0. Failure adds one: for example, a non-active server going
    /// from 4 to 5 is removed. The active server is kept and keeps counting 6, 7 and so on. The
    /// list is saved in both cases, so counters survive a restart.
    /// </summary>
    private static void aggiornaesitofnz(ServerNoto server, bool raggiungibile)
    {
        lock (glolucchetto)
        {
            if (raggiungibile)
            {
                server.TentativiFallitiConsecutivi = 0;
                salvafnz();
                return;
            }
            server.TentativiFallitiConsecutivi++;
            if (server.TentativiFallitiConsecutivi >= glosogliafallimenticonsecutivi)
            {
                // Compared by reference to the instance stored as active.
                bool eServerAttivo = gloserverattivoperrete.TryGetValue(server.NomeRete, out ServerNoto? attivo) && ReferenceEquals(attivo, server);
                if (eServerAttivo)
                {
                    // Il server attivo non va mai rimosso dall'elenco, anche oltre la soglia di falliti
                    // consecutivi: resta in elenco e viene ritentato ad ogni ciclo
                    LogDiagnostico.Scrivifnz("Instradamento", "controllo server noti", "WARN", $"server attivo '{server.NomeDispositivo}' (rete '{server.NomeRete}') oltre soglia fallimenti, mantenuto in elenco");
                }
                else
                {
                    gloelenco!.Remove(server);
                    LogDiagnostico.Scrivifnz("Instradamento", "controllo server noti", "WARN", $"server '{server.NomeDispositivo}' rimosso dall'elenco noti dopo {glosogliafallimenticonsecutivi} tentativi falliti consecutivi");
                }
            }
            salvafnz();
        }
    }

    // Se il server attivo di una rete e' irraggiungibile e oltre soglia, passa a un altro server
    // della stessa rete risultato raggiungibile; se non ce ne sono, avvia l'elezione
    private static void valutafailoverserverattivofnz(Dictionary<ServerNoto, bool> risultati)
    {
        // Works on a copy, so the map can be changed inside the loop.
        List<KeyValuePair<string, ServerNoto>> attivi;
        lock (glolucchetto)
        {
            attivi = gloserverattivoperrete.ToList();
        }
        foreach (KeyValuePair<string, ServerNoto> kv in attivi)
        {
            string nomerete = kv.Key;
            ServerNoto attivo = kv.Value;
            // Skips the network if its active server was not tested in this round (a different
            // instance or not in the list) or if it answered.
            if (!risultati.TryGetValue(attivo, out bool raggiungibile) || raggiungibile) { continue; }
            if (attivo.TentativiFallitiConsecutivi < glosogliafallimenticonsecutivi) { continue; }
            // Takes the first reachable server of the same network in the results; the
            // dictionary's enumeration order decides which one.
            ServerNoto? candidato = risultati
                .Where(kv => kv.Key.NomeRete == nomerete && !ReferenceEquals(kv.Key, attivo) && kv.Value)
                .Select(kv => kv.Key)
                .FirstOrDefault();
            if (candidato != null)
            {
                lock (glolucchetto)
                {
                    gloserverattivoperrete[nomerete] = candidato;
                }
                LogDiagnostico.Scrivifnz("Instradamento", "failover server attivo", "OK", $"rete '{nomerete}': passato a '{candidato.NomeDispositivo}' (gia' noto e raggiungibile)");
            }
            else
            {
                // Nessun altro server raggiungibile noto per questa rete
                RuoloServer.AvviaElezionefnz(nomerete);
            }
        }
    }

    // Un server noto viene provato sull'indirizzo locale e, in alternativa, sul DDNS
    private static async Task<bool> testaservernotofnz(ServerNoto server)
    {
        // Each round tries the local address, then DDNS, and returns true on the first connect
        // that succeeds.
        for (int tentativo = 0; tentativo < glotentativiinterni; tentativo++)
        {
            if (!string.IsNullOrEmpty(server.IndirizzoLocale) && await testaindirizzofnz(server.IndirizzoLocale))
            {
                return true;
            }
            if (!string.IsNullOrEmpty(server.IndirizzoDdns) && await testaindirizzofnz(server.IndirizzoDdns))
            {
                return true;
            }
            // There is no pause after the last round.
            if (tentativo < glotentativiinterni - 1) { await Task.Delay(glopausatentativiinternimillisecondi); }
        }
        return false;
    }

    // Solo handshake TCP di test (non viene scritto nulla)
    private static Task<bool> testaindirizzofnz(string indirizzo)
    {
        // The blocking connect runs on the thread pool. The socket is closed right away by the
        // using, without sending any data.
        return Task.Run(() =>
        {
            using Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try
            {
                IAsyncResult tentativo = socket.BeginConnect(indirizzo, Trasferimento.gloportatrasferimento, null, null);
                if (tentativo.AsyncWaitHandle.WaitOne(glotimeoutconnessionemillisecondi) && socket.Connected)
                {
                    socket.EndConnect(tentativo);
                    return true;
                }
                return false;
            }
            catch (Exception) { return false; }
        });
    }

    // ------------------------- persistenza -------------------------

    private static void caricafnz()
    {
        // Loads only once. A missing file, a read or parse error, or a JSON null all leave an
        // empty list; a later salvafnz then writes that list to the file.
        lock (glolucchetto)
        {
            if (gloelenco != null) { return; }
            string percorso = percorsocfgfnz();
            try
            {
                if (File.Exists(percorso))
                {
                    gloelenco = JsonSerializer.Deserialize<List<ServerNoto>>(File.ReadAllText(percorso)) ?? new List<ServerNoto>();
                    return;
                }
            }
            catch (Exception ex)
            {
                LogDiagnostico.Scrivifnz("Instradamento", "lettura elenco server noti", "ERRORE", ex.Message);
            }
            gloelenco = new List<ServerNoto>();
        }
    }

    /// <summary>
    /// Takes no lock itself; every caller in this class calls it while holding glolucchetto. Write
    /// errors are logged, not thrown.
    /// </summary>
    private static void salvafnz()
    {
        try
        {
            string json = JsonSerializer.Serialize(gloelenco, new JsonSerializerOptions { WriteIndented = true });
            PersistenzaFile.ScriviTestoAtomicofnz(percorsocfgfnz(), json);
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Instradamento", "salvataggio elenco server noti", "ERRORE", ex.Message);
        }
    }

    private static string percorsocfgfnz()
    {
        return Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_serverinoti_BriroTia.json");
    }
}

// Un server noto di una rete, salvato in cfg_serverinoti_BriroTia.json. Classe semplice:
// e' chiave di dizionario e si confronta per riferimento.
internal sealed class ServerNoto
{
    /// <summary>
    /// These attributes fix the JSON keys, so renaming a property does not change the saved file
    /// format.
    /// </summary>
    [JsonPropertyName("nomerete")]
    public string NomeRete { get; set; } = "";
    [JsonPropertyName("iddispositivo")]
    public string IdDispositivo { get; set; } = "";
    [JsonPropertyName("nomedispositivo")]
    public string NomeDispositivo { get; set; } = "";
    [JsonPropertyName("indirizzolocale")]
    public string IndirizzoLocale { get; set; } = "";
    [JsonPropertyName("indirizzoddns")]
    public string? IndirizzoDdns { get; set; }
    /// <summary>
    /// Saved with the entry, so a server's failure count carries over a restart.
    /// </summary>
    [JsonPropertyName("tentativifalliticonsecutivi")]
    public int TentativiFallitiConsecutivi { get; set; }
}
