/*
 * Finds nearby devices and carries network invitations over UDP port 47800, one UTF-8 JSON object
 * per datagram, told apart by its "tipo" field. Avviafnz binds one shared listening socket, read
 * by a background thread, and starts a 5-second timer that broadcasts this device's announcements
 * and marks silent catalog devices absent. Each received datagram goes through
 * GestisciDatagrammafnz, which drops those carrying this device's id and routes searches,
 * invitations, announcements, server promotions, network deletions and invitation outcomes to
 * handlers or events. The active network name, devices heard by IP, scanned prefixes and the
 * current strada search are shared state guarded by glolucchetto. Sends open a fresh UdpClient per
 * datagram and only log their errors.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroTia;

//  Annuncio periodico di presenza su UDP 47800; con tipo "invito" e' anche l'invito a una rete e con
//  tipo "ricerca" chiede ai dispositivi vicini di annunciarsi. Gli annunci di versioni precedenti non
//  hanno il tipo e possono mancare di alcuni campi.
internal sealed class MessaggioAnnuncio
{
    /// <summary>
    /// The empty type is handled like "annuncio" on receipt, so announcements that omit it are
    /// still processed as announcements.
    /// </summary>
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "annuncio";
    [JsonPropertyName("nomeRete")]
    public string NomeRete { get; set; } = "";
    [JsonPropertyName("idRete")]
    public string IdRete { get; set; } = "";
    [JsonPropertyName("idDispositivo")]
    public string IdDispositivo { get; set; } = "";
    [JsonPropertyName("nomeDispositivo")]
    public string NomeDispositivo { get; set; } = "";
    [JsonPropertyName("serverAttivo")]
    public bool ServerAttivo { get; set; }
    [JsonPropertyName("richiedePasswordIngresso")]
    public bool RichiedePasswordIngresso { get; set; }
    [JsonPropertyName("candidatoServer")]
    public bool CandidatoServer { get; set; }
    /// <summary>
    /// Stays int.MaxValue when the sender omits the field; the sender fills it from its own
    /// PrioritaCandidaturaServer setting.
    /// </summary>
    [JsonPropertyName("prioritaCandidatura")]
    public int PrioritaCandidatura { get; set; } = int.MaxValue;
    [JsonPropertyName("versioneApp")]
    public string VersioneApp { get; set; } = "";
    [JsonPropertyName("protocolloVersione")]
    public int ProtocolloVersione { get; set; }
    [JsonPropertyName("portaAggiornamento")]
    public int PortaAggiornamento { get; set; }
    /// <summary>
    /// Filled with the distinct local addresses of every active strada of the sender.
    /// </summary>
    [JsonPropertyName("indirizziPropri")]
    public List<string> IndirizziPropri { get; set; } = new();
    [JsonPropertyName("statiRelay")]
    public List<VoceRelayAttivo> StatiRelay { get; set; } = new();
    /// <summary>
    /// Prefixes the sender has scanned; receivers merge them through FondiRetiFisicheScanditefnz so
    /// their own broadcasts also reach those prefixes.
    /// </summary>
    [JsonPropertyName("retiFisicheScandite")]
    public List<string> RetiFisicheScandite { get; set; } = new();
    /// <summary>
    /// Set only on invitations: the inviter's own best address if it is the server, otherwise the
    /// local address of the known active server, or empty.
    /// </summary>
    [JsonPropertyName("ipServerReale")]
    public string IpServerReale { get; set; } = "";
    /// <summary>
    /// Non-zero only when the sender is the network's server; receivers check it only when it is
    /// greater than 0.
    /// </summary>
    [JsonPropertyName("versioneBlocchi")]
    public int VersioneBlocchi { get; set; }
    /// <summary>
    /// Integer pair produced by Reti.PolicyOrigineWirefnz, (0, 0) when the sender has no local
    /// network of that name; receivers adopt it only from announcements flagged ServerAttivo.
    /// </summary>
    [JsonPropertyName("policyOrigine")]
    public int PolicyOrigine { get; set; }
    [JsonPropertyName("versionePolicyOrigine")]
    public int VersionePolicyOrigine { get; set; }
}

//  Il vincitore dell'elezione di fallback si annuncia come nuovo server della rete.
internal sealed class AnnuncioPromozioneServer
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "promozioneServer";
    [JsonPropertyName("nomeRete")]
    public string NomeRete { get; set; } = "";
    [JsonPropertyName("idRete")]
    public string IdRete { get; set; } = "";
    [JsonPropertyName("idDispositivo")]
    public string IdDispositivo { get; set; } = "";
    [JsonPropertyName("nomeDispositivo")]
    public string NomeDispositivo { get; set; } = "";
}

//  Il server di una rete la elimina per tutti i membri.
internal sealed class AnnuncioReteEliminata
{
    [JsonPropertyName("tipo")]
    public string Tipo { get; set; } = "reteEliminata";
    [JsonPropertyName("idRete")]
    public string IdRete { get; set; } = "";
    [JsonPropertyName("idDispositivo")]
    public string IdDispositivo { get; set; } = "";
}

// Scoperta dei dispositivi su UDP 47800: un oggetto JSON UTF-8 per datagramma, distinto dal campo "tipo".
internal static class Discovery
{
    /// <summary>
    /// Used both for the listening bind and as the destination port of every send, so all peers
    /// must agree on it.
    /// </summary>
    internal const int gloportadiscovery = 47800;
    private const int glointervalloannunciomillisecondi = 5000;
    /// <summary>
    /// One threshold serves both ElencoTrovatifnz and segnaassentifnz: a device silent for more
    /// than 20 seconds, four missed 5-second announcements, drops out.
    /// </summary>
    private const int glosecondiscadenzadispositivo = 20;
    /// <summary>
    /// Length of the window opened by RicercaSuStradafnz during which answering devices on that
    /// prefix are invited.
    /// </summary>
    private const int glosecondidurataricercastrada = 15;
    private const int glotimeoutverificamillisecondi = 2000;

    internal static event Action<MessaggioAnnuncio, string>? DispositivoTrovato;
    internal static event Action? ElencoDispositiviCambiato;
    internal static event Action<AnnuncioPromozioneServer, string>? PromozioneServerRicevuta;
    internal static event Action<AnnuncioReteEliminata, string>? ReteEliminataRicevuta;
    internal static event Action<EsitoInvitoRete, string>? EsitoInvitoRicevuto;

    /// <summary>
    /// Guards glonomerete, gloricevitore, glotimerannuncio, glotrovati, gloretifisichescandite and
    /// gloricercastrada, which the timer, the receive thread and callers touch concurrently.
    /// </summary>
    private static readonly object glolucchetto = new();
    private static UdpClient? gloricevitore;
    private static System.Threading.Timer? glotimerannuncio;
    private static string glonomerete = "";
    // Dispositivi sentiti di recente: chiave ip.
    private static readonly Dictionary<string, (string Nome, string Id, DateTime Visto)> glotrovati = new();
    /// <summary>
    /// Prefixes without the last octet; nothing here removes entries, so every later broadcast also
    /// goes to each one's .255 address.
    /// </summary>
    private static readonly HashSet<string> gloretifisichescandite = new();
    // Ricerca su una strada in corso: i dispositivi che rispondono da quella parte di rete ricevono l'invito.
    private static (string NomeRete, string Prefisso, DateTime Scadenza, HashSet<string> Invitati)? gloricercastrada;

    /// <summary>
    /// Can be called again to change the announced network: the listener and timer are created only
    /// once, so a repeat call only replaces the name.
    /// </summary>
    internal static void Avviafnz(string nomerete)
    {
        lock (glolucchetto)
        {
            glonomerete = nomerete ?? "";
        }
        avviaascoltofnz();
        lock (glolucchetto)
        {
            // Due time 0 makes the first announcement immediate; later ones follow every 5
            // seconds.
            glotimerannuncio ??= new System.Threading.Timer(_ => ciclofnz(), null, 0, glointervalloannunciomillisecondi);
        }
    }

    // Primo avvio senza rete: ascolto e richiesta di annuncio ai dispositivi vicini.
    internal static void AvviaRicercafnz()
    {
        Avviafnz("");
        inviaricercafnz(null);
    }

    /// <summary>
    /// Closing the socket makes the blocked Receive throw, which ends the receive thread; a later
    /// Avviafnz binds a new socket and thread.
    /// </summary>
    internal static void Fermafnz()
    {
        lock (glolucchetto)
        {
            glotimerannuncio?.Dispose();
            glotimerannuncio = null;
            gloricevitore?.Close();
            gloricevitore = null;
        }
    }

    /// <summary>
    /// Broadcasts a search so neighbours answer directly, then broadcasts this device's own
    /// announcements.
    /// </summary>
    internal static void RicercaImmediatafnz(string nomerete)
    {
        inviaricercafnz(null);
        annunciafnz(null);
    }

    internal static void RicercaSuStradafnz(Strada strada, string nomerete)
    {
        lock (glolucchetto)
        {
            gloretifisichescandite.Add(strada.Prefisso);
            // A new empty invited set per search, so each device is invited at most once within
            // one search.
            gloricercastrada = (nomerete, strada.Prefisso, DateTime.Now.AddSeconds(glosecondidurataricercastrada), new HashSet<string>());
        }
        LogDiagnostico.Scrivifnz("Discovery", "ricerca su strada", "OK", $"{Strade.Etichettafnz(strada.Tipo)} {strada.Prefisso}.1-254 per '{nomerete}'");
        _ = Task.Run(() =>
        {
            for (int ultimo = 1; ultimo <= 254; ultimo++)
            {
                string ip = strada.Prefisso + "." + ultimo;
                if (ip != strada.IndirizzoLocale)
                {
                    inviaricercafnz(ip);
                }
            }
        });
    }

    /// <summary>
    /// An invitation is a normal announcement for the network, retyped as "invito" and carrying the
    /// server address the invitee should use.
    /// </summary>
    internal static void RinnovaInvitofnz(string ip, string nomerete)
    {
        MessaggioAnnuncio invito = creaannunciofnz(nomerete);
        invito.Tipo = "invito";
        invito.IpServerReale = RuoloServer.EAttivofnz(nomerete)
            ? IndirizzoIpLocalefnz() ?? ""
            : Instradamento.ServerAttivofnz(nomerete)?.IndirizzoLocale ?? "";
        inviafnz(invito, ip);
        LogDiagnostico.Scrivifnz("Discovery", "invito inviato", "OK", $"'{nomerete}' -> {ip}");
    }

    /// <summary>
    /// Unicast reply to the inviter carrying this device's identity and the chosen outcome string.
    /// </summary>
    internal static void InviaEsitoInvitofnz(string ip, string idrete, string nomerete, string esito)
    {
        inviafnz(new EsitoInvitoRete
        {
            IdRete = idrete,
            NomeRete = nomerete,
            IdDispositivo = Identita.LeggiIdDispositivofnz(),
            NomeDispositivo = Identita.LeggiNomeDispositivofnz(),
            Esito = esito
        }, ip);
    }

    /// <summary>
    /// Sent only to broadcast destinations, so peers outside the active strade and scanned prefixes
    /// do not receive it.
    /// </summary>
    internal static void InviaAnnuncioPromozioneServerfnz(string nomerete, string idrete, string iddispositivo, string nomedispositivo)
    {
        AnnuncioPromozioneServer annuncio = new() { NomeRete = nomerete, IdRete = idrete, IdDispositivo = iddispositivo, NomeDispositivo = nomedispositivo };
        foreach (string destinazione in destinazionibroadcastfnz())
        {
            inviafnz(annuncio, destinazione);
        }
    }

    // Prima dello smontaggio della rete: broadcast e invio diretto ai membri noti.
    internal static void InviaReteEliminatafnz(string idrete)
    {
        AnnuncioReteEliminata annuncio = new() { IdRete = idrete, IdDispositivo = Identita.LeggiIdDispositivofnz() };
        // Looked up by id; if the network is no longer listed locally, only the broadcast
        // destinations are used.
        string? nomerete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Id == idrete)?.Nome;
        IEnumerable<string> membri = nomerete == null ? Enumerable.Empty<string>()
            : RuoloServer.CatalogoRosterfnz(nomerete).Select(d => d.Ip).Where(ip => !string.IsNullOrEmpty(ip));
        // Distinct keeps a member address that also appears among the broadcast destinations from
        // receiving the datagram twice.
        foreach (string destinazione in destinazionibroadcastfnz().Concat(membri).Distinct())
        {
            inviafnz(annuncio, destinazione);
        }
        LogDiagnostico.Scrivifnz("Discovery", "rete eliminata annunciata", "OK", $"'{nomerete}' id={idrete}");
    }

    // Verifica in background che il dispositivo del catalogo risponda sulla porta 47900. Il callback e'
    // chiamato una sola volta in ogni caso; chi non risponde e' segnato assente.
    internal static void VerificaDispositivofnz(string id, string nomerete, Action<bool>? alrisultato)
    {
        // Runs on a pool thread, so the callback and the catalog updates happen off the caller's
        // thread.
        _ = Task.Run(() =>
        {
            bool attivo = false;
            try
            {
                // An unknown id gives a null device: its address becomes empty and the relay
                // attempt below is skipped.
                DispositivoCatalogo? dispositivo = RuoloServer.CatalogoRosterfnz(nomerete).FirstOrDefault(d => d.Id == id);
                // The socket is only a reachability probe and is disposed at once.
                using (Socket? prova = Trasferimento.Connettifnz(dispositivo?.Ip ?? "", glotimeoutverificamillisecondi))
                {
                    attivo = prova != null;
                }
                // Senza collegamento diretto risponde anche tramite il server della rete.
                if (!attivo && dispositivo != null)
                {
                    using Socket? tramite = AttraversamentoNat.ConnettiTramiteRelayfnz(nomerete, dispositivo);
                    attivo = tramite != null;
                }
            }
            catch (Exception)
            {
                // Any failure while probing counts as not reachable.
                attivo = false;
            }
            // Only an absence raises ElencoDispositiviCambiato; marking a device present raises no
            // event.
            if (!attivo)
            {
                RuoloServer.ImpostaPresentefnz(nomerete, id, false);
                ElencoDispositiviCambiato?.Invoke();
            }
            else
            {
                RuoloServer.ImpostaPresentefnz(nomerete, id, true);
            }
            alrisultato?.Invoke(attivo);
        });
    }

    /// <summary>
    /// Merges prefixes reported by peers; null input is ignored, blank entries skipped, and the set
    /// drops duplicates.
    /// </summary>
    internal static void FondiRetiFisicheScanditefnz(IEnumerable<string>? prefissi)
    {
        if (prefissi == null)
        {
            return;
        }
        lock (glolucchetto)
        {
            foreach (string prefisso in prefissi.Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                gloretifisichescandite.Add(prefisso);
            }
        }
    }

    // Indirizzo di questo dispositivo sulla strada migliore, o null senza strade attive.
    internal static string? IndirizzoIpLocalefnz()
    {
        // Picks the active strada with the smallest ViaMigliore.PrioritaDafnz value for its type.
        return Strade.ElencoAttivefnz().OrderBy(s => ViaMigliore.PrioritaDafnz(s.Tipo)).FirstOrDefault()?.IndirizzoLocale;
    }

    // Dispositivi sentiti negli ultimi 20 secondi: nome e indirizzo.
    internal static List<(string nome, string ip)> ElencoTrovatifnz()
    {
        lock (glolucchetto)
        {
            // Stale entries are never deleted from glotrovati; they are filtered out here at read
            // time, and the key is the sender's IP.
            return glotrovati.Where(v => (DateTime.Now - v.Value.Visto).TotalSeconds <= glosecondiscadenzadispositivo)
                .Select(v => (v.Value.Nome, v.Key)).ToList();
        }
    }

    // ------------------------- ricezione -------------------------

    private static void avviaascoltofnz()
    {
        UdpClient ricevitore;
        lock (glolucchetto)
        {
            // Already listening: returning here avoids a second bind and a second receive thread.
            if (gloricevitore != null)
            {
                return;
            }
            try
            {
                ricevitore = new UdpClient();
                // ReuseAddress must be set before Bind so port 47800 can be shared with other
                // sockets on the same machine.
                ricevitore.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                ricevitore.EnableBroadcast = true;
                ricevitore.Client.Bind(new IPEndPoint(IPAddress.Any, gloportadiscovery));
                gloricevitore = ricevitore;
            }
            catch (Exception eccezione)
            {
                // gloricevitore stays null after a failed bind, so a later Avviafnz tries again.
                LogDiagnostico.Scrivifnz("Discovery", "apertura porta UDP 47800", "ERRORE", eccezione.Message);
                return;
            }
        }
        // Background thread, so it does not keep the process alive on exit.
        Thread filo = new(() => ciclodiricezionefnz(ricevitore)) { IsBackground = true, Name = "Discovery" };
        filo.Start();
    }

    private static void ciclodiricezionefnz(UdpClient ricevitore)
    {
        while (true)
        {
            IPEndPoint mittente = new(IPAddress.Any, 0);
            byte[] dati;
            try
            {
                dati = ricevitore.Receive(ref mittente);
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            catch (SocketException)
            {
                // A socket error on the current socket is treated as transient and receiving
                // continues; if the socket was closed or replaced, the thread ends.
                lock (glolucchetto)
                {
                    if (gloricevitore != ricevitore) return;
                }
                continue;
            }
            try
            {
                // Handler exceptions are logged here so one bad datagram cannot end the receive
                // loop.
                GestisciDatagrammafnz(Encoding.UTF8.GetString(dati), mittente.Address.ToString());
            }
            catch (Exception eccezione)
            {
                LogDiagnostico.Scrivifnz("Discovery", "datagramma ricevuto", "WARN", eccezione.Message);
            }
        }
    }

    // Smista un datagramma per tipo; quelli malformati o di questo stesso dispositivo sono ignorati.
    internal static void GestisciDatagrammafnz(string testo, string ip)
    {
        string idlocale = Identita.LeggiIdDispositivofnz();
        // Types not listed fall through the switch and the datagram is silently ignored.
        switch (ProtocolloTrasferimento.leggicampotipofnz(testo))
        {
            case "":
            case "annuncio":
            case "invito":
            case "ricerca":
                MessaggioAnnuncio? annuncio = ProtocolloTrasferimento.decodificarigafnz<MessaggioAnnuncio>(testo);
                if (annuncio == null || string.IsNullOrEmpty(annuncio.IdDispositivo) || annuncio.IdDispositivo == idlocale)
                {
                    return;
                }
                // An explicit JSON null overrides the initializers, so empty lists are restored
                // before handlers enumerate them.
                annuncio.IndirizziPropri ??= new List<string>();
                annuncio.StatiRelay ??= new List<VoceRelayAttivo>();
                annuncio.RetiFisicheScandite ??= new List<string>();
                gestisciannunciofnz(annuncio, ip);
                return;
            case "esitoInvito":
                EsitoInvitoRete? esito = ProtocolloTrasferimento.decodificarigafnz<EsitoInvitoRete>(testo);
                if (esito != null && esito.IdDispositivo != idlocale)
                {
                    EsitoInvitoRicevuto?.Invoke(esito, ip);
                }
                return;
            case "promozioneServer":
                AnnuncioPromozioneServer? promozione = ProtocolloTrasferimento.decodificarigafnz<AnnuncioPromozioneServer>(testo);
                if (promozione != null && promozione.IdDispositivo != idlocale)
                {
                    LogDiagnostico.Scrivifnz("Discovery", "promozione server ricevuta", "OK", $"'{promozione.NomeRete}': {promozione.NomeDispositivo} ({ip})");
                    PromozioneServerRicevuta?.Invoke(promozione, ip);
                }
                return;
            case "reteEliminata":
                AnnuncioReteEliminata? eliminata = ProtocolloTrasferimento.decodificarigafnz<AnnuncioReteEliminata>(testo);
                if (eliminata != null && eliminata.IdDispositivo != idlocale)
                {
                    ReteEliminataRicevuta?.Invoke(eliminata, ip);
                }
                return;
        }
    }

    /// <summary>
    /// Searches and invitations return before the device is recorded, so only plain announcements
    /// enter glotrovati.
    /// </summary>
    private static void gestisciannunciofnz(MessaggioAnnuncio annuncio, string ip)
    {
        if (annuncio.Tipo == "ricerca")
        {
            // Risposta diretta a chi cerca: gli annunci delle reti di questo dispositivo.
            annunciafnz(ip);
            return;
        }
        if (annuncio.Tipo == "invito")
        {
            // An invitation to a network already held locally with the same id is ignored.
            if (Reti.ElencoOrdinatofnz().Any(r => r.Id == annuncio.IdRete))
            {
                return;
            }
            LogDiagnostico.Scrivifnz("Discovery", "invito ricevuto", "OK", $"'{annuncio.NomeRete}' da {annuncio.NomeDispositivo} ({ip})");
            DiscoveryInvito.GestisciInvitoRicevutofnz(annuncio, ip);
            return;
        }
        lock (glolucchetto)
        {
            // Keyed by IP: a device heard from a new address gets a second entry, and each
            // announcement refreshes the time.
            glotrovati[ip] = (annuncio.NomeDispositivo, annuncio.IdDispositivo, DateTime.Now);
        }
        // Origin policy and block version are taken only from announcements whose sender claims to
        // be the server.
        if (annuncio.ServerAttivo)
        {
            Reti.AdottaPolicyOrigineAnnunciofnz(annuncio.IdRete, annuncio.NomeRete, annuncio.PolicyOrigine, annuncio.VersionePolicyOrigine);
            if (annuncio.VersioneBlocchi > 0)
            {
                DiscoveryInvito.VerificaVersioneBlocchifnz(annuncio.IdRete, annuncio.NomeRete, annuncio.VersioneBlocchi, ip);
            }
        }
        DispositivoTrovato?.Invoke(annuncio, ip);
        // Runs after the event so a device answering an active strada search can also be invited.
        invitaseinricercafnz(annuncio, ip);
    }

    // Un dispositivo con l'app, sulla strada in ricerca e non ancora nella rete, riceve l'invito.
    private static void invitaseinricercafnz(MessaggioAnnuncio annuncio, string ip)
    {
        string nomerete;
        lock (glolucchetto)
        {
            if (gloricercastrada is not { } ricerca || DateTime.Now > ricerca.Scadenza
                || !ip.StartsWith(ricerca.Prefisso + ".", StringComparison.Ordinal) || !ricerca.Invitati.Add(annuncio.IdDispositivo))
            {
                return;
            }
            nomerete = ricerca.NomeRete;
        }
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
        // No invitation if the network is not local, the device already announces its id, or it is
        // blocked.
        if (rete == null || annuncio.IdRete == rete.Id || rete.DispositiviBloccati.Contains(annuncio.IdDispositivo))
        {
            return;
        }
        RinnovaInvitofnz(ip, nomerete);
    }

    // ------------------------- invio -------------------------

    private static void ciclofnz()
    {
        try
        {
            // Exceptions are logged rather than thrown, because an exception escaping a timer
            // callback would end the process.
            annunciafnz(null);
            segnaassentifnz();
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Discovery", "annuncio periodico", "WARN", eccezione.Message);
        }
    }

    // Annuncia la rete attiva e le reti di cui questo dispositivo e' server; ip null = broadcast.
    private static void annunciafnz(string? ip)
    {
        string nomerete;
        lock (glolucchetto)
        {
            nomerete = glonomerete;
        }
        // Networks this device serves, with the active network put first when it is not already
        // among them.
        List<string> reti = RuoloServer.RetiAttiveElencofnz();
        if (!string.IsNullOrEmpty(nomerete) && !reti.Contains(nomerete))
        {
            reti.Insert(0, nomerete);
        }
        HashSet<string> retilocali = new(Reti.ElencoOrdinatofnz().Select(r => r.Nome));
        List<string> destinazioni = ip != null ? new List<string> { ip } : destinazionibroadcastfnz();
        // Senza reti: la sola presenza, cosi' il dispositivo puo' essere trovato e invitato.
        foreach (string rete in reti.Where(retilocali.Contains).DefaultIfEmpty(""))
        {
            // Only names that exist as local networks are announced; for example reti Casa and
            // Ufficio with only Casa local gives one announcement per destination.
            MessaggioAnnuncio annuncio = creaannunciofnz(rete);
            foreach (string destinazione in destinazioni)
            {
                inviafnz(annuncio, destinazione);
            }
        }
    }

    private static MessaggioAnnuncio creaannunciofnz(string nomerete)
    {
        // An unknown name gives empty id, no password requirement and policy (0, 0).
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
        bool server = RuoloServer.EAttivofnz(nomerete);
        ContenutoImpostazioniCfg impostazioni = Impostazioni.Correntifnz();
        (int policy, int versionepolicy) = rete == null ? (0, 0) : Reti.PolicyOrigineWirefnz(rete);
        // The lock is held to copy gloretifisichescandite into the message.
        lock (glolucchetto)
        {
            return new MessaggioAnnuncio
            {
                NomeRete = nomerete,
                IdRete = rete?.Id ?? "",
                IdDispositivo = Identita.LeggiIdDispositivofnz(),
                NomeDispositivo = Identita.LeggiNomeDispositivofnz(),
                ServerAttivo = server,
                RichiedePasswordIngresso = rete?.RichiedePasswordIngresso ?? false,
                CandidatoServer = impostazioni.PuoFareDaServerCandidatura,
                PrioritaCandidatura = impostazioni.PrioritaCandidaturaServer,
                VersioneApp = Identita.LeggiVersioneAppfnz(),
                ProtocolloVersione = Identita.gloprotocolloversione,
                PortaAggiornamento = AutoAggiornamento.gloportaaggiornamento,
                IndirizziPropri = Strade.ElencoAttivefnz().Select(s => s.IndirizzoLocale).Distinct().ToList(),
                StatiRelay = server ? AttraversamentoNat.RelayAttivifnz(nomerete) : new List<VoceRelayAttivo>(),
                RetiFisicheScandite = gloretifisichescandite.ToList(),
                VersioneBlocchi = server ? rete?.VersioneBlocchi ?? 0 : 0,
                PolicyOrigine = policy,
                VersionePolicyOrigine = versionepolicy
            };
        }
    }

    // Richiesta di annuncio: ip null = broadcast.
    private static void inviaricercafnz(string? ip)
    {
        // Only type and identity are set; other fields keep their defaults, which receivers do not
        // use for searches.
        MessaggioAnnuncio ricerca = new()
        {
            Tipo = "ricerca",
            IdDispositivo = Identita.LeggiIdDispositivofnz(),
            NomeDispositivo = Identita.LeggiNomeDispositivofnz()
        };
        foreach (string destinazione in ip != null ? new List<string> { ip } : destinazionibroadcastfnz())
        {
            inviafnz(ricerca, destinazione);
        }
    }

    // Broadcast diretto di ogni strada attiva e di ogni parte di rete scandita; senza strade, il broadcast generale.
    private static List<string> destinazionibroadcastfnz()
    {
        HashSet<string> prefissi = new(Strade.ElencoAttivefnz().Select(s => s.Prefisso));
        lock (glolucchetto)
        {
            prefissi.UnionWith(gloretifisichescandite);
        }
        List<string> destinazioni = prefissi.Select(p => p + ".255").ToList();
        if (destinazioni.Count == 0)
        {
            destinazioni.Add(IPAddress.Broadcast.ToString());
        }
        return destinazioni;
    }

    /// <summary>
    /// A new client per datagram with EnableBroadcast so .255 destinations are allowed; errors are
    /// logged, so loops over destinations keep going.
    /// </summary>
    private static void inviafnz<T>(T messaggio, string ip)
    {
        try
        {
            byte[] dati = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(messaggio));
            using UdpClient mittente = new() { EnableBroadcast = true };
            mittente.Send(dati, dati.Length, ip, gloportadiscovery);
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Discovery", "invio datagramma", "WARN", ip + ": " + eccezione.Message);
        }
    }

    // Dispositivi della rete attiva non sentiti da oltre 20 secondi: assenti.
    private static void segnaassentifnz()
    {
        string nomerete;
        lock (glolucchetto)
        {
            nomerete = glonomerete;
        }
        // Without an active network nothing is marked.
        if (string.IsNullOrEmpty(nomerete))
        {
            return;
        }
        bool cambiato = false;
        foreach (DispositivoCatalogo dispositivo in RuoloServer.CatalogoRetefnz(nomerete))
        {
            // Uses the last-seen time kept by RuoloServer; any device past 20 seconds is marked
            // absent again and the event fires on every tick while such a device remains.
            if ((DateTime.Now - RuoloServer.UltimoVistoDispositivofnz(nomerete, dispositivo.Id)).TotalSeconds > glosecondiscadenzadispositivo)
            {
                RuoloServer.ImpostaPresentefnz(nomerete, dispositivo.Id, false);
                cambiato = true;
            }
        }
        if (cambiato)
        {
            ElencoDispositiviCambiato?.Invoke();
        }
    }
}
