/*
 * Shows modal dialogs instead of the system message box, using the application's colours, font and
 * dark title bar. Info, Avviso and Errore each call Mostrafnz with one OK button and their
 * category, and Conferma calls it with a yes/no pair. Mostrafnz sizes the window from the measured
 * text and the button row, then adds an optional coloured strip for the category and right-aligned
 * buttons. It then blocks in ShowDialog and returns the index of the button pressed. Conferma
 * turns that index into true or false.
 */
namespace BriroTia;

// Finestra dialogo personalizzata omogenea alla grafica dell'applicazione: niente
// piu' MessageBox di sistema, la barra del titolo e' la stessa scura degli altri
// pannelli (Comuni.ApplicaTitlebarScura).
internal static class Messaggio
{
    /// <summary>
    /// Picks the colour of the strip along the top of the dialog. Nessuna shows no strip.
    /// </summary>
    internal enum Categoria
    {
        Nessuna,
        Informazione,
        Avviso,
        Errore
    }

    internal static void Info(System.Windows.Forms.IWin32Window proprietario, string testo, string titolo)
    {
        Mostrafnz(proprietario, titolo, testo, Categoria.Informazione, "OK");
    }

    internal static void Avviso(System.Windows.Forms.IWin32Window proprietario, string testo, string titolo)
    {
        Mostrafnz(proprietario, titolo, testo, Categoria.Avviso, "OK");
    }

    internal static void Errore(System.Windows.Forms.IWin32Window proprietario, string testo, string titolo)
    {
        Mostrafnz(proprietario, titolo, testo, Categoria.Errore, "OK");
    }

    internal static bool Conferma(System.Windows.Forms.IWin32Window proprietario, string testo, string titolo)
    {
        // Yes is button 0, so only clicking it gives true. No, Esc, which presses the last button,
        // or closing from the title bar all give false.
        return Mostrafnz(proprietario, titolo, testo, Categoria.Avviso, "Si'", "No") == 0;
    }

    /// <summary>
    /// Returns the zero-based index of the clicked button. It returns -1 when the window is closed
    /// any other way, such as from the title bar.
    /// </summary>
    internal static int Mostrafnz(System.Windows.Forms.IWin32Window proprietario, string titolo, string testo, Categoria categoria, params string[] pulsanti)
    {
        // A null or empty button list falls back to a single OK, so the dialog can always be
        // dismissed.
        if (pulsanti == null || pulsanti.Length == 0)
        {
            pulsanti = new string[] { "OK" };
        }
        System.Windows.Forms.Form finestra = new System.Windows.Forms.Form();
        finestra.Text = titolo;
        finestra.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        // The dialog is centred on the owner when one is given, otherwise on the screen.
        finestra.StartPosition = proprietario != null ? System.Windows.Forms.FormStartPosition.CenterParent : System.Windows.Forms.FormStartPosition.CenterScreen;
        finestra.MinimizeBox = false;
        finestra.MaximizeBox = false;
        finestra.ShowInTaskbar = false;
        finestra.BackColor = Colori.glosfondoprincipale;
        finestra.ForeColor = Colori.glotestoetichette;
        finestra.Font = glofontdialogo;
        Comuni.ApplicaTitlebarScurafnz(finestra);
        System.Windows.Forms.Label etichetta = new System.Windows.Forms.Label();
        etichetta.Text = testo;
        etichetta.Left = glomarginebordo;
        etichetta.Top = glomarginebordo;
        etichetta.MaximumSize = new System.Drawing.Size(glolarghezzamassimatesto, 0);
        // Dimensione misurata con l'a capo: l'AutoSize con MaximumSize di Mono non va a capo.
        etichetta.Size = System.Windows.Forms.TextRenderer.MeasureText(testo, finestra.Font, new System.Drawing.Size(glolarghezzamassimatesto, 0), System.Windows.Forms.TextFormatFlags.WordBreak);
        etichetta.ForeColor = Colori.glotestoetichette;
        finestra.Controls.Add(etichetta);
        // The row holds n buttons plus n-1 gaps. For example, two buttons give 2*96 + 12 = 204
        // pixels.
        int larghezzapulsanti = pulsanti.Length * glolarghezzapulsante + (pulsanti.Length - 1) * glodistanzapulsanti;
        // The minimum width is 480. A two-button row needs 204 + 36 = 240, so it stays 480. Only
        // rows wider than 444 pixels widen the window.
        int larghezzacalcolata = System.Math.Max(glolarghezzafinestraminima, larghezzapulsanti + glomarginebordo * 2);
        // The height stacks margin, text, margin, button row and margin. For example, 45 pixels of
        // text give 18+45+18+30+18 = 129.
        int altezza = etichetta.Top + etichetta.Height + glomarginebordo + gloaltezzapulsante + glomarginebordo;
        finestra.ClientSize = new System.Drawing.Size(larghezzacalcolata, altezza);
        // The buttons sit one margin above the bottom edge.
        int y = finestra.ClientSize.Height - glomarginebordo - gloaltezzapulsante;
        System.Drawing.Color? colorebarra;
        switch (categoria)
        {
            case Categoria.Informazione: colorebarra = Colori.glostatook; break;
            case Categoria.Avviso: colorebarra = Colori.glowarning; break;
            case Categoria.Errore: colorebarra = Colori.glostatoerrore; break;
            default: colorebarra = null; break;
        }
        if (colorebarra is not null)
        {
            // The 5-pixel strip sits at the very top, inside the 18-pixel margin, so it does not
            // cover the text.
            System.Windows.Forms.Panel barracategoria = new System.Windows.Forms.Panel();
            barracategoria.Left = 0;
            barracategoria.Top = 0;
            barracategoria.Width = finestra.ClientSize.Width;
            barracategoria.Height = gloaltezzabarracategoria;
            barracategoria.BackColor = colorebarra.Value;
            // The anchors make the strip follow any later change in the window width.
            barracategoria.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            finestra.Controls.Add(barracategoria);
        }
        int risultato = -1;
        // The row is aligned to the right. For example, a 480-wide window with a 204-pixel row
        // starts at 480-18-204 = 258.
        int x = finestra.ClientSize.Width - glomarginebordo - larghezzapulsanti;
        for (int i = 0; i < pulsanti.Length; i++)
        {
            // The first button uses the primary colour and is also the default for Enter.
            System.Drawing.Color coloresfondo = (i == 0) ? Colori.globottoneprimario : Colori.globottoneneutro;
            System.Windows.Forms.Button bottone = Comuni.CreaPulsanteDialogofnz(pulsanti[i], coloresfondo, x, y);
            bottone.Width = glolarghezzapulsante;
            // The index is copied into a local, so each handler captures its own value. With the
            // loop variable, every click would report the final value of i.
            int indicechiuso = i;
            bottone.Click += (s, e) =>
            {
                risultato = indicechiuso;
                finestra.DialogResult = System.Windows.Forms.DialogResult.OK;
                finestra.Close();
            };
            finestra.Controls.Add(bottone);
            if (i == 0)
            {
                // Enter presses the first button and Esc the last. With a single button, both
                // point to it.
                finestra.AcceptButton = bottone;
            }
            if (i == pulsanti.Length - 1)
            {
                finestra.CancelButton = bottone;
            }
            x += glolarghezzapulsante + glodistanzapulsanti;
        }
        finestra.ShowDialog(proprietario);
        // A form shown with ShowDialog is not disposed when it closes, so it is disposed here
        // after the dialog returns.
        finestra.Dispose();
        return risultato;
    }

    /// <summary>
    /// One font object is created once and shared by every dialog.
    /// </summary>
    private static readonly System.Drawing.Font glofontdialogo = new System.Drawing.Font("Segoe UI", 9f);
    private static readonly int glolarghezzamassimatesto = 444;
    private static readonly int glolarghezzafinestraminima = 480;
    private static readonly int glomarginebordo = 18;
    private static readonly int glolarghezzapulsante = 96;
    private static readonly int gloaltezzapulsante = 30;
    private static readonly int glodistanzapulsanti = 12;
    private static readonly int gloaltezzabarracategoria = 5;
}
