/*
 * Keeps the application's settings as one cached object, read from a JSON file in the data
 * folder's "cfg" subfolder and written back atomically. It also builds the modal settings window
 * that edits that object. Correntifnz loads the file on first use through caricafnz, and every
 * later call returns the same instance. The window edits that shared instance in place when the
 * user saves, then writes the file and asks the DDNS and bootstrap code to refresh for the active
 * network. PolicyOrigineEffettivafnz lets a network's own policy override the global choice about
 * the source file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace BriroTia
{
    internal static class Impostazioni
    {
        /// <summary>
        /// Passed to ShowScrollBar as wBar. The Win32 value 0 selects the window's horizontal
        /// scroll bar, which is what the Shown handler hides.
        /// </summary>
        private const int glosbhorz = 0x0000;
        /// <summary>
        /// Native user32 call, used only from the window's Shown handler, where a failure is caught
        /// and logged.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ShowScrollBar(IntPtr hWnd, int wBar, [MarshalAs(UnmanagedType.Bool)] bool bShow);

        /// <summary>
        /// Lock shared by the first load in caricafnz and by Salvafnz, so a save cannot serialize
        /// the object while another thread is still filling it from disk.
        /// </summary>
        private static readonly Object glolucchettoimpostazioni = new Object();
        /// <summary>
        /// Cached settings. This stays null until caricafnz runs, and after that it is never set
        /// back to null.
        /// </summary>
        private static ContenutoImpostazioniCfg? gloimpostazioni = null;
        /// <summary>
        /// Returns the shared cached instance, not a copy. Any caller that changes it changes it
        /// for the whole process, and the change reaches disk only after Salvafnz.
        /// </summary>
        internal static ContenutoImpostazioniCfg Correntifnz()
        {
            caricafnz();
            return gloimpostazioni!;
        }
        /// <summary>
        /// Resolves the copy/cut policy for the source file. A network found by exact name with a
        /// policy other than Eredita decides: Taglia gives Taglia, and any other value gives Copia.
        /// A null or empty name, an unknown network or Eredita all fall back to the global setting.
        /// </summary>
        internal static PolicyOrigineFile PolicyOrigineEffettivafnz(string nomerete)
        {
            if (string.IsNullOrEmpty(nomerete) == false)
            {
                // Name matching is exact and case-sensitive. If two networks share a name, the
                // first one in the sorted list wins.
                Rete? retecorrispondente = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
                if (retecorrispondente != null && retecorrispondente.PolicyOrigineFileRete != PolicyOrigineFileRete.Eredita)
                    return retecorrispondente.PolicyOrigineFileRete == PolicyOrigineFileRete.Taglia ? PolicyOrigineFile.Taglia : PolicyOrigineFile.Copia;
            }
            // The global setting is read through Correntifnz, so this also triggers the first load
            // when needed.
            return Correntifnz().PolicyOrigineFile;
        }
        /// <summary>
        /// Writes the cached object as indented JSON, with enums as numbers because no converter is
        /// set. Any error, including one from the atomic write, is caught and logged, and the
        /// caller never sees it.
        /// </summary>
        internal static void Salvafnz()
        {
            // The same path is built in caricafnz and SalvaInternofnz. All three must stay
            // identical, or the settings will be saved to a file that is never read back.
            string percorsocfg = Path.Combine(Path.Combine(Comuni.CartellaDatifnz(), "cfg"), "cfg_impostazioni_BriroTia.json");
            try { lock (glolucchettoimpostazioni) { string testojson = System.Text.Json.JsonSerializer.Serialize(gloimpostazioni, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }); PersistenzaFile.ScriviTestoAtomicofnz(percorsocfg, testojson); } } catch (Exception eccezione) { LogDiagnostico.Scrivifnz("Impostazioni", "salvataggio cfg impostazioni", "ERRORE", eccezione.Message); }
        }
        /// <summary>
        /// Builds and shows the settings window as a modal dialog. Each control starts from the
        /// cached settings, except autostart, which reads the real Windows state, and the DDNS
        /// fields, which come from Ddns. Nothing is written until Salva is clicked, so closing or
        /// cancelling leaves the settings unchanged.
        /// </summary>
        internal static void MostraSchermatafnz(IWin32Window proprietario, string nomereteattiva)
        {
            ContenutoImpostazioniCfg cfg = Correntifnz();
            // Two-column layout. The right column starts at 16 + 380 + 116 = 512, and the window
            // is 512 + 380 + 16 = 908 pixels wide.
            int xsinistra = 16;
            int larghezzacolonna = 380;
            int xdestra = xsinistra + larghezzacolonna + 116;
            int larghezzafinestra = xdestra + larghezzacolonna + 16;

            using (Form finestra = Comuni.CreaFinestraBasefnz("Impostazioni", larghezzafinestra, 700))
            {
                // y and ydestra are the running vertical positions of the left and right columns.
                // Each one only ever moves down as controls are added.
                int y = 14; int ydestra = 14;

                //// Cartella destinazione
                y = Comuni.AggiungiIntestazionesezionefnz(finestra, "Trasferimento file", y, xsinistra);
                Comuni.AggiungiEtichettafnz(finestra, "Cartella destinazione:", y, xsinistra); y += 20;
                // Read-only, so a path can only come from the folder browser. What the user types
                // never reaches the saved value.
                TextBox campocartella = new TextBox { Text = cfg.CartellaDestinazione, ReadOnly = true, BackColor = Colori.glosfondoinput, ForeColor = Colori.glotestoinput, Location = new Point(xsinistra, y), Size = new Size(larghezzacolonna - 80, 24) };
                Button pulsantesfoglia = new Button { Text = "...", BackColor = Colori.globottoneneutro, ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(xsinistra + larghezzacolonna - 76, y), Size = new Size(38, 24) }; pulsantesfoglia.FlatAppearance.BorderSize = 0;
                pulsantesfoglia.Click += (s, e) => { using (FolderBrowserDialog dialogo = new FolderBrowserDialog { Description = "Seleziona cartella di destinazione", SelectedPath = campocartella.Text }) { if (dialogo.ShowDialog(finestra) == DialogResult.OK) campocartella.Text = dialogo.SelectedPath; } };
                Button pulsanteapri = new Button { Text = "Apri", BackColor = Colori.globottoneneutro, ForeColor = System.Drawing.Color.White, FlatStyle = FlatStyle.Flat, Location = new Point(xsinistra + larghezzacolonna - 34, y), Size = new Size(34, 24) }; pulsanteapri.FlatAppearance.BorderSize = 0;
                pulsanteapri.Click += (s, e) => { Comuni.ApriCartellafnz(finestra, campocartella.Text); };
                finestra.Controls.Add(campocartella); finestra.Controls.Add(pulsantesfoglia); finestra.Controls.Add(pulsanteapri);
                y += 34;

                Comuni.AggiungiEtichettafnz(finestra, "Se il nome file esiste gia':", y, xsinistra); y += 20;
                // The index is cast both ways to and from PolicyDuplicati, so the order of these
                // three labels must match the order of that enum's values. The same holds for the
                // origin and confirmation combos below.
                ComboBox comboduplicati = Comuni.AggiungiComboboxfnz(finestra, y, new[] { "Rinomina automaticamente", "Sovrascrivi", "Chiedi ogni volta" }, (int)cfg.PolicyDuplicati, xsinistra, larghezzacolonna); y += 34;
                Comuni.AggiungiEtichettafnz(finestra, "Dopo invio riuscito, il file di origine:", y, xsinistra); y += 20;
                ComboBox comboorigine = Comuni.AggiungiComboboxfnz(finestra, y, new[] { "Resta (copia)", "Viene cancellato (taglia)" }, (int)cfg.PolicyOrigineFile, xsinistra, larghezzacolonna); y += 34;
                Comuni.AggiungiEtichettafnz(finestra, "Conferma ricezione file:", y, xsinistra); y += 20;
                ComboBox combomodalitaconferma = Comuni.AggiungiComboboxfnz(finestra, y, new[] { "Richiede sempre password", "Conferma semplice", "Automatica (nessuna conferma)" }, (int)cfg.ModalitaConferma, xsinistra, larghezzacolonna); y += 34;
                Comuni.AggiungiEtichettafnz(finestra, "Se il destinatario non e' raggiungibile:", y, xsinistra); y += 20;
                // Boolean stored as an index. 0 means queue and retry, and 1 means fail at once.
                // The save handler converts it back by comparing with 1.
                ComboBox comboirraggiungibile = Comuni.AggiungiComboboxfnz(finestra, y, new[] { "Accoda e ritenta automaticamente", "Fallisce subito" }, cfg.FallisceSeIrraggiungibile ? 1 : 0, xsinistra, larghezzacolonna); y += 34;
                Comuni.AggiungiEtichettafnz(finestra, "Tentativi massimi coda:", y, xsinistra); Comuni.AggiungiEtichettafnz(finestra, "Intervallo ritentativo (secondi):", y, xsinistra + 174); y += 20;
                // The spinners limit attempts to 1 to 100 and the interval to 5 to 3600 seconds. A
                // stored value outside these ranges is handled by AggiungiSpinnerfnz.
                NumericUpDown numerotentativi = Comuni.AggiungiSpinnerfnz(finestra, y, xsinistra, 1, 100, cfg.CodaTentativiMax); NumericUpDown numerointervallo = Comuni.AggiungiSpinnerfnz(finestra, y, xsinistra + 174, 5, 3600, cfg.CodaIntervalloSecondi); y += 36;

                //// Generali
                y = Comuni.AggiungiSeparatorefnz(finestra, y, xsinistra, larghezzacolonna);
                y = Comuni.AggiungiIntestazionesezionefnz(finestra, "Generali", y, xsinistra);
                CheckBox spuntanotifiche = Comuni.AggiungiCheckboxfnz(finestra, "Notifiche attive", y, cfg.NotificheAttive, xsinistra, 0); y += 24;
                // The initial state is AvvioWindows.StatoAttivofnz(), not cfg.Autostart, so the
                // box shows the real startup registration even if the saved flag has drifted.
                CheckBox spuntaautostart = Comuni.AggiungiCheckboxfnz(finestra, "Avvio automatico con Windows", y, AvvioWindows.StatoAttivofnz(), xsinistra, 0); y += 24;
                // Long labels get a column width and may wrap. That is why y grows by the
                // control's real Height plus 6 instead of a fixed step.
                CheckBox spuntaavviaridotto = Comuni.AggiungiCheckboxfnz(finestra, "Avvia ridotto a icona (solo al primo avvio dopo l'accensione del PC)", y, cfg.AvviaRidottoTray, xsinistra, larghezzacolonna); y += spuntaavviaridotto.Height + 6;
                CheckBox spuntachiusuratray = Comuni.AggiungiCheckboxfnz(finestra, "Chiusura riduce a icona area notifica (invece di uscire)", y, cfg.ChiusuraMinimizzaTray, xsinistra, larghezzacolonna); y += spuntachiusuratray.Height + 6;
                CheckBox spuntariduzionetray = Comuni.AggiungiCheckboxfnz(finestra, "Riduci a icona nell'area di notifica (invece della barra applicazioni)", y, cfg.RiduzioneMinimizzaTray, xsinistra, larghezzacolonna); y += spuntariduzionetray.Height + 6;
                CheckBox spuntasyncinternet = Comuni.AggiungiCheckboxfnz(finestra, "Ricerca automatica anche su internet (oltre alla rete locale)", y, cfg.SyncInternetAttivo, xsinistra, larghezzacolonna); y += spuntasyncinternet.Height + 6;
                CheckBox spuntacontrolliviamigliore = Comuni.AggiungiCheckboxfnz(finestra, "Cerca automaticamente la via migliore durante l'invio", y, cfg.ControlliViaMiglioreAttivi, xsinistra, larghezzacolonna); y += spuntacontrolliviamigliore.Height + 6;
                // The history button is right-aligned in the left column at x = 16 + 380 - 118 =
                // 278, and 2 pixels higher so it lines up with the checkbox.
                CheckBox spuntacronologia = Comuni.AggiungiCheckboxfnz(finestra, "Cronologia trasferimenti attiva", y, cfg.CronologiaAttiva, xsinistra, 0); Button pulsantecronologia = Comuni.CreaPulsanteDialogofnz("Vedi cronologia...", Colori.globottoneneutro, xsinistra + larghezzacolonna - 118, y - 2);
                pulsantecronologia.Width = 118; finestra.Controls.Add(pulsantecronologia);
                pulsantecronologia.Click += (s, e) => { Cronologia.MostraSchermatafnz(finestra); };
                y += 30;

                //// Colonna destra: failover, bootstrap, ddns
                ControlliAvanzati controlliavanzati = costruiscibloccobootstrapeddnsfnz(finestra, cfg, xdestra, larghezzacolonna, ref ydestra);

                //// Piu' alta tra le sezioni: la finestra deve poterle contenere entrambe senza sovrapposizioni
                int yfinale = Math.Max(y, ydestra);

                // Centres the two buttons. With a width of 908, xpulsanti = (908 - 168) / 2 = 370,
                // and Annulla sits 88 pixels further, at 458.
                int xpulsanti = (larghezzafinestra - 168) / 2;
                Button pulsantesalva = Comuni.CreaPulsanteDialogofnz("Salva", Colori.globottoneprimario, xpulsanti, yfinale);
                Button pulsanteannulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, xpulsanti + 88, yfinale);
                // Enter triggers Salva, including its validation, and Esc triggers Annulla.
                finestra.AcceptButton = pulsantesalva; finestra.CancelButton = pulsanteannulla;
                finestra.Controls.Add(pulsantesalva); finestra.Controls.Add(pulsanteannulla);

                //// Se il contenuto sforerebbe lo schermo si attiva lo scroll automatico
                int altezzacontenuto = yfinale + Comuni.gloaltezzapiedipagina + 42;
                // The available height is the working area of the screen under the cursor, minus
                // 60. For example, a 1040-pixel working area gives 980, and content of 1100 then
                // turns on scrolling with a 980-pixel client height.
                int altezzaschermo = Screen.FromPoint(Cursor.Position).WorkingArea.Height - 60;
                bool servescroll = altezzacontenuto > altezzaschermo;
                finestra.AutoScroll = servescroll;
                if (servescroll) finestra.AutoScrollMinSize = new Size(0, altezzacontenuto);
                // With scrolling on, the width grows by the vertical scroll bar, so the 908-pixel
                // layout does not get squeezed and show a horizontal bar.
                int larghezzafinestraeffettiva = larghezzafinestra + (servescroll ? SystemInformation.VerticalScrollBarWidth : 0);
                // The client height is the screen limit when scrolling and the full content height
                // otherwise.
                finestra.ClientSize = new Size(larghezzafinestraeffettiva, servescroll ? altezzaschermo : altezzacontenuto);
                finestra.Controls.Add(Comuni.CreaPiedipaginafnz());

                // AutoScroll can still show a horizontal bar. Once the handle exists it is hidden
                // through the native call, and any error is only logged.
                finestra.Shown += (s, e) => { try { ShowScrollBar(finestra.Handle, glosbhorz, false); } catch (Exception eccezione) { LogDiagnostico.Scrivifnz("Impostazioni", "barra di scorrimento orizzontale", "ERRORE", eccezione.Message); } };

                // Save order matters. Validation runs first and returns before any field is
                // touched. The shared cfg is then changed in place, the file is written, and only
                // after that are the DDNS credentials stored and DDNS and bootstrap refreshed for
                // the active network, so they read the new values.
                pulsantesalva.Click += (s, e) =>
                {
                    // Bootstrap cannot be enabled with a blank or whitespace-only URL. The message
                    // box has no owner window, and the window stays open.
                    if (controlliavanzati.SpuntaBootstrap.Checked && string.IsNullOrWhiteSpace(controlliavanzati.CampoUrlBootstrap.Text))
                    { Messaggio.Avviso(null, "Inserire l'URL dell'endpoint bootstrap oppure disattivare il bootstrap Aruba.", "Impostazioni"); return; }
                    // Enum fields are cast straight from SelectedIndex. This relies on the combo
                    // label order matching the enum order.
                    cfg.CartellaDestinazione = campocartella.Text; cfg.PolicyDuplicati = (PolicyDuplicati)comboduplicati.SelectedIndex; cfg.PolicyOrigineFile = (PolicyOrigineFile)comboorigine.SelectedIndex; cfg.ModalitaConferma = (ModalitaConfermaRicezione)combomodalitaconferma.SelectedIndex; cfg.FallisceSeIrraggiungibile = comboirraggiungibile.SelectedIndex == 1; cfg.CodaTentativiMax = (int)numerotentativi.Value; cfg.CodaIntervalloSecondi = (int)numerointervallo.Value;
                    // The Windows startup registration is applied right away, before the file is
                    // saved, and cfg.Autostart mirrors the checkbox.
                    cfg.NotificheAttive = spuntanotifiche.Checked; AvvioWindows.Impostafnz(spuntaautostart.Checked); cfg.Autostart = spuntaautostart.Checked; cfg.AvviaRidottoTray = spuntaavviaridotto.Checked; cfg.ChiusuraMinimizzaTray = spuntachiusuratray.Checked; cfg.RiduzioneMinimizzaTray = spuntariduzionetray.Checked; cfg.SyncInternetAttivo = spuntasyncinternet.Checked; cfg.ControlliViaMiglioreAttivi = spuntacontrolliviamigliore.Checked; cfg.CronologiaAttiva = spuntacronologia.Checked;
                    cfg.PuoFareDaServerCandidatura = controlliavanzati.SpuntaCandidaturaServer.Checked; cfg.PrioritaCandidaturaServer = (int)controlliavanzati.NumeroPrioritaCandidatura.Value;
                    // The URL is trimmed before it is stored. The validation above uses
                    // IsNullOrWhiteSpace, so a URL that is only spaces never gets this far while
                    // enabled.
                    cfg.BootstrapAbilitato = controlliavanzati.SpuntaBootstrap.Checked; cfg.BootstrapUrlEndpoint = controlliavanzati.CampoUrlBootstrap.Text.Trim(); cfg.BootstrapSogliaScadenzaSecondi = (int)controlliavanzati.NumeroSogliaBootstrap.Value;
                    // DDNS values are not stored in cfg. They go to Ddns.ImpostaCredenzialifnz
                    // exactly as typed, without trimming.
                    Salvafnz(); Ddns.ImpostaCredenzialifnz(controlliavanzati.SpuntaDdns.Checked, controlliavanzati.CampoHostnameDdns.Text, controlliavanzati.CampoNomeUtenteDdns.Text, controlliavanzati.CampoPasswordDdns.Text, controlliavanzati.CampoServerPersonalizzatoDdns.Text); Ddns.AggiornaPerReteAttivafnz(nomereteattiva); Bootstrap.AggiornaPerReteAttivafnz(nomereteattiva); LogDiagnostico.Scrivifnz("Impostazioni", "salvataggio da schermata", "OK", ""); finestra.Close();
                };
                // Closes without saving. The controls were only ever read from cfg, so no change
                // remains.
                pulsanteannulla.Click += (s, e) => finestra.Close();
                // Blocks until the window closes. The using block then disposes the form and every
                // control added to it.
                finestra.ShowDialog(proprietario);
            }
        }

        /// <summary>
        /// Holds the right-column controls built by costruiscibloccobootstrapeddnsfnz, so the save
        /// handler can read their values. Every field is assigned by that method before it returns.
        /// </summary>
        internal sealed class ControlliAvanzati
        {
            internal CheckBox SpuntaCandidaturaServer = null!; internal NumericUpDown NumeroPrioritaCandidatura = null!;
            internal CheckBox SpuntaBootstrap = null!; internal TextBox CampoUrlBootstrap = null!; internal NumericUpDown NumeroSogliaBootstrap = null!;
            internal CheckBox SpuntaDdns = null!; internal TextBox CampoHostnameDdns = null!; internal TextBox CampoNomeUtenteDdns = null!; internal TextBox CampoPasswordDdns = null!; internal TextBox CampoServerPersonalizzatoDdns = null!;
        }

        /// <summary>
        /// Lazy load with double-checked locking, so only the first caller reads the file. It makes
        /// up to 5 attempts, 40 ms apart, and logs only the last failure. A JSON "null" is turned
        /// into an exception and retried too. If every attempt fails, defaults are used, and the
        /// default file is written only when no file existed, so an unreadable existing file is not
        /// overwritten.
        /// </summary>
        private static void caricafnz() { if (gloimpostazioni != null) return; lock (glolucchettoimpostazioni) { if (gloimpostazioni != null) return; string percorsocfg = Path.Combine(Path.Combine(Comuni.CartellaDatifnz(), "cfg"), "cfg_impostazioni_BriroTia.json"); bool esistecfg = File.Exists(percorsocfg); if (esistecfg) { int tentativi = 0; while (gloimpostazioni == null && tentativi < 5) { try { gloimpostazioni = System.Text.Json.JsonSerializer.Deserialize<ContenutoImpostazioniCfg>(File.ReadAllText(percorsocfg)) ?? throw new System.Text.Json.JsonException("cfg impostazioni vuota (null)"); } catch (Exception eccezione) { tentativi++; if (tentativi >= 5) LogDiagnostico.Scrivifnz("Impostazioni", "lettura cfg impostazioni", "ERRORE", eccezione.Message); else Thread.Sleep(40); } } } if (gloimpostazioni == null) { gloimpostazioni = new ContenutoImpostazioniCfg { CartellaDestinazione = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "DorlaFenShare") }; if (esistecfg == false) SalvaInternofnz(); } } }
        /// <summary>
        /// Same serialization as Salvafnz but without taking the lock, because it is only called
        /// from caricafnz while that lock is already held.
        /// </summary>
        private static void SalvaInternofnz() { string percorsocfg = Path.Combine(Path.Combine(Comuni.CartellaDatifnz(), "cfg"), "cfg_impostazioni_BriroTia.json"); try { string testojson = System.Text.Json.JsonSerializer.Serialize(gloimpostazioni, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }); PersistenzaFile.ScriviTestoAtomicofnz(percorsocfg, testojson); } catch (Exception eccezione) { LogDiagnostico.Scrivifnz("Impostazioni", "salvataggio cfg impostazioni", "ERRORE", eccezione.Message); } }

        /// <summary>
        /// Adds the failover, bootstrap and DDNS sections to the right column. It advances
        /// posizioneydestra through ref, so the caller can compare the final height with the left
        /// column.
        /// </summary>
        private static ControlliAvanzati costruiscibloccobootstrapeddnsfnz(Form finestra, ContenutoImpostazioniCfg cfg, int xdestra, int larghezzacolonna, ref int posizioneydestra)
        {
            ControlliAvanzati controlli = new ControlliAvanzati();

            posizioneydestra = Comuni.AggiungiIntestazionesezionefnz(finestra, "Failover automatico server", posizioneydestra, xdestra);
            controlli.SpuntaCandidaturaServer = Comuni.AggiungiCheckboxfnz(finestra, "Questo dispositivo puo' fare da server se quello in uso cade", posizioneydestra, cfg.PuoFareDaServerCandidatura, xdestra, larghezzacolonna);
            posizioneydestra += controlli.SpuntaCandidaturaServer.Height + 6;
            Comuni.AggiungiEtichettafnz(finestra, "Priorita' candidatura (1 = prova per primo, 10 = ultimo):", posizioneydestra, xdestra); posizioneydestra += 20;
            // The priority spinner accepts 1 to 10 and is enabled only while the candidature
            // checkbox is ticked, both at start and through the CheckedChanged handler below.
            controlli.NumeroPrioritaCandidatura = Comuni.AggiungiSpinnerfnz(finestra, posizioneydestra, xdestra, 1, 10, cfg.PrioritaCandidaturaServer); controlli.NumeroPrioritaCandidatura.Enabled = cfg.PuoFareDaServerCandidatura;
            controlli.SpuntaCandidaturaServer.CheckedChanged += (s, e) => { controlli.NumeroPrioritaCandidatura.Enabled = controlli.SpuntaCandidaturaServer.Checked; };
            posizioneydestra += 40;

            posizioneydestra = Comuni.AggiungiSeparatorefnz(finestra, posizioneydestra, xdestra, larghezzacolonna);
            posizioneydestra = Comuni.AggiungiIntestazionesezionefnz(finestra, "Bootstrap Aruba (opzionale)", posizioneydestra, xdestra);
            // With width 0 the label is not given a column width, so a fixed 26-pixel step
            // follows.
            controlli.SpuntaBootstrap = Comuni.AggiungiCheckboxfnz(finestra, "Abilitato", posizioneydestra, cfg.BootstrapAbilitato, xdestra, 0); posizioneydestra += 26;
            Comuni.AggiungiEtichettafnz(finestra, "URL endpoint:", posizioneydestra, xdestra); posizioneydestra += 20;
            // The URL field starts disabled when bootstrap is off, and its enabled state then
            // follows the checkbox.
            controlli.CampoUrlBootstrap = new TextBox { Text = cfg.BootstrapUrlEndpoint, Enabled = cfg.BootstrapAbilitato, BackColor = Colori.glosfondoinput, ForeColor = Colori.glotestoinput, Location = new Point(xdestra, posizioneydestra), Size = new Size(larghezzacolonna, 24) };
            finestra.Controls.Add(controlli.CampoUrlBootstrap);
            controlli.SpuntaBootstrap.CheckedChanged += (s, e) => { controlli.CampoUrlBootstrap.Enabled = controlli.SpuntaBootstrap.Checked; };
            posizioneydestra += 34;
            Comuni.AggiungiEtichettafnz(finestra, "Soglia scadenza scheda (secondi):", posizioneydestra, xdestra); posizioneydestra += 20;
            // The threshold is limited to 30 to 3600 seconds. The stored default is 300.
            controlli.NumeroSogliaBootstrap = Comuni.AggiungiSpinnerfnz(finestra, posizioneydestra, xdestra, 30, 3600, cfg.BootstrapSogliaScadenzaSecondi);
            posizioneydestra += 40;

            // DDNS values come from Ddns.Correntifnz(), a separate configuration, not from
            // ContenutoImpostazioniCfg.
            ContenutoDdnsCfg ddnsdati = Ddns.Correntifnz();
            posizioneydestra = Comuni.AggiungiSeparatorefnz(finestra, posizioneydestra, xdestra, larghezzacolonna);
            posizioneydestra = Comuni.AggiungiIntestazionesezionefnz(finestra, "DDNS (raggiungibilita' da internet)", posizioneydestra, xdestra);
            // Unlike the bootstrap fields, the DDNS text fields below stay editable whether or not
            // this box is ticked.
            controlli.SpuntaDdns = Comuni.AggiungiCheckboxfnz(finestra, "Abilitato", posizioneydestra, ddnsdati.Abilitato, xdestra, 0); posizioneydestra += 26;
            Comuni.AggiungiEtichettafnz(finestra, "Hostname (es. nome.duckdns.org):", posizioneydestra, xdestra); posizioneydestra += 20;
            controlli.CampoHostnameDdns = new TextBox { Text = ddnsdati.Hostname, BackColor = Colori.glosfondoinput, ForeColor = Colori.glotestoinput, Location = new Point(xdestra, posizioneydestra), Size = new Size(larghezzacolonna, 24) }; finestra.Controls.Add(controlli.CampoHostnameDdns); posizioneydestra += 34;
            Comuni.AggiungiEtichettafnz(finestra, "Nome utente:", posizioneydestra, xdestra); posizioneydestra += 20;
            controlli.CampoNomeUtenteDdns = new TextBox { Text = ddnsdati.NomeUtente, BackColor = Colori.glosfondoinput, ForeColor = Colori.glotestoinput, Location = new Point(xdestra, posizioneydestra), Size = new Size(larghezzacolonna, 24) }; finestra.Controls.Add(controlli.CampoNomeUtenteDdns); posizioneydestra += 34;
            Comuni.AggiungiEtichettafnz(finestra, "Password / token:", posizioneydestra, xdestra); posizioneydestra += 20;
            // The password field is filled from Ddns.PasswordPerCampofnz() and shows masked
            // characters.
            controlli.CampoPasswordDdns = new TextBox { Text = Ddns.PasswordPerCampofnz(), UseSystemPasswordChar = true, BackColor = Colori.glosfondoinput, ForeColor = Colori.glotestoinput, Location = new Point(xdestra, posizioneydestra), Size = new Size(larghezzacolonna, 24) }; finestra.Controls.Add(controlli.CampoPasswordDdns); posizioneydestra += 34;
            Comuni.AggiungiEtichettafnz(finestra, "Server aggiornamento personalizzato (facoltativo):", posizioneydestra, xdestra); posizioneydestra += 20;
            controlli.CampoServerPersonalizzatoDdns = new TextBox { Text = ddnsdati.ServerPersonalizzato, BackColor = Colori.glosfondoinput, ForeColor = Colori.glotestoinput, Location = new Point(xdestra, posizioneydestra), Size = new Size(larghezzacolonna, 24) }; finestra.Controls.Add(controlli.CampoServerPersonalizzatoDdns); posizioneydestra += 40;

            return controlli;
        }
    }
    /// <summary>
    /// Persisted settings. The JSON keys are fixed by JsonPropertyName, and a key missing from the
    /// file keeps the initializer default shown here. Renaming a key drops the saved value for
    /// existing users. ChiudiAlCompletamento is not edited by the window, but it survives saves
    /// because the same instance is serialized again.
    /// </summary>
    internal sealed class ContenutoImpostazioniCfg
    {
        [JsonPropertyName("cartelladestinazione")] public string CartellaDestinazione { get; set; } = "";
        /// <summary>
        /// No initializer, so the enum's zero value is the default. It is also stored as a number,
        /// so reordering the enum changes the meaning of saved files.
        /// </summary>
        [JsonPropertyName("policyduplicati")] public PolicyDuplicati PolicyDuplicati { get; set; }
        [JsonPropertyName("policyoriginefile")] public PolicyOrigineFile PolicyOrigineFile { get; set; }
        [JsonPropertyName("notificheattive")] public bool NotificheAttive { get; set; } = true;
        [JsonPropertyName("autostart")] public bool Autostart { get; set; }
        [JsonPropertyName("avviaridottotray")] public bool AvviaRidottoTray { get; set; }
        [JsonPropertyName("chiusuraminimizzatray")] public bool ChiusuraMinimizzaTray { get; set; } = true;
        [JsonPropertyName("riduzioneminimizzatray")] public bool RiduzioneMinimizzaTray { get; set; } = true;
        [JsonPropertyName("syncinternetattivo")] public bool SyncInternetAttivo { get; set; }
        [JsonPropertyName("modalitaconferma")] public ModalitaConfermaRicezione ModalitaConferma { get; set; } = ModalitaConfermaRicezione.Semplice;
        [JsonPropertyName("fallisceseirraggiungibile")] public bool FallisceSeIrraggiungibile { get; set; }
        /// <summary>
        /// Defaults are 10 attempts and 60 seconds, both inside the window's spinner ranges of 1 to
        /// 100 and 5 to 3600.
        /// </summary>
        [JsonPropertyName("codatentativimax")] public int CodaTentativiMax { get; set; } = 10;
        [JsonPropertyName("codaintervallosecondi")] public int CodaIntervalloSecondi { get; set; } = 60;
        [JsonPropertyName("bootstrapabilitato")] public bool BootstrapAbilitato { get; set; }
        [JsonPropertyName("bootstrapurlendpoint")] public string BootstrapUrlEndpoint { get; set; } = "";
        [JsonPropertyName("bootstrapsogliascadenzasecondi")] public int BootstrapSogliaScadenzaSecondi { get; set; } = 300;
        [JsonPropertyName("cronologiaattiva")] public bool CronologiaAttiva { get; set; } = true;
        [JsonPropertyName("puofaredaservercandidatura")] public bool PuoFareDaServerCandidatura { get; set; }
        /// <summary>
        /// The default of 5 falls in the middle of the 1 to 10 range allowed by the window.
        /// </summary>
        [JsonPropertyName("prioritacandidaturaserver")] public int PrioritaCandidaturaServer { get; set; } = 5;
        [JsonPropertyName("chiudialcompletamento")] public bool ChiudiAlCompletamento { get; set; }
        [JsonPropertyName("controllieviamiglioreattivi")] public bool ControlliViaMiglioreAttivi { get; set; } = true;
    }

    /// <summary>
    /// One history entry. Every field, including the date and time and the outcome, is stored as
    /// plain text under snake_case keys, with an empty string by default.
    /// </summary>
    internal sealed class VoceCronologia
    {
        [JsonPropertyName("data_ora")] public string DataOra { get; set; } = "";
        [JsonPropertyName("direzione")] public string Direzione { get; set; } = "";
        [JsonPropertyName("dispositivo")] public string Dispositivo { get; set; } = "";
        [JsonPropertyName("rete")] public string Rete { get; set; } = "";
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("esito")] public string Esito { get; set; } = "";
    }
}
