namespace BriroTia.Tests;

// Invio dal programma a se stesso sulla porta 47900: il listener riceve cio' che EseguiInviofnz spedisce.
public class TrasferimentoTests
{
    internal static Rete ReteDiProvafnz(string prefisso)
    {
        Trasferimento.Avviafnz(null!, null);
        Impostazioni.Correntifnz().CartellaDestinazione = Ambiente.CartellaNuovafnz("ricevuti");
        Impostazioni.Correntifnz().ModalitaConferma = ModalitaConfermaRicezione.Automatica;
        Impostazioni.Correntifnz().CronologiaAttiva = true;
        return Reti.CreaRetefnz(prefisso + "-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false);
    }

    internal static VoceFileInvio FileDiProvafnz(string cartella, string nome, string contenuto)
    {
        string percorso = Path.Combine(cartella, nome);
        Directory.CreateDirectory(Path.GetDirectoryName(percorso)!);
        File.WriteAllText(percorso, contenuto);
        return new VoceFileInvio { PercorsoOrigine = percorso, NomeRelativo = nome, Dimensione = contenuto.Length };
    }

    internal static DispositivoCatalogo Locale => new() { Id = "locale-" + Guid.NewGuid().ToString("N"), Nome = "Locale", Ip = "127.0.0.1" };

    [Fact]
    public void InvioASeStesso_PubblicaDueFileERegistraCronologia()
    {
        Rete rete = ReteDiProvafnz("Invio");
        string origine = Ambiente.CartellaNuovafnz("origine");
        List<VoceFileInvio> file = new() { FileDiProvafnz(origine, "uno.txt", "primo file"), FileDiProvafnz(origine, "due.txt", new string('x', 600000)) };

        Trasferimento.EseguiInviofnz(Locale, rete.Nome, file, out List<VoceFileInvio> offline, out List<string> motivi);

        Assert.Empty(offline);
        Assert.True(motivi.Count == 0, string.Join("|", motivi));
        string destinazione = Impostazioni.Correntifnz().CartellaDestinazione;
        Assert.Equal("primo file", File.ReadAllText(Path.Combine(destinazione, "uno.txt")));
        Assert.Equal(600000, new FileInfo(Path.Combine(destinazione, "due.txt")).Length);
        Assert.True(File.Exists(file[0].PercorsoOrigine));
        string cronologia = File.ReadAllText(Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_cronologia_BriroTia.json"));
        Assert.Contains("\"ricevuto\"", cronologia);
        Assert.Contains("\"inviato\"", cronologia);
    }
}
