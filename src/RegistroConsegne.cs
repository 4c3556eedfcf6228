/*
 * Keeps an in-memory, process-wide record of deliveries keyed by file hash, storing each one's
 * latest state and when it was set. Every mark and query runs under one lock and first drops
 * entries not updated for more than 24 hours, so only recent deliveries are remembered.
 */
namespace BriroTia;

internal static class RegistroConsegne
{
    internal enum StatoConsegna
    {
        InStaging,
        Pubblicato,
        Rifiutato,
    }

    private static readonly object glolucchetto = new();
    private static readonly Dictionary<string, Voce> gloregistro = new();
    /// <summary>
    /// Hours an entry survives after its last update; e.g. marked at 10:00, it is dropped by the
    /// first call after 10:00 the next day.
    /// </summary>
    private static readonly int gloscadenzaoreconsegne = 24;

    private sealed class Voce
    {
        internal StatoConsegna Stato;
        internal DateTime Aggiornato;
    }

    /// <summary>
    /// Caller must hold glolucchetto; keys are collected first because removing from a Dictionary
    /// while enumerating it throws.
    /// </summary>
    private static void potafnz()
    {
        DateTime limite = DateTime.Now.AddHours(-gloscadenzaoreconsegne);
        var datapotare = new List<string>();
        foreach (KeyValuePair<string, Voce> voce in gloregistro)
        {
            if (voce.Value.Aggiornato < limite)
            {
                datapotare.Add(voce.Key);
            }
        }

        foreach (string chiave in datapotare)
        {
            gloregistro.Remove(chiave);
        }
    }

    private static void segnafnz(string hash, StatoConsegna stato)
    {
        // Null or empty hashes are ignored, so they never enter the record.
        if (string.IsNullOrEmpty(hash))
        {
            return;
        }

        lock (glolucchetto)
        {
            potafnz();
            if (!gloregistro.TryGetValue(hash, out Voce? voce))
            {
                voce = new Voce();
                gloregistro[hash] = voce;
            }

            // Overwrites any earlier state, and refreshing the timestamp restarts the 24-hour
            // window.
            voce.Stato = stato;
            voce.Aggiornato = DateTime.Now;
        }
    }

    internal static void SegnaStagingfnz(string hash)
    {
        segnafnz(hash, StatoConsegna.InStaging);
    }

    internal static void SegnaPubblicatofnz(string hash)
    {
        segnafnz(hash, StatoConsegna.Pubblicato);
    }

    internal static void SegnaRifiutatofnz(string hash)
    {
        segnafnz(hash, StatoConsegna.Rifiutato);
    }

    internal static bool EGiaPubblicatofnz(string hash)
    {
        if (string.IsNullOrEmpty(hash))
        {
            return false;
        }

        lock (glolucchetto)
        {
            potafnz();
            // Staging, rejected, expired and unknown hashes all give false.
            return gloregistro.TryGetValue(hash, out Voce? voce) && voce.Stato == StatoConsegna.Pubblicato;
        }
    }
}
