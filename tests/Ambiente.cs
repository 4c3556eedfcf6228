/*
 * Points HOME and the XDG data and config variables at a fresh per-run folder under the system
 * temp directory before any test runs, and hands out unique subfolders of it; parallel test
 * execution is off because all tests share this process-wide state.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriroTia.Tests;

// Cartella dati e cartella utente temporanee per tutto il processo dei test: mai quelle dell'utente.
internal static class Ambiente
{
    internal static readonly string gloradice = Path.Combine(Path.GetTempPath(), "brirotia-test-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Inizializzafnz()
    {
        Directory.CreateDirectory(gloradice);
        Environment.SetEnvironmentVariable("HOME", gloradice);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(gloradice, "dati"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(gloradice, "config"));
        LogDiagnostico.Inizializzafnz();
    }

    internal static string CartellaNuovafnz(string nome)
    {
        // The first eight hex digits of a new GUID keep repeated calls with the same name from
        // colliding.
        string cartella = Path.Combine(gloradice, nome + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(cartella);
        return cartella;
    }
}
