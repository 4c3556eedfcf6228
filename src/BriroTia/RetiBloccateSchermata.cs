/*
 * Builds and shows a modal dialog that lists the locally blocked networks. From it the user can
 * permanently block a discovered network or remove the selected block. Every change goes through
 * RetiBloccateLocali, and the list is then rebuilt from Elencofnz.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BriroTia;

internal static class RetiBloccateSchermata
{
    internal static void MostraFinestrafnz(IWin32Window proprietario)
    {
        using var finestra = Comuni.CreaFinestraBasefnz("Reti bloccate", 420, 300);
        // y is the running top position of each row of controls. It goes 14, 38, 216 and 252, so
        // the client area ends up 266 pixels high.
        int y = 14;
        Comuni.AggiungiEtichettafnz(finestra, "Reti da cui questo dispositivo non riceve piu' inviti automatici (elenco locale, non condiviso).", y, 16);
        y += 24;

        var elencoReti = new ListView
        {
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = Colori.gloareascura,
            ForeColor = Colori.glotestoinput,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(16, y),
            Size = new Size(388, 170)
        };
        elencoReti.Columns.Add("Rete", 268);
        elencoReti.Columns.Add("Blocco", 120);
        Comuni.ApplicaTemaScuroIntestazionefnz(elencoReti, righenative: false);
        finestra.Controls.Add(elencoReti);
        y += 178;

        var pulsanteBloccaRete = Comuni.CreaPulsanteDialogofnz("Blocca rete...", Colori.globottoneprimario, 16, y); pulsanteBloccaRete.Width = 110;
        var pulsanteSbloccaRete = Comuni.CreaPulsanteDialogofnz("Sblocca", Colori.glostatoerrore, 134, y);
        var pulsanteChiudiRete = Comuni.CreaPulsanteDialogofnz("Chiudi", Colori.globottoneneutro, 324, y);
        finestra.Controls.Add(pulsanteBloccaRete);
        finestra.Controls.Add(pulsanteSbloccaRete);
        finestra.Controls.Add(pulsanteChiudiRete);
        // Setting CancelButton lets the Esc key close the dialog just like the Chiudi button.
        finestra.CancelButton = pulsanteChiudiRete;
        y += 36;
        finestra.ClientSize = new Size(420, y + 14);

        // This local function captures elencoReti and is called again after each block or unblock
        // to redraw the list from the saved data.
        void aggiorna()
        {
            elencoReti.Items.Clear();
            foreach (var blocco in RetiBloccateLocali.Elencofnz())
            {
                // The Tag keeps the network ID, because the unblock handler reads the ID from here
                // and not from the displayed name.
                var item = new ListViewItem(blocco.NomeRete) { Tag = blocco.IdRete };
                item.SubItems.Add(blocco.Scadenza is null ? "permanente" : $"temporaneo (fino {blocco.Scadenza.Value:dd/MM HH:mm})");
                elencoReti.Items.Add(item);
            }
        }
        aggiorna();

        pulsanteBloccaRete.Click += (_, _) =>
        {
            // Networks that are already blocked, including those still inside a temporary
            // cooldown, are left out of the choices. This check can also delete expired blocks as
            // a side effect.
            var candidate = RuoloServer.RetiScoperteElencofnz().Where(r => !RetiBloccateLocali.EBloccataperinvitofnz(r.Id)).ToList();
            if (candidate.Count == 0)
            {
                Messaggio.Info(finestra, "Nessuna rete scoperta disponibile da bloccare (nessuna trovata per ora, o gia' tutte bloccate).", "BriroTia");
                return;
            }
            var scelta = ReteDialoghiScelta.CreaDialogoScegliReteScopertafnz(finestra, candidate);
            if (scelta is null)
            {
                return;
            }
            RetiBloccateLocali.BloccaPermanentefnz(scelta.Id, scelta.Nome);
            aggiorna();
        };

        pulsanteSbloccaRete.Click += (_, _) =>
        {
            if (elencoReti.SelectedItems.Count == 0)
            {
                return;
            }
            // With MultiSelect off, at most one row is selected, and its Tag always holds the
            // string set in aggiorna.
            RetiBloccateLocali.Sbloccafnz((string)elencoReti.SelectedItems[0].Tag!);
            aggiorna();
        };

        pulsanteChiudiRete.Click += (_, _) => finestra.Close();

        finestra.Controls.Add(Comuni.CreaPiedipaginafnz());
        // The dialog stays open until closed, and the using declaration disposes the window once
        // ShowDialog returns.
        finestra.ShowDialog(proprietario);
    }
}
