/*
 * Keeps a capped JSON list of transfer outcomes in the data folder and shows it in a dialog.
 * Registrafnz reads the whole file, appends one entry stamped with local time, trims it to the
 * newest 1000 and rewrites it, all under one lock; Svuotafnz writes an empty list under the same
 * lock. The dialog reads the file without that lock and lists entries newest first. A read failure
 * gives an empty list when displaying but throws when recording, so an unreadable file is logged
 * rather than overwritten with a single entry.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace BriroTia;

// Registro di tutti i trasferimenti riusciti o falliti. Una voce per file.
// File: cfg/cfg_cronologia_BriroTia.json (nella cartella dati). Le voci
// sono limitate: quando superano il massimo si tengono solo le più recenti.
internal static class Cronologia
{
    /// <summary>
    /// Cap on stored entries: with 1001 entries the trim drops only the oldest one.
    /// </summary>
    private const int glomassimevoci = 1000;
    /// <summary>
    /// Shared by Registrafnz and Svuotafnz so that two concurrent recordings cannot both read the
    /// same list and lose each other's appended entry.
    /// </summary>
    private static readonly object glolucchetto = new object();

    internal static void Registrafnz(string direzione, string dispositivo, string rete, string nomefile, string esito)
    {
        // Checked before any file access, so when history is off the file and the cfg folder are
        // not touched.
        if (!Impostazioni.Correntifnz().CronologiaAttiva)
        {
            return; // storico disattivato nelle impostazioni: non si registra nulla
        }
        try
        {
            lock (glolucchetto)
            {
                // Passing true lets a parse error propagate to the catch below, which logs it and
                // skips the write.
                List<VoceCronologia> voci = leggifilefnz(true);
                voci.Add(new VoceCronologia
                {
                    DataOra = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    Direzione = direzione,
                    Dispositivo = dispositivo,
                    Rete = rete,
                    File = nomefile,
                    Esito = esito
                });
                // New entries are appended at the end, so the list tail holds the newest.
                if (voci.Count > glomassimevoci)
                {
                    // Example: 1003 entries gives Skip(3), keeping entries 4 to 1003.
                    voci = voci.Skip(voci.Count - glomassimevoci).ToList();
                }
                scrivifilefnz(voci);
            }
        }
        catch (Exception errore)
        {
            LogDiagnostico.Scrivifnz("Cronologia", "registrazione", "ERRORE", errore.Message);
        }
    }

    internal static void Svuotafnz()
    {
        try
        {
            lock (glolucchetto)
            {
                scrivifilefnz(new List<VoceCronologia>());
            }
        }
        catch (Exception errore)
        {
            LogDiagnostico.Scrivifnz("Cronologia", "svuotamento", "ERRORE", errore.Message);
        }
    }

    // Schermata "Cronologia": elenco delle voci (più recenti in alto).
    internal static void MostraSchermatafnz(IWin32Window? proprietario)
    {
        using Form finestra = Comuni.CreaFinestraBasefnz("Cronologia trasferimenti", 560, 420);
        int y = 12;
        y = Comuni.AggiungiIntestazionesezionefnz(finestra, "Trasferimenti registrati", y, 16);
        ListView elenco = new ListView
        {
            View = System.Windows.Forms.View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HeaderStyle = ColumnHeaderStyle.Nonclickable,
            BackColor = Colori.gloareascura,
            ForeColor = Colori.glotestoinput,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(16, y),
            Size = new Size(528, 280)
        };
        elenco.Columns.Add("Data/ora", 130);
        elenco.Columns.Add("Verso/da", 60);
        elenco.Columns.Add("Dispositivo", 120);
        elenco.Columns.Add("File", 150);
        elenco.Columns.Add("Esito", 60);
        Comuni.ApplicaTemaScuroIntestazionefnz(elenco, false, null, true);
        // The file is in append order, so reversing it puts the newest entry at the top.
        foreach (VoceCronologia voce in leggifilefnz().AsEnumerable().Reverse())
        {
            // Turns the stored timestamp separator into a space for display.
            ListViewItem riga = new ListViewItem(voce.DataOra.Replace('T', ' '));
            riga.SubItems.Add(voce.Direzione);
            riga.SubItems.Add(voce.Dispositivo);
            riga.SubItems.Add(voce.File);
            riga.SubItems.Add(voce.Esito);
            elenco.Items.Add(riga);
        }
        finestra.Controls.Add(elenco);
        // Moves past the 280-pixel list plus an 8-pixel gap.
        y += 288;
        Button svuota = Comuni.CreaPulsanteDialogofnz("Svuota", Colori.glostatoerrore, 16, y);
        Button chiudi = Comuni.CreaPulsanteDialogofnz("Chiudi", Colori.globottoneneutro, 464, y);
        finestra.Controls.Add(svuota);
        finestra.Controls.Add(chiudi);
        finestra.CancelButton = chiudi;
        y += 36;
        // The client height is set only after the buttons are placed, leaving 30 pixels below
        // them.
        finestra.ClientSize = new Size(560, y + 30);
        finestra.Controls.Add(Comuni.CreaPiedipaginafnz());
        svuota.Click += (s, e) =>
        {
            if (!Messaggio.Conferma(finestra, "Eliminare definitivamente tutta la cronologia dei trasferimenti?", "Cronologia trasferimenti"))
            {
                return;
            }
            // Runs only after confirmation; the list view is then cleared to match the empty file.
            Svuotafnz();
            elenco.Items.Clear();
        };
        chiudi.Click += (s, e) => finestra.Close();
        finestra.ShowDialog(proprietario);
    }

    /// <summary>
    /// Creates the cfg folder if needed on each call, so both reading and writing can rely on it.
    /// </summary>
    private static string percorsofilefnz()
    {
        string cartella = Path.Combine(Comuni.CartellaDatifnz(), "cfg");
        if (!Directory.Exists(cartella))
        {
            Directory.CreateDirectory(cartella);
        }
        return Path.Combine(cartella, "cfg_cronologia_BriroTia.json");
    }

    /// <summary>
    /// A missing file or a JSON null yields an empty list in both modes.
    /// </summary>
    private static List<VoceCronologia> leggifilefnz(bool perregistrare = false)
    {
        string percorso = percorsofilefnz();
        if (!File.Exists(percorso))
        {
            return new List<VoceCronologia>();
        }
        try
        {
            return JsonSerializer.Deserialize<List<VoceCronologia>>(File.ReadAllText(percorso)) ?? new List<VoceCronologia>();
        }
        catch (Exception) when (!perregistrare)
        {
            // File illeggibile: la schermata parte da zero; la registrazione non lo sovrascrive (l'errore la annulla).
            return new List<VoceCronologia>();
        }
    }

    private static void scrivifilefnz(List<VoceCronologia> voci)
    {
        string json = JsonSerializer.Serialize(voci, new JsonSerializerOptions { WriteIndented = true });
        // Rewrites the whole file as UTF-8 without a byte order mark.
        File.WriteAllText(percorsofilefnz(), json, new System.Text.UTF8Encoding(false));
    }
}
