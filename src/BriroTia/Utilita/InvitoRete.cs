/*
 * Shows a non-modal window that lists invite outcomes while a discovery search runs on a road for
 * the active network. Results from Discovery.EsitoInvitoRicevuto are filtered to this network,
 * moved to the UI thread, and create or update one row per device id. A 1 s timer and the
 * selection decide whether the renew button is enabled. Closing the window stops the timer,
 * unsubscribes and disposes the window. The search starts only after the window is shown and
 * subscribed, so early outcomes are not lost.
 */
using System.Net.Sockets;
using System.Text.Json;

namespace BriroTia;

// Finestra degli inviti alla rete per i dispositivi scoperti sulla strada e non ancora membri
internal static class InvitoSchermata
{
    /// <summary>
    /// Example: a row marked "inAttesa" at t=0 enables the button from t=10 s, up to 1 s later
    /// because of the timer tick.
    /// </summary>
    private const int gloattesarinnovosecondi = 10; // attesa minima tra un rinnovo invito e il successivo

    // Finestra di monitoraggio degli inviti: l'elenco si aggiorna non appena arriva un esito
    // (EsitoInvitoRicevuto); il pulsante per rinnovare la richiesta di accesso a una riga e' attivo
    // solo se l'invito non e' concluso e sono passati almeno gloattesarinnovosecondi dall'ultimo
    // stato "in attesa" o dall'ultimo rinnovo.
    internal static void MostraFinestrafnz(IWin32Window proprietario, Strada strada, Rete reteattiva)
    {
        Form finestra = Comuni.CreaFinestraBasefnz("Inviti in corso - " + reteattiva.Nome, 460, 300);

        int y = 14;
        Comuni.AggiungiEtichettafnz(finestra, "Ricerca sulla strada " + Strade.Etichettafnz(strada.Tipo) + " in corso: dispositivi trovati con l'app, non ancora nella rete, ricevono un invito automatico.", y, 16);
        y += 40;

        ListView elencoinviti = new()
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = Colori.gloareascura,
            ForeColor = Colori.glotestoinput,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(16, y),
            Size = new Size(428, 170)
        };
        elencoinviti.Columns.Add("Dispositivo", 268);
        elencoinviti.Columns.Add("Stato", 160);
        Comuni.ApplicaTemaScuroIntestazionefnz(elencoinviti, false, null, true);
        finestra.Controls.Add(elencoinviti);
        y += 178;

        Button pulsanterinnova = Comuni.CreaPulsanteDialogofnz("Rinnova richiesta", Colori.globottoneprimario, 220, y);
        pulsanterinnova.Width = 150;
        Button pulsantechiudi = Comuni.CreaPulsanteDialogofnz("Chiudi", Colori.globottoneneutro, 372, y);
        pulsanterinnova.Enabled = false;
        finestra.Controls.AddRange(new Control[] { pulsanterinnova, pulsantechiudi });

        // Riabilita periodicamente il pulsante Rinnova in base alla riga correntemente selezionata
        System.Windows.Forms.Timer timerabilitazione = new() { Interval = 1000 };
        timerabilitazione.Tick += (_, _) => aggiornaabilitazionepulsantefnz();
        timerabilitazione.Start();
        elencoinviti.SelectedIndexChanged += (_, _) => aggiornaabilitazionepulsantefnz();
        Discovery.EsitoInvitoRicevuto += osservatoreesito;

        void aggiornaabilitazionepulsantefnz()
        {
            // Each item's Tag holds its RigaInvito.
            RigaInvito? riga = elencoinviti.SelectedItems.Count > 0 ? (RigaInvito?)elencoinviti.SelectedItems[0].Tag : null;
            pulsanterinnova.Enabled = riga != null && !riga.Concluso && (DateTime.Now - riga.UltimoInAttesa).TotalSeconds >= gloattesarinnovosecondi;
        }

        // L'evento arriva dal thread del listener: marshaling sul thread UI
        void osservatoreesito(EsitoInvitoRete esito, string ip)
        {
            // Matches by id when both ids are non-empty, otherwise by name; the whole || test
            // picks which branch of the ?: is used.
            if (string.IsNullOrEmpty(esito.IdRete) || string.IsNullOrEmpty(reteattiva.Id)
                ? esito.NomeRete != reteattiva.Nome
                : esito.IdRete != reteattiva.Id)
            {
                return;
            }
            if (finestra.InvokeRequired)
            {
                // Calls itself again on the UI thread, where the filter is checked again and the
                // row update runs.
                finestra.BeginInvoke(() => osservatoreesito(esito, ip));
                return;
            }
            if (finestra.IsDisposed) { return; }
            // At most one row per device id; a new device gets a row with an empty status, filled
            // in just below.
            ListViewItem? riga = elencoinviti.Items.Cast<ListViewItem>().FirstOrDefault(v => ((RigaInvito)v.Tag!).IdDispositivo == esito.IdDispositivo);
            if (riga == null)
            {
                RigaInvito nuova = new() { Ip = ip, IdDispositivo = esito.IdDispositivo };
                riga = new ListViewItem(esito.NomeDispositivo) { Tag = nuova };
                riga.SubItems.Add("");
                elencoinviti.Items.Add(riga);
            }
            RigaInvito cella = (RigaInvito)riga.Tag!;
            cella.Ip = ip;
            // Any outcome other than accettato or rifiutato is shown as "in attesa". Concluso is
            // recomputed each time, so a later non-final outcome reopens the row.
            riga.SubItems[1].Text = esito.Esito switch
            {
                "accettato" => "accettato",
                "rifiutato" => "rifiutato",
                _ => "in attesa"
            };
            cella.Concluso = esito.Esito is "accettato" or "rifiutato";
            // Only the exact value "inAttesa" restarts the wait. A new row whose first outcome is
            // something else keeps DateTime.MinValue, so its button is enabled at once.
            if (esito.Esito == "inAttesa")
            {
                cella.UltimoInAttesa = DateTime.Now;
            }
            aggiornaabilitazionepulsantefnz();
        }

        pulsanterinnova.Click += (_, _) =>
        {
            if (elencoinviti.SelectedItems.Count == 0) { return; }
            RigaInvito riga = (RigaInvito)elencoinviti.SelectedItems[0].Tag!;
            Discovery.RinnovaInvitofnz(riga.Ip, reteattiva.Nome);
            // Renewing restarts the 10 s wait, so the button stays disabled until it ends.
            riga.UltimoInAttesa = DateTime.Now;
            aggiornaabilitazionepulsantefnz();
        };
        pulsantechiudi.Click += (_, _) => finestra.Close();

        finestra.FormClosed += (_, _) =>
        {
            timerabilitazione.Stop();
            timerabilitazione.Dispose();
            Discovery.EsitoInvitoRicevuto -= osservatoreesito;
            finestra.Dispose();
        };
        finestra.Show(proprietario);

        // Avvia la ricerca dei dispositivi sulla strada per la rete attiva
        Discovery.RicercaSuStradafnz(strada, reteattiva.Nome);
    }
}

/// <summary>
/// Holds the state of one list row: where to send a renewal, the device id used to match outcomes,
/// and the data that controls the renew button.
/// </summary>
internal sealed class RigaInvito
{
    internal string Ip { get; set; } = "";
    internal string IdDispositivo { get; set; } = "";
    internal DateTime UltimoInAttesa { get; set; }
    internal bool Concluso { get; set; }
}
