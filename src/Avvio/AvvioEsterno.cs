/*
 * Lets a second launch hand its work to an instance that is already running, over a local named
 * pipe. A launch detects that instance in one of two ways: a process with the same name that
 * started less than glosecondiavviodoppio seconds ago, or a successful connection to the pipe. It
 * then writes paths, or the exit command, one per line and closes. The running instance keeps a
 * background thread that creates a fresh pipe server for each client, collects the non-blank lines
 * and passes them to one of two callbacks. Failures are logged as warnings and never thrown.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace BriroTia;

internal static class AvvioEsterno
{
    /// <summary>
    /// Age limit in seconds: a same-named process younger than this counts as a duplicate launch.
    /// </summary>
    internal static int glosecondiavviodoppio = 120;

    private const string glonomepipe = "BriroTia_InvioEsterno";
    private const int glotimeoutconnessionepipemillisecondi = 2000;
    /// <summary>
    /// Acts as exit only when it is the single non-blank line a client sends.
    /// </summary>
    internal const string glocomandoesci = "\x01esci";

    /// <summary>
    /// With the default of 120, a same-named process that started 30 s ago returns true. Processes
    /// that exit or cannot be read during the scan are skipped, and a failed scan returns false.
    /// </summary>
    internal static bool IstanzaAttivaRecentefnz()
    {
        try
        {
            using Process corrente = Process.GetCurrentProcess();
            foreach (Process candidato in Process.GetProcessesByName(corrente.ProcessName))
            {
                using (candidato)
                {
                    try
                    {
                        if (candidato.Id == corrente.Id) continue;
                        if ((DateTime.Now - candidato.StartTime).TotalSeconds < glosecondiavviodoppio) return true;
                    }
                    catch { /* processo gia' uscito */ }
                }
            }
        }
        catch { /* errore rilevamento: meglio aprire che bloccare il nuovo avvio */ }
        return false;
    }

    // Un'istanza attiva tiene aperto il tubo di ascolto: vale anche dove il mutex globale non e' condiviso tra processi (Mono).
    internal static bool IstanzaInAscoltofnz()
    {
        try
        {
            using NamedPipeClientStream tubo = new(".", glonomepipe, PipeDirection.Out);
            // A connection within 200 ms means a listener exists.
            tubo.Connect(200);
            // Closing at once sends zero lines, so the listener calls neither callback.
            tubo.Dispose();
            // L'istanza attiva riapre il tubo dopo questa prova: l'inoltro che segue aspetta che sia pronto.
            Thread.Sleep(300);
            return true;
        }
        catch
        {
            return false;
        }
    }

    internal static void InoltraAIstanzaAttivafnz(string[] percorsi)
    {
        try
        {
            using NamedPipeClientStream tubo = new(".", glonomepipe, PipeDirection.Out);
            // On timeout after 2000 ms the paths are dropped and only a warning is logged.
            tubo.Connect(glotimeoutconnessionepipemillisecondi);
            using StreamWriter scrittore = new(tubo, Encoding.UTF8) { AutoFlush = true };
            // Closing the writer at the end of the using block ends the reader's loop on the other
            // side.
            foreach (string percorso in percorsi) scrittore.WriteLine(percorso);
        }
        catch (Exception errore)
        {
            LogDiagnostico.Scrivifnz("AvvioEsterno", "inoltro istanza attiva", "WARN", errore.Message);
        }
    }

    internal static void InoltraComandoEscifnz()
    {
        try
        {
            using NamedPipeClientStream tubo = new(".", glonomepipe, PipeDirection.Out);
            tubo.Connect(glotimeoutconnessionepipemillisecondi);
            using StreamWriter scrittore = new(tubo, Encoding.UTF8) { AutoFlush = true };
            scrittore.WriteLine(glocomandoesci);
        }
        catch (Exception errore)
        {
            LogDiagnostico.Scrivifnz("AvvioEsterno", "inoltro comando esci", "WARN", errore.Message);
        }
    }

    internal static void AvviaAscoltofnz(Action<string[]> alricevutofnz, Action alcomandoescifnz)
    {
        // As a background thread it does not keep the process alive on shutdown.
        Thread filoascolto = new(() => ciclodiascoltofnz(alricevutofnz, alcomandoescifnz)) { IsBackground = true };
        filoascolto.Start();
    }

    private static void ciclodiascoltofnz(Action<string[]> alricevutofnz, Action alcomandoescifnz)
    {
        while (true)
        {
            try
            {
                using NamedPipeServerStream tubo = new(glonomepipe, PipeDirection.In);
                tubo.WaitForConnection();
                using StreamReader lettore = new(tubo, Encoding.UTF8);
                List<string> ricevuti = new();
                string? riga;
                // Reads until the client closes its end.
                while ((riga = lettore.ReadLine()) != null)
                {
                    if (!string.IsNullOrWhiteSpace(riga)) ricevuti.Add(riga);
                }
                // If the command arrives with other lines, every line, the command included, goes
                // to the paths callback. Both callbacks run on this listener thread.
                if (ricevuti.Count == 1 && ricevuti[0] == glocomandoesci) alcomandoescifnz();
                else if (ricevuti.Count > 0) alricevutofnz(ricevuti.ToArray());
            }
            catch (Exception errore)
            {
                LogDiagnostico.Scrivifnz("AvvioEsterno", "ascolto istanza attiva", "WARN", errore.Message);
            }
        }
    }
}
