/*
 * Drives relay and UPnP end to end inside one process. A helper makes this process the network's
 * server and catalogues a destination that can only be reached through it. One test sends a file
 * and records the relay pairs while the receive confirmation runs, and another probes relay
 * requests directly over TCP. The third fakes a router with an SSDP responder and an HTTP control
 * endpoint, then watches port mappings appear and disappear.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace BriroTia.Tests;

// Relay attraverso il server attivo della rete e porta aperta sul router con UPnP.
public class AttraversamentoNatTests
{
    // Questo processo e' server della rete, mittente e destinatario: il destinatario e' raggiungibile
    // solo all'indirizzo che il server ha in catalogo.
    private static (Rete Rete, DispositivoCatalogo Destinatario) retedirelayfnz()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Relay");
        RuoloServer.RiattivaServerProprietariofnz(rete.Nome);
        // The sender is catalogued under this device's own id, so the relay pair recorded later
        // can be matched against it.
        RuoloServer.AggiornaCatalogofnz(rete.Nome, new DispositivoCatalogo { Id = Identita.LeggiIdDispositivofnz(), Nome = "Mittente", Ip = "127.0.0.1" });
        DispositivoCatalogo destinatario = new() { Id = "dest-" + Guid.NewGuid().ToString("N"), Nome = "Dietro il NAT", Ip = "127.0.0.1" };
        RuoloServer.AggiornaCatalogofnz(rete.Nome, destinatario);
        Instradamento.ImpostaServerAttivofnz(rete.Nome, new ServerNoto { NomeRete = rete.Nome, IdDispositivo = "server-della-rete", NomeDispositivo = "Server", IndirizzoLocale = "127.0.0.1" });
        // The returned copy has an empty Ip, so the sender has no direct address and must go
        // through the active server set just above, while the server's catalogue keeps 127.0.0.1.
        return (rete, new DispositivoCatalogo { Id = destinatario.Id, Nome = destinatario.Nome, Ip = "" });
    }

    [Fact]
    public void Invio_SoloTramiteRelay_CoppiaElencataDuranteLInvio()
    {
        (Rete rete, DispositivoCatalogo destinatario) = retedirelayfnz();
        // The test relies on Semplice mode to send the receipt through the confirmation hook
        // replaced below, and finally restores Automatica for the other tests.
        Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Semplice;
        // The hook is a shared static, so the original is saved here and put back in finally.
        var confermaoriginale = Trasferimento.gloconfermaricezionefnz;
        List<VoceRelayAttivo> durante = new();
        try
        {
            // The hook snapshots the active relay pairs while the transfer is still open, then
            // accepts, so exactly one pair must be seen during the transfer.
            Trasferimento.gloconfermaricezionefnz = (m, f, p, v) => { durante = AttraversamentoNat.RelayAttivifnz(rete.Nome); return true; };
            List<VoceFileInvio> file = new() { TrasferimentoTests.FileDiProvafnz(Ambiente.CartellaNuovafnz("origine"), "relay.txt", "via server") };
            // Both out lists must come back empty: no file left offline and no failure reasons.
            Trasferimento.EseguiInviofnz(destinatario, rete.Nome, file, out List<VoceFileInvio> offline, out List<string> motivi);
            Assert.Empty(offline);
            Assert.Empty(motivi);
        }
        finally
        {
            Trasferimento.gloconfermaricezionefnz = confermaoriginale;
            Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Automatica;
        }
        Assert.Equal("via server", File.ReadAllText(Path.Combine(Impostazioni.Correntifnz().CartellaDestinazione, "relay.txt")));
        VoceRelayAttivo coppia = Assert.Single(durante);
        Assert.Equal(Identita.LeggiIdDispositivofnz(), coppia.IdMittente);
        Assert.Equal(destinatario.Id, coppia.IdDestinatario);
        // Relay pairs are cleared after the transfer ends, not at once, so the test polls for up
        // to five seconds for the list to empty.
        Assert.True(SpinWait.SpinUntil(() => AttraversamentoNat.RelayAttivifnz(rete.Nome).Count == 0, 5000));
    }

    [Fact]
    public void RichiestaRelay_NonMembroBloccatoOProvaErrata_Rifiutata()
    {
        (Rete rete, DispositivoCatalogo destinatario) = retedirelayfnz();
        // A catalogued but blocked member makes the second probe differ from the first only by the
        // block.
        RuoloServer.AggiornaCatalogofnz(rete.Nome, new DispositivoCatalogo { Id = "bloccato", Nome = "B", Ip = "127.0.0.1" });
        Reti.BloccaDispositivofnz(rete, "bloccato");
        // Opens a raw TCP connection to port 47900 and sends one relay request. A null proof is
        // replaced by the one computed for that sender and destination, so the first two probes
        // carry valid proofs and can only fail on membership or the block.
        bool chiedifnz(string mittente, string? prova)
        {
            using TcpClient cliente = new("127.0.0.1", 47900);
            ProtocolloTrasferimento.scrivijsonfnz(cliente.GetStream(), new RichiestaRelay
            {
                IdMittente = mittente, IdDestinatario = destinatario.Id, NomeRete = rete.Nome,
                ProvaRelay = prova ?? AttraversamentoNat.ProvaRelayfnz(rete, mittente, destinatario.Id)
            });
            return ProtocolloTrasferimento.leggijsonfnz<RispostaRelay>(cliente.GetStream())!.Esito;
        }
        Assert.False(chiedifnz("estraneo", null));
        Assert.False(chiedifnz("bloccato", null));
        // The real sender with a made-up proof must be refused, while the same sender with the
        // computed proof on the next line is accepted.
        Assert.False(chiedifnz(Identita.LeggiIdDispositivofnz(), "prova-inventata"));
        Assert.True(chiedifnz(Identita.LeggiIdDispositivofnz(), null));
    }

    [Fact]
    public void Upnp_PortaAggiuntaERimossaSulRouter()
    {
        List<string> azioni = new();
        // Binding to port 0 on loopback gets a free port from the OS, and stopping at once frees
        // it for HttpListener.
        TcpListener libera = new(IPAddress.Loopback, 0);
        libera.Start();
        int porta = ((IPEndPoint)libera.LocalEndpoint).Port;
        libera.Stop();
        using HttpListener http = new();
        http.Prefixes.Add($"http://127.0.0.1:{porta}/");
        http.Start();
        _ = Task.Run(() =>
        {
            while (http.IsListening)
            {
                HttpListenerContext contesto;
                try { contesto = http.GetContext(); } catch { return; }
                // The SOAPAction header is a quoted URN ending in #Action. Trimming the quotes and
                // keeping the text after the last # gives the bare name, e.g. AddPortMapping.
                string azione = (contesto.Request.Headers["SOAPAction"] ?? "").Trim('"').Split('#').Last();
                string corpo = new StreamReader(contesto.Request.InputStream).ReadToEnd();
                // GET returns a device description naming a WANIPConnection service at /ctl. Other
                // methods get a SOAP envelope whose response element is named after the action.
                string risposta = contesto.Request.HttpMethod == "GET"
                    ? "<root><device><serviceList><service><serviceType>urn:schemas-upnp-org:service:WANIPConnection:1</serviceType><controlURL>/ctl</controlURL></service></serviceList></device></root>"
                    : $"<s:Envelope><s:Body><u:{azione}Response><NewExternalIPAddress>198.51.100.7</NewExternalIPAddress></u:{azione}Response></s:Body></s:Envelope>";
                if (contesto.Request.HttpMethod == "POST")
                {
                    // Each POST is recorded as the action plus the NewExternalPort value from the
                    // body. It is empty when the body has none, giving e.g. "GetExternalIPAddress
                    // " with a trailing space.
                    lock (azioni) azioni.Add(azione + " " + System.Text.RegularExpressions.Regex.Match(corpo, "<NewExternalPort>(\\d+)</NewExternalPort>").Groups[1].Value);
                }
                byte[] dati = Encoding.UTF8.GetBytes(risposta);
                contesto.Response.OutputStream.Write(dati, 0, dati.Length);
                contesto.Response.Close();
            }
        });
        using UdpClient ssdp = new();
        // Joins the standard SSDP multicast group on port 1900, with address reuse so it can share
        // the port with other listeners.
        ssdp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        ssdp.Client.Bind(new IPEndPoint(IPAddress.Any, 1900));
        ssdp.JoinMulticastGroup(IPAddress.Parse("239.255.255.250"));
        _ = Task.Run(() =>
        {
            // Receive throws once the client is disposed at the end of the test, and the empty
            // catch ends the loop.
            try
            {
                while (true)
                {
                    IPEndPoint mittente = new(IPAddress.Any, 0);
                    string testo = Encoding.ASCII.GetString(ssdp.Receive(ref mittente));
                    // Only searches mentioning InternetGatewayDevice get an answer, whose LOCATION
                    // points at the fake HTTP server above.
                    if (!testo.Contains("InternetGatewayDevice")) continue;
                    byte[] risposta = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nLOCATION: http://127.0.0.1:{porta}/desc.xml\r\n\r\n");
                    ssdp.Send(risposta, risposta.Length, mittente);
                }
            }
            catch { }
        });

        Rete rete = TrasferimentoTests.ReteDiProvafnz("Upnp");
        RuoloServer.RiattivaServerProprietariofnz(rete.Nome);
        try
        {
            // Enabling UPnP and refreshing the active network should add a mapping for port 47900
            // and query the external address; the test waits up to ten seconds for both.
            Identita.ImpostaUpnpAttivofnz(true);
            AttraversamentoNat.AggiornaPerReteAttivafnz(rete.Nome);
            Assert.True(SpinWait.SpinUntil(() => { lock (azioni) return azioni.Contains("AddPortMapping 47900") && azioni.Contains("GetExternalIPAddress "); }, 10000));
        }
        finally
        {
            // Disabling UPnP and refreshing again must delete the mapping; this runs in finally,
            // so even a failed assertion leaves UPnP off for later tests.
            Identita.ImpostaUpnpAttivofnz(false);
            AttraversamentoNat.AggiornaPerReteAttivafnz(rete.Nome);
        }
        Assert.True(SpinWait.SpinUntil(() => { lock (azioni) return azioni.Contains("DeletePortMapping 47900"); }, 10000));
    }
}
