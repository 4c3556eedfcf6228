/*
 * Keeps a list of sends to unreachable devices and retries them later. The list lives in the
 * static glocoda, guarded by glolucchetto. caricafnz loads it from a JSON file on the first call
 * of any public member, and salvafnz rewrites the file after each change. The timer started by
 * Avviafnz calls controllafnz, which picks the due entries and passes each to avviaritentativofnz.
 * That method runs ritentafnz on a pool thread. ritentafnz removes the entry on success, or
 * shrinks it to the undelivered files and reschedules it through riprogrammafnz until the attempt
 * limit.
 */
using System.Linq;
using System.Text.Json.Serialization;

namespace BriroTia;

// Un file accodato: percorso di origine e nome relativo nell'archivio.
internal sealed class VoceFileCoda
{
    /// <summary>
    /// The lowercase JSON names set the keys on disk, so renaming the C# properties leaves the
    /// saved file format unchanged.
    /// </summary>
    [JsonPropertyName("percorsoorigine")]
    public string PercorsoOrigine { get; set; } = "";
    [JsonPropertyName("nomerelativo")]
    public string NomeRelativo { get; set; } = "";
}

// Una voce della coda persistente di invii sospesi. L'identita' del destinatario
// (iddestinatario) e' quella gia' usata dal catalogo: il retry cerca per Id
// nel catalogo aggiornato e si riallinea automaticamente al nuovo IP se diverso.
internal sealed class VoceCodaInvio
{
    /// <summary>
    /// Each new entry gets a GUID as 32 hex digits (format N, no hyphens). Deserialisation replaces
    /// it with the stored value, so the Id stays the same across restarts. It is the key used by
    /// RitentaOrafnz, RimuoviDallaCodafnz and gloinelaborazione.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    [JsonPropertyName("nomerete")]
    public string NomeRete { get; set; } = "";
    [JsonPropertyName("iddestinatario")]
    public string IdDestinatario { get; set; } = "";
    [JsonPropertyName("nomedestinatario")]
    public string NomeDestinatario { get; set; } = "";
    /// <summary>
    /// ritentafnz falls back to this address when the recipient Id is no longer in the catalogue.
    /// It is overwritten after each partial send.
    /// </summary>
    [JsonPropertyName("ultimoipnoto")]
    public string UltimoIpNoto { get; set; } = "";
    /// <summary>
    /// After a partial send this holds only the files that were reported offline.
    /// </summary>
    [JsonPropertyName("file")]
    public System.Collections.Generic.List<VoceFileCoda> File { get; set; } = new System.Collections.Generic.List<VoceFileCoda>();
    [JsonPropertyName("creato")]
    public System.DateTime Creato { get; set; } = System.DateTime.Now;
    /// <summary>
    /// riprogrammafnz raises this on every failed or partial attempt. The entry is dropped once the
    /// count reaches CodaTentativiMax.
    /// </summary>
    [JsonPropertyName("tentativifalliti")]
    public int TentativiFalliti { get; set; } = 0;
    /// <summary>
    /// Accodafnz always sets this one interval ahead. An entry read from disk without this key
    /// keeps DateTime.MinValue, so it is due at the next tick.
    /// </summary>
    [JsonPropertyName("prossimotentativo")]
    public System.DateTime ProssimoTentativo { get; set; }
}

// Coda su disco degli invii destinati a dispositivi non raggiungibili. Un timer in
// background ritenta ogni intervallo configurabile.
internal static class CodaInviiSospesi
{
    /// <summary>
    /// A due entry can wait up to one tick past its time. For example, with a 60-second interval a
    /// retry starts between 60 and 70 seconds after it was scheduled.
    /// </summary>
    private const int glointervallocontrollosecondi = 10; // granularita' del timer
    private static readonly System.Collections.Generic.List<VoceCodaInvio> glocoda = new System.Collections.Generic.List<VoceCodaInvio>();
    private static readonly object glolucchetto = new object();
    /// <summary>
    /// Ids of entries whose send is running. It is changed only under glolucchetto.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> gloinelaborazione = new System.Collections.Generic.HashSet<string>();
    private static System.Threading.Timer glotimer;
    /// <summary>
    /// This is set after the first load attempt even if the read failed, so a corrupt file is not
    /// read again. The next save replaces the file with the list in memory.
    /// </summary>
    private static bool glocaricata;
    /// <summary>
    /// Stops two timer callbacks from scanning at once when one tick takes longer than the
    /// interval.
    /// </summary>
    private static bool glocontrolloincorso;

    internal static void Avviafnz()
    {
        caricafnz();
        // Loading comes first, so the first tick already sees the saved entries. The ??= means
        // repeated calls keep the existing timer.
        glotimer ??= new System.Threading.Timer(_ => controllafnz(), null, glointervallocontrollosecondi * 1000, glointervallocontrollosecondi * 1000);
    }

    internal static void Fermafnz()
    {
        // Sends that have already started on pool threads are not stopped by this.
        glotimer?.Dispose();
        glotimer = null;
    }

    /// <summary>
    /// The file list is copied into VoceFileCoda items, so the stored entry shares no objects with
    /// the caller's list. The first retry is one CodaIntervalloSecondi from now, not immediate.
    /// </summary>
    internal static void Accodafnz(string nomerete, DispositivoCatalogo destinatario, System.Collections.Generic.List<VoceFileInvio> file)
    {
        caricafnz();
        VoceCodaInvio voce = new VoceCodaInvio
        {
            NomeRete = nomerete,
            IdDestinatario = destinatario.Id,
            NomeDestinatario = destinatario.Nome,
            UltimoIpNoto = destinatario.Ip,
            File = file.Select(f => new VoceFileCoda { PercorsoOrigine = f.PercorsoOrigine, NomeRelativo = f.NomeRelativo }).ToList(),
            ProssimoTentativo = System.DateTime.Now.AddSeconds(Impostazioni.Correntifnz().CodaIntervalloSecondi)
        };
        lock (glolucchetto)
        {
            glocoda.Add(voce);
        }
        // The save happens after the add lock is released. salvafnz takes glolucchetto again while
        // it serialises.
        salvafnz();
        LogDiagnostico.Scrivifnz("CodaInviiSospesi", "accodato", "OK", $"{destinatario.Nome} ({voce.File.Count} file)");
    }

    internal static int ConteggioInAttesafnz()
    {
        caricafnz();
        lock (glolucchetto)
        {
            return glocoda.Count;
        }
    }

    internal static System.Collections.Generic.List<VoceCodaInvio> ElencoInAttesafnz()
    {
        caricafnz();
        lock (glolucchetto)
        {
            // The list itself is a copy, safe to enumerate, but the VoceCodaInvio objects in it
            // are the live ones.
            return glocoda.ToList();
        }
    }

    // Ritento immediato: salta l'attesa e ritenta ora.
    // false se la voce non e' in coda o e' gia' in corso d'invio.
    internal static bool RitentaOrafnz(string id)
    {
        caricafnz();
        VoceCodaInvio voce;
        lock (glolucchetto)
        {
            voce = glocoda.FirstOrDefault(v => v.Id == id);
        }
        if (voce is null)
        {
            return false;
        }
        // This ignores ProssimoTentativo, so the retry runs even before the entry is due. It
        // returns false while the same entry is already being sent.
        return avviaritentativofnz(voce);
    }

    // Esegue un invio in coda in un thread separato, con il guard gloinelaborazione:
    // timer e RitentaOrafnz possono sovrapporsi sulla stessa voce, che viene
    // elaborata da un solo thread alla volta.
    private static bool avviaritentativofnz(VoceCodaInvio voce)
    {
        lock (glolucchetto)
        {
            // HashSet.Add returns false when the Id is already there. The second caller, timer or
            // manual retry, then backs out without sending the same files twice.
            if (!gloinelaborazione.Add(voce.Id))
            {
                return false;
            }
        }
        // The send runs on a pool thread, so the timer callback and the UI caller return at once.
        // true means only that the send started.
        System.Threading.Tasks.Task.Run(() =>
        {
            try
            {
                ritentafnz(voce);
            }
            finally
            {
                lock (glolucchetto)
                {
                    // Removing the Id in finally frees it even if ritentafnz throws. Otherwise
                    // that entry would be skipped by every later tick.
                    gloinelaborazione.Remove(voce.Id);
                }
            }
        });
        return true;
    }

    internal static void RimuoviDallaCodafnz(string id)
    {
        caricafnz();
        lock (glolucchetto)
        {
            // An unknown Id removes nothing, but the file is still rewritten and the removal
            // logged.
            glocoda.RemoveAll(v => v.Id == id);
        }
        salvafnz();
        LogDiagnostico.Scrivifnz("CodaInviiSospesi", "rimozione manuale", "OK", id);
    }

    internal static int ConteggioSospesiSuRetefnz(string nomerete)
    {
        caricafnz();
        lock (glolucchetto)
        {
            return glocoda.Count(v => v.NomeRete == nomerete);
        }
    }

    // Rimuove dalla coda i sospesi di questa rete.
    internal static void AnnullaSospesiSuRetefnz(string nomerete)
    {
        caricafnz();
        lock (glolucchetto)
        {
            // Entries whose network name is an exact string match are dropped. A send already
            // running for one of them is not stopped.
            glocoda.RemoveAll(v => v.NomeRete == nomerete);
        }
        salvafnz();
        LogDiagnostico.Scrivifnz("CodaInviiSospesi", "annullamento su rete", "OK", nomerete);
    }

    private static void controllafnz()
    {
        lock (glolucchetto)
        {
            // The check and the set happen in one lock, so two ticks cannot both get past it.
            if (glocontrolloincorso)
            {
                return;
            }
            glocontrolloincorso = true;
        }
        try
        {
            caricafnz();
            System.Collections.Generic.List<VoceCodaInvio> daritentare;
            lock (glolucchetto)
            {
                // Due entries are copied out under the lock. The sends start after the lock is
                // released, so no network work happens while it is held.
                daritentare = glocoda.Where(v => v.ProssimoTentativo <= System.DateTime.Now).ToList();
            }
            foreach (VoceCodaInvio voce in daritentare)
            {
                // The result is ignored: an entry already being sent is just skipped until a later
                // tick.
                avviaritentativofnz(voce);
            }
        }
        finally
        {
            lock (glolucchetto)
            {
                glocontrolloincorso = false;
            }
        }
    }

    private static void ritentafnz(VoceCodaInvio voce)
    {
        // Destinatario cercato nel catalogo aggiornato della rete, con riallineamento
        // dell'IP se ha cambiato indirizzo nel frattempo.
        DispositivoCatalogo ritrovato = RuoloServer.CatalogoRetefnz(voce.NomeRete).FirstOrDefault(d => d.Id == voce.IdDestinatario);
        // The catalogue's current address wins. For example, if the device moved to a new IP, that
        // IP is used and later saved in UltimoIpNoto.
        string ip = ritrovato?.Ip ?? voce.UltimoIpNoto;
        // With no address at all, the attempt counts as failed without any connection being tried.
        if (string.IsNullOrEmpty(ip))
        {
            riprogrammafnz(voce);
            return;
        }
        DispositivoCatalogo destinatario = new DispositivoCatalogo { Id = voce.IdDestinatario, Nome = voce.NomeDestinatario, Ip = ip };
        System.Collections.Generic.List<VoceFileInvio> daspedire = voce.File.Select(f => new VoceFileInvio { PercorsoOrigine = f.PercorsoOrigine, NomeRelativo = f.NomeRelativo }).ToList();
        // The offline list returns the files that did not go out. The second out value is not
        // used.
        Trasferimento.EseguiInviofnz(destinatario, voce.NomeRete, daspedire, out System.Collections.Generic.List<VoceFileInvio> offline, out _);
        if (offline.Count == 0)
        {
            // Invio riuscito: la voce esce dalla coda.
            lock (glolucchetto)
            {
                glocoda.Remove(voce);
            }
            salvafnz();
            LogDiagnostico.Scrivifnz("CodaInviiSospesi", "invio in coda concluso", "OK", voce.NomeDestinatario);
            return;
        }
        // Ancora non tutto partito: aggiorno la coda ai soli file rimasti.
        voce.File = offline.Select(f => new VoceFileCoda { PercorsoOrigine = f.PercorsoOrigine, NomeRelativo = f.NomeRelativo }).ToList();
        voce.UltimoIpNoto = ip;
        // For example, 5 queued files with 2 still offline leave an entry of 2 files, with
        // TentativiFalliti raised by one.
        riprogrammafnz(voce);
    }

    private static void riprogrammafnz(VoceCodaInvio voce)
    {
        voce.TentativiFalliti++;
        // The limit is read on each call, so a new CodaTentativiMax also applies to existing
        // entries. With a limit of 3 the third failure removes the entry. With a limit of 0 or
        // less the first failure removes it.
        int max = Impostazioni.Correntifnz().CodaTentativiMax;
        if (voce.TentativiFalliti >= max)
        {
            // Tentativi esauriti: la voce esce dalla coda (resta nel log).
            lock (glolucchetto)
            {
                glocoda.Remove(voce);
            }
            salvafnz();
            LogDiagnostico.Scrivifnz("CodaInviiSospesi", "tentativi esauriti", "WARN", $"{voce.NomeDestinatario} rimosso dalla coda dopo {voce.TentativiFalliti} tentativi");
            return;
        }
        // The next attempt is counted from now, not from the previous schedule.
        voce.ProssimoTentativo = System.DateTime.Now.AddSeconds(Impostazioni.Correntifnz().CodaIntervalloSecondi);
        salvafnz();
    }

    private static void caricafnz()
    {
        // The whole load runs inside the lock, so if several first calls arrive together only one
        // reads the file.
        lock (glolucchetto)
        {
            if (glocaricata)
            {
                return;
            }
            string percorso = percorsocfgfnz();
            try
            {
                if (System.IO.File.Exists(percorso))
                {
                    // A JSON null leaves the list in memory as it was. Parse and IO errors go to
                    // the catch and are only logged.
                    System.Collections.Generic.List<VoceCodaInvio> lette = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<VoceCodaInvio>>(System.IO.File.ReadAllText(percorso));
                    if (lette is not null)
                    {
                        glocoda.Clear();
                        glocoda.AddRange(lette);
                    }
                }
            }
            catch (System.Exception eccezione)
            {
                LogDiagnostico.Scrivifnz("CodaInviiSospesi", "lettura cfg coda", "ERRORE", eccezione.Message);
            }
            glocaricata = true;
        }
    }

    private static void salvafnz()
    {
        string percorso = percorsocfgfnz();
        try
        {
            // Serialising and writing under the lock keeps two saves from interleaving, so the
            // file always holds one consistent state of glocoda.
            lock (glolucchetto)
            {
                string json = System.Text.Json.JsonSerializer.Serialize(glocoda, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                // Scrittura atomica.
                PersistenzaFile.ScriviTestoAtomicofnz(percorso, json);
            }
        }
        catch (System.Exception eccezione)
        {
            // The list in memory keeps its changes, and the next save writes them again.
            LogDiagnostico.Scrivifnz("CodaInviiSospesi", "salvataggio cfg coda", "ERRORE", eccezione.Message);
        }
    }

    private static string percorsocfgfnz()
    {
        // The file sits in the cfg subfolder of the folder returned by Comuni.CartellaDatifnz.
        return System.IO.Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_codainvii_BriroTia.json");
    }
}
