using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriroTia;

// La scheda di un server di rete pubblicata nella directory bootstrap; gli indirizzi possono avere la porta.
internal sealed class SchedaServerBootstrap
{
    [JsonPropertyName("idDispositivo")]
    public string IdDispositivo { get; set; } = "";
    [JsonPropertyName("nomeDispositivo")]
    public string NomeDispositivo { get; set; } = "";
    [JsonPropertyName("nomeRete")]
    public string NomeRete { get; set; } = "";
    [JsonPropertyName("idRete")]
    public string IdRete { get; set; } = "";
    [JsonPropertyName("indirizzoLocale")]
    public string IndirizzoLocale { get; set; } = "";
    [JsonPropertyName("indirizzoDdns")]
    public string? IndirizzoDdns { get; set; }
    // Istante di pubblicazione (UTC), per la soglia di scadenza.
    [JsonPropertyName("pubblicata")]
    public DateTime Pubblicata { get; set; }
}

// Directory bootstrap (facoltativa): il server di una rete vi pubblica la propria scheda, i membri che non
// trovano un server sulla LAN la leggono. GET dell'endpoint: elenco delle schede; POST: una scheda.
internal static class Bootstrap
{
    private static readonly HttpClient glohttp = new() { Timeout = TimeSpan.FromSeconds(8) };
    private static readonly object glolucchetto = new();
    private static System.Threading.Timer? glotimer;
    private static string glonomerete = "";

    // Schede non scadute lette dall'endpoint; vuoto con il bootstrap spento e per ogni errore.
    internal static async Task<List<SchedaServerBootstrap>> ElencoSchedefnz()
    {
        ContenutoImpostazioniCfg cfg = Impostazioni.Correntifnz();
        if (!cfg.BootstrapAbilitato || string.IsNullOrWhiteSpace(cfg.BootstrapUrlEndpoint))
        {
            return new List<SchedaServerBootstrap>();
        }
        try
        {
            string json = await glohttp.GetStringAsync(cfg.BootstrapUrlEndpoint);
            List<SchedaServerBootstrap> schede = JsonSerializer.Deserialize<List<SchedaServerBootstrap>>(json) ?? new List<SchedaServerBootstrap>();
            return schede.Where(s => s != null && (DateTime.UtcNow - s.Pubblicata.ToUniversalTime()).TotalSeconds <= cfg.BootstrapSogliaScadenzaSecondi).ToList();
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Bootstrap", "lettura schede", "WARN", eccezione.Message);
            return new List<SchedaServerBootstrap>();
        }
    }

    // Con il bootstrap attivo e il ruolo server sulla rete, la scheda si pubblica subito e poi prima che scada.
    internal static void AggiornaPerReteAttivafnz(string? nomereteattiva)
    {
        ContenutoImpostazioniCfg cfg = Impostazioni.Correntifnz();
        lock (glolucchetto)
        {
            glotimer?.Dispose();
            glotimer = null;
            if (!cfg.BootstrapAbilitato || string.IsNullOrWhiteSpace(cfg.BootstrapUrlEndpoint) || nomereteattiva == null || !RuoloServer.EAttivofnz(nomereteattiva))
            {
                return;
            }
            glonomerete = nomereteattiva;
            int intervallo = Math.Max(15, cfg.BootstrapSogliaScadenzaSecondi / 2) * 1000;
            glotimer = new System.Threading.Timer(_ => _ = PubblicaSchedafnz(glonomerete), null, 0, intervallo);
        }
    }

    internal static async Task<bool> PubblicaSchedafnz(string nomerete)
    {
        ContenutoImpostazioniCfg cfg = Impostazioni.Correntifnz();
        Rete? rete = Reti.ElencoOrdinatofnz().FirstOrDefault(r => r.Nome == nomerete);
        if (rete == null)
        {
            return false;
        }
        string? ddns = Ddns.IndirizzoDaCondividerefnz();
        SchedaServerBootstrap scheda = new()
        {
            IdDispositivo = Identita.LeggiIdDispositivofnz(),
            NomeDispositivo = Identita.LeggiNomeDispositivofnz(),
            NomeRete = rete.Nome,
            IdRete = rete.Id,
            IndirizzoLocale = (Discovery.IndirizzoIpLocalefnz() ?? "") + ":47900",
            IndirizzoDdns = string.IsNullOrEmpty(ddns) ? null : ddns + ":47900",
            Pubblicata = DateTime.UtcNow
        };
        try
        {
            using StringContent corpo = new(JsonSerializer.Serialize(scheda), Encoding.UTF8, "application/json");
            using HttpResponseMessage risposta = await glohttp.PostAsync(cfg.BootstrapUrlEndpoint, corpo);
            risposta.EnsureSuccessStatusCode();
            LogDiagnostico.Scrivifnz("Bootstrap", "pubblicazione scheda", "OK", $"'{rete.Nome}' {scheda.IndirizzoLocale}");
            return true;
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Bootstrap", "pubblicazione scheda", "WARN", eccezione.Message);
            return false;
        }
    }
}
