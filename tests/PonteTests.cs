/*
 * Plays a phone against the program's bridge listener on TCP port 47900. It sends an ephemeral
 * public key, derives keys from the reply and the QR code, and swaps key confirmations. Then it
 * reads an encrypted ticket, a file header and encrypted frames up to the declared size, and
 * acknowledges receipt. The tests check that a file is delivered once, that a wrong code is
 * refused without ending the session, and that a replaced or cancelled session is refused.
 */
using System.Net.Sockets;

namespace BriroTia.Tests;

// Il test fa da telefono: saluto, conferma della chiave con il codice del QR, biglietto e file.
public class PonteTests
{
    /// <summary>
    /// Records how far the exchange got; fields left at their defaults show where it stopped.
    /// </summary>
    private sealed class EsitoTelefono
    {
        internal bool Benvenuto;
        internal MessaggioPonteBiglietto? Biglietto;
        internal byte[]? Contenuto;
    }

    private static EsitoTelefono telefonofnz(string codice)
    {
        EsitoTelefono esito = new();
        using TcpClient cliente = new("127.0.0.1", 47900);
        NetworkStream flusso = cliente.GetStream();
        using NSec.Cryptography.Key chiave = Sicurezza.CreaChiaveEffimerafnz();
        ProtocolloTrasferimento.scrivirigafnz(flusso, new MessaggioPonteSalve { ChiavePubblica = Sicurezza.EsportaChiavePubblicafnz(chiave) });
        MessaggioPonteBenvenuto? benvenuto = ProtocolloTrasferimento.leggirigafnz<MessaggioPonteBenvenuto>(flusso);
        // A null welcome means the PC refused the greeting, as when no session is open.
        if (benvenuto == null) return esito;
        esito.Benvenuto = true;
        // The code goes into key derivation, so with a wrong code the phone's expected PC
        // confirmation differs from the one received.
        var chiavi = Trasferimento.ChiaviPontefnz(chiave, benvenuto.ChiavePubblica, codice)!.Value;
        ProtocolloTrasferimento.scrivirigafnz(flusso, new MessaggioPonteConferma { ConfermaChiave = chiavi.ConfermaTelefono });
        if (benvenuto.ConfermaChiave != chiavi.ConfermaPc)
        {
            // Il telefono con il codice sbagliato riconosce il PC come estraneo: il PC lo rifiuta a sua volta.
            Assert.Null(ProtocolloTrasferimento.leggirigatestofnz(flusso));
            return esito;
        }
        esito.Biglietto = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioPonteBiglietto>(flusso, chiavi.Chiave);
        MessaggioPonteFile file = ProtocolloTrasferimento.leggimessaggiocifratofnz<MessaggioPonteFile>(flusso, chiavi.Chiave)!;
        MemoryStream contenuto = new();
        // Decrypted frames are appended until the byte count reaches the size in the file header.
        while (contenuto.Length < file.Dimensione)
        {
            byte[] blocco = Sicurezza.Decifrafnz(chiavi.Chiave, ProtocolloTrasferimento.leggiframefnz(flusso))!;
            contenuto.Write(blocco, 0, blocco.Length);
        }
        esito.Contenuto = contenuto.ToArray();
        ProtocolloTrasferimento.scrivimessaggiocifratofnz(flusso, chiavi.Chiave, new MessaggioPasso { Passo = "ricevuto" });
        return esito;
    }

    private static string filefnz()
    {
        Trasferimento.Avviafnz(null!, null);
        string percorso = Path.Combine(Ambiente.CartellaNuovafnz("ponte"), "documento.pdf");
        // 200000 bytes cycling through 0 to 250, so a lost or misplaced block changes the content.
        File.WriteAllBytes(percorso, Enumerable.Range(0, 200000).Select(i => (byte)(i % 251)).ToArray());
        return percorso;
    }

    [Fact]
    public void Sessione_ConsegnaFileEBigliettoUnaVoltaSola()
    {
        string percorso = filefnz();
        // Registering returns the code the phone must use, and the session counts as open from
        // then on.
        string codice = Trasferimento.RegistraSessionePontefnz(percorso, "PAC", "TOK");
        Assert.True(Trasferimento.SessionePonteInCorsofnz());
        EsitoTelefono esito = telefonofnz(codice);
        Assert.Equal("PAC", esito.Biglietto!.Pacchetto);
        Assert.Equal("TOK", esito.Biglietto.Token);
        Assert.Equal(File.ReadAllBytes(percorso), esito.Contenuto);
        Assert.True(SpinWait.SpinUntil(() => !Trasferimento.SessionePonteInCorsofnz(), 3000));
        // Once the file is delivered the session closes, so a second phone with the same code gets
        // no welcome.
        Assert.False(telefonofnz(codice).Benvenuto);
    }

    [Fact]
    public void CodiceSbagliato_Rifiutato_LaSessioneResta()
    {
        string codice = Trasferimento.RegistraSessionePontefnz(filefnz(), "P", "T");
        // An extra digit makes the code wrong: the welcome still comes, but no ticket follows, the
        // session stays open, and the right code then gets the file.
        EsitoTelefono esito = telefonofnz(codice + "0");
        Assert.True(esito.Benvenuto);
        Assert.Null(esito.Biglietto);
        Assert.True(Trasferimento.SessionePonteInCorsofnz());
        Assert.NotNull(telefonofnz(codice).Contenuto);
    }

    [Fact]
    public void SessioneAnnullataOSostituita_Rifiutata()
    {
        string percorso = filefnz();
        string primo = Trasferimento.RegistraSessionePontefnz(percorso, "P", "T");
        // A second registration replaces the first, whose code then gets no ticket. Cancelling
        // twice leaves no session, so even the second code gets no welcome.
        string secondo = Trasferimento.RegistraSessionePontefnz(percorso, "P", "T");
        Assert.Null(telefonofnz(primo).Biglietto);
        Trasferimento.AnnullaSessionePontefnz();
        Trasferimento.AnnullaSessionePontefnz();
        Assert.False(Trasferimento.SessionePonteInCorsofnz());
        Assert.False(telefonofnz(secondo).Benvenuto);
    }
}
