/*
 * Static helpers build the dark-themed WinForms pieces shared by the app's windows: header and
 * footer panels, a base dialog form, buttons, labels, combo boxes, spinners and checkboxes placed
 * at caller-given coordinates, and owner-drawn ListView headers and cells. Device names get a
 * bracketed tail of their id only when another entry has the same name, ignoring case. Measuring,
 * drawing and click-testing that code all go through AreaCodicefnz, so all three agree on one
 * rectangle. The header reads a JSON config in the app's local data folder to find the logo and
 * the site it opens, and writes a default file when none can be read. The layout helpers return
 * the next y position so callers can stack controls top to bottom.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace BriroTia
{
    // ----- Helper di costruzione UI condivisi (tema scuro).
    internal static class Comuni
    {
        // ----- Icona ingranaggio -----
        // Ingranaggio bianco a 8 denti su sfondo trasparente.
        private const int gloingranaggionumerodenti = 8;
        /// <summary>
        /// Each tooth spans 36 degrees of the 45 between tooth centres (360 / 8). Its edges are
        /// radial, so there is a 9 degree gap between teeth at both radii.
        /// </summary>
        private const float gloingranaggiomezzoangolodentegradi = 18f;

        /// <summary>
        /// Number of trailing id characters shown in the disambiguation code; for example, id
        /// "A1B2C3D4" yields "(B2C3D4)".
        /// </summary>
        internal static int glolunghezzacodicedispositivo = 6;

        // La barra del titolo resta quella di sistema, resa scura tramite
        // l'attributo DWM (20, oppure 19 sui Windows meno recenti).
        private static readonly int glodwmattributotitlebarscura = 20;
        /// <summary>
        /// Used only when setting the primary attribute returns a non-zero result.
        /// </summary>
        private static readonly int glodwmattributotitlebarscuravecchio = 19;

        /// <summary>
        /// These brushes are shared by every themed ListView's paint handlers, so painting a cell
        /// allocates no brush.
        /// </summary>
        private static readonly SolidBrush glopennellotitlebar = new SolidBrush(Colori.glotitlebar);
        private static readonly SolidBrush glopennelloareascura = new SolidBrush(Colori.gloareascura);

        /// <summary>
        /// Returns an HRESULT, 0 on success. The value is passed by reference together with its
        /// size in bytes.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr finestrahandle, int attributo, ref int valore, int dimensione);

        internal static void AbilitaDoppioBufferfnz(Control controllo)
        {
            // DoubleBuffered is protected on Control, so it is set through reflection. The
            // null-conditional turns the call into a no-op if the property lookup returns null.
            typeof(Control).GetProperty("DoubleBuffered",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                ?.SetValue(controllo, true, null);
        }

        // ----- Nome dispositivo con codice identificativo (omonimi) -----

        // Il codice (ultime glolunghezzacodicedispositivo cifre dell'id tra
        // parentesi) compare solo quando un altro dispositivo ha lo stesso nome.
        // Nome col codice inline "Nome (codice)".
        internal static string NomeConCodicefnz(string nome, string id, System.Collections.Generic.IEnumerable<(string Nome, string Id)> tutti)
        {
            // For example, "Pompa" with a second "Pompa" in tutti becomes "Pompa (B2C3D4)"; with
            // no duplicate the name is returned unchanged.
            var codice = CodiceOmonimiafnz(nome, id, tutti);
            return codice.Length > 0 ? nome + " " + codice : nome;
        }

        internal static string CodiceOmonimiafnz(string nome, string id, System.Collections.Generic.IEnumerable<(string Nome, string Id)> tutti)
        {
            // An entry counts as another device only if its Id differs, so the device's own entry
            // in tutti never triggers a code. "Pompa" and "POMPA" count as the same name.
            var altroconstessonome = System.Linq.Enumerable.Any(tutti, voce => voce.Id != id && string.Equals(voce.Nome, nome, StringComparison.OrdinalIgnoreCase));
            // An empty id gets no code even when the name is duplicated, because there is nothing
            // to show.
            if (!altroconstessonome || string.IsNullOrEmpty(id)) { return ""; }
            // Ids of up to 6 characters are shown whole; longer ones keep their last 6 characters,
            // so "1234567890" gives "567890".
            var frammento = id.Length <= glolunghezzacodicedispositivo ? id : id.Substring(id.Length - glolunghezzacodicedispositivo);
            return "(" + frammento + ")";
        }

        // Area del codice, subito dopo il nome, nelle coordinate di area.
        internal static Rectangle AreaCodicefnz(Rectangle area, string nome, string codice, Font font)
        {
            // Returns Rectangle.Empty when there is no code, so the Contains test in the click
            // handler fails.
            if (string.IsNullOrEmpty(codice)) { return Rectangle.Empty; }
            // The name is measured with a trailing space to match the single space
            // NomeConCodicefnz puts before the code. The rectangle keeps the full area height, so
            // a click anywhere in the code's column hits it.
            var sizenome = TextRenderer.MeasureText(nome + " ", font, area.Size, TextFormatFlags.NoPrefix);
            var sizecodice = TextRenderer.MeasureText(codice, font, area.Size, TextFormatFlags.NoPrefix);
            return new Rectangle(area.Left + sizenome.Width, area.Top, sizecodice.Width, area.Height);
        }

        /// <summary>
        /// nome must be the bare name, without the code, because the code is drawn again in its own
        /// colour right after it.
        /// </summary>
        internal static void DisegnaNomeConCodicefnz(Graphics grafica, Rectangle area, string nome, string codice, Font font, Color colorenome, Color colorecodice)
        {
            TextRenderer.DrawText(grafica, nome, font, area, colorenome, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            if (string.IsNullOrEmpty(codice)) { return; }
            var areacodice = AreaCodicefnz(area, nome, codice, font);
            TextRenderer.DrawText(grafica, codice, font, areacodice, colorecodice, TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }

        // L'area del codice abbraccia il frammento di testo; un clic lì mostra l'id
        // intero per copiarlo.
        internal static bool GestisciClicCodicefnz(Rectangle cellabounds, string nome, string codice, string idcompleto, Font font, Point punto, IWin32Window proprietario)
        {
            // Returns true only when the click landed on the code and the dialog was shown.
            // Otherwise it returns false, and the caller can handle the click normally.
            if (string.IsNullOrEmpty(codice) || string.IsNullOrEmpty(idcompleto)) { return false; }
            // The hit area uses the same geometry as drawing, so it matches the drawn code only if
            // the caller passes the same bounds, name and font it drew with.
            var area = AreaCodicefnz(cellabounds, nome, codice, font);
            if (!area.Contains(punto)) { return false; }
            MostraIdCompletofnz(proprietario, idcompleto);
            return true;
        }

        internal static void MostraIdCompletofnz(IWin32Window proprietario, string id)
        {
            // Index 0 is "Copia"; "Chiudi" or any other result leaves the clipboard untouched.
            var scelta = Messaggio.Mostrafnz(proprietario, "Codice identificativo", id, Messaggio.Categoria.Informazione, ["Copia", "Chiudi"]);
            if (scelta == 0)
            {
                // Clipboard failures, such as another process holding the clipboard, are
                // swallowed, and the dialog simply closes.
                try { Clipboard.SetText(id); } catch { }
            }
        }

        // ----- Componenti UI comuni (titolo, pie' di pagina) -----

        // Pannello superiore alto 36 px con lo sfondo della titlebar, il logo
        // cliccabile (se il file esiste) e il nome dell'app; a destra gli
        // eventuali controlli passati dal chiamante.
        internal static Panel CreaPannelloIntestazionefnz(IEnumerable<Control>? controllidestra = null)
        {
            // The config is read, and possibly written, each time a header is built.
            var cfg = caricacfgtitlebarfnz();
            var pannello = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Colori.glotitlebar
            };
            // Title x position when no logo is shown; it is moved right when a logo loads.
            var xtesto = 44;
            if (File.Exists(cfg.PercorsoLogo))
            {
                Image immaginelogo;
                // The image is copied into a new Bitmap because Image.FromStream needs its stream
                // for the image's whole lifetime. The copy lets the stream and the file be
                // released right away.
                using (var flusso = new FileStream(cfg.PercorsoLogo, FileMode.Open, FileAccess.Read))
                {
                    using (var original = Image.FromStream(flusso))
                    {
                        immaginelogo = new Bitmap(original);
                    }
                }
                const int altezzadesiderata = 30;
                // The width keeps the aspect ratio at a height of 30 px; for example, a 200x100
                // logo becomes 60 px wide.
                var larghezzadesiderata = (int)Math.Round(altezzadesiderata * (double)immaginelogo.Width / immaginelogo.Height);
                var logo = new PictureBox
                {
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Image = immaginelogo,
                    Cursor = Cursors.Hand,
                    BackColor = Colori.glotitlebar,
                    Bounds = new Rectangle(6, 3, larghezzadesiderata, altezzadesiderata)
                };
                // PictureBox does not dispose its Image, so the bitmap is freed together with the
                // control.
                logo.Disposed += (_, _) => immaginelogo.Dispose();
                logo.Click += (_, _) =>
                {
                    try
                    {
                        // UseShellExecute must be true to open a URL in the default browser; its
                        // default in .NET Core and later is false.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cfg.UrlSito)
                        {
                            UseShellExecute = true
                        });
                    }
                    catch (Exception errore)
                    {
                        LogDiagnostico.Scrivifnz("Comuni", "apertura sito da logo", "ERRORE", errore.Message);
                    }
                };
                pannello.Controls.Add(logo);
                // The title starts 8 px after the logo's right edge; a 60 px logo puts it at x 74.
                xtesto = 6 + larghezzadesiderata + 8;
            }
            var titolo = new Label
            {
                Text = Identita.LeggiNomeAppfnz(),
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.glotitlebar,
                AutoSize = true,
                Location = new Point(xtesto, 10),
                Font = new Font("Segoe UI", 10F, FontStyle.Bold)
            };
            pannello.Controls.Add(titolo);
            // With null, no right-side panel is added.
            if (controllidestra != null)
            {
                // Pulsanti a destra dell'area titlebar: i controlli passati vanno
                // nel pannello, i rispettivi Click restano al chiamante.
                var destra = new FlowLayoutPanel
                {
                    Dock = DockStyle.Right,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    AutoSize = true,
                    AutoSizeMode = AutoSizeMode.GrowAndShrink,
                    BackColor = Colori.glotitlebar,
                    Padding = new Padding(0, 3, 8, 0)
                };
                // Controls flow left to right in enumeration order; adding them here reparents
                // each one into the header.
                foreach (var controllo in controllidestra)
                {
                    destra.Controls.Add(controllo);
                }
                pannello.Controls.Add(destra);
            }
            return pannello;
        }

        // Immagine dell'ingranaggio di lato x lato px; null se non si riesce a crearla.
        internal static Image? CreaImmagineIngranaggiofnz(int lato)
        {
            try
            {
                // 32bpp ARGB keeps the transparent background after Clear.
                var immagine = new Bitmap(lato, lato, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                using (var grafica = Graphics.FromImage(immagine))
                {
                    grafica.SmoothingMode = SmoothingMode.AntiAlias;
                    grafica.Clear(Color.Transparent);
                    var centro = lato / 2f;
                    // Radii scale with lato. At lato 32 the outer radius is 14.72, the body radius
                    // about 10.6 and the hole radius about 5.0; the hole is a fraction of the
                    // outer radius, not of the body radius.
                    var raggioesterno = lato * 0.46f;
                    var interno = raggioesterno * 0.72f;
                    var raggioforo = raggioesterno * 0.34f;
                    // Riempimento Winding: i denti che si sovrappongono al cerchio interno non lasciano spicchi vuoti.
                    using (var percorsoingranaggio = new GraphicsPath(FillMode.Winding))
                    {
                        // Tooth base corners sit on this body circle, so each tooth joins the body
                        // without a gap.
                        percorsoingranaggio.AddEllipse(centro - interno, centro - interno, interno * 2f, interno * 2f);
                        for (var dente = 0; dente < gloingranaggionumerodenti; dente++)
                        {
                            // Tooth centres fall every 45 degrees, starting at 0 (pointing right).
                            // With y growing downward, angles advance clockwise on screen.
                            var angoloradiale = dente * 360f / gloingranaggionumerodenti;
                            PointF[] puntidente = [
                            PuntoPolareIngranaggiofnz(centro, angoloradiale - gloingranaggiomezzoangolodentegradi, interno),
                            PuntoPolareIngranaggiofnz(centro, angoloradiale - gloingranaggiomezzoangolodentegradi, raggioesterno),
                            PuntoPolareIngranaggiofnz(centro, angoloradiale + gloingranaggiomezzoangolodentegradi, raggioesterno),
                            PuntoPolareIngranaggiofnz(centro, angoloradiale + gloingranaggiomezzoangolodentegradi, interno)
                        ];
                            using (var dentepath = new GraphicsPath())
                            {
                                dentepath.AddPolygon(puntidente);
                                // connect is false, so each tooth stays a separate closed figure
                                // inside the path.
                                percorsoingranaggio.AddPath(dentepath, false);
                            }
                        }
                        using (var fororotondo = new GraphicsPath())
                        {
                            fororotondo.AddEllipse(centro - raggioforo, centro - raggioforo, raggioforo * 2f, raggioforo * 2f);
                            // The hole is cut by excluding a region rather than added to the path.
                            // Under Winding fill, an extra ellipse wound the same way would be
                            // filled instead of cut.
                            using (var regioneingranaggio = new Region(percorsoingranaggio))
                            {
                                regioneingranaggio.Exclude(fororotondo);
                                using (var pennello = new SolidBrush(Color.White))
                                {
                                    grafica.FillRegion(pennello, regioneingranaggio);
                                }
                            }
                        }
                    }
                }
                // The caller owns the returned bitmap and must dispose it.
                return immagine;
            }
            catch (Exception errore)
            {
                LogDiagnostico.Scrivifnz("Comuni", "icona ingranaggio", "ERRORE", errore.Message);
                return null;
            }
        }

        private static PointF PuntoPolareIngranaggiofnz(float centro, float angologradi, float raggio)
        {
            // Converts degrees to radians and returns the point at that angle and radius around
            // (centro, centro).
            var radianti = angologradi * Math.PI / 180.0;
            return new PointF(
                centro + raggio * (float)Math.Cos(radianti),
                centro + raggio * (float)Math.Sin(radianti));
        }

        /// <summary>
        /// Footer height, available so callers can account for the footer when sizing their client
        /// area.
        /// </summary>
        internal const int gloaltezzapiedipagina = 22;

        // Pannello a fondo finestra alto 22 px con un separatore sottile in alto
        // e una riga centrata con crediti e versione dell'app.
        internal static Panel CreaPiedipaginafnz()
        {
            var pannello = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = gloaltezzapiedipagina,
                BackColor = Colori.gloareascura
            };
            var separatore = new Panel
            {
                Dock = DockStyle.Top,
                Height = 1,
                BackColor = Colori.gloseparatore
            };
            pannello.Controls.Add(separatore);
            var etichetta = new Label
            {
                Text = "Analyst: DorlaFen | Dev: Claude AI | v" + Identita.LeggiVersioneAppfnz() + " | CC BY 4.0 - dorlafen.example",
                ForeColor = Colori.glonotasecondaria,
                BackColor = Colori.gloareascura,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new Font("Segoe UI", 8F)
            };
            pannello.Controls.Add(etichetta);
            return pannello;
        }

        internal static void ApplicaTitlebarScurafnz(Form finestra)
        {
            // Local function that captures finestra, so it can also run later from the
            // HandleCreated event.
            void applica()
            {
                try
                {
                    int scura = 1;
                    // A non-zero HRESULT from the primary attribute triggers one retry with the
                    // older attribute; the retry's result is ignored.
                    if (DwmSetWindowAttribute(finestra.Handle, glodwmattributotitlebarscura, ref scura, sizeof(int)) != 0)
                    {
                        DwmSetWindowAttribute(finestra.Handle, glodwmattributotitlebarscuravecchio, ref scura, sizeof(int));
                    }
                }
                catch (Exception errore)
                {
                    LogDiagnostico.Scrivifnz("Comuni", "titlebar scura", "ERRORE", errore.Message);
                }
            }
            // Reading Handle before it exists would force its creation, so the call waits for
            // HandleCreated when the handle is not ready yet. This is the case right after
            // construction, as in CreaFinestraBasefnz. If the handle is recreated, the handler
            // runs again and reapplies the dark title bar.
            if (finestra.IsHandleCreated) { applica(); }
            else { finestra.HandleCreated += (_, __) => applica(); }
        }

        internal static Form CreaFinestraBasefnz(string titolo, int larghezza, int altezza)
        {
            // ClientSize makes larghezza and altezza the interior size, not counting the title bar
            // and borders.
            var finestra = new Form
            {
                Text = titolo,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                ClientSize = new Size(larghezza, altezza),
                BackColor = Colori.gloareascura
            };
            ApplicaTitlebarScurafnz(finestra);
            return finestra;
        }

        internal static Button CreaPulsanteDialogofnz(string testo, Color colore, int posizionex, int posizioney)
        {
            var pulsante = new Button
            {
                Text = testo,
                BackColor = colore,
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(posizionex, posizioney),
                Size = new Size(80, 28)
            };
            pulsante.FlatAppearance.BorderSize = 0;
            // Switches to the disabled palette while disabled, and restores the colour captured
            // here when the button is enabled again.
            pulsante.EnabledChanged += (_, __) =>
            {
                if (pulsante.Enabled)
                {
                    pulsante.BackColor = colore;
                    pulsante.ForeColor = Color.White;
                }
                else
                {
                    pulsante.BackColor = Colori.globottonespento;
                    pulsante.ForeColor = Colori.glotestofuorirete;
                }
            };
            return pulsante;
        }

        // ----- Intestazione lista (tema scuro, owner-draw comune alle liste) -----

        internal static void ApplicaTemaScuroIntestazionefnz(ListView lista, bool righenative = false, Action<DrawListViewSubItemEventArgs>? disegnacontenutosottovocefnz = null,
            bool adattaultimacolonna = true)
        {
            AbilitaDoppioBufferfnz(lista); // niente flicker al ridisegno delle intestazioni
            // With OwnerDraw on, the three handlers below take over all painting of headers, rows
            // and cells.
            lista.OwnerDraw = true;
            lista.DrawColumnHeader += (_, e) =>
            {
                e.Graphics.FillRectangle(glopennellotitlebar, e.Bounds);
                // In Details view, the strip to the right of the last column belongs to no column.
                // It is filled so the header band stays uniform: with a client width of 500 and
                // the last column ending at 420, an 80 px strip is painted. Max(0) avoids a
                // negative width when the columns overflow.
                if (e.ColumnIndex == lista.Columns.Count - 1)
                {
                    var coda = new Rectangle(e.Bounds.Right, e.Bounds.Top, Math.Max(0, lista.ClientSize.Width - e.Bounds.Right), e.Bounds.Height);
                    e.Graphics.FillRectangle(glopennellotitlebar, coda);
                }
                TextRenderer.DrawText(e.Graphics, e.Header?.Text, lista.Font, e.Bounds, Colori.glotestoetichette, TextFormatFlags.VerticalCenter);
            };
            // When righenative is false, DrawItem paints nothing, and each cell is painted by
            // DrawSubItem.
            lista.DrawItem += (_, e) => { e.DrawDefault = righenative; };
            lista.DrawSubItem += (_, e) =>
            {
                if (righenative) { e.DrawDefault = true; return; }
                // Selected rows take the title-bar colour as background; no focus rectangle is
                // drawn.
                e.Graphics.FillRectangle(e.Item.Selected ? glopennellotitlebar : glopennelloareascura, e.Bounds);
                // A custom callback paints content over the background. Without one, the text uses
                // the item's ForeColor for every cell, even for subitems.
                if (disegnacontenutosottovocefnz != null) { disegnacontenutosottovocefnz(e); }
                else
                {
                    var colore = e.Item.ForeColor;
                    TextRenderer.DrawText(e.Graphics, e.SubItem?.Text, lista.Font, e.Bounds, colore, TextFormatFlags.VerticalCenter);
                }
            };
            if (adattaultimacolonna)
            {
                int larghezzaminimaultimacolonna = 40;
                void adatta()
                {
                    if (lista.Columns.Count == 0) { return; }
                    var ultima = lista.Columns.Count - 1;
                    int larghezzaaltre = 0;
                    for (var i = 0; i < ultima; i++) { larghezzaaltre += lista.Columns[i].Width; }
                    var disponibile = lista.ClientSize.Width - larghezzaaltre;
                    // For example, client 600 and other columns 450 give 150; other columns
                    // totalling 580 give 20, which is raised to 40 even if that overflows.
                    var nuova = Math.Max(larghezzaminimaultimacolonna, disponibile);
                    if (lista.Columns[ultima].Width == nuova) { return; }  // niente riflusso quando la larghezza è la stessa
                    // Repainting is suspended during the width change; finally makes sure
                    // EndUpdate runs even if setting the width throws.
                    lista.BeginUpdate();
                    try { lista.Columns[ultima].Width = nuova; }
                    finally { lista.EndUpdate(); }
                }
                lista.SizeChanged += (_, __) => adatta();
                // ClientSizeChanged is also needed because a vertical scrollbar appearing or
                // disappearing changes the client width without changing Size.
                lista.ClientSizeChanged += (_, __) => adatta();  // comparsa/sparizione scrollbar verticale
                // Sizes the column right away. Columns added after this call are not adjusted
                // until the next size change.
                adatta();
            }
        }

        internal static int AggiungiIntestazionesezionefnz(Form finestra, string testo, int posizioney, int posizionex = 16)
        {
            var etichetta = new Label
            {
                Text = testo,
                ForeColor = Colori.glonotasecondaria,
                BackColor = Colori.gloareascura,
                AutoSize = true,
                Location = new Point(posizionex, posizioney),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };
            finestra.Controls.Add(etichetta);
            // Returns the y position for the next row, 24 px lower; 100 becomes 124.
            return posizioney + 24;
        }

        internal static int AggiungiSeparatorefnz(Form finestra, int posizioney, int posizionex = 16, int larghezza = 348)
        {
            var separatore = new Panel
            {
                BackColor = Colori.gloseparatore,
                Location = new Point(posizionex, posizioney),
                Size = new Size(larghezza, 1)
            };
            finestra.Controls.Add(separatore);
            // Returns the next y position, 12 px below the separator line.
            return posizioney + 12;
        }

        /// <summary>
        /// Returns nothing, so the caller must advance y on its own.
        /// </summary>
        internal static void AggiungiEtichettafnz(Form finestra, string testo, int posizioney, int posizionex = 16)
        {
            var etichetta = new Label
            {
                Text = testo,
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                AutoSize = true,
                Location = new Point(posizionex, posizioney)
            };
            finestra.Controls.Add(etichetta);
        }

        internal static ComboBox AggiungiComboboxfnz(Form finestra, int posizioney, string[] voci, int indiceselezionato, int posizionex = 16, int larghezza = 348)
        {
            var combobox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                BackColor = Colori.glosfondoinput,
                ForeColor = Colori.glotestoinput,
                FlatStyle = FlatStyle.Flat,
                Location = new Point(posizionex, posizioney),
                Size = new Size(larghezza, 24)
            };
            combobox.Items.AddRange(voci);
            // The index is clamped into range: with 3 entries, -1 becomes 0 and 7 becomes 2. An
            // empty list gets -1 (no selection). The length check is needed because Math.Clamp
            // throws when the maximum is below the minimum.
            combobox.SelectedIndex = voci.Length == 0 ? -1 : Math.Clamp(indiceselezionato, 0, voci.Length - 1);
            finestra.Controls.Add(combobox);
            return combobox;
        }

        internal static NumericUpDown AggiungiSpinnerfnz(Form finestra, int posizioney, int posizionex, int minimo, int massimo, int valore)
        {
            var spinner = new NumericUpDown
            {
                Minimum = minimo,
                Maximum = massimo,
                Value = Math.Clamp(valore, minimo, massimo),
                BackColor = Colori.glosfondoinput,
                ForeColor = Colori.glotestoinput,
                Location = new Point(posizionex, posizioney),
                Size = new Size(154, 24)
            };
            finestra.Controls.Add(spinner);
            return spinner;
        }

        // larghezzamax > 0 per testi lunghi in finestre strette: il testo va a
        // capo e il controllo cresce in altezza di conseguenza.
        internal static CheckBox AggiungiCheckboxfnz(Form finestra, string testo, int posizioney, bool selezionato, int posizionex = 16, int larghezzamax = 0)
        {
            var checkbox = new CheckBox
            {
                Text = testo,
                Checked = selezionato,
                ForeColor = Colori.glotestoetichette,
                BackColor = Colori.gloareascura,
                Location = new Point(posizionex, posizioney)
            };
            if (larghezzamax > 0)
            {
                // 24 px are reserved for the check glyph and its spacing, and the text wraps
                // within what remains. With larghezzamax 348 the text width is 324, and the height
                // is the wrapped text height plus 6.
                var larghezzatesto = larghezzamax - 24;
                var dimensione = TextRenderer.MeasureText(testo, checkbox.Font, new Size(larghezzatesto, int.MaxValue), TextFormatFlags.WordBreak);
                checkbox.AutoSize = false;
                checkbox.Width = larghezzamax;
                checkbox.Height = dimensione.Height + 6;
            }
            else
            {
                checkbox.AutoSize = true;
            }
            finestra.Controls.Add(checkbox);
            return checkbox;
        }

        // Cartella dei dati dell'app in LocalApplicationData, creata se manca.
        internal static string CartellaDatifnz()
        {
            // The path is returned even when creating the folder fails, because that exception is
            // swallowed, so the folder may not exist.
            var cartella = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BriroTia");
            try
            {
                if (!Directory.Exists(cartella)) { Directory.CreateDirectory(cartella); }
            }
            catch { }
            return cartella;
        }

        private static ContenutoTitlebarCfg caricacfgtitlebarfnz()
        {
            var cartella = Path.Combine(CartellaDatifnz(), "cfg");
            var percorso = Path.Combine(cartella, "cfg_titlebar_BriroTia.json");
            ContenutoTitlebarCfg? cfg = null;
            try
            {
                // Unreadable or invalid JSON is logged and then treated like a missing file, and
                // so is a file holding a JSON null. In each case the default below replaces the
                // file.
                if (File.Exists(percorso)) { cfg = System.Text.Json.JsonSerializer.Deserialize<ContenutoTitlebarCfg>(File.ReadAllText(percorso)); }
            }
            catch (Exception errore) { LogDiagnostico.Scrivifnz("Comuni", "lettura cfg titlebar", "ERRORE", errore.Message); }
            if (cfg == null)
            {
                // The default logo is looked up in a media folder beside the executable.
                cfg = new ContenutoTitlebarCfg
                {
                    PercorsoLogo = Path.Combine(AppContext.BaseDirectory, "media", "DorlaFen.png"),
                    UrlSito = "https://dorlafen.example"
                };
                try
                {
                    if (!Directory.Exists(cartella)) { Directory.CreateDirectory(cartella); }
                    var json = System.Text.Json.JsonSerializer.Serialize(cfg, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                    // UTF8Encoding(false) writes the file without a byte order mark.
                    File.WriteAllText(percorso, json, new System.Text.UTF8Encoding(false));
                }
                catch (Exception errore) { LogDiagnostico.Scrivifnz("Comuni", "salvataggio cfg titlebar", "ERRORE", errore.Message); }
            }
            // The config is returned even if saving the default failed, so the header still works
            // for this call.
            return cfg;
        }

        // Apre la cartella in Esplora risorse; se manca o non si apre avvisa
        // l'utente.
        internal static void ApriCartellafnz(Form finestra, string percorsocartella)
        {
            // A blank or missing path shows a warning and launches nothing.
            if (string.IsNullOrWhiteSpace(percorsocartella) || !Directory.Exists(percorsocartella))
            {
                Messaggio.Avviso(finestra, $"Cartella non trovata: {percorsocartella}", "Attenzione");
                return;
            }
            try
            {
                // Shell execution of a folder path opens it in File Explorer.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(percorsocartella) { UseShellExecute = true });
            }
            catch (Exception errore)
            {
                LogDiagnostico.Scrivifnz("Comuni", "apertura cartella", "ERRORE", errore.Message);
                Messaggio.Errore(finestra, "Impossibile aprire la cartella.", "Errore");
            }
        }
    }
}
