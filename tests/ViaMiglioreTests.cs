/*
 * Checks how addresses are ranked by route. The LAN ranks 0, the VPN range 1, Internet addresses
 * and host names 2, and empty or invalid text above 2. The tests need an active LAN Strada on this
 * machine and derive addresses from it. The catalog test shows that a device keeps its best known
 * address. The transfer test sends two files to the local device while a better route is known,
 * then checks that each file arrives once, with one confirmation.
 */
namespace BriroTia.Tests;

// Priorita' delle vie, catalogo con l'indirizzo migliore, etichetta e cambio di via durante l'invio.
public class ViaMiglioreTests
{
    // Un indirizzo sulla parte di rete di una strada LAN attiva di questa macchina.
    private static string? indirizzolanfnz() =>
        Strade.ElencoAttivefnz().FirstOrDefault(s => ViaMigliore.PrioritaDafnz(s.Tipo) == 0)?.IndirizzoLocale;

    [Fact]
    public void Priorita_LanVpnInternetEVuoto()
    {
        string? lan = indirizzolanfnz();
        Assert.NotNull(lan);
        Assert.Equal(0, ViaMigliore.ClassificaPrioritafnz(lan!.Substring(0, lan.LastIndexOf('.')) + ".77"));
        Assert.Equal(1, ViaMigliore.ClassificaPrioritafnz("100.100.1.1"));
        Assert.Equal(2, ViaMigliore.ClassificaPrioritafnz("203.0.113.5"));
        Assert.Equal(2, ViaMigliore.ClassificaPrioritafnz("server.example.org"));
        Assert.True(ViaMigliore.ClassificaPrioritafnz("") > 2);
        Assert.True(ViaMigliore.ClassificaPrioritafnz("non un indirizzo!") > 2);
    }

    [Fact]
    public void Catalogo_TieneIlMiglioreDiDueIndirizzi_EMostraLaVia()
    {
        string lan = indirizzolanfnz()!;
        string nomerete = "Vie-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        string id = "disp-" + Guid.NewGuid().ToString("N");
        // Given both a public address and the LAN one, the catalog keeps the LAN address even
        // though Ip says otherwise. A later update with only the public Ip doesn't downgrade it.
        RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo { Id = id, Nome = "D", Ip = "203.0.113.5" }, true, new[] { "203.0.113.5", lan });
        Assert.Equal(lan, RuoloServer.CatalogoRetefnz(nomerete).Single().Ip);
        RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo { Id = id, Nome = "D", Ip = "203.0.113.5" });
        Assert.Equal(lan, RuoloServer.CatalogoRetefnz(nomerete).Single().Ip);

        (string via, int priorita) = ViaMigliore.ViaVisualizzatafnz(id, lan);
        // The LAN address shows as Cavo or Wifi, depending on this machine, at priority 0,
        // labelled priorita' alta. The public address shows as Internet with 2.
        Assert.Equal(0, priorita);
        Assert.Contains(via, new[] { "Cavo", "Wifi" });
        Assert.Equal("priorita' alta", ViaMigliore.EtichettaPrioritafnz(priorita));
        Assert.Equal(("Internet", 2), ViaMigliore.ViaVisualizzatafnz(id, "203.0.113.5"));
    }

    [Fact]
    public void InvioCambiaVia_AMetaEConsegnaOgniFileUnaVolta_ConfermatoUnaVolta()
    {
        string lan = indirizzolanfnz()!;
        Rete rete = TrasferimentoTests.ReteDiProvafnz("CambioVia");
        // Route checks are on, and the Semplice mode routes each incoming batch through the
        // confirmation delegate replaced below.
        Impostazioni.Correntifnz().ControlliViaMiglioreAttivi = true;
        Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Semplice;
        var confermaoriginale = Trasferimento.gloconfermaricezionefnz;
        int conferme = 0;
        // The replacement delegate counts every call and always accepts, since the increment is at
        // least 1.
        Trasferimento.gloconfermaricezionefnz = (mittente, elenco, password, verifica) => Interlocked.Increment(ref conferme) > 0;
        List<string> esiti = new();
        // Outcome texts arrive from other threads, so every access to the list takes its lock.
        Action<string> suesito = testo => { lock (esiti) esiti.Add(testo); };
        Trasferimento.EsitoNotificatofnz += suesito;
        DispositivoCatalogo destinatario = TrasferimentoTests.Locale;
        // Raggiunto su loopback (via peggiore), noto anche sulla LAN.
        ViaMigliore.ReimpostaIndirizzifnz(destinatario.Id, new[] { "127.0.0.1", lan });
        string origine = Ambiente.CartellaNuovafnz("origine");
        // The batch is 6 MiB of 'g' plus a one-byte file. The final checks require exactly these
        // two names and the full 6 MiB size, so no file may be written twice or cut short.
        List<VoceFileInvio> file = new()
        {
            TrasferimentoTests.FileDiProvafnz(origine, "grande.bin", new string('g', 6 * 1024 * 1024)),
            TrasferimentoTests.FileDiProvafnz(origine, "piccolo.txt", "p")
        };
        // The only success text expected reports two of two files from this device's name.
        string completato = "Ricevuti 2 di 2 file da " + Identita.LeggiNomeDispositivofnz();
        List<VoceFileInvio> offline;
        List<string> motivi;
        try
        {
            Trasferimento.EseguiInviofnz(destinatario, rete.Nome, file, out offline, out motivi);
            Assert.True(SpinWait.SpinUntil(() => { lock (esiti) return esiti.Contains(completato); }, 10000));
        }
        finally
        {
            // The handler, the delegate and the confirmation mode are restored even if the wait
            // times out.
            Trasferimento.EsitoNotificatofnz -= suesito;
            Trasferimento.gloconfermaricezionefnz = confermaoriginale;
            Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Automatica;
        }
        // Despite the route change there must be one confirmation and one success text, with
        // nothing left offline. The catalog must end on the LAN address.
        Assert.Equal(1, conferme);
        Assert.Equal(new[] { completato }, esiti.Where(e => e.StartsWith("Ricevuti")));
        Assert.Empty(offline);
        Assert.Empty(motivi);
        string[] ricevuti = Directory.GetFiles(Impostazioni.Correntifnz().CartellaDestinazione).Select(Path.GetFileName).OrderBy(n => n).ToArray()!;
        Assert.Equal(new[] { "grande.bin", "piccolo.txt" }, ricevuti);
        Assert.Equal(6 * 1024 * 1024, new FileInfo(Path.Combine(Impostazioni.Correntifnz().CartellaDestinazione, "grande.bin")).Length);
        Assert.Equal(lan, RuoloServer.CatalogoRetefnz(rete.Nome).Single(d => d.Id == destinatario.Id).Ip);
    }
}
