/*
 * Builds small modal pickers for the network screens. Two of them show a dark list with one row
 * per item and map the chosen row back to the caller's list. The third takes a server address,
 * either typed or filled in from recently heard devices. All three build their list with
 * creaelencofnz and their OK/Annulla buttons with aggiungipulsantifnz. The OK handler runs a check
 * that writes the result into a captured local only when it accepts the input. So any other way of
 * closing leaves that local at null or -1, and the caller gets null.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BriroTia;

// Dialoghi di scelta delle schermate di rete: un dispositivo da bloccare, una rete scoperta da
// bloccare, il server da interrogare a mano. null se annullato.
internal static class ReteDialoghiScelta
{
    internal static string? CreaDialogoScegliDispositivofnz(IWin32Window proprietario, List<DispositivoCatalogo> dispositivi)
    {
        // Each row label is built from the device's name and id, together with the full list of
        // name and id pairs.
        List<(string Nome, string Id)> coppie = dispositivi.Select(d => (d.Nome, d.Id)).ToList();
        int indice = scegliindicefnz(proprietario, "Blocca dispositivo", "Dispositivo da bloccare:", "Dispositivo",
            dispositivi.Select(d => Comuni.NomeConCodicefnz(d.Nome, d.Id, coppie)).ToList());
        // Rows are added in the same order as dispositivi, so the row index is also the list
        // index. The -1 from a cancelled dialog becomes null.
        return indice < 0 ? null : dispositivi[indice].Id;
    }

    internal static ReteScoperta? CreaDialogoScegliReteScopertafnz(IWin32Window proprietario, List<ReteScoperta> reti)
    {
        int indice = scegliindicefnz(proprietario, "Blocca rete", "Rete da bloccare:", "Rete", reti.Select(r => r.NomeVisualizzato).ToList());
        // The same index mapping applies here: row i is reti[i], and -1 means nothing was chosen.
        return indice < 0 ? null : reti[indice];
    }

    // Indirizzo (host o IPv4, senza porta) scritto o scelto tra i dispositivi sentiti di recente.
    internal static string? CreaDialogoServermanualefnz(IWin32Window proprietario, List<(string nome, string ip)> trovati)
    {
        // Stays null unless OK accepts a non-empty address.
        string? risultato = null;
        using Form finestra = Comuni.CreaFinestraBasefnz("Server manuale", 360, 300);
        // y is the running top edge of each control. Traced: label at 14, text box at 34, second
        // label at 66, list at 86 (130 high), buttons at 226. The client height then becomes 226 +
        // 42 = 268.
        int y = 14;
        Comuni.AggiungiEtichettafnz(finestra, "Indirizzo del server (nome host o IPv4):", y, 16);
        y += 20;
        TextBox campoindirizzo = new TextBox
        {
            BackColor = Colori.glosfondoinput,
            ForeColor = Colori.glotestoinput,
            Location = new Point(16, y),
            Size = new Size(328, 24),
        };
        finestra.Controls.Add(campoindirizzo);
        y += 32;
        Comuni.AggiungiEtichettafnz(finestra, "Dispositivi sentiti di recente:", y, 16);
        y += 20;
        ListView elenco = creaelencofnz(y, 328, 130, "Dispositivo", "Indirizzo");
        foreach ((string nome, string ip) in trovati)
        {
            // The address is kept in Tag so that a selection can copy it straight into the text
            // box.
            ListViewItem voce = new ListViewItem(nome) { Tag = ip };
            voce.SubItems.Add(ip);
            elenco.Items.Add(voce);
        }
        // Choosing a row overwrites whatever was typed, but the field stays editable afterwards.
        elenco.SelectedIndexChanged += (_, _) =>
        {
            if (elenco.SelectedItems.Count > 0) campoindirizzo.Text = (string)elenco.SelectedItems[0].Tag!;
        };
        finestra.Controls.Add(elenco);
        y += 140;
        aggiungipulsantifnz(finestra, y, () =>
        {
            string indirizzo = campoindirizzo.Text.Trim();
            // La porta non va indicata: l'interrogazione usa sempre la 47900.
            int duepunti = indirizzo.LastIndexOf(':');
            if (duepunti > 0) indirizzo = indirizzo.Substring(0, duepunti);
            if (indirizzo.Length == 0)
            {
                // Returning false keeps the dialog open so the user can correct the field.
                Messaggio.Avviso(null, "Inserire l'indirizzo del server.", "BriroTia");
                return false;
            }
            risultato = indirizzo;
            return true;
        });
        finestra.ShowDialog(proprietario);
        return risultato;
    }

    // Elenco scuro con una voce per riga: indice della voce scelta, -1 se annullato.
    private static int scegliindicefnz(IWin32Window proprietario, string titolo, string etichetta, string colonna, List<string> voci)
    {
        // Stays -1 unless the OK check accepts a selected row.
        int risultato = -1;
        using Form finestra = Comuni.CreaFinestraBasefnz(titolo, 360, 260);
        Comuni.AggiungiEtichettafnz(finestra, etichetta, 14, 16);
        ListView elenco = creaelencofnz(34, 328, 170, colonna);
        foreach (string voce in voci)
        {
            elenco.Items.Add(new ListViewItem(voce));
        }
        // The first row starts selected, so OK works at once on a non-empty list. On an empty list
        // OK shows the warning instead.
        if (elenco.Items.Count > 0) elenco.Items[0].Selected = true;
        finestra.Controls.Add(elenco);
        // The buttons sit under the list: 34 + 170 = 204, plus a 10 pixel gap, gives 214.
        aggiungipulsantifnz(finestra, 214, () =>
        {
            if (elenco.SelectedIndices.Count == 0)
            {
                Messaggio.Avviso(null, "Selezionare una voce dall'elenco.", "BriroTia");
                return false;
            }
            risultato = elenco.SelectedIndices[0];
            return true;
        });
        // A double-click goes through the OK button, so the same check applies. AcceptButton is
        // set by the call above, which is why this line must come after it.
        elenco.DoubleClick += (_, _) => ((Button)finestra.AcceptButton!).PerformClick();
        finestra.ShowDialog(proprietario);
        return risultato;
    }

    private static ListView creaelencofnz(int posizioney, int larghezza, int altezza, params string[] colonne)
    {
        ListView elenco = new()
        {
            View = View.Details, FullRowSelect = true, MultiSelect = false, HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = Colori.gloareascura, ForeColor = Colori.glotestoinput, BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(16, posizioney), Size = new Size(larghezza, altezza),
        };
        foreach (string colonna in colonne)
        {
            // Columns share the width by integer division: 328 over two columns gives 164 each,
            // and a single column takes all 328.
            elenco.Columns.Add(colonna, larghezza / colonne.Length);
        }
        Comuni.ApplicaTemaScuroIntestazionefnz(elenco);
        return elenco;
    }

    // OK / Annulla: OK chiude solo se la conferma accetta i dati inseriti.
    private static void aggiungipulsantifnz(Form finestra, int posizioney, Func<bool> confermafnz)
    {
        Button ok = Comuni.CreaPulsanteDialogofnz("OK", Colori.globottoneprimario, 172, posizioney);
        Button annulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 252, posizioney);
        finestra.AcceptButton = ok;
        finestra.CancelButton = annulla;
        finestra.Controls.Add(ok);
        finestra.Controls.Add(annulla);
        // The client height follows the buttons, 42 pixels below their top: 214 + 42 = 256 for the
        // single-list pickers.
        finestra.ClientSize = new Size(360, posizioney + 42);
        ok.Click += (_, _) =>
        {
            // The window closes from OK only when the check returns true. Annulla never runs the
            // check.
            if (confermafnz()) finestra.Close();
        };
    }
}
