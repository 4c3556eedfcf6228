using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BriroTia.Tests;

// Un dispositivo vicino impersonato dal test su UDP 47800, a un altro indirizzo di loopback.
internal sealed class DispositivoPari : IDisposable
{
    internal readonly string Id = "pari-" + Guid.NewGuid().ToString("N");
    internal const string Indirizzo = "127.0.0.2";
    private readonly UdpClient glopresa;

    internal DispositivoPari()
    {
        glopresa = new UdpClient();
        // Address reuse lets the peer bind the same port as the program's own discovery socket;
        // the 500 ms receive timeout keeps Ricevifnz from blocking past its deadline.
        glopresa.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        glopresa.Client.Bind(new IPEndPoint(IPAddress.Parse(Indirizzo), Discovery.gloportadiscovery));
        glopresa.Client.ReceiveTimeout = 500;
    }

    internal void Inviafnz(object messaggio) => InviaTestofnz(JsonSerializer.Serialize(messaggio));

    internal void InviaTestofnz(string testo)
    {
        byte[] dati = Encoding.UTF8.GetBytes(testo);
        glopresa.Send(dati, dati.Length, new IPEndPoint(IPAddress.Loopback, Discovery.gloportadiscovery));
    }

    // Il primo datagramma ricevuto del tipo dato, entro il tempo dato.
    internal string? Ricevifnz(string tipo, int millisecondi = 5000)
    {
        // Reads datagrams until one has the wanted type field or the deadline passes. Other types
        // are dropped, a receive timeout just re-checks the deadline, and null means nothing
        // matching arrived.
        DateTime limite = DateTime.Now.AddMilliseconds(millisecondi);
        while (DateTime.Now < limite)
        {
            try
            {
                IPEndPoint mittente = new(IPAddress.Any, 0);
                string testo = Encoding.UTF8.GetString(glopresa.Receive(ref mittente));
                if (ProtocolloTrasferimento.leggicampotipofnz(testo) == tipo) return testo;
            }
            catch (SocketException)
            {
            }
        }
        return null;
    }

    /// <summary>
    /// Builds an announcement for the given network under the peer's id with protocol version 2;
    /// server marks the peer as an active server.
    /// </summary>
    internal MessaggioAnnuncio Annunciofnz(Rete rete, bool server = false) => new()
    {
        NomeRete = rete.Nome, IdRete = rete.Id, IdDispositivo = Id, NomeDispositivo = "Pari", ServerAttivo = server, ProtocolloVersione = 2
    };

    public void Dispose() => glopresa.Dispose();
}

public class DiscoveryTests
{
    /// <summary>
    /// Makes sure the main window exists, then creates a uniquely named network and makes it active
    /// the way the Networks screen does.
    /// </summary>
    private static Rete reteattivafnz()
    {
        Finestra.Principalefnz();
        Rete rete = Reti.CreaRetefnz("Scoperta-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false);
        Finestra.ReteAttivafnz(rete);
        return rete;
    }

    [Fact]
    public void Annuncio_DispositivoNelCatalogo_PropriEMalformatiIgnorati()
    {
        Rete rete = reteattivafnz();
        using DispositivoPari pari = new();
        // Sends, in order: invalid JSON, an object with only a network name, an announcement under
        // this process's own id, and a valid peer announcement. Only the last may reach the
        // catalogue.
        pari.InviaTestofnz("{{ non json");
        pari.InviaTestofnz("{\"nomeRete\":\"" + rete.Nome + "\"}");
        MessaggioAnnuncio proprio = pari.Annunciofnz(rete);
        proprio.IdDispositivo = Identita.LeggiIdDispositivofnz();
        pari.Inviafnz(proprio);
        pari.Inviafnz(pari.Annunciofnz(rete));

        Assert.True(SpinWait.SpinUntil(() => RuoloServer.CatalogoRetefnz(rete.Nome).Any(d => d.Id == pari.Id), 5000));
        // Single proves the three earlier datagrams added nothing, and the stored IP is the
        // datagram's source address.
        Assert.Equal(DispositivoPari.Indirizzo, RuoloServer.CatalogoRetefnz(rete.Nome).Single().Ip);
        Assert.Contains(("Pari", DispositivoPari.Indirizzo), Discovery.ElencoTrovatifnz());
    }

    [Fact]
    public void Ricerca_RispostaConLAnnuncioDellaReteAttiva()
    {
        Rete rete = reteattivafnz();
        using DispositivoPari pari = new();
        pari.Inviafnz(new MessaggioAnnuncio { Tipo = "ricerca", IdDispositivo = pari.Id });
        MessaggioAnnuncio? risposta = null;
        // Reads up to five announcements, because traffic from other tests may arrive first, and
        // stops at the one for the active network.
        for (int i = 0; i < 5 && risposta?.NomeRete != rete.Nome; i++)
        {
            risposta = JsonSerializer.Deserialize<MessaggioAnnuncio>(pari.Ricevifnz("annuncio") ?? "{}");
        }
        Assert.Equal(rete.Id, risposta!.IdRete);
        Assert.Equal(Identita.LeggiIdDispositivofnz(), risposta.IdDispositivo);
    }

    [Fact]
    public void Invito_EventoERispostaInAttesa_ReteBloccataIgnorata()
    {
        reteattivafnz();
        Rete altra = new() { Id = "invito-" + Guid.NewGuid().ToString("N"), Nome = "Rete invitante" };
        using DispositivoPari pari = new();
        List<DettaglioInvitoRicevuto> inviti = new();
        Action<DettaglioInvitoRicevuto> gestore = invito => { lock (inviti) inviti.Add(invito); };
        DiscoveryInvito.InvitoRicevuto += gestore;
        try
        {
            // With the inviting network permanently blocked, no esitoInvito may come back within
            // 1.5 seconds.
            RetiBloccateLocali.BloccaPermanentefnz(altra.Id, altra.Nome);
            MessaggioAnnuncio invito = pari.Annunciofnz(altra, true);
            invito.Tipo = "invito";
            pari.Inviafnz(invito);
            Assert.Null(pari.Ricevifnz("esitoInvito", 1500));
            RetiBloccateLocali.Sbloccafnz(altra.Id);

            pari.Inviafnz(invito);
            EsitoInvitoRete? esito = JsonSerializer.Deserialize<EsitoInvitoRete>(pari.Ricevifnz("esitoInvito") ?? "{}");
            // Once unblocked, the same invitation gets an inAttesa reply naming the inviting
            // network, and the event fires once carrying the peer's address for verification.
            Assert.Equal("inAttesa", esito!.Esito);
            Assert.Equal(altra.Id, esito.IdRete);
            Assert.True(SpinWait.SpinUntil(() => { lock (inviti) return inviti.Count == 1; }, 3000));
            Assert.Equal(DispositivoPari.Indirizzo, inviti[0].IpVerifica);
        }
        finally
        {
            DiscoveryInvito.InvitoRicevuto -= gestore;
        }
    }

    [Fact]
    public void RicercaSuStrada_InvitaIDispositiviFuoriRete_NonIBloccati()
    {
        Rete rete = reteattivafnz();
        RuoloServer.RiattivaServerProprietariofnz(rete.Nome);
        Rete altra = new() { Id = "altra-" + Guid.NewGuid().ToString("N"), Nome = "Altra" };
        Strada strada = new() { Tipo = TipoStrada.Cavo, Prefisso = "127.0.0", IndirizzoLocale = "127.0.0.1" };
        using DispositivoPari pari = new();
        // The blocked peer still receives the search, but announcing another network earns it no
        // invitation within 1.5 seconds; after unblocking, the invitation carries the active
        // network's id.
        Reti.BloccaDispositivofnz(rete, pari.Id);
        Discovery.RicercaSuStradafnz(strada, rete.Nome);
        Assert.NotNull(pari.Ricevifnz("ricerca"));
        pari.Inviafnz(pari.Annunciofnz(altra));
        Assert.Null(pari.Ricevifnz("invito", 1500));

        Reti.SbloccaDispositivofnz(rete, pari.Id);
        Discovery.RicercaSuStradafnz(strada, rete.Nome);
        Assert.NotNull(pari.Ricevifnz("ricerca"));
        pari.Inviafnz(pari.Annunciofnz(altra));
        MessaggioAnnuncio? invito = JsonSerializer.Deserialize<MessaggioAnnuncio>(pari.Ricevifnz("invito") ?? "{}");
        Assert.Equal(rete.Id, invito!.IdRete);
    }

    [Fact]
    public void SenzaReteAttiva_PresenzaAnnunciataEReteCheRispondeSentita()
    {
        Finestra.Principalefnz();
        // Deleting every network and calling the private refresh with null leaves no active
        // network.
        foreach (Rete r in Reti.ElencoOrdinatofnz()) Reti.EliminaRetefnz(r);
        Finestra.Chiamafnz("aggiornareteattivafnz", new object?[] { null });
        using DispositivoPari pari = new();
        pari.Inviafnz(new MessaggioAnnuncio { Tipo = "ricerca", IdDispositivo = pari.Id });
        MessaggioAnnuncio? presenza = JsonSerializer.Deserialize<MessaggioAnnuncio>(pari.Ricevifnz("annuncio") ?? "{}");
        Assert.Equal(Identita.LeggiIdDispositivofnz(), presenza!.IdDispositivo);
        // Without an active network, the answer to a search is a presence announcement with an
        // empty network id.
        Assert.Equal("", presenza.IdRete);

        Rete vicina = new() { Id = "vicina-" + Guid.NewGuid().ToString("N"), Nome = "Vicina" };
        // After an immediate search with an empty name, a server announcement for an unknown
        // network must show up among the discovered networks.
        Discovery.RicercaImmediatafnz("");
        pari.Inviafnz(pari.Annunciofnz(vicina, true));
        Assert.True(SpinWait.SpinUntil(() => RuoloServer.RetiScoperteElencofnz().Any(r => r.Id == vicina.Id), 5000));
    }

    [Fact]
    public void PromozioneServer_AccettataSoloPerLaReteAttiva()
    {
        Rete rete = reteattivafnz();
        using DispositivoPari pari = new();
        // A promotion naming another network, and one with the right name but the wrong id, must
        // both be ignored. The half-second pause lets them be processed before checking that no
        // server was set.
        pari.Inviafnz(new AnnuncioPromozioneServer { NomeRete = "un'altra rete", IdRete = "x", IdDispositivo = pari.Id, NomeDispositivo = "Pari" });
        pari.Inviafnz(new AnnuncioPromozioneServer { NomeRete = rete.Nome, IdRete = "id-diverso", IdDispositivo = pari.Id, NomeDispositivo = "Pari" });
        Thread.Sleep(500);
        Assert.Null(Instradamento.ServerAttivofnz(rete.Nome));
        pari.Inviafnz(new AnnuncioPromozioneServer { NomeRete = rete.Nome, IdRete = rete.Id, IdDispositivo = pari.Id, NomeDispositivo = "Pari" });
        Assert.True(SpinWait.SpinUntil(() => Instradamento.ServerAttivofnz(rete.Nome)?.IdDispositivo == pari.Id, 5000));
        // The active server's address is the datagram source, 127.0.0.2.
        Assert.Equal(DispositivoPari.Indirizzo, Instradamento.ServerAttivofnz(rete.Nome)!.IndirizzoLocale);
    }

    [Fact]
    public void ReteEliminata_SoloDaUnServerNotoDellaRete()
    {
        reteattivafnz();
        using DispositivoPari pari = new();
        Rete membro = Reti.CreaRetefnz("Eliminanda-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false, "id-" + Guid.NewGuid().ToString("N"));
        // The first deletion notice comes from a device not yet known as a server of that network
        // and must leave the network in place. Registering the peer as a known server makes the
        // second notice delete it.
        pari.Inviafnz(new AnnuncioReteEliminata { IdRete = membro.Id, IdDispositivo = pari.Id });
        Thread.Sleep(700);
        Assert.Contains(Reti.ElencoOrdinatofnz(), r => r.Id == membro.Id);
        Instradamento.Notofnz(membro.Nome, pari.Id, "Pari", DispositivoPari.Indirizzo);
        pari.Inviafnz(new AnnuncioReteEliminata { IdRete = membro.Id, IdDispositivo = pari.Id });
        Assert.True(SpinWait.SpinUntil(() => !Reti.ElencoOrdinatofnz().Any(r => r.Id == membro.Id), 5000));
    }

    [Fact]
    public void Verifica_DispositivoMutoUnSoloEsitoESegnatoAssente()
    {
        string nomerete = "Verifica-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        // A catalogued device with an empty IP cannot be contacted, so verifying it must report
        // false.
        RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo { Id = "muto", Nome = "Muto", Ip = "" });
        int cambiamenti = 0;
        Action gestore = () => Interlocked.Increment(ref cambiamenti);
        Discovery.ElencoDispositiviCambiato += gestore;
        List<bool> esiti = new();
        try
        {
            Discovery.VerificaDispositivofnz("muto", nomerete, attivo => { lock (esiti) esiti.Add(attivo); });
            // An id missing from the catalogue must also report false.
            Discovery.VerificaDispositivofnz("sconosciuto", nomerete, attivo => { lock (esiti) esiti.Add(attivo); });
            Assert.True(SpinWait.SpinUntil(() => { lock (esiti) return esiti.Count == 2; }, 5000));
            // The extra wait lets any second callback for the same device arrive, and the exact
            // two-element comparison below would then fail.
            Thread.Sleep(300);
        }
        finally
        {
            Discovery.ElencoDispositiviCambiato -= gestore;
        }
        Assert.Equal(new[] { false, false }, esiti);
        // The silent device is removed from the catalogue, and the list-changed event fires at
        // least once.
        Assert.Empty(RuoloServer.CatalogoRetefnz(nomerete));
        Assert.True(cambiamenti >= 1);
    }
}
