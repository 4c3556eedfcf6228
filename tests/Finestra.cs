using System.Reflection;

namespace BriroTia.Tests;

// La finestra principale del programma, creata una volta su un thread con il proprio ciclo di messaggi,
// cosi' i gestori degli eventi di Discovery e Trasferimento girano come nel programma.
internal static class Finestra
{
    private static FormPrincipale? gloprincipale;
    private static readonly object glolucchetto = new();

    internal static FormPrincipale Principalefnz()
    {
        // The lock makes concurrent tests share a single window.
        lock (glolucchetto)
        {
            if (gloprincipale != null) return gloprincipale;
            Identita.ImpostaNomeDispositivofnz("Dispositivo di prova");
            using ManualResetEventSlim pronta = new();
            // Windows Forms needs an STA thread. IsBackground keeps it from holding the test
            // process open.
            Thread filo = new(() =>
            {
                gloprincipale = new FormPrincipale();
                // Reading Handle creates the handle, so Invoke from other threads works as soon as
                // pronta is set.
                _ = gloprincipale.Handle;
                pronta.Set();
                // Run without a form keeps the message loop alive for the whole process.
                Application.Run();
            }) { IsBackground = true };
            filo.SetApartmentState(ApartmentState.STA);
            filo.Start();
            pronta.Wait();
            return gloprincipale!;
        }
    }

    // Un metodo privato della finestra, eseguito sul suo thread come farebbe un clic.
    internal static object? Chiamafnz(string metodo, params object?[] argomenti)
    {
        FormPrincipale finestra = Principalefnz();
        // The method is looked up by name: a wrong name throws on the call below.
        MethodInfo info = typeof(FormPrincipale).GetMethod(metodo, BindingFlags.NonPublic | BindingFlags.Instance)!;
        return finestra.Invoke(new Func<object?>(() => info.Invoke(finestra, argomenti)));
    }

    // Come l'utente: attende il messaggio che contiene il testo, ne preme il pulsante e restituisce il testo intero.
    internal static string Rispondifnz(string contiene, string pulsante, int millisecondi = 15000)
    {
        FormPrincipale finestra = Principalefnz();
        DateTime limite = DateTime.Now.AddMilliseconds(millisecondi);
        while (DateTime.Now < limite)
        {
            string? trovato = (string?)finestra.Invoke(new Func<string?>(() =>
            {
                // The list is copied because PerformClick can close forms while they are being
                // enumerated.
                foreach (Form aperta in Application.OpenForms.Cast<Form>().ToList())
                {
                    Label? etichetta = aperta.Controls.OfType<Label>().FirstOrDefault(l => l.Text.Contains(contiene));
                    Button? bottone = aperta.Controls.OfType<Button>().FirstOrDefault(b => b.Text == pulsante);
                    if (etichetta != null && bottone != null)
                    {
                        bottone.PerformClick();
                        return etichetta.Text;
                    }
                }
                return null;
            }));
            if (trovato != null) return trovato;
            // The windows are checked every 100 ms until the limit, then TimeoutException is
            // thrown.
            Thread.Sleep(100);
        }
        throw new TimeoutException("nessun messaggio con: " + contiene);
    }

    // La rete attiva, scelta come dalla schermata Reti.
    internal static void ReteAttivafnz(Rete rete) => Chiamafnz("aggiornareteattivafnz", rete);
}
