using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace BriroTia;

// Registro di diagnostica PERSISTENTE, per eventi non visibili all'utente su cui
// però si deve poter indagare in seguito.
//
// Formato: array JSON (codifica UTF-8 senza BOM) in log/log_BriroTia.json
// nella cartella dati, riscritto per intero a ogni voce. Le voci sono limitate:
// oltre il massimo si scartano le più vecchie, tenendo sempre errori e avvisi.
internal sealed class VoceLog
{
    [JsonPropertyName("data_ora")] public string DataOra { get; set; } = "";
    [JsonPropertyName("sessione")] public string Sessione { get; set; } = "";
    [JsonPropertyName("versione")] public string Versione { get; set; } = "";
    [JsonPropertyName("dove")] public string Dove { get; set; } = "";
    [JsonPropertyName("azione")] public string Azione { get; set; } = "";
    [JsonPropertyName("esito")] public string Esito { get; set; } = ""; // RISULTATO dell'evento
    [JsonPropertyName("dettaglio")] public string Dettaglio { get; set; } = "";
}

/// <summary>
/// Static state shared by the whole process. A single lock guards the cache and the file.
/// </summary>
internal static class LogDiagnostico
{
    private const int glomassimevoci = 500;
    private static bool gloinizializzato;
    private static List<VoceLog>? glovocicache;
    private static readonly object glolucchetto = new object();
    private static string glosessione = "";
    private static string glopercorsofile = "";
    private static int glotimeoutlockmillisecondi = 150;
    // Una registrazione diagnostica non deve rallentare il thread chiamante:
    // se anche l'accesso al file resta occupato, il messaggio viene ignorato.

    internal static void Inizializzafnz()
    {
        lock (glolucchetto)
        {
            if (gloinizializzato)
            {
                return;
            }
            // The session stamp has one-second resolution in local time, so sessions started in
            // the same second share it.
            glosessione = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            string cartella = Path.Combine(Comuni.CartellaDatifnz(), "log");
            try
            {
                if (!Directory.Exists(cartella))
                {
                    Directory.CreateDirectory(cartella);
                }
                glopercorsofile = Path.Combine(cartella, "log_BriroTia.json");
                // The flag is set only after the folder exists. On failure it stays false, so
                // every write is dropped and a later call retries.
                gloinizializzato = true;
            }
            catch
            {
                // Senza diagnostica l'app gira lo stesso. Riprovo anche al prossimo avvio.
                gloinizializzato = false;
            }
        }
    }

    // Una voce per evento; il file viene riscritto per intero. Codifica UTF-8 senza BOM.
    internal static void Scrivifnz(string dove, string azione, string esito, string dettaglio)
    {
        if (!gloinizializzato)
        {
            return;
        }
        // If the lock is held for more than 150 ms, the entry is silently lost.
        if (!Monitor.TryEnter(glolucchetto, glotimeoutlockmillisecondi))
        {
            return;
        }
        try
        {
            // The file is read only once per process. Every later write starts from the cache, so
            // edits made to the file in the meantime are overwritten.
            if (glovocicache == null)
            {
                glovocicache = leggifilefnz();
            }
            glovocicache.Add(new VoceLog
            {
                DataOra = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
                Sessione = glosessione,
                Versione = Identita.LeggiVersioneAppfnz(),
                Dove = dove,
                Azione = azione,
                Esito = esito,
                Dettaglio = dettaglio
            });
            // Rotation runs after the add, so the new entry counts toward the limit.
            glovocicache = ruotavocifnz(glovocicache);
            string json = JsonSerializer.Serialize(glovocicache, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(glopercorsofile, json, new System.Text.UTF8Encoding(false));
        }
        catch
        {
            // Mai propagare errori dalla diagnostica: non deve abbattere l'app.
        }
        finally
        {
            // Reached only after a successful TryEnter, because the earlier return skips the try.
            Monitor.Exit(glolucchetto);
        }
    }

    private static List<VoceLog> leggifilefnz()
    {
        if (!File.Exists(glopercorsofile))
        {
            return new List<VoceLog>();
        }
        try
        {
            // A file holding JSON null also gives an empty list.
            return JsonSerializer.Deserialize<List<VoceLog>>(File.ReadAllText(glopercorsofile)) ?? new List<VoceLog>();
        }
        catch
        {
            // File illeggibile: si riparte da zero.
            return new List<VoceLog>();
        }
    }

    // Oltre il massimo si scartano le voci più vecchie, ma mai errori e avvisi.
    private static List<VoceLog> ruotavocifnz(List<VoceLog> voci)
    {
        if (voci.Count <= glomassimevoci)
        {
            return voci;
        }
        int dascartare = voci.Count - glomassimevoci;
        List<VoceLog> tenute = new List<VoceLog>();
        int scartate = 0;
        foreach (VoceLog voce in voci)
        {
            // The comparison is exact and case-sensitive, so only "ERRORE" and "WARN" are
            // protected.
            bool importante = voce.Esito == "ERRORE" || voce.Esito == "WARN";
            // The oldest unimportant entries go first. Example: with 503 entries, the first 3
            // unimportant ones are dropped. If there are too few unimportant entries, the list
            // stays above 500.
            if (!importante && scartate < dascartare)
            {
                scartate++;
            }
            else
            {
                tenute.Add(voce);
            }
        }
        return tenute;
    }
}
