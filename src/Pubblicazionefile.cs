using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace BriroTia
{
    // Sessione di pubblicazione del file in ricezione: tiene la scelta "Usa per
    // tutti" tra un file e l'altro cosi' la finestra di conflitto non riappare per
    // ogni singolo file della cartella o del pacchetto. Delimitata a una ricezione
    // e consegnata alla pubblicazione come parametro.
    internal sealed class SessionePubblicazione
    {
        /// <summary>
        /// Null until the user ticks "use for all" in the conflict dialog. After that it answers
        /// every later conflict in the same session.
        /// </summary>
        internal ScelteConflittoFile? SceltaFissa;
    }

    // Pubblica un file appena ricevuto dal suo percorso di staging nella cartella di
    // destinazione, risolvendo il conflitto di nome secondo la policy dei duplicati.
    internal static class Pubblicazionefile
    {
        // Pubblica il file di staging in <cartella di destinazione delle impostazioni>\nomerelativo.
        // Restituisce true se il file risulta ricevuto (pubblicato, o sovrapposto/rinominato/
        // scartato per scelta dell'utente). false solo per errore reale di scrittura o
        // percorso non sicuro: in quei casi il chiamante segnala un esito non riuscito.
        // Il percorso viene risolto e validato contro attacchi di path traversal.
        internal static bool PubblicaFilefnz(string percorsostaging, string nomerelativo,
            SessionePubblicazione sessione, Control? controllosincronizzazione)
        {
            try
            {
                // The destination folder is read from the current settings on every call.
                string? percorsofinale = risolvipercorsosicurofnz(Impostazioni.Correntifnz().CartellaDestinazione, nomerelativo);
                if (percorsofinale == null)
                {
                    LogDiagnostico.Scrivifnz("Pubblicazionefile", "percorso non valido", "ERRORE", nomerelativo);
                    // The staging file is deleted even for a rejected name, so nothing is left
                    // behind.
                    eliminastagingfnz(percorsostaging);
                    return false;
                }

                string? cartelladest = Path.GetDirectoryName(percorsofinale);
                if (!string.IsNullOrEmpty(cartelladest) && !Directory.Exists(cartelladest))
                {
                    Directory.CreateDirectory(cartelladest);
                }

                if (!File.Exists(percorsofinale))
                {
                    // No conflict: plain move without overwrite.
                    File.Move(percorsostaging, percorsofinale);
                    LogDiagnostico.Scrivifnz("Pubblicazionefile", "pubblicazione file", "OK", percorsofinale);
                    return true;
                }

                ScelteConflittoFile azione = decidiazionefnz(percorsofinale, sessione,
                    controllosincronizzazione);
                switch (azione)
                {
                    case ScelteConflittoFile.Sovrascrivi:
                        File.Move(percorsostaging, percorsofinale, true);
                        LogDiagnostico.Scrivifnz("Pubblicazionefile", "pubblicazione file (sovrascritto)", "OK",
                            percorsofinale);
                        return true;
                    case ScelteConflittoFile.Rinomina:
                        // Uses the first free name of the form "name (n).ext".
                        string percorsodisponibile = nomedisponibilefnz(percorsofinale);
                        File.Move(percorsostaging, percorsodisponibile);
                        LogDiagnostico.Scrivifnz("Pubblicazionefile", "pubblicazione file (rinominato)", "OK",
                            percorsodisponibile);
                        return true;
                    default:
                        // Scartato volontariamente: non scritto su percorsofinale.
                        eliminastagingfnz(percorsostaging);
                        LogDiagnostico.Scrivifnz("Pubblicazionefile", "scartato per conflitto", "OK", nomerelativo);
                        return true;
                }
            }
            catch (Exception eccezione)
            {
                // Every exception ends here as false, and the staging file is not deleted on this
                // path.
                LogDiagnostico.Scrivifnz("Pubblicazionefile", "pubblicazione file", "ERRORE", nomerelativo + ": " + eccezione.Message);
                return false;
            }
        }

        private static ScelteConflittoFile decidiazionefnz(string percorsofinale,
            SessionePubblicazione sessione, Control? controllosincronizzazione)
        {
            // The Sovrascrivi and Rinomina policies never show the dialog and never set
            // SceltaFissa.
            PolicyDuplicati policy = Impostazioni.Correntifnz().PolicyDuplicati;
            if (policy == PolicyDuplicati.Sovrascrivi)
            {
                return ScelteConflittoFile.Sovrascrivi;
            }
            if (policy == PolicyDuplicati.Rinomina)
            {
                return ScelteConflittoFile.Rinomina;
            }
            // Chiedi: se l'utente ha gia' scelto "Usa per tutti" per questa ricezione,
            // applica quella scelta senza rifinestrare.
            if (sessione.SceltaFissa.HasValue)
            {
                return sessione.SceltaFissa.Value;
            }
            if (controllosincronizzazione == null)
            {
                // Nessun thread UI disponibile per mostrare la finestra: rinomina per
                // non perdere il file.
                return ScelteConflittoFile.Rinomina;
            }
            (ScelteConflittoFile azione, bool sempre) = ((ScelteConflittoFile, bool))controllosincronizzazione.Invoke(new Func<(ScelteConflittoFile, bool)>(() =>
                ComuniDialoghi.CreaDialogoConflittofilefnz(Path.GetFileName(percorsofinale))));
            if (sempre)
            {
                sessione.SceltaFissa = azione;
            }
            return azione;
        }

        // Costruisce il percorso finale a partire dal nome relativo ricevuto:
        // sottocartelle separate da '/' o '\', che possono includere ".." o
        // caratteri non validi. Restituisce null se il nome risulta malformato.
        private static string? risolvipercorsosicurofnz(string cartelladestinazione, string nomerelativo)
        {
            string cartellaradice = Path.GetFullPath(cartelladestinazione);
            var caratterinonvalidi = Path.GetInvalidFileNameChars();
            var segmenti = new System.Collections.Generic.List<string>();
            foreach (string segmento in nomerelativo.Split(['/', '\\']))
            {
                // Empty and "." segments are dropped, e.g. "/a//./b.txt" becomes ["a", "b.txt"].
                if (segmento.Length == 0 || segmento == ".")
                {
                    continue;
                }
                // ".." is refused outright rather than resolved.
                if (segmento == ".." || segmento.IndexOfAny(caratterinonvalidi) >= 0)
                {
                    return null;
                }
                segmenti.Add(segmento);
            }
            // A name made only of separators and dots has no usable segment.
            if (segmenti.Count == 0)
            {
                return null;
            }
            string cartellacombinata = Path.GetFullPath(Path.Combine(new[] { cartellaradice }.Concat(segmenti).ToArray()));
            // A drive root such as "C:\" already ends with a separator, and adding another would
            // make the prefix test fail.
            string cartellaradiceconbarra = cartellaradice.EndsWith(Path.DirectorySeparatorChar)
                ? cartellaradice
                : cartellaradice + Path.DirectorySeparatorChar;
            // Il risultato deve restare all'interno della cartella di destinazione.
            if (!cartellacombinata.StartsWith(cartellaradiceconbarra, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return cartellacombinata;
        }

        /// <summary>
        /// Never returns the given path: "report.txt" becomes "report (1).txt", then "report
        /// (2).txt", and so on.
        /// </summary>
        private static string nomedisponibilefnz(string percorso)
        {
            string? cartella = Path.GetDirectoryName(percorso) ?? "";
            string nome = Path.GetFileNameWithoutExtension(percorso);
            string estensione = Path.GetExtension(percorso);
            int indice = 1;
            string candidato;
            do
            {
                candidato = Path.Combine(cartella, $"{nome} ({indice}){estensione}");
                indice++;
            }
            while (File.Exists(candidato));
            return candidato;
        }

        private static void eliminastagingfnz(string percorso)
        {
            try
            {
                if (File.Exists(percorso))
                {
                    File.Delete(percorso);
                }
            }
            catch (Exception eccezione)
            {
                LogDiagnostico.Scrivifnz("Pubblicazionefile", "eliminazione staging", "ERRORE", eccezione.Message);
            }
        }
    }
}
