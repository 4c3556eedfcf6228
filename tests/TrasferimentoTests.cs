namespace BriroTia.Tests;

// Invio dal programma a se stesso sulla porta 47900: il listener riceve cio' che EseguiInviofnz spedisce.
public class TrasferimentoTests
{
    /// <summary>
    /// Common setup: a fresh destination folder, and automatic acceptance so no dialog blocks the
    /// receiver. History is turned on for the history checks, and the network gets a unique name.
    /// </summary>
    internal static Rete ReteDiProvafnz(string prefisso)
    {
        Trasferimento.Avviafnz(null!, null);
        Impostazioni.Correntifnz().CartellaDestinazione = Ambiente.CartellaNuovafnz("ricevuti");
        Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Automatica;
        Impostazioni.Correntifnz().CronologiaAttiva = true;
        return Reti.CreaRetefnz(prefisso + "-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false);
    }

    internal static VoceFileInvio FileDiProvafnz(string cartella, string nome, string contenuto)
    {
        string percorso = Path.Combine(cartella, nome);
        Directory.CreateDirectory(Path.GetDirectoryName(percorso)!);
        File.WriteAllText(percorso, contenuto);
        // Dimensione uses the character count, which equals the file size only for ASCII content
        // like that of every caller.
        return new VoceFileInvio { PercorsoOrigine = percorso, NomeRelativo = nome, Dimensione = contenuto.Length };
    }

    /// <summary>
    /// Each read builds a new device with a fresh Id.
    /// </summary>
    internal static DispositivoCatalogo Locale => new() { Id = "locale-" + Guid.NewGuid().ToString("N"), Nome = "Locale", Ip = "127.0.0.1" };

    [Fact]
    public void InvioASeStesso_PubblicaDueFileERegistraCronologia()
    {
        Rete rete = ReteDiProvafnz("Invio");
        string origine = Ambiente.CartellaNuovafnz("origine");
        List<VoceFileInvio> file = new() { FileDiProvafnz(origine, "uno.txt", "primo file"), FileDiProvafnz(origine, "due.txt", new string('x', 600000)) };

        // This sends to this same process and returns once done, so the results below are final.
        Trasferimento.EseguiInviofnz(Locale, rete.Nome, file, out List<VoceFileInvio> offline, out List<string> motivi);

        Assert.Empty(offline);
        Assert.True(motivi.Count == 0, string.Join("|", motivi));
        string destinazione = Impostazioni.Correntifnz().CartellaDestinazione;
        Assert.Equal("primo file", File.ReadAllText(Path.Combine(destinazione, "uno.txt")));
        Assert.Equal(600000, new FileInfo(Path.Combine(destinazione, "due.txt")).Length);
        // Under the global Copia policy the source file stays.
        Assert.True(File.Exists(file[0].PercorsoOrigine));
        string cronologia = File.ReadAllText(Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_cronologia_BriroTia.json"));
        // Sender and receiver are the same process, so both entries appear in one history.
        Assert.Contains("\"ricevuto\"", cronologia);
        Assert.Contains("\"inviato\"", cronologia);
    }
}

public class TrasferimentoCasiTests
{
    // Il test fa da mittente: saluto, chiave e metadati scritti a mano verso il listener.
    private static (System.Net.Sockets.TcpClient Cliente, MessaggioChiaveRisposta? Risposta, byte[]? Chiave) salutafnz(string idrete)
    {
        System.Net.Sockets.TcpClient cliente = new("127.0.0.1", 47900);
        // A new ephemeral key is made for each greeting. The derivation label below must match the
        // listener's, or the two sides derive different session keys.
        NSec.Cryptography.Key chiave = Sicurezza.CreaChiaveEffimerafnz();
        ProtocolloTrasferimento.scrivirigafnz(cliente.GetStream(), new MessaggioSaluto
        {
            IdMittente = "mittente-test",
            NomeMittente = "Test",
            ChiavePubblica = Sicurezza.EsportaChiavePubblicafnz(chiave),
            IdRete = idrete,
            ProtocolloVersione = 2,
            VersioneMinimaProtocollo = 1
        });
        MessaggioChiaveRisposta? risposta = ProtocolloTrasferimento.leggirigafnz<MessaggioChiaveRisposta>(cliente.GetStream());
        // An empty public key in the reply means the greeting was refused, and no session key is
        // derived.
        byte[]? chiaveaes = string.IsNullOrEmpty(risposta?.ChiavePubblica) ? null
            : Sicurezza.DerivaChiaveSessionefnz(chiave, risposta!.ChiavePubblica, "BriroTia trasferimento v2");
        return (cliente, risposta, chiaveaes);
    }

    [Fact]
    public void InvioCartella_MantieneIPercorsiRelativi()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Cartella");
        string origine = Ambiente.CartellaNuovafnz("origine");
        List<VoceFileInvio> file = new()
        {
            TrasferimentoTests.FileDiProvafnz(origine, "Foto/estate/mare.txt", "mare"),
            TrasferimentoTests.FileDiProvafnz(origine, "Foto/inverno.txt", "neve")
        };
        Trasferimento.EseguiInviofnz(TrasferimentoTests.Locale, rete.Nome, file, out _, out List<string> motivi);
        Assert.Empty(motivi);
        string destinazione = Impostazioni.Correntifnz().CartellaDestinazione;
        // The subfolders in the relative names are recreated under the destination.
        Assert.Equal("mare", File.ReadAllText(Path.Combine(destinazione, "Foto", "estate", "mare.txt")));
        Assert.Equal("neve", File.ReadAllText(Path.Combine(destinazione, "Foto", "inverno.txt")));
    }

    [Fact]
    public void ConfermaRifiutata_NessunFileETagliaNonCancellaLOrigine()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Rifiuto");
        // Taglia is set so the test can show that a refusal leaves the source in place.
        Reti.ImpostaPolicyOrigineFilefnz(rete, PolicyOrigineFileRete.Taglia);
        // Semplice mode routes the decision through gloconfermaricezionefnz, which is replaced
        // below.
        Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Semplice;
        // This static hook is shared by all tests, so it is saved here and restored in finally.
        var confermaoriginale = Trasferimento.gloconfermaricezionefnz;
        List<VoceFileInvio> file = new() { TrasferimentoTests.FileDiProvafnz(Ambiente.CartellaNuovafnz("origine"), "a.txt", "a") };
        try
        {
            Trasferimento.gloconfermaricezionefnz = (mittente, elenco, password, verifica) => false;
            Trasferimento.EseguiInviofnz(TrasferimentoTests.Locale, rete.Nome, file, out List<VoceFileInvio> offline, out List<string> motivi);
            Assert.Empty(offline);
            // A refusal is reported among the reasons, not as an offline file.
            Assert.Contains(motivi, m => m.Contains("rifiutata"));
            Assert.False(File.Exists(Path.Combine(Impostazioni.Correntifnz().CartellaDestinazione, "a.txt")));
            Assert.True(File.Exists(file[0].PercorsoOrigine));

            // Accettata: Taglia cancella l'origine solo dopo la pubblicazione.
            Trasferimento.gloconfermaricezionefnz = (mittente, elenco, password, verifica) => true;
            Trasferimento.EseguiInviofnz(TrasferimentoTests.Locale, rete.Nome, file, out _, out motivi);
            Assert.Empty(motivi);
            Assert.True(File.Exists(Path.Combine(Impostazioni.Correntifnz().CartellaDestinazione, "a.txt")));
            Assert.False(File.Exists(file[0].PercorsoOrigine));
        }
        finally
        {
            Trasferimento.gloconfermaricezionefnz = confermaoriginale;
            // This goes back to Automatica, the mode that ReteDiProvafnz sets.
            Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Automatica;
        }
    }

    [Fact]
    public void PasswordDiTrasferimento_VerificataConLaChiaveDiPairing()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Password");
        // The first network only runs the common setup. The transfer goes to this protected one.
        Rete protetta = Reti.CreaRetefnz(rete.Nome + "p", true, "pin123", false);
        Reti.ImpostaRichiedePasswordTrasferimentofnz(protetta, true);
        var confermaoriginale = Trasferimento.gloconfermaricezionefnz;
        bool? sbagliata = null;
        try
        {
            Trasferimento.gloconfermaricezionefnz = (mittente, elenco, richiede, verifica) =>
            {
                // The verifier must reject a wrong pin and accept the network password "pin123".
                sbagliata = verifica!("nopin");
                return richiede && verifica("pin123");
            };
            List<VoceFileInvio> file = new() { TrasferimentoTests.FileDiProvafnz(Ambiente.CartellaNuovafnz("origine"), "p.txt", "p") };
            Trasferimento.EseguiInviofnz(TrasferimentoTests.Locale, protetta.Nome, file, out _, out List<string> motivi);
            Assert.Empty(motivi);
            Assert.False(sbagliata);
        }
        finally
        {
            Trasferimento.gloconfermaricezionefnz = confermaoriginale;
        }
    }

    [Fact]
    public void HashNonCorrispondente_FileNonPubblicato()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Hash");
        (System.Net.Sockets.TcpClient cliente, MessaggioChiaveRisposta? risposta, byte[]? chiave) = salutafnz(rete.Id);
        using (cliente)
        {
            Assert.NotNull(chiave);
            Stream flusso = cliente.GetStream();
            byte[] contenuto = System.Text.Encoding.UTF8.GetBytes("contenuto vero");
            // The hash is 64 hex digits like a SHA-256, but it is not the hash of the content.
            ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiave!, new MessaggioMetadatiSessione
            {
                IdBatch = "b1",
                IdSessione = "s1",
                File = new() { new DescrittoreFile { Nome = "falso.txt", Dimensione = contenuto.Length, Hash = new string('a', 64) } }
            });
            // Metadata is accepted before any data arrives, so the hash can only be checked after
            // the content.
            Assert.Equal("accettato", ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioConferma>(flusso, chiave!)!.Conferma);
            // The whole content goes in one encrypted frame.
            ProtocolloTrasferimento.scriviframefnz(flusso, Sicurezza.Cifrafnz(chiave!, contenuto));
            MessaggioEsitoFile? esito = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioEsitoFile>(flusso, chiave!);
            Assert.False(esito!.Pubblicato);
        }
        Assert.False(File.Exists(Path.Combine(Impostazioni.Correntifnz().CartellaDestinazione, "falso.txt")));
    }

    [Fact]
    public void ReteSconosciutaEDispositivoBloccato_Rifiutati()
    {
        (System.Net.Sockets.TcpClient cliente, MessaggioChiaveRisposta? risposta, _) = salutafnz("rete-che-non-esiste");
        cliente.Dispose();
        // A refusal comes back as an empty public key plus a reason.
        Assert.Equal("", risposta!.ChiavePubblica);
        Assert.Equal("rete sconosciuta", risposta.Motivo);

        Rete rete = TrasferimentoTests.ReteDiProvafnz("Blocco");
        RuoloServer.RiattivaServerProprietariofnz(rete.Nome);
        // This is the same id that salutafnz sends as IdMittente.
        Reti.BloccaDispositivofnz(rete, "mittente-test");
        (cliente, risposta, _) = salutafnz(rete.Id);
        cliente.Dispose();
        Assert.Equal("dispositivo bloccato", risposta!.Motivo);
    }

    [Fact]
    public void DestinatarioIrraggiungibile_FileInCoda()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Coda");
        // With this off, an unreachable recipient's files are queued, as checked below.
        Impostazioni.Correntifnz().FallisceSeIrraggiungibile = false;
        // An empty Ip leaves the device unreachable.
        DispositivoCatalogo spento = new() { Id = "spento-" + Guid.NewGuid().ToString("N"), Nome = "Spento", Ip = "" };
        List<VoceFileInvio> file = new() { TrasferimentoTests.FileDiProvafnz(Ambiente.CartellaNuovafnz("origine"), "c.txt", "c") };
        Trasferimento.AvviaBatchProgressofnz(1, 1, 1, "");
        Trasferimento.InviaAiDispositivifnz(new List<DispositivoCatalogo> { spento }, rete.Nome, file);
        // Al ritorno gli attivi sono gia' aumentati e tornano a zero dopo la messa in coda; l'evento di fine di un caso
        // precedente, ancora in attesa sul thread della finestra, arriverebbe prima.
        Assert.True(SpinWait.SpinUntil(() => Trasferimento.ConteggioAttivifnz() == 0, 10000));
        VoceCodaInvio voce = Assert.Single(CodaInviiSospesi.ElencoInAttesafnz(), v => v.IdDestinatario == spento.Id);
        Assert.Equal("c.txt", voce.File.Single().NomeRelativo);
        Assert.Contains(Trasferimento.MotiviErroreUltimoBatchfnz(), m => m.Contains("in coda"));
        // The entry is removed so the queue does not carry it into later tests.
        CodaInviiSospesi.RimuoviDallaCodafnz(voce.Id);
    }

    [Fact]
    public void PausaEInterruzione_FileNonInviatiRestituiti()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Interrotto");
        List<VoceFileInvio> file = new() { TrasferimentoTests.FileDiProvafnz(Ambiente.CartellaNuovafnz("origine"), "lungo.bin", new string('l', 3 * 1024 * 1024)) };
        List<VoceFileInvio> restituiti = new();
        bool? senzaerrori = null;
        using ManualResetEventSlim concluso = new();
        Action<List<VoceFileInvio>> gestorefile = voci => { lock (restituiti) restituiti.AddRange(voci); };
        Action<bool> gestorefine = esito => { senzaerrori = esito; concluso.Set(); };
        Trasferimento.AlFileNonInviatifnz += gestorefile;
        Trasferimento.AlTuttiTrasferimentiConclusifnz += gestorefine;
        try
        {
            Trasferimento.AvviaBatchProgressofnz(file[0].Dimensione, 1, 1, "");
            // Pausing before sending means the transfer cannot finish before the interruption. A
            // true result means paused.
            Assert.True(Trasferimento.TogglePausafnz());
            Trasferimento.InviaAiDispositivifnz(new List<DispositivoCatalogo> { TrasferimentoTests.Locale }, rete.Nome, file);
            Assert.True(Trasferimento.ConteggioAttivifnz() > 0);
            // After a second the batch is still paused, so it must not have concluded.
            Thread.Sleep(1000);
            Assert.False(concluso.IsSet);
            Trasferimento.Interrompifnz();
            Assert.True(concluso.Wait(10000));
        }
        finally
        {
            // These are static events, so the handlers are removed to keep later tests from
            // receiving them.
            Trasferimento.AlFileNonInviatifnz -= gestorefile;
            Trasferimento.AlTuttiTrasferimentiConclusifnz -= gestorefine;
            // This leaves no transfer running for the next test.
            if (Trasferimento.ConteggioAttivifnz() > 0) Trasferimento.Interrompifnz();
        }
        // An interrupted batch ends with errors, hands back the unsent file and publishes nothing.
        Assert.False(senzaerrori);
        Assert.Equal("lungo.bin", Assert.Single(restituiti).NomeRelativo);
        Assert.Contains(Trasferimento.MotiviErroreUltimoBatchfnz(), m => m.Contains("interrotto"));
        Assert.False(File.Exists(Path.Combine(Impostazioni.Correntifnz().CartellaDestinazione, "lungo.bin")));
        // A lavoro concluso la pausa e' tolta: il prossimo interruttore la rimette.
        Assert.True(Trasferimento.TogglePausafnz());
        Assert.False(Trasferimento.TogglePausafnz());
    }

    [Fact]
    public void Sicurezza_AndataRitornoEManomissione()
    {
        byte[] chiave = new byte[32];
        // A fixed seed gives a repeatable key.
        new Random(1).NextBytes(chiave);
        byte[] cifrato = Sicurezza.Cifrafnz(chiave, new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, Sicurezza.Decifrafnz(chiave, cifrato));
        // Encrypting the same bytes twice must give different output.
        Assert.NotEqual(cifrato, Sicurezza.Cifrafnz(chiave, new byte[] { 1, 2, 3 }));
        // Flipping one bit of the last byte must make decryption return null rather than throw.
        cifrato[cifrato.Length - 1] ^= 1;
        Assert.Null(Sicurezza.Decifrafnz(chiave, cifrato));
        // Input that is too short also gives null, and so does a different key.
        Assert.Null(Sicurezza.Decifrafnz(chiave, new byte[5]));
        Assert.Null(Sicurezza.Decifrafnz(new byte[32], Sicurezza.Cifrafnz(chiave, new byte[] { 9 })));
    }

    [Fact]
    public void Smistamento_OgniTipoAlSuoGestore()
    {
        Rete rete = TrasferimentoTests.ReteDiProvafnz("Smista");
        Rete protetta = Reti.CreaRetefnz(rete.Nome + "x", true, "giusta", false);
        RuoloServer.RiattivaServerProprietariofnz(protetta.Nome);
        // Each request gets its own connection, with one JSON message out and one JSON reply back.
        // The listener picks the handler from the message type.
        T? chiedifnz<T>(object richiesta)
        {
            using System.Net.Sockets.TcpClient cliente = new("127.0.0.1", 47900);
            ProtocolloTrasferimento.scrivijsonfnz(cliente.GetStream(), richiesta);
            return ProtocolloTrasferimento.leggijsonfnz<T>(cliente.GetStream());
        }
        Assert.False(chiedifnz<RispostaInfoRete>(new RichiestaInfoRete())!.NessunaRete);
        Assert.False(chiedifnz<RispostaIngressoRete>(new RichiestaIngressoRete { IdRete = protetta.Id, Password = "errata", IdDispositivo = "x" })!.Esito);
        Assert.True(chiedifnz<RispostaIngressoRete>(new RichiestaIngressoRete { IdRete = protetta.Id, Password = "giusta", IdDispositivo = "x" })!.Esito);
        Assert.True(chiedifnz<RispostaListaBlocchi>(new RichiestaListaBlocchi { IdRete = protetta.Id })!.Autorevole);
        // An unknown network name gives an empty list, not null.
        Assert.Empty(chiedifnz<RispostaCatalogo>(new RichiestaCatalogo { NomeRete = "nessuna" })!.Dispositivi);

        int prima = ConsegneInAttesa.ContaInConsegnafnz();
        // A pending delivery for receiver "ricevente". The matching ConsegnaEsito below removes
        // it.
        ConsegneInAttesa.Aggiungifnz("ricevente", "R", "hash-smista", "/nessun/file", "f", false);
        Assert.Equal(prima + 1, ConsegneInAttesa.ContaInConsegnafnz());
        using (System.Net.Sockets.TcpClient cliente = new("127.0.0.1", 47900))
        {
            // No reply is read, and the removal happens after the connection closes, hence the
            // wait.
            ProtocolloTrasferimento.scrivijsonfnz(cliente.GetStream(), new ConsegnaEsito { IdRicevente = "ricevente", Hash = "hash-smista", Esito = "pubblicato" });
        }
        SpinWait.SpinUntil(() => ConsegneInAttesa.ContaInConsegnafnz() == prima, 5000);
        Assert.Equal(prima, ConsegneInAttesa.ContaInConsegnafnz());
    }
}
