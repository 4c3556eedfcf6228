namespace BriroTia;

using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>
/// Contenuto del file app.json accanto all'eseguibile: nome, versione e descrizione dell'app.
/// </summary>
internal sealed class ContenutoAppJson
{
    [JsonPropertyName("nome")]
    public string Nome { get; set; } = "";

    [JsonPropertyName("versione")]
    public string Versione { get; set; } = "";

    [JsonPropertyName("descrizione")]
    public string Descrizione { get; set; } = "";
}

/// <summary>
/// Valori di identita' del dispositivo conservati tra una sessione e l'altra nel file
/// cfg_identita_BriroTia.json.
/// </summary>
internal sealed class ContenutoIdentitaCfg
{
    [JsonPropertyName("iddispositivo")]
    public string IdDispositivo { get; set; } = "";

    [JsonPropertyName("nomedispositivo")]
    public string NomeDispositivo { get; set; } = "";

    [JsonPropertyName("nomeconfermato")]
    public bool NomeConfermato { get; set; }

    /// <summary>
    /// Vero se e' gia' stato tentato di aggiungere l'eccezione del firewall per la porta di ascolto.
    /// </summary>
    [JsonPropertyName("eccezionefirewalltentata")]
    public bool EccezioneFirewallTentata { get; set; }

    /// <summary>
    /// Ultimo esito noto di UPnP.
    /// </summary>
    [JsonPropertyName("upnpattivo")]
    public bool UpnpAttivo { get; set; }

    /// <summary>
    /// Ultimo istante di avvio visto (UTC, formato ISO 8601), usato da Identita.PrimoAvvioDopoBootfnz.
    /// </summary>
    [JsonPropertyName("ultimobootvisto")]
    public string UltimoBootVisto { get; set; } = "";
}

/// <summary>
/// Lazily loaded caches of app.json and the identity cfg. Every accessor loads on first use, and
/// every setter rewrites the whole identity file at once.
/// </summary>
internal static class Identita
{
    /// <summary>
    /// Versione minima di protocollo richiesta agli apparecchi remoti.
    /// </summary>
    internal const int gloversioneminimaprotocollo = 1;

    /// <summary>
    /// Versione di protocollo emessa da questa build verso gli apparecchi remoti.
    /// </summary>
    internal const int gloprotocolloversione = 2;

    /// <summary>
    /// Scarto massimo, in secondi, tra due istanti di avvio perche' valgano come lo stesso avvio.
    /// </summary>
    internal const int gloavviotolleranzabootsecondi = 120;

    private static ContenutoAppJson? gloappjson;
    private static ContenutoIdentitaCfg? gloidentitacfg;

    /// <summary>
    /// Indica se l'apparecchio remoto e' compatibile: la sua versione minima di protocollo deve essere
    /// almeno gloversioneminimaprotocollo.
    /// </summary>
    internal static bool ECompatibileProtocollofnz(int versioneminimaprotocolloremota)
    {
        // Only the remote minimum is checked against the local minimum. A remote value of 1 or 2
        // is accepted, and 0 is rejected.
        return versioneminimaprotocolloremota >= gloversioneminimaprotocollo;
    }

    /// <summary>
    /// Versione dell'app dal file app.json accanto all'eseguibile.
    /// </summary>
    internal static string LeggiVersioneAppfnz()
    {
        caricaappjsonfnz();
        // Fields missing from app.json come back as "", not as this fallback, because the
        // properties default to "".
        return gloappjson?.Versione ?? "0.000";
    }

    /// <summary>Nome dell'applicazione dal file app.json accanto all'eseguibile.</summary>
    internal static string LeggiNomeAppfnz()
    {
        caricaappjsonfnz();
        return gloappjson?.Nome ?? "BriroTia";
    }

    /// <summary>Identificativo persistente di questo dispositivo.</summary>
    internal static string LeggiIdDispositivofnz()
    {
        caricaidentitacfgfnz();
        // The null-forgiving operator holds because caricaidentitacfgfnz always leaves
        // gloidentitacfg non-null.
        return gloidentitacfg!.IdDispositivo;
    }

    /// <summary>Nome di questo dispositivo.</summary>
    internal static string LeggiNomeDispositivofnz()
    {
        caricaidentitacfgfnz();
        return gloidentitacfg!.NomeDispositivo;
    }

    /// <summary>Vero se il nome del dispositivo e' stato confermato dall'utente.</summary>
    internal static bool LeggiNomeConfermatofnz()
    {
        caricaidentitacfgfnz();
        return gloidentitacfg!.NomeConfermato;
    }

    internal static void ImpostaNomeDispositivofnz(string nuovonome)
    {
        caricaidentitacfgfnz();
        gloidentitacfg!.NomeDispositivo = nuovonome;
        // Setting a name always marks it confirmed, even when it equals the machine name.
        gloidentitacfg.NomeConfermato = true;
        salvaidentitacfgfnz();
    }

    internal static bool LeggiEccezioneFirewallTentatafnz()
    {
        caricaidentitacfgfnz();
        return gloidentitacfg!.EccezioneFirewallTentata;
    }

    internal static void ImpostaEccezioneFirewallTentatafnz()
    {
        caricaidentitacfgfnz();
        gloidentitacfg!.EccezioneFirewallTentata = true;
        salvaidentitacfgfnz();
    }

    /// <summary>
    /// Ultimo esito noto di UPnP.
    /// </summary>
    internal static bool LeggiUpnpAttivofnz()
    {
        caricaidentitacfgfnz();
        return gloidentitacfg!.UpnpAttivo;
    }

    /// <summary>Salva l'esito corrente di UPnP insieme alle altre informazioni di identita'.</summary>
    internal static void ImpostaUpnpAttivofnz(bool attivo)
    {
        caricaidentitacfgfnz();
        gloidentitacfg!.UpnpAttivo = attivo;
        salvaidentitacfgfnz();
    }

    /// <summary>
    /// Vero se l'istante di avvio corrente si discosta da quello salvato di oltre la tolleranza (o se
    /// nessuno e' salvato). I timestamp sono UTC. L'istante corrente viene salvato per i controlli successivi.
    /// </summary>
    internal static bool PrimoAvvioDopoBootfnz()
    {
        caricaidentitacfgfnz();
        // This fallback is used when no Explorer start time is found. It treats the Stopwatch
        // timestamp as elapsed time since start. Example: 36,000,000,000 ticks at 10,000,000 per
        // second is 3600 s, so the instant is one hour before now.
        DateTime istanteavvio = IstanteAvvioSessionefnz()
                                ?? (DateTime.UtcNow - TimeSpan.FromSeconds((double)Stopwatch.GetTimestamp() / Stopwatch.Frequency));

        bool primoavviodopoboot = true;
        // AssumeUniversal with AdjustToUniversal makes both the stored "o" string and any string
        // without an offset parse as UTC, matching istanteavvio. An empty or unparsable value
        // keeps the result true.
        if (DateTime.TryParse(gloidentitacfg!.UltimoBootVisto, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out DateTime ultimoboot))
        {
            // The absolute value is used because the estimate can drift either way. Example:
            // stored 08:00:00 and current 08:01:30 differ by 90 s, which is within 120, so the
            // result is false.
            primoavviodopoboot = Math.Abs((istanteavvio - ultimoboot).TotalSeconds)
                                 > gloavviotolleranzabootsecondi;
        }

        // This is overwritten even within tolerance, so each call compares against the previous
        // call's instant rather than the first one.
        gloidentitacfg.UltimoBootVisto = istanteavvio.ToString("o", CultureInfo.InvariantCulture);
        salvaidentitacfgfnz();
        return primoavviodopoboot;
    }

    /// <summary>
    /// Istante di partenza (UTC) del primo processo Explorer della sessione utente corrente; null se non
    /// rilevabile.
    /// </summary>
    private static DateTime? IstanteAvvioSessionefnz()
    {
        try
        {
            // Explorer processes of other logon sessions are skipped so that only the current
            // user's session counts.
            int sessione = Process.GetCurrentProcess().SessionId;
            DateTime? primoavviosessione = null;
            foreach (Process explorer in Process.GetProcessesByName("explorer"))
            {
                using (explorer)
                {
                    try
                    {
                        if (explorer.SessionId != sessione)
                        {
                            continue;
                        }

                        DateTime partenza = explorer.StartTime.ToUniversalTime();
                        // The earliest start is kept because Explorer can be restarted or run as
                        // several processes.
                        if (primoavviosessione == null || partenza < primoavviosessione)
                        {
                            primoavviosessione = partenza;
                        }
                    }
                    catch
                    {
                        // Il processo puo' uscire tra la ricerca e la lettura dello StartTime.
                    }
                }
            }

            return primoavviosessione;
        }
        catch
        {
            return null;
        }
    }

    private static void caricaappjsonfnz()
    {
        if (gloappjson != null)
        {
            return;
        }

        string percorso = Path.Combine(AppContext.BaseDirectory, "app.json");
        try
        {
            // A JSON literal null is replaced by an empty instance, so the cache is set and the
            // file is never read again.
            gloappjson = JsonSerializer.Deserialize<ContenutoAppJson>(File.ReadAllText(percorso))
                         ?? new ContenutoAppJson();
        }
        catch (Exception eccezione)
        {
            // After a read or parse failure these defaults stay for the whole process lifetime.
            gloappjson = new ContenutoAppJson { Nome = "BriroTia", Versione = "0.000" };
            LogDiagnostico.Scrivifnz("Identita", "lettura app.json", "ERRORE", eccezione.Message);
        }
    }

    private static void caricaidentitacfgfnz()
    {
        if (gloidentitacfg != null)
        {
            return;
        }

        string percorsocfg = Path.Combine(Path.Combine(Comuni.CartellaDatifnz(), "cfg"), "cfg_identita_BriroTia.json");
        try
        {
            if (File.Exists(percorsocfg))
            {
                // A literal null or a failure leaves gloidentitacfg null, which falls through to a
                // fresh identity.
                gloidentitacfg = JsonSerializer.Deserialize<ContenutoIdentitaCfg>(File.ReadAllText(percorsocfg));
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Identita", "lettura cfg identita'", "ERRORE", eccezione.Message);
        }

        if (gloidentitacfg == null)
        {
            // An existing file that cannot be parsed gets overwritten here, so the device receives
            // a new id. "N" gives 32 hex digits without hyphens. The name starts unconfirmed.
            gloidentitacfg = new ContenutoIdentitaCfg
            {
                IdDispositivo = Guid.NewGuid().ToString("N"), NomeDispositivo = Environment.MachineName,
            };
            salvaidentitacfgfnz();
        }
    }

    private static void salvaidentitacfgfnz()
    {
        string cartella = Path.Combine(Comuni.CartellaDatifnz(), "cfg");
        string percorso = Path.Combine(cartella, "cfg_identita_BriroTia.json");
        try
        {
            if (!Directory.Exists(cartella))
            {
                Directory.CreateDirectory(cartella);
            }

            string testo = JsonSerializer.Serialize(gloidentitacfg, new JsonSerializerOptions { WriteIndented = true });
            // UTF-8 is written without a BOM.
            File.WriteAllText(percorso, testo, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Identita", "salvataggio cfg identita'", "ERRORE", eccezione.Message);
        }
    }
}
