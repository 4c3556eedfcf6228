/*
 * Listens on TCP 47900 on a background thread and routes each incoming connection by the "tipo"
 * field of its first line. A line without a type is a transfer greeting and starts a receive
 * session. Sending computes the file descriptors once, then loops over connect and session. The
 * loop runs again on a new address whenever the better-route check throws
 * CambioViaRichiestoException, and each pass carries only the files not yet confirmed. Both sides
 * exchange ephemeral public keys in clear and then use encrypted frames for metadata,
 * confirmation, file data and per-file outcome. Counters under glolucchetto track active work,
 * progress, pause and interrupt, and UI events are posted to the owner control's thread.
 */
using System.Net;
using System.Net.Sockets;
using NSec.Cryptography;

namespace BriroTia;

// Il motore dei trasferimenti: l'ascolto sulla porta TCP 47900 che smista le richieste per tipo, l'invio
// cifrato dei file ai dispositivi della rete e la loro ricezione, con avanzamento, pausa e interruzione.
internal static partial class Trasferimento
{
    internal const int gloportatrasferimento = 47900;
    /// <summary>
    /// Context string for HKDF. Both sides must use the same text, or their AES keys differ and
    /// every encrypted frame fails to decrypt.
    /// </summary>
    private const string glocontestochiave = "BriroTia trasferimento v2";
    /// <summary>
    /// Default connect timeout. It also bounds how long a finished receive session waits for a
    /// resumed session of the same batch.
    /// </summary>
    private const int glotimeoutconnessionemillisecondi = 3000;
    // Valutazione della via migliore durante l'invio: ogni tanti byte o ogni tanti secondi.
    private const long globyteperviamigliore = 4L * 1024 * 1024;
    /// <summary>
    /// Whichever comes first triggers a route check: 4 × 1024 × 1024 = 4194304 bytes sent, or 3
    /// seconds since the last check.
    /// </summary>
    private const int glosecondiperviamigliore = 3;
    /// <summary>
    /// Progress events are throttled: a block that arrives within 200 ms of the last update only
    /// adds to the counters.
    /// </summary>
    private const int glointervalloprogressomillisecondi = 200;

    /// <summary>
    /// Raised on the receiving side with the network id once a batch is accepted. It is invoked on
    /// the network thread, not posted to the UI.
    /// </summary>
    internal static event Action<string>? AlAutoSwitchReteRichiestafnz;
    /// <summary>
    /// Raised when the active count falls to zero. The flag is true when no batch error reason was
    /// recorded.
    /// </summary>
    internal static event Action<bool>? AlTuttiTrasferimentiConclusifnz;
    /// <summary>
    /// Invoked directly on whichever thread produced the outcome text.
    /// </summary>
    internal static event Action<string>? EsitoNotificatofnz;
    internal static event Action? AlProgressoAvviatofnz;
    internal static event Action<long, long, TimeSpan>? AlProgressoAggiornatofnz;
    /// <summary>
    /// Arguments: file name, bytes of that file done, its size, its estimated remaining time, files
    /// concluded, and total files.
    /// </summary>
    internal static event Action<string, long, long, TimeSpan, int, int>? AlProgressoFileAggiornatofnz;
    internal static event Action? AlAttivitaTrasferimentoCambiatafnz;
    /// <summary>
    /// Files that are neither delivered nor queued for retry. It fires once per recipient that has
    /// any.
    /// </summary>
    internal static event Action<List<VoceFileInvio>>? AlFileNonInviatifnz;

    // Conferma di ricezione chiesta all'utente (mittente, file, password richiesta, verifica password).
    internal static Func<string, IReadOnlyList<(string Percorso, long Byte)>, bool, Func<string, bool>?, bool> gloconfermaricezionefnz
        = ComuniDialoghi.CreaDialogoConfermaricezionefnz;

    /// <summary>
    /// Guards the listener, the active count, the interrupt flag, the progress counters, the batch
    /// reasons and the accepted batches. It is also the monitor that a finishing receive session
    /// waits on in 100 ms steps.
    /// </summary>
    private static readonly object glolucchetto = new();
    private static TcpListener? glolistener;
    private static Control? gloproprietario;
    private static NotifyIcon? gloiconatray;
    /// <summary>
    /// Counts running sends and receives. When a decrement brings it to zero, the interrupt flag is
    /// cleared and pause is released.
    /// </summary>
    private static int gloattivi;
    /// <summary>
    /// Set only while something is active. It is checked between blocks by
    /// ControllaPausaAnnullamentofnz.
    /// </summary>
    private static bool glointerrotto;
    /// <summary>
    /// Signalled means running and reset means paused. It starts signalled.
    /// </summary>
    private static readonly ManualResetEventSlim glononinpausa = new(true);
    /// <summary>
    /// Reasons from every recipient of the current batch. AvviaBatchProgressofnz clears them.
    /// </summary>
    private static readonly List<string> glomotivibatch = new();
    /// <summary>
    /// One lock object per file hash, created on first use. A resumed session waits here until the
    /// older session releases the same staging file.
    /// </summary>
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> glolucchettistaging = new();
    // Batch accettati in ricezione (mittente:batch) con la sessione che li sta ricevendo: la ripresa dopo un cambio di via non chiede di nuovo.
    private static readonly Dictionary<string, string> globatchaccettati = new();
    // Avanzamento del lavoro in corso.
    private static long globytetotali;
    /// <summary>
    /// Bytes done across the whole job, compared with globytetotali for the overall estimate.
    /// </summary>
    private static long globytefatti;
    private static DateTime gloinizio = DateTime.Now;
    private static int glofiletotali;
    /// <summary>
    /// Incremented once per file outcome, whether the file was published or not.
    /// </summary>
    private static int glofileconclusi;
    private static string glonomefilecorrente = "";
    private static long glodimensionefilecorrente;
    /// <summary>
    /// Reset to zero by iniziafilefnz at the start of each file.
    /// </summary>
    private static long globytefilecorrente;
    private static DateTime gloiniziofilecorrente = DateTime.Now;
    /// <summary>
    /// MinValue, so the first block always publishes an update.
    /// </summary>
    private static DateTime gloultimoprogresso = DateTime.MinValue;

    /// <summary>
    /// Owner and tray icon are replaced on every call. A listener that is already running is kept,
    /// so no second accept thread starts.
    /// </summary>
    internal static void Avviafnz(Control proprietario, NotifyIcon? iconatray)
    {
        lock (glolucchetto)
        {
            gloproprietario = proprietario;
            gloiconatray = iconatray;
            if (glolistener != null)
            {
                return;
            }
            try
            {
                // Binds every local IPv4 interface. If the port is taken, Start throws and the
                // listener stays null, so a later call can try again.
                glolistener = new TcpListener(IPAddress.Any, gloportatrasferimento);
                glolistener.Start();
            }
            catch (Exception eccezione)
            {
                glolistener = null;
                LogDiagnostico.Scrivifnz("Trasferimento", "avvio ascolto TCP 47900", "ERRORE", eccezione.Message);
                return;
            }
        }
        // The thread gets this instance. Stopping it in Fermafnz makes AcceptTcpClient throw,
        // which ends the loop.
        TcpListener listener = glolistener;
        // A background thread, so it does not keep the process alive on exit.
        Thread filo = new(() => accettaloopfnz(listener)) { IsBackground = true, Name = "Trasferimento" };
        filo.Start();
        LogDiagnostico.Scrivifnz("Trasferimento", "avvio ascolto TCP 47900", "OK", "");
    }

    internal static void Fermafnz()
    {
        lock (glolucchetto)
        {
            // Errors from Stop are ignored. Setting null lets a later Avviafnz start a new
            // listener.
            try { glolistener?.Stop(); } catch { }
            glolistener = null;
        }
    }

    internal static int ConteggioAttivifnz()
    {
        lock (glolucchetto) { return gloattivi; }
    }

    // true quando ora e' in pausa.
    internal static bool TogglePausafnz()
    {
        // A set event means running, so this call pauses and returns true. Otherwise it resumes
        // and returns false.
        if (glononinpausa.IsSet)
        {
            glononinpausa.Reset();
            return true;
        }
        glononinpausa.Set();
        return false;
    }

    internal static void Interrompifnz()
    {
        lock (glolucchetto)
        {
            // With nothing active the flag is not set, so it cannot cancel the next transfer to
            // start.
            if (gloattivi > 0) glointerrotto = true;
        }
        // Releasing pause wakes any loop blocked in ControllaPausaAnnullamentofnz, so it sees the
        // flag and throws.
        glononinpausa.Set();
    }

    // Blocca finche' e' in pausa; lancia OperationCanceledException dopo un'interruzione.
    internal static void ControllaPausaAnnullamentofnz()
    {
        // Waits in 200 ms slices and checks the flag each time round.
        while (true)
        {
            if (glointerrotto)
            {
                throw new OperationCanceledException("trasferimento interrotto");
            }
            if (glononinpausa.Wait(200))
            {
                // Checked again because Interrompifnz also sets the event, so waking up can mean
                // interruption rather than resume.
                if (glointerrotto) throw new OperationCanceledException("trasferimento interrotto");
                return;
            }
        }
    }

    /// <summary>
    /// Called for each block sent or received. The counters always grow, but events go out at most
    /// once every 200 ms.
    /// </summary>
    internal static void SegnalaBloccoInviatofnz(int bytes)
    {
        long fatti, totali, fattifile, dimensionefile;
        TimeSpan restante, restantefile;
        string nomefile;
        int conclusi, filetotali;
        lock (glolucchetto)
        {
            globytefatti += bytes;
            globytefilecorrente += bytes;
            if ((DateTime.Now - gloultimoprogresso).TotalMilliseconds < glointervalloprogressomillisecondi)
            {
                return;
            }
            gloultimoprogresso = DateTime.Now;
            // Values are copied under the lock, so the UI callback gets one consistent snapshot
            // after the lock is released.
            fatti = globytefatti; totali = globytetotali;
            fattifile = globytefilecorrente; dimensionefile = glodimensionefilecorrente;
            nomefile = glonomefilecorrente; conclusi = glofileconclusi; filetotali = glofiletotali;
            restante = tempoprevistofnz(gloinizio, fatti, totali);
            restantefile = tempoprevistofnz(gloiniziofilecorrente, fattifile, dimensionefile);
        }
        sulthreadinterfacciafnz(() =>
        {
            AlProgressoAggiornatofnz?.Invoke(fatti, totali, restante);
            AlProgressoFileAggiornatofnz?.Invoke(nomefile, fattifile, dimensionefile, restantefile, conclusi, filetotali);
        });
    }

    internal static List<string> MotiviErroreUltimoBatchfnz()
    {
        lock (glolucchetto) { return glomotivibatch.ToList(); }
    }

    internal static void AvviaBatchProgressofnz(long bytetotali, int destinatari, int file, string etichetta)
    {
        lock (glolucchetto)
        {
            globytetotali = bytetotali;
            globytefatti = 0;
            gloinizio = DateTime.Now;
            // Counts one delivery per recipient: 3 files to 2 recipients gives 6. With 0
            // recipients the files still count once.
            glofiletotali = file * Math.Max(1, destinatari);
            glofileconclusi = 0;
            glomotivibatch.Clear();
            // An interrupt is cleared only when no transfer is active. With transfers running, the
            // flag is left as it is.
            if (gloattivi == 0) glointerrotto = false;
        }
        LogDiagnostico.Scrivifnz("Trasferimento", "avvio batch", "OK", $"{file} file, {destinatari} destinatari, {bytetotali} byte {etichetta}".Trim());
        sulthreadinterfacciafnz(() => AlProgressoAvviatofnz?.Invoke());
    }

    // Invio in background a ogni destinatario; al ritorno il conteggio degli attivi e' gia' aumentato.
    internal static void InviaAiDispositivifnz(List<DispositivoCatalogo> destinatari, string nomerete, List<VoceFileInvio> file)
    {
        // Copia: il chiamante svuota il proprio elenco appena l'invio e' avviato.
        file = new List<VoceFileInvio>(file);
        foreach (DispositivoCatalogo destinatario in destinatari)
        {
            // Incremented before the task starts, so a caller that checks ConteggioAttivifnz right
            // after return already sees this send. The finally below always pairs it.
            cambiaattivifnz(+1);
            _ = Task.Run(() =>
            {
                try
                {
                    // offline holds files not sent because the device was unreachable. The
                    // returned list holds files refused, interrupted or failed.
                    List<VoceFileInvio> noninviati = eseguiinviointernofnz(destinatario, nomerete, file, out List<VoceFileInvio> offline, out List<string> motivi);
                    if (offline.Count > 0)
                    {
                        // With FallisceSeIrraggiungibile, unreachable files are reported as not
                        // sent. Otherwise they are queued for a later retry and only a reason line
                        // is recorded.
                        if (Impostazioni.Correntifnz().FallisceSeIrraggiungibile)
                        {
                            noninviati.AddRange(offline);
                        }
                        else
                        {
                            CodaInviiSospesi.Accodafnz(nomerete, destinatario, offline);
                            motivi.Add($"{destinatario.Nome}: non raggiungibile, {offline.Count} file messi in coda (Invii in sospeso).");
                        }
                    }
                    lock (glolucchetto)
                    {
                        glomotivibatch.AddRange(motivi);
                    }
                    if (noninviati.Count > 0)
                    {
                        // Carries this recipient's list only, so with several recipients it can
                        // fire several times.
                        sulthreadinterfacciafnz(() => AlFileNonInviatifnz?.Invoke(noninviati));
                    }
                }
                catch (Exception eccezione)
                {
                    LogDiagnostico.Scrivifnz("Trasferimento", "invio", "ERRORE", destinatario.Nome + ": " + eccezione.Message);
                    // An unexpected error still adds a reason, so the batch ends with senzaerrori
                    // false.
                    lock (glolucchetto) { glomotivibatch.Add(destinatario.Nome + ": " + eccezione.Message); }
                }
                finally
                {
                    cambiaattivifnz(-1);
                }
            });
        }
    }

    // Un destinatario, in modo sincrono: offline tiene solo i file non consegnati perche' il
    // dispositivo non era raggiungibile, che la coda ritenta.
    internal static void EseguiInviofnz(DispositivoCatalogo destinatario, string nomerete, List<VoceFileInvio> file,
        out List<VoceFileInvio> offline, out List<string> motivi)
    {
        // Counted as active like the background sends, so pause, interrupt and the all-done event
        // cover it too.
        cambiaattivifnz(+1);
        try
        {
            // Only offline and motivi reach the caller. Refused or failed files appear as reason
            // lines.
            eseguiinviointernofnz(destinatario, nomerete, file, out offline, out motivi);
        }
        finally
        {
            cambiaattivifnz(-1);
        }
    }

    // Restituisce i file ne' consegnati ne' irraggiungibili (rifiutati, interrotti, in errore).
    private static List<VoceFileInvio> eseguiinviointernofnz(DispositivoCatalogo destinatario, string nomerete, List<VoceFileInvio> file,
        out List<VoceFileInvio> offline, out List<string> motivi)
    {
        offline = new List<VoceFileInvio>();
        motivi = new List<string>();
        List<VoceFileInvio> noninviati = new();
        // The network is found by name. Without it, every file is returned as not sent and none as
        // offline, so nothing is queued.
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
        if (rete == null)
        {
            motivi.Add($"{destinatario.Nome}: rete '{nomerete}' non configurata.");
            noninviati.AddRange(file);
            return noninviati;
        }
        // The origin policy is read once and applies to the whole send, including resumptions on a
        // new route.
        bool taglia = Impostazioni.PolicyOrigineEffettivafnz(nomerete) == PolicyOrigineFile.Taglia;
        // Descrittori calcolati una volta sola: restano validi anche quando l'invio cambia via.
        List<(VoceFileInvio Voce, DescrittoreFile Descrittore)> dainviare = new();
        foreach (VoceFileInvio voce in file)
        {
            try
            {
                // Size and hash are read before any connection. An unreadable file is excluded
                // here, so the receiver never sees it in the metadata.
                dainviare.Add((voce, new DescrittoreFile
                {
                    Nome = voce.NomeRelativo,
                    Dimensione = new FileInfo(voce.PercorsoOrigine).Length,
                    Hash = ProtocolloTrasferimento.calcolahashfilefnz(voce.PercorsoOrigine)
                }));
            }
            catch (Exception eccezione)
            {
                motivi.Add($"{voce.NomeRelativo}: file non leggibile ({eccezione.Message}).");
                noninviati.Add(voce);
            }
        }
        // One batch id covers every session of this send. The receiver uses it to skip the
        // confirmation prompt and to avoid publishing a file twice after a route change.
        string idbatch = Guid.NewGuid().ToString("N");
        string ip = destinatario.Ip;
        while (dainviare.Count > 0)
        {
            // Tries a direct connection first, then the relay. If both fail, every remaining file
            // becomes offline, even after an earlier session delivered others.
            Socket? socket = Connettifnz(ip) ?? AttraversamentoNat.ConnettiTramiteRelayfnz(nomerete, destinatario);
            if (socket == null)
            {
                LogDiagnostico.Scrivifnz("Trasferimento", "connessione destinatario", "WARN", $"{destinatario.Nome} ({ip}) non raggiungibile");
                motivi.Add($"{destinatario.Nome}: dispositivo non raggiungibile.");
                offline.AddRange(dainviare.Select(d => d.Voce));
                return noninviati;
            }
            try
            {
                // The stream does not own the socket, so the socket is disposed once, by the outer
                // using.
                using (socket)
                using (NetworkStream flusso = new(socket, ownsSocket: false))
                {
                    sessioneinviofnz(flusso, ip, destinatario, rete, taglia, idbatch, dainviare, noninviati, motivi);
                }
                // A session that ends normally, or through refusal, returns here. Only a route
                // change loops again.
                return noninviati;
            }
            catch (CambioViaRichiestoException cambio)
            {
                // Si riprende sul nuovo indirizzo con i soli file non ancora confermati.
                LogDiagnostico.Scrivifnz("Trasferimento", "cambio via", "OK", $"{destinatario.Nome}: {ip} -> {cambio.NuovoIp}, {dainviare.Count} file da riprendere");
                // The next pass reuses dainviare, which the session has already trimmed of
                // confirmed files.
                ip = cambio.NuovoIp;
                // Il catalogo adotta la via migliore, cosi' anche l'elenco la mostra.
                RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo { Id = destinatario.Id, Nome = destinatario.Nome, Ip = ip, UltimoVisto = DateTime.Now });
            }
        }
        return noninviati;
    }

    // Una sessione di invio su una connessione: i file confermati escono da dainviare.
    private static void sessioneinviofnz(NetworkStream flusso, string ip, DispositivoCatalogo destinatario, Rete rete, bool taglia, string idbatch,
        List<(VoceFileInvio Voce, DescrittoreFile Descrittore)> dainviare, List<VoceFileInvio> noninviati, List<string> motivi)
    {
        try
        {
            using Key chiave = Sicurezza.CreaChiaveEffimerafnz();
            (int policy, int versionepolicy) = Reti.PolicyOrigineWirefnz(rete);
            // The greeting goes out in clear with this side's public key and the network's origin
            // policy and its version. The receiver's reply is also in clear, and everything after
            // it is encrypted.
            ProtocolloTrasferimento.scrivirigafnz(flusso, new MessaggioSaluto
            {
                IdMittente = Identita.LeggiIdDispositivofnz(),
                NomeMittente = Identita.LeggiNomeDispositivofnz(),
                ChiavePubblica = Sicurezza.EsportaChiavePubblicafnz(chiave),
                IdRete = rete.Id,
                PolicyOrigine = policy,
                VersionePolicyOrigine = versionepolicy,
                ProtocolloVersione = Identita.gloprotocolloversione,
                VersioneMinimaProtocollo = Identita.gloversioneminimaprotocollo
            });
            // A missing reply, or one without a public key, means the receiver refused (its Motivo
            // is reported) or closed the connection.
            MessaggioChiaveRisposta? risposta = ProtocolloTrasferimento.leggirigafnz<MessaggioChiaveRisposta>(flusso);
            if (risposta == null || string.IsNullOrEmpty(risposta.ChiavePubblica))
            {
                rifiutatuttifnz($"{destinatario.Nome}: sessione rifiutata ({risposta?.Motivo ?? "nessuna risposta"}).");
                return;
            }
            // The receiver's policy and version are passed to Reti.AdottaPolicyOrigineWirefnz. The
            // receiver does the same with the greeting.
            Reti.AdottaPolicyOrigineWirefnz(rete, risposta.PolicyOrigine, risposta.VersionePolicyOrigine);
            RuoloServer.AggiornaVersioneProtocollofnz(destinatario.Id, risposta.ProtocolloVersione);
            byte[]? chiaveaes = Sicurezza.DerivaChiaveSessionefnz(chiave, risposta.ChiavePubblica, glocontestochiave);
            if (chiaveaes == null)
            {
                rifiutatuttifnz($"{destinatario.Nome}: chiave del destinatario non valida.");
                return;
            }
            // Each session gets a new session id while the batch id stays the same. The receiver
            // uses the session id to tell a resumed session from an abandoned one.
            ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioMetadatiSessione
            {
                IdBatch = idbatch,
                IdSessione = Guid.NewGuid().ToString("N"),
                File = dainviare.Select(d => d.Descrittore).ToList()
            });
            MessaggioConferma? conferma = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioConferma>(flusso, chiaveaes);
            // Anything other than the exact text "accettato" counts as a refusal.
            if (conferma == null || conferma.Conferma != "accettato")
            {
                rifiutatuttifnz($"{destinatario.Nome}: {conferma?.Motivo ?? "ricezione non confermata"}.");
                return;
            }
            long bytedavalutare = 0;
            DateTime ultimavalutazione = DateTime.Now;
            // With the checks off, no callback is passed and the route never changes during the
            // send. The callback runs per block with the bytes just sent. Its counters are
            // captured once per session, so they carry across files.
            Action<int>? valutacambioviafnz = !Impostazioni.Correntifnz().ControlliViaMiglioreAttivi ? null : letti =>
            {
                bytedavalutare += letti;
                if (bytedavalutare < globyteperviamigliore && (DateTime.Now - ultimavalutazione).TotalSeconds < glosecondiperviamigliore)
                {
                    return;
                }
                bytedavalutare = 0;
                ultimavalutazione = DateTime.Now;
                // Each candidate is probed with a connect of up to 1500 ms, which delays the send
                // while the check runs.
                string? migliore = ViaMigliore.CercaViaMigliorefnz(destinatario.Id, ip);
                if (migliore != null)
                {
                    // Thrown out of the file send and rethrown below, so eseguiinviointernofnz
                    // reconnects. The current file stays first in dainviare and is sent again in
                    // full.
                    throw new CambioViaRichiestoException(migliore);
                }
            };
            while (dainviare.Count > 0)
            {
                (VoceFileInvio voce, DescrittoreFile descrittore) = dainviare[0];
                // Recorded as a pending delivery before any data goes out. Each branch below
                // settles it with an outcome text.
                ConsegneInAttesa.Aggiungifnz(destinatario.Id, destinatario.Nome, descrittore.Hash, voce.PercorsoOrigine, descrittore.Nome, taglia);
                iniziafilefnz(descrittore);
                // False means an interruption or a send failure. The remaining files of this
                // recipient are dropped, not retried.
                if (!ProtocolloTrasferimento.inviaunfilefnz(flusso, chiaveaes, voce, descrittore, destinatario.Nome, valutacambioviafnz))
                {
                    ConsegneInAttesa.GestisciEsitofnz(destinatario.Id, descrittore.Hash, "nonConsegnato");
                    rifiutatuttifnz(glointerrotto ? $"{destinatario.Nome}: trasferimento interrotto." : $"{destinatario.Nome}: invio di {descrittore.Nome} non riuscito.");
                    return;
                }
                // A missing outcome counts as not published. The file still leaves the list and
                // counts as concluded.
                MessaggioEsitoFile? esito = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioEsitoFile>(flusso, chiaveaes);
                dainviare.RemoveAt(0);
                lock (glolucchetto) { glofileconclusi++; }
                // A null Pubblicato counts as published when Ricevuto is true.
                bool pubblicato = esito != null && esito.Ricevuto && esito.Pubblicato != false;
                ConsegneInAttesa.GestisciEsitofnz(destinatario.Id, descrittore.Hash, pubblicato ? "pubblicato" : "rifiutato");
                Cronologia.Registrafnz("inviato", destinatario.Nome, rete.Nome, descrittore.Nome, pubblicato ? "OK" : "ERRORE");
                if (!pubblicato)
                {
                    motivi.Add($"{destinatario.Nome}: {descrittore.Nome} non accettato dal destinatario.");
                    noninviati.Add(voce);
                }
            }
            // The closing step tells the receiver not to wait for a resumed session. It is sent
            // only after every file has an outcome.
            ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioPasso { Passo = "fine" });
            notificafnz($"Inviato a {destinatario.Nome}: " + (motivi.Count == 0 ? "completato" : "con errori"));
        }
        catch (CambioViaRichiestoException)
        {
            // Rethrown so the outer loop changes route. Without this, the generic catch below
            // would turn it into a refusal of every remaining file.
            throw;
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Trasferimento", "sessione invio", "ERRORE", destinatario.Nome + ": " + eccezione.Message);
            rifiutatuttifnz($"{destinatario.Nome}: connessione interrotta ({eccezione.Message}).");
        }

        // Marks every pending file as not sent and records each in history. It then empties the
        // list so the outer loop stops.
        void rifiutatuttifnz(string motivo)
        {
            motivi.Add(motivo);
            noninviati.AddRange(dainviare.Select(d => d.Voce));
            foreach ((VoceFileInvio _, DescrittoreFile descrittore) in dainviare)
            {
                Cronologia.Registrafnz("inviato", destinatario.Nome, rete.Nome, descrittore.Nome, "ERRORE");
            }
            dainviare.Clear();
            notificafnz(motivo);
        }
    }

    // ------------------------- ascolto e smistamento -------------------------

    private static void accettaloopfnz(TcpListener listener)
    {
        // Each client is handled on the thread pool. The loop ends only when Accept throws, as it
        // does after Fermafnz stops the listener.
        while (true)
        {
            TcpClient cliente;
            try
            {
                cliente = listener.AcceptTcpClient();
            }
            catch (Exception)
            {
                return;
            }
            _ = Task.Run(() =>
            {
                using (cliente)
                {
                    try
                    {
                        using NetworkStream flusso = cliente.GetStream();
                        // The remote address is passed on for logs and for relay requests.
                        GestisciConnessionefnz(flusso, ((IPEndPoint)cliente.Client.RemoteEndPoint!).Address.ToString());
                    }
                    catch (Exception eccezione)
                    {
                        LogDiagnostico.Scrivifnz("Trasferimento", "connessione in arrivo", "WARN", eccezione.Message);
                    }
                }
            });
        }
    }

    // Prima riga della connessione: smistata per "tipo"; senza tipo e' il saluto di un trasferimento.
    internal static void GestisciConnessionefnz(NetworkStream flusso, string ipremoto)
    {
        // An empty or missing first line closes the connection without an answer.
        string? riga = ProtocolloTrasferimento.leggirigatestofnz(flusso);
        if (string.IsNullOrWhiteSpace(riga))
        {
            return;
        }
        // Every case returns, and the using in accettaloopfnz then closes the connection. Unknown
        // types are only logged.
        switch (ProtocolloTrasferimento.leggicampotipofnz(riga))
        {
            case "verificaIngressoRete":
                // A line that does not decode to the expected message is ignored without an
                // answer.
                if (ProtocolloTrasferimento.decodificarigafnz<RichiestaIngressoRete>(riga) is { } ingresso) Reti.GestisciRichiestaIngressofnz(flusso, ingresso);
                return;
            case "richiestaInfoRete":
                Reti.GestisciRichiestaInfofnz(flusso);
                return;
            case "richiestaListaBlocchi":
                if (ProtocolloTrasferimento.decodificarigafnz<RichiestaListaBlocchi>(riga) is { } blocchi) Reti.GestisciRichiestaListaBlocchifnz(flusso, blocchi);
                return;
            case "richiestaCatalogo":
                if (ProtocolloTrasferimento.decodificarigafnz<RichiestaCatalogo>(riga) is { } catalogo) Instradamento.GestisciRichiestaCatalogofnz(flusso, catalogo);
                return;
            case "offertaAggiornamento":
                // The asynchronous handler is waited on, so this pool thread stays busy until the
                // offer is handled.
                if (ProtocolloTrasferimento.decodificarigafnz<OffertaAggiornamento>(riga) is { } offerta) AutoAggiornamento.GestisciOffertafnz(flusso, offerta).Wait();
                return;
            case "consegnaEsito":
                if (ProtocolloTrasferimento.decodificarigafnz<ConsegnaEsito>(riga) is { } consegna) ConsegneInAttesa.GestisciEsitofnz(consegna.IdRicevente, consegna.Hash, consegna.Esito);
                return;
            case "richiestaRelay":
                if (ProtocolloTrasferimento.decodificarigafnz<RichiestaRelay>(riga) is { } relay) AttraversamentoNat.GestisciRichiestaRelayfnz(flusso, relay, ipremoto);
                return;
            case "ponteSalve":
                if (ProtocolloTrasferimento.decodificarigafnz<MessaggioPonteSalve>(riga) is { } salve) gestiscipontefnz(flusso, salve);
                return;
            case "":
                // Greetings without a sender id are dropped. A valid one counts as an active
                // transfer while its session runs.
                if (ProtocolloTrasferimento.decodificarigafnz<MessaggioSaluto>(riga) is { } saluto && !string.IsNullOrEmpty(saluto.IdMittente))
                {
                    cambiaattivifnz(+1);
                    try { sessionericezionefnz(flusso, saluto, ipremoto); }
                    finally { cambiaattivifnz(-1); }
                }
                return;
            default:
                LogDiagnostico.Scrivifnz("Trasferimento", "richiesta sconosciuta", "WARN", ipremoto);
                return;
        }
    }

    // ------------------------- ricezione -------------------------

    private static void sessionericezionefnz(NetworkStream flusso, MessaggioSaluto saluto, string ipremoto)
    {
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Id == saluto.IdRete);
        // Checks run in order and the first failure is the reason: protocol, then unknown network
        // id, then blocked sender.
        string? motivorifiuto = !Identita.ECompatibileProtocollofnz(saluto.VersioneMinimaProtocollo) ? "protocollo incompatibile"
            : rete == null ? "rete sconosciuta"
            : rete.DispositiviBloccati.Contains(saluto.IdMittente) ? "dispositivo bloccato"
            : null;
        if (motivorifiuto != null)
        {
            // The refusal reuses the key reply without a public key, which the sender treats as a
            // refused session.
            ProtocolloTrasferimento.scrivirigafnz(flusso, new MessaggioChiaveRisposta
            {
                IdDestinatario = Identita.LeggiIdDispositivofnz(),
                Passo = "rifiutato",
                Motivo = motivorifiuto,
                ProtocolloVersione = Identita.gloprotocolloversione,
                VersioneMinimaProtocollo = Identita.gloversioneminimaprotocollo
            });
            LogDiagnostico.Scrivifnz("Trasferimento", "sessione in arrivo rifiutata", "WARN", $"{saluto.NomeMittente} ({ipremoto}): {motivorifiuto}");
            return;
        }
        using Key chiave = Sicurezza.CreaChiaveEffimerafnz();
        (int policy, int versionepolicy) = Reti.PolicyOrigineWirefnz(rete!);
        // The public key goes out before the sender's key is checked. If derivation fails, the
        // connection is simply closed.
        ProtocolloTrasferimento.scrivirigafnz(flusso, new MessaggioChiaveRisposta
        {
            IdDestinatario = Identita.LeggiIdDispositivofnz(),
            ChiavePubblica = Sicurezza.EsportaChiavePubblicafnz(chiave),
            PolicyOrigine = policy,
            VersionePolicyOrigine = versionepolicy,
            ProtocolloVersione = Identita.gloprotocolloversione,
            VersioneMinimaProtocollo = Identita.gloversioneminimaprotocollo
        });
        Reti.AdottaPolicyOrigineWirefnz(rete!, saluto.PolicyOrigine, saluto.VersionePolicyOrigine);
        RuoloServer.AggiornaVersioneProtocollofnz(saluto.IdMittente, saluto.ProtocolloVersione);
        byte[]? chiaveaes = Sicurezza.DerivaChiaveSessionefnz(chiave, saluto.ChiavePubblica, glocontestochiave);
        if (chiaveaes == null)
        {
            return;
        }
        MessaggioMetadatiSessione? metadati = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioMetadatiSessione>(flusso, chiaveaes);
        if (metadati == null)
        {
            return;
        }
        // A null list becomes empty, so an empty batch is confirmed and the loop below does
        // nothing.
        metadati.File ??= new List<DescrittoreFile>();
        string cartella = Impostazioni.Correntifnz().CartellaDestinazione;
        // Senza batch (mittente che non lo supporta) nessuna ripresa: la chiave e' della sola sessione.
        string chiavebatch = saluto.IdMittente + ":" + (metadati.IdBatch.Length > 0 ? metadati.IdBatch : Guid.NewGuid().ToString("N"));
        bool ripresa;
        lock (glolucchetto) { ripresa = globatchaccettati.ContainsKey(chiavebatch); }
        // Checks in order: consistent metadata, enough free space for the requested bytes, then
        // the prompt. The prompt is skipped when this batch was accepted in an earlier session.
        string? motivo = !ControlliRicezione.MetadatiCoerentifnz(metadati.File) ? "metadati non validi"
            : !ControlliRicezione.SpazioSufficientefnz(cartella, ControlliRicezione.ByteRichiestifnz(metadati.File)) ? "spazio su disco insufficiente"
            : !ripresa && !confermaricezionefnz(saluto.NomeMittente, rete!, metadati.File) ? "ricezione rifiutata dal destinatario"
            : null;
        if (motivo != null)
        {
            ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioConferma { Conferma = "rifiutato", Passo = "rifiutato", Motivo = motivo });
            foreach (DescrittoreFile descrittore in metadati.File)
            {
                // Each refused file is marked under the key batch id:hash, the same key used per
                // file below.
                RegistroConsegne.SegnaRifiutatofnz(metadati.IdBatch + ":" + descrittore.Hash);
                Cronologia.Registrafnz("ricevuto", saluto.NomeMittente, rete!.Nome, descrittore.Nome, "RIFIUTATO");
            }
            notificafnz($"Ricezione da {saluto.NomeMittente} rifiutata: {motivo}");
            return;
        }
        ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioConferma { Conferma = "accettato" });
        // The map now points to this session, so an older session of the same batch sees a
        // different id and ends without notifying.
        lock (glolucchetto) { globatchaccettati[chiavebatch] = metadati.IdSessione; }
        AlAutoSwitchReteRichiestafnz?.Invoke(rete!.Id);
        avviaricezioneprogressofnz(metadati.File);
        // A single SessionePubblicazione is passed to every file of the batch.
        SessionePubblicazione sessione = new();
        int pubblicati = 0;
        foreach (DescrittoreFile descrittore in metadati.File)
        {
            // Lo staging e' per hash: dopo un cambio di via la sessione nuova aspetta che la vecchia lo lasci.
            lock (glolucchettistaging.GetOrAdd(descrittore.Hash, _ => new object()))
            {
                // False means the stream is unusable, so the remaining files are skipped. The
                // sender's own error path reports them.
                if (!ricevifilesessionefnz(flusso, chiaveaes, saluto, rete!, metadati.IdBatch, descrittore, sessione, ref pubblicati))
                {
                    break;
                }
            }
        }
        // Passo di chiusura del mittente: la connessione si chiude dopo averlo letto.
        MessaggioPasso? chiusura = null;
        // Read errors are ignored, and chiusura stays null.
        try { chiusura = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioPasso>(flusso, chiaveaes); } catch (Exception) { }
        ProtocolloTrasferimento.ripulisciStagingSeVuotafnz();
        lock (glolucchetto)
        {
            // Senza chiusura il mittente puo' riprendere il batch su una via migliore: la sessione abbandonata tace, l'esito e' della ripresa.
            DateTime limite = DateTime.Now.AddMilliseconds(glotimeoutconnessionemillisecondi);
            // Example: a route change breaks a session before the closing step. If the resumed
            // session registers within 3000 ms, sessioneattuale changes and this session returns
            // silently.
            globatchaccettati.TryGetValue(chiavebatch, out string? sessioneattuale);
            // Waits in 100 ms steps while no closing step arrived and no newer session has taken
            // the batch.
            while (chiusura == null && sessioneattuale == metadati.IdSessione && DateTime.Now < limite)
            {
                Monitor.Wait(glolucchetto, 100);
                globatchaccettati.TryGetValue(chiavebatch, out sessioneattuale);
            }
            // Another session owns the batch. Its end will report the result, and the entry is
            // left for it.
            if (sessioneattuale != metadati.IdSessione) return;
            // After removal, a later session with the same batch id would be asked to confirm
            // again.
            globatchaccettati.Remove(chiavebatch);
        }
        notificafnz($"Ricevuti {pubblicati} di {metadati.File.Count} file da {saluto.NomeMittente}");
    }

    // Un file della sessione: ricezione in staging, verifica dell'hash, pubblicazione ed esito al mittente.
    // false quando il flusso non e' piu' utilizzabile.
    private static bool ricevifilesessionefnz(NetworkStream flusso, byte[] chiaveaes, MessaggioSaluto saluto, Rete rete, string idbatch,
        DescrittoreFile descrittore, SessionePubblicazione sessione, ref int pubblicati)
    {
        // The key is shared by every session of the batch, so a file's state survives a route
        // change.
        string chiaveconsegna = idbatch + ":" + descrittore.Hash;
        iniziafilefnz(descrittore);
        string staging = ProtocolloTrasferimento.percorsostagingfnz(descrittore.Hash);
        RegistroConsegne.SegnaStagingfnz(chiaveconsegna);
        // On a failed receive the partial staging file is deleted and no outcome is sent, because
        // the stream cannot be used any more.
        if (!ProtocolloTrasferimento.ricevifilefnz(flusso, chiaveaes, descrittore))
        {
            ProtocolloTrasferimento.eliminastagingfnz(staging);
            RegistroConsegne.SegnaRifiutatofnz(chiaveconsegna);
            Cronologia.Registrafnz("ricevuto", saluto.NomeMittente, rete.Nome, descrittore.Nome, "ERRORE");
            return false;
        }
        // Counted as concluded as soon as the data has arrived, before the hash check.
        lock (glolucchetto) { glofileconclusi++; }
        bool pubblicato;
        // The hashes are compared without regard to case. A mismatch discards the staging file and
        // reports the file as not published.
        if (!string.Equals(ProtocolloTrasferimento.calcolahashfilefnz(staging), descrittore.Hash, StringComparison.OrdinalIgnoreCase))
        {
            LogDiagnostico.Scrivifnz("Trasferimento", "verifica hash", "ERRORE", descrittore.Nome + ": hash non corrispondente");
            ProtocolloTrasferimento.eliminastagingfnz(staging);
            pubblicato = false;
        }
        else if (RegistroConsegne.EGiaPubblicatofnz(chiaveconsegna))
        {
            // Ripresa dopo un cambio di via: il file e' gia' stato pubblicato in questo invio.
            ProtocolloTrasferimento.eliminastagingfnz(staging);
            // Already published by an earlier session of this batch. The sender is told it was
            // published, while the count, history and registry are left alone, so this session's
            // total does not include it.
            ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioEsitoFile { Nome = descrittore.Nome, Ricevuto = true, Pubblicato = true });
            return true;
        }
        else
        {
            pubblicato = Pubblicazionefile.PubblicaFilefnz(staging, descrittore.Nome, sessione, gloproprietario);
        }
        if (pubblicato)
        {
            RegistroConsegne.SegnaPubblicatofnz(chiaveconsegna);
            pubblicati++;
        }
        else
        {
            RegistroConsegne.SegnaRifiutatofnz(chiaveconsegna);
        }
        Cronologia.Registrafnz("ricevuto", saluto.NomeMittente, rete.Nome, descrittore.Nome, pubblicato ? "OK" : "ERRORE");
        ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiaveaes, new MessaggioEsitoFile { Nome = descrittore.Nome, Ricevuto = true, Pubblicato = pubblicato });
        return true;
    }

    // Conferma secondo l'impostazione; la rete con password di trasferimento la chiede sempre.
    private static bool confermaricezionefnz(string mittente, Rete rete, List<DescrittoreFile> file)
    {
        ModalitaConfermaRicezione modalita = Impostazioni.Correntifnz().ModalitaConferma;
        // A network that requires a transfer password forces the password prompt even in Semplice
        // or Automatica mode.
        bool richiedepassword = modalita == ModalitaConfermaRicezione.RichiedePassword || rete.RichiedePasswordTrasferimento;
        // Only Automatica, with no password required, accepts without a dialog.
        if (modalita == ModalitaConfermaRicezione.Automatica && !richiedepassword)
        {
            return true;
        }
        string chiavepairing = Reti.ChiavePairingRetefnz(rete);
        List<(string Percorso, long Byte)> elenco = file.Select(f => (f.Nome, f.Dimensione)).ToList();
        // The typed password must equal the network's pairing key exactly, as a case-sensitive
        // string.
        Func<bool> chiedifnz = () => gloconfermaricezionefnz(mittente, elenco, richiedepassword, password => password == chiavepairing);
        Control? proprietario = gloproprietario;
        try
        {
            // From a network thread the dialog runs on the UI thread through a blocking Invoke.
            // Any error refuses the batch.
            return proprietario != null && proprietario.IsHandleCreated && proprietario.InvokeRequired
                ? (bool)proprietario.Invoke(chiedifnz)
                : chiedifnz();
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Trasferimento", "conferma ricezione", "ERRORE", eccezione.Message);
            return false;
        }
    }

    // ------------------------- connessione, avanzamento, eventi -------------------------

    // Connessione alla porta 47900 dell'indirizzo entro il tempo dato, o null.
    internal static Socket? Connettifnz(string ip, int timeoutmillisecondi = glotimeoutconnessionemillisecondi)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return null;
        }
        Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            IAsyncResult tentativo = socket.BeginConnect(ip, gloportatrasferimento, null, null);
            // A timeout and a connect failure both end in Dispose and null. EndConnect runs only
            // on success, and the caller owns the returned socket.
            if (tentativo.AsyncWaitHandle.WaitOne(timeoutmillisecondi) && socket.Connected)
            {
                socket.EndConnect(tentativo);
                return socket;
            }
        }
        catch (Exception)
        {
        }
        socket.Dispose();
        return null;
    }

    private static void avviaricezioneprogressofnz(List<DescrittoreFile> file)
    {
        bool nuovo;
        lock (glolucchetto)
        {
            // Con un solo attivo (questa ricezione) l'avanzamento riparte da zero.
            nuovo = gloattivi <= 1;
            // A fresh start zeroes the job counters. Otherwise this batch is added to the
            // transfers already running.
            if (nuovo)
            {
                globytetotali = 0;
                globytefatti = 0;
                glofiletotali = 0;
                glofileconclusi = 0;
                gloinizio = DateTime.Now;
            }
            // Totals grow by this batch, so concurrent receives add up in one progress display.
            globytetotali += ControlliRicezione.ByteRichiestifnz(file);
            glofiletotali += file.Count;
        }
        if (nuovo)
        {
            sulthreadinterfacciafnz(() => AlProgressoAvviatofnz?.Invoke());
        }
    }

    private static void iniziafilefnz(DescrittoreFile descrittore)
    {
        lock (glolucchetto)
        {
            glonomefilecorrente = descrittore.Nome;
            glodimensionefilecorrente = descrittore.Dimensione;
            globytefilecorrente = 0;
            gloiniziofilecorrente = DateTime.Now;
        }
    }

    private static TimeSpan tempoprevistofnz(DateTime inizio, long fatti, long totali)
    {
        // No estimate before the first byte or once everything is done.
        if (fatti <= 0 || totali <= fatti)
        {
            return TimeSpan.Zero;
        }
        // Elapsed time is scaled by remaining over done: 10 s for 25 of 100 MB gives 10 × 75 / 25
        // = 30 s. The result is capped at one day.
        double secondi = (DateTime.Now - inizio).TotalSeconds * (totali - fatti) / fatti;
        return TimeSpan.FromSeconds(Math.Min(secondi, TimeSpan.FromDays(1).TotalSeconds));
    }

    private static void cambiaattivifnz(int variazione)
    {
        bool conclusi;
        bool senzaerrori;
        lock (glolucchetto)
        {
            gloattivi += variazione;
            // Only a decrement that reaches zero ends the job. An increment from zero does not.
            conclusi = gloattivi == 0 && variazione < 0;
            // Read under the same lock as the count, so the all-done flag matches the reasons at
            // that moment.
            senzaerrori = glomotivibatch.Count == 0;
            if (conclusi)
            {
                glointerrotto = false;
                // Releases pause so a job that ended while paused does not leave the next one
                // paused.
                glononinpausa.Set();
            }
        }
        sulthreadinterfacciafnz(() =>
        {
            AlAttivitaTrasferimentoCambiatafnz?.Invoke();
            if (conclusi)
            {
                AlTuttiTrasferimentiConclusifnz?.Invoke(senzaerrori);
            }
        });
    }

    // Esito di una riga: evento per l'interfaccia e, con le notifiche attive, avviso nell'area di notifica.
    private static void notificafnz(string testo)
    {
        LogDiagnostico.Scrivifnz("Trasferimento", "esito", "OK", testo);
        // This event fires on the calling thread, while the balloon is posted to the UI thread.
        EsitoNotificatofnz?.Invoke(testo);
        NotifyIcon? icona = gloiconatray;
        if (icona != null && Impostazioni.Correntifnz().NotificheAttive)
        {
            sulthreadinterfacciafnz(() => icona.ShowBalloonTip(4000, "BriroTia", testo, ToolTipIcon.Info));
        }
    }

    // Gli eventi che toccano i controlli arrivano sul thread dell'interfaccia.
    private static void sulthreadinterfacciafnz(Action azione)
    {
        Control? proprietario = gloproprietario;
        try
        {
            // Without a usable owner, or when BeginInvoke throws, the action runs inline on the
            // current thread.
            if (proprietario != null && proprietario.IsHandleCreated && !proprietario.IsDisposed)
            {
                // BeginInvoke does not wait, so network threads are not held up by the UI.
                proprietario.BeginInvoke(azione);
                return;
            }
        }
        catch (Exception)
        {
        }
        azione();
    }
}
