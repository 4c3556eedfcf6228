/*
 * Shows a modal dialog with a network's blocked devices, where the user can block a device already
 * seen on the network or unblock the selected one. Each row shows the catalogue name for a blocked
 * id, or the raw id if the catalogue has no match. Every change goes through Reti and then
 * rebuilds the list.
 */
namespace BriroTia;

internal static class BlocchiSchermata
{
    internal static void MostraFinestrafnz(IWin32Window? proprietario, Rete rete)
    {
        using Form finestra = Comuni.CreaFinestraBasefnz("Blocchi ingresso - " + rete.Nome, 420, 300);
        // Running vertical offset: each row adds its height so controls stack, and the final value
        // sets the client height.
        int y = 14;
        Comuni.AggiungiEtichettafnz(finestra, "Dispositivi bloccati: non possono entrare nella rete ne' ricevere inviti automatici.", y, 16); y += 24;
        ListView elencoblocchi = new()
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = Colori.gloareascura, ForeColor = Colori.glotestoinput, BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(16, y), Size = new Size(388, 170),
        };
        elencoblocchi.Columns.Add("Dispositivo", 388);
        Comuni.ApplicaTemaScuroIntestazionefnz(elencoblocchi);
        finestra.Controls.Add(elencoblocchi);
        y += 178;
        Button pulsanteblocca = Comuni.CreaPulsanteDialogofnz("Blocca...", Colori.globottoneprimario, 16, y);
        Button pulsantesblocca = Comuni.CreaPulsanteDialogofnz("Sblocca", Colori.glostatoerrore, 104, y);
        Button pulsantechiudi = Comuni.CreaPulsanteDialogofnz("Chiudi", Colori.globottoneneutro, 324, y);
        finestra.Controls.Add(pulsanteblocca);
        finestra.Controls.Add(pulsantesblocca);
        finestra.Controls.Add(pulsantechiudi);
        // Escape triggers Chiudi.
        finestra.CancelButton = pulsantechiudi;
        y += 36;
        // The height is the last row offset plus a 14-pixel bottom margin.
        finestra.ClientSize = new Size(420, y + 14);
        // Rebuilds every row and reloads the catalogue on each call. The Tag keeps the id, so
        // unblocking works even when a name is displayed.
        void Riempi()
        {
            elencoblocchi.Items.Clear();
            List<DispositivoCatalogo> catalogo = RuoloServer.CatalogoRetefnz(rete.Nome);
            foreach (string id in rete.DispositiviBloccati)
            {
                // Falls back to the id when the catalogue has no device with it.
                string nome = catalogo.FirstOrDefault(d => d.Id == id)?.Nome ?? id;
                elencoblocchi.Items.Add(new ListViewItem(nome) { Tag = id });
            }
        }
        Riempi();
        pulsanteblocca.Click += (s, e) =>
        {
            // Candidates are catalogue devices not yet blocked. With none, an info message appears
            // and no chooser opens.
            List<DispositivoCatalogo> candidati = RuoloServer.CatalogoRetefnz(rete.Nome)
                .Where(d => !rete.DispositiviBloccati.Contains(d.Id)).ToList();
            if (candidati.Count == 0)
            {
                Messaggio.Info(finestra, "Nessun dispositivo disponibile da bloccare (nessuno ancora visto su questa rete, o gia' tutti bloccati).", "BriroTia");
                return;
            }
            string? id = ReteDialoghiScelta.CreaDialogoScegliDispositivofnz(finestra, candidati);
            // A null result means the chooser was cancelled.
            if (id == null) return;
            Reti.BloccaDispositivofnz(rete, id);
            Riempi();
        };
        pulsantesblocca.Click += (s, e) =>
        {
            // MultiSelect is off, so at most one row is selected, and with none the click does
            // nothing.
            if (elencoblocchi.SelectedItems.Count == 0) return;
            string id = (string)elencoblocchi.SelectedItems[0].Tag!;
            Reti.SbloccaDispositivofnz(rete, id);
            Riempi();
        };
        pulsantechiudi.Click += (s, e) => finestra.Close();
        finestra.Controls.Add(Comuni.CreaPiedipaginafnz());
        // Blocks until closed; the using declaration then disposes the form.
        finestra.ShowDialog(proprietario);
    }
}
