/*
 * Keeps the app up to date: a timer periodically downloads a JSON manifest and stores its latest
 * and minimum versions in shared static fields, which the version helpers read. Installers are
 * fetched first from registered peers, most recently seen first, and then from the manifest's URL,
 * and a file is kept only if its SHA-256 matches the manifest. A TCP listener sends that kept copy
 * to any peer that connects, and a peer reporting an older version is pushed an offer followed by
 * the installer bytes. Offers received from others are checked against a freshly downloaded
 * manifest before the user is asked to install and the app exits.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace BriroTia;

internal static class AutoAggiornamento
{
    // Controllo periodico del manifest, fallback di download peer->web.
    private static readonly HttpClient glohttp = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Taken around the peer table, the set of offers already made, and the raise of the
    /// latest-known version from a received offer.
    /// </summary>
    private static readonly object glolucchetto = new();
    /// <summary>
    /// Latest version learned from the manifest or from a newer offer; while empty, peers are
    /// compared against this app's own version.
    /// </summary>
    internal static string gloversioneultimanota = "";
    /// <summary>
    /// Minimum version from the manifest; while empty, SottoVersioneMinimafnz returns false for
    /// every input.
    /// </summary>
    internal static string gloversioneminima = "";
    // peer noti: ip -> (versione, porta ascolto)
    private static readonly Dictionary<string, (string Versione, int Porta, DateTime Visto)> glopeer = new();
    /// <summary>
    /// Loaded lazily by cfgfnz and then reused; null only before the first call.
    /// </summary>
    private static ContenutoAutoAggiornamentoCfg? glocfg;
    private static TcpListener? glolistener;
    /// <summary>
    /// Created once by Avviafnz and disposed by Fermafnz.
    /// </summary>
    private static System.Threading.Timer? glotimercontrollo;

    internal static int gloportaaggiornamento => cfgfnz().PortaAggiornamento;

    /// <summary>
    /// Reads the JSON once from the cfg subfolder of the data folder; a read or parse error is
    /// logged and defaults are used instead.
    /// </summary>
    private static ContenutoAutoAggiornamentoCfg cfgfnz()
    {
        if (glocfg != null) return glocfg;
        string percorso = Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_autoaggiornamento_BriroTia.json");
        try
        {
            if (File.Exists(percorso)) glocfg = JsonSerializer.Deserialize<ContenutoAutoAggiornamentoCfg>(File.ReadAllText(percorso));
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "lettura cfg", "ERRORE", ex.Message); }
        // Defaults are written to disk only when the file is missing, so an existing file that
        // failed to parse is left untouched.
        if (glocfg == null) { glocfg = new ContenutoAutoAggiornamentoCfg(); if (!File.Exists(percorso)) salvacfgfnz(); }
        return glocfg;
    }

    /// <summary>
    /// Serializes the current config as indented JSON, creating the cfg folder first; errors are
    /// only logged.
    /// </summary>
    private static void salvacfgfnz()
    {
        string cartella = Path.Combine(Comuni.CartellaDatifnz(), "cfg");
        string percorso = Path.Combine(cartella, "cfg_autoaggiornamento_BriroTia.json");
        try
        {
            if (!Directory.Exists(cartella)) Directory.CreateDirectory(cartella);
            File.WriteAllText(percorso, JsonSerializer.Serialize(glocfg, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "salvataggio cfg", "ERRORE", ex.Message); }
    }

    /// <summary>
    /// Single cache location next to the executable: the same file is checked against the manifest,
    /// served to peers, offered to them and launched.
    /// </summary>
    private static string percorsocopiainstallerfnz()
        => Path.Combine(AppContext.BaseDirectory, "aggiornamento", "BriroTia.exe");

    internal static void Avviafnz()
    {
        // A disabled config starts neither the listener nor the timer.
        if (!cfgfnz().Attivo) return;
        avvialistenerfnz();
        // Hours are clamped to at least 1 and turned into milliseconds, e.g. 24 hours gives
        // 86,400,000 ms between checks.
        int intervallo = Math.Max(1, cfgfnz().IntervalloControlloOre) * 3600 * 1000;
        // ??= keeps a repeated call from creating a second timer; the first check runs 30 seconds
        // after start and the callback does not wait for it.
        glotimercontrollo ??= new System.Threading.Timer(_ => _ = controllomanifestfnz(), null, 30000, intervallo);
    }

    internal static void Fermafnz()
    {
        // Stopping the listener makes the pending accept throw, which ends accettaloopfnz;
        // clearing both fields lets Avviafnz start them again.
        try { glolistener?.Stop(); } catch { }
        glolistener = null;
        glotimercontrollo?.Dispose();
        glotimercontrollo = null;
    }

    internal static void RegistraPeerfnz(string ip, string versione, int porta)
    {
        // Entries without an IP or with a non-positive port are ignored.
        if (string.IsNullOrEmpty(ip) || porta <= 0) return;
        lock (glolucchetto) glopeer[ip] = (versione ?? "", porta, DateTime.Now);
        // A null version is stored and compared as empty, which VersioneNonAggiornatafnz treats as
        // not outdated, so no offer follows.
        if (VersioneNonAggiornatafnz(versione ?? "")) offriaggiornamentofnz(ip);
    }

    /// <summary>
    /// Keys have the form ip|version, so each peer gets at most one offer per latest-known version
    /// during this process.
    /// </summary>
    private static readonly HashSet<string> glooffertefatte = new();

    // Un peer con versione precedente riceve l'offerta dell'installer verificato gia' scaricato, una volta per versione.
    private static void offriaggiornamentofnz(string ip)
    {
        string percorso = percorsocopiainstallerfnz();
        string versione = gloversioneultimanota;
        // An offer needs both a known latest version and the cached installer file.
        if (string.IsNullOrEmpty(versione) || !File.Exists(percorso)) return;
        lock (glolucchetto)
        {
            // Add returns false for a key already present; the key is recorded before sending, so
            // a send that fails is not retried for that version.
            if (!glooffertefatte.Add(ip + "|" + versione)) return;
        }
        // Runs on a pool thread because it reads the whole file and connects to the peer.
        _ = Task.Run(() =>
        {
            try
            {
                byte[] dati = File.ReadAllBytes(percorso);
                using var client = new TcpClient();
                // Connects to the shared transfer port rather than the port the peer registered,
                // and gives up after 5 seconds.
                if (!client.ConnectAsync(ip, Trasferimento.gloportatrasferimento).Wait(5000)) return;
                using NetworkStream flusso = client.GetStream();
                // The offer JSON goes first, then an 8-byte length and the raw bytes, the layout
                // GestisciOffertafnz reads when HaiByte is true.
                ProtocolloTrasferimento.scrivijsonfnz(flusso, new OffertaAggiornamento { Versione = versione, Sha256 = sha256filefnz(percorso), HaiByte = true });
                flusso.Write(BitConverter.GetBytes((long)dati.Length), 0, 8);
                flusso.Write(dati, 0, dati.Length);
                LogDiagnostico.Scrivifnz("AutoAggiornamento", "offerta aggiornamento a peer", "OK", ip + " versione " + versione);
            }
            catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "offerta aggiornamento a peer " + ip, "ERRORE", ex.Message); }
        });
    }

    // Confronto di versioni per segmenti: 1 se a>b, -1 se a<b, 0 se uguali.
    internal static int ConfrontaVersionifnz(string a, string b)
    {
        // Missing segments count as zero, so 1.2 equals 1.2.0, and segments compare as numbers, so
        // 1.10 is greater than 1.9 (10 against 9 at the second segment).
        int[] sa = segmentifnz(a);
        int[] sb = segmentifnz(b);
        int n = Math.Max(sa.Length, sb.Length);
        for (int i = 0; i < n; i++)
        {
            int x = i < sa.Length ? sa[i] : 0;
            int y = i < sb.Length ? sb[i] : 0;
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Each dot-separated part keeps only its digits before parsing, so 2.1-beta becomes [2, 1]; a
    /// part with no digits or too many to fit an int counts as 0, and a blank string gives [0].
    /// </summary>
    private static int[] segmentifnz(string versione)
    {
        if (string.IsNullOrWhiteSpace(versione)) return new[] { 0 };
        return versione.Split('.').Select(p => int.TryParse(new string(p.Where(char.IsDigit).ToArray()), out var v) ? v : 0).ToArray();
    }

    // Versione di riferimento = la piu' alta tra l'ultima nota (manifest/offerte) e la propria.
    internal static string VersioneRiferimentofnz()
    {
        // Taking the higher of the two keeps peers from being judged against a manifest version
        // older than this app.
        string propria = Identita.LeggiVersioneAppfnz();
        return !string.IsNullOrEmpty(gloversioneultimanota) && ConfrontaVersionifnz(gloversioneultimanota, propria) > 0
            ? gloversioneultimanota : propria;
    }

    internal static bool VersioneNonAggiornatafnz(string versionepeer)
    {
        // A blank peer version is never considered outdated.
        if (string.IsNullOrWhiteSpace(versionepeer)) return false;
        return ConfrontaVersionifnz(versionepeer, VersioneRiferimentofnz()) < 0;
    }

    internal static bool SottoVersioneMinimafnz(string versione)
    {
        // False when no minimum is known yet or the version is blank.
        if (string.IsNullOrWhiteSpace(gloversioneminima) || string.IsNullOrWhiteSpace(versione)) return false;
        return ConfrontaVersionifnz(versione, gloversioneminima) < 0;
    }

    private static async Task controllomanifestfnz()
    {
        ManifestAggiornamento? m = await scaricamanifestfnz();
        // On failure the previously known versions stay as they were.
        if (m == null) return;
        // A manifest value replaces whatever is stored, including a higher version taken earlier
        // from an offer.
        gloversioneultimanota = m.Versione;
        gloversioneminima = m.VersioneMinima;
    }

    private static async Task<ManifestAggiornamento?> scaricamanifestfnz()
    {
        try
        {
            // Any network, HTTP or JSON error is logged and turned into null, so callers only test
            // for null.
            string json = await glohttp.GetStringAsync(cfgfnz().UrlManifest);
            return JsonSerializer.Deserialize<ManifestAggiornamento>(json);
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "scarica manifest", "ERRORE", ex.Message); return null; }
    }

    private static string sha256filefnz(string percorso)
    {
        using var stream = File.OpenRead(percorso);
        using var sha = SHA256.Create();
        // Lowercase hex digest, the form sent in offers.
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    private static bool hashcombaciafnz(string percorso, string? hexatteso)
    {
        // A blank expected hash never matches, so a manifest without a hash validates no file; a
        // file read error also counts as a mismatch.
        if (string.IsNullOrWhiteSpace(hexatteso)) return false;
        // The expected value is trimmed and compared ignoring case, so uppercase hex in the
        // manifest still matches.
        try { return string.Equals(sha256filefnz(percorso), hexatteso.Trim(), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "verifica hash", "ERRORE", ex.Message); return false; }
    }

    private static void avvialistenerfnz()
    {
        if (glolistener != null) return;
        try
        {
            // Listens on every interface at the configured port; if binding fails the field is
            // reset so a later Avviafnz can try again.
            glolistener = new TcpListener(System.Net.IPAddress.Any, cfgfnz().PortaAggiornamento);
            glolistener.Start();
            // The accept loop runs in the background and is not awaited.
            _ = Task.Run(accettaloopfnz);
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "avvio listener", "ERRORE", ex.Message); glolistener = null; }
    }

    private static async Task accettaloopfnz()
    {
        // The listener is captured once, so clearing the field does not affect the running loop.
        TcpListener? listener = glolistener;
        if (listener == null) return;
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { break; }
            // Each connection is served on its own task so a slow peer does not block later ones.
            _ = Task.Run(() => serviinstallerfnz(client));
        }
    }

    private static void serviinstallerfnz(TcpClient client)
    {
        try
        {
            using (client)
            using (NetworkStream flusso = client.GetStream())
            {
                // Nothing is read from the client: connecting is the request, and the reply is an
                // 8-byte length followed by the bytes.
                string percorso = percorsocopiainstallerfnz();
                if (!File.Exists(percorso))
                {
                    // A zero length tells the peer there is no cached installer, which
                    // scaricadapeerfnz treats as failure.
                    flusso.Write(BitConverter.GetBytes(0L), 0, 8);
                    return;
                }
                byte[] dati = File.ReadAllBytes(percorso);
                flusso.Write(BitConverter.GetBytes((long)dati.Length), 0, 8);
                flusso.Write(dati, 0, dati.Length);
                LogDiagnostico.Scrivifnz("AutoAggiornamento", "servito installer a peer", "OK", $"{dati.Length} byte");
            }
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "servizio installer", "ERRORE", ex.Message); }
    }

    private static async Task<byte[]?> scaricadapeerfnz(string ip, int porta)
    {
        // Limit from config in megabytes, e.g. the default 200 gives 209,715,200 bytes.
        long massimo = cfgfnz().DimensioneMassimaMb * 1024L * 1024L;
        try
        {
            using var client = new TcpClient();
            Task connessione = client.ConnectAsync(ip, porta);
            // Races the connect against a 5-second delay; on timeout the pending connect is
            // abandoned and the client disposed.
            if (await Task.WhenAny(connessione, Task.Delay(5000)) != connessione) return null;
            // Awaiting the finished connect lets a connection error reach the catch.
            await connessione;
            using NetworkStream flusso = client.GetStream();
            byte[]? bytelunghezza = await leggiesattofnz(flusso, 8);
            if (bytelunghezza == null) return null;
            long lunghezza = BitConverter.ToInt64(bytelunghezza, 0);
            // Zero (no installer on the peer), negative and over-limit lengths are rejected before
            // the buffer is allocated.
            if (lunghezza <= 0 || lunghezza > massimo) return null;
            return await leggiesattofnz(flusso, (int)lunghezza);
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "scarica da peer " + ip, "ERRORE", ex.Message); return null; }
    }

    private static async Task<byte[]?> leggiesattofnz(NetworkStream stream, int quanti)
    {
        byte[] buffer = new byte[quanti];
        int letti = 0;
        // Loops because one ReadAsync can return fewer bytes than asked for.
        while (letti < quanti)
        {
            int r = await stream.ReadAsync(buffer.AsMemory(letti, quanti - letti));
            // A zero read means the other side closed early; null is returned rather than a
            // partial buffer.
            if (r <= 0) return null;
            letti += r;
        }
        return buffer;
    }

    // L'URL di download deve puntare allo stesso host del manifest autorevole:
    // un'offerta con URL arbitrario non deve poter far scaricare eseguibili altrove.
    private static bool hostconsentitofnz(string url)
    {
        try
        {
            // Only absolute HTTPS URLs pass, and only when their host equals the manifest URL's
            // host ignoring case; port and path are not compared, and an unparsable manifest URL
            // rejects every URL.
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttps) return false;
            if (!Uri.TryCreate(cfgfnz().UrlManifest, UriKind.Absolute, out Uri? manifest)) return false;
            return string.Equals(uri.Host, manifest.Host, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    // Scarica un URL con limite reale di dimensione (letto in streaming).
    private static async Task<byte[]?> scaricaconlimitefnz(string url, long massimo)
    {
        try
        {
            using HttpResponseMessage risposta = await glohttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            risposta.EnsureSuccessStatusCode();
            // A declared Content-Length above the limit is refused before reading; without one,
            // the running total below enforces the limit.
            if (risposta.Content.Headers.ContentLength is long lq && lq > massimo) return null;
            using Stream sorgente = await risposta.Content.ReadAsStreamAsync();
            using MemoryStream buffer = new();
            byte[] blocco = new byte[81920];
            long totale = 0;
            int letti;
            while ((letti = await sorgente.ReadAsync(blocco.AsMemory(0, blocco.Length))) > 0)
            {
                totale += letti;
                // Checked before each block is stored, so the buffer never holds more than the
                // limit.
                if (totale > massimo) return null;
                buffer.Write(blocco, 0, letti);
            }
            return buffer.ToArray();
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "download con limite", "ERRORE", ex.Message); return null; }
    }

    // Restituisce il percorso dell'installer verificato (peer poi web), o null.
    private static async Task<string?> ottieniinstallerfnz(ManifestAggiornamento m, Action<string> stato)
    {
        // Every download is written to the single cache path and kept only if it matches the
        // manifest hash; otherwise it is deleted and the next source is tried.
        string destinazione = percorsocopiainstallerfnz();
        Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);

        // An already cached file that matches is reused with no download.
        if (File.Exists(destinazione) && hashcombaciafnz(destinazione, m.Sha256Installer)) return destinazione;

        // 1) peer noti, piu' recenti prima
        List<(string Ip, int Porta)> candidati;
        // The candidates are copied under the lock so the slow downloads run without holding it.
        lock (glolucchetto)
            candidati = glopeer.Where(p => p.Value.Porta > 0).OrderByDescending(p => p.Value.Visto)
                .Select(p => (p.Key, p.Value.Porta)).ToList();
        foreach ((string ip, int porta) in candidati)
        {
            // Progress text goes to the caller's callback, here the status window.
            stato("Scaricamento da " + ip + "...");
            byte[]? dati = await scaricadapeerfnz(ip, porta);
            // Null covers timeout, refusal, no installer on the peer or an over-limit size; the
            // next peer is tried.
            if (dati == null) continue;
            await File.WriteAllBytesAsync(destinazione, dati);
            if (hashcombaciafnz(destinazione, m.Sha256Installer))
            {
                LogDiagnostico.Scrivifnz("AutoAggiornamento", "installer da peer verificato", "OK", ip);
                return destinazione;
            }
            try { File.Delete(destinazione); } catch { }
        }

        // 2) fallback web
        if (!string.IsNullOrWhiteSpace(m.UrlInstaller))
        {
            stato("Scaricamento da aggiornamenti.example...");
            try
            {
                long massimo = cfgfnz().DimensioneMassimaMb * 1024L * 1024L;
                byte[]? dati = await scaricaconlimitefnz(m.UrlInstaller, massimo);
                // A failed or over-limit web download ends the whole search with null.
                if (dati == null) return null;
                await File.WriteAllBytesAsync(destinazione, dati);
                if (hashcombaciafnz(destinazione, m.Sha256Installer))
                {
                    LogDiagnostico.Scrivifnz("AutoAggiornamento", "installer da aggiornamenti.example verificato", "OK", "");
                    return destinazione;
                }
                try { File.Delete(destinazione); } catch { }
            }
            catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "download aggiornamenti.example", "ERRORE", ex.Message); }
        }
        return null;
    }

    // Flusso completo "Cerca aggiornamenti": manifest -> download (peer/web) -> avvio installer -> uscita.
    internal static async Task CercaEAvviaAggiornamentofnz(IWin32Window owner)
    {
        using StatoAggiornamentoForm stato = new();
        // Runs on the caller's UI thread, showing the status window between dialogs.
        stato.Show(owner);
        stato.AggiornaStatofnz("Controllo aggiornamenti su aggiornamenti.example...");
        ManifestAggiornamento? m = await scaricamanifestfnz();
        // A manifest without a version or a hash is handled like an unreachable server.
        if (m == null || string.IsNullOrWhiteSpace(m.Versione) || string.IsNullOrWhiteSpace(m.Sha256Installer))
        {
            stato.Close();
            Messaggio.Avviso(owner, "Impossibile contattare aggiornamenti.example per il controllo aggiornamenti. Riprovare piu' tardi.", "BriroTia");
            return;
        }

        // The shared versions are updated even if the user later declines.
        gloversioneultimanota = m.Versione;
        gloversioneminima = m.VersioneMinima;
        string versionepropria = Identita.LeggiVersioneAppfnz();
        // A manifest version equal to or older than this app's means nothing to install.
        if (ConfrontaVersionifnz(m.Versione, versionepropria) <= 0)
        {
            stato.Close();
            Messaggio.Info(owner, $"L'applicazione e' gia' aggiornata (versione {versionepropria}).", "BriroTia");
            return;
        }

        // Hidden while the confirmation dialog is open, then shown again for the download.
        stato.Hide();
        if (!Messaggio.Conferma(owner, $"E' disponibile la versione {m.Versione} (attuale {versionepropria}). Scaricare e installare ora? L'applicazione si chiudera' per completare l'installazione.", "BriroTia"))
        { stato.Close(); return; }

        stato.Show(owner);
        // Progress messages go through AggiornaStatofnz, which switches to the UI thread when
        // needed.
        string? percorso = await ottieniinstallerfnz(m, s => stato.AggiornaStatofnz(s));
        if (percorso == null)
        {
            stato.Close();
            Messaggio.Errore(owner, "Aggiornamento non riuscito: installer non disponibile o verifica di sicurezza fallita.", "BriroTia");
            return;
        }
        stato.AggiornaStatofnz("Avvio installazione...");
        // UseShellExecute starts the installer as a separate process; the app exits only after the
        // start succeeds.
        try { Process.Start(new ProcessStartInfo { FileName = percorso, UseShellExecute = true }); }
        catch (Exception ex)
        {
            stato.Close();
            LogDiagnostico.Scrivifnz("AutoAggiornamento", "avvio installer", "ERRORE", ex.Message);
            Messaggio.Errore(owner, "Impossibile avviare l'installer scaricato.", "BriroTia");
            return;
        }
        stato.Close();
        (owner as FormPrincipale)?.esciapplicazionefnz();
    }

    // Gestione di un'offerta ricevuta da un peer aggiornato.
    internal static async Task GestisciOffertafnz(NetworkStream flusso, OffertaAggiornamento offerta)
    {
        try
        {
            string versionepropria = Identita.LeggiVersioneAppfnz();
            // Only an offered version newer than this app leads to a download.
            bool versionenuova = ConfrontaVersionifnz(offerta.Versione, versionepropria) > 0;
            if (versionenuova)
            {
                lock (glolucchetto)
                {
                    // Under the lock, the latest-known version is raised only if the offer is
                    // higher than what is stored.
                    if (ConfrontaVersionifnz(offerta.Versione, gloversioneultimanota) > 0) gloversioneultimanota = offerta.Versione;
                }
            }
            // Aggiornamento gia' installato: refresh dell'indicatore (fatto sopra) e niente piu'.
            if (!versionenuova) return;
            // The offer's own Sha256 field is not used; the expected hash always comes from a
            // fresh manifest, and without one the offer is dropped.
            ManifestAggiornamento? m = await scaricamanifestfnz();   // fonte autorevole per l'hash
            if (m == null || string.IsNullOrWhiteSpace(m.Sha256Installer))
            {
                LogDiagnostico.Scrivifnz("AutoAggiornamento", "offerta aggiornamento", "ERRORE", "manifest HTTPS non raggiungibile, offerta ignorata");
                return;
            }
            string destinazione = percorsocopiainstallerfnz();
            Directory.CreateDirectory(Path.GetDirectoryName(destinazione)!);
            // Installer gia' verificato sul posto: si propone quello, senza sovrascriverlo con i byte dell'offerta.
            if (File.Exists(destinazione) && hashcombaciafnz(destinazione, m.Sha256Installer)) { proponiinstallazionefnz(destinazione, m.Versione, versionepropria); return; }
            // Same megabyte limit as the other downloads.
            long massimo = cfgfnz().DimensioneMassimaMb * 1024L * 1024L;
            if (offerta.HaiByte)
            {
                // The length and bytes follow the offer JSON on the same connection, as written by
                // offriaggiornamentofnz.
                byte[]? bytelunghezza = await leggiesattofnz(flusso, 8);
                if (bytelunghezza == null) return;
                long lunghezza = BitConverter.ToInt64(bytelunghezza, 0);
                // Zero, negative and over-limit lengths end handling before the buffer is
                // allocated.
                if (lunghezza <= 0 || lunghezza > massimo) return;
                byte[]? dati = await leggiesattofnz(flusso, (int)lunghezza);
                if (dati == null) return;
                await File.WriteAllBytesAsync(destinazione, dati);
            }
            else if (!string.IsNullOrWhiteSpace(offerta.Url))
            {
                // A URL offer is followed only when it points at the manifest host over HTTPS.
                if (!hostconsentitofnz(offerta.Url))
                {
                    LogDiagnostico.Scrivifnz("AutoAggiornamento", "offerta aggiornamento", "ERRORE", "URL offerta non consentito (host diverso da aggiornamenti.example), ignorato");
                    return;
                }
                byte[]? dati = await scaricaconlimitefnz(offerta.Url, massimo);
                if (dati == null) return;
                await File.WriteAllBytesAsync(destinazione, dati);
            }
            else return;

            // Either source is written first and checked after; a mismatch deletes the file so a
            // later search cannot reuse it.
            if (!hashcombaciafnz(destinazione, m.Sha256Installer))
            {
                LogDiagnostico.Scrivifnz("AutoAggiornamento", "offerta aggiornamento", "ERRORE", "SHA-256 non corrispondente al manifest, installer scartato");
                try { File.Delete(destinazione); } catch { }
                return;
            }
            LogDiagnostico.Scrivifnz("AutoAggiornamento", "offerta aggiornamento verificata (manifest)", "OK", m.Versione);
            // The version shown is the manifest's, which can differ from the offered one.
            proponiinstallazionefnz(destinazione, m.Versione, versionepropria);
        }
        catch (Exception ex) { LogDiagnostico.Scrivifnz("AutoAggiornamento", "gestione offerta", "ERRORE", ex.Message); }
    }

    private static void proponiinstallazionefnz(string percorsoinstaller, string versionenuova, string versionepropria)
    {
        // The first open form, if any, owns the dialog.
        Form? principale = Application.OpenForms.Count > 0 ? Application.OpenForms[0] : null;
        void azione()
        {
            if (!Messaggio.Conferma(principale, $"Un dispositivo della rete ha reso disponibile l'aggiornamento alla versione {versionenuova} (attuale {versionepropria}), necessario per completare il trasferimento. Installare ora? L'applicazione si chiudera'.", "BriroTia - Aggiornamento"))
                return;
            try
            {
                // The app exits only when the owner is the main form; with another owner the
                // installer starts and the app keeps running.
                Process.Start(new ProcessStartInfo { FileName = percorsoinstaller, UseShellExecute = true });
                (principale as FormPrincipale)?.esciapplicazionefnz();
            }
            catch (Exception ex)
            {
                LogDiagnostico.Scrivifnz("AutoAggiornamento", "avvio installer offerta", "ERRORE", ex.Message);
                Messaggio.Errore(principale, "Impossibile avviare l'installer.", "BriroTia");
            }
        }
        // With a live handle the dialog runs on that form's UI thread; otherwise a background STA
        // thread shows it, since WinForms dialogs need a single-threaded apartment.
        if (principale != null && principale.IsHandleCreated) principale.BeginInvoke(new Action(azione));
        else { Thread t = new(() => azione()) { IsBackground = true }; t.SetApartmentState(ApartmentState.STA); t.Start(); }
    }
}

// Il manifest pubblicato dal sito degli aggiornamenti.
internal sealed class ManifestAggiornamento
{
    /// <summary>
    /// Fields missing from the JSON stay empty strings: no hash means no file validates, and no
    /// minimum means no version is below it.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("versione")]
    public string Versione { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("versioneminima")]
    public string VersioneMinima { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("sha256installer")]
    public string Sha256Installer { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("urlinstaller")]
    public string UrlInstaller { get; set; } = "";
}

// cfg/cfg_autoaggiornamento_BriroTia.json
internal sealed class ContenutoAutoAggiornamentoCfg
{
    /// <summary>
    /// These defaults apply to fields missing from the file and to a missing or unreadable file.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("attivo")]
    public bool Attivo { get; set; } = true;
    /// <summary>
    /// Hours between background checks; Avviafnz treats values under 1 as 1.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("intervallocontrollore")]
    public int IntervalloControlloOre { get; set; } = 24;
    [System.Text.Json.Serialization.JsonPropertyName("urlmanifest")]
    public string UrlManifest { get; set; } = "https://aggiornamenti.example/brirotia/manifest.json";
    /// <summary>
    /// TCP port on which this instance sends the cached installer to peers.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("portaaggiornamento")]
    public int PortaAggiornamento { get; set; } = 47901;
    /// <summary>
    /// Size cap in megabytes for every installer download, from peers or the web.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("dimensionemassimamb")]
    public int DimensioneMassimaMb { get; set; } = 200;
}
