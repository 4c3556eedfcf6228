/*
 * Builds the modal WinForms dialogs for a password prompt, confirmation of incoming files,
 * file-name conflicts and the queue of pending sends. It also keeps a shared, lock-guarded
 * registry of deliveries that are still waiting for an outcome from their recipients, and handles
 * received network invitations and block-list version announcements. Each dialog gets its base
 * window from Comuni, adds its controls, and records the user's choice in local variables captured
 * by click handlers. It reads those variables once ShowDialog returns. The delivery registry
 * deletes a cut file's source only after every recipient of that source has resolved, and it
 * raises its events after releasing its lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BriroTia
{
    internal static class ComuniDialoghi
    {
        /// <summary>
        /// Returns the typed text when OK is pressed, or when Enter is pressed through
        /// AcceptButton. It returns null on Annulla, on Escape through CancelButton, or when the
        /// window is closed, so an empty string still means OK with an empty field.
        /// </summary>
        internal static string? CreaDialogoPasswordfnz(string titolo, string messaggio)
        {
            // The using declaration disposes the window and its child controls only after the
            // return expression has read campo.Text.
            using var finestra = Comuni.CreaFinestraBasefnz(titolo, 360, 160);
            var etichetta = new Label
            {
                Text = messaggio,
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                AutoSize = false,
                Location = new Point(16, 16),
                Size = new Size(328, 40)
            };
            var campo = new TextBox
            {
                UseSystemPasswordChar = true,
                BackColor = Colori.glosfondoinput,
                ForeColor = Colori.glotestoinput,
                Location = new Point(16, 60),
                Size = new Size(328, 24)
            };
            var pulsanteok = Comuni.CreaPulsanteDialogofnz("OK", Colori.globottoneprimario, 172, 96);
            var pulsanteannulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 252, 96);
            // A DialogResult on a button closes the modal window with that result when the button
            // is clicked, so these buttons need no Click handlers.
            pulsanteok.DialogResult = DialogResult.OK;
            pulsanteannulla.DialogResult = DialogResult.Cancel;
            finestra.AcceptButton = pulsanteok;
            finestra.CancelButton = pulsanteannulla;
            finestra.Controls.Add(etichetta);
            finestra.Controls.Add(campo);
            finestra.Controls.Add(pulsanteok);
            finestra.Controls.Add(pulsanteannulla);
            var esito = finestra.ShowDialog();
            return esito == DialogResult.OK ? campo.Text : null;
        }

        /// <summary>
        /// Returns true only when Accetta is clicked and, if a password is required, the verifier
        /// accepts it. Rifiuta, closing the window, or a third wrong password all return false.
        /// </summary>
        internal static bool CreaDialogoConfermaricezionefnz(
            string mittente,
            IReadOnlyList<(string Percorso, long Byte)> file,
            bool richiedepassword,
            Func<string, bool>? verificapasswordfnz)
        {
            using var finestra = Comuni.CreaFinestraBasefnz("File in arrivo", 380, 200);
            var etichettamittente = new Label
            {
                Text = "Da: " + mittente,
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                AutoSize = true,
                Location = new Point(16, 14),
                Font = new Font("Segoe UI", 9, FontStyle.Bold)
            };
            finestra.Controls.Add(etichettamittente);
            var elencofile = new ListBox
            {
                Location = new Point(16, 40),
                Size = new Size(348, Math.Min(file.Count, 6) * 18 + 6),
                BackColor = Colori.gloareascura,
                ForeColor = Colori.glotestoinput,
                BorderStyle = BorderStyle.FixedSingle
            };
            foreach (var voce in file)
            {
                elencofile.Items.Add(voce.Percorso + "  (" + formattadimensionefnz(voce.Byte) + ")");
            }
            finestra.Controls.Add(elencofile);
            // posizioney accumulates the vertical layout downward from the list. The password
            // section adds 18 + 30 + 20 = 68 px.
            var posizioney = elencofile.Bottom + 12;
            TextBox? campopassword = null;
            Label? etichettaerrore = null;
            if (richiedepassword)
            {
                var etichettapassword = new Label
                {
                    Text = "Password di abbinamento:",
                    ForeColor = Colori.glotestoetichette,
                    BackColor = Colori.gloareascura,
                    AutoSize = true,
                    Location = new Point(16, posizioney)
                };
                finestra.Controls.Add(etichettapassword);
                posizioney += 18;
                campopassword = new TextBox
                {
                    UseSystemPasswordChar = true,
                    BackColor = Colori.glosfondoinput,
                    ForeColor = Colori.glotestoinput,
                    Location = new Point(16, posizioney),
                    Size = new Size(348, 24)
                };
                finestra.Controls.Add(campopassword);
                posizioney += 30;
                etichettaerrore = new Label
                {
                    Text = "",
                    ForeColor = Colori.glostatoerrore,
                    BackColor = Colori.gloareascura,
                    AutoSize = true,
                    Location = new Point(16, posizioney)
                };
                finestra.Controls.Add(etichettaerrore);
                posizioney += 20;
            }
            var pulsanteaccetta = Comuni.CreaPulsanteDialogofnz("Accetta", Colori.globottoneprimario, 176, posizioney + 8);
            var pulsanterifiuta = Comuni.CreaPulsanteDialogofnz("Rifiuta", Colori.globottoneneutro, 264, posizioney + 8);
            finestra.Controls.Add(pulsanteaccetta);
            finestra.Controls.Add(pulsanterifiuta);
            // The client height is recomputed from the final layout, replacing the initial 200.
            // For example, with 2 files and no password the list bottom is 82, posizioney is 94,
            // the buttons sit at 102 and the height becomes 142.
            finestra.ClientSize = new Size(380, posizioney + 48);
            var accettato = false;
            var tentativi = 0;
            // accettato and tentativi are captured locals that persist across clicks. The method
            // reads accettato after ShowDialog returns.
            pulsanteaccetta.Click += (s, e) =>
            {
                if (richiedepassword)
                {
                    tentativi++;
                    // Both controls were created in the same richiedepassword branch, so they are
                    // not null here. A missing verifier counts as a wrong password, so acceptance
                    // is impossible without one.
                    if (verificapasswordfnz == null || !verificapasswordfnz(campopassword!.Text))
                    {
                        etichettaerrore!.Text = tentativi >= 3 ? "Troppi tentativi: trasferimento rifiutato." : "Password errata, riprova.";
                        // Clears the field after every failed attempt, so each retry starts empty.
                        campopassword!.Text = "";
                        if (tentativi >= 3)
                        {
                            accettato = false;
                            finestra.Close();
                        }
                        return;
                    }
                }
                accettato = true;
                finestra.Close();
            };
            pulsanterifiuta.Click += (s, e) =>
            {
                accettato = false;
                finestra.Close();
            };
            // Blocks until a handler calls Close or the user closes the window. In the second case
            // accettato keeps its initial false.
            finestra.ShowDialog();
            return accettato;
        }

        /// <summary>
        /// Returns the chosen action and whether it should apply to the following files of the same
        /// send. Closing the window without pressing a button yields Rinomina.
        /// </summary>
        internal static (ScelteConflittoFile Scelta, bool PerTutti) CreaDialogoConflittofilefnz(string nomefile)
        {
            using var finestra = Comuni.CreaFinestraBasefnz("File gia' esistente", 380, 190);
            var etichetta = new Label
            {
                Text = "Esiste gia' un file con questo nome nella cartella di destinazione:\n" + nomefile,
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                AutoSize = false,
                Location = new Point(16, 14),
                Size = new Size(348, 46)
            };
            finestra.Controls.Add(etichetta);
            var perTutti = new CheckBox
            {
                Text = "Applica a tutti i successivi file di questo invio",
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                AutoSize = true,
                Location = new Point(16, 66)
            };
            finestra.Controls.Add(perTutti);
            var pulsantesovrascrivi = Comuni.CreaPulsanteDialogofnz("Sovrascrivi", Colori.globottoneneutro, 16, 104);
            var pulsanterinomina = Comuni.CreaPulsanteDialogofnz("Rinomina", Colori.globottoneprimario, 104, 104);
            var pulsantesalta = Comuni.CreaPulsanteDialogofnz("Salta", Colori.globottoneneutro, 192, 104);
            finestra.Controls.Add(pulsantesovrascrivi);
            finestra.Controls.Add(pulsanterinomina);
            finestra.Controls.Add(pulsantesalta);
            // This initial value is what the caller receives when the dialog is dismissed from the
            // title bar.
            var scelta = ScelteConflittoFile.Rinomina;
            pulsantesovrascrivi.Click += (s, e) => { scelta = ScelteConflittoFile.Sovrascrivi; finestra.Close(); };
            pulsanterinomina.Click += (s, e) => { scelta = ScelteConflittoFile.Rinomina; finestra.Close(); };
            pulsantesalta.Click += (s, e) => { scelta = ScelteConflittoFile.Salta; finestra.Close(); };
            finestra.ShowDialog();
            return (scelta, perTutti.Checked);
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024 or the unit reaches GB, then prints at
        /// most one decimal using the current culture. For example, 1536 gives 1.5 KB and 1023
        /// gives 1023 B, while 5 TiB stays as 5120 GB. Negative counts never divide and stay in B.
        /// </summary>
        internal static string formattadimensionefnz(long byteconteggio)
        {
            string[] unita = { "B", "KB", "MB", "GB" };
            double valore = byteconteggio;
            int indice = 0;
            while (valore >= 1024 && indice < unita.Length - 1) { valore /= 1024; indice++; }
            return $"{valore:0.#} {unita[indice]}";
        }
    }

    /// <summary>
    /// Registry of sent files whose recipients have not yet reported an outcome. Every read and
    /// write of the list and the set happens under glolucchetto.
    /// </summary>
    internal static class ConsegneInAttesa
    {
        /// <summary>
        /// One pending delivery to one recipient. When Taglia is true, the source file is to be
        /// deleted once delivery is published.
        /// </summary>
        private sealed class Voce
        {
            internal string IdDestinatario = "";
            internal string NomeDestinatario = "";
            internal string Hash = "";
            internal string PercorsoOrigine = "";
            internal string Nome = "";
            internal bool Taglia;
        }

        private static readonly object glolucchetto = new();
        private static readonly List<Voce> glovoci = new();
        /// <summary>
        /// Source paths for which at least one recipient rejected the file. A path is removed from
        /// here when its last pending entry resolves.
        /// </summary>
        private static readonly HashSet<string> glooriginirifiutate = new();

        /// <summary>
        /// Arguments are file name, recipient name and reason text.
        /// </summary>
        internal static event Action<string, string, string>? AlProblemaConsegnafnz;
        /// <summary>
        /// Raised after an entry is added or removed, always outside the lock.
        /// </summary>
        internal static event Action? AlCambiofnz;

        internal static int ContaInConsegnafnz()
        {
            lock (glolucchetto) { return glovoci.Count; }
        }

        internal static int ContaInConsegnaTagliafnz()
        {
            lock (glolucchetto) { return glovoci.Count(v => v.Taglia); }
        }

        internal static void Aggiungifnz(string iddestinatario, string nomedestinatario, string hash, string percorsoorigine, string nome, bool taglia)
        {
            // Entries without a hash are never tracked, because the hash is half of the lookup
            // key.
            if (string.IsNullOrEmpty(hash)) return;
            lock (glolucchetto)
            {
                // A repeat of the same recipient and hash is ignored. Returning here leaves the
                // lock and raises no AlCambiofnz.
                if (glovoci.Any(v => v.IdDestinatario == iddestinatario && v.Hash == hash)) return;
                glovoci.Add(new Voce
                {
                    IdDestinatario = iddestinatario,
                    NomeDestinatario = nomedestinatario,
                    Hash = hash,
                    PercorsoOrigine = percorsoorigine,
                    Nome = nome,
                    Taglia = taglia
                });
            }
            AlCambiofnz?.Invoke();
        }

        /// <summary>
        /// Looks up the entry by recipient and hash, and returns silently if there is none. A
        /// rejected outcome marks the source path. The source is deleted only when no other entry
        /// for the same path remains, the entry was a cut, no recipient rejected, and this final
        /// outcome is "pubblicato". For example, if a file is cut to A and B and A publishes, B is
        /// still pending and nothing is deleted; when B then publishes, the file is deleted. If A
        /// had rejected instead, the mark survives until B resolves and no deletion happens.
        /// </summary>
        internal static void GestisciEsitofnz(string idricevente, string hash, string esito)
        {
            var nome = "";
            var nomedest = "";
            var rifiutato = false;
            var rimossoqualcosa = false;
            lock (glolucchetto)
            {
                var voce = glovoci.FirstOrDefault(v => v.IdDestinatario == idricevente && v.Hash == hash);
                if (voce == null) return;
                nome = voce.Nome;
                nomedest = voce.NomeDestinatario;
                var origine = voce.PercorsoOrigine;
                var taglia = voce.Taglia;
                // Any outcome string other than "rifiutato" simply removes the entry.
                if (esito == "rifiutato") { glooriginirifiutate.Add(origine); rifiutato = true; }
                glovoci.Remove(voce);
                rimossoqualcosa = true;
                // The rejection mark is cleared here so that a later delivery from the same path
                // starts unmarked.
                if (!glovoci.Any(v => v.PercorsoOrigine == origine))
                {
                    var segnatorifiutato = glooriginirifiutate.Contains(origine);
                    glooriginirifiutate.Remove(origine);
                    if (taglia && !segnatorifiutato && esito == "pubblicato") cancellaoriginefnz(origine);
                }
            }
            // Events are raised after the lock is released, so handlers may call back into this
            // class. A rejection also reports the file and recipient.
            if (rimossoqualcosa) AlCambiofnz?.Invoke();
            if (rifiutato) AlProblemaConsegnafnz?.Invoke(nome, nomedest, "rifiutato dal destinatario");
        }

        /// <summary>
        /// A deletion failure is caught and logged with its message rather than propagated. Success
        /// is logged as well.
        /// </summary>
        private static void cancellaoriginefnz(string percorsoorigine)
        {
            try
            {
                System.IO.File.Delete(percorsoorigine);
                LogDiagnostico.Scrivifnz("Trasferimento", "taglia (cancellazione origine a pubblicazione)", "OK", percorsoorigine);
            }
            catch (Exception errore)
            {
                LogDiagnostico.Scrivifnz("Trasferimento", "taglia (cancellazione origine a pubblicazione)", "ERRORE", percorsoorigine + ": " + errore.Message);
            }
        }
    }

    internal static class DialogoCodaInvii
    {
        /// <summary>
        /// Shows the pending sends, refreshing every two seconds. Retry and remove act on the
        /// selected row by looking up its entry Id in the voci snapshot.
        /// </summary>
        internal static void MostraSchermatafnz(IWin32Window? proprietario)
        {
            using var finestra = Comuni.CreaFinestraBasefnz("Invii in sospeso", 460, 380);
            var elenco = new ListBox
            {
                Dock = DockStyle.Fill,
                BackColor = Colori.gloareascura,
                ForeColor = Colori.glotestoinput,
                BorderStyle = BorderStyle.FixedSingle
            };
            var etichettavuoto = new Label
            {
                Text = "Nessun invio in coda.",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                Visible = false
            };
            var etichettastato = new Label
            {
                Text = "",
                Dock = DockStyle.Bottom,
                Height = 20,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Colori.glonotasecondaria,
                BackColor = Colori.gloareascura,
                Padding = new Padding(6, 0, 0, 0)
            };
            var piede = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 44,
                BackColor = Colori.glotitlebar
            };
            var pulsanteritenta = Comuni.CreaPulsanteDialogofnz("Ritenta ora", Colori.globottoneprimario, 10, 8);
            pulsanteritenta.Width = 110;
            var pulsanterimuovi = Comuni.CreaPulsanteDialogofnz("Rimuovi", Colori.glostatoerrore, 128, 8);
            pulsanterimuovi.Width = 90;
            var pulsanterichiudi = Comuni.CreaPulsanteDialogofnz("Chiudi", Colori.globottoneneutro, 360, 8);
            pulsanterichiudi.Width = 90;
            piede.Controls.Add(pulsanteritenta);
            piede.Controls.Add(pulsanterimuovi);
            piede.Controls.Add(pulsanterichiudi);
            finestra.Controls.Add(elenco);
            finestra.Controls.Add(etichettavuoto);
            finestra.Controls.Add(etichettastato);
            finestra.Controls.Add(piede);
            finestra.Controls.Add(Comuni.CreaPiedipaginafnz());
            // voci matches the list rows by position. The buttons index into it, so it must always
            // be replaced together with the Items.
            var voci = new List<VoceCodaInvio>();
            void aggiornaelencofnz()
            {
                // The selected position is saved because Items.Clear resets SelectedIndex to -1.
                var indiceselezionato = elenco.SelectedIndex;
                voci = CodaInviiSospesi.ElencoInAttesafnz();
                elenco.Items.Clear();
                foreach (var voce in voci)
                {
                    // The maximum is read from the current settings, so a settings change shows up
                    // on the next refresh.
                    var max = Impostazioni.Correntifnz().CodaTentativiMax;
                    elenco.Items.Add($"{voce.NomeDestinatario} - {voce.File.Count} file - " +
                        $"tentativo {voce.TentativiFalliti}/{max}");
                }
                // When the queue is empty, the list is replaced by the centered "Nessun invio in
                // coda." label.
                etichettavuoto.Visible = voci.Count == 0;
                elenco.Visible = voci.Count > 0;
                // Selection is restored by position, not by Id. After an entry disappears, a
                // different entry may end up selected, and if the list shrank below the index
                // nothing is selected.
                if (indiceselezionato >= 0 && indiceselezionato < elenco.Items.Count) elenco.SelectedIndex = indiceselezionato;
            }
            void aggiornaabilitazionifnz()
            {
                var selezionato = elenco.SelectedIndex >= 0;
                pulsanteritenta.Enabled = selezionato;
                pulsanterimuovi.Enabled = selezionato;
            }
            elenco.SelectedIndexChanged += (s, e) => aggiornaabilitazionifnz();
            pulsanteritenta.Click += (s, e) =>
            {
                // Guards against a selection that is out of step with the snapshot.
                if (elenco.SelectedIndex < 0 || elenco.SelectedIndex >= voci.Count) return;
                var nome = voci[elenco.SelectedIndex].NomeDestinatario;
                // A false return is reported to the user as a retry already in progress for that
                // recipient.
                var avviato = CodaInviiSospesi.RitentaOrafnz(voci[elenco.SelectedIndex].Id);
                etichettastato.Text = avviato ? "Ritentativo avviato per " + nome + "..." : "Ritentativo gia' in corso per " + nome + "...";
            };
            pulsanterimuovi.Click += (s, e) =>
            {
                if (elenco.SelectedIndex < 0 || elenco.SelectedIndex >= voci.Count) return;
                CodaInviiSospesi.RimuoviDallaCodafnz(voci[elenco.SelectedIndex].Id);
                // Refreshes at once after removal instead of waiting for the next timer tick.
                aggiornaelencofnz();
                aggiornaabilitazionifnz();
            };
            pulsanterichiudi.Click += (s, e) => finestra.Close();
            finestra.CancelButton = pulsanterichiudi;
            // A WinForms timer ticks on the UI thread, so its handler can update controls
            // directly. It is stopped and disposed when the window closes.
            var timeraggiornamento = new System.Windows.Forms.Timer { Interval = 2000 };
            timeraggiornamento.Tick += (s, e) => { aggiornaelencofnz(); aggiornaabilitazionifnz(); };
            finestra.FormClosed += (s, e) => { timeraggiornamento.Stop(); timeraggiornamento.Dispose(); };
            aggiornaelencofnz();
            aggiornaabilitazionifnz();
            timeraggiornamento.Start();
            finestra.ShowDialog(proprietario);
        }
    }

    /// <summary>
    /// Invitation data passed to InvitoRicevuto handlers.
    /// </summary>
    internal sealed class DettaglioInvitoRicevuto
    {
        internal string IdRete { get; set; } = "";
        internal string NomeRete { get; set; } = "";
        internal bool RichiedePasswordIngresso { get; set; }
        internal string IdDispositivoMittente { get; set; } = "";
        internal string NomeDispositivoMittente { get; set; } = "";
        internal string IpMittente { get; set; } = "";
        /// <summary>
        /// The address used for verification, which is the sender IP or, when that is empty, the
        /// server IP carried in the announcement.
        /// </summary>
        internal string IpVerifica { get; set; } = "";
    }

    internal static class DiscoveryInvito
    {
        internal static event Action<DettaglioInvitoRicevuto>? InvitoRicevuto;

        internal static void GestisciInvitoRicevutofnz(MessaggioAnnuncio messaggio, string ipmittente)
        {
            // Invitations for networks that are locally blocked for invitations are dropped
            // without any reply to the sender.
            if (RetiBloccateLocali.EBloccataperinvitofnz(messaggio.IdRete)) return;
            // The sender is told "inAttesa" before the event is raised, so the reply does not
            // depend on whether anyone handles the invitation.
            Discovery.InviaEsitoInvitofnz(ipmittente, messaggio.IdRete, messaggio.NomeRete, "inAttesa");
            InvitoRicevuto?.Invoke(new DettaglioInvitoRicevuto
            {
                IdRete = messaggio.IdRete,
                NomeRete = messaggio.NomeRete,
                RichiedePasswordIngresso = messaggio.RichiedePasswordIngresso,
                IdDispositivoMittente = messaggio.IdDispositivo,
                NomeDispositivoMittente = messaggio.NomeDispositivo,
                IpMittente = ipmittente,
                IpVerifica = !string.IsNullOrEmpty(ipmittente) ? ipmittente : messaggio.IpServerReale
            });
        }

        /// <summary>
        /// Refreshes a network's block list when the announced version is newer than the local one.
        /// For example, local 4 against announced 5 triggers a fetch, while local 5 against
        /// announced 5 does nothing. Nothing happens when no local network matches or when this
        /// device is the active server for it.
        /// </summary>
        internal static void VerificaVersioneBlocchifnz(string idrete, string nomerete, int versioneannunciata, string ipserver)
        {
            // The match is by Id when both ids are non-empty, otherwise by name. So a local
            // network with an empty Id is matched by name even when idrete is given.
            var rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => !string.IsNullOrEmpty(idrete) && !string.IsNullOrEmpty(r.Id) ? r.Id == idrete : r.Nome == nomerete);
            if (rete == null || RuoloServer.EAttivofnz(rete.Nome)) return;
            if (rete.VersioneBlocchi >= versioneannunciata) return;
            // The fetch runs on the thread pool without being awaited. A null result leaves the
            // local blocks unchanged.
            Task.Run(() =>
            {
                var lista = Reti.RichiediListaBlocchifnz(ipserver, rete.Id);
                if (lista != null) Reti.ImpostaBlocchiRicevutifnz(rete, lista.Value.Item1, lista.Value.Item2);
            });
        }
    }

    /// <summary>
    /// JSON message that reports the outcome of a network invitation. The attributes map each
    /// property to its camelCase wire name, and Tipo defaults to "esitoInvito" to identify the
    /// message kind.
    /// </summary>
    internal sealed class EsitoInvitoRete
    {
        [JsonPropertyName("tipo")]
        public string Tipo { get; set; } = "esitoInvito";

        [JsonPropertyName("idRete")]
        public string IdRete { get; set; } = "";

        [JsonPropertyName("nomeRete")]
        public string NomeRete { get; set; } = "";

        [JsonPropertyName("idDispositivo")]
        public string IdDispositivo { get; set; } = "";

        [JsonPropertyName("nomeDispositivo")]
        public string NomeDispositivo { get; set; } = "";

        [JsonPropertyName("esito")]
        public string Esito { get; set; } = "";
    }
}
