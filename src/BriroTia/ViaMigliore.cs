using System.Net;
using System.Net.Sockets;

namespace BriroTia;

// La via migliore verso ogni dispositivo: priorita' delle strade (0 LAN, 1 VPN, 2 internet, piu' basso
// e' meglio) e indirizzi a cui ogni dispositivo e' stato visto. Solo in memoria.
internal static class ViaMigliore
{
    // Priorita' di un indirizzo vuoto o non valido: peggiore di qualunque via reale.
    internal const int gloprioritanonraggiungibile = 3;
    private const int glotimeoutprovaviamillisecondi = 1500;

    private sealed class Telemetria
    {
        internal readonly List<string> Indirizzi = new();
        internal DateTime UltimoContatto;
    }

    private static readonly object glolucchetto = new();
    private static readonly Dictionary<string, Telemetria> glotelemetria = new();

    internal static int PrioritaDafnz(TipoStrada tipo) => tipo switch
    {
        TipoStrada.Wifi => 0,
        TipoStrada.Cavo => 0,
        TipoStrada.Vpn => 1,
        _ => 2
    };

    // Priorita' della strada che raggiunge l'indirizzo: quella della strada attiva sulla stessa parte di
    // rete; fuori da ogni strada, VPN per lo spazio condiviso 100.64.0.0/10 (Tailscale e simili), internet
    // per il resto.
    internal static int ClassificaPrioritafnz(string ip)
    {
        Strada? strada = stradaperindirizzofnz(ip, out bool valido);
        if (!valido)
        {
            return gloprioritanonraggiungibile;
        }
        if (strada != null)
        {
            return PrioritaDafnz(strada.Tipo);
        }
        return eindirizzovpnfnz(ip) ? PrioritaDafnz(TipoStrada.Vpn) : PrioritaDafnz(TipoStrada.Internet);
    }

    internal static void ReimpostaIndirizzifnz(string id, IEnumerable<string> indirizzi)
    {
        lock (glolucchetto)
        {
            Telemetria voce = vocefnz(id);
            voce.Indirizzi.Clear();
            voce.Indirizzi.AddRange(indirizzi.Where(a => !string.IsNullOrWhiteSpace(a)).Distinct());
        }
    }

    internal static void RegistraIndirizzofnz(string id, string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            return;
        }
        lock (glolucchetto)
        {
            Telemetria voce = vocefnz(id);
            if (!voce.Indirizzi.Contains(ip))
            {
                voce.Indirizzi.Add(ip);
            }
        }
    }

    internal static void RegistraContattoRiuscitofnz(string id)
    {
        lock (glolucchetto)
        {
            vocefnz(id).UltimoContatto = DateTime.Now;
        }
    }

    // Etichetta della via e priorita' mostrate nella colonna Stato; senza IP in catalogo vale il
    // migliore degli indirizzi noti del dispositivo. Nessun I/O: gira durante il disegno dell'elenco.
    internal static (string, int) ViaVisualizzatafnz(string id, string ip)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            lock (glolucchetto)
            {
                ip = glotelemetria.TryGetValue(id, out Telemetria? voce)
                    ? voce.Indirizzi.OrderBy(ClassificaPrioritafnz).FirstOrDefault() ?? ""
                    : "";
            }
        }
        Strada? strada = stradaperindirizzofnz(ip, out bool valido);
        if (!valido)
        {
            return ("nessuna via", gloprioritanonraggiungibile);
        }
        if (strada != null)
        {
            return (Strade.Etichettafnz(strada.Tipo), PrioritaDafnz(strada.Tipo));
        }
        TipoStrada tipo = eindirizzovpnfnz(ip) ? TipoStrada.Vpn : TipoStrada.Internet;
        return (Strade.Etichettafnz(tipo), PrioritaDafnz(tipo));
    }

    internal static string EtichettaPrioritafnz(int priorita) => priorita switch
    {
        0 => "priorita' alta",
        1 => "priorita' media",
        2 => "priorita' bassa",
        _ => "non raggiungibile"
    };

    // Durante un invio: un indirizzo noto del destinatario con priorita' migliore di quello in uso
    // che risponde sulla porta 47900, oppure null.
    internal static string? CercaViaMigliorefnz(string id, string ipattuale)
    {
        int prioritaattuale = ClassificaPrioritafnz(ipattuale);
        List<string> candidati;
        lock (glolucchetto)
        {
            candidati = glotelemetria.TryGetValue(id, out Telemetria? voce)
                ? voce.Indirizzi.Where(a => a != ipattuale && ClassificaPrioritafnz(a) < prioritaattuale)
                    .OrderBy(ClassificaPrioritafnz).ToList()
                : new List<string>();
        }
        foreach (string candidato in candidati)
        {
            using Socket? prova = Trasferimento.Connettifnz(candidato, glotimeoutprovaviamillisecondi);
            if (prova != null)
            {
                LogDiagnostico.Scrivifnz("ViaMigliore", "via migliore trovata", "OK", $"{id}: {ipattuale} -> {candidato}");
                return candidato;
            }
        }
        return null;
    }

    private static Telemetria vocefnz(string id)
    {
        if (!glotelemetria.TryGetValue(id, out Telemetria? voce))
        {
            voce = new Telemetria();
            glotelemetria[id] = voce;
        }
        return voce;
    }

    private static Strada? stradaperindirizzofnz(string ip, out bool valido)
    {
        bool ipv4 = !string.IsNullOrWhiteSpace(ip) && IPAddress.TryParse(ip, out IPAddress? indirizzo)
            && indirizzo.AddressFamily == AddressFamily.InterNetwork && ip.Split('.').Length == 4;
        // Un nome host (DDNS) e' una via internet.
        valido = ipv4 || (!string.IsNullOrWhiteSpace(ip) && Uri.CheckHostName(ip) == UriHostNameType.Dns);
        if (!ipv4)
        {
            return null;
        }
        string prefisso = ip.Substring(0, ip.LastIndexOf('.'));
        return Strade.ElencoAttivefnz().Where(s => s.Prefisso == prefisso).OrderBy(s => PrioritaDafnz(s.Tipo)).FirstOrDefault();
    }

    private static bool eindirizzovpnfnz(string ip)
    {
        string[] cifre = ip.Split('.');
        return cifre.Length == 4 && cifre[0] == "100" && int.TryParse(cifre[1], out int secondo) && secondo >= 64 && secondo <= 127;
    }
}
