namespace BriroTia;

// Controlli sul lato RICEVUTO di un trasferimento, applicati al descrittore inviato
// in testa dalla controparte PRIMA ancora che venga letto un solo file (evita di
// allocare a caso in base a un valore malevolo o corrotto). Sono funzioni di
// calcolo pure, senza rete.
internal static class ControlliRicezione
{
    // Margine di spazio disco da tenere libero dopo l'arrivo dei file: 50 MB.
    internal const long glomargineminimobyte = 50L * 1024L * 1024L;

    // Limite di sanità per la DIMENSIONE DICHIARATA di un singolo file del
    // descrittore (1 TiB). Il descrittore viene scritto dalla controparte e qui è
    // trattato come dato non attendibile.
    internal const long glodimensionemassimasingolofile = 1099511627776L; // 1 TiB

    // True se TUTTE le dimensioni dichiarate del descrittore sono in un intervallo
    // di sanità: non negative e non oltre il limite di sanità definito sopra.
    internal static bool MetadatiCoerentifnz(System.Collections.Generic.List<DescrittoreFile> file)
    {
        foreach (DescrittoreFile f in file)
        {
            // Negative sizes fail, and the limit is inclusive: exactly 1 TiB passes. An empty list
            // passes too.
            if (f.Dimensione < 0 || f.Dimensione > glodimensionemassimasingolofile)
            {
                return false;
            }
        }
        return true;
    }

    // Somma delle dimensioni dichiarate dal descrittore, saturata in caso di
    // overflow al massimo valore rappresentabile.
    internal static long ByteRichiestifnz(System.Collections.Generic.List<DescrittoreFile> file)
    {
        long totale = 0;
        foreach (DescrittoreFile f in file)
        {
            // A corrupt negative size counts as zero, so it cannot lower the total and hide the
            // size of the other files.
            long d = f.Dimensione < 0 ? 0 : f.Dimensione;
            try
            {
                totale = checked(totale + d);
            }
            catch (System.OverflowException)
            {
                // Saturating makes the space check fail instead of wrapping to a negative total
                // that would pass.
                return long.MaxValue;
            }
        }
        return totale;
    }

    // Verifica che, dopo l'eventuale ricezione dei byteRichiesti, resti spazio
    // libero >= margine nel disco della cartella di destinazione. True se lo
    // spazio è sufficiente o se il controllo non è possibile (fail-open: non si
    // blocca mai un trasferimento per un problema di verifica).
    internal static bool SpazioSufficientefnz(string cartelladestinazione, long byterichiesti)
    {
        try
        {
            // Radice del volume che ospita la cartella (es. "C:\"), letta a ogni
            // invocazione così da avere lo spazio libero aggiornato.
            string radicevolume = System.IO.Path.GetPathRoot(System.IO.Path.GetFullPath(cartelladestinazione)) ?? "";
            // An empty root means the volume cannot be found, and the check gives way rather than
            // blocking.
            if (string.IsNullOrEmpty(radicevolume))
            {
                return true; // percorso non riconosciuto: non blocco, ci penserà l'I/O reale.
            }
            System.IO.DriveInfo volume = new System.IO.DriveInfo(radicevolume);
            long disponibile = volume.AvailableFreeSpace;
            // Subtracting instead of adding avoids overflow when byterichiesti is long.MaxValue.
            // Example: with 60 MB free and a 50 MB margin, up to 10485760 bytes are accepted. With
            // less than 50 MB free, the check fails even for zero bytes.
            return disponibile >= glomargineminimobyte && disponibile - glomargineminimobyte >= byterichiesti;
        }
        catch (System.Exception errore)
        {
            // Errore imprevisto: in caso di dubbio NON blocco (fail-open) ma lo
            // registro, perché nasconderebbe un problema reale di filesystem.
            LogDiagnostico.Scrivifnz("ControlliRicezione", "verifica spazio disco", "ERRORE", errore.Message);
            return true;
        }
    }
}
