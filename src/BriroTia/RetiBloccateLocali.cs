/*
 * Keeps a local list of blocked networks and saves it as indented JSON in a "cfg" folder under the
 * data folder returned by Comuni.CartellaDatifnz(). Each network ID is either blocked permanently
 * or blocked until a stated time. Every public method first loads the file once into the static
 * cache glocfg, then works on that cache. Methods that change the list write the whole cache back
 * to the file. Expired temporary blocks are hidden by Elencofnz, and are deleted only when
 * EBloccataperinvitofnz finds one.
 */
using System.Text.Json.Serialization;

namespace BriroTia;

internal sealed class ReteBloccata
{
    [JsonPropertyName("idrete")]
    public string IdRete { get; set; } = "";

    [JsonPropertyName("nomerete")]
    public string NomeRete { get; set; } = "";

    /// Null = permanente; altrimenti scadenza (blocco temporaneo, es. dopo un 'rifiuta').
    [JsonPropertyName("scadenza")]
    public DateTime? Scadenza { get; set; }
}

/// <summary>
/// This is the root object of the JSON file, and it holds the entries under the key "elenco".
/// </summary>
internal sealed class ContenutoRetiBloccateCfg
{
    [JsonPropertyName("elenco")]
    public List<ReteBloccata> Elenco { get; set; } = [];
}

internal static class RetiBloccateLocali
{
    // Durata del blocco temporaneo dopo un rifiuto da parte dell'utente.
    private const int gloOreCooldownRifiuto = 24;

    /// <summary>
    /// This is null until caricafnz first runs, and later calls reuse it without reading the file
    /// again.
    /// </summary>
    private static ContenutoRetiBloccateCfg? glocfg;

    /// Blocca permanentemente una rete: elenco locale, da questa rete non arriveranno piu' inviti automatici.
    internal static void BloccaPermanentefnz(string idrete, string nomerete)
    {
        if (string.IsNullOrEmpty(idrete))
        {
            return;
        }

        caricafnz();
        // Removing every entry for this ID before adding the new one keeps a single entry per ID.
        // A permanent block therefore replaces an earlier temporary one.
        glocfg!.Elenco.RemoveAll(r => r.IdRete == idrete);
        glocfg.Elenco.Add(new ReteBloccata { IdRete = idrete, NomeRete = nomerete, Scadenza = null });
        salvafnz();
        LogDiagnostico.Scrivifnz(nameof(RetiBloccateLocali), "blocco permanente", "OK", $"{nomerete} ({idrete})");
    }

    /// Blocca temporaneamente una rete (es. dopo che l'utente ha rifiutato): scade dopo gloOreCooldownRifiuto.
    /// Se esiste gia' un blocco PERMANENTE per questa rete, non fa nulla (il permanente prevale).
    internal static void BloccaTemporaneofnz(string idrete, string nomerete)
    {
        if (string.IsNullOrEmpty(idrete))
        {
            return;
        }

        caricafnz();
        if (glocfg!.Elenco.Any(r => r.IdRete == idrete && r.Scadenza is null))
        {
            return; // gia' bloccata permanentemente, non serve il temporaneo
        }
        glocfg.Elenco.RemoveAll(r => r.IdRete == idrete);
        // The expiry uses local time, so a refusal at 10:00 blocks the network until 10:00 on the
        // next day.
        glocfg.Elenco.Add(new ReteBloccata { IdRete = idrete, NomeRete = nomerete, Scadenza = DateTime.Now.AddHours(gloOreCooldownRifiuto) });
        salvafnz();
        LogDiagnostico.Scrivifnz(nameof(RetiBloccateLocali), "blocco temporaneo (rifiuto)", "OK", $"{nomerete} ({idrete})");
    }

    internal static void Sbloccafnz(string idrete)
    {
        caricafnz();
        // The file is rewritten only when at least one entry was removed. Unblocking an ID that is
        // not listed leaves the file untouched.
        if (glocfg!.Elenco.RemoveAll(r => r.IdRete == idrete) > 0)
        {
            salvafnz();
        }
    }

    internal static bool EBloccataperinvitofnz(string idrete)
    {
        if (string.IsNullOrEmpty(idrete))
        {
            return false;
        }
        caricafnz();
        // Only the first entry with this ID is checked, which works because the blocking methods
        // never store two entries for one ID.
        var blocco = glocfg!.Elenco.FirstOrDefault(r => r.IdRete == idrete);
        if (blocco is null)
        {
            return false;
        }
        if (blocco.Scadenza is null)
        {
            return true; // permanente
        }
        if (blocco.Scadenza.Value > DateTime.Now)
        {
            return true; // ancora nel periodo di cooldown
        }
        // Scaduto: pulisci e lascia passare l'invito.
        glocfg.Elenco.Remove(blocco);
        salvafnz();
        return false;
    }

    internal static List<ReteBloccata> Elencofnz()
    {
        caricafnz();
        // Expired entries are filtered out here but stay in the cache. The result is a new list
        // sorted by network name, so changes to it do not reach glocfg.
        return [.. glocfg!.Elenco.Where(r => r.Scadenza is null || r.Scadenza.Value > DateTime.Now).OrderBy(r => r.NomeRete)];
    }

    private static void caricafnz()
    {
        if (glocfg is not null)
        {
            return;
        }
        string percorso = Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_retibloccate_BriroTia.json");
        try
        {
            // A missing or unreadable file is not an error for callers, because the list then
            // starts empty.
            if (File.Exists(percorso))
            {
                glocfg = System.Text.Json.JsonSerializer.Deserialize<ContenutoRetiBloccateCfg>(File.ReadAllText(percorso));
            }
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz(nameof(RetiBloccateLocali), "lettura cfg", "ERRORE", ex.Message);
        }
        // This also covers a file whose JSON content deserializes to null.
        glocfg ??= new ContenutoRetiBloccateCfg();
    }

    private static void salvafnz()
    {
        string cartella = Path.Combine(Comuni.CartellaDatifnz(), "cfg");
        string percorso = Path.Combine(cartella, "cfg_retibloccate_BriroTia.json");
        try
        {
            if (!Directory.Exists(cartella))
            {
                Directory.CreateDirectory(cartella);
            }
            string contenuto = System.Text.Json.JsonSerializer.Serialize(glocfg!, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            // UTF8Encoding(false) writes the file without a byte order mark. A failed write is
            // only logged, so the in-memory change still applies for the rest of the run.
            File.WriteAllText(percorso, contenuto, new System.Text.UTF8Encoding(false));
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz(nameof(RetiBloccateLocali), "scrittura cfg", "ERRORE", ex.Message);
        }
    }
}
