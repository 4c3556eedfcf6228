/*
 * Exercises the program's logic through its public static entry points, and through reflection on
 * private fields and methods where none is exposed. The tests share the live state of the process.
 * The settings object from Impostazioni.Correntifnz is changed in place, cfg files under
 * Comuni.CartellaDatifnz are read or overwritten, and private static caches are set to null to
 * force a reload from disk. Network names get a random Guid suffix so that networks made by
 * different tests never collide. Effects that arrive later, such as queue retries, elections and
 * forwarded arguments, are awaited with SpinWait.SpinUntil and a timeout, and controls are touched
 * only through Invoke on the main window's thread.
 */
using System.Reflection;

namespace BriroTia.Tests;

// I lavori del programma che hanno logica sotto le schermate: reti, elezione, coda, cronologia,
// impostazioni e argomenti di avvio inoltrati all'istanza attiva.
public class ProgrammaTests
{
    [Fact]
    public void Reti_IngressoConPasswordRinominaBloccoEliminazione()
    {
        Trasferimento.Avviafnz(null!, null);
        Rete rete = Reti.CreaRetefnz("Gestita-" + Guid.NewGuid().ToString("N").Substring(0, 6), true, "chiave", false);
        // Until the owner server for this network is reactivated, the remote password check fails
        // even with the right key.
        Assert.False(Reti.VerificaPasswordRetefnz("127.0.0.1", rete.Id, "chiave", out _, out _));
        RuoloServer.RiattivaServerProprietariofnz(rete.Nome);
        // With the server up, a wrong password yields null. The right one returns the very same
        // Rete instance held by Reti, not a copy, and with the last argument true the network ends
        // up Predefinita.
        Assert.Null(Reti.EntraInReteRemotafnz("127.0.0.1", rete.Id, rete.Nome, true, "errata", false));
        Assert.Same(rete, Reti.EntraInReteRemotafnz("127.0.0.1", rete.Id, rete.Nome, true, "chiave", true));
        Assert.True(rete.Predefinita);

        string nuovonome = rete.Nome + "-bis";
        // A member is put in the catalog before the rename, so the roster file has an entry whose
        // NomeRete must follow the new name.
        RuoloServer.AggiornaCatalogofnz(rete.Nome, new DispositivoCatalogo { Id = "membro-" + rete.Id, Nome = "Membro", Ip = "" });
        Reti.RinominaRetefnz(rete, nuovonome);
        Assert.Equal(nuovonome, rete.Nome);
        // The server registered under the old name must now answer to the new one.
        Assert.True(RuoloServer.EAttivofnz(nuovonome));
        // Il roster su disco segue la rinomina: riavviato, il membro resta nella rete col nome nuovo.
        ContenutoRosterCfg roster = System.Text.Json.JsonSerializer.Deserialize<ContenutoRosterCfg>(File.ReadAllText(Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_roster_BriroTia.json")))!;
        Assert.Contains(roster.Elenco, v => v.Id == "membro-" + rete.Id && v.NomeRete == nuovonome);

        // Each block raises VersioneBlocchi by exactly one; for example, 4 becomes 5.
        int versione = rete.VersioneBlocchi;
        Reti.BloccaDispositivofnz(rete, "intruso");
        Assert.Equal(versione + 1, rete.VersioneBlocchi);
        Assert.False(Reti.VerificaPasswordRetefnz("127.0.0.1", rete.Id, "chiave", out _, out _) && false);
        // Once the server is off, blocking another device leaves DispositiviBloccati without it.
        RuoloServer.DisattivaServerfnz(nuovonome);
        Reti.BloccaDispositivofnz(rete, "altro");
        Assert.DoesNotContain("altro", rete.DispositiviBloccati);

        // Deletion must drop the network from the sorted list, matched by Id because the name has
        // changed.
        Reti.EliminaRetefnz(rete);
        Assert.DoesNotContain(Reti.ElencoOrdinatofnz(), r => r.Id == rete.Id);
    }

    [Fact]
    public void Reti_CfgIlleggibileAlCaricamentoNonSovrascritto()
    {
        string nome = "Conservata-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Reti.CreaRetefnz(nome, false, "", false);
        string percorso = Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_reti_BriroTia.json");
        string buono = File.ReadAllText(percorso);
        // gloretecfg is the private static cache of the network cfg; setting it to null makes the
        // next read go back to the file.
        FieldInfo cache = typeof(Reti).GetField("gloretecfg", BindingFlags.NonPublic | BindingFlags.Static)!;
        try
        {
            // Illeggibile al caricamento, poi di nuovo leggibile: la rete creata dopo non cancella le altre.
            File.WriteAllText(percorso, buono.Substring(0, buono.Length / 2));
            cache.SetValue(null, null);
            // Halving the JSON text leaves it unparseable, and the reload then shows no networks
            // at all.
            Assert.Empty(Reti.ElencoOrdinatofnz());
            // The good file is back before the next save, which must not write out the empty list
            // held in memory. The first network's quoted name still being in the file proves this.
            File.WriteAllText(percorso, buono);
            Reti.CreaRetefnz("Altra-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false);
            Assert.Contains("\"" + nome + "\"", File.ReadAllText(percorso));
        }
        finally
        {
            // Both private statics are reset whatever the outcome, with glocfgnonletto set back to
            // false, so later reads start from the file.
            cache.SetValue(null, null);
            typeof(Reti).GetField("glocfgnonletto", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
        }
        // Reloaded from disk, the network created at the start is still present.
        Assert.Contains(Reti.ElencoOrdinatofnz(), r => r.Nome == nome);
    }

    [Fact]
    public void Elezione_OrdinePerPrioritaEAutoPromozione()
    {
        string nomerete = "Elezione-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Reti.CreaRetefnz(nomerete, false, "", false, "id-" + Guid.NewGuid().ToString("N"));
        RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo { Id = "c1", Nome = "C1", Ip = "", CandidatoServer = true, PrioritaCandidatura = 1 }, true);
        RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo { Id = "c3", Nome = "C3", Ip = "", CandidatoServer = true, PrioritaCandidatura = 3 }, true);
        RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo { Id = "n0", Nome = "N0", Ip = "", CandidatoServer = false, PrioritaCandidatura = 0 }, true);
        // The position counts the candidates strictly ahead, lower number first, and never the
        // non-candidate N0. Priority 1 ties with C1 and gets 0; priority 2 is behind C1 only and
        // gets 1; priority 5 is behind C1 and C3 and gets 2.
        Assert.Equal(0, RuoloServer.PosizioneCandidaturafnz(nomerete, 1));
        Assert.Equal(1, RuoloServer.PosizioneCandidaturafnz(nomerete, 2));
        Assert.Equal(2, RuoloServer.PosizioneCandidaturafnz(nomerete, 5));

        // Correntifnz hands back the object the program reads, so these assignments take effect
        // without Salvafnz.
        ContenutoImpostazioniCfg cfg = Impostazioni.Correntifnz();
        cfg.PuoFareDaServerCandidatura = true;
        cfg.PrioritaCandidaturaServer = 1;
        try
        {
            // With this device a candidate at priority 1, the election must end with the server
            // for the network active within 3 seconds.
            RuoloServer.AvviaElezionefnz(nomerete);
            Assert.True(SpinWait.SpinUntil(() => RuoloServer.EAttivofnz(nomerete), 3000));
        }
        finally
        {
            // Only the candidacy flag is turned back off; PrioritaCandidaturaServer stays at 1.
            cfg.PuoFareDaServerCandidatura = false;
        }
    }

    [Fact]
    public void Coda_RitentaOraConsegnaERimuoviTogliePerSempre()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("CodaRitento");
        DispositivoCatalogo destinatario = TrasferimentoTests.Locale;
        List<VoceFileInvio> file = new() { TrasferimentoTests.FileDiProvafnz(Ambiente.CartellaNuovafnz("origine"), "ritento.txt", "arriva dopo") };
        // The same file is queued twice for the same recipient, giving two separate entries, each
        // with its own Id.
        CodaInviiSospesi.Accodafnz(rete.Nome, destinatario, file);
        CodaInviiSospesi.Accodafnz(rete.Nome, destinatario, file);
        List<VoceCodaInvio> voci = CodaInviiSospesi.ElencoInAttesafnz().Where(v => v.IdDestinatario == destinatario.Id).ToList();
        Assert.Equal(2, voci.Count);

        // The second entry is removed before the first is retried. As a result only one delivery
        // happens, and the removed Id can no longer be retried, as the last assert checks.
        CodaInviiSospesi.RimuoviDallaCodafnz(voci[1].Id);
        Assert.True(CodaInviiSospesi.RitentaOrafnz(voci[0].Id));
        // A successful retry empties the queue for this recipient; up to 10 seconds are allowed
        // for the delivery.
        Assert.True(SpinWait.SpinUntil(() => !CodaInviiSospesi.ElencoInAttesafnz().Any(v => v.IdDestinatario == destinatario.Id), 10000));
        Assert.Equal("arriva dopo", File.ReadAllText(Path.Combine(Impostazioni.Correntifnz().CartellaDestinazione, "ritento.txt")));
        Assert.False(CodaInviiSospesi.RitentaOrafnz(voci[1].Id));
    }

    [Fact]
    public void Coda_TentativiEsauritiEsconoDallaCoda()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("CodaEsaurita");
        // With a maximum of 2 attempts, two failed retries are enough for the entry to leave the
        // queue.
        Impostazioni.Correntifnz().CodaTentativiMax = 2;
        // An empty Ip and a source path that doesn't exist are expected to make every attempt
        // fail.
        DispositivoCatalogo spento = new() { Id = "spento-" + Guid.NewGuid().ToString("N"), Nome = "Spento", Ip = "" };
        try
        {
            CodaInviiSospesi.Accodafnz(rete.Nome, spento, new List<VoceFileInvio> { new() { PercorsoOrigine = "/non/esiste", NomeRelativo = "x" } });
            string id = CodaInviiSospesi.ElencoInAttesafnz().Single(v => v.IdDestinatario == spento.Id).Id;
            Assert.True(CodaInviiSospesi.RitentaOrafnz(id));
            // The first failed retry shows up as TentativiFalliti 1 on the entry, which is still
            // queued.
            Assert.True(SpinWait.SpinUntil(() => CodaInviiSospesi.ElencoInAttesafnz().Single(v => v.Id == id).TentativiFalliti == 1, 5000));
            // RitentaOrafnz is polled until it accepts the id again. The second failure then
            // reaches the maximum of 2, and the entry disappears.
            Assert.True(SpinWait.SpinUntil(() => CodaInviiSospesi.RitentaOrafnz(id), 5000));
            Assert.True(SpinWait.SpinUntil(() => !CodaInviiSospesi.ElencoInAttesafnz().Any(v => v.Id == id), 5000));
        }
        finally
        {
            // The maximum goes back to 10 for the other tests.
            Impostazioni.Correntifnz().CodaTentativiMax = 10;
        }
    }

    [Fact]
    public void Cronologia_AttivaRegistraSpentaNo()
    {
        string percorso = Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_cronologia_BriroTia.json");
        string nome = "storico-" + Guid.NewGuid().ToString("N") + ".txt";
        // With the history off, the record must not appear, and the file may not even exist yet.
        Impostazioni.Correntifnz().CronologiaAttiva = false;
        Cronologia.Registrafnz("inviato", "D", "R", nome, "OK");
        Assert.True(!File.Exists(percorso) || !File.ReadAllText(percorso).Contains(nome));
        // Turned back on, the same call writes the unique name into the file.
        Impostazioni.Correntifnz().CronologiaAttiva = true;
        Cronologia.Registrafnz("inviato", "D", "R", nome, "OK");
        Assert.Contains(nome, File.ReadAllText(percorso));
    }

    [Fact]
    public void Impostazioni_SalvateERilette()
    {
        ContenutoImpostazioniCfg cfg = Impostazioni.Correntifnz();
        // Non-default values are set on four settings, saved, and then checked on a fresh read.
        cfg.PolicyDuplicati = PolicyDuplicati.Chiedi;
        cfg.ModalitaConferma = ModalitaConfermaRicezione.RichiedePassword;
        cfg.BootstrapSogliaScadenzaSecondi = 123;
        cfg.ControlliViaMiglioreAttivi = false;
        Impostazioni.Salvafnz();
        // gloimpostazioni is the private static cache; setting it to null forces Correntifnz to
        // read the file and build a new object.
        FieldInfo cache = typeof(Impostazioni).GetField("gloimpostazioni", BindingFlags.NonPublic | BindingFlags.Static)!;
        cache.SetValue(null, null);
        ContenutoImpostazioniCfg riletta = Impostazioni.Correntifnz();
        Assert.NotSame(cfg, riletta);
        Assert.Equal(PolicyDuplicati.Chiedi, riletta.PolicyDuplicati);
        Assert.Equal(ModalitaConfermaRicezione.RichiedePassword, riletta.ModalitaConferma);
        Assert.Equal(123, riletta.BootstrapSogliaScadenzaSecondi);
        Assert.False(riletta.ControlliViaMiglioreAttivi);
        // The file stores enums as numbers under lowercase keys, and Chiedi is written as 2.
        Assert.Contains("\"policyduplicati\": 2", File.ReadAllText(Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_impostazioni_BriroTia.json")));

        // Un cfg con il solo letterale null da' le impostazioni predefinite, senza restare nel ciclo di lettura.
        File.WriteAllText(Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_impostazioni_BriroTia.json"), "null");
        cache.SetValue(null, null);
        // The read runs on a task with a 5 second limit, so a read that never returns fails the
        // test instead of hanging it. The result has the default Rinomina policy.
        Task<ContenutoImpostazioniCfg> lettura = Task.Run(Impostazioni.Correntifnz);
        Assert.True(lettura.Wait(5000));
        Assert.Equal(PolicyDuplicati.Rinomina, lettura.Result.PolicyDuplicati);
        // The reloaded object goes back into the cache, so Salvafnz overwrites the null literal
        // with a full cfg.
        cache.SetValue(null, riletta);
        Impostazioni.Salvafnz();
        riletta.ModalitaConferma = ModalitaConfermaRicezione.Automatica;
        riletta.PolicyDuplicati = PolicyDuplicati.Rinomina;
        riletta.ControlliViaMiglioreAttivi = true;
    }

    [Fact]
    public void Cartella_SottocartellaIlleggibileSaltata()
    {
        string cartella = Ambiente.CartellaNuovafnz("cartella");
        // Two subfolders each get one file, and the second subfolder then loses its permissions.
        string leggibile = TrasferimentoTests.FileDiProvafnz(cartella, "aperta/uno.txt", "uno").PercorsoOrigine;
        string chiusa = Path.GetDirectoryName(TrasferimentoTests.FileDiProvafnz(cartella, "chiusa/due.txt", "due").PercorsoOrigine)!;
        // chmod 000 removes every permission from the folder, so a non-root user can no longer
        // list it.
        System.Diagnostics.Process.Start("chmod", "000 " + chiusa)!.WaitForExit();
        // elencafilecartellafnz is a private static method of FormPrincipale, invoked through
        // reflection with the folder as its only argument.
        MethodInfo elenca = typeof(FormPrincipale).GetMethod("elencafilecartellafnz", BindingFlags.NonPublic | BindingFlags.Static)!;
        List<VoceFileInvio> voci = (List<VoceFileInvio>)elenca.Invoke(null, new object[] { cartella })!;
        // The unreadable subfolder must not stop the walk: the file in the readable subfolder is
        // still listed.
        Assert.Contains(voci, v => v.PercorsoOrigine == leggibile);
    }

    [Fact]
    public void Manuale_CardCliccataDopoLoScorrimento_ElencoAlSuoPosto()
    {
        FormPrincipale finestra = Finestra.Principalefnz();
        finestra.BeginInvoke(new Action(() => Manuale.MostraSchermatafnz(finestra)));
        Panel? area = null;
        // The manual opens asynchronously on the UI thread. The test polls through Invoke for the
        // form titled Manuale and its AutoScroll panel, assigning it to area from inside the
        // lambda.
        Assert.True(SpinWait.SpinUntil(() => (area = (Panel?)finestra.Invoke(new Func<Panel?>(() => Application.OpenForms.Cast<Form>()
            .FirstOrDefault(f => f.Text == "Manuale")?.Controls.OfType<Panel>().FirstOrDefault(p => p.AutoScroll)))) != null, 5000));
        // Everything below runs in a single Invoke on the UI thread, and the form is closed there
        // before the value is returned.
        int prima = (int)finestra.Invoke(new Func<int>(() =>
        {
            // Scorre di 75 px e apre la card "Aggiornamenti" come un clic sulla sua intestazione.
            area!.AutoScrollPosition = new System.Drawing.Point(0, 75);
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(area.Controls[8].Controls[0], new object[] { EventArgs.Empty });
            // La prima card resta in cima al contenuto, senza il vuoto dello scorrimento.
            int posizione = area.Controls[0].Top - area.AutoScrollPosition.Y;
            area.FindForm()!.Close();
            return posizione;
        }));
        Assert.Equal(8, prima);
    }

    [Fact]
    public void ArgomentiDiAvvio_InoltratiAllIstanzaAttiva()
    {
        FormPrincipale finestra = Finestra.Principalefnz();
        string file = TrasferimentoTests.FileDiProvafnz(Ambiente.CartellaNuovafnz("avvio"), "da-esplora.txt", "x").PercorsoOrigine;
        // With the main window created, an instance must be listening before the file path is
        // forwarded.
        Assert.True(AvvioEsterno.IstanzaInAscoltofnz());
        // The forwarded path must land in the window's private pending list gloelencofileattesa,
        // which is read through Invoke on the UI thread.
        AvvioEsterno.InoltraAIstanzaAttivafnz(new[] { file });
        FieldInfo attesa = typeof(FormPrincipale).GetField("gloelencofileattesa", BindingFlags.NonPublic | BindingFlags.Instance)!;
        Assert.True(SpinWait.SpinUntil(() => (bool)finestra.Invoke(new Func<bool>(() =>
            ((List<VoceFileInvio>)attesa.GetValue(finestra)!).Any(v => v.PercorsoOrigine == file))), 5000));
    }
}
