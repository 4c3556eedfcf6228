namespace BriroTia;

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Client DDNS: aggiorna il record dello hostname DDNS configurato (DuckDNS o provider dyndns2), cosi' un
/// server ospitato su IP dinamico resta raggiungibile da remoto. E' un'opzione facoltativa: attiva solo se
/// abilitata e con lo hostname configurato dall'utente. L'aggiornamento parte subito e poi si ripete ogni
/// 300 secondi finche' il ruolo server resta attivo sulla rete corrente.
///
/// La password non viene mai scritta in chiaro nel file cfg: e' cifrata con DPAPI (ProtectedData.Protect)
/// all'atto del salvataggio delle credenziali, e decifrata solo quando serve. In ingresso la sentinella
/// "password invariata" mantiene la password gia' salvata.
/// Provider: DuckDNS per gli hostname in .duckdns.org, dyndns2 (server dynupdate.no-ip.com) per gli hostname
/// con un suffisso noto, altrimenti dyndns2 verso il server personalizzato, se configurato.
/// </summary>
internal static class Ddns
{
    /// <summary>Suffissi degli hostname riconosciuti come provider dyndns2.</summary>
    private static readonly string[] glosuffissidyndns2noti =
        { "no-ip.com", "no-ip.org", "no-ip.biz", "ddns.net", "hopto.org", "zapto.org",
          "myftp.org", "myftp.biz", "sytes.net", "servebeer.com", "servehttp.com" };

    private const int glointervalloaggiornamentosecondi = 300;
    private const int glotimeoutsecondi = 8;
    /// <summary>
    /// Each request is bounded at 8 s, so it ends or fails well before the next 300 s tick.
    /// </summary>
    private static readonly HttpClient glohttpclient = new() { Timeout = TimeSpan.FromSeconds(glotimeoutsecondi) };
    private static ContenutoDdnsCfg? glocfg;
    private static System.Threading.Timer? glotimer;
    // Il salvataggio arriva sia dall'interfaccia sia dal timer: uno alla volta.
    private static readonly object glolucchettosalvataggio = new();

    /// <summary>Sentinella per la password invariata: ricevuta in ingresso, mantiene la password salvata.</summary>
    internal const string glosentinellapassworddnsinvariata = "«password invariata»";

    /// <summary>La configurazione DDNS corrente.</summary>
    internal static ContenutoDdnsCfg Correntifnz()
    {
        caricafnz();
        return glocfg!;
    }

    /// <summary>
    /// Salva le credenziali DDNS. Se passwordinchiaro e' la sentinella, la password precedente cifrata viene
    /// mantenuta invariata.
    /// Hostname, nome utente e server personalizzato vengono salvati trimmati.
    /// </summary>
    internal static void ImpostaCredenzialifnz(bool abilitato, string hostname, string nomeutente,
        string passwordinchiaro, string serverpersonalizzato)
    {
        caricafnz();
        glocfg!.Abilitato = abilitato;
        // Un hostname nuovo non e' ancora stato aggiornato: non va condiviso come raggiungibile.
        if (glocfg.Hostname != hostname.Trim()) glocfg.UltimoAggiornamentoRiuscito = false;
        glocfg.Hostname = hostname.Trim();
        glocfg.NomeUtente = nomeutente.Trim();
        glocfg.ServerPersonalizzato = serverpersonalizzato.Trim();
        // An empty string is not the sentinel: it clears the stored password, because
        // cifrapasswordfnz returns "". Passing the sentinel back unchanged from the field keeps a
        // ciphertext that this Windows user cannot decrypt.
        if (passwordinchiaro != glosentinellapassworddnsinvariata)
        {
            glocfg.PasswordCifrata = cifrapasswordfnz(passwordinchiaro);
        }

        salvafnz();
    }

    /// <summary>
    /// La password decifrata (vuota se assente o non decifrabile).
    /// </summary>
    internal static string LeggiPasswordDecifratafnz()
    {
        caricafnz();
        return decifrapasswordfnz(glocfg!.PasswordCifrata);
    }

    /// <summary>
    /// Password pronta per il campo di interfaccia: sentinella se presente ma non decifrabile in chiaro.
    /// </summary>
    internal static string PasswordPerCampofnz()
    {
        caricafnz();
        if (string.IsNullOrEmpty(glocfg!.PasswordCifrata))
        {
            return "";
        }

        string chiaro = decifrapasswordfnz(glocfg.PasswordCifrata);
        // A ciphertext that decrypts to empty shows the sentinel, so saving the form as is keeps
        // the stored value instead of erasing it.
        return chiaro.Length > 0 ? chiaro : glosentinellapassworddnsinvariata;
    }

    /// <summary>
    /// Riconosce il provider da usare. TipoProviderDdns.DuckDns per un hostname in .duckdns.org;
    /// TipoProviderDdns.Dyndns2 per un hostname dei noti suffissi di glosuffissidyndns2noti;
    /// TipoProviderDdns.Sconosciuto altrimenti.
    /// </summary>
    internal static TipoProviderDdns RilevaProviderfnz(string hostnamedaesaminare = null)
    {
        caricafnz();
        // Lower-casing makes the suffix match case-insensitive.
        string hostname = (hostnamedaesaminare ?? glocfg!.Hostname).ToLowerInvariant();
        // "casa.duckdns.org" matches, but a bare "duckdns.org" does not.
        if (hostname.EndsWith(".duckdns.org"))
        {
            return TipoProviderDdns.DuckDns;
        }

        foreach (string suffisso in glosuffissidyndns2noti)
        {
            // The leading dot means only subdomains match. "no-ip.com" itself or "myno-ip.com"
            // fall to Sconosciuto.
            if (hostname.EndsWith("." + suffisso))
            {
                return TipoProviderDdns.Dyndns2;
            }
        }

        return TipoProviderDdns.Sconosciuto;
    }

    /// <summary>
    /// Hostname DDNS da condividere: non nullo solo se DDNS e' attivo, lo hostname e' valorizzato e
    /// l'ultimo aggiornamento del record e' andato a buon fine.
    /// </summary>
    internal static string IndirizzoDaCondividerefnz()
    {
        caricafnz();
        if (!glocfg!.Abilitato || string.IsNullOrWhiteSpace(glocfg.Hostname) || !glocfg.UltimoAggiornamentoRiuscito)
        {
            return null;
        }

        return glocfg.Hostname;
    }

    /// <summary>
    /// Esegue l'aggiornamento del record DDNS per lo hostname configurato, decifrando la password a
    /// runtime. Restituisce true se il provider ha confermato l'aggiornamento riuscito, false in caso di
    /// errore o risposta negativa del provider; l'esito viene salvato in UltimoAggiornamentoRiuscito.
    /// </summary>
    internal static async Task<bool> AggiornaOrafnz()
    {
        caricafnz();
        // Here the stored outcome is neither changed nor saved.
        if (!glocfg!.Abilitato || string.IsNullOrWhiteSpace(glocfg.Hostname))
        {
            return false;
        }

        bool esitofinale;
        try
        {
            TipoProviderDdns provider = RilevaProviderfnz();
            switch (provider)
            {
                case TipoProviderDdns.DuckDns:
                    esitofinale = await aggiornaduckdnsfnz();
                    break;
                case TipoProviderDdns.Dyndns2:
                    esitofinale = await aggiornadyndns2fnz("dynupdate.no-ip.com");
                    break;
                default:
                    // Provider non riconosciuto: dyndns2 verso il server personalizzato, se fornito.
                    esitofinale = string.IsNullOrWhiteSpace(glocfg.ServerPersonalizzato)
                        ? false
                        : await aggiornadyndns2fnz(glocfg.ServerPersonalizzato);
                    break;
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Ddns", "aggiornamento", "WARN", eccezione.Message);
            esitofinale = false;
        }

        // This is saved after every attempt, so a single failure immediately withdraws the
        // hostname from IndirizzoDaCondividerefnz.
        glocfg.UltimoAggiornamentoRiuscito = esitofinale;
        salvafnz();
        return esitofinale;
    }

    /// <summary>
    /// Protocollo DuckDNS:
    /// https://www.duckdns.org/update?domains=SOTTODOMINIO&amp;token=TOKEN&amp;ip=
    /// </summary>
    private static async Task<bool> aggiornaduckdnsfnz()
    {
        // Example: "casa.duckdns.org" becomes "casa".
        string sottodominio = glocfg!.Hostname.EndsWith(".duckdns.org")
            ? glocfg.Hostname[..^".duckdns.org".Length]
            : glocfg.Hostname;
        string token = decifrapasswordfnz(glocfg.PasswordCifrata);
        // The empty ip parameter leaves DuckDNS to take the address the request comes from.
        string url = $"https://www.duckdns.org/update?domains={sottodominio}&token={token}&ip=";
        using HttpResponseMessage risposta = await glohttpclient.GetAsync(url);
        string corpo = await risposta.Content.ReadAsStringAsync();
        // The HTTP status is not checked; only a body of "OK" counts as success.
        return corpo.Trim().Equals("OK", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Protocollo dyndns2: GET https://&lt;server&gt;/nic/update?hostname=&lt;hostname&gt;, autenticazione
    /// Basic. Risposta riuscita se inizia con "good" (record aggiornato) o "nochg" (record gia' al valore
    /// corrente).
    /// </summary>
    private static async Task<bool> aggiornadyndns2fnz(string serveraggiornamento)
    {
        string password = decifrapasswordfnz(glocfg!.PasswordCifrata);
        using HttpRequestMessage richiesta = new(HttpMethod.Get,
            "https://" + serveraggiornamento + "/nic/update?hostname=" + glocfg.Hostname);
        // Basic credentials are "user:password" in UTF-8, then base64. Example: "u" and "p" give
        // "u:p", which encodes to "dTpw".
        string autenticazione = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(glocfg.NomeUtente + ":" + password));
        richiesta.Headers.Authorization = new AuthenticationHeaderValue("Basic", autenticazione);
        richiesta.Headers.UserAgent.ParseAdd("DorlaFenShare-Windows/1.0 dorlafen.it");
        using HttpResponseMessage risposta = await glohttpclient.SendAsync(richiesta);
        string testo = (await risposta.Content.ReadAsStringAsync()).Trim();
        // Any other reply, such as badauth or nohost, is a failure.
        return testo.StartsWith("good", StringComparison.OrdinalIgnoreCase)
               || testo.StartsWith("nochg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Avvia l'aggiornamento periodico DDNS se DDNS e' abilitato e il ruolo server e' attivo sulla rete
    /// indicata; altrimenti lo ferma. Da chiamare quando cambiano ruolo o rete.
    /// </summary>
    internal static void AggiornaPerReteAttivafnz(string nomereteattiva)
    {
        caricafnz();
        // A null network name always stops the timer.
        if (glocfg!.Abilitato && nomereteattiva != null && RuoloServer.EAttivofnz(nomereteattiva))
        {
            avviafnz();
        }
        else
        {
            fermafnz();
        }
    }

    private static void avviafnz()
    {
        // An already running timer is not recreated, so repeated calls neither reset the schedule
        // nor trigger an extra immediate update.
        if (glotimer != null)
        {
            return;
        }

        // A due time of 0 runs the first update immediately, then every 300,000 ms. The returned
        // task is discarded, and failures inside it are logged by AggiornaOrafnz.
        glotimer = new System.Threading.Timer(_ => _ = AggiornaOrafnz(), null, 0, glointervalloaggiornamentosecondi * 1000);
    }

    private static void fermafnz()
    {
        // This is harmless when already stopped. Dispose without a wait handle does not wait, so a
        // callback already running may still finish and save.
        glotimer?.Dispose();
        glotimer = null;
    }

    /// <summary>
    /// Cifratura della password con DPAPI (ProtectedData, scope DataProtectionScope.CurrentUser): la
    /// password DDNS resta legata all'utente di Windows corrente.
    /// </summary>
    private static string cifrapasswordfnz(string passwordinchiaro)
    {
        if (string.IsNullOrEmpty(passwordinchiaro))
        {
            return "";
        }

        // CurrentUser scope means the ciphertext decrypts only under the same Windows user. Base64
        // lets it sit in the JSON file.
        byte[] cifrato = ProtectedData.Protect(Encoding.UTF8.GetBytes(passwordinchiaro), null,
            DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cifrato);
    }

    private static string decifrapasswordfnz(string passwordcifrata)
    {
        if (string.IsNullOrEmpty(passwordcifrata))
        {
            return "";
        }

        try
        {
            byte[] cifrato = Convert.FromBase64String(passwordcifrata);
            byte[] chiaro = ProtectedData.Unprotect(cifrato, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(chiaro);
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Ddns", "decifratura password", "ERRORE", eccezione.Message);
            // On failure it returns "" instead of throwing, so updates proceed with an empty
            // password.
            return "";
        }
    }

    private static void caricafnz()
    {
        if (glocfg != null)
        {
            return;
        }

        string percorsocfgddns = Path.Combine(Path.Combine(Comuni.CartellaDatifnz(), "cfg"), "cfg_ddns_BriroTia.json");
        try
        {
            if (File.Exists(percorsocfgddns))
            {
                string testo = File.ReadAllText(percorsocfgddns);
                glocfg = JsonSerializer.Deserialize<ContenutoDdnsCfg>(testo);
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Ddns", "lettura cfg ddns", "ERRORE", eccezione.Message);
        }

        if (glocfg == null)
        {
            // A missing or unreadable file yields defaults in memory only; nothing is written
            // until the next save.
            glocfg = new ContenutoDdnsCfg();
        }
    }

    private static void salvafnz()
    {
        string cartella = Path.Combine(Comuni.CartellaDatifnz(), "cfg");
        string percorsocfgddns = Path.Combine(cartella, "cfg_ddns_BriroTia.json");
        try
        {
            if (!Directory.Exists(cartella))
            {
                Directory.CreateDirectory(cartella);
            }

            // The lock covers serialization and the write, so the timer and the interface never
            // interleave partial files.
            lock (glolucchettosalvataggio)
            {
                string testo = JsonSerializer.Serialize(glocfg, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(percorsocfgddns, testo, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            }
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Ddns", "salvataggio cfg ddns", "ERRORE", eccezione.Message);
        }
    }
}
