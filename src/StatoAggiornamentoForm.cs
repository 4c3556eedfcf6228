/*
 * Fixed, non-closable status dialog showing one centred line of progress text for the update flow;
 * AggiornaStatofnz may be called from any thread.
 */
namespace BriroTia;

internal sealed class StatoAggiornamentoForm : Form
{
    // Finestra di stato del flusso "Cerca aggiornamenti" (scaricamento/installazione).
    private readonly Label glolabel;

    internal StatoAggiornamentoForm()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        // With no control box the user cannot close it; the update flow closes it.
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        BackColor = Colori.glosfondoprincipale;
        ClientSize = new Size(360, 90);
        Text = "Aggiornamento";
        glolabel = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Colori.glotestoetichette, Font = new Font("Segoe UI", 10f) };
        Controls.Add(glolabel);
    }

    internal void AggiornaStatofnz(string testo)
    {
        // Calls from other threads are re-posted to the UI thread; Refresh repaints at once so the
        // text shows even while that thread stays busy.
        if (InvokeRequired) { BeginInvoke(new Action(() => AggiornaStatofnz(testo))); return; }
        glolabel.Text = testo;
        Refresh();
    }
}
