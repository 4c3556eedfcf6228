/*
 * Lets members reach each other through the network's active server when a direct connection
 * fails, and opens TCP port 47900 on the router with UPnP. A sender calls ConnettiTramiteRelayfnz,
 * which contacts the server's local address and then its DDNS address, sends a RichiestaRelay with
 * an HMAC proof, and keeps the socket once accepted. On the server, GestisciRichiestaRelayfnz
 * checks membership and the proof, connects to the target, replies, then copies bytes both ways
 * while the relay is listed in glorelayperrete, which Discovery includes in the server's
 * announcements. AggiornaPerReteAttivafnz keeps a timer that renews the port mapping via SSDP and
 * SOAP, or stops it and deletes the mapping.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace BriroTia;

// Attraversamento del NAT: il server attivo fa da tramite (relay) quando un membro non raggiunge
// direttamente il destinatario, e con UPnP apre la porta 47900 sul router.
internal static class AttraversamentoNat
{
    private const int glotimeoutconnessionemillisecondi = 3000;
    private const int glosecondiricercassdp = 3;
    /// <summary>
    /// Lease of 3600 seconds renewed every 30 minutes, so a mapping lapses by itself within an hour
    /// once renewals stop.
    /// </summary>
    private const int glosecondidurataporta = 3600;
    private const int glominutirinnovoporta = 30;
    private const string glotipogatewayssdp = "urn:schemas-upnp-org:device:InternetGatewayDevice:1";

    private static readonly object glolucchetto = new();
    /// <summary>
    /// Relays in progress per network name, guarded by glolucchetto.
    /// </summary>
    private static readonly Dictionary<string, List<VoceRelayAttivo>> glorelayperrete = new();
    /// <summary>
    /// Shared by description download and SOAP calls; the 8-second timeout bounds each router
    /// request.
    /// </summary>
    private static readonly HttpClient glohttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static System.Threading.Timer? glotimerupnp;
    // Porta mappata: servizio di controllo e tipo di servizio del router.
    private static (string UrlControllo, string TipoServizio)? gloportamappata;

    // Relay che questo dispositivo, server della rete, sta portando adesso.
    internal static List<VoceRelayAttivo> RelayAttivifnz(string nomerete)
    {
        lock (glolucchetto)
        {
            // Returns a copy so callers can enumerate it outside the lock.
            return glorelayperrete.TryGetValue(nomerete, out List<VoceRelayAttivo>? elenco) ? elenco.ToList() : new List<VoceRelayAttivo>();
        }
    }

    // Prova di appartenenza alla rete: HMAC della coppia con id e chiave di pairing della rete.
    internal static string ProvaRelayfnz(Rete rete, string idmittente, string iddestinatario)
    {
        using HMACSHA256 hmac = new(Encoding.UTF8.GetBytes(rete.Id + ":" + Reti.ChiavePairingRetefnz(rete)));
        // Both sides compute it from the same network id and pairing key, and the message
        // "mittente>destinatario" ties the proof to one ordered pair.
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(idmittente + ">" + iddestinatario)));
    }

    // Lato mittente: connessione al destinatario tramite il server attivo della rete, o null.
    internal static Socket? ConnettiTramiteRelayfnz(string nomerete, DispositivoCatalogo destinatario)
    {
        ServerNoto? server = Instradamento.ServerAttivofnz(nomerete);
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
        string idlocale = Identita.LeggiIdDispositivofnz();
        // No relay when the server is unknown, the network is missing, the server is itself the
        // target, or this device is the server.
        if (server == null || rete == null || server.IdDispositivo == destinatario.Id || server.IdDispositivo == idlocale)
        {
            return null;
        }
        // Local address first, then the DDNS address; a null address is passed as empty.
        foreach (string? indirizzo in new[] { server.IndirizzoLocale, server.IndirizzoDdns })
        {
            Socket? socket = Trasferimento.Connettifnz(indirizzo ?? "", glotimeoutconnessionemillisecondi);
            if (socket == null)
            {
                continue;
            }
            try
            {
                using NetworkStream flusso = new(socket, ownsSocket: false);
                // The stream does not own the socket, so disposing it leaves the socket open for
                // the caller.
                ProtocolloTrasferimento.scrivijsonfnz(flusso, new RichiestaRelay
                {
                    IdDestinatario = destinatario.Id,
                    IdMittente = idlocale,
                    NomeRete = nomerete,
                    ProvaRelay = ProvaRelayfnz(rete, idlocale, destinatario.Id)
                });
                // Only an explicit true accepts; a missing or unreadable reply counts as refused.
                if (ProtocolloTrasferimento.leggijsonfnz<RispostaRelay>(flusso)?.Esito == true)
                {
                    LogDiagnostico.Scrivifnz("AttraversamentoNat", "relay", "OK", $"{destinatario.Nome} tramite {server.NomeDispositivo}");
                    return socket;
                }
                LogDiagnostico.Scrivifnz("AttraversamentoNat", "relay", "WARN", $"{destinatario.Nome}: relay rifiutato da {server.NomeDispositivo}");
            }
            catch (Exception eccezione)
            {
                LogDiagnostico.Scrivifnz("AttraversamentoNat", "relay", "WARN", eccezione.Message);
            }
            // Reached on refusal or error: the socket is closed and the next address is tried.
            socket.Dispose();
        }
        return null;
    }

    // Lato server: un membro non bloccato della rete chiede di raggiungere un dispositivo del catalogo;
    // le due connessioni sono unite finche' una delle due si chiude.
    internal static void GestisciRichiestaRelayfnz(NetworkStream flusso, RichiestaRelay richiesta, string ipremoto)
    {
        string nomerete = richiesta.NomeRete ?? "";
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
        // All four checks must pass: local network served here, sender not blocked, sender in the
        // roster, and a matching recomputed proof.
        bool membro = rete != null && RuoloServer.EAttivofnz(nomerete)
            && !rete.DispositiviBloccati.Contains(richiesta.IdMittente)
            && RuoloServer.CatalogoRosterfnz(nomerete).Any(d => d.Id == richiesta.IdMittente)
            && richiesta.ProvaRelay == ProvaRelayfnz(rete, richiesta.IdMittente, richiesta.IdDestinatario);
        // A non-member gets an empty target address; the reply below reports true only when the
        // target connection succeeded.
        string ipdestinatario = membro ? RuoloServer.CatalogoRetefnz(nomerete).FirstOrDefault(d => d.Id == richiesta.IdDestinatario)?.Ip ?? "" : "";
        Socket? destinazione = Trasferimento.Connettifnz(ipdestinatario, glotimeoutconnessionemillisecondi);
        // The reply is sent before any relayed bytes, matching the sender, which reads it before
        // using the socket.
        ProtocolloTrasferimento.scrivijsonfnz(flusso, new RispostaRelay { Esito = destinazione != null });
        if (destinazione == null)
        {
            LogDiagnostico.Scrivifnz("AttraversamentoNat", "richiesta relay", "WARN", $"da {ipremoto} verso {richiesta.IdDestinatario}: rifiutata");
            return;
        }
        // Listed while active so announcements of this server show it in StatiRelay.
        VoceRelayAttivo voce = new() { IdMittente = richiesta.IdMittente, IdDestinatario = richiesta.IdDestinatario, Avviato = DateTime.Now };
        lock (glolucchetto)
        {
            if (!glorelayperrete.TryGetValue(nomerete, out List<VoceRelayAttivo>? elenco))
            {
                elenco = new List<VoceRelayAttivo>();
                glorelayperrete[nomerete] = elenco;
            }
            elenco.Add(voce);
        }
        LogDiagnostico.Scrivifnz("AttraversamentoNat", "relay avviato", "OK", $"{richiesta.IdMittente} -> {richiesta.IdDestinatario}");
        using (destinazione)
        {
            NetworkStream flussodestinazione = new(destinazione, ownsSocket: false);
            Task andata = flusso.CopyToAsync(flussodestinazione);
            Task ritorno = flussodestinazione.CopyToAsync(flusso);
            // When either direction ends, the target socket is shut down and the sender's stream
            // closed to unblock the other copy, which gets up to 2 seconds.
            Task.WaitAny(andata, ritorno);
            try { destinazione.Shutdown(SocketShutdown.Both); } catch { }
            try { flusso.Close(); } catch { }
            try { Task.WaitAll(new[] { andata, ritorno }, 2000); } catch { }
        }
        lock (glolucchetto)
        {
            // Removes this exact entry, leaving other relays of the same network listed.
            glorelayperrete[nomerete].Remove(voce);
        }
        LogDiagnostico.Scrivifnz("AttraversamentoNat", "relay concluso", "OK", $"{richiesta.IdMittente} -> {richiesta.IdDestinatario}");
    }

    // UPnP attivo e server della rete attiva: porta 47900 mappata sul router e rinnovata; altrimenti rimossa.
    internal static void AggiornaPerReteAttivafnz(string? nomereteattiva)
    {
        // Mapping is kept only when UPnP is enabled and this device is server of the active
        // network.
        bool serve = Identita.LeggiUpnpAttivofnz() && nomereteattiva != null && RuoloServer.EAttivofnz(nomereteattiva);
        lock (glolucchetto)
        {
            if (serve)
            {
                // ??= keeps a single timer; its first tick maps at once, then every 30 minutes.
                glotimerupnp ??= new System.Threading.Timer(_ => _ = mappaportafnz(), null, 0, glominutirinnovoporta * 60 * 1000);
                return;
            }
            glotimerupnp?.Dispose();
            glotimerupnp = null;
        }
        // Removal runs off-thread; it does nothing if no mapping was recorded.
        _ = Task.Run(rimuoviportafnz);
    }

    private static async Task mappaportafnz()
    {
        try
        {
            (string UrlControllo, string TipoServizio)? servizio = await trovaserviziofnz();
            if (servizio == null)
            {
                LogDiagnostico.Scrivifnz("AttraversamentoNat", "UPnP apertura porta", "WARN", "nessun router UPnP trovato");
                return;
            }
            // The internal client is this device's address on the router's subnet, taken from the
            // control URL host.
            string iplocale = iplocaleversofnz(new Uri(servizio.Value.UrlControllo).Host);
            await chiamasoapfnz(servizio.Value, "AddPortMapping",
                "<NewRemoteHost></NewRemoteHost><NewExternalPort>47900</NewExternalPort><NewProtocol>TCP</NewProtocol>" +
                $"<NewInternalPort>47900</NewInternalPort><NewInternalClient>{iplocale}</NewInternalClient><NewEnabled>1</NewEnabled>" +
                $"<NewPortMappingDescription>BriroTia</NewPortMappingDescription><NewLeaseDuration>{glosecondidurataporta}</NewLeaseDuration>");
            lock (glolucchetto)
            {
                // Recorded only after AddPortMapping succeeded, since a non-success status throws,
                // so removal targets only a mapping that was made.
                gloportamappata = servizio;
            }
            string risposta = await chiamasoapfnz(servizio.Value, "GetExternalIPAddress", "");
            // The external address is only logged; it is empty when the reply lacks the element.
            string esterno = Regex.Match(risposta, "<NewExternalIPAddress>([^<]*)</NewExternalIPAddress>").Groups[1].Value;
            LogDiagnostico.Scrivifnz("AttraversamentoNat", "UPnP apertura porta", "OK", $"TCP 47900 -> {iplocale} (indirizzo esterno {esterno})");
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("AttraversamentoNat", "UPnP apertura porta", "ERRORE", eccezione.Message);
        }
    }

    private static async Task rimuoviportafnz()
    {
        (string UrlControllo, string TipoServizio)? servizio;
        lock (glolucchetto)
        {
            // Taken and cleared together, so two concurrent removals cannot both delete the
            // mapping.
            servizio = gloportamappata;
            gloportamappata = null;
        }
        if (servizio == null)
        {
            return;
        }
        try
        {
            await chiamasoapfnz(servizio.Value, "DeletePortMapping",
                "<NewRemoteHost></NewRemoteHost><NewExternalPort>47900</NewExternalPort><NewProtocol>TCP</NewProtocol>");
            LogDiagnostico.Scrivifnz("AttraversamentoNat", "UPnP chiusura porta", "OK", "TCP 47900");
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("AttraversamentoNat", "UPnP chiusura porta", "ERRORE", eccezione.Message);
        }
    }

    // SSDP M-SEARCH del gateway, poi la descrizione del dispositivo: URL di controllo del servizio WAN.
    private static async Task<(string, string)?> trovaserviziofnz()
    {
        using UdpClient ricerca = new(0);
        byte[] richiesta = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: "
            + glotipogatewayssdp + "\r\n\r\n");
        await ricerca.SendAsync(richiesta, richiesta.Length, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900));
        DateTime limite = DateTime.Now.AddSeconds(glosecondiricercassdp);
        while (DateTime.Now < limite)
        {
            Task<UdpReceiveResult> ricezione = ricerca.ReceiveAsync();
            // Each receive is raced against the time left until the 3-second limit; losing the
            // race ends the search.
            if (await Task.WhenAny(ricezione, Task.Delay(limite - DateTime.Now)) != ricezione)
            {
                break;
            }
            Match posizione = Regex.Match(Encoding.ASCII.GetString(ricezione.Result.Buffer), @"^LOCATION:\s*(\S+)", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!posizione.Success)
            {
                continue;
            }
            Uri descrizione = new(posizione.Groups[1].Value);
            // The first reply with a LOCATION header has its description fetched; a failure here
            // propagates to mappaportafnz's handler.
            string xml = await glohttp.GetStringAsync(descrizione);
            foreach (string tipo in new[] { "urn:schemas-upnp-org:service:WANIPConnection:1", "urn:schemas-upnp-org:service:WANPPPConnection:1" })
            {
                // Non-greedy match: the first controlURL after that serviceType; WANIPConnection
                // is tried before WANPPPConnection.
                Match servizio = Regex.Match(xml, "<serviceType>" + Regex.Escape(tipo) + @"</serviceType>.*?<controlURL>\s*([^<]+?)\s*</controlURL>", RegexOptions.Singleline);
                if (servizio.Success)
                {
                    return (new Uri(descrizione, servizio.Groups[1].Value).ToString(), tipo);
                }
            }
        }
        return null;
    }

    // Corpo della risposta SOAP dell'azione.
    private static async Task<string> chiamasoapfnz((string UrlControllo, string TipoServizio) servizio, string azione, string argomenti)
    {
        string corpo = "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">"
            + $"<s:Body><u:{azione} xmlns:u=\"{servizio.TipoServizio}\">{argomenti}</u:{azione}></s:Body></s:Envelope>";
        using HttpRequestMessage richiesta = new(HttpMethod.Post, servizio.UrlControllo) { Content = new StringContent(corpo, Encoding.UTF8, "text/xml") };
        // The SOAPAction header value is "service type#action" in quotes.
        richiesta.Headers.TryAddWithoutValidation("SOAPAction", $"\"{servizio.TipoServizio}#{azione}\"");
        using HttpResponseMessage risposta = await glohttp.SendAsync(richiesta);
        // Any non-success status throws, so callers treat it as a failed action.
        risposta.EnsureSuccessStatusCode();
        return await risposta.Content.ReadAsStringAsync();
    }

    // Indirizzo di questo dispositivo sulla strada del router (stessa parte di rete), o il migliore.
    private static string iplocaleversofnz(string iprouter)
    {
        string prefisso = iprouter.Contains('.') ? iprouter.Substring(0, iprouter.LastIndexOf('.')) : "";
        // Falls back to this device's best address, then to empty.
        return Strade.ElencoAttivefnz().FirstOrDefault(s => s.Prefisso == prefisso)?.IndirizzoLocale
            ?? Discovery.IndirizzoIpLocalefnz() ?? "";
    }
}
