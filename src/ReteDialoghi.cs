/*
 * Builds modal WinForms dialogs for network settings: creating a network, joining a discovered
 * one, renaming, changing the entry password and choosing what happens to the source file after
 * sending. Each method stacks controls top to bottom with a running y offset through the Comuni
 * helpers. It then wires OK to validate, store the result in a captured local and close the form.
 * Any other way out leaves that local null, which is how callers tell cancellation from a choice.
 */
using System.Drawing;
using System.Windows.Forms;

namespace BriroTia;

internal static class ReteDialoghi
{
    // null se annullato
    internal static
    (string nome, bool richiedepasswordingresso, string password, bool richiedepasswordtrasferimento,
        bool predefinita, PolicyOrigineFileRete policy)? CreaDialogoNuovaretefnz(IWin32Window proprietario)
    {
        (string nome, bool richiedepasswordingresso, string password, bool richiedepasswordtrasferimento,
            bool predefinita, PolicyOrigineFileRete)? risultato = null;
        using Form finestra = Comuni.CreaFinestraBasefnz("Nuova rete", 360, 350);

        // Layout trace: label 14, name box 34, entry checkbox 66, password box 90, transfer
        // checkbox 122, default checkbox 148, label 178, combo 198, buttons 238, client height
        // 280.
        int y = 14;
        Comuni.AggiungiEtichettafnz(finestra, "Nome rete:", y, 16);
        y += 20;
        TextBox camponome = new TextBox
        {
            BackColor = Colori.glosfondoinput,
            ForeColor = Colori.glotestoinput,
            Location = new Point(16, y),
            Size = new Size(328, 24),
        };
        finestra.Controls.Add(camponome);
        y += 32;

        CheckBox spuntapasswordingresso = Comuni.AggiungiCheckboxfnz(finestra, "Richiedi password di ingresso", y, false, 16);
        y += 24;
        TextBox campopassword = new TextBox
        {
            UseSystemPasswordChar = true,
            Enabled = false,
            BackColor = Colori.glosfondoinput,
            ForeColor = Colori.glotestoinput,
            Location = new Point(16, y),
            Size = new Size(328, 24),
        };
        finestra.Controls.Add(campopassword);
        // The password box starts disabled and follows the checkbox; its text is still returned as
        // typed when the box is unchecked.
        spuntapasswordingresso.CheckedChanged += (_, _) =>
        {
            campopassword.Enabled = spuntapasswordingresso.Checked;
        };
        y += 32;

        CheckBox spuntapasswordtrasferimento = Comuni.AggiungiCheckboxfnz(
            finestra,
            "Richiedi password ad ogni trasferimento",
            y,
            false,
            16);
        y += 26;

        CheckBox spuntapredefinita = Comuni.AggiungiCheckboxfnz(finestra, "Usa sempre questa rete (predefinita)", y, false);
        y += 30;

        Comuni.AggiungiEtichettafnz(finestra, "Dopo invio riuscito, il file di origine:", y, 16);
        y += 20;
        // The selected index is cast straight to PolicyOrigineFileRete at OK, so item order must
        // match the enum's numbering; index 0 is preselected.
        ComboBox comboorigine = Comuni.AggiungiComboboxfnz(finestra, y,
            new[] { "Usa impostazione base", "Resta (copia)", "Viene cancellato (taglia)" }, 0, 16, 328);
        y += 40;

        Button ok = Comuni.CreaPulsanteDialogofnz("OK", Colori.globottoneprimario, 172, y);
        Button annulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 252, y);
        // Enter triggers OK's click, so it runs the same validation.
        finestra.AcceptButton = ok;
        finestra.CancelButton = annulla;
        finestra.Controls.Add(ok);
        finestra.Controls.Add(annulla);
        // Height comes from the last y, replacing the size passed to CreaFinestraBasefnz.
        finestra.ClientSize = new Size(360, y + 42);

        ok.Click += (_, _) =>
        {
            // Returning before Close leaves risultato unset; whitespace-only names are rejected,
            // accepted names are trimmed and passwords are not.
            if (string.IsNullOrWhiteSpace(camponome.Text))
            {
                Messaggio.Avviso(null, "Inserire un nome per la rete.", "BriroTia");
                return;
            }

            if (spuntapasswordingresso.Checked && campopassword.Text.Length == 0)
            {
                Messaggio.Avviso(null, "Inserire la password di ingresso oppure disattivare la richiesta.", "BriroTia");
                return;
            }

            risultato = (
                camponome.Text.Trim(),
                spuntapasswordingresso.Checked,
                campopassword.Text,
                spuntapasswordtrasferimento.Checked,
                spuntapredefinita.Checked,
                (PolicyOrigineFileRete)comboorigine.SelectedIndex);
            finestra.Close();
        };

        // ShowDialog blocks until the form closes; the using then disposes it, while risultato,
        // set inside the handler, survives.
        finestra.ShowDialog(proprietario);
        return risultato;
    }

    // null = annullato; richiedepasswordingresso false usa un dialogo più basso (altrimenti resta uno spazio vuoto sotto "Entra").
    internal static (string password, bool usasempre)? CreaDialogoEntraRetescopertafnz(
        IWin32Window proprietario,
        string nomerete,
        bool richiedepasswordingresso)
    {
        (string password, bool usasempre)? risultato = null;
        int altezza = richiedepasswordingresso ? 210 : 150;
        using Form finestra = Comuni.CreaFinestraBasefnz("Entra in \"" + nomerete + "\"", 360, altezza);

        int y = 14;
        // Created even when unused so the OK handler can read it; if no password is required it is
        // never added, and its empty text becomes the returned password.
        TextBox campopassword = new TextBox
        {
            UseSystemPasswordChar = true,
            BackColor = Colori.glosfondoinput,
            ForeColor = Colori.glotestoinput,
            Location = new Point(16, y),
            Size = new Size(328, 24),
            Visible = richiedepasswordingresso,
        };
        if (richiedepasswordingresso)
        {
            Comuni.AggiungiEtichettafnz(finestra, "Password ingresso:", y, 16);
            y += 20;
            campopassword.Location = new Point(16, y);
            finestra.Controls.Add(campopassword);
            y += 32;
        }

        CheckBox spuntausasempre = Comuni.AggiungiCheckboxfnz(finestra, "Usa sempre questa rete", y, false);
        y += 34;

        Button ok = Comuni.CreaPulsanteDialogofnz("Entra", Colori.globottoneprimario, 172, y);
        Button annulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 252, y);
        finestra.AcceptButton = ok;
        finestra.CancelButton = annulla;
        finestra.Controls.Add(ok);
        finestra.Controls.Add(annulla);
        // Recomputed from y: with the password row the buttons sit at 100 and the client height is
        // 142, without it at 48 and 90.
        finestra.ClientSize = new Size(360, y + 42);

        ok.Click += (_, _) =>
        {
            if (richiedepasswordingresso && campopassword.Text.Length == 0)
            {
                Messaggio.Avviso(null, "Inserire la password di ingresso.", "BriroTia");
                return;
            }

            risultato = (campopassword.Text, spuntausasempre.Checked);
            finestra.Close();
        };

        finestra.ShowDialog(proprietario);
        return risultato;
    }

    // null = annullato, valore = nuovo nome confermato
    internal static string? CreaDialogoRinominafnz(
        IWin32Window proprietario,
        string nomeattuale,
        string titolo = "Rinomina rete",
        string etichetta = "Nuovo nome:",
        string messaggiovuoto = "Inserire un nome per la rete.")
    {
        string? risultato = null;
        using Form finestra = Comuni.CreaFinestraBasefnz(titolo, 360, 140);
        // The title, label and empty-name message are parameters with defaults, so the same dialog
        // can rename things other than networks.
        Comuni.AggiungiEtichettafnz(finestra, etichetta, 14, 16);
        TextBox camponome = new TextBox
        {
            Text = nomeattuale,
            BackColor = Colori.glosfondoinput,
            ForeColor = Colori.glotestoinput,
            Location = new Point(16, 34),
            Size = new Size(328, 24),
        };
        finestra.Controls.Add(camponome);

        // Fixed positions and no ClientSize change, so the window keeps the 140 height given to
        // CreaFinestraBasefnz.
        Button ok = Comuni.CreaPulsanteDialogofnz("OK", Colori.globottoneprimario, 172, 76);
        Button annulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 252, 76);
        finestra.AcceptButton = ok;
        finestra.CancelButton = annulla;
        finestra.Controls.Add(ok);
        finestra.Controls.Add(annulla);

        ok.Click += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(camponome.Text))
            {
                Messaggio.Avviso(null, messaggiovuoto, "BriroTia");
                return;
            }

            // The trimmed text is returned even when it equals nomeattuale.
            risultato = camponome.Text.Trim();
            finestra.Close();
        };

        finestra.ShowDialog(proprietario);
        return risultato;
    }

    // null = annullato
    internal static (bool richiedepassword, string password)? CreaDialogoCambiapasswordfnz(
        IWin32Window proprietario,
        string nomerete,
        bool richiedeattuale)
    {
        (bool richiedepassword, string password)? risultato = null;
        using Form finestra = Comuni.CreaFinestraBasefnz("Password ingresso - " + nomerete, 360, 170);
        int y = 14;
        // The checkbox and the box's Enabled state both start from richiedeattuale, so an existing
        // requirement shows as on.
        CheckBox spuntarichiede = Comuni.AggiungiCheckboxfnz(finestra, "Richiedi password di ingresso", y, richiedeattuale, 16);
        y += 24;
        Comuni.AggiungiEtichettafnz(finestra, "Nuova password:", y, 16);
        y += 20;
        TextBox campopassword = new TextBox
        {
            UseSystemPasswordChar = true,
            Enabled = richiedeattuale,
            BackColor = Colori.glosfondoinput,
            ForeColor = Colori.glotestoinput,
            Location = new Point(16, y),
            Size = new Size(328, 24),
        };
        finestra.Controls.Add(campopassword);
        spuntarichiede.CheckedChanged += (_, _) =>
        {
            campopassword.Enabled = spuntarichiede.Checked;
        };
        y += 34;
        Button ok = Comuni.CreaPulsanteDialogofnz("OK", Colori.globottoneprimario, 172, y);
        Button annulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 252, y);
        finestra.AcceptButton = ok;
        finestra.CancelButton = annulla;
        finestra.Controls.Add(ok);
        finestra.Controls.Add(annulla);

        ok.Click += (_, _) =>
        {
            if (spuntarichiede.Checked && campopassword.Text.Length == 0)
            {
                Messaggio.Avviso(null, "Inserire la nuova password oppure disattivare la richiesta.", "BriroTia");
                return;
            }

            // Unchecking returns false with whatever text was typed; checking requires a non-empty
            // password.
            risultato = (spuntarichiede.Checked, campopassword.Text);
            finestra.Close();
        };

        finestra.ShowDialog(proprietario);
        return risultato;
    }

    /// <summary>
    /// Round-trips the policy through the combo index: (int)valoreattuale selects the item and OK
    /// casts the index back, so no validation is needed; cancelling gives null rather than the
    /// current value.
    /// </summary>
    internal static PolicyOrigineFileRete? CreaDialogoOrigineFilefnz(
        IWin32Window proprietario,
        string nomerete,
        PolicyOrigineFileRete valoreattuale)
    {
        PolicyOrigineFileRete? risultato = null;
        using Form finestra = Comuni.CreaFinestraBasefnz("Origine file - " + nomerete, 360, 150);
        int y = 14;
        Comuni.AggiungiEtichettafnz(finestra, "Dopo invio riuscito su questa rete, il file di origine:", y, 16);
        y += 20;
        ComboBox comboorigine = Comuni.AggiungiComboboxfnz(finestra, y,
            new[] { "Usa impostazione base", "Resta (copia)", "Viene cancellato (taglia)" }, (int)valoreattuale, 16, 328);
        y += 40;

        Button ok = Comuni.CreaPulsanteDialogofnz("OK", Colori.globottoneprimario, 172, y);
        Button annulla = Comuni.CreaPulsanteDialogofnz("Annulla", Colori.globottoneneutro, 252, y);
        finestra.AcceptButton = ok;
        finestra.CancelButton = annulla;
        finestra.Controls.Add(ok);
        finestra.Controls.Add(annulla);
        finestra.ClientSize = new Size(360, y + 42);

        ok.Click += (_, _) =>
        {
            risultato = (PolicyOrigineFileRete)comboorigine.SelectedIndex;
            finestra.Close();
        };

        finestra.ShowDialog(proprietario);
        return risultato;
    }
}
