/*
 * Entry point that makes sure only one instance runs. A second process forwards its command-line
 * request to the running instance and exits. Otherwise it sets up global error handling and runs
 * the main form until it closes. A named mutex together with AvvioEsterno's listener check decides
 * whether this process is the first, and the mutex is released when Main ends. The class also
 * holds a one-time attempt to add inbound firewall rules for the discovery and transfer ports. It
 * also has the shared handler that logs a fatal error and shows it in a Messaggio dialog.
 */
namespace BriroTia;

internal static class Programma
{
    [System.STAThread]
    private static void Main(string[] args)
    {
        // The Global prefix makes the mutex visible to all sessions on the machine, not only the
        // current one.
        string nomemutex = "Global\\BriroTia";
        using System.Threading.Mutex istanza = new System.Threading.Mutex(true, nomemutex, out bool primaistanza);
        // Owning the mutex is not enough. If another instance is already listening, this process
        // is treated as a secondary one.
        primaistanza = primaistanza && !AvvioEsterno.IstanzaInAscoltofnz();
        // --esci counts only when it is the only argument.
        bool esci = args.Length == 1 && args[0] == "--esci";
        if (!primaistanza)
        {
            if (esci)
            {
                AvvioEsterno.InoltraComandoEscifnz();
                return;
            }
            if (args.Length > 0)
            {
                // Any other arguments are handed to the running instance, which acts on them, and
                // this process exits.
                AvvioEsterno.InoltraAIstanzaAttivafnz(args);
                return;
            }
            // Seconda istanza in un doppio avvio ravvicinato con l'istanza vera gia'
            // attiva: si chiude in silenzio; altrimenti l'avviso resta.
            if (AvvioEsterno.IstanzaAttivaRecentefnz())
            {
                LogDiagnostico.Scrivifnz("Programma", "doppio avvio ravvicinato", "OK", "seconda istanza chiusa in silenzio");
                return;
            }
            Messaggio.Info(null, "BriroTia e' gia' in esecuzione. Controlla l'icona nell'area di notifica.", "BriroTia");
            return;
        }
        // The first instance started with --esci has nothing to close and exits at once.
        if (esci)
        {
            // Nessuna istanza in esecuzione: niente da chiudere.
            return;
        }
        try
        {
            // Eccezioni non gestite da qualunque thread: log diagnostico e messaggio leggibile.
            System.Windows.Forms.Application.SetUnhandledExceptionMode(System.Windows.Forms.UnhandledExceptionMode.CatchException);
            // Come dice il messaggio, dopo l'errore l'applicazione si chiude.
            System.Windows.Forms.Application.ThreadException += (mittente, argomenti) => { gestiscieccezionefatalefnz(argomenti.Exception, "thread interfaccia"); System.Environment.Exit(1); };
            // Unlike the UI-thread handler, this one does not call Exit.
            System.AppDomain.CurrentDomain.UnhandledException += (mittente, argomenti) => gestiscieccezionefatalefnz(argomenti.ExceptionObject as System.Exception, "thread sottofondo");
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (mittente, argomenti) =>
            {
                LogDiagnostico.Scrivifnz("Programma", "eccezione non osservata", "ERRORE", argomenti.Exception.Message);
                // The unobserved task exception is only logged and marked as observed, so the
                // application keeps running.
                argomenti.SetObserved();
            };

            // These calls must come before any window is created, including the Messaggio dialogs
            // above.
            System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            LogDiagnostico.Inizializzafnz();
            LogDiagnostico.Scrivifnz("Programma", "avvio applicazione", "OK", "versione " + Identita.LeggiVersioneAppfnz());
            // Avvio ridotto nel tray solo al primo avvio dopo il boot, se richiesto
            // nelle impostazioni.
            bool avviaridotto = Identita.PrimoAvvioDopoBootfnz() && Impostazioni.Correntifnz().AvviaRidottoTray;
            // Run blocks until the main form closes. The arguments are passed on, so the first
            // instance also acts on its own command line.
            System.Windows.Forms.Application.Run(new FormPrincipale(args, avviaridotto));
            LogDiagnostico.Scrivifnz("Programma", "chiusura applicazione", "OK", "");
        }
        finally
        {
            // Releasing in finally gives the mutex back even when an exception escapes Run.
            istanza.ReleaseMutex();
        }
    }

    // Apertura delle porte firewall per discovery (UDP 47800) e trasferimento
    // (TCP 47900). Tentata una sola volta (marker).
    internal static void AggiungiEccezioneFirewallSeNecessariofnz()
    {
        // The marker is checked here and set in finally whatever happens, so the elevation prompt
        // appears at most once, even if the user declines or netsh fails.
        if (Identita.LeggiEccezioneFirewallTentatafnz())
        {
            return;
        }
        try
        {
            string percorsoexe = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
            if (string.IsNullOrEmpty(percorsoexe))
            {
                LogDiagnostico.Scrivifnz("Programma", "eccezione firewall", "ERRORE", "percorso eseguibile non determinabile");
                return;
            }
            // A quote would break the quoted program argument and a percent sign could be expanded
            // by cmd, so such paths are refused before the command is built.
            if (percorsoexe.IndexOfAny(new char[] { '"', '%' }) >= 0)
            {
                LogDiagnostico.Scrivifnz("Programma", "eccezione firewall", "ERRORE", "percorso eseguibile non utilizzabile nel comando");
                return;
            }
            // Both netsh calls are chained with & in one cmd line, so one elevation covers both
            // rules.
            string comando =
                $"netsh advfirewall firewall add rule name=\"BriroTia discovery\" dir=in action=allow protocol=UDP localport={Discovery.gloportadiscovery} program=\"{percorsoexe}\" " +
                $"& netsh advfirewall firewall add rule name=\"BriroTia trasferimento\" dir=in action=allow protocol=TCP localport={Trasferimento.gloportatrasferimento} program=\"{percorsoexe}\"";
            System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = "cmd.exe";
            psi.Arguments = "/c \"" + comando + "\"";
            // runas with UseShellExecute asks Windows for elevation, which shows the UAC prompt.
            // The verb only takes effect through the shell.
            psi.Verb = "runas";
            psi.UseShellExecute = true;
            psi.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            using (System.Diagnostics.Process proc = System.Diagnostics.Process.Start(psi))
            {
                // The calling thread waits here until the user answers the prompt and netsh
                // finishes. A null process skips the wait and is logged as an unknown exit code.
                proc?.WaitForExit();
                if (proc is not null && proc.ExitCode == 0)
                {
                    LogDiagnostico.Scrivifnz("Programma", "eccezione firewall", "OK", "regole discovery+trasferimento aggiunte");
                }
                else
                {
                    LogDiagnostico.Scrivifnz("Programma", "eccezione firewall", "WARN", "netsh terminato con codice " + (proc?.ExitCode.ToString() ?? "sconosciuto"));
                }
            }
        }
        catch (System.ComponentModel.Win32Exception eccezione)
        {
            // Tipica: l'utente annulla il prompt UAC - nessuna regola aggiunta, si continua.
            LogDiagnostico.Scrivifnz("Programma", "eccezione firewall", "WARN", "elevazione annullata o non disponibile: " + eccezione.Message);
        }
        catch (System.Exception eccezione)
        {
            // Any other failure is logged, and the marker is still set below.
            LogDiagnostico.Scrivifnz("Programma", "eccezione firewall", "ERRORE", eccezione.Message);
        }
        finally
        {
            Identita.ImpostaEccezioneFirewallTentatafnz();
        }
    }

    /// <summary>
    /// Each step has its own empty catch, so a failing log or a dialog that cannot be shown never
    /// throws from inside the exception handlers.
    /// </summary>
    private static void gestiscieccezionefatalefnz(System.Exception? eccezione, string origine)
    {
        try
        {
            LogDiagnostico.Scrivifnz("Programma", "eccezione non gestita", "ERRORE", origine + ": " + (eccezione?.Message ?? "sconosciuta"));
        }
        catch (System.Exception)
        {
        }
        try
        {
            // eccezione is null when ExceptionObject is not an Exception. Then only the generic
            // text is shown.
            Messaggio.Errore(null, "Si e' verificato un errore imprevisto e l'applicazione deve chiudersi." + (eccezione is not null ? "\n\nDettaglio: " + eccezione.Message : ""), "BriroTia - errore");
        }
        catch (System.Exception)
        {
        }
    }
}
