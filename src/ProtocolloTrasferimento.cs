/*
 * Moves data between peers over a Stream in two wire formats. Plain control messages travel as
 * newline-terminated UTF-8 JSON lines. Other data travels as frames made of a 4-byte big-endian
 * length followed by the payload. Encrypted messages and file contents both go as frames whose
 * payload comes from Sicurezza.Cifrafnz, so both sides need the same key and must agree on which
 * format comes next. Sending cuts the source file into blocks of up to 256 KiB, one frame each.
 * Receiving writes decrypted frames into a per-hash staging file under the destination folder
 * until the announced size is reached, and both loops call Trasferimento's pause/cancel check
 * before each block.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BriroTia;

internal static class ProtocolloTrasferimento
{
    /// <summary>
    /// Cap on one control line, 1 MiB (1,048,576 bytes) not counting the newline; leggirigatestofnz
    /// enforces it so a peer that never sends '\n' cannot grow the buffer without bound.
    /// </summary>
    private const int MaxByteRigaControllo = 1024 * 1024;

    internal static void scrivirigafnz<T>(Stream flusso, T oggetto)
    {
        // JsonSerializer's compact output escapes newlines inside strings, so the appended '\n' is
        // the only raw newline and is exactly what leggirigatestofnz splits on.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(oggetto) + "\n");
        flusso.Write(bytes, 0, bytes.Length);
        flusso.Flush();
    }

    internal static string? leggirigatestofnz(Stream flusso)
    {
        // Reads one byte at a time so nothing after the newline is consumed; whatever follows,
        // such as a frame, stays in the stream for the next reader.
        using var buffer = new MemoryStream();
        while (true)
        {
            int b = flusso.ReadByte();
            // End of stream returns null and discards any bytes already collected for an
            // unterminated line.
            if (b < 0)
            {
                return null;
            }

            if (b == '\n')
            {
                break;
            }

            // Checked before writing, so a line may hold exactly 1,048,576 bytes and the next
            // non-newline byte throws.
            if (buffer.Length >= MaxByteRigaControllo)
            {
                throw new IOException("riga di controllo troppo lunga (possibile abuso)");
            }

            buffer.WriteByte((byte)b);
        }

        // Decoding the whole line at once keeps multi-byte UTF-8 sequences intact; a '\r' before
        // the newline stays in the text.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    internal static T? leggirigafnz<T>(Stream flusso)
    {
        string? testo = leggirigatestofnz(flusso);
        // A closed stream and malformed JSON both give default, so the result alone does not tell
        // them apart.
        return testo == null ? default : decodificarigafnz<T>(testo);
    }

    internal static T? decodificarigafnz<T>(string rigatesto)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(rigatesto);
        }
        catch (JsonException)
        {
            // Malformed text yields default instead of throwing; the JSON literal null also yields
            // default for reference types.
            return default;
        }
    }

    /// <summary>
    /// Reads the "tipo" string without binding to a type, so the caller can pick the target type
    /// and then pass the same text to decodificarigafnz; returns "" when parsing fails, the
    /// property is missing or it is not a string.
    /// </summary>
    internal static string leggicampotipofnz(string rigatesto)
    {
        try
        {
            using JsonDocument documento = JsonDocument.Parse(rigatesto);
            if (documento.RootElement.TryGetProperty("tipo", out JsonElement campoTipo)
                && campoTipo.ValueKind == JsonValueKind.String)
            {
                return campoTipo.GetString() ?? "";
            }
        }
        catch (JsonException)
        {
        }

        return "";
    }

    /// <summary>
    /// Same newline-delimited format as scrivirigafnz and leggirigafnz below.
    /// </summary>
    internal static void scrivijsonfnz<T>(Stream flusso, T oggetto)
    {
        scrivirigafnz(flusso, oggetto);
    }

    internal static T? leggijsonfnz<T>(Stream flusso)
    {
        return leggirigafnz<T>(flusso);
    }

    internal static void scriviframefnz(Stream flusso, byte[] dati)
    {
        // The length goes out big-endian: BitConverter yields host order, so little-endian
        // machines reverse it; e.g. 300 is sent as 00 00 01 2C.
        byte[] lunghezza = BitConverter.GetBytes(dati.Length);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(lunghezza);
        }

        flusso.Write(lunghezza, 0, 4);
        flusso.Write(dati, 0, dati.Length);
        flusso.Flush();
    }

    internal static byte[] leggiframefnz(Stream flusso)
    {
        byte[] lunghezza = leggiesattofnz(flusso, 4);
        // Mirrors the writer's reversal, restoring host order before ToInt32.
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(lunghezza);
        }

        int dimensione = BitConverter.ToInt32(lunghezza, 0);
        // Rejects negative sizes and anything over 64 MiB (67,108,864 bytes) before allocating, so
        // a bogus prefix cannot force a huge array.
        if (dimensione < 0 || dimensione > 64 * 1024 * 1024)
        {
            throw new InvalidDataException("dimensione frame non valida");
        }

        return leggiesattofnz(flusso, dimensione);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops until the count is filled; a
    /// return of 0 first means the peer closed mid-frame and throws EndOfStreamException. A size of
    /// 0 returns an empty array without reading.
    /// </summary>
    private static byte[] leggiesattofnz(Stream flusso, int dimensione)
    {
        byte[] buffer = new byte[dimensione];
        int letti = 0;
        while (letti < dimensione)
        {
            int n = flusso.Read(buffer, letti, dimensione - letti);
            if (n <= 0)
            {
                throw new EndOfStreamException();
            }

            letti += n;
        }

        return buffer;
    }

    internal static void scrivimessaggiocifratofnz<T>(Stream flusso, byte[] chiaveaes, T oggetto)
    {
        // No newline here: the frame length delimits the message.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(oggetto));
        scriviframefnz(flusso, Sicurezza.Cifrafnz(chiaveaes, bytes));
    }

    internal static T? leggimessaggiocifratofnz<T>(Stream flusso, byte[] chiaveaes)
    {
        // Bad frame sizes and end of stream throw from leggiframefnz; only a null from decryption
        // or invalid JSON becomes default.
        byte[] cifrato = leggiframefnz(flusso);
        byte[]? bytes = Sicurezza.Decifrafnz(chiaveaes, cifrato);
        if (bytes == null)
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(bytes);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    /// <summary>
    /// Returns SHA-256 as 64 lowercase hex characters, the form percorsostagingfnz accepts as a
    /// staging name.
    /// </summary>
    internal static string calcolahashfilefnz(string percorso)
    {
        using FileStream flusso = new FileStream(percorso, FileMode.Open, FileAccess.Read);
        using SHA256 sha256 = SHA256.Create();
        byte[] hash = sha256.ComputeHash(flusso);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Returns true once the loop ends and false on cancellation or any other logged error; only a
    /// route change escapes as an exception.
    /// </summary>
    internal static bool inviaunfilefnz(
        Stream flusso,
        byte[] chiaveaes,
        VoceFileInvio file,
        DescrittoreFile descrittore,
        string nomedestinatario,
        Action<int>? valutacambioviafnz = null)
    {
        try
        {
            using FileStream origine = new FileStream(file.PercorsoOrigine, FileMode.Open, FileAccess.Read);
            // At most 256 KiB of plaintext per frame; e.g. a 600 KiB file goes as frames of 256,
            // 256 and 88 KiB.
            byte[] buffer = new byte[256 * 1024];
            // The loop is driven by the descriptor's size rather than end of file; a zero size
            // sends no frames, matching a receiver that then reads none.
            long restanti = descrittore.Dimensione;
            LogDiagnostico.Scrivifnz("Trasferimento", "diagnostica invio", "OK",
                $"{nomedestinatario}: checkpoint file aperto, {descrittore.Nome} ({restanti} byte)");
            bool primo = true;
            while (restanti > 0)
            {
                Trasferimento.ControllaPausaAnnullamentofnz();
                int daLeggere = (int)Math.Min(buffer.Length, restanti);
                int letti = origine.Read(buffer, 0, daLeggere);
                if (letti <= 0)
                {
                    break;
                }

                // A full read sends the shared buffer as is; a short read copies only the bytes
                // read, so the frame carries no stale data from an earlier block.
                byte[] parte = letti == buffer.Length ? buffer : buffer.AsSpan(0, letti).ToArray();
                scriviframefnz(flusso, Sicurezza.Cifrafnz(chiaveaes, parte));
                restanti -= letti;
                if (primo)
                {
                    LogDiagnostico.Scrivifnz("Trasferimento", "diagnostica invio", "OK",
                        $"{nomedestinatario}: checkpoint primo blocco scritto ({letti} byte)");
                    primo = false;
                }

                // Progress and the route check receive the same byte count after each frame; the
                // route check can interrupt mid-file.
                Trasferimento.SegnalaBloccoInviatofnz(letti);
                valutacambioviafnz?.Invoke(letti);
            }

            LogDiagnostico.Scrivifnz("Trasferimento", "invio file", "OK", descrittore.Nome + " -> " + nomedestinatario);
            return true;
        }
        catch (CambioViaRichiestoException)
        {
            // Must come before the general catch: CambioViaRichiestoException derives from
            // Exception and would otherwise be logged and turned into false instead of reaching
            // the caller.
            throw;
        }
        catch (OperationCanceledException)
        {
            LogDiagnostico.Scrivifnz("Trasferimento", "invio file", "WARN", descrittore.Nome + ": annullato dall'utente");
            return false;
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Trasferimento", "invio file", "ERRORE", descrittore.Nome + ": " + ex.Message);
            return false;
        }
    }

    internal static bool ricevifilefnz(Stream flusso, byte[] chiaveaes, DescrittoreFile descrittore)
    {
        // Outside the try, so a malformed hash throws ArgumentException to the caller instead of
        // returning false.
        string percorsoTemp = percorsostagingfnz(descrittore.Hash);
        try
        {
            using FileStream destinazione = new FileStream(percorsoTemp, FileMode.Create, FileAccess.Write);
            long ricevuti = 0;
            // Counts plaintext bytes; if the last frame overshoots, the file ends up larger than
            // Dimensione.
            while (ricevuti < descrittore.Dimensione)
            {
                Trasferimento.ControllaPausaAnnullamentofnz();
                byte[] cifrato = leggiframefnz(flusso);
                byte[]? chiaro = Sicurezza.Decifrafnz(chiaveaes, cifrato);
                if (chiaro == null)
                {
                    // A frame that fails decryption stops with false; the partial staging file
                    // stays on disk until eliminastagingfnz removes it.
                    return false;
                }

                destinazione.Write(chiaro, 0, chiaro.Length);
                ricevuti += chiaro.Length;
                // Feeds the same progress counter the sender uses, with plaintext sizes.
                Trasferimento.SegnalaBloccoInviatofnz(chiaro.Length);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            LogDiagnostico.Scrivifnz("Trasferimento", "ricezione blocco", "WARN", descrittore.Nome + ": annullato dall'utente");
            return false;
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Trasferimento", "ricezione blocco", "ERRORE", ex.Message);
            return false;
        }
    }

    internal static void eliminastagingfnz(string percorso)
    {
        try
        {
            if (File.Exists(percorso))
            {
                File.Delete(percorso);
            }
        }
        catch (Exception ex)
        {
            // Failures are logged rather than thrown, so this can run inside error paths.
            LogDiagnostico.Scrivifnz("Trasferimento", "eliminazione staging", "ERRORE", ex.Message);
        }
    }

    internal static string percorsostagingfnz(string hash)
    {
        // Exactly 64 hex digits, which also keeps separators and ".." out of the file name.
        if (hash == null || !System.Text.RegularExpressions.Regex.IsMatch(hash, "^[0-9a-fA-F]{64}$"))
        {
            throw new ArgumentException("hash file non valido");
        }

        ContenutoImpostazioniCfg impostazioni = Impostazioni.Correntifnz();
        string cartellastaging = Path.Combine(impostazioni.CartellaDestinazione, "_staging");
        // Creates the staging folder on demand, so calling this has a side effect even if the path
        // is never used.
        if (!Directory.Exists(cartellastaging))
        {
            Directory.CreateDirectory(cartellastaging);
        }

        string percorsoPronto = Path.Combine(cartellastaging, hash + ".part");
        string cartellaEsatta = Path.GetFullPath(cartellastaging);
        string fileEsatto = Path.GetFullPath(percorsoPronto);
        // Second guard on the resolved path; the trailing separator stops a sibling such as
        // "_staging2" from passing a bare prefix test.
        if (!fileEsatto.StartsWith(cartellaEsatta + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            throw new ArgumentException("percorso staging non valido");
        }

        return percorsoPronto;
    }

    /// <summary>
    /// Removes _staging only when it is empty; any error, including an entry appearing between the
    /// check and the delete, is ignored.
    /// </summary>
    internal static void ripulisciStagingSeVuotafnz()
    {
        try
        {
            ContenutoImpostazioniCfg impostazioni = Impostazioni.Correntifnz();
            string cartellaStaging = Path.Combine(impostazioni.CartellaDestinazione, "_staging");
            if (Directory.Exists(cartellaStaging) && !Directory.EnumerateFileSystemEntries(cartellaStaging).Any())
            {
                Directory.Delete(cartellaStaging);
            }
        }
        catch (Exception)
        {
        }
    }
}

// Lanciata dalla valutazione della via durante l'invio: un indirizzo migliore del destinatario
// risponde e l'invio riprende su quello con i file non ancora confermati.
internal sealed class CambioViaRichiestoException : Exception
{
    internal string NuovoIp { get; }

    internal CambioViaRichiestoException(string nuovoip) : base("cambio via verso " + nuovoip)
    {
        NuovoIp = nuovoip;
    }
}
