/*
 * Tests the bootstrap directory client against a loopback HTTP server that plays the directory:
 * GET returns the stored cards as JSON, and POST appends the posted card to a separate list. One
 * test checks that a server publishes its own card. Another checks that a member with no LAN
 * server reads a fresh card and adds that server to its catalogue while skipping a stale one. The
 * last checks that turning the setting off means no request is made.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace BriroTia.Tests;

// La directory bootstrap impersonata dal test su loopback: GET restituisce le schede, POST le riceve.
internal sealed class DirectoryDiProva : IDisposable
{
    /// <summary>
    /// Schede is what GET serves and Pubblicate collects POSTed cards; both are guarded by locking
    /// Schede, on the server thread and in the tests alike.
    /// </summary>
    internal readonly List<SchedaServerBootstrap> Schede = new();
    internal readonly List<SchedaServerBootstrap> Pubblicate = new();
    /// <summary>
    /// Incremented with Interlocked for every request of any method; the disabled-setting test
    /// expects it to stay at zero.
    /// </summary>
    internal int Richieste;
    internal readonly string Url;
    private readonly HttpListener glohttp = new();

    internal DirectoryDiProva()
    {
        TcpListener libera = new(IPAddress.Loopback, 0);
        libera.Start();
        int porta = ((IPEndPoint)libera.LocalEndpoint).Port;
        libera.Stop();
        Url = $"http://127.0.0.1:{porta}/schede/";
        glohttp.Prefixes.Add(Url);
        glohttp.Start();
        _ = Task.Run(() =>
        {
            while (glohttp.IsListening)
            {
                HttpListenerContext contesto;
                try { contesto = glohttp.GetContext(); } catch { return; }
                Interlocked.Increment(ref Richieste);
                string risposta = "{}";
                lock (Schede)
                {
                    // A POST body is deserialized as one card and answered with {}; any other
                    // method gets the JSON array of Schede.
                    if (contesto.Request.HttpMethod == "POST")
                        Pubblicate.Add(JsonSerializer.Deserialize<SchedaServerBootstrap>(new StreamReader(contesto.Request.InputStream).ReadToEnd())!);
                    else
                        risposta = JsonSerializer.Serialize(Schede);
                }
                byte[] dati = Encoding.UTF8.GetBytes(risposta);
                contesto.Response.OutputStream.Write(dati, 0, dati.Length);
                contesto.Response.Close();
            }
        });
    }

    /// <summary>
    /// Closing the listener makes GetContext throw, which ends the serving loop.
    /// </summary>
    public void Dispose() => glohttp.Close();
}

public class BootstrapTests
{
    /// <summary>
    /// Writes straight into the shared current settings. The 300-second threshold is what separates
    /// the fresh card from the 1000-second-old one in the member test.
    /// </summary>
    private static void impostazionifnz(bool abilitato, string url)
    {
        ContenutoImpostazioniCfg cfg = Impostazioni.Correntifnz();
        cfg.BootstrapAbilitato = abilitato;
        cfg.BootstrapUrlEndpoint = url;
        cfg.BootstrapSogliaScadenzaSecondi = 300;
    }

    [Fact]
    public void Server_PubblicaLaPropriaScheda()
    {
        using DirectoryDiProva directory = new();
        Rete rete = Reti.CreaRetefnz("Boot-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false);
        RuoloServer.RiattivaServerProprietariofnz(rete.Nome);
        try
        {
            impostazionifnz(true, directory.Url);
            Bootstrap.AggiornaPerReteAttivafnz(rete.Nome);
            // Publishing happens in the background, so the test polls the POSTed list for a card
            // carrying this network's id.
            Assert.True(SpinWait.SpinUntil(() => { lock (directory.Schede) return directory.Pubblicate.Any(s => s.IdRete == rete.Id); }, 5000));
        }
        finally
        {
            // Turning bootstrap off and refreshing in finally keeps later tests from publishing.
            impostazionifnz(false, "");
            Bootstrap.AggiornaPerReteAttivafnz(rete.Nome);
        }
        SchedaServerBootstrap scheda;
        lock (directory.Schede) scheda = directory.Pubblicate.First(s => s.IdRete == rete.Id);
        Assert.Equal(rete.Nome, scheda.NomeRete);
        Assert.Equal(Identita.LeggiIdDispositivofnz(), scheda.IdDispositivo);
        Assert.EndsWith(":47900", scheda.IndirizzoLocale);
        // The card's timestamp, compared in UTC, must be less than a minute old.
        Assert.True((DateTime.UtcNow - scheda.Pubblicata.ToUniversalTime()).TotalSeconds < 60);
    }

    [Fact]
    public void MembroSenzaServerInLan_LeggeLaSchedaEAggiungeIlServer_ScaduteIgnorate()
    {
        using DirectoryDiProva directory = new();
        Rete rete = Reti.CreaRetefnz("Membro-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false, "id-" + Guid.NewGuid().ToString("N"));
        lock (directory.Schede)
        {
            // The first card is fresh. The second was published 1000 seconds ago, past the
            // 300-second threshold, and must not reach the catalogue.
            directory.Schede.Add(new SchedaServerBootstrap { IdDispositivo = "server-lontano", NomeDispositivo = "Lontano", NomeRete = rete.Nome, IdRete = rete.Id, IndirizzoLocale = "127.0.0.9:47900", Pubblicata = DateTime.UtcNow });
            directory.Schede.Add(new SchedaServerBootstrap { IdDispositivo = "server-vecchio", NomeDispositivo = "Vecchio", NomeRete = rete.Nome, IdRete = rete.Id, IndirizzoLocale = "127.0.0.8:47900", Pubblicata = DateTime.UtcNow.AddSeconds(-1000) });
        }
        impostazionifnz(true, directory.Url);
        try
        {
            Finestra.ReteAttivafnz(rete);
            Assert.True(SpinWait.SpinUntil(() => RuoloServer.CatalogoRetefnz(rete.Nome).Any(d => d.Id == "server-lontano"), 10000));
        }
        finally
        {
            impostazionifnz(false, "");
        }
        Assert.Equal("127.0.0.9", RuoloServer.CatalogoRetefnz(rete.Nome).First(d => d.Id == "server-lontano").Ip);
        Assert.DoesNotContain(RuoloServer.CatalogoRetefnz(rete.Nome), d => d.Id == "server-vecchio");
    }

    [Fact]
    public void ImpostazioneSpenta_NessunaRichiesta()
    {
        using DirectoryDiProva directory = new();
        impostazionifnz(false, directory.Url);
        // With bootstrap off, listing cards yields an empty result.
        Assert.Empty(Bootstrap.ElencoSchedefnz().Result);
        Rete rete = Reti.CreaRetefnz("Spento-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false);
        RuoloServer.RiattivaServerProprietariofnz(rete.Nome);
        Bootstrap.AggiornaPerReteAttivafnz(rete.Nome);
        // A fixed half-second wait gives any background request time to arrive before the counter
        // is checked.
        Thread.Sleep(500);
        Assert.Equal(0, directory.Richieste);
    }
}
