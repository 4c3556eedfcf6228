/*
 * Turns start at login on and off through the current user's Run registry key, matching entries by
 * the executable they launch rather than by value name. Each value is cut down to its executable
 * path, normalized, and compared with this process's executable; enabling first removes every
 * matching value and then writes one named after the executable. Errors are logged and read back
 * as disabled.
 */
using Microsoft.Win32;

namespace BriroTia;

internal static class AvvioWindows
{
    private const string glochiaverun = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static string percorsoexefnz()
        => Application.ExecutablePath ?? "";

    /// <summary>
    /// Full lowercase path so comparisons ignore case; a path that cannot be resolved falls back to
    /// its trimmed lowercase text.
    /// </summary>
    private static string normalizzafnz(string percorso)
    {
        if (string.IsNullOrWhiteSpace(percorso)) return "";
        try { return Path.GetFullPath(percorso.Trim()).ToLowerInvariant(); }
        catch { return percorso.Trim().ToLowerInvariant(); }
    }

    /// <summary>
    /// A quoted path followed by arguments yields just the path; an unquoted value is cut at the
    /// first space.
    /// </summary>
    private static string estraipercorsofnz(string comando)
    {
        if (string.IsNullOrWhiteSpace(comando)) return "";
        string c = comando.Trim();
        if (c.StartsWith("\""))
        {
            int fine = c.IndexOf('"', 1);
            // An empty quoted pair or a missing closing quote falls back to stripping the quotes.
            return fine > 1 ? c.Substring(1, fine - 1) : c.Trim('"');
        }
        int spazio = c.IndexOf(' ');
        return spazio > 0 ? c.Substring(0, spazio) : c;
    }

    internal static bool StatoAttivofnz()
    {
        try
        {
            string self = normalizzafnz(percorsoexefnz());
            if (self.Length == 0) return false;
            using RegistryKey? run = Registry.CurrentUser.OpenSubKey(glochiaverun, false);
            if (run == null) return false;
            foreach (string nome in run.GetValueNames())
            {
                string? val = run.GetValue(nome) as string;
                // Values that are not strings become empty and never match.
                if (normalizzafnz(estraipercorsofnz(val ?? "")) == self) return true;
            }
            return false;
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Impostazioni", "lettura avvio automatico", "ERRORE", ex.Message);
            return false;
        }
    }

    internal static void Impostafnz(bool attivo)
    {
        try
        {
            string exe = percorsoexefnz();
            string self = normalizzafnz(exe);
            if (self.Length == 0) return;
            using RegistryKey? run = Registry.CurrentUser.CreateSubKey(glochiaverun, true);
            if (run == null) return;
            // Rimuove ogni valore che punta a questa applicazione, qualunque sia il nome.
            foreach (string nome in run.GetValueNames())
            {
                string? val = run.GetValue(nome) as string;
                if (normalizzafnz(estraipercorsofnz(val ?? "")) == self) run.DeleteValue(nome, false);
            }
            if (attivo)
            {
                string voce = Path.GetFileNameWithoutExtension(exe);
                if (string.IsNullOrWhiteSpace(voce)) voce = "BriroTia";
                // Quoted so estraipercorsofnz reads the whole path back even when it contains
                // spaces.
                run.SetValue(voce, "\"" + exe + "\"", RegistryValueKind.String);
            }
            LogDiagnostico.Scrivifnz("Impostazioni", "avvio automatico", "OK", attivo ? "attivato" : "disattivato");
        }
        catch (Exception ex)
        {
            LogDiagnostico.Scrivifnz("Impostazioni", "impostazione avvio automatico", "ERRORE", ex.Message);
        }
    }
}
