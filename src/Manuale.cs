/*
 * Shows an in-app manual as a modal window that lists a fixed set of titled sections as
 * collapsible cards, plus a button that opens an illustrated PDF from the application folder in
 * the system viewer. MostraSchermatafnz builds the window and a local rebuild routine; each
 * rebuild disposes every card and recreates all of them through aggiungicardfnz, which stacks them
 * vertically and returns the next free Y. A card's click stores its index in a shared cell and
 * triggers a rebuild, so at most one card is expanded at a time. The border pen and fonts are
 * static and reused by every rebuild.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BriroTia
{
    // Manuale in app, con lo stesso stile grafico a workflow e card espandibili
    // usato nelle schermate Invia e Ricevi (stessi Colori e helper di Comuni.cs).
    // Oltre alle cards espandibili, un pulsante apre in lettore di sistema il PDF
    // illustrato completo che si trova nella cartella dell'app.
    internal static class Manuale
    {
        /// <summary>
        /// Fixed list of thirteen title/body pairs; array order is display order, and a section's
        /// index here is what the expanded-state cell stores.
        /// </summary>
        private static readonly VoceManuale[] glosezioni = new VoceManuale[]
        {
            new VoceManuale("Reti", "Una rete raggruppa i dispositivi che si scambiano file tra loro. Puoi crearne una nuova dandole un nome, oppure entrare in una rete gia' creata da un altro dispositivo trovato nella scoperta. Una rete puo' richiedere una password per essere raggiunta: se attiva, viene chiesta a chi prova a entrarci."),
            new VoceManuale("Ruolo server", "In ogni rete un solo dispositivo alla volta fa da server: e' il punto di riferimento che gli altri dispositivi contattano per trovarsi e scambiarsi file. Qualsiasi dispositivo puo' attivare il ruolo server sulla rete che sta usando; disattivandolo, gli altri dispositivi cercano un nuovo server disponibile."),
            new VoceManuale("Scoperta dispositivi", "L'app cerca automaticamente altri dispositivi sulla stessa rete locale e mostra quelli trovati in elenco. Se nessun server e' ancora attivo vicino a te, la scoperta resta in ascolto finche' non ne trova uno o finche' non ne attivi uno tu stesso. I dispositivi trovati ma fuori dalla tua rete compaiono comunque in fondo all'elenco: selezionandone uno si abilita il pulsante \"Invita\", per proporgli l'ingresso nella rete."),
            new VoceManuale("Invio e ricezione file", "Per inviare, scegli uno o piu' file (o una cartella intera) e il dispositivo destinatario: il trasferimento parte subito e resta in ascolto anche mentre ricevi da altri. In ricezione puoi dover confermare l'arrivo o inserire una password, a seconda di come e' impostata la rete. Se il file esiste gia', puoi decidere come gestire il duplicato."),
            new VoceManuale("Invii in coda", "Se il destinatario non e' raggiungibile al momento dell'invio, il file non viene perso: resta in coda e l'app riprova automaticamente a intervalli regolari. Il pulsante \"Invii in sospeso\" nella barra principale apre in qualsiasi momento l'elenco di questi invii in attesa, con la possibilita' di forzare subito un nuovo tentativo (\"Ritenta ora\") o di togliere l'invio dalla coda senza inviarlo (\"Rimuovi\")."),
            new VoceManuale("Ponte CreaLink", "Serve a far arrivare un file sul sito CreaLink quando il PC non puo' caricarlo da solo. Clicca \"Ponte CreaLink\" nella barra principale: ottieni il biglietto dal sito (\"Apri pagina\") oppure incolla il link del biglietto gia' ottenuto, scegli uno o piu' file con \"Seleziona file...\" e premi \"Inizia\". Inquadra il QR con il telefono dove e' installata l'app DorlaFenDownload: il telefono riceve il file dal PC sulla rete locale e lo carica subito su CreaLink. Con piu' file il QR passa da solo al successivo. Ogni QR vale una sola volta e scade dopo 10 minuti. Funzione solo Windows; dettagli nel manuale PDF illustrato."),
            new VoceManuale("Invio da Esplora file", "Dal menu del tasto destro su file e cartelle compare la voce \"Invia con DorlaFenShare\" (la crea l'installer): i file scelti vengono aggiunti all'elenco d'invio dell'app, che se e' gia' aperta li riceve senza aprirne una seconda copia."),
            new VoceManuale("Area di notifica e avvio", "L'icona vicino all'orologio ha un menu con \"Apri pannello\", \"Apri porta sul router (UPnP)\", \"Cerca aggiornamenti\" ed \"Esci\". Nelle Impostazioni scegli se avviare l'app con Windows, se partire gia' ridotta a icona (solo al primo avvio dopo l'accesso a Windows), se la chiusura con la X riduca a icona invece di uscire e se \"Riduci a icona\" mandi l'app nell'area di notifica invece che nella barra delle applicazioni."),
            new VoceManuale("Aggiornamenti", "Dal menu dell'icona, \"Cerca aggiornamenti\" controlla se esiste una versione piu' nuova. L'installer puo' arrivare anche da un altro dispositivo della rete, ma viene installato solo se coincide con quello ufficiale pubblicato su dorlafen.it (verifica SHA-256); altrimenti viene scartato e si scarica dal sito."),
            new VoceManuale("Reti bloccate", "Dalla finestra Reti, \"Reti bloccate...\" elenca le reti altrui da cui questo dispositivo non riceve piu' inviti (elenco solo locale, non condiviso). Un invito rifiutato silenzia la rete per 24 ore; puoi anche bloccarne una a tempo indeterminato e sbloccarla quando vuoi."),
            new VoceManuale("Sicurezza", "Ogni dispositivo ha un'identita' propria protetta, usata per riconoscersi in modo sicuro con gli altri. I dispositivi con cui hai gia' scambiato file con successo possono essere segnati come fidati, per non dover reinserire la password di trasferimento ogni volta."),
            new VoceManuale("Cronologia trasferimenti", "Se attivata nelle impostazioni, l'app tiene uno storico dei file inviati e ricevuti (data, dispositivo, esito), consultabile in qualsiasi momento e svuotabile quando vuoi. E' disattivata di default."),
            new VoceManuale("Impostazioni avanzate", "Alcune funzioni aiutano a raggiungere dispositivi fuori dalla rete locale: l'apertura automatica della porta sul router, un indirizzo raggiungibile da internet (DDNS) e un elenco di server noti usati anche come tramite quando il collegamento diretto non riesce. Ci sono anche la ricerca automatica dei dispositivi su internet e la scelta automatica della via migliore durante l'invio (LAN, VPN o internet). Sono opzionali e non necessarie in una rete locale semplice.")
        };

        /// <summary>
        /// Card width in pixels; title, indicator, separator and body geometry are all derived from
        /// it, e.g. the indicator sits at 512 - 30 = 482.
        /// </summary>
        private const int glolarghezzacard = 512;

        /// <summary>
        /// Pen and fonts are static, so every rebuild reuses the same instances instead of creating
        /// new ones on each click.
        /// </summary>
        private static readonly Pen glopennacard = new Pen(Colori.gloseparatore);
        private static readonly Font glofonttitolocard = new Font("Segoe UI", 9.5f, FontStyle.Bold);
        private static readonly Font glofontindicatorecard = new Font("Segoe UI", 10, FontStyle.Bold);
        private static readonly Font glofonttestocard = new Font("Segoe UI", 9);

        /// <summary>
        /// Builds the manual window, shows it modally against the optional owner and disposes it
        /// once the dialog closes, even if building throws.
        /// </summary>
        internal static void MostraSchermatafnz(IWin32Window? proprietario)
        {
            Form finestra = Comuni.CreaFinestraBasefnz("Manuale", 560, 480);
            try
            {
                // Added first on purpose: WinForms docks controls in reverse order of addition, so
                // this Fill panel takes only the space left by the controls added after it.
                Panel areascorrevole = new Panel
                {
                    Dock = DockStyle.Fill,
                    AutoScroll = true,
                    BackColor = Colori.gloareascura
                };
                finestra.Controls.Add(areascorrevole);

                finestra.Controls.Add(Comuni.CreaPiedipaginafnz());

                Panel barrabassa = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Colori.glotitlebar };
                Button pulsantepdf = new Button
                {
                    Text = "Apri manuale PDF illustrato",
                    Dock = DockStyle.Fill,
                    BackColor = Colori.globottoneprimario,
                    ForeColor = Color.White,
                    FlatStyle = FlatStyle.Flat
                };
                pulsantepdf.FlatAppearance.BorderSize = 0;
                // The manual window itself is passed as owner, so a failure warning appears over
                // it.
                pulsantepdf.Click += (s, e) => apripdfmanualefnz(finestra);
                barrabassa.Controls.Add(pulsantepdf);
                finestra.Controls.Add(barrabassa);

                // One-element array acting as a shared mutable cell for the local function and
                // every card's click lambda; -1 means no card is expanded.
                int[] indiceespanso = { -1 };
                // Rebuilds every card from scratch with the current expanded index; called once to
                // populate the window and again after each header click.
                void Ricostruisci()
                {
                    areascorrevole.SuspendLayout();
                    // Removing and disposing each child releases its handles; Controls.Clear alone
                    // would detach the controls without disposing them.
                    while (areascorrevole.Controls.Count > 0)
                    {
                        Control controllo = areascorrevole.Controls[0];
                        areascorrevole.Controls.RemoveAt(0);
                        controllo.Dispose();
                    }
                    // Posizioni relative alla vista scorsa: senza lo scostamento le card si sposterebbero dello scorrimento.
                    int posizioney = 8 + areascorrevole.AutoScrollPosition.Y;
                    for (int indice = 0; indice < glosezioni.Length; indice++)
                    {
                        // The copy is needed because a for variable is shared across iterations:
                        // without it every lambda would read indice after the loop, 13, which
                        // matches no card.
                        int indicecorrente = indice;
                        posizioney = aggiungicardfnz(areascorrevole, glosezioni[indice], indice == indiceespanso[0], posizioney, () =>
                        {
                            // Toggle: clicking the expanded card sets -1 and collapses it, while
                            // clicking another expands that one and collapses the previous, so at
                            // most one is open.
                            indiceespanso[0] = indiceespanso[0] == indicecorrente ? -1 : indicecorrente;
                            Ricostruisci();
                        });
                    }
                    // Layout stays suspended during the rebuild so the panel lays out once after
                    // all cards are added, not after each removal and addition.
                    areascorrevole.ResumeLayout();
                }
                Ricostruisci();

                finestra.ShowDialog(proprietario);
            }
            finally
            {
                finestra?.Dispose();
            }
        }

        private static void apripdfmanualefnz(IWin32Window? proprietario)
        {
            // The PDF is looked up next to the application's binaries, independent of the current
            // working directory.
            string percorsopdf = Path.Combine(AppContext.BaseDirectory, "manuale_DorlaFenShare.pdf");
            try
            {
                // UseShellExecute lets the operating system open the PDF with its associated
                // viewer; with it false, Process.Start would try to run the file as an executable.
                Process.Start(new ProcessStartInfo(percorsopdf) { UseShellExecute = true });
            }
            catch (Exception eccezione)
            {
                // Any failure, such as a missing file or no associated viewer, is reported as a
                // warning carrying the exception message; nothing is rethrown.
                Messaggio.Avviso(proprietario, "Impossibile aprire il manuale PDF: " + eccezione.Message, "Manuale");
            }
        }

        // Stesso stile a card di Invia/Ricevi: card interna con bordo, intestazione
        // cliccabile (titolo + indicatore +/-) e testo mostrato solo se espansa.
        // Restituisce la Y successiva nel contenitore.
        private static int aggiungicardfnz(Panel contenitore, VoceManuale voce, bool espansa, int posizioney, Action alclickfnz)
        {
            // Created at header height 40; the final height is set once the body text, if any, has
            // been measured.
            Panel card = new Panel
            {
                BackColor = Colori.glotitlebar,
                Location = new Point(16, posizioney),
                Size = new Size(glolarghezzacard, 40)
            };
            // Drawing to Width - 1 and Height - 1 keeps the right and bottom border lines inside
            // the panel's client area.
            card.Paint += (s, e) => e.Graphics.DrawRectangle(glopennacard, 0, 0, card.Width - 1, card.Height - 1);

            Panel intestazione = new Panel { Dock = DockStyle.Top, Height = 40, Cursor = Cursors.Hand, BackColor = Colori.glotitlebar };
            // Title spans x 14 to 14 + 468 = 482, ending exactly where the indicator starts; the
            // indicator ends at 502, leaving a 10 px right margin.
            Label titolo = new Label
            {
                Text = voce.Titolo,
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.glotitlebar,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                Location = new Point(14, 0),
                Size = new Size(glolarghezzacard - 44, 40),
                Font = glofonttitolocard,
                Cursor = Cursors.Hand
            };
            Label indicatore = new Label
            {
                Text = espansa ? "-" : "+",
                ForeColor = Colori.gloaccentoinfo,
                BackColor = Colori.glotitlebar,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Location = new Point(glolarghezzacard - 30, 0),
                Size = new Size(20, 40),
                Font = glofontindicatorecard,
                Cursor = Cursors.Hand
            };
            intestazione.Controls.Add(titolo);
            intestazione.Controls.Add(indicatore);
            // All three get the handler because the labels cover most of the header and would
            // otherwise take clicks meant for it.
            intestazione.Click += (s, e) => alclickfnz();
            titolo.Click += (s, e) => alclickfnz();
            indicatore.Click += (s, e) => alclickfnz();
            card.Controls.Add(intestazione);

            int altezzacard = 40;
            if (espansa)
            {
                // Separator runs under the header, inset 14 px on each side: 512 - 28 = 484 px
                // wide and one pixel tall.
                Panel separatore = new Panel { BackColor = Colori.gloseparatore, Location = new Point(14, 40), Size = new Size(glolarghezzacard - 28, 1) };
                card.Controls.Add(separatore);
                // AutoSize with a maximum width of 484 and height 0 (no limit) makes the label
                // wrap at that width and grow downward.
                Label testo = new Label
                {
                    Text = voce.Testo,
                    ForeColor = Colori.glonotasecondaria,
                    BackColor = Colori.glotitlebar,
                    AutoSize = true,
                    MaximumSize = new Size(glolarghezzacard - 28, 0),
                    Location = new Point(14, 50),
                    Font = glofonttestocard
                };
                card.Controls.Add(testo);
                // Height = 50 px top offset + wrapped text height + 14 px bottom padding; e.g.
                // text 80 px tall gives a 144 px card.
                altezzacard = 50 + testo.PreferredSize.Height + 14;
            }
            card.Size = new Size(glolarghezzacard, altezzacard);
            contenitore.Controls.Add(card);
            // Adds an 8 px gap: a collapsed card at Y 8 returns 8 + 40 + 8 = 56 for the next card.
            return posizioney + altezzacard + 8;
        }

        private sealed record VoceManuale(string Titolo, string Testo);
    }
}
