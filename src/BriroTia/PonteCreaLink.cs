/*
 * Provides four related pieces: atomic UTF-8 text writing, parsing of a pasted ticket link into a
 * package and a token, opening the ticket page in the default browser, and a modal dialog that
 * sends the selected files one by one. The Start button is enabled only once a ticket is
 * recognised and at least one file is chosen. For each file, the dialog registers a bridge session
 * with Trasferimento, shows its QR code, and uses a one-second timer to wait until that session is
 * no longer in progress before moving to the next index. The dialog's handlers share their state
 * through local variables captured in closures. The final count is the difference between the
 * global delivery counter and a snapshot of it taken at start.
 */
using System.Text;

namespace BriroTia;

//  Scrittura atomica di un file di testo (UTF-8 senza BOM): prima in un file accanto a quello finale, poi
//  spostamento come unita'. Cosi' un'interruzione a meta' non lascia mai il file a meta'.
internal static class PersistenzaFile
{
    /// <summary>
    /// Passing false means WriteAllText emits no byte-order mark, so the file starts directly with
    /// the text.
    /// </summary>
    private static readonly UTF8Encoding gloutf8senzabom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>
    /// The text is written in full to a sibling ".tmp" file first, and only then moved over the
    /// target. Readers therefore see either the old content or the new, never a partial write.
    /// </summary>
    internal static void ScriviTestoAtomicofnz(string percorso, string testo)
    {
        // Directory.CreateDirectory also creates any missing intermediate folders, so a path
        // several levels deep works on first use.
        var cartella = System.IO.Path.GetDirectoryName(percorso);
        if (!System.IO.Directory.Exists(cartella))
        {
            System.IO.Directory.CreateDirectory(cartella);
        }

        // The temporary name is fixed, so a leftover ".tmp" from an interrupted earlier write is
        // simply overwritten by WriteAllText.
        var percorsotemp = percorso + ".tmp";
        System.IO.File.WriteAllText(percorsotemp, testo, gloutf8senzabom);
        // File.Replace needs an existing destination, hence the branch. The first write of a path
        // goes through File.Move instead.
        if (System.IO.File.Exists(percorso))
        {
            // A null backup name means no copy of the previous content is kept.
            System.IO.File.Replace(percorsotemp, percorso, destinationBackupFileName: null);
        }
        else
        {
            System.IO.File.Move(percorsotemp, percorso);
        }
    }
}

//  Il messaggio di scambio del biglietto tra l'applicazione e il pezzo a privilegi del ponte.
internal sealed class MessaggioBigliettoCreaLink
{
    /// <summary>
    /// Both values default to empty, but EstraiBigliettofnz only builds an instance when both are
    /// non-empty.
    /// </summary>
    internal string Pacchetto { get; init; } = "";
    internal string Token { get; init; } = "";
}

//  Il biglietto del ponte CreaLink: apre la pagina dove ottenerlo e legge il link incollato.
internal static class PonteCreaLinkBiglietto
{
    internal const string glourlbigliettodefault = "https://portale.example/share/upload.php";

    /// <summary>
    /// Only absolute http or https addresses are handed to the shell. Anything else, such as text
    /// without a scheme or a file URI, is logged and nothing is opened.
    /// </summary>
    internal static void ApriBrowserCreaLinkfnz(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var indirizzo)
            || (indirizzo.Scheme != Uri.UriSchemeHttp && indirizzo.Scheme != Uri.UriSchemeHttps))
        {
            LogDiagnostico.Scrivifnz("PonteCreaLinkBiglietto", "apertura pagina CreaLink", "ERRORE", "indirizzo non valido");
            return;
        }

        try
        {
            // UseShellExecute lets the operating system open the address with the default browser;
            // without it, Process.Start would try to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception errore)
        {
            // The failure is only logged, not rethrown, so a click on "Apri pagina" cannot bring
            // down the dialog.
            LogDiagnostico.Scrivifnz("PonteCreaLinkBiglietto", "apertura pagina CreaLink", "ERRORE", errore.Message);
        }
    }

    //  --------------------------------------------------------------------------------
    //  Estrazione pura di pacchetto e token da un link con i parametri
    //  "biglietto=...&token=...", o dalla sola parte di query.
    //  Restituisce null se non riconosce entrambi i valori.
    //  --------------------------------------------------------------------------------
    internal static MessaggioBigliettoCreaLink? EstraiBigliettofnz(string testoincollato)
    {
        // Null input is treated like empty input and yields null.
        var testo = (testoincollato ?? "").Trim();
        if (testo.Length == 0)
        {
            return null;
        }

        if (Uri.TryCreate(testo, UriKind.Absolute, out var uri))
        {
            var query = LeggiQueryfnz(uri.Query);
            if (query.TryGetValue("biglietto", out var pacchetto) && query.TryGetValue("token", out var token)
                && pacchetto.Length > 0 && token.Length > 0)
            {
                return new MessaggioBigliettoCreaLink { Pacchetto = pacchetto, Token = token };
            }
        }

        // The fallback parses the raw text. This accepts a bare "biglietto=A&token=B", or any text
        // containing a '?' before the pairs.
        var soloquery = LeggiQueryfnz(testo);
        if (soloquery.TryGetValue("biglietto", out var pac2) && soloquery.TryGetValue("token", out var tok2)
            && pac2.Length > 0 && tok2.Length > 0)
        {
            return new MessaggioBigliettoCreaLink { Pacchetto = pac2, Token = tok2 };
        }

        return null;
    }

    /// <summary>
    /// Keys compare case-insensitively, so "Biglietto" or "TOKEN" match. A pair is split at its
    /// first '=', so a value may itself contain '=', and pairs without '=' are ignored.
    /// </summary>
    private static Dictionary<string, string> LeggiQueryfnz(string testoconquery)
    {
        Dictionary<string, string> risultato = new(StringComparer.OrdinalIgnoreCase);
        var pinterrogativo = testoconquery.IndexOf('?');
        // Everything up to and including the first '?' is dropped; text with no '?' is taken whole
        // as the query.
        var parteq = pinterrogativo >= 0 ? testoconquery[(pinterrogativo + 1)..] : testoconquery;
        // RemoveEmptyEntries skips empty pieces, for example those produced by "&&" or a trailing
        // '&'.
        foreach (var coppia in parteq.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var punto = coppia.IndexOf('=');
            if (punto >= 0)
            {
                // UnescapeDataString decodes %XX sequences but leaves '+' as is. Example:
                // "token=a%3Db" yields "a=b".
                var chiave = Uri.UnescapeDataString(coppia[..punto]);
                var valore = Uri.UnescapeDataString(coppia[(punto + 1)..]);
                // Assigning through the indexer means a repeated key keeps its last value:
                // "token=1&token=2" gives "2".
                risultato[chiave] = valore;
            }
        }

        return risultato;
    }
}

//  Il dialogo del ponte: mostra il QR del file in arrivo, un file dopo l'altro, nell'ordine.
//  Per ogni file registra la sessione verso il pezzo a privilegi (RegistraSessionePontefnz); il polling
//  passa al file successivo solo dopo che la sessione precedente si e' conclusa o scaduta.
internal static class PonteCreaLinkSchermata
{
    /// <summary>
    /// Builds and shows the dialog modally; the call returns only after the window closes.
    /// </summary>
    internal static void MostraSchermatafnz(IWin32Window? proprietario)
    {
        using var finestra = Comuni.CreaFinestraBasefnz("Ponte CreaLink", 480, 676);
        try
        {
            // y is the running vertical position. Each layout helper returns the next free y, so
            // controls stack in order.
            var y = 12;
            y = Comuni.AggiungiIntestazionesezionefnz(finestra, "1. Biglietto CreaLink", y, 16);
            Comuni.AggiungiEtichettafnz(finestra, "Pagina per ottenere il biglietto (login diretto):", y, 16);
            y += 20;
            var campodominio = new TextBox
            {
                Text = PonteCreaLinkBiglietto.glourlbigliettodefault,
                BackColor = Colori.glosfondoinput,
                ForeColor = Colori.glotestoinput,
                Location = new Point(16, y),
                Size = new Size(258, 24)
            };
            finestra.Controls.Add(campodominio);
            var pulsanteapri = Comuni.CreaPulsanteDialogofnz("Apri pagina", Colori.globottoneneutro, 282, y - 2);
            pulsanteapri.Width = 182;
            // The field's text is trimmed before validation; an invalid address is only logged.
            pulsanteapri.Click += (s, e) => PonteCreaLinkBiglietto.ApriBrowserCreaLinkfnz(campodominio.Text.Trim());
            finestra.Controls.Add(pulsanteapri);
            y += 32;

            Comuni.AggiungiEtichettafnz(finestra, "Incolla qui il link del biglietto ottenuto:", y, 16);
            y += 20;
            var campobiglietto = new TextBox
            {
                BackColor = Colori.glosfondoinput,
                ForeColor = Colori.glotestoinput,
                Location = new Point(16, y),
                Size = new Size(448, 24)
            };
            finestra.Controls.Add(campobiglietto);
            y += 30;
            var etichettabiglietto = new Label
            {
                Text = "Nessun biglietto caricato.",
                ForeColor = Colori.glotestofuorirete,
                BackColor = Colori.gloareascura,
                AutoSize = true,
                Location = new Point(16, y)
            };
            finestra.Controls.Add(etichettabiglietto);
            y += 24;

            y = Comuni.AggiungiSeparatorefnz(finestra, y + 4, 16, 348);

            //  --------------------------------------------------------------------------------
            //  Sezione 2: selezione dei file da preparare. L'ordine e' quello di selezione.
            //  --------------------------------------------------------------------------------
            y = Comuni.AggiungiIntestazionesezionefnz(finestra, "2. File da inviare", y, 16);
            var pulsanteseleziona = Comuni.CreaPulsanteDialogofnz("Seleziona file...", Colori.globottoneneutro, 16, y);
            pulsanteseleziona.Width = 160;
            finestra.Controls.Add(pulsanteseleziona);
            y += 36;
            var listafile = new ListBox
            {
                BackColor = Colori.glosfondoinput,
                ForeColor = Colori.glotestoinput,
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(16, y),
                Size = new Size(448, 90)
            };
            finestra.Controls.Add(listafile);
            y += 98;

            y = Comuni.AggiungiSeparatorefnz(finestra, y + 4, 16, 348);

            //  --------------------------------------------------------------------------------
            //  Sezione 3: scansione del QR col telefono, un file alla volta.
            //  --------------------------------------------------------------------------------
            y = Comuni.AggiungiIntestazionesezionefnz(finestra, "3. Scansiona col telefono", y, 16);
            var etichettaavanzamento = new Label
            {
                Text = "Seleziona almeno un file e carica il biglietto per iniziare.",
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                AutoSize = true,
                Location = new Point(16, y)
            };
            finestra.Controls.Add(etichettaavanzamento);
            y += 24;
            var immagineqr = new PictureBox
            {
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.Zoom,
                Location = new Point(16, y),
                Size = new Size(260, 260)
            };
            finestra.Controls.Add(immagineqr);
            var pulsanteinizia = Comuni.CreaPulsanteDialogofnz("Inizia", Colori.globottoneprimario, 296, y);
            pulsanteinizia.Width = 168;
            pulsanteinizia.Enabled = false;
            finestra.Controls.Add(pulsanteinizia);
            var pulsanteannulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 296, y + 36);
            pulsanteannulla.Width = 168;
            pulsanteannulla.Enabled = false;
            finestra.Controls.Add(pulsanteannulla);

            // These locals are the state shared by every handler below: the file list, the parsed
            // ticket, the running flag, the current index and the delivery snapshot.
            var percorsifile = new List<string>();
            MessaggioBigliettoCreaLink? biglietto = null;
            var incorso = false;
            // A Windows Forms timer raises Tick on the UI thread, so the handlers and InviaFilefnz
            // never run concurrently and need no locking.
            var timerpolling = new System.Windows.Forms.Timer { Interval = 1000 };
            int indicecorrente = 0;
            int consegneinizio = 0;

            void AggiornaStatoInizio()
            {
                // Start is enabled only when no sequence is running, a ticket is recognised and
                // the list is not empty.
                pulsanteinizia.Enabled = !incorso && biglietto != null && percorsifile.Count > 0;
            }

            //  Ripristino dello stato dopo la conclusione o l'annullamento della sequenza.
            void FinisceSequenza()
            {
                incorso = false;
                timerpolling.Stop();
                campodominio.Enabled = true;
                campobiglietto.Enabled = true;
                pulsanteseleziona.Enabled = true;
                pulsanteannulla.Enabled = false;
                // The previous QR bitmap is disposed before the reference is cleared, so its
                // graphics resources are released.
                immagineqr.Image?.Dispose();
                immagineqr.Image = null;
                AggiornaStatoInizio();
            }

            //  Registra la sessione del file al passo corrente e ne mostra il QR: l'indirizzo del
            //  PC viene risolto in quel momento, perche' il QR dipende dall'interfaccia di rete.
            void InviaFilefnz(int indice)
            {
                // The index is stored so the timer handler knows which file to advance from.
                indicecorrente = indice;
                if (indice >= percorsifile.Count)
                {
                    // Deliveries are counted as the growth of the global counter since Start.
                    // Example: counter 5 at start and 8 now, with 3 files, gives "Tutti i file
                    // inviati (3 di 3)"; 7 now gives "File inviati: 2 di 3".
                    int consegnati = Trasferimento.gloconsegneponte - consegneinizio;
                    etichettaavanzamento.Text = consegnati == percorsifile.Count ? $"Tutti i file inviati ({consegnati} di {percorsifile.Count})." : $"File inviati: {consegnati} di {percorsifile.Count}.";
                    FinisceSequenza();
                    return;
                }

                var percorso = percorsifile[indice];
                if (!File.Exists(percorso))
                {
                    Messaggio.Errore(finestra, $"Il file '{Path.GetFileName(percorso)}' non e' piu' presente sul disco.", "Ponte CreaLink");
                    // A missing file is reported and skipped by recursing to the next index. The
                    // recursion ends at the end-of-list branch, so its depth is at most the number
                    // of files.
                    InviaFilefnz(indice + 1);
                    return;
                }

                // The ticket is non-null here because Start checks it, and the ticket field is
                // disabled while the sequence runs, so TextChanged cannot reset it.
                var codice = Trasferimento.RegistraSessionePontefnz(percorso, biglietto!.Pacchetto, biglietto.Token);
                // The QR text joins, with colons, a fixed prefix, the local address resolved now
                // (empty if none is found), a fixed number and the session code.
                var testoqr = $"nspt:1:{Discovery.IndirizzoIpLocalefnz() ?? ""}:47900:{codice}";
                var immaginecodice = GeneratoreQr.GeneraQrfnz(testoqr, 260);
                // When no image can be produced, the session just registered is cancelled and the
                // whole sequence stops instead of skipping to the next file.
                if (immaginecodice == null)
                {
                    Trasferimento.AnnullaSessionePontefnz();
                    Messaggio.Errore(finestra, "Il contenuto del QR (indirizzo PC) e' troppo lungo per essere generato.", "Ponte CreaLink");
                    FinisceSequenza();
                    return;
                }

                immagineqr.Image?.Dispose();
                immagineqr.Image = immaginecodice;
                etichettaavanzamento.Text = $"File {indice + 1} di {percorsifile.Count}: {Path.GetFileName(percorso)} - inquadra il QR col telefono.";
                // The timer starts only once the QR is visible. ControllaConcluso stops it before
                // advancing, so one finished session causes exactly one step forward.
                timerpolling.Start();
            }

            //  Chiamato ad ogni tick del timer (un secondo) finche' la sessione del file corrente e'
            //  in corso: quando non lo e' piu' (consegna o scadenza), si passa al file successivo.
            void ControllaConcluso(object? mitt, EventArgs ee)
            {
                // Any end of the session, whether delivery or expiry, advances the sequence; the
                // final count reveals which files actually arrived.
                if (!Trasferimento.SessionePonteInCorsofnz())
                {
                    timerpolling.Stop();
                    InviaFilefnz(indicecorrente + 1);
                }
            }
            timerpolling.Tick += ControllaConcluso;

            campobiglietto.TextChanged += (s, e) =>
            {
                // The ticket is re-parsed on every text change, so a broken paste clears a
                // previously recognised ticket.
                biglietto = PonteCreaLinkBiglietto.EstraiBigliettofnz(campobiglietto.Text);
                if (biglietto != null)
                {
                    etichettabiglietto.Text = $"Biglietto riconosciuto (pacchetto {biglietto.Pacchetto}).";
                    etichettabiglietto.ForeColor = Colori.glostatook;
                }
                else
                {
                    etichettabiglietto.Text = "Biglietto non riconosciuto: incolla il link completo ottenuto dalla pagina CreaLink.";
                    etichettabiglietto.ForeColor = Colori.glostatoerrore;
                }

                AggiornaStatoInizio();
            };

            pulsanteseleziona.Click += (s, e) =>
            {
                using var dialogo = new OpenFileDialog { Multiselect = true, Title = "Seleziona i file da inviare tramite il ponte CreaLink" };
                if (dialogo.ShowDialog(finestra) != DialogResult.OK)
                {
                    return;
                }

                // A confirmed selection replaces the previous list entirely and keeps the order of
                // FileNames. Cancelling the picker leaves the old list untouched.
                percorsifile.Clear();
                percorsifile.AddRange(dialogo.FileNames);
                listafile.Items.Clear();
                foreach (var p in percorsifile)
                {
                    // Files whose size cannot be read are passed to the formatter as -1.
                    listafile.Items.Add($"{Path.GetFileName(p)} ({ComuniDialoghi.formattadimensionefnz(LeggiDimensioneFilefnz(p))})");
                }

                AggiornaStatoInizio();
            };

            pulsanteinizia.Click += (s, e) =>
            {
                if (biglietto == null || percorsifile.Count == 0)
                {
                    return;
                }

                incorso = true;
                campodominio.Enabled = false;
                campobiglietto.Enabled = false;
                pulsanteseleziona.Enabled = false;
                pulsanteinizia.Enabled = false;
                pulsanteannulla.Enabled = true;
                // The snapshot keeps deliveries made before this run out of the final count.
                consegneinizio = Trasferimento.gloconsegneponte;
                InviaFilefnz(0);
            };

            pulsanteannulla.Click += (s, e) =>
            {
                // The current session is cancelled before the reset. FinisceSequenza stops the
                // timer, so no later tick can advance to another file.
                Trasferimento.AnnullaSessionePontefnz();
                etichettaavanzamento.Text = "Sequenza annullata dall'utente.";
                FinisceSequenza();
            };

            finestra.FormClosing += (s, e) =>
            {
                // Closing the window mid-sequence stops polling and cancels the session, so
                // nothing keeps running for a dialog that is gone.
                timerpolling.Stop();
                Trasferimento.AnnullaSessionePontefnz();
			};

            // After the modal loop returns, the last QR image and the timer are disposed; the
            // window itself is disposed in the finally block.
            finestra.ShowDialog(proprietario);
            immagineqr.Image?.Dispose();
            timerpolling.Dispose();
        }
        finally
        {
            finestra.Dispose();
        }
    }

    //  La dimensione del file, se ancora leggibile; -1 in caso di errore.
    private static long LeggiDimensioneFilefnz(string percorso)
    {
        // Any exception, such as a missing file or denied access, makes the size -1 instead of
        // breaking the list.
        try
        {
            return new System.IO.FileInfo(percorso).Length;
        }
        catch (Exception)
        {
            return -1;
        }
    }
}
