using System.Drawing;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace BriroTia;

internal enum TipoStrada
{
    Wifi,
    Cavo,
    Vpn,
    Internet
}

/// Una strada: una interfaccia di rete locale su una parte specifica della rete (Wifi, Cavo, Vpn, Internet).
internal sealed class Strada
{
    internal TipoStrada Tipo { get; set; }

    /// Parte della rete su cui c'e' questa strada (es. "192.168.1" per le reti /24 comuni).
    internal string Prefisso { get; set; } = "";

    /// L'indirizzo proprio di questo dispositivo su questa strada.
    internal string IndirizzoLocale { get; set; } = "";

    internal string NomeAdattatore { get; set; } = "";
}

/// Tutte le strade attualmente attive su questa macchina: Wifi, Cavo, Vpn, Internet. Pure rilevazione, nessuna vita propria.
internal static class Strade
{
    // Cache a tempo di tutte le strade attive, per non fare tre giri completi delle interfacce di rete
    // ad ogni richiesta (lenta e bloccante).
    private static readonly object glolucchettoStrade = new();
    private static List<Strada>? glostradeCache;
    private static DateTime gloScadenzaStradeCache = DateTime.MinValue;
    private static readonly int gloMillisecondiValiditaStrade = 8000;
    // Cresce a ogni invalidazione: un giro di interfacce iniziato prima non va messo in cache.
    private static int gloGenerazioneStrade;

    static Strade()
    {
        // If subscribing to address changes fails, the cache is refreshed only by expiry.
        try
        {
            // Cambia qualcosa nella configurazione di rete (Wifi aggiunto/rimosso, VPN):
            // la cache va buttata per ricalcolare subito.
            NetworkChange.NetworkAddressChanged += (_, _) => InvalidaCachefnz();
        }
        catch { }
    }

    internal static void InvalidaCachefnz()
    {
        lock (glolucchettoStrade)
        {
            glostradeCache = null;
            gloGenerazioneStrade++;
        }
    }

    /// Tutte le strade attualmente attive, con cache breve (vedi sopra).
    internal static List<Strada> ElencoAttivefnz()
    {
        int generazione;
        lock (glolucchettoStrade)
        {
            generazione = gloGenerazioneStrade;
            if (glostradeCache is not null && DateTime.Now < gloScadenzaStradeCache)
            {
                return glostradeCache;
            }
        }
        // The slow enumeration runs outside the lock so other callers are not blocked; two callers
        // that miss the cache at the same time may both enumerate.
        var risultato = enumeraStradefnz();
        lock (glolucchettoStrade)
        {
            // Only cache if no invalidation happened while the interfaces were being read;
            // otherwise the stale list would survive a network change for up to 8 seconds. The
            // caller still gets this result either way.
            if (generazione == gloGenerazioneStrade)
            {
                glostradeCache = risultato;
                gloScadenzaStradeCache = DateTime.Now.AddMilliseconds(gloMillisecondiValiditaStrade);
            }
        }
        return risultato;
    }

    private static List<Strada> enumeraStradefnz()
    {
        var risultato = new List<Strada>();
        foreach (var scheda in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Adapters that are not Up, and loopback, never become routes.
            if (scheda.OperationalStatus != OperationalStatus.Up || scheda.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }
            foreach (var indirizzo in scheda.GetIPProperties().UnicastAddresses)
            {
                // Only IPv4 addresses are listed, since the prefix logic needs four dotted octets.
                if (indirizzo.Address.AddressFamily != AddressFamily.InterNetwork)
                {
                    continue;
                }
                var cifre = indirizzo.Address.ToString().Split('.');
                if (cifre.Length != 4)
                {
                    continue;
                }
                risultato.Add(new Strada
                {
                    Prefisso = $"{cifre[0]}.{cifre[1]}.{cifre[2]}",
                    IndirizzoLocale = indirizzo.Address.ToString(),
                    Tipo = classificatipofnz(scheda),
                    NomeAdattatore = scheda.Name
                });
            }
        }
        return risultato;
    }

    /// Classifica un'interfaccia di rete nel tipo di strada: Wifi, Cavo, Vpn, Internet.
    private static TipoStrada classificatipofnz(NetworkInterface scheda)
    {
        // Lowercased so the name checks below ignore case.
        string identificatore = (scheda.Name + " " + scheda.Description).ToLowerInvariant();

        // The VPN test comes before the adapter-type tests, so an adapter whose name or
        // description matches wins as Vpn even when it reports Ethernet or Wireless80211. Matching
        // is by substring, so "tun" also matches any longer word containing it.
        bool sembraVpn = identificatore.Contains("tailscale")
            || identificatore.Contains("wireguard")
            || identificatore.Contains("openvpn")
            || identificatore.Contains("vpn")
            || identificatore.Contains("tunnel")
            || identificatore.Contains("tun")
            || identificatore.Contains("tap")
            || scheda.NetworkInterfaceType == NetworkInterfaceType.Tunnel;
        if (sembraVpn)
        {
            return TipoStrada.Vpn;
        }
        if (scheda.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
        {
            return TipoStrada.Wifi;
        }
        if (scheda.NetworkInterfaceType == NetworkInterfaceType.Ethernet
            || scheda.NetworkInterfaceType == NetworkInterfaceType.GigabitEthernet
            || scheda.NetworkInterfaceType == NetworkInterfaceType.FastEthernetT
            || scheda.NetworkInterfaceType == NetworkInterfaceType.FastEthernetFx)
        {
            return TipoStrada.Cavo;
        }
        return TipoStrada.Internet;
    }

    /// Colore associato a una strada: veloce per Wifi e Cavo, medio per VPN, lento per il resto.
    internal static Color Colorefnz(TipoStrada tipo) => tipo switch
    {
        TipoStrada.Wifi => Colori.glostradaveloce,
        TipoStrada.Cavo => Colori.glostradaveloce,
        TipoStrada.Vpn => Colori.glostradamedia,
        _ => Colori.glostradalenta
    };

    /// La strada migliore tra quelle ATTIVE ADESSO, o null se non c'e' nessuna strada attiva.
    internal static TipoStrada? MigliorAttivafnz()
    {
        var attive = ElencoAttivefnz();
        if (attive.Count == 0)
        {
            return null;
        }
        // Lower priority value means better. On a tie the earliest route in the list is kept.
        var migliore = attive[0].Tipo;
        int prioritaMigliore = ViaMigliore.PrioritaDafnz(migliore);
        foreach (var strada in attive)
        {
            int priorita = ViaMigliore.PrioritaDafnz(strada.Tipo);
            if (priorita < prioritaMigliore)
            {
                prioritaMigliore = priorita;
                migliore = strada.Tipo;
            }
        }
        return migliore;
    }

    /// Indirizzo del default gateway sulla stessa subnet di `ip` (es. l'IP del modem/router locale); stringa vuota se non lo trova.
    internal static string GatewayPerIndirizzofnz(string ip)
    {
        // Only dotted IPv4 text with four parts is accepted; anything else gives "".
        var cifre = ip.Split('.');
        if (cifre.Length != 4)
        {
            return "";
        }
        string prefisso = $"{cifre[0]}.{cifre[1]}.{cifre[2]}";
        try
        {
            foreach (var strada in ElencoAttivefnz())
            {
                if (strada.Prefisso != prefisso)
                {
                    continue;
                }
                // Interfaces are read again because a Strada keeps only the adapter name, and the
                // gateway is found by matching that name.
                foreach (var scheda in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (scheda.Name != strada.NomeAdattatore)
                    {
                        continue;
                    }
                    foreach (var gw in scheda.GetIPProperties().GatewayAddresses)
                    {
                        if (gw.Address.AddressFamily == AddressFamily.InterNetwork
                            && !gw.Address.Equals(IPAddress.Any))
                        {
                            return gw.Address.ToString();
                        }
                    }
                }
            }
        }
        catch (Exception)
        {
            // Se non riusciamo a leggere i gateway, non blocchiamo la diagnostica: semplicemente non troviamo il router.
        }
        return "";
    }

    internal static string Etichettafnz(TipoStrada tipo) => tipo switch
    {
        TipoStrada.Wifi => "Wifi",
        TipoStrada.Cavo => "Cavo",
        TipoStrada.Vpn => "VPN",
        _ => "Internet"
    };
}
