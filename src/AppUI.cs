/*
 * Main application window: it holds a list of devices with check marks, a queue of files waiting
 * to be sent, a progress panel, status rows and a tray icon. Events from the discovery, transfer
 * and delivery classes can arrive on other threads, so each is marshalled onto the UI thread with
 * BeginInvoke before it touches controls. All handlers share a few pieces of state: the active
 * network, the set of selected device ids, the pending file list and the last batch kept for a
 * retry. The constructor builds the UI and subscribes to events. Startup runs once, and explicit
 * exit unsubscribes the static handlers before stopping the services.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace BriroTia;

/// <summary>
/// The window normally hides instead of closing and keeps working from the tray. Only
/// esciapplicazionefnz really ends the application.
/// </summary>
internal sealed class FormPrincipale : Form
{
    /// <summary>
    /// Kept in a field because NetworkChange.NetworkAddressChanged is a static event, and exit must
    /// remove this exact delegate.
    /// </summary>
    System.Net.NetworkInformation.NetworkAddressChangedEventHandler? glogestorecambiorete;
    /// <summary>
    /// Pixels reserved at the left of the first column for the drawn check box. The same value is
    /// used when drawing, when hit-testing a click on the name, and when measuring column width, so
    /// the three stay aligned.
    /// </summary>
    const int gloelencolarghezzaspunta = 22;
    /// <summary>
    /// Text signature of the device list as last drawn. aggiornaelencodispositivifnz skips the
    /// rebuild when the new signature equals it, and aggiornareteattivafnz sets it to null to force
    /// a full refresh.
    /// </summary>
    string? glofirmaelencodispositivi;
    /// <summary>
    /// Id of the device row pressed at mouse-down. It is read and cleared at mouse-up, so a press
    /// that started on an empty area never toggles a row.
    /// </summary>
    string? gloiddispositivopremutomouse;
    Panel? globarrafileattesa;
    Label? gloetichettafileattesa;
    Button? glopulsanteinviaattesa;
    ListView? gloelencofileattesalista;
    Button? glopulsanteeliminaattesa;
    /// <summary>
    /// True only while a batch started from this window is running. The all-concluded handler
    /// ignores completions when it is false, and it resets the flag.
    /// </summary>
    bool gloattendoesitoforeground;
    /// <summary>
    /// Marks the running batch as a retry, so that success shows a message instead of the optional
    /// auto-hide.
    /// </summary>
    bool gloerariprovaultimobatch;
    /// <summary>
    /// Set while the send button's reachability check runs. It keeps a second click from starting a
    /// parallel check and makes the send button look disabled.
    /// </summary>
    bool gloverificainvioincorso;
    /// <summary>
    /// Set while a single device picked in the list is being checked. Like the previous flag, it
    /// makes the send button not ready.
    /// </summary>
    bool gloverificadeviceincorso;
    /// <summary>
    /// Readiness last computed by impostaaspettoinviaattesafnz. The send button stays enabled on
    /// purpose, so its click handler reads this flag to decide whether to act.
    /// </summary>
    bool gloinviaattesapronto;
    /// <summary>
    /// The seven delegates below are stored so that rimuovisottoscrizionieventistaticifnz can
    /// detach exactly the same instances from the static events.
    /// </summary>
    Action? glogestoreprogressoavviato;
    Action<long, long, TimeSpan>? glogestoreprogressoaggiornato;
    Action<string, long, long, TimeSpan, int, int>? glogestoreprogressofileaggiornato;
    Action? glogestoreattivitatrasferimento;
    Action<bool>? glogestoretuttitrasferimenticonclusi;
    Action<List<VoceFileInvio>>? glogestorefilenoninviati;
    Action<string, string, string>? glogestoreproblemaconsegna;
    Panel? glopannelloprogresso;
    ProgressBar? globarraprogresso;
    Label? gloetichettaprogresso;
    Label? gloetichettaprogressofile;
    Button? glopulsanteinterrompi;
    Button? glopulsantepausa;
    CheckBox? glospuntachiudialcompletamento;
    Panel? glorigapulsanti;
    Label? glolabelrete;
    Label? glolabelserver;
    Label? glolabelmodalita;
    Label? glolabelcambiorete;
    Label? glolabelesito;
    /// <summary>
    /// Best road type seen at the last check. aggiornacambioretefnz compares against it to report a
    /// change only once.
    /// </summary>
    TipoStrada? gloultimotipostrada;
    System.Windows.Forms.Timer? glotimerverificamessaggio;
    /// <summary>
    /// Counts timer ticks while in passive mode. The server catalogue is queried every third tick
    /// and the count resets whenever the mode is not passive.
    /// </summary>
    int glocontatoretickpassivo;
    NotifyIcon? gloiconatray;
    ContextMenuStrip? glomenutray;
    ToolStripMenuItem? glovocestatotray;
    System.Windows.Forms.Timer? glotimerstato;
    /// <summary>
    /// Declared non-null with null! because costruisciformfnz, the first call in the constructor,
    /// assigns it before any other member reads it.
    /// </summary>
    ListView gloelencodispositivi = null!;
    Label? glolabelricercaincorso;
    Button? glopulsanteinviafile;
    Button? glopulsanteinviacartella;
    Button? glopulsantereti;
    Button? glopulsanteimpostazioni;
    Button? glopulsantecoda;
    Button? glopulsanteinvita;
    Button? glopulsanteponte;
    /// <summary>
    /// Set only by esciapplicazionefnz before Close, so that formPrincipale_FormClosing lets the
    /// close go through instead of hiding the window.
    /// </summary>
    bool gloesceapplicazione;
    Rete? gloreteattiva;
    /// <summary>
    /// Length of the blocking wait for network announcements on a first start with no configured
    /// network.
    /// </summary>
    const int gloattesaricercaprimoavviomillisecondi = 5000;
    /// <summary>
    /// Set by a reduced start. SetVisibleCore consumes it on the first request to show the window.
    /// </summary>
    bool glonascondiprimamostra;
    /// <summary>
    /// Guard that makes avvioallaprontezzafnz run its work once, since both the Load event and
    /// SetVisibleCore can call it.
    /// </summary>
    bool gloavviosistemifatto;
    string[]? gloargomentiavvio;
    /// <summary>
    /// Millisecond timestamp, derived from Stopwatch, of the last silent search. It starts at 0, so
    /// the first silent search always runs.
    /// </summary>
    long gloultimaricercaistante;
    const int glointervallominimoricercamillisecondi = 3000;
    /// <summary>
    /// True after a transfer switched the active network. tornaaretepreferitafnz reads it to switch
    /// back once transfers end.
    /// </summary>
    bool gloautoswitchfatto;
    /// <summary>
    /// Blink phase of the queue button, flipped on every status timer tick while sends are waiting.
    /// </summary>
    bool glolampeggiocodaacceso;

    /// <summary>
    /// Which devices are ticked as recipients. This set is separate from the ListView's own row
    /// selection, which only drives the Invite button.
    /// </summary>
    readonly HashSet<string> gloselezionatidispositiviids = new HashSet<string>();
    /// <summary>
    /// Files waiting to be sent. Row i of gloelencofileattesalista is always rebuilt from item i
    /// here, and the delete button relies on that index match.
    /// </summary>
    readonly List<VoceFileInvio> gloelencofileattesa = new List<VoceFileInvio>();
    string gloultimoesitotesto = "Nessun trasferimento ancora.";
    readonly string glotestoesitoincorso = "Trasferimento in corso...";
    readonly int gloattesaripristinoesitomessaggiomillisecondi = 4000;
    /// <summary>
    /// Copy of the last batch's files and recipient ids, used by riprovaultimobatchfnz when the
    /// user chooses to retry.
    /// </summary>
    List<VoceFileInvio> gloultimobatchfile = new List<VoceFileInvio>();
    List<string> gloultimobatchdestinatariids = new List<string>();

    /// <summary>
    /// Frees the icon handle created by Bitmap.GetHicon. Icon.FromHandle does not take ownership of
    /// that handle.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "DestroyIcon", SetLastError = true)]
    private static extern bool DestroyIcon(nint hIcon);

    /// <summary>
    /// Called with empty strings to turn off the visual style of a control, here the device list
    /// and the progress bar.
    /// </summary>
    [DllImport("uxtheme.dll", EntryPoint = "SetWindowTheme", CharSet = CharSet.Unicode)]
    private static extern int SetWindowTheme(nint hwnd, string pszSubAppName, string pszSubIdList);

    /// <summary>
    /// Order matters: costruisciformfnz must run first, because the tray, the timer and the event
    /// handlers all refer to controls it creates.
    /// </summary>
    internal FormPrincipale(string[]? argomentiavvio = null, bool avviaridotto = false)
    {
        // Builds every control. The file bar built inside it subscribes to gloelencodispositivi,
        // so that list is created earlier in the same method.
        costruisciformfnz();
        costruiscitrayfnz();
        avviatimerstatofnz();
        // Static events may be raised from network threads. Each handler either checks
        // InvokeRequired or wraps its work in BeginInvoke.
        Discovery.DispositivoTrovato += discovery_DispositivoTrovato;
        Discovery.ElencoDispositiviCambiato += () =>
        {
            // BeginInvoke throws when the window handle does not exist yet, so events that arrive
            // before creation are dropped.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(aggiornaelencodispositivifnz));
            }
        };
        Trasferimento.AlAutoSwitchReteRichiestafnz += autoswitchretefnz;
        // This handler only switches back to the preferred network. The completion dialog logic is
        // a separate handler added in costruiscibarraprogressofnz.
        Trasferimento.AlTuttiTrasferimentiConclusifnz += _ =>
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(tornaaretepreferitafnz));
            }
        };
        Discovery.PromozioneServerRicevuta += discovery_PromozioneServerRicevuta;
        Discovery.ReteEliminataRicevuta += discovery_ReteEliminataRicevuta;
        Trasferimento.EsitoNotificatofnz += gestisceesitofnz;
        DiscoveryInvito.InvitoRicevuto += discovery_InvitoRicevuto;
        // Every activation of the window starts a search, throttled by ricercasilenziosafnz to one
        // every three seconds.
        Activated += (s, e) => ricercasilenziosafnz();
        // Paths passed by a second launch are added to the pending queue, and an exit request
        // closes the app. Both are marshalled to the UI thread.
        AvvioEsterno.AvviaAscoltofnz(
            percorsi => { BeginInvoke(new Action(() => AggiungiFileEsternifnz(percorsi))); },
            () => { BeginInvoke(new Action(esciapplicazionefnz)); });
        // Startup arguments are only stored here. They are queued after first-run setup in
        // avvioallaprontezzafnz, once a network may exist.
        gloargomentiavvio = argomentiavvio;
        // Load starts the setup when the window is shown normally. With a reduced start,
        // SetVisibleCore schedules it instead.
        Load += (s, e) => avvioallaprontezzafnz();
        if (avviaridotto)
        {
            glonascondiprimamostra = true;
        }
    }

    /// <summary>
    /// Con avvio ridotto la prima comparsa della finestra viene soppressa, ma l'avvio dei sistemi procede comunque.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        // Runs only on the first request to become visible after a reduced start. Example:
        // Application.Run asks for true, the flag becomes false, the handle is created, the window
        // stays hidden, and setup is queued. Later Show calls pass through unchanged.
        if (glonascondiprimamostra && value)
        {
            glonascondiprimamostra = false;
            if (!IsHandleCreated)
            {
                // BeginInvoke below needs a window handle. Without this call, the queued setup
                // would throw on a form that was never shown.
                CreateHandle();
            }
            value = false;
            BeginInvoke(new Action(avvioallaprontezzafnz));
        }
        base.SetVisibleCore(value);
    }

    private void avvioallaprontezzafnz()
    {
        // Second and later calls return at once, so Load plus a scheduled call still run setup
        // only once.
        if (gloavviosistemifatto)
        {
            return;
        }
        gloavviosistemifatto = true;
        avviaconfigurazioneprimoavviofnz();
        if (gloargomentiavvio != null && gloargomentiavvio.Length > 0)
        {
            // Each argument is treated as a file or folder path. Paths that do not exist are
            // skipped by AggiungiFileEsternifnz.
            AggiungiFileEsternifnz(gloargomentiavvio);
        }
    }

    /// <summary>
    /// First-start sequence on the UI thread: reactivate owned servers, choose the active network,
    /// ask for one if none exists, confirm the device name, then start the transfer, queue, routing
    /// and update services, and finally refresh the status labels.
    /// </summary>
    private void avviaconfigurazioneprimoavviofnz()
    {
        // Only networks this device owns are reactivated as servers, before the active network is
        // chosen, so the server state is known when the labels are first drawn.
        foreach (Rete reteproprietaria in Reti.ElencoOrdinatofnz().Where(r => r.Proprietaria))
        {
            RuoloServer.RiattivaServerProprietariofnz(reteproprietaria.Nome);
        }
        // null selects the first network of the ordered list, or none when the list is empty.
        aggiornareteattivafnz(null);
        if (gloreteattiva == null)
        {
            // Nessuna rete configurata: breve ricerca delle reti presenti prima di mostrare la schermata delle reti.
            Discovery.AvviaRicercafnz();
            // A plain Thread.Sleep on the calling thread, so the window stays unresponsive for
            // those five seconds while announcements arrive.
            Thread.Sleep(gloattesaricercaprimoavviomillisecondi);
            LogDiagnostico.Scrivifnz("Discovery", "ricerca primo avvio", "OK",
                $"reti scoperte: {RuoloServer.RetiScoperteElencofnz().Count} (attesa {gloattesaricercaprimoavviomillisecondi} ms)");
            // The screen returns the network chosen or created, or null. With null,
            // aggiornareteattivafnz falls back again to the first network in the list.
            aggiornareteattivafnz(ReteSchermata.MostraSchermatafnz(this, null));
        }
        // Asks for a device name only until one has been confirmed.
        if (!Identita.LeggiNomeConfermatofnz())
        {
            richiedinomedispositivofnz();
        }
        // The transfer service receives this form and the tray icon, so it is started after
        // costruiscitrayfnz has created the icon.
        Trasferimento.Avviafnz(this, gloiconatray);
        CodaInviiSospesi.Avviafnz();
        Instradamento.Avviafnz();
        AutoAggiornamento.Avviafnz();
        aggiornaetichettestatofnz();
    }

    private void richiedinomedispositivofnz()
    {
        // The rename dialog returns null when cancelled. The fallback writes back the current
        // name, so the setting always receives a value.
        Identita.ImpostaNomeDispositivofnz(
            ReteDialoghi.CreaDialogoRinominafnz(this, Identita.LeggiNomeDispositivofnz(), "Nome dispositivo", "Nome di questo dispositivo:", "Inserire un nome per questo dispositivo.")
            ?? Identita.LeggiNomeDispositivofnz());
    }

    private void costruisciformfnz() {
        // The title shows the app name and version, each read from Identita.
        Text = Identita.LeggiNomeAppfnz() + "  v" + Identita.LeggiVersioneAppfnz();
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Colori.glotitlebar;
        FormBorderStyle = FormBorderStyle.Sizable;
        MaximizeBox = true;
        AllowDrop = true;
        // Piccolo margine di respiro attorno a tutto il contenuto.
        Padding = new Padding(2);
        // Ampiezza sufficiente a contenere tutti i controlli in una sola riga.
        ClientSize = new Size(970, 420);
        // Size minus ClientSize is the frame and caption thickness, so the minimum keeps a client
        // area at least 920 by 420 pixels whatever the border style.
        MinimumSize = new Size(920, 420) + (Size - ClientSize);

        // Area elenco dispositivi, al centro, con intestazione colonne.
        Panel pannelloelenco = new Panel { Dock = DockStyle.Fill, BackColor = Colori.glosfondoprincipale, Padding = new Padding(1) };
        // OwnerDraw lets disegnacontenutosottovocedispositivofnz paint the check box, the name
        // with its code, and the coloured state text of each cell.
        gloelencodispositivi = new ListView {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = Colori.gloareascura,
            ForeColor = Colori.glotestoinput,
            BorderStyle = BorderStyle.None,
            OwnerDraw = true
        };
        gloelencodispositivi.Columns.Add("Dispositivo", 260);
        gloelencodispositivi.Columns.Add("Rete", 120);
        gloelencodispositivi.Columns.Add("Stato", 260);
        gloelencodispositivi.Columns.Add("Server", 180);
        // The dark header setup receives the device cell painter as its sub-item drawing routine.
        Comuni.ApplicaTemaScuroIntestazionefnz(
            gloelencodispositivi,
            false,
            disegnacontenutosottovocedispositivofnz,
            false);
        // Each resize of the list recalculates column widths, so the Stato column absorbs the
        // extra space.
        gloelencodispositivi.Resize += (s, e) => ridimensionacolonnecontenutofnz();
        // Tema visivo disattivato sull'elenco, poi ricalcolo delle colonne a handle creato.
        gloelencodispositivi.HandleCreated += (s, e) => { try { SetWindowTheme(gloelencodispositivi.Handle, "", ""); } catch (Exception errore) { LogDiagnostico.Scrivifnz("Interfaccia", "tema elenco dispositivi", "ERRORE", errore.Message); } gloelencodispositivi.BeginInvoke(new Action(ridimensionacolonnecontenutofnz)); };
        Shown += (s, e) => ridimensionacolonnecontenutofnz();
        pannelloelenco.Controls.Add(gloelencodispositivi);

        // Placeholder shown over the list while it has no rows. aggiornaelencodispositivifnz
        // toggles its visibility.
        glolabelricercaincorso = new Label {
            Text = "Ricerca dispositivi in corso...",
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Colori.gloareascura,
            ForeColor = Colori.glotestoinput,
            Visible = false
        };
        pannelloelenco.Controls.Add(glolabelricercaincorso);
        // Brought to front so that, when visible, it covers the list area instead of lying beneath
        // it.
        glolabelricercaincorso.BringToFront();

        // Riga unica di pulsanti in basso, allineata in orizzontale e uniforme in altezza.
        Panel pannellopulsanti = new Panel { Dock = DockStyle.Bottom, Height = 40, BackColor = Colori.glotitlebar };
        // Larghezze calcolate dalla lunghezza del testo con margine, cosi' nessuna scritta viene troncata.
        glopulsanteinviafile = creapulsantefnz("Seleziona file...", Colori.globottoneprimario, 10);
        glopulsanteinviafile.Width = 130;
        glopulsanteinviacartella = creapulsantefnz("Seleziona cartella...", Colori.globottoneneutro, 150);
        glopulsanteinviacartella.Width = 150;
        glopulsantereti = creapulsantefnz("Reti", Colori.globottoneneutro, 310);
        glopulsantereti.Width = 90;
        glopulsantecoda = creapulsantefnz("Invii in sospeso", Colori.globottoneneutro, 410);
        glopulsantecoda.Width = 140;
        glopulsanteponte = creapulsantefnz("Ponte CreaLink", Colori.globottoneneutro, 560);
        glopulsanteponte.Width = 140;
        Button pulsanteinvita = creapulsantefnz("Invita", Colori.globottoneprimario, 710);
        pulsanteinvita.Width = 90;
        // Starts disabled. The SelectedIndexChanged handler and aggiornabloccocontrollifnz enable
        // it only for a single selected out-of-network row.
        pulsanteinvita.Enabled = false;
        glopulsanteinvita = pulsanteinvita;
        Button pulsanteesci = creapulsantefnz("Esci", Colori.glostatoerrore, 810);
        pulsanteesci.Width = 90;
        pannellopulsanti.Controls.Add(glopulsanteinviafile);
        pannellopulsanti.Controls.Add(glopulsanteinviacartella);
        pannellopulsanti.Controls.Add(glopulsantereti);
        pannellopulsanti.Controls.Add(glopulsantecoda);
        pannellopulsanti.Controls.Add(glopulsanteponte);
        pannellopulsanti.Controls.Add(pulsanteinvita);
        pannellopulsanti.Controls.Add(pulsanteesci);
        // The network screen receives the current network and returns the one to use. That result
        // is applied straight away, and null means the first in the list.
        glopulsantereti.Click += (s, e) => aggiornareteattivafnz(ReteSchermata.MostraSchermatafnz(this, gloreteattiva));
        glopulsantecoda.Click += (s, e) =>
        {
            DialogoCodaInvii.MostraSchermatafnz(this);
            // Closing the queue dialog can change the number of waiting sends, so the button label
            // and blink are refreshed at once.
            aggiornapulsantecodafnz();
        };
        glopulsanteponte.Click += (s, e) => PonteCreaLinkSchermata.MostraSchermatafnz(this);
        pulsanteesci.Click += (s, e) => confermaeesciapplicazionefnz();
        // Uses the ListView's highlighted rows, not the check-mark set. An invitation needs an
        // active network to invite into.
        gloelencodispositivi.SelectedIndexChanged += (s, e) =>
            pulsanteinvita.Enabled = gloreteattiva != null && gloelencodispositivi.SelectedItems.Count == 1
                && gloelencodispositivi.SelectedItems[0].Tag is DispositivoFuoriRete;
        // Al mouse-down si memorizza il dispositivo premuto; la scelta tra spunta e clic sul codice
        // del nome si decide al mouse-up, dopo aver controllato dove si e' cliccato.
        gloelencodispositivi.MouseDown += (s, e) =>
        {
            // HitTest returns a null Item on empty space, which leaves a null id and makes the
            // following mouse-up ignore the click.
            object? tagpremuto = gloelencodispositivi.HitTest(e.Location).Item?.Tag;
            gloiddispositivopremutomouse = tagpremuto is DispositivoCatalogo dispcatalogo ? dispcatalogo.Id
                : tagpremuto is DispositivoFuoriRete dispesterno ? dispesterno.Id : null;
        };
        gloelencodispositivi.MouseUp += (s, e) =>
        {
            ListViewHitTestInfo hit = gloelencodispositivi.HitTest(e.Location);
            if (hit.Item != null)
            {
                // The visible name and the row id are what the homonymy code is computed from,
                // exactly as the painter does.
                string nomedispositivovisibile = hit.Item.SubItems.Count > 0 ? hit.Item.SubItems[0].Text : "";
                string iddispositivocliccato = hit.Item.Tag is DispositivoCatalogo dispcatalogo ? dispcatalogo.Id
                    : hit.Item.Tag is DispositivoFuoriRete dispesterno ? dispesterno.Id : "";
                // An empty id is used for rows without a device tag, so they still take part in
                // the name comparison.
                string codiceomonimiacliccato = Comuni.CodiceOmonimiafnz(
                    nomedispositivovisibile, iddispositivocliccato, tuttidispositivivisibilifnz());
                // Stessa area usata per disegnare il nome, cosi' riconoscimento del clic e disegno coincidono.
                Rectangle areanome = new Rectangle(
                    gloelencolarghezzaspunta,
                    hit.Item.Bounds.Top,
                    gloelencodispositivi.Columns[0].Width - gloelencolarghezzaspunta,
                    hit.Item.Bounds.Height);
                // When this returns true the click is treated as handled by the code helper, and
                // the pending id is dropped so the tick state does not change.
                if (Comuni.GestisciClicCodicefnz(
                    areanome,
                    nomedispositivovisibile,
                    codiceomonimiacliccato,
                    iddispositivocliccato,
                    gloelencodispositivi.Font,
                    e.Location,
                    this))
                {
                    // Il clic sul codice del nome non cambia la selezione.
                    gloiddispositivopremutomouse = null;
                    return;
                }
            }
            // The id is taken from mouse-down, not from the row under mouse-up. A drag that ends
            // on another row still toggles the row first pressed.
            string? iddispositivopremuto = gloiddispositivopremutomouse;
            gloiddispositivopremutomouse = null;
            if (iddispositivopremuto == null)
            {
                return;
            }
            // Con un trasferimento in corso la selezione dei dispositivi e' bloccata: i destinatari non possono cambiare.
            if (Trasferimento.ConteggioAttivifnz() > 0)
            {
                return;
            }
            // Remove returns true when the id was present, so aggiunto is false and the row is
            // unticked. When it was absent, Remove returns false and the id is added. Pressing the
            // same row twice returns to the start.
            bool aggiunto = gloselezionatidispositiviids.Remove(iddispositivopremuto) == false;
            if (aggiunto)
            {
                gloselezionatidispositiviids.Add(iddispositivopremuto);
            }
            // Verifica attiva al momento della selezione: la raggiungibilita' si aggiorna subito, non solo alla prossima ricerca.
            if (aggiunto && gloreteattiva != null)
            {
                string nomedeviceverifica = nomedispositivoperidfnz(iddispositivopremuto);
                // While this flag is set the send button looks disabled, so a send cannot start
                // before the answer arrives.
                gloverificadeviceincorso = true;
                // A local copy is captured by the callback, because gloiddispositivopremutomouse
                // is cleared and reused by later clicks.
                string idverifica = iddispositivopremuto;
                mostramessaggioverificafnz("Verifico se " + nomedeviceverifica + " e' attivo...");
                Discovery.VerificaDispositivofnz(idverifica, gloreteattiva.Nome, attivo =>
                {
                    // The verification callback can arrive after the window is gone. Without a
                    // handle, BeginInvoke would throw.
                    if (!IsHandleCreated)
                    {
                        return;
                    }
                    BeginInvoke(new Action(() =>
                    {
                        gloverificadeviceincorso = false;
                        if (!attivo)
                        {
                            // Un dispositivo non raggiungibile non puo' restare tra i destinatari scelti.
                            gloselezionatidispositiviids.Remove(idverifica);
                        }
                        mostraesitoverificaeripristinafnz(attivo ? nomedeviceverifica + " e' attivo" : nomedeviceverifica + " non risponde");
                        applicaselezionedispositivifnz();
                        aggiornabloccocontrollifnz();
                    }));
                });
            }
            // These three run immediately, before the verification answers, so the tick appears at
            // once and the controls reflect the pending check.
            applicaselezionedispositivifnz();
            aggiornabloccocontrollifnz();
            aggiornaelencodispositivifnz();
        };
        // Invito esplicito a un dispositivo fuori rete verso la rete attiva.
        pulsanteinvita.Click += (s, e) =>
        {
            // The same conditions that enable the button are checked again at click time, since
            // the selection or network may have changed since then.
            if (gloreteattiva == null || gloelencodispositivi.SelectedItems.Count != 1 || gloelencodispositivi.SelectedItems[0].Tag is not DispositivoFuoriRete destinatarioinvito)
            {
                return;
            }
            // The invitation goes to the device's last announced IP, for the name of the active
            // network.
            Discovery.RinnovaInvitofnz(destinatarioinvito.Ip, gloreteattiva.Nome);
            Messaggio.Info(this, $"Invito inviato a \"{destinatarioinvito.Nome}\" per la rete \"{gloreteattiva.Nome}\".", "BriroTia");
        };
        // When no gear image is available the button shows a text label instead.
        Image immagineingranaggio = Comuni.CreaImmagineIngranaggiofnz(18);
        Button pulsanteimpostazioni = new Button
        {
            Image = immagineingranaggio,
            Text = immagineingranaggio == null ? "Impostazioni" : "",
            ForeColor = Colori.glotestoetichette,
            BackColor = Colori.glotitlebar,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(28, 28),
            Cursor = Cursors.Hand
        };
        pulsanteimpostazioni.FlatAppearance.BorderSize = 0;
        pulsanteimpostazioni.Click += (s, e) => Impostazioni.MostraSchermatafnz(this, gloreteattiva?.Nome);
        glopulsanteimpostazioni = pulsanteimpostazioni;
        // Manuale d'uso: pulsante accanto all'ingranaggio.
        Button pulsantemanuale = new Button
        {
            Text = "?",
            Font = new Font("Segoe UI", 10F, FontStyle.Bold),
            ForeColor = Colori.glotestoetichette,
            BackColor = Colori.glotitlebar,
            FlatStyle = FlatStyle.Flat,
            Size = new Size(28, 28),
            Cursor = Cursors.Hand
        };
        pulsantemanuale.FlatAppearance.BorderSize = 0;
        pulsantemanuale.Click += (s, e) => Manuale.MostraSchermatafnz(this);
        // Ricerca manuale: pulsante testuale accanto a manuale e ingranaggio.
        Button pulsantericerca = new Button
        {
            Text = "ping",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            ForeColor = Colori.glotestoetichette,
            BackColor = Colori.glotitlebar,
            FlatStyle = FlatStyle.Flat,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(8, 0, 8, 0),
            Height = 28,
            Cursor = Cursors.Hand
        };
        pulsantericerca.FlatAppearance.BorderSize = 0;
        pulsantericerca.Click += (s, e) => ricercamanualefnz();
        // Picked files become queue entries with their bare file name. An unreadable size is
        // stored as -1 and shown as "?".
        glopulsanteinviafile.Click += (s, e) =>
        {
            using OpenFileDialog dialogofile = new OpenFileDialog { Multiselect = true, Title = "Seleziona file da inviare" };
            if (dialogofile.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            aggiungicodasenzaduplicatifnz(dialogofile.FileNames.Select(percorso => new VoceFileInvio
            {
                PercorsoOrigine = percorso,
                NomeRelativo = Path.GetFileName(percorso),
                DaCartella = false,
                Dimensione = leggidimensionefilefnz(percorso)
            }));
            aggiornabarrafileattesafnz();
            // Adding files also rechecks the devices already ticked, so stale recipients are
            // dropped before the user presses Invia.
            verificaraggiungibilitaselezionatifnz();
        };
        glopulsanteinviacartella.Click += (s, e) =>
        {
            using FolderBrowserDialog dialogocartella = new FolderBrowserDialog { Description = "Seleziona cartella da inviare" };
            if (dialogocartella.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // La cartella viene preparata come insieme di file con percorso relativo nel disco di destinazione.
            aggiungicodasenzaduplicatifnz(elencafilecartellafnz(dialogocartella.SelectedPath));
            aggiornabarrafileattesafnz();
            verificaraggiungibilitaselezionatifnz();
        };
        // WinForms docks controls in reverse order of addition. The header panel, added last,
        // takes the top edge first, and the list panel, added first with Fill, receives whatever
        // space remains.
        Controls.Add(pannelloelenco);
        Controls.Add(pannellopulsanti);
        Controls.Add(Comuni.CreaPiedipaginafnz());
        Controls.Add(costruiscelencofileattesafnz());
        Controls.Add(costruiscibarraprogressofnz());
        Controls.Add(costruiscibarrafileattesafnz());
        Controls.Add(costruiscepannellostatofnz());
        Controls.Add(Comuni.CreaPannelloIntestazionefnz(new Control[] { pulsantericerca, pulsanteimpostazioni, pulsantemanuale }));
        // Only file drops are accepted. The cursor effect reflects the network's source-file
        // policy.
        DragEnter += (s, e) =>
        {
            if (e.Data != null && e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = effettotrascinamentofnz();
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        };
        DragDrop += (s, e) =>
        {
            // Any other data format, or an empty array, is ignored.
            if (e.Data?.GetData(DataFormats.FileDrop) is string[] percorsi && percorsi.Length > 0)
            {
                AggiungiFileEsternifnz(percorsi);
            }
        };
        // Intercepts closing so that the X button hides the window instead of ending the app.
        FormClosing += formPrincipale_FormClosing;
        Resize += (s, e) =>
        {
            // Con minimizza-in-tray attivo, minimizzando la finestra l'applicazione torna in tray mantenendo le attivita' di rete.
            if (WindowState == FormWindowState.Minimized && Impostazioni.Correntifnz().RiduzioneMinimizzaTray)
            {
                // Hide after minimise removes the taskbar entry. The tray icon remains the way
                // back in.
                Hide();
            }
        };
        // Al cambio di rete fisica (Wi-Fi/Ethernet, nuovo IP) la raggiungibilita' dei dispositivi va ricontrollata.
        glogestorecambiorete = (s, e) =>
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => { aggiornaelencodispositivifnz(); aggiornacambioretefnz(); ricercasilenziosafnz(); }));
            }
        };
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += glogestorecambiorete;
    }

    /// <summary>
    /// Con politica file "taglia" il cursore del trascinamento riflette che il file verra' spostato, non copiato.
    /// </summary>
    private DragDropEffects effettotrascinamentofnz()
    {
        // With no active network an empty name is passed, leaving the policy choice to
        // Impostazioni for that case.
        return Impostazioni.PolicyOrigineEffettivafnz(gloreteattiva?.Nome ?? "") == PolicyOrigineFile.Taglia
            ? DragDropEffects.Move
            : DragDropEffects.Copy;
    }

    /// <summary>
    /// Creates a flat bottom-bar button 120 by 28 at the given x and y=6. Callers then override the
    /// width.
    /// </summary>
    private Button creapulsantefnz(string testo, Color colore, int posizionex)
    {
        Button pulsante = new Button
        {
            Text = testo,
            BackColor = colore,
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Location = new Point(posizionex, 6),
            Size = new Size(120, 28),
            // Colore originale del pulsante, ripristinato quando il controllo torna abilitato.
            Tag = colore
        };
        pulsante.FlatAppearance.BorderSize = 0;
        // I pulsanti disabilitati assumono un colore nettamente diverso dalla scritta, cosi' si riconoscono come spenti.
        pulsante.EnabledChanged += (s, e) => pulsante.BackColor = pulsante.Enabled ? (Color)pulsante.Tag! : Colori.globordoinput;
        return pulsante;
    }

    /// <summary>
    /// In background interroga il server raggiungibile della rete attiva e aggiorna il catalogo con i dispositivi
    /// che espone; senza server raggiungibile ricorre alla directory bootstrap.
    /// </summary>
    private void interrogaservernotofnz()
    {
        // Without a network there is nothing to query, so no background task is started.
        if (gloreteattiva == null)
        {
            return;
        }
        // The network name is copied before Task.Run, so the task works on the network active at
        // call time even if the user switches meanwhile.
        string nomerete = gloreteattiva.Nome;
        // Fire-and-forget: exceptions from the task are not observed here, and the list refresh at
        // its end is posted back to the UI thread.
        _ = Task.Run(async () =>
        {
            ServerNoto? server = await Instradamento.TrovaServerRaggiungibilefnz(nomerete);
            if (server != null)
            {
                List<VoceCatalogoRemoto> vocicatalogo = Instradamento.InterrogaCatalogofnz(server, nomerete);
                if (vocicatalogo.Count > 0)
                {
                    string idlocale = Identita.LeggiIdDispositivofnz();
                    foreach (VoceCatalogoRemoto voce in vocicatalogo)
                    {
                        // The server's catalogue may list this device, so its own entry is
                        // skipped.
                        if (voce.Id == idlocale)
                        {
                            continue;
                        }
                        RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo
                        {
                            Id = voce.Id,
                            Nome = voce.Nome,
                            Ip = voce.Ip,
                            UltimoVisto = DateTime.Now,
                            VersioneProtocollo = Math.Max(1, voce.ProtocolloVersione)
                        }, false, null);
                    }
                }
            }
            else
            {
                await interrogabootstrapfnz(nomerete);
            }
            // The task may finish after the window is destroyed. The check avoids BeginInvoke on a
            // missing handle.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(aggiornaelencodispositivifnz));
            }
        });
    }

    /// <summary>
    /// Nessun server raggiungibile sulla LAN: interroga la directory bootstrap
    /// alla ricerca dei server della rete e li registra nel catalogo.
    /// </summary>
    private async Task interrogabootstrapfnz(string nomerete)
    {
        // Only cards for this network name are used. Cards from this device itself are skipped.
        string idlocale = Identita.LeggiIdDispositivofnz();
        Rete? retelocale = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
        foreach (SchedaServerBootstrap scheda in await Bootstrap.ElencoSchedefnz())
        {
            if (scheda.IdDispositivo == idlocale || scheda.NomeRete != nomerete)
            {
                continue;
            }
            // A card is rejected on id mismatch only when both ids are known, so cards without an
            // id and networks without an id still match by name.
            if (!string.IsNullOrEmpty(scheda.IdRete) && !string.IsNullOrEmpty(retelocale?.Id) && scheda.IdRete != retelocale.Id)
            {
                continue;
            }
            // A DDNS address is preferred to the local one. Only the host part survives the next
            // line.
            string percorso = !string.IsNullOrWhiteSpace(scheda.IndirizzoDdns) ? scheda.IndirizzoDdns : scheda.IndirizzoLocale;
            // Everything after the last colon is dropped as a port. Example: "host:4000" becomes
            // "host", and a value without a colon is kept whole.
            string ip = percorso.Contains(':') ? percorso.Substring(0, percorso.LastIndexOf(':')) : percorso;
            if (string.IsNullOrWhiteSpace(ip))
            {
                continue;
            }
            RuoloServer.AggiornaCatalogofnz(nomerete, new DispositivoCatalogo
            {
                Id = scheda.IdDispositivo,
                Nome = scheda.NomeDispositivo,
                Ip = ip,
                UltimoVisto = DateTime.Now
            }, false, null);
        }
    }

    /// <summary>
    /// Annuncio ricevuto in broadcast: i dispositivi della rete configurata entrano nel catalogo,
    /// gli altri vengono registrati a parte con l'identificazione della loro rete.
    /// </summary>
    private void discovery_DispositivoTrovato(MessaggioAnnuncio messaggio, string ip)
    {
        // Physical network data carried by every announcement is merged before the membership
        // test, whichever network the sender is in.
        Discovery.FondiRetiFisicheScanditefnz(messaggio.RetiFisicheScandite);
        Rete? retelocale = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == messaggio.NomeRete);
        // L'id si confronta solo quando l'annuncio lo dichiara: annunci di versioni precedenti non lo contengono.
        bool appartienealarete = retelocale != null
            && (string.IsNullOrEmpty(messaggio.IdRete) || messaggio.IdRete == retelocale.Id);
        if (appartienealarete)
        {
            // true and the sender's own addresses are passed only for broadcast announcements,
            // unlike the catalogue and bootstrap paths in this file.
            RuoloServer.AggiornaCatalogofnz(messaggio.NomeRete, new DispositivoCatalogo
            {
                Id = messaggio.IdDispositivo,
                Nome = messaggio.NomeDispositivo,
                Ip = ip,
                UltimoVisto = DateTime.Now,
                CandidatoServer = messaggio.CandidatoServer,
                PrioritaCandidatura = messaggio.PrioritaCandidatura,
                VersioneApp = messaggio.VersioneApp,
                VersioneProtocollo = Math.Max(1, messaggio.ProtocolloVersione)
            }, true, messaggio.IndirizziPropri);
            AutoAggiornamento.RegistraPeerfnz(ip, messaggio.VersioneApp, messaggio.PortaAggiornamento);
            // Relay states are merged only when the announcement carries some, so an empty list
            // does not overwrite known relays.
            if (messaggio.StatiRelay.Count > 0)
            {
                Instradamento.FondiRelayAttivifnz(messaggio.NomeRete, messaggio.StatiRelay);
            }
        }
        else
        {
            // Dispositivo di un'altra rete o senza rete: elenco a parte, fuori dalla propria rete.
            RuoloServer.RegistraDispositivoFuoriRetefnz(
                messaggio.IdDispositivo,
                messaggio.NomeDispositivo,
                ip,
                messaggio.IdRete,
                messaggio.NomeRete);
        }
        // A server announcement is recorded as a discovered network even when it belongs to
        // another network. It is made a known server only when it is a member.
        if (messaggio.ServerAttivo)
        {
            if (appartienealarete)
            {
                Instradamento.Notofnz(messaggio.NomeRete, messaggio.IdDispositivo, messaggio.NomeDispositivo, ip, null);
                // Senza Server attivo noto, il server annunciato diventa il riferimento locale.
                if (!RuoloServer.EAttivofnz(messaggio.NomeRete) && Instradamento.ServerAttivofnz(messaggio.NomeRete) == null)
                {
                    ServerNoto? serveraggiunto = Instradamento.ElencoNotifnz(messaggio.NomeRete)
                        .FirstOrDefault(s => s.IdDispositivo == messaggio.IdDispositivo);
                    if (serveraggiunto != null)
                    {
                        Instradamento.ImpostaServerAttivofnz(messaggio.NomeRete, serveraggiunto);
                    }
                }
                // Synchronisation with the server runs on the thread pool so the announcement
                // handler returns quickly.
                _ = Task.Run(() => Instradamento.SincronizzaServerfnz(messaggio.NomeRete, messaggio.IdDispositivo, messaggio.NomeDispositivo, ip));
            }
            RuoloServer.RegistraReteScopertafnz(messaggio.NomeRete, messaggio.IdRete, messaggio.RichiedePasswordIngresso, ip);
        }
        // Announcements can arrive on a network thread or on the UI thread, so the refresh is
        // posted only when needed.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(aggiornaelencodispositivifnz));
        }
        else
        {
            aggiornaelencodispositivifnz();
        }
    }

    /// <summary>
    /// Promozione di un nuovo server nella rete attiva: aggiorna il riferimento locale al Server Attivo.
    /// </summary>
    private void discovery_PromozioneServerRicevuta(AnnuncioPromozioneServer annuncio, string ip)
    {
        // Promotions for a network other than the active one are ignored, so only the active
        // network's server reference is changed.
        if (gloreteattiva == null || gloreteattiva.Nome != annuncio.NomeRete)
        {
            return;
        }
        // As with announcements, the id is compared only when the promotion carries one.
        if (!string.IsNullOrEmpty(annuncio.IdRete) && annuncio.IdRete != gloreteattiva.Id)
        {
            return;
        }
        // Two servers for one network: the local role is kept and the conflict is only logged.
        if (RuoloServer.EAttivofnz(annuncio.NomeRete))
        {
            LogDiagnostico.Scrivifnz("Discovery", "promozione server ricevuta", "WARN",
                $"rete '{annuncio.NomeRete}': conflitto, promozione di '{annuncio.NomeDispositivo}' ricevuta mentre questo dispositivo e' gia' server");
            return;
        }
        // The promoted device is first registered as a known server, then found again in the known
        // list so that the same object is set as active.
        Instradamento.Notofnz(annuncio.NomeRete, annuncio.IdDispositivo, annuncio.NomeDispositivo, ip, null);
        ServerNoto? serverpromosso = Instradamento.ElencoNotifnz(annuncio.NomeRete)
            .FirstOrDefault(s => s.IdDispositivo == annuncio.IdDispositivo);
        if (serverpromosso != null)
        {
            Instradamento.ImpostaServerAttivofnz(annuncio.NomeRete, serverpromosso);
        }
        if (InvokeRequired)
        {
            BeginInvoke(new Action(aggiornaelencodispositivifnz));
        }
        else
        {
            aggiornaelencodispositivifnz();
        }
    }

    /// <summary>
    /// Eliminazione di una rete annunciata da un suo server noto: la rete viene rimossa dalle reti locali.
    /// Un dispositivo che e' esso stesso server di quella rete la ignora.
    /// Se la rete era in uso, si passa alla rete predefinita.
    /// </summary>
    private void discovery_ReteEliminataRicevuta(AnnuncioReteEliminata annuncio, string ip)
    {
        // Re-posts itself to the UI thread, because the network list and the active network are
        // read and changed below.
        if (InvokeRequired)
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => discovery_ReteEliminataRicevuta(annuncio, ip)));
            }
            return;
        }
        // Networks are matched by id, not name, so a local network that merely has the same name
        // is never deleted.
        Rete? retelocale = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Id == annuncio.IdRete);
        if (retelocale == null)
        {
            return;
        }
        if (RuoloServer.EAttivofnz(retelocale.Nome))
        {
            return;
        }
        // Only a sender already known as a server of that network can remove it. Notices from any
        // other device are ignored.
        if (!Instradamento.ElencoNotifnz(retelocale.Nome).Any(s => s.IdDispositivo == annuncio.IdDispositivo))
        {
            return;
        }
        // Read before deletion, since deleting changes the list that aggiornareteattivafnz picks
        // from.
        bool inuso = gloreteattiva != null && gloreteattiva.Id == retelocale.Id;
        Reti.EliminaRetefnz(retelocale);
        LogDiagnostico.Scrivifnz("Discovery", "rete eliminata dal proprietario", "OK", "'" + retelocale.Nome + "' id=" + retelocale.Id);
        if (inuso)
        {
            // When the deleted network was in use, the first remaining network in the ordered list
            // becomes active, or none if the list is empty.
            aggiornareteattivafnz(null);
            return;
        }
        aggiornaelencodispositivifnz();
    }

    /// <summary>
    /// Dimensiona le colonne dell'elenco dispositivi sul contenuto e allarga la finestra quando serve;
    /// lo spazio in piu' va alla colonna Stato.
    /// </summary>
    private void ridimensionacolonnecontenutofnz()
    {
        // Can run from HandleCreated or Shown before all four columns exist, so it does nothing
        // until they do.
        if (gloelencodispositivi == null || gloelencodispositivi.Columns.Count < 4)
        {
            return;
        }
        // La colonna Dispositivo comprende anche lo spazio della spunta.
        int larghezzadispositivo = larghezzacolonnafnz(0, gloelencolarghezzaspunta);
        int larghezzarete = larghezzacolonnafnz(1);
        int larghezzastato = larghezzacolonnafnz(2);
        int larghezzaserver = larghezzacolonnafnz(3);
        // Spazio per la barra di scorrimento verticale.
        int barrascroll = SystemInformation.VerticalScrollBarWidth + 4;
        // The scroll bar allowance is added to the Server column so the last column is not hidden
        // when a vertical scroll bar appears.
        larghezzaserver += barrascroll;
        int larghezzaelencorichiesta = larghezzadispositivo + larghezzarete
            + larghezzastato + larghezzaserver;
        // Ampiezza della cornice, ricavata per differenza tra finestra e area cliente.
        Size cornice = Size - ClientSize;
        // Example: natural widths of 200, 80, 150 and 120 plus a scroll allowance of 21 give a
        // list width of 571. Adding a 16-pixel frame gives a desired width of 587.
        int larghezzadesiderata = larghezzaelencorichiesta + cornice.Width;
        // Il minimo della finestra e' allineato alla larghezza naturale delle colonne.
        if (larghezzadesiderata > MinimumSize.Width)
        {
            MinimumSize = new Size(larghezzadesiderata, MinimumSize.Height);
        }
        if (larghezzadesiderata > Width)
        {
            Width = larghezzadesiderata;
        }
        // BeginUpdate/EndUpdate batch the four width changes into a single repaint. The finally
        // block ensures EndUpdate runs even after an exception.
        gloelencodispositivi.BeginUpdate();
        try
        {
            gloelencodispositivi.Columns[0].Width = larghezzadispositivo;
            gloelencodispositivi.Columns[1].Width = larghezzarete;
            gloelencodispositivi.Columns[3].Width = larghezzaserver;
            // Lo spazio rimanente va interamente alla colonna Stato.
            int rimanenteriga = gloelencodispositivi.ClientSize.Width - larghezzadispositivo
                - larghezzarete - larghezzaserver;
            // Stato gets whatever is left of the client width, but never less than its natural
            // width. Example: client width 700, other columns 400, natural width 150 gives 300.
            gloelencodispositivi.Columns[2].Width = Math.Max(larghezzastato, rimanenteriga);
        }
        finally
        {
            gloelencodispositivi.EndUpdate();
        }
    }

    /// <summary>
    /// Larghezza naturale di una colonna: la maggiore tra intestazione e contenuti, con margine.
    /// </summary>
    private int larghezzacolonnafnz(int indice, int extra = 0)
    {
        // The header text width plus 16 is the starting minimum.
        int larghezza = TextRenderer.MeasureText(gloelencodispositivi.Columns[indice].Text, gloelencodispositivi.Font).Width + 16;
        foreach (ListViewItem voce in gloelencodispositivi.Items)
        {
            // Each cell's text width plus 10, plus extra, replaces the result when larger.
            // Example: header "Rete" at 30 gives 46, and a cell at 60 gives 70, so the result is
            // 70. extra is used only for the check-box space of column 0.
            int larghezzavoce = TextRenderer.MeasureText(voce.SubItems[indice].Text, gloelencodispositivi.Font).Width + 10 + extra;
            if (larghezzavoce > larghezza)
            {
                larghezza = larghezzavoce;
            }
        }
        return larghezza;
    }

    /// <summary>
    /// Le spunte vengono disegnate dall'elenco: basta forzarne il ridisegno.
    /// </summary>
    private void applicaselezionedispositivifnz()
    {
        // Only a repaint is needed, because tick state is not stored in the ListView and is read
        // from gloselezionatidispositiviids when painting.
        gloelencodispositivi?.Invalidate();
    }

    /// <summary>
    /// Coppie nome / id di tutti i dispositivi mostrati nell'elenco.
    /// </summary>
    private IEnumerable<(string nome, string id)> tuttidispositivivisibilifnz()
    {
        // Lazily yields from the current rows, so the result reflects the list at the time it is
        // enumerated.
        if (gloelencodispositivi == null)
        {
            yield break;
        }
        foreach (ListViewItem elementovoce in gloelencodispositivi.Items)
        {
            string identificativo = elementovoce.Tag is DispositivoCatalogo dispositivocatalogo
                ? dispositivocatalogo.Id
                : elementovoce.Tag is DispositivoFuoriRete dispositivoesterno ? dispositivoesterno.Id : "";
            // Rows without a device tag yield an empty id, and rows without sub-items an empty
            // name.
            yield return (elementovoce.SubItems.Count > 0 ? elementovoce.SubItems[0].Text : "", identificativo);
        }
    }

    /// <summary>
    /// Disegno delle celle dell'elenco dispositivi: spunta e nome con codice di omonimia nella prima colonna,
    /// testo attenuato per i dispositivi fuori rete, colore della via nella colonna Stato.
    /// I dispositivi con protocollo precedente alla versione 2 vengono evidenziati con cornice di pericolo.
    /// </summary>
    private void disegnacontenutosottovocedispositivofnz(DrawListViewSubItemEventArgs e)
    {
        // Out-of-network rows are never marked as outdated, even with old protocols.
        bool fuorirete = e.Item.Tag is DispositivoFuoriRete;
        // Catalogue rows whose protocol is below 2 get a translucent warning fill with red top and
        // bottom lines. The left and right edges are drawn only on the first and last column, so
        // the frame wraps the whole row.
        bool indicavecchiodispositivo = !fuorirete && e.Item.Tag is DispositivoCatalogo catalogovecchio
            && catalogovecchio.VersioneProtocollo < 2;
        if (indicavecchiodispositivo)
        {
            using SolidBrush pennello = new SolidBrush(Color.FromArgb(60, Colori.glowarning));
            e.Graphics.FillRectangle(pennello, e.Bounds);
            using Pen pennarosso = new Pen(Colori.glostatoerrore, 2f);
            // The lines are inset by one and two pixels, so the 2-pixel pen stays inside the cell
            // and is not cut by the next row.
            int y1 = e.Bounds.Top + 1;
            int y2 = e.Bounds.Bottom - 2;
            e.Graphics.DrawLine(pennarosso, e.Bounds.Left, y1, e.Bounds.Right, y1);
            e.Graphics.DrawLine(pennarosso, e.Bounds.Left, y2, e.Bounds.Right, y2);
            if (e.ColumnIndex == 0)
            {
                e.Graphics.DrawLine(pennarosso, e.Bounds.Left + 1, y1, e.Bounds.Left + 1, y2);
            }
            if (e.ColumnIndex == gloelencodispositivi.Columns.Count - 1)
            {
                e.Graphics.DrawLine(pennarosso, e.Bounds.Right - 2, y1, e.Bounds.Right - 2, y2);
            }
        }
        // Column 0 paints the tick and the name, then returns, so no other branch runs for it.
        if (e.ColumnIndex == 0)
        {
            // Spunta di selezione al margine sinistro della cella.
            string? iddispositivodispunta = e.Item.Tag is DispositivoCatalogo dispunta ? dispunta.Id
                : e.Item.Tag is DispositivoFuoriRete dispuntaesterno ? dispuntaesterno.Id : null;
            bool selezionato = iddispositivodispunta != null && gloselezionatidispositiviids.Contains(iddispositivodispunta);
            // Assumes a 13-pixel check box, centred vertically. Example: a 17-pixel row gives a
            // top offset of (17-13)/2 = 2.
            Point puntospunta = new Point(e.Bounds.Left + 4, e.Bounds.Top + (e.Bounds.Height - 13) / 2);
            CheckBoxRenderer.DrawCheckBox(
                e.Graphics,
                puntospunta,
                selezionato ? System.Windows.Forms.VisualStyles.CheckBoxState.CheckedNormal : System.Windows.Forms.VisualStyles.CheckBoxState.UncheckedNormal);
            // Il nome occupa la cella a destra della spunta.
            Rectangle areanome = new Rectangle(
                e.Bounds.Left + gloelencolarghezzaspunta,
                e.Bounds.Top,
                e.Bounds.Width - gloelencolarghezzaspunta,
                e.Bounds.Height);
            Color colorenome = fuorirete ? Colori.glotestofuorirete : Colori.glotestoinput;
            // Nome con codice di omonimia cliccabile.
            string nomevisualizzato = e.SubItem?.Text ?? "";
            string iddispositivoriga = e.Item.Tag is DispositivoCatalogo catalogocodice ? catalogocodice.Id
                : e.Item.Tag is DispositivoFuoriRete esternocodice ? esternocodice.Id : "";
            // The homonymy code is recomputed from all visible rows on every paint of column 0, so
            // adding a same-named device changes the codes without rebuilding the rows.
            string codiceriga = Comuni.CodiceOmonimiafnz(nomevisualizzato, iddispositivoriga, tuttidispositivivisibilifnz());
            Comuni.DisegnaNomeConCodicefnz(
                e.Graphics, areanome, nomevisualizzato, codiceriga, gloelencodispositivi.Font, colorenome, Colori.gloaccentoinfo);
            return;
        }
        // Out-of-network rows use the dim colour in all remaining columns, without route
        // colouring.
        if (fuorirete)
        {
            TextRenderer.DrawText(e.Graphics, e.SubItem?.Text, gloelencodispositivi.Font, e.Bounds, Colori.glotestofuorirete, TextFormatFlags.VerticalCenter);
            return;
        }
        Color coloretesto = Colori.glotestoinput;
        if (e.ColumnIndex == 2)
        {
            // Colore in funzione della priorita' della via usata per raggiungere il dispositivo.
            if (e.Item.Tag is DispositivoCatalogo catalogovia && !string.IsNullOrEmpty(catalogovia.Ip))
            {
                // Priority 0 is fast, 1 is medium and any other value is slow. Only the Stato
                // column is coloured, and only for catalogue rows with a known IP.
                int priorita = ViaMigliore.ViaVisualizzatafnz(catalogovia.Id, catalogovia.Ip).Item2;
                coloretesto = priorita == 0 ? Colori.glostradaveloce : priorita == 1 ? Colori.glostradamedia : Colori.glostradalenta;
            }
        }
        TextRenderer.DrawText(e.Graphics, e.SubItem?.Text, gloelencodispositivi.Font, e.Bounds, coloretesto, TextFormatFlags.VerticalCenter);
    }

    /// <summary>
    /// Aggiorna l'elenco dei dispositivi della rete attiva e di quelli fuori rete, con via, priorita' e server.
    /// </summary>
    private void aggiornaelencodispositivifnz()
    {
        // The status labels are refreshed first, so they update even when there is no network and
        // the list is left untouched.
        aggiornaetichettestatofnz();
        if (gloelencodispositivi == null || gloreteattiva == null)
        {
            return;
        }
        // Ordine stabile tra un aggiornamento e l'altro.
        List<DispositivoCatalogo> catalogorete = RuoloServer.CatalogoRetefnz(gloreteattiva.Nome)
            .OrderBy(dispositivo => dispositivo.Id, StringComparer.Ordinal)
            .ThenBy(dispositivo => dispositivo.Nome, StringComparer.Ordinal)
            .ToList();
        List<DispositivoFuoriRete> dispositivifuorirete = RuoloServer.DispositiviFuoriReteElencofnz()
            .OrderBy(dispositivo => dispositivo.Id, StringComparer.Ordinal)
            .ThenBy(dispositivo => dispositivo.Nome, StringComparer.Ordinal)
            .ToList();
        // Coppie nome-id per il codice di omonimia del server.
        List<(string Nome, string Id)> coppienomeid = new List<(string, string)>
        {
            (Identita.LeggiNomeDispositivofnz(), Identita.LeggiIdDispositivofnz())
        };
        coppienomeid.AddRange(catalogorete.Select(d => (d.Nome, d.Id)));
        coppienomeid.AddRange(dispositivifuorirete.Select(d => (d.Nome, d.Id)));
        string nomeservervisibile;
        if (RuoloServer.EAttivofnz(gloreteattiva.Nome))
        {
            nomeservervisibile = Comuni.NomeConCodicefnz(Identita.LeggiNomeDispositivofnz(), Identita.LeggiIdDispositivofnz(), coppienomeid);
        }
        else
        {
            ServerNoto? serveratteso = Instradamento.ServerAttivofnz(gloreteattiva.Nome);
            nomeservervisibile = serveratteso != null ? Comuni.NomeConCodicefnz(serveratteso.NomeDispositivo, serveratteso.IdDispositivo, coppienomeid) : "nessuno";
        }
        // Firma del contenuto: se identica all'elenco gia' mostrato, la ricostruzione viene saltata.
        string chiavecatalogo = nomeservervisibile + "|" + AutoAggiornamento.VersioneRiferimentofnz() + "|" + string.Join(";", catalogorete.Select(dispositivo =>
            $"{dispositivo.Id}\\{dispositivo.Nome}\\{ViaMigliore.ViaVisualizzatafnz(dispositivo.Id, dispositivo.Ip).Item1}\\{ViaMigliore.ViaVisualizzatafnz(dispositivo.Id, dispositivo.Ip).Item2}\\{dispositivo.VersioneApp}\\{dispositivo.VersioneProtocollo}"
        )) + "|" + string.Join(";", dispositivifuorirete.Select(dispositivo =>
            $"{dispositivo.Id}\\{dispositivo.Nome}\\{dispositivo.Ip}\\{dispositivo.NomeVisualizzatoRete}"));
        // Identical signature: nothing changed, so rows, selection and widths stay as they are.
        if (chiavecatalogo == glofirmaelencodispositivi)
        {
            return;
        }
        glofirmaelencodispositivi = chiavecatalogo;
        // Un dispositivo non piu' presente in nessuno dei due elenchi viene tolto dalla selezione.
        HashSet<string> iddispositividisponibili = new HashSet<string>(catalogorete.Select(d => d.Id));
        foreach (DispositivoFuoriRete dispositivofuorirete in dispositivifuorirete)
        {
            iddispositividisponibili.Add(dispositivofuorirete.Id);
        }
        // Ticks for devices that left both lists are dropped, so a vanished device can never be a
        // recipient.
        gloselezionatidispositiviids.IntersectWith(iddispositividisponibili);
        // Aggiornamento in-place delle righe esistenti, senza svuotare l'elenco a ogni refresh.
        List<(object tag, string nome, string rete, string rapporto, string server, string idriga)> datirighe = new List<(object tag, string nome, string rete, string rapporto, string server, string idriga)>();
        foreach (DispositivoCatalogo dispositivo in catalogorete)
        {
            (string, int) via = ViaMigliore.ViaVisualizzatafnz(dispositivo.Id, dispositivo.Ip);
            string etichettavia = via.Item1;
            string prioritaetichetta = ViaMigliore.EtichettaPrioritafnz(via.Item2);
            datirighe.Add((dispositivo, dispositivo.Nome, gloreteattiva.Nome, $"raggiungibile ({etichettavia}) - {prioritaetichetta}", nomeservervisibile, dispositivo.Id));
        }
        // I dispositivi fuori rete vengono dopo quelli della rete attiva.
        foreach (DispositivoFuoriRete dispositivofuorirete in dispositivifuorirete)
        {
            datirighe.Add((dispositivofuorirete, dispositivofuorirete.Nome, dispositivofuorirete.NomeVisualizzatoRete, "fuori rete", "-", dispositivofuorirete.Id));
        }
        gloelencodispositivi.BeginUpdate();
        try
        {
            // Extra trailing rows are removed first, then existing rows are overwritten and
            // missing rows appended. Example: 5 rows and 3 new entries remove rows 4 and 3, then
            // overwrite rows 0 to 2.
            while (gloelencodispositivi.Items.Count > datirighe.Count)
            {
                gloelencodispositivi.Items.RemoveAt(gloelencodispositivi.Items.Count - 1);
            }
            for (int indiceriga = 0; indiceriga < datirighe.Count; indiceriga++)
            {
                var dati = datirighe[indiceriga];
                if (indiceriga >= gloelencodispositivi.Items.Count)
                {
                    ListViewItem nuovavoce = new ListViewItem(dati.nome) { Tag = dati.tag };
                    nuovavoce.SubItems.Add(dati.rete);
                    nuovavoce.SubItems.Add(dati.rapporto);
                    nuovavoce.SubItems.Add(dati.server);
                    gloelencodispositivi.Items.Add(nuovavoce);
                }
                else
                {
                    ListViewItem voceesistente = gloelencodispositivi.Items[indiceriga];
                    // Text is assigned only when it differs, so unchanged cells are not
                    // invalidated.
                    if (voceesistente.Text != dati.nome) { voceesistente.Text = dati.nome; }
                    if (voceesistente.SubItems[1].Text != dati.rete) { voceesistente.SubItems[1].Text = dati.rete; }
                    if (voceesistente.SubItems[2].Text != dati.rapporto) { voceesistente.SubItems[2].Text = dati.rapporto; }
                    if (voceesistente.SubItems[3].Text != dati.server) { voceesistente.SubItems[3].Text = dati.server; }
                    // The tag is always replaced because after sorting, the same index can now
                    // hold a different device, and click handling reads the tag.
                    voceesistente.Tag = dati.tag;
                }
            }
        }
        finally
        {
            gloelencodispositivi.EndUpdate();
        }
        if (glolabelricercaincorso != null)
        {
            // The placeholder covers the list only while it has no rows.
            glolabelricercaincorso.Visible = gloelencodispositivi.Items.Count == 0;
        }
        ridimensionacolonnecontenutofnz();
    }

    /// <summary>
    /// Elenco dei file in attesa di invio, con spunte e pulsante per eliminare quelli non selezionati.
    /// </summary>
    private Panel costruiscelencofileattesafnz()
    {
        // Hidden at start. aggiornabarrafileattesafnz shows it together with the send bar when the
        // queue is not empty.
        Panel pannelloesterno = new Panel { Dock = DockStyle.Top, Height = 144, Visible = false };
        gloelencofileattesalista = new ListView
        {
            Dock = DockStyle.Fill,
            BackColor = Colori.gloareascura,
            ForeColor = Colori.glotestoinput,
            BorderStyle = BorderStyle.None,
            View = View.Details,
            FullRowSelect = true,
            CheckBoxes = true,
            HeaderStyle = ColumnHeaderStyle.Nonclickable
        };
        gloelencofileattesalista.Columns.Add("Nome", 260);
        gloelencofileattesalista.Columns.Add("Dimensione", 90);
        gloelencofileattesalista.Columns.Add("Percorso", 300);
        // The pending list gets the dark header with default drawing and no custom painter.
        Comuni.ApplicaTemaScuroIntestazionefnz(gloelencofileattesalista, true, null, true);
        // Ogni spunta ricalcola subito lo stato del pulsante di eliminazione.
        gloelencofileattesalista.ItemCheck += (s, e) => BeginInvoke(new Action(aggiornapulsanteeliminafnz));
        Panel pannellopulsantielenco = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Colori.glotitlebar };
        glopulsanteeliminaattesa = new Button { Text = "Elimina non selezionati", Dock = DockStyle.Right, Width = 170, BackColor = Colori.glostatoerrore, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Enabled = false };
        glopulsanteeliminaattesa.FlatAppearance.BorderSize = 0;
        glopulsanteeliminaattesa.Click += (s, e) =>
        {
            if (gloelencofileattesalista == null)
            {
                return;
            }
            // Si eliminano dalla fine verso l'inizio per non sfasare gli indici non ancora elaborati.
            for (int indice = gloelencofileattesalista.Items.Count - 1; indice >= 0; indice--)
            {
                if (!gloelencofileattesalista.Items[indice].Checked && indice < gloelencofileattesa.Count)
                {
                    gloelencofileattesa.RemoveAt(indice);
                }
            }
            // Rebuilding re-ticks every remaining row and may shrink the window if the queue
            // became empty.
            aggiornabarrafileattesafnz();
        };
        pannellopulsantielenco.Controls.Add(glopulsanteeliminaattesa);
        pannelloesterno.Controls.Add(gloelencofileattesalista);
        pannelloesterno.Controls.Add(pannellopulsantielenco);
        return pannelloesterno;
    }

    private void aggiornapulsanteeliminafnz()
    {
        if (glopulsanteeliminaattesa == null || gloelencofileattesalista == null)
        {
            return;
        }
        // Abilitato solo se almeno un file non e' spuntato.
        glopulsanteeliminaattesa.Enabled = gloelencofileattesalista.CheckedItems.Count < gloelencofileattesalista.Items.Count;
    }

    /// <summary>
    /// Barra sotto l'elenco: indica quanti file sono pronti per l'invio e permette di avviarlo.
    /// </summary>
    private Panel costruiscibarrafileattesafnz()
    {
        globarrafileattesa = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Colori.glotitlebar, Visible = false };
        gloetichettafileattesa = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(10, 0, 0, 0), ForeColor = Colori.glowarning, Text = "" };
        // Enabled stays true whatever the state. Readiness is shown only by colour and border, and
        // enforced by the click handler.
        glopulsanteinviaattesa = new Button { Text = "Invia", Dock = DockStyle.Left, Width = 100, BackColor = Colori.globottonespento, ForeColor = Colori.glotestofuorirete, FlatStyle = FlatStyle.Flat, Enabled = true };
        // Bordo iniziale per rendere riconoscibile il pulsante anche quando l'invio non e' avviabile.
        glopulsanteinviaattesa.FlatAppearance.BorderColor = Colori.glotestofuorirete;
        glopulsanteinviaattesa.FlatAppearance.BorderSize = 1;
        glopulsanteinviaattesa.Click += (s, e) =>
        {
            // Not ready means a transfer is active, a check is running, or no catalogue device is
            // ticked.
            if (!gloinviaattesapronto)
            {
                return;
            }
            // Una verifica di raggiungibilita' e' gia' in corso.
            if (gloverificainvioincorso)
            {
                return;
            }
            // The flag is set before the check starts and cleared in its completion callback,
            // which runs on the UI thread from concludiverificaraggiungibilitafnz or immediately
            // when there is nothing to check.
            gloverificainvioincorso = true;
            aggiornabloccocontrollifnz();
            verificaraggiungibilitaselezionatifnz(() =>
            {
                gloverificainvioincorso = false;
                // The count is taken again after verification, since unreachable devices may have
                // been unticked. The queue is cleared only when a batch actually started.
                if (contadestinatariselezionatifnz() > 0 && avviainviofnz(gloelencofileattesa))
                {
                    gloelencofileattesa.Clear();
                    aggiornabarrafileattesafnz();
                }
                aggiornabloccocontrollifnz();
            });
        };
        // Al cambio di selezione nell'elenco dispositivi l'aspetto del pulsante segue lo stato.
        gloelencodispositivi.SelectedIndexChanged += (s, e) => impostaaspettoinviaattesafnz();
        globarrafileattesa.Controls.Add(gloetichettafileattesa);
        globarrafileattesa.Controls.Add(glopulsanteinviaattesa);
        return globarrafileattesa;
    }

    /// <summary>
    /// Riceve file o cartelle sia per trascinamento sia per apertura tramite Apri con o argomenti di avvio.
    /// </summary>
    private void AggiungiFileEsternifnz(string[] percorsi)
    {
        // The window is brought forward first, so files sent from outside or dropped while hidden
        // become visible.
        riportainprimopianofnz();
        List<VoceFileInvio> voci = new List<VoceFileInvio>();
        foreach (string percorso in percorsi)
        {
            // Folders are expanded recursively, plain files become single entries, and paths that
            // do not exist are silently skipped.
            if (Directory.Exists(percorso))
            {
                voci.AddRange(elencafilecartellafnz(percorso));
            }
            else if (File.Exists(percorso))
            {
                voci.Add(new VoceFileInvio { PercorsoOrigine = percorso, NomeRelativo = Path.GetFileName(percorso), DaCartella = false, Dimensione = leggidimensionefilefnz(percorso) });
            }
        }
        aggiungicodasenzaduplicatifnz(voci);
        aggiornabarrafileattesafnz();
        verificaraggiungibilitaselezionatifnz();
    }

    /// <summary>
    /// Lo stesso file non viene inserito piu' volte nella fila dell'invio in attesa; restituisce quanti sono realmente inseriti.
    /// </summary>
    private int aggiungicodasenzaduplicatifnz(IEnumerable<VoceFileInvio> voci)
    {
        int inseriti = 0;
        foreach (VoceFileInvio voce in voci)
        {
            // Comparison is case-insensitive on the source path, so "A.txt" and "a.txt" in the
            // same folder count as one. Files repeated in the incoming sequence are also added
            // once, since the list grows while looping.
            bool giapresente = gloelencofileattesa.Any(v => string.Equals(v.PercorsoOrigine, voce.PercorsoOrigine, StringComparison.OrdinalIgnoreCase));
            if (!giapresente)
            {
                gloelencofileattesa.Add(voce);
                inseriti++;
            }
        }
        return inseriti;
    }
    /// <summary>
    /// Mostra o nasconde la barra di invio in attesa e ne riflette il contenuto corrente.
    /// </summary>
    private void aggiornabarrafileattesafnz()
    {
        if (globarrafileattesa == null || gloetichettafileattesa == null)
        {
            return;
        }
        bool precedentevisibile = globarrafileattesa.Visible;
        // The bar and list are visible exactly when the queue holds at least one file.
        bool attivo = gloelencofileattesa.Count > 0;
        globarrafileattesa.Visible = attivo;
        gloetichettafileattesa.Text = gloelencofileattesa.Count == 1
            ? "1 file pronto per l'invio - scegliere il dispositivo destinatario dall'elenco"
            : $"{gloelencofileattesa.Count} file pronti per l'invio - scegliere il dispositivo destinatario dall'elenco";
        if (gloelencofileattesalista == null)
        {
            return;
        }
        if (gloelencofileattesalista.Parent != null)
        {
            gloelencofileattesalista.Parent.Visible = attivo;
        }
        // The whole list is rebuilt from the queue, with every row ticked again. This keeps row
        // indices aligned with gloelencofileattesa.
        gloelencofileattesalista.Items.Clear();
        foreach (VoceFileInvio voce in gloelencofileattesa)
        {
            string tipo = voce.DaCartella ? "[cartella]" : "[file]";
            // A size of -1, meaning it could not be read, is shown as "?".
            string dimensione = voce.Dimensione >= 0 ? ComuniDialoghi.formattadimensionefnz(voce.Dimensione) : "?";
            string percorso = Path.GetDirectoryName(voce.PercorsoOrigine) ?? "";
            ListViewItem riga = new ListViewItem(new[] { tipo + " " + voce.NomeRelativo, dimensione, percorso }) { Checked = true };
            gloelencofileattesalista.Items.Add(riga);
        }
        aggiornapulsanteeliminafnz();
        // The window height changes only on a change of visibility, so adding more files to a
        // queue already shown does not grow the window again.
        if (attivo != precedentevisibile)
        {
            adattaaltezzafinestrafnz(attivo);
        }
    }
    /// <summary>
    /// Alla comparsa dei file in attesa la finestra si alza quanto la barra e l'elenco dei file, restando nell'area visibile;
    /// alla scomparsa torna indietro fino all'altezza minima.
    /// </summary>
    private void adattaaltezzafinestrafnz(bool comparsa)
    {
        if (globarrafileattesa == null || gloelencofileattesalista?.Parent == null)
        {
            return;
        }
        // A maximised or minimised window keeps its size. Only the Normal state is resized.
        if (WindowState != FormWindowState.Normal)
        {
            return;
        }

        // Altezza aggiunta: barra di invio piu' pannello dell'elenco file.
        int altezzaaggiunta = globarrafileattesa.Height + gloelencofileattesalista.Parent.Height;
        Rectangle aree = Screen.FromControl(this).WorkingArea;
        if (comparsa)
        {
            // Example: height 460 in a 1040-pixel working area becomes 638. If the top is at 500,
            // the bottom would reach 1138, so the window moves up to 1040-638 = 402.
            int altezzamassima = Math.Min(Height + altezzaaggiunta, aree.Height);
            Height = altezzamassima;
            // Se la finestra sconfina in basso viene spostata all'interno dell'area visibile.
            if (Top + Height > aree.Bottom)
            {
                Top = Math.Max(aree.Top, aree.Bottom - Height);
            }
        }
        else
        {
            // On disappearance the same amount is removed, but never below the minimum height. An
            // earlier cap on growth can therefore leave the window shorter than before.
            Height = Math.Max(Height - altezzaaggiunta, MinimumSize.Height);
        }
    }

    /// <summary>
    /// Verifica la raggiungibilita' dei dispositivi selezionati e, a risposte concluse, richiama l'azione finale.
    /// </summary>
    private void verificaraggiungibilitaselezionatifnz(System.Action? altermine = null)
    {
        // With nothing to check, the completion action runs synchronously, so callers always get
        // their callback.
        if (gloelencodispositivi == null || gloreteattiva == null)
        {
            altermine?.Invoke();
            return;
        }
        string nomerete = gloreteattiva.Nome;
        // Solo i dispositivi del catalogo della rete attiva prendono parte al conto.
        List<string> iddispositividariverificare = gloelencodispositivi.Items.Cast<ListViewItem>().Select(voce => voce.Tag as DispositivoCatalogo).OfType<DispositivoCatalogo>().Where(d => gloselezionatidispositiviids.Contains(d.Id)).Select(d => d.Id).ToList();
        if (iddispositividariverificare.Count == 0)
        {
            altermine?.Invoke();
            return;
        }
        // Each answer decrements the counter with Interlocked, since answers may arrive on
        // different threads. Only the answer that brings it to 0 finishes. Example: 3 devices give
        // 2, 1, then 0, which concludes.
        int restanti = iddispositividariverificare.Count;
        foreach (string iddisp in iddispositividariverificare)
        {
            Discovery.VerificaDispositivofnz(iddisp, nomerete, _ =>
            {
                if (Interlocked.Decrement(ref restanti) == 0)
                {
                    concludiverificaraggiungibilitafnz(nomerete, altermine);
                }
            });
        }
    }

    /// <summary>
    /// Chiude la verifica svolta in parallelo dopo l'arrivo di tutte le risposte,
    /// allineando la selezione al catalogo attuale e aggiornando l'interfaccia.
    /// </summary>
    private void concludiverificaraggiungibilitafnz(string nomerete, System.Action? altermine)
    {
        // If the window has no handle the completion action is not run, and flags set by the
        // caller stay as they are.
        if (!IsHandleCreated)
        {
            return;
        }
        try
        {
            BeginInvoke(new Action(() =>
            {
                // Ticks are reduced to the ids in the network catalogue after the checks, which
                // also unticks every out-of-network device.
                gloselezionatidispositiviids.IntersectWith(RuoloServer.CatalogoRetefnz(nomerete).Select(d => d.Id).ToHashSet());
                applicaselezionedispositivifnz();
                aggiornaelencodispositivifnz();
                aggiornabloccocontrollifnz();
                // The action runs last, after the list and controls reflect the new selection.
                altermine?.Invoke();
            }));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Imposta il valore della barra passando per il valore successivo, cosi' il disegno non resta indietro.
    /// </summary>
    private static void impostavalorebarrafnz(ProgressBar barra, int valore)
    {
        // Setting Maximum+1 would throw ArgumentOutOfRangeException, so the top value is set
        // directly.
        if (valore >= barra.Maximum)
        {
            barra.Value = barra.Maximum;
            return;
        }
        // Example: 500 is set as 501 and then 500. A decrease is drawn at once, which makes the
        // bar show 500 immediately.
        barra.Value = valore + 1;
        barra.Value = valore;
    }

    /// <summary>
    /// Mostra e aggiorna l'avanzamento del file corrente e dell'intero lavoro, con tempo residuo di ciascuno.
    /// </summary>
    private Panel costruiscibarraprogressofnz()
    {
        glopannelloprogresso = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Colori.glotitlebar, Visible = false, Padding = new Padding(10, 6, 10, 6) };
        gloetichettaprogressofile = new Label { Dock = DockStyle.Top, Height = 20, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Colori.glotestoinput, Text = "" };
        // A range of 0 to 1000 gives tenths of a percent. The update handler, however, only uses
        // whole-percent steps of 10.
        globarraprogresso = new ProgressBar { Dock = DockStyle.Fill, Minimum = 0, Maximum = 1000, Style = ProgressBarStyle.Continuous };
        // Stile visivo di Windows disattivato, che interporrebbe un effetto animato tra un valore e il successivo.
        globarraprogresso.HandleCreated += (s, e) => { try { SetWindowTheme(globarraprogresso.Handle, "", ""); } catch (Exception errore) { LogDiagnostico.Scrivifnz("Interfaccia", "tema barra avanzamento", "ERRORE", errore.Message); } };
        gloetichettaprogresso = new Label { Dock = DockStyle.Right, AutoSize = false, TextAlign = ContentAlignment.MiddleRight, ForeColor = Colori.glowarning, Text = "" };
        // Larghezza adattata al testo piu' lungo previsto, cosi' la scritta non viene troncata.
        gloetichettaprogresso.Width = TextRenderer.MeasureText("100% - 9999,9 MB / 9999,9 MB - tempo residuo 99:59 (totale)", gloetichettaprogresso.Font).Width + 6;
        glopulsantepausa = new Button { Text = "Pausa", Dock = DockStyle.Right, Width = 80, BackColor = Colori.globottoneneutro, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        glopulsantepausa.FlatAppearance.BorderSize = 0;
        glopulsantepausa.Click += (s, e) =>
        {
            // The call returns the new pause state, and the button label follows it.
            bool inpausa = Trasferimento.TogglePausafnz();
            glopulsantepausa.Text = inpausa ? "Riprendi" : "Pausa";
        };
        glopulsanteinterrompi = new Button { Text = "Interrompi", Dock = DockStyle.Right, Width = 90, BackColor = Colori.glostatoerrore, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        glopulsanteinterrompi.FlatAppearance.BorderSize = 0;
        glopulsanteinterrompi.Click += (s, e) => Trasferimento.Interrompifnz();
        glorigapulsanti = new Panel { Dock = DockStyle.Top, Height = 32 };
        glorigapulsanti.Controls.Add(glopulsantepausa);
        glorigapulsanti.Controls.Add(glopulsanteinterrompi);
        // The initial value comes from the settings, and every change is saved at once.
        glospuntachiudialcompletamento = new CheckBox { Text = "Chiudi al completamento", Dock = DockStyle.Left, AutoSize = true, ForeColor = Colori.glotestoinput, Checked = Impostazioni.Correntifnz().ChiudiAlCompletamento };
        glospuntachiudialcompletamento.CheckedChanged += (s, e) =>
        {
            Impostazioni.Correntifnz().ChiudiAlCompletamento = glospuntachiudialcompletamento.Checked;
            Impostazioni.Salvafnz();
        };
        // Gestori memorizzati, cosi' alla chiusura possono essere rimossi dagli eventi statici.
        glogestoreprogressoavviato = () =>
        {
            if (glopannelloprogresso != null && globarraprogresso != null && gloetichettaprogresso != null)
            {
                // At batch start the bar returns to 0 and the labels are reset, while the panel
                // itself is shown by aggiornabloccocontrollifnz.
                impostavalorebarrafnz(globarraprogresso, 0);
                gloetichettaprogresso.Text = "0% - tempo residuo --:--";
                if (gloetichettaprogressofile != null)
                {
                    gloetichettaprogressofile.Text = "";
                }
            }
        };
        Trasferimento.AlProgressoAvviatofnz += glogestoreprogressoavviato;
        glogestoreprogressoaggiornato = (inviati, totali, eta) =>
        {
            // A total of 0 or less would divide by zero, so such updates are ignored.
            if (globarraprogresso == null || gloetichettaprogresso == null || totali <= 0)
            {
                return;
            }
            // Percentuale intera, valore da 0 a 1000 per la barra di avanzamento.
            int percentuale = (int)Math.Min(100, inviati * 100 / totali);
            impostavalorebarrafnz(globarraprogresso, Math.Min(1000, percentuale * 10));
            // Minutes come from TotalMinutes and seconds from the Seconds part. Example: 125
            // seconds gives "02:05", and a zero or negative time gives "--:--".
            string restante = eta.TotalSeconds > 0 ? $"{(int)eta.TotalMinutes:00}:{eta.Seconds:00}" : "--:--";
            string quote = ComuniDialoghi.formattadimensionefnz(inviati) + " / " + ComuniDialoghi.formattadimensionefnz(totali);
            gloetichettaprogresso.Text = $"{percentuale}% - {quote} - tempo residuo {restante} (totale)";
        };
        Trasferimento.AlProgressoAggiornatofnz += glogestoreprogressoaggiornato;
        glogestoreprogressofileaggiornato = (nomefile, inviatifile, totalifile, etafile, fileconclusi, filetotali) =>
        {
            if (gloetichettaprogressofile == null || totalifile <= 0)
            {
                return;
            }
            int percentualefile = (int)Math.Min(100, inviatifile * 100 / totalifile);
            string restantefile = etafile.TotalSeconds > 0 ? $"{(int)etafile.TotalMinutes:00}:{etafile.Seconds:00}" : "--:--";
            string quotefile = ComuniDialoghi.formattadimensionefnz(inviatifile) + " / " + ComuniDialoghi.formattadimensionefnz(totalifile);
            // fileconclusi counts files already finished, so the file in progress is shown as
            // number fileconclusi+1. Example: 2 done of 5 shows "File 3 di 5".
            gloetichettaprogressofile.Text = $"File {fileconclusi + 1} di {filetotali}: {nomefile} - {percentualefile}% - {quotefile} - tempo residuo {restantefile}";
        };
        Trasferimento.AlProgressoFileAggiornatofnz += glogestoreprogressofileaggiornato;
        // Transfer start and end both rerun the control lock, which also toggles the progress
        // panel.
        glogestoreattivitatrasferimento = aggiornabloccocontrollifnz;
        Trasferimento.AlAttivitaTrasferimentoCambiatafnz += glogestoreattivitatrasferimento;
        glogestoretuttitrasferimenticonclusi = senzaerrori =>
        {
            // Both flags are read and then cleared before any check, so each batch outcome is
            // handled at most once.
            bool attendoesito = gloattendoesitoforeground;
            bool riprovabatch = gloerariprovaultimobatch;
            gloattendoesitoforeground = false;
            gloerariprovaultimobatch = false;
            // Batches that were not started from this window, such as queued retries, produce no
            // dialog here.
            if (!attendoesito)
            {
                return;
            }
            if (senzaerrori)
            {
                // Consegna avvenuta: selezione dei destinatari svuotata.
                gloselezionatidispositiviids.Clear();
                applicaselezionedispositivifnz();
                aggiornabloccocontrollifnz();
                if (riprovabatch)
                {
                    riportainprimopianofnz();
                    Messaggio.Info(this, "Trasferimento riuscito.", "BriroTia");
                }
                else if (glospuntachiudialcompletamento != null && glospuntachiudialcompletamento.Checked)
                {
                    // Hide, not exit: the app stays in the tray, and only a non-retry success can
                    // hide the window.
                    Hide();
                }
                return;
            }
            List<string> motivifalliti = Trasferimento.MotiviErroreUltimoBatchfnz();
            if (motivifalliti.Count == 0)
            {
                // An empty reason list still gets one line, so the dialog never opens with an
                // empty text box.
                motivifalliti = new List<string> { "Trasferimento non riuscito (motivo non disponibile)." };
            }
            riportainprimopianofnz();
            // The dialog is modal. A retry starts only after the user presses Riprova.
            if (mostrafinestrafallimentofnz(motivifalliti))
            {
                riprovaultimobatchfnz();
            }
        };
        Trasferimento.AlTuttiTrasferimentiConclusifnz += glogestoretuttitrasferimenticonclusi;
        glogestorefilenoninviati = filenoninviati =>
        {
            // I file non inviati restano disponibili per nuovi tentativi.
            foreach (VoceFileInvio voce in filenoninviati)
            {
                // Same case-insensitive path test as aggiungicodasenzaduplicatifnz, so a failed
                // file already queued again is not doubled.
                bool giapresente = gloelencofileattesa.Any(v => string.Equals(v.PercorsoOrigine, voce.PercorsoOrigine, StringComparison.OrdinalIgnoreCase));
                if (!giapresente)
                {
                    gloelencofileattesa.Add(voce);
                }
            }
            aggiornabarrafileattesafnz();
        };
        Trasferimento.AlFileNonInviatifnz += glogestorefilenoninviati;
        // Avviso all'utente quando una consegna in attesa non va a buon fine.
        glogestoreproblemaconsegna = (nomefile, nomedest, motivo) =>
        {
            if (!IsHandleCreated)
            {
                return;
            }
            // Each delivery problem opens its own warning box, after bringing the window forward.
            BeginInvoke(new Action(() =>
            {
                riportainprimopianofnz();
                Messaggio.Avviso(this, $"Consegna non riuscita: \"{nomefile}\" verso {nomedest} - {motivo}.", "BriroTia");
            }));
        };
        ConsegneInAttesa.AlProblemaConsegnafnz += glogestoreproblemaconsegna;
        // The same reverse docking rule applies: the file label, added last, takes the top first,
        // then the button row. The check box docks left, the percentage label docks right, and the
        // bar, added first, fills the remaining middle.
        glopannelloprogresso.Controls.Add(globarraprogresso);
        glopannelloprogresso.Controls.Add(gloetichettaprogresso);
        glopannelloprogresso.Controls.Add(glospuntachiudialcompletamento);
        glopannelloprogresso.Controls.Add(glorigapulsanti);
        glopannelloprogresso.Controls.Add(gloetichettaprogressofile);
        return glopannelloprogresso;
    }

    /// <summary>
    /// Da chiamare alla chiusura dell'applicazione per rimuovere i gestori dagli eventi statici.
    /// </summary>
    private void rimuovisottoscrizionieventistaticifnz()
    {
        if (glogestoreprogressoavviato != null)
        {
            Trasferimento.AlProgressoAvviatofnz -= glogestoreprogressoavviato;
        }
        if (glogestoreprogressoaggiornato != null)
        {
            Trasferimento.AlProgressoAggiornatofnz -= glogestoreprogressoaggiornato;
        }
        if (glogestoreprogressofileaggiornato != null)
        {
            Trasferimento.AlProgressoFileAggiornatofnz -= glogestoreprogressofileaggiornato;
        }
        if (glogestoreattivitatrasferimento != null)
        {
            Trasferimento.AlAttivitaTrasferimentoCambiatafnz -= glogestoreattivitatrasferimento;
        }
        if (glogestoretuttitrasferimenticonclusi != null)
        {
            Trasferimento.AlTuttiTrasferimentiConclusifnz -= glogestoretuttitrasferimenticonclusi;
        }
        if (glogestorefilenoninviati != null)
        {
            Trasferimento.AlFileNonInviatifnz -= glogestorefilenoninviati;
        }
        if (glogestoreproblemaconsegna != null)
        {
            ConsegneInAttesa.AlProblemaConsegnafnz -= glogestoreproblemaconsegna;
        }
        // Method-group handlers can be removed directly, while the lambdas need the stored
        // delegates.
        Trasferimento.EsitoNotificatofnz -= gestisceesitofnz;
        Discovery.DispositivoTrovato -= discovery_DispositivoTrovato;
        Discovery.PromozioneServerRicevuta -= discovery_PromozioneServerRicevuta;
        Discovery.ReteEliminataRicevuta -= discovery_ReteEliminataRicevuta;
        DiscoveryInvito.InvitoRicevuto -= discovery_InvitoRicevuto;
        if (glogestorecambiorete != null)
        {
            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= glogestorecambiorete;
        }
    }

    /// <summary>
    /// Pulsante di invio in attesa: colore pieno e nessun bordo quando l'invio e' avviabile, altrimenti aspetto spento con bordo.
    /// </summary>
    private void impostaaspettoinviaattesafnz()
    {
        if (glopulsanteinviaattesa == null)
        {
            return;
        }
        // Ready only when no transfer is active, no verification is running, and at least one
        // catalogue device in the list is ticked.
        bool pronto = Trasferimento.ConteggioAttivifnz() == 0 && !gloverificainvioincorso && !gloverificadeviceincorso && contadestinatariselezionatifnz() > 0;
        gloinviaattesapronto = pronto;
        glopulsanteinviaattesa.BackColor = pronto ? Colori.globottoneprimario : Colori.globottonespento;
        glopulsanteinviaattesa.ForeColor = pronto ? Color.White : Colori.glotestofuorirete;
        glopulsanteinviaattesa.FlatAppearance.BorderSize = pronto ? 0 : 1;
    }

    /// <summary>
    /// Abilita o blocca i controlli in base alla presenza di trasferimenti attivi.
    /// </summary>
    private void aggiornabloccocontrollifnz()
    {
        // Everything below depends only on whether a transfer is running. The method is called
        // again from the transfer activity event.
        bool attivo = Trasferimento.ConteggioAttivifnz() > 0;
        aggiornarigaesitofnz(attivo);
        if (glopannelloprogresso != null)
        {
            glopannelloprogresso.Visible = attivo;
            // Placeholder text until the first progress update arrives, so the visible panel is
            // never blank.
            if (attivo && gloetichettaprogresso != null && gloetichettaprogresso.Text == "")
            {
                gloetichettaprogresso.Text = "Trasferimento in corso...";
            }
        }
        // After a transfer the labels and the pause caption are reset, so the next batch starts
        // clean.
        if (!attivo && gloetichettaprogresso != null)
        {
            gloetichettaprogresso.Text = "";
        }
        if (!attivo && gloetichettaprogressofile != null)
        {
            gloetichettaprogressofile.Text = "";
        }
        if (!attivo && glopulsantepausa != null)
        {
            glopulsantepausa.Text = "Pausa";
        }
        // Buttons that add files, change network or settings, or open the bridge are blocked
        // during a transfer, so neither the files nor the network can change mid-batch.
        if (glopulsanteinviafile != null)
        {
            glopulsanteinviafile.Enabled = !attivo;
        }
        if (glopulsanteinviacartella != null)
        {
            glopulsanteinviacartella.Enabled = !attivo;
        }
        if (glopulsantereti != null)
        {
            glopulsantereti.Enabled = !attivo;
        }
        if (glopulsanteimpostazioni != null)
        {
            glopulsanteimpostazioni.Enabled = !attivo;
        }
        impostaaspettoinviaattesafnz();
        if (glopulsanteinvita != null)
        {
            // Same rule as the selection handler, with the added condition that no transfer is
            // running.
            glopulsanteinvita.Enabled = !attivo && gloreteattiva != null && gloelencodispositivi != null && gloelencodispositivi.SelectedItems.Count == 1 && gloelencodispositivi.SelectedItems[0].Tag is DispositivoFuoriRete;
        }
        if (glopulsanteponte != null)
        {
            glopulsanteponte.Enabled = !attivo;
        }
    }

    /// <summary>
    /// Finestra del trasferimento non riuscito con l'elenco dei motivi.
    /// Restituisce true se l'utente sceglie di riprovare l'ultimo batch.
    /// </summary>
    private bool mostrafinestrafallimentofnz(List<string> motivi)
    {
        using Form finestra = Comuni.CreaFinestraBasefnz("Trasferimento non riuscito", 420, 236);
        Label etichettaintro = new Label { Text = "Il trasferimento si e' concluso con errori:", Location = new Point(12, 10), Size = new Size(396, 22), ForeColor = Colori.glotestoetichette };
        // The reasons are shown one per line in a read-only box that can scroll.
        TextBox testomotivi = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.FixedSingle, BackColor = Colori.glosfondoinput, ForeColor = Colori.glotestoinput, Text = string.Join("\r\n", motivi), Location = new Point(12, 36), Size = new Size(396, 148) };
        bool riprova = false;
        Button pulsanteriprova = Comuni.CreaPulsanteDialogofnz("Riprova", Colori.globottoneprimario, 236, 196);
        Button pulsanteconcludi = Comuni.CreaPulsanteDialogofnz("Concludi", Colori.globottoneneutro, 322, 196);
        // Closing with the title bar leaves riprova false, so only Riprova, or Enter through
        // AcceptButton, starts a retry.
        pulsanteriprova.Click += (s, e) => { riprova = true; finestra.Close(); };
        pulsanteconcludi.Click += (s, e) => { riprova = false; finestra.Close(); };
        finestra.Controls.Add(testomotivi);
        finestra.Controls.Add(etichettaintro);
        finestra.Controls.Add(pulsanteriprova);
        finestra.Controls.Add(pulsanteconcludi);
        finestra.AcceptButton = pulsanteriprova;
        finestra.CancelButton = pulsanteconcludi;
        finestra.ShowDialog(this);
        return riprova;
    }
    /// <summary>
    /// Riceve l'invito di un dispositivo gia' membro, completa l'ingresso nella rete e comunica l'esito.
    /// </summary>
    private void discovery_InvitoRicevuto(DettaglioInvitoRicevuto invito)
    {
        // Invitations arrive from the network, and dialogs must be shown on the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => discovery_InvitoRicevuto(invito)));
            return;
        }
        if (!Messaggio.Conferma(this, $"Il dispositivo \"{invito.NomeDispositivoMittente}\" ti invita a entrare nella rete \"{invito.NomeRete}\".\n\nAccetti?", "BriroTia - invito ricevuto"))
        {
            // A refused invitation blocks that network locally for a while, then tells the sender
            // it was refused.
            RetiBloccateLocali.BloccaTemporaneofnz(invito.IdRete, invito.NomeRete);
            Discovery.InviaEsitoInvitofnz(invito.IpMittente, invito.IdRete, invito.NomeRete, "rifiutato");
            return;
        }
        string passwordPrivata = "";
        // Defaults to remembering the password. These defaults are passed as they are when the
        // network needs no password.
        bool ricordaPasswordPrivata = true;
        if (invito.RichiedePasswordIngresso)
        {
            (string, bool)? risposta = ReteDialoghi.CreaDialogoEntraRetescopertafnz(this, invito.NomeRete, true);
            // Cancelling the password dialog is answered as a refusal, but without the temporary
            // block.
            if (risposta == null)
            {
                Discovery.InviaEsitoInvitofnz(invito.IpMittente, invito.IdRete, invito.NomeRete, "rifiutato");
                return;
            }
            (passwordPrivata, ricordaPasswordPrivata) = risposta.Value;
        }
        // Joining uses the verification IP carried in the invitation. null means the server could
        // not be reached or the password was wrong.
        Rete? rete = Reti.EntraInReteRemotafnz(invito.IpVerifica, invito.IdRete, invito.NomeRete, invito.RichiedePasswordIngresso, passwordPrivata, ricordaPasswordPrivata);
        if (rete == null)
        {
            Messaggio.Avviso(this, "Impossibile aderire alla rete: dispositivo server non raggiungibile o password errata.", "BriroTia");
            Discovery.InviaEsitoInvitofnz(invito.IpMittente, invito.IdRete, invito.NomeRete, "rifiutato");
            return;
        }
        Discovery.InviaEsitoInvitofnz(invito.IpMittente, invito.IdRete, invito.NomeRete, "accettato");
        // Senza rete attiva, la rete appena raggiunta diventa quella in uso.
        if (gloreteattiva == null)
        {
            aggiornareteattivafnz(rete);
        }
    }

    /// <summary>
    /// Riga di stato: rete attiva, server attuale, modalita', cambi di rete e ultimo esito.
    /// </summary>
    private Panel costruiscepannellostatofnz()
    {
        // Two rows in three columns at 45/25/30 percent. The network label spans the first two
        // columns of row 0, and row 1 holds change, outcome and mode.
        TableLayoutPanel tabella = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 3, RowCount = 2, Height = 44, BackColor = Colori.gloareascura, Padding = new Padding(8, 2, 8, 2) };
        tabella.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45F));
        tabella.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
        tabella.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 30F));
        tabella.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        tabella.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        glolabelrete = creaetichettastatofnz("Rete: nessuna");
        glolabelserver = creaetichettastatofnz("Server: verifica in corso...");
        glolabelmodalita = creaetichettastatofnz("Modalita': attiva");
        glolabelcambiorete = creaetichettastatofnz("Nessun cambio di rete rilevato.");
        glolabelesito = creaetichettastatofnz("Nessun trasferimento ancora.");
        tabella.Controls.Add(glolabelrete, 0, 0);
        tabella.SetColumnSpan(glolabelrete, 2);
        tabella.Controls.Add(glolabelserver, 2, 0);
        tabella.Controls.Add(glolabelcambiorete, 0, 1);
        tabella.Controls.Add(glolabelesito, 1, 1);
        tabella.Controls.Add(glolabelmodalita, 2, 1);
        // The initial road is stored so the first real change is detected against the state at
        // startup.
        gloultimotipostrada = Strade.MigliorAttivafnz();
        return tabella;
    }

    private static Label creaetichettastatofnz(string testo)
    {
        return new Label
        {
            Text = testo,
            Dock = DockStyle.Fill,
            AutoEllipsis = true,
            ForeColor = Colori.glonotasecondaria,
            BackColor = Colori.gloareascura,
            Font = new Font("Segoe UI", 8F)
        };
    }

    private void aggiornaetichettestatofnz()
    {
        Rete? rete = gloreteattiva;
        if (rete == null)
        {
            if (glolabelrete != null)
            {
                glolabelrete.Text = "Rete: nessuna";
            }
            if (glolabelserver != null)
            {
                glolabelserver.Text = "Server: nessuno";
            }
            if (glolabelmodalita != null)
            {
                glolabelmodalita.Text = "Modalita': attiva";
            }
            return;
        }
        bool eserverattivo = RuoloServer.EAttivofnz(rete.Nome);
        // Passive means a server already handles the network, either this device or a reachable
        // remote server. Otherwise the mode is active.
        bool passivo = eserverattivo || Instradamento.ServerAttivoRaggiungibilefnz(rete.Nome);
        if (glolabelrete != null)
        {
            glolabelrete.Text = "Rete: " + testoretestatofnz(rete);
        }
        if (glolabelmodalita != null)
        {
            glolabelmodalita.Text = "Modalita': " + (passivo ? "passiva" : "attiva");
        }
        if (glolabelserver != null)
        {
            // Stessa convenzione della colonna Dispositivo: il nome del server porta il codice di omonimia quando serve.
            List<(string Nome, string Id)> coppienomeid = new List<(string, string)>
            {
                (Identita.LeggiNomeDispositivofnz(), Identita.LeggiIdDispositivofnz())
            };
            coppienomeid.AddRange(RuoloServer.CatalogoRetefnz(rete.Nome).Select(d => (d.Nome, d.Id)));
            coppienomeid.AddRange(RuoloServer.DispositiviFuoriReteElencofnz().Select(d => (d.Nome, d.Id)));
            string serverlabel;
            if (eserverattivo)
            {
                serverlabel = Comuni.NomeConCodicefnz(Identita.LeggiNomeDispositivofnz(), Identita.LeggiIdDispositivofnz(), coppienomeid);
            }
            else
            {
                ServerNoto? server = Instradamento.ServerAttivofnz(rete.Nome);
                serverlabel = server != null ? Comuni.NomeConCodicefnz(server.NomeDispositivo, server.IdDispositivo, coppienomeid) : "nessuno";
            }
            glolabelserver.Text = "Server: " + serverlabel;
        }
    }

    /// <summary>
    /// Nome della rete, con codice di omonimia e proprietario quando esistono reti omonime.
    /// </summary>
    private static string testoretestatofnz(Rete rete)
    {
        IEnumerable<(string nome, string id)> tuttelereti = Reti.ElencoOrdinatofnz().Select(r => (r.Nome, r.Id));
        // An empty code means no other network shares the name, and the bare name is shown.
        string codice = Comuni.CodiceOmonimiafnz(rete.Nome, rete.Id, tuttelereti);
        if (codice.Length == 0)
        {
            return rete.Nome;
        }
        string proprietario = proprietarioretestatofnz(rete);
        // Example: two networks named "Casa" show "Casa" with its code followed by the owner's
        // name. Without a known owner, only the name and code are shown.
        return proprietario.Length > 0 ? $"{rete.Nome} {codice} - {proprietario}" : rete.Nome + " " + codice;
    }

    private static string proprietarioretestatofnz(Rete rete)
    {
        // Owned and locally served networks both name this device as owner. Otherwise the active
        // server's name is used, or "" when unknown.
        if (rete.Proprietaria)
        {
            return Identita.LeggiNomeDispositivofnz();
        }
        if (RuoloServer.EAttivofnz(rete.Nome))
        {
            return Identita.LeggiNomeDispositivofnz();
        }
        return Instradamento.ServerAttivofnz(rete.Nome)?.NomeDispositivo ?? "";
    }

    /// <summary>
    /// Se la via di rete migliore cambia durante il funzionamento, il cambio viene segnalato all'utente.
    /// </summary>
    private void aggiornacambioretefnz()
    {
        TipoStrada? strada = Strade.MigliorAttivafnz();
        // Nullable comparison: null to null counts as no change, while null to a road, or a road
        // to null, is reported.
        if (strada == gloultimotipostrada)
        {
            return;
        }
        string precedente = gloultimotipostrada == null ? "nessuna" : Strade.Etichettafnz(gloultimotipostrada.Value);
        string attuale = strada == null ? "nessuna" : Strade.Etichettafnz(strada.Value);
        gloultimotipostrada = strada;
        if (glolabelcambiorete != null)
        {
            glolabelcambiorete.Text = $"Rete cambiata da {precedente} a {attuale}.";
        }
    }

    /// <summary>
    /// Memorizza l'ultimo esito notificato e lo mostra, se non ci sono trasferimenti in corso.
    /// </summary>
    private void gestisceesitofnz(string testo)
    {
        if (!IsHandleCreated)
        {
            return;
        }
        // The outcome may be raised off the UI thread. It is always stored but hidden behind the
        // in-progress text while transfers are active.
        BeginInvoke(new Action(() =>
        {
            gloultimoesitotesto = testo;
            if (glolabelesito != null)
            {
                glolabelesito.Text = Trasferimento.ConteggioAttivifnz() > 0 ? glotestoesitoincorso : testo;
            }
        }));
    }

    /// <summary>
    /// Riga degli esiti: testo di trasferimento in corso oppure ultimo esito.
    /// </summary>
    private void aggiornarigaesitofnz(bool attivo)
    {
        if (glolabelesito == null)
        {
            return;
        }
        glolabelesito.Text = attivo ? glotestoesitoincorso : gloultimoesitotesto;
    }
    /// <summary>
    /// Sovrascrive solo la riga degli esiti con un messaggio di verifica.
    /// </summary>
    private void mostramessaggioverificafnz(string testo)
    {
        if (glolabelesito == null)
        {
            return;
        }
        // Stops any pending restore, so a later verification message is not overwritten by an
        // earlier timer.
        glotimerverificamessaggio?.Stop();
        glolabelesito.Text = testo;
    }

    /// <summary>
    /// Il messaggio di verifica viene mostrato alcuni secondi e poi la riga degli esiti torna ai trasferimenti.
    /// </summary>
    private void mostraesitoverificaeripristinafnz(string testo)
    {
        if (glolabelesito == null)
        {
            return;
        }
        glolabelesito.Text = testo;
        // The timer is created on first use and reused afterwards. Stop then Start restarts the
        // full four-second wait on each new message.
        if (glotimerverificamessaggio == null)
        {
            glotimerverificamessaggio = new System.Windows.Forms.Timer { Interval = gloattesaripristinoesitomessaggiomillisecondi };
            glotimerverificamessaggio.Tick += timerverificamessaggio_Tickfnz;
        }
        glotimerverificamessaggio.Stop();
        glotimerverificamessaggio.Start();
    }

    private void timerverificamessaggio_Tickfnz(object? mittente, EventArgs argomenti)
    {
        // Stopping on the first tick makes the timer fire once per message.
        glotimerverificamessaggio?.Stop();
        if (glolabelesito != null)
        {
            // The restored text follows the same rule as aggiornarigaesitofnz: in-progress text
            // during transfers, otherwise the last outcome.
            glolabelesito.Text = Trasferimento.ConteggioAttivifnz() > 0 ? glotestoesitoincorso : gloultimoesitotesto;
        }
    }

    /// <summary>
    /// Nome del dispositivo nel catalogo o tra quelli fuori rete,
    /// o indicazione generica se non piu' presente in nessuno.
    /// </summary>
    private string nomedispositivoperidfnz(string iddispositivo)
    {
        // The active network's catalogue is searched first, then the out-of-network list. The
        // generic text is returned when the id is in neither.
        if (gloreteattiva != null)
        {
            DispositivoCatalogo? dispositivo = RuoloServer.CatalogoRetefnz(gloreteattiva.Nome)
                .FirstOrDefault(d => d.Id == iddispositivo);
            if (dispositivo != null)
            {
                return dispositivo.Nome;
            }
        }
        return RuoloServer.DispositiviFuoriReteElencofnz()
            .FirstOrDefault(d => d.Id == iddispositivo)?.Nome ?? "il dispositivo";
    }

    /// <summary>
    /// Icona nell'area sistema, cosi' l'applicazione resta attiva in background alla chiusura della finestra.
    /// </summary>
    private void costruiscitrayfnz()
    {
        MenuTrayConLogo menutray = new MenuTrayConLogo();
        menutray.Renderer = new ToolStripProfessionalRenderer(new TemaMenuScuroColorTable());
        menutray.ForeColor = Colori.glotestoetichette;
        menutray.BackColor = Colori.glotitlebar;
        menutray.ShowImageMargin = true;
        glomenutray = menutray;
        // Disabled status row. aggiornastatotrayfnz rewrites its text on every timer tick.
        glovocestatotray = new ToolStripMenuItem("Stato: inattivo") { Enabled = false };
        glomenutray.Items.Add(glovocestatotray);
        glomenutray.Items.Add(new ToolStripSeparator());
        glomenutray.Items.Add("Apri pannello", null, (s, e) => riportainprimopianofnz());
        // Apertura UPnP della porta sul router, disponibile anche a finestra nascosta.
        ToolStripMenuItem voceupnptray = new ToolStripMenuItem("Apri porta sul router (UPnP)")
        {
            CheckOnClick = true,
            Checked = Identita.LeggiUpnpAttivofnz()
        };
        // CheckOnClick flips the value before this handler runs, so the stored setting and the
        // port mapping always follow the new state.
        voceupnptray.CheckedChanged += (s, e) =>
        {
            Identita.ImpostaUpnpAttivofnz(voceupnptray.Checked);
            AttraversamentoNat.AggiornaPerReteAttivafnz(gloreteattiva?.Nome);
        };
        glomenutray.Items.Add(voceupnptray);
        // Verifica manuale dei nuovi aggiornamenti, su richiesta anche a finestra nascosta.
        glomenutray.Items.Add("Cerca aggiornamenti", null, async (s, e) => await AutoAggiornamento.CercaEAvviaAggiornamentofnz(this));
        glomenutray.Items.Add(new ToolStripSeparator());
        glomenutray.Items.Add("Esci", null, (s, e) => confermaeesciapplicazionefnz());
        // The status row uses the secondary colour to mark it as information, and every other item
        // uses the label colour.
        foreach (ToolStripItem voce in glomenutray.Items)
        {
            voce.ForeColor = voce == glovocestatotray ? Colori.glonotasecondaria : Colori.glotestoetichette;
        }
        try
        {
            string percorsologo = Path.Combine(AppContext.BaseDirectory, "media", "DorlaFen.png");
            if (File.Exists(percorsologo))
            {
                // Logo ruotato per la banda verticale a sinistra del menu.
                if (glomenutray is MenuTrayConLogo menutraylogo)
                {
                    using Bitmap sorgente = new Bitmap(percorsologo);
                    // A copy is drawn from the loaded bitmap, so the file is not held open once
                    // the source is disposed.
                    Bitmap logo = new Bitmap(sorgente);
                    // The logo is rotated 270 degrees to run along the vertical band.
                    logo.RotateFlip(RotateFlipType.Rotate270FlipNone);
                    menutraylogo.Logo = logo;
                }
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Interfaccia", "caricamento logo menu tray", "ERRORE", eccezione.Message);
        }
        // Spaziatore in fondo al menu, allungato quando serve a far entrare il logo per intero.
        MenuTraySpaziatore spaziatorelogo = new MenuTraySpaziatore { AutoSize = false, Size = new Size(1, 1) };
        glomenutray.Items.Add(spaziatorelogo);
        glomenutray.Opening += (s, e) =>
        {
            try
            {
                if (glomenutray is MenuTrayConLogo menu && menu.Logo != null)
                {
                    // Altezza del menu adattata a quella del logo scalato sulla larghezza della banda.
                    if (glomenutray.Padding.Left > 0)
                    {
                        // Example: a 24-pixel band and a 100 by 400 logo give a factor of 0.24 and
                        // a needed height of 96. A menu 90 pixels tall with a 10-pixel spacer has
                        // 80 inner pixels, so the spacer becomes 16.
                        float fattorebanda = (float)glomenutray.Padding.Left / menu.Logo.Width;
                        int altezzanecessaria = (int)Math.Ceiling(menu.Logo.Height * fattorebanda);
                        int altezzainterna = glomenutray.Height - spaziatorelogo.Height;
                        int altezzaspaziatore = altezzanecessaria - altezzainterna;
                        // The spacer never goes below one pixel. Layout runs again only when the
                        // height actually changes.
                        if (altezzaspaziatore < 1)
                        {
                            altezzaspaziatore = 1;
                        }
                        if (spaziatorelogo.Height != altezzaspaziatore)
                        {
                            spaziatorelogo.Size = new Size(1, altezzaspaziatore);
                            glomenutray.PerformLayout();
                        }
                    }
                }
            }
            catch (Exception eccezione)
            {
                LogDiagnostico.Scrivifnz("Interfaccia", "ricalcolo spaziatore logo menu tray", "ERRORE", eccezione.Message);
            }
        };
        Icon iconatray = SystemIcons.Application;
        try
        {
            string percorsoico = Path.Combine(AppContext.BaseDirectory, "media", "icon.png");
            if (File.Exists(percorsoico))
            {
                using Bitmap bitmapico = new Bitmap(percorsoico);
                // GetHicon creates an unmanaged icon. It is cloned into a managed Icon and then
                // destroyed in finally, so the handle does not leak even if cloning fails.
                IntPtr hicon = bitmapico.GetHicon();
                try
                {
                    using Icon iconaorig = Icon.FromHandle(hicon);
                    iconatray = (Icon)iconaorig.Clone();
                }
                finally
                {
                    DestroyIcon(hicon);
                }
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Interfaccia", "caricamento icona tray", "ERRORE", eccezione.Message);
        }
        // If loading failed, the tray falls back to the default application icon.
        gloiconatray = new NotifyIcon { Icon = iconatray, Text = Identita.LeggiNomeAppfnz() + " v" + Identita.LeggiVersioneAppfnz(), ContextMenuStrip = glomenutray, Visible = true };
        gloiconatray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) { riportainprimopianofnz(); } };
    }

    /// <summary>
    /// Timer periodico: stato del tray, elenco dispositivi, coda e interrogazione del server in modalita' passiva.
    /// </summary>
    private void avviatimerstatofnz()
    {
        // Every 5 seconds the timer refreshes the tray text, the device list and the queue button,
        // and in passive mode drives the catalogue query.
        glotimerstato = new System.Windows.Forms.Timer { Interval = 5000 };
        glotimerstato.Tick += (s, e) =>
        {
            aggiornastatotrayfnz();
            aggiornaelencodispositivifnz();
            aggiornapulsantecodafnz();
            if (gloreteattiva != null && !RuoloServer.EAttivofnz(gloreteattiva.Nome) && Instradamento.ServerAttivoRaggiungibilefnz(gloreteattiva.Nome))
            {
                // In modalita' passiva il catalogo del server viene richiesto ogni tre giri.
                glocontatoretickpassivo++;
                // Three 5-second ticks give a catalogue request about every 15 seconds while a
                // remote server is reachable.
                if (glocontatoretickpassivo >= 3)
                {
                    glocontatoretickpassivo = 0;
                    interrogaservernotofnz();
                }
            }
            else
            {
                glocontatoretickpassivo = 0;
            }
        };
        glotimerstato.Start();
        aggiornastatotrayfnz();
        aggiornapulsantecodafnz();
    }

    private void aggiornastatotrayfnz()
    {
        if (glovocestatotray != null)
        {
            if (gloreteattiva == null)
            {
                glovocestatotray.Text = "Stato: nessuna rete configurata";
            }
            else
            {
                // Same passive rule as the status label: this device is server, or a reachable
                // server exists.
                string modalita = RuoloServer.EAttivofnz(gloreteattiva.Nome) || Instradamento.ServerAttivoRaggiungibilefnz(gloreteattiva.Nome) ? "passiva" : "attiva";
                glovocestatotray.Text = $"Rete: {gloreteattiva.Nome} ({modalita}) - {RuoloServer.CatalogoRetefnz(gloreteattiva.Nome).Count} dispositivi";
            }
        }
        if (gloiconatray != null)
        {
            gloiconatray.Text = Identita.LeggiNomeAppfnz() + " v" + Identita.LeggiVersioneAppfnz();
        }
    }

    private void riportainprimopianofnz()
    {
        Show();
        // Restores a minimised window before bringing it forward.
        WindowState = FormWindowState.Normal;
        // Setting TopMost true and then false raises the window over others without leaving it
        // permanently on top.
        TopMost = true;
        BringToFront();
        Activate();
        TopMost = false;
    }

    /// <summary>
    /// Chiede conferma prima di uscire se ci sono trasferimenti, consegne o invii in coda ancora pendenti.
    /// </summary>
    private void confermaeesciapplicazionefnz()
    {
        // Three kinds of pending work are counted: queued retries, active transfers, and sends in
        // the cut mode that are still waiting to delete their source file.
        int inattesa = CodaInviiSospesi.ConteggioInAttesafnz();
        int attivi = Trasferimento.ConteggioAttivifnz();
        int intaglia = ConsegneInAttesa.ContaInConsegnaTagliafnz();
        if (inattesa > 0 || attivi > 0 || intaglia > 0)
        {
            List<string> pendenze = new List<string>();
            if (attivi > 0)
            {
                pendenze.Add($"{attivi} trasferimenti attivi in corso");
            }
            if (intaglia > 0)
            {
                pendenze.Add($"{intaglia} invii Taglia in attesa di cancellazione dell'origine");
            }
            if (inattesa > 0)
            {
                pendenze.Add($"{inattesa} invii in coda in attesa di ritentativo");
            }
            // The parts are joined with " e ". The dialog has no owner, so it also works while the
            // window is hidden in the tray.
            if (!Messaggio.Conferma(null, "Ci sono " + string.Join(" e ", pendenze) + ". Uscire comunque?", "BriroTia"))
            {
                return;
            }
        }
        esciapplicazionefnz();
    }

    internal void esciapplicazionefnz()
    {
        // Must be set before Close, otherwise formPrincipale_FormClosing would cancel the close
        // and only hide the window.
        gloesceapplicazione = true;
        // Static handlers are detached before the services stop, so late events cannot reach a
        // form being torn down.
        rimuovisottoscrizionieventistaticifnz();
        Discovery.Fermafnz();
        Trasferimento.Fermafnz();
        CodaInviiSospesi.Fermafnz();
        Instradamento.Fermafnz();
        glotimerstato?.Stop();
        glotimerstato?.Dispose();
        if (gloiconatray != null)
        {
            gloiconatray.Visible = false;
            gloiconatray.Dispose();
        }
        LogDiagnostico.Scrivifnz("Interfaccia", "uscita da menu tray", "OK", "");
        // Checked before Close, while any modal dialog is still open, to decide whether the
        // process must be ended directly.
        bool dialogoaperto = Application.OpenForms.Cast<Form>().Any(finestra => finestra.Modal);
        Close();
        Application.Exit();
        // Sotto Mono Exit chiude solo il ciclo di messaggi del dialogo aperto, non quello principale: il processo termina qui.
        if (dialogoaperto)
        {
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// Imposta la rete in uso (o la prima disponibile) e riavvia ricerca e servizi legati alla rete.
    /// </summary>
    private void aggiornareteattivafnz(Rete? retespecifica = null)
    {
        // Discovery is stopped before the network changes and restarted below with the new name,
        // so announcements are never bound to the old network.
        Discovery.Fermafnz();
        gloreteattiva = retespecifica ?? Reti.ElencoOrdinatofnz().FirstOrDefault();
        // Clearing the signature forces a full list rebuild for the new network.
        glofirmaelencodispositivi = null;
        Ddns.AggiornaPerReteAttivafnz(gloreteattiva?.Nome);
        Bootstrap.AggiornaPerReteAttivafnz(gloreteattiva?.Nome);
        AttraversamentoNat.AggiornaPerReteAttivafnz(gloreteattiva?.Nome);
        // Anche senza rete attiva il dispositivo ascolta ricerche e inviti e annuncia la propria presenza.
        Discovery.Avviafnz(gloreteattiva?.Nome ?? "");
        if (gloreteattiva != null)
        {
            // For a real network, the server catalogue is queried and every known member is
            // probed.
            interrogaservernotofnz();
            risollecitamembrirosterfnz();
        }
        aggiornaelencodispositivifnz();
        aggiornastatotrayfnz();
    }

    /// <summary>
    /// Sollecita una verifica di tutti i membri noti della rete attiva, escluso questo dispositivo.
    /// </summary>
    private void risollecitamembrirosterfnz()
    {
        if (gloreteattiva == null)
        {
            return;
        }
        string nomerete = gloreteattiva.Nome;
        string idlocale = Identita.LeggiIdDispositivofnz();
        // Uses the roster, the known members, rather than the live catalogue, so members not yet
        // seen since the switch are also probed. Callbacks are not needed here.
        foreach (DispositivoCatalogo membro in RuoloServer.CatalogoRosterfnz(nomerete))
        {
            if (membro.Id == idlocale)
            {
                continue;
            }
            Discovery.VerificaDispositivofnz(membro.Id, nomerete, null);
        }
    }

    private void eseguiricercafnz(System.Action? altermine = null)
    {
        // With no network, the callback runs immediately so manual searches still show a result.
        if (gloreteattiva == null)
        {
            altermine?.Invoke();
            return;
        }
        string nomerete = gloreteattiva.Nome;
        // Roster probes are sent on the UI thread. The broadcast search and the catalogue query
        // run on the thread pool.
        risollecitamembrirosterfnz();
        _ = Task.Run(() =>
        {
            try
            {
                Discovery.RicercaImmediatafnz(nomerete);
                interrogaservernotofnz();
            }
            catch (Exception eccezione)
            {
                LogDiagnostico.Scrivifnz("Discovery", "ricerca", "WARN", eccezione.Message);
            }
            // If the window is gone, the callback is skipped along with the refresh.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    aggiornaelencodispositivifnz();
                    altermine?.Invoke();
                }));
            }
        });
    }

    private void ricercamanualefnz()
    {
        if (gloreteattiva == null)
        {
            // A manual search without a network shows a message for a few seconds instead of
            // searching.
            mostraesitoverificaeripristinafnz("Nessuna rete attiva");
            return;
        }
        mostramessaggioverificafnz("Cerco dispositivi...");
        eseguiricercafnz(() => mostraesitoverificaeripristinafnz("Ricerca completata"));
    }

    /// <summary>
    /// Ricerca senza messaggi, limitata a una ogni intervallo minimo.
    /// </summary>
    private void ricercasilenziosafnz()
    {
        if (gloreteattiva == null)
        {
            return;
        }
        // Stopwatch ticks are converted to milliseconds. Example: at a frequency of 10,000,000
        // ticks per second, 50,000,000 ticks give 5000 ms.
        long adesso = System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency;
        // Searches closer than three seconds to the last one are dropped, which limits repeated
        // activations of the window.
        if (adesso - gloultimaricercaistante < glointervallominimoricercamillisecondi)
        {
            return;
        }
        // The time is stored before the search starts, so overlapping calls within the interval
        // are also dropped.
        gloultimaricercaistante = adesso;
        eseguiricercafnz(null);
    }

    /// <summary>
    /// Passaggio automatico a un'altra rete richiesto da un trasferimento.
    /// </summary>
    private void autoswitchretefnz(string idRete)
    {
        // Switch requests can come from transfer threads, and they change the UI, so they are
        // re-posted to the UI thread.
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => autoswitchretefnz(idRete)));
            return;
        }
        // An empty id or the network already in use needs no switch, and the auto-switch flag is
        // left unchanged.
        if (string.IsNullOrEmpty(idRete) || gloreteattiva?.Id == idRete)
        {
            return;
        }
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Id == idRete);
        if (rete == null)
        {
            return;
        }
        // The flag is set only when a switch really happens, so tornaaretepreferitafnz returns
        // only from switches made here.
        gloautoswitchfatto = true;
        aggiornareteattivafnz(rete);
    }

    /// <summary>
    /// Dopo un passaggio automatico, a trasferimenti conclusi si torna alla rete predefinita.
    /// </summary>
    private void tornaaretepreferitafnz()
    {
        // Runs after every batch end, but acts only once after an automatic switch.
        if (!gloautoswitchfatto)
        {
            return;
        }
        gloautoswitchfatto = false;
        Rete? retepredefinita = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Predefinita);
        // Returns to the network flagged as default, unless that network is already active or none
        // is flagged.
        if (retepredefinita != null && gloreteattiva?.Id != retepredefinita.Id)
        {
            aggiornareteattivafnz(retepredefinita);
        }
    }

    private bool avviainviofnz(List<VoceFileInvio> file)
    {
        if (file.Count == 0)
        {
            return false;
        }
        if (gloreteattiva == null)
        {
            Messaggio.Avviso(this, "Nessuna rete attiva: configurare una rete prima di inviare.", "BriroTia");
            return false;
        }
        // Recipients are ticked catalogue devices present in the list. Ticked out-of-network
        // devices are never sent to.
        List<DispositivoCatalogo> destinatari = gloelencodispositivi.Items.Cast<ListViewItem>().Select(voce => voce.Tag as DispositivoCatalogo).OfType<DispositivoCatalogo>().Where(dispositivo => gloselezionatidispositiviids.Contains(dispositivo.Id)).ToList();
        if (destinatari.Count == 0)
        {
            Messaggio.Avviso(this, "Selezionare almeno un dispositivo destinatario dall'elenco.", "BriroTia");
            return false;
        }
        // Total bytes are the sum of known sizes times the recipient count. Example: files of 10
        // MB and of unknown size (-1) sent to 3 devices give 30 MB, with 3 recipients and 2 files.
        Trasferimento.AvviaBatchProgressofnz(file.Sum(f => f.Dimensione > 0 ? f.Dimensione : 0L) * destinatari.Count, destinatari.Count, file.Count, "");
        // A separate copy is kept, because the caller clears the pending queue after a successful
        // start.
        gloultimobatchfile = new List<VoceFileInvio>(file);
        gloultimobatchdestinatariids = destinatari.Select(d => d.Id).ToList();
        // Marks the batch as started from this window, so the completion handler shows the result
        // dialog. It is not marked as a retry.
        gloattendoesitoforeground = true;
        gloerariprovaultimobatch = false;
        Trasferimento.InviaAiDispositivifnz(destinatari, gloreteattiva.Nome, file);
        LogDiagnostico.Scrivifnz("Interfaccia", "avvio invio", "OK", $"{file.Count} file verso {destinatari.Count} dispositivi");
        return true;
    }

    private int contadestinatariselezionatifnz()
    {
        if (gloelencodispositivi == null)
        {
            return 0;
        }
        // Same filter as avviainviofnz, so the readiness check and the actual send agree on who
        // counts.
        return gloelencodispositivi.Items.Cast<ListViewItem>().Select(voce => voce.Tag as DispositivoCatalogo).OfType<DispositivoCatalogo>().Count(dispositivo => gloselezionatidispositiviids.Contains(dispositivo.Id));
    }

    private void riprovaultimobatchfnz()
    {
        if (gloultimobatchfile.Count == 0 || gloreteattiva == null || gloelencodispositivi == null)
        {
            return;
        }
        // Only recipients of the last batch that are still in the list are used. Devices that
        // vanished are skipped without notice unless none remain.
        List<DispositivoCatalogo> destinatari = gloelencodispositivi.Items.Cast<ListViewItem>().Select(voce => voce.Tag as DispositivoCatalogo).OfType<DispositivoCatalogo>().Where(dispositivo => gloultimobatchdestinatariids.Contains(dispositivo.Id)).ToList();
        if (destinatari.Count == 0)
        {
            Messaggio.Avviso(this, "I destinatari dell'ultimo invio non risultano piu' raggiungibili.", "BriroTia");
            return;
        }
        // A new list is built from the stored files, so the retry does not share its list with the
        // stored batch.
        List<VoceFileInvio> file = new List<VoceFileInvio>(gloultimobatchfile);
        Trasferimento.AvviaBatchProgressofnz(file.Sum(f => f.Dimensione > 0 ? f.Dimensione : 0L) * destinatari.Count, destinatari.Count, file.Count, "");
        gloattendoesitoforeground = true;
        gloerariprovaultimobatch = true;
        Trasferimento.InviaAiDispositivifnz(destinatari, gloreteattiva.Nome, file);
        LogDiagnostico.Scrivifnz("Interfaccia", "riprova invio", "OK", $"{file.Count} file verso {destinatari.Count} dispositivi");
    }

    private static long leggidimensionefilefnz(string percorso)
    {
        try
        {
            return new FileInfo(percorso).Length;
        }
        catch (Exception)
        {
            // Any failure, such as a missing file or denied access, gives -1. Callers show "?" and
            // count it as 0 bytes.
            return -1L;
        }
    }

    /// <summary>
    /// Tutti i file di una cartella, con percorso relativo che comincia dal nome della cartella stessa.
    /// </summary>
    private static List<VoceFileInvio> elencafilecartellafnz(string cartellaradice)
    {
        List<VoceFileInvio> voci = new List<VoceFileInvio>();
        // Trailing separators are removed first, because GetFileName of a path ending in a
        // separator returns "". Example: "C:\Foto\" gives "Foto".
        string nomecartella = Path.GetFileName(cartellaradice.TrimEnd(Path.DirectorySeparatorChar));
        // AttributesToSkip = 0 also includes hidden and system files, which the default
        // enumeration options would skip.
        foreach (string percorsofile in Directory.EnumerateFiles(cartellaradice, "*", new EnumerationOptions { RecurseSubdirectories = true, AttributesToSkip = 0 }))
        {
            // Example: file "C:\Foto\viaggio\a.jpg" under root "C:\Foto" gets the name
            // "Foto/viaggio/a.jpg", with forward slashes whatever the platform separator.
            string relativo = Path.GetRelativePath(cartellaradice, percorsofile).Replace('\\', '/');
            voci.Add(new VoceFileInvio
            {
                PercorsoOrigine = percorsofile,
                NomeRelativo = nomecartella + "/" + relativo,
                DaCartella = true,
                Dimensione = leggidimensionefilefnz(percorsofile)
            });
        }
        return voci;
    }

    /// <summary>
    /// Pulsante della coda: mostra il numero di invii in sospeso e lampeggia finche' ce ne sono.
    /// </summary>
    private void aggiornapulsantecodafnz()
    {
        if (glopulsantecoda == null)
        {
            return;
        }
        int inattesa = CodaInviiSospesi.ConteggioInAttesafnz();
        glopulsantecoda.Text = inattesa > 0 ? $"Invii in sospeso ({inattesa})" : "Invii in sospeso";
        // Each call flips the colour while sends are waiting. Called every 5 seconds by the timer,
        // this makes the button blink.
        if (inattesa > 0)
        {
            glolampeggiocodaacceso = !glolampeggiocodaacceso;
            glopulsantecoda.BackColor = glolampeggiocodaacceso ? Colori.glowarning : Colori.globottoneneutro;
            return;
        }
        // With nothing waiting, the phase is reset and the neutral colour restored.
        glolampeggiocodaacceso = false;
        glopulsantecoda.BackColor = Colori.globottoneneutro;
    }

    /// <summary>
    /// La chiusura della finestra la nasconde soltanto, salvo uscita esplicita dall'applicazione.
    /// </summary>
    private void formPrincipale_FormClosing(object? sender, FormClosingEventArgs e)
    {
        if (gloesceapplicazione)
        {
            return;
        }
        // Cancelling and hiding keeps the tray icon and every service running. Only the exit flag
        // allows a real close.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Spaziatore del menu tray: non disegna nulla.
    /// </summary>
    private sealed class MenuTraySpaziatore : ToolStripSeparator
    {
        /// <summary>
        /// Painting is suppressed, so the item only adds vertical space for the logo.
        /// </summary>
        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
        }
    }

    /// <summary>
    /// Colori scuri del menu dell'area sistema.
    /// </summary>
    private sealed class TemaMenuScuroColorTable : ProfessionalColorTable
    {
        /// <summary>
        /// Hover, pressed, border, background, margin and separator colours are all mapped to the
        /// app palette so the whole menu stays dark.
        /// </summary>
        public override Color MenuItemSelected { get { return Colori.globottoneneutro; } }
        public override Color MenuItemSelectedGradientBegin { get { return Colori.globottoneneutro; } }
        public override Color MenuItemSelectedGradientEnd { get { return Colori.globottoneneutro; } }
        public override Color MenuItemBorder { get { return Colori.gloaccentoinfo; } }
        public override Color MenuItemPressedGradientBegin { get { return Colori.glotitlebar; } }
        public override Color MenuItemPressedGradientEnd { get { return Colori.glotitlebar; } }
        public override Color MenuBorder { get { return Colori.gloseparatore; } }
        public override Color ToolStripDropDownBackground { get { return Colori.glotitlebar; } }
        public override Color ImageMarginGradientBegin { get { return Colori.glotitlebar; } }
        public override Color ImageMarginGradientMiddle { get { return Colori.glotitlebar; } }
        public override Color ImageMarginGradientEnd { get { return Colori.glotitlebar; } }
        public override Color SeparatorDark { get { return Colori.gloseparatore; } }
        public override Color SeparatorLight { get { return Colori.gloseparatore; } }
    }

    /// <summary>
    /// Menu contestuale dell'area sistema che disegna il logo nella banda sinistra, allineato in basso.
    /// </summary>
    private sealed class MenuTrayConLogo : ContextMenuStrip
    {
        /// <summary>
        /// Set by costruiscitrayfnz when the logo file loads. It stays null otherwise, and then
        /// nothing extra is drawn.
        /// </summary>
        public Image? Logo;

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            // The normal menu is drawn first, and the logo is painted over its left padding band.
            base.OnPaint(e);
            if (Logo == null)
            {
                return;
            }
            // Il logo viene scalato sulla larghezza della banda sinistra, senza superare l'altezza del menu.
            int larghezzabanda = Padding.Left;
            // No left padding means no band, so the logo is not drawn.
            if (larghezzabanda <= 0)
            {
                return;
            }
            // Example: a 24-pixel band and a 100 by 400 logo give a height of 96. If the menu is
            // only 80 tall, the scale becomes 0.2, giving a 20 by 80 logo.
            float fattorebanda = (float)larghezzabanda / Logo.Width;
            int altezzalogo = (int)(Logo.Height * fattorebanda);
            if (altezzalogo > Height)
            {
                fattorebanda = (float)Height / Logo.Height;
                larghezzabanda = (int)(Logo.Width * fattorebanda);
                altezzalogo = (int)(Logo.Height * fattorebanda);
            }
            // The offset aligns the logo to the bottom edge, and it is clamped at 0 when the logo
            // is as tall as the menu.
            int offsety = Height - altezzalogo;
            if (offsety < 0)
            {
                offsety = 0;
            }
            e.Graphics.DrawImage(Logo, new Rectangle(0, offsety, larghezzabanda, altezzalogo));
        }
    }
}
