/*
 * Checks the low-level line and frame helpers of ProtocolloTrasferimento on in-memory streams,
 * then the parsing of CreaLink tickets. It also covers creating networks with passwords and unique
 * names, and how a network's file-origin policy combines with the global one. The protocol checks
 * need no socket or file. The last two tests go through Reti and the live settings, and the policy
 * test puts the global policy back to Copia in its finally.
 */
using System.Text;

namespace BriroTia.Tests;

// Lettura delle righe di controllo e dei frame, biglietto CreaLink, reti e policy d'origine.
public class ProtocolloTests
{
    [Fact]
    public void RigaDiControllo_LettaFinoAlCapoRiga_ETroppoLungaRifiutata()
    {
        // The newline ends the line and is the only byte consumed after it, so the next byte left
        // is the 'r' of resto.
        MemoryStream flusso = new(Encoding.UTF8.GetBytes("{\"tipo\":\"richiestaInfoRete\"}\nresto"));
        string? riga = ProtocolloTrasferimento.leggirigatestofnz(flusso);
        Assert.Equal("richiestaInfoRete", ProtocolloTrasferimento.leggicampotipofnz(riga!));
        Assert.Equal((byte)'r', (byte)flusso.ReadByte());

        // A zero-filled stream of 1 MiB plus 10 bytes never reaches a newline and is rejected with
        // an IOException. An empty stream gives null, and text that isn't JSON decodes to null
        // instead of throwing.
        MemoryStream lunga = new(new byte[1024 * 1024 + 10]);
        Assert.Throws<IOException>(() => ProtocolloTrasferimento.leggirigatestofnz(lunga));
        Assert.Null(ProtocolloTrasferimento.leggirigatestofnz(new MemoryStream()));
        Assert.Null(ProtocolloTrasferimento.decodificarigafnz<RispostaInfoRete>("non json"));
    }

    [Fact]
    public void Frame_LunghezzaNonValidaRifiutata()
    {
        MemoryStream flusso = new();
        // A frame written and then read back returns the same three bytes.
        ProtocolloTrasferimento.scriviframefnz(flusso, new byte[] { 1, 2, 3 });
        flusso.Position = 0;
        Assert.Equal(new byte[] { 1, 2, 3 }, ProtocolloTrasferimento.leggiframefnz(flusso));

        // With the prefix taken big-endian, as these cases require, FF FF FF FF and 05 00 00 00
        // (83,886,080) are rejected as lengths. 00 00 00 09 is accepted, but only one data byte
        // follows, so the read runs out of stream.
        Assert.Throws<InvalidDataException>(() => ProtocolloTrasferimento.leggiframefnz(new MemoryStream(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })));
        Assert.Throws<InvalidDataException>(() => ProtocolloTrasferimento.leggiframefnz(new MemoryStream(new byte[] { 0x05, 0x00, 0x00, 0x00 })));
        Assert.Throws<EndOfStreamException>(() => ProtocolloTrasferimento.leggiframefnz(new MemoryStream(new byte[] { 0, 0, 0, 9, 1 })));
    }

    [Fact]
    public void BigliettoCreaLink_DaLinkCompletoDaQueryEIncompleto()
    {
        // Query values are URL-decoded, so PAC%201 becomes PAC 1.
        MessaggioBigliettoCreaLink? completo = PonteCreaLinkBiglietto.EstraiBigliettofnz("https://portale.example/share/upload.php?biglietto=PAC%201&token=TK");
        Assert.Equal("PAC 1", completo!.Pacchetto);
        Assert.Equal("TK", completo.Token);
        // A bare query string works too, and the spaces around it are ignored.
        Assert.Equal("T2", PonteCreaLinkBiglietto.EstraiBigliettofnz("  biglietto=P2&token=T2 ")!.Token);
        // With no token, or with empty input, no ticket is returned.
        Assert.Null(PonteCreaLinkBiglietto.EstraiBigliettofnz("https://portale.example/?biglietto=P3"));
        Assert.Null(PonteCreaLinkBiglietto.EstraiBigliettofnz(""));
    }

    [Fact]
    public void Reti_CreazioneConPasswordENomeUnivoco()
    {
        string nome = "Casa-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        Rete protetta = Reti.CreaRetefnz(nome, true, "segreta", false);
        // A second network with the same name gets a (2) suffix.
        Rete omonima = Reti.CreaRetefnz(nome, false, "", false);
        Assert.True(protetta.Proprietaria);
        Assert.Equal(nome + " (2)", omonima.Nome);
        Assert.True(Reti.VerificaPasswordIngressofnz(protetta, "segreta"));
        Assert.False(Reti.VerificaPasswordIngressofnz(protetta, "sbagliata"));
        // A network without a password accepts any password. For the protected network, the
        // pairing key is the password itself.
        Assert.True(Reti.VerificaPasswordIngressofnz(omonima, "qualunque"));
        Assert.Equal("segreta", Reti.ChiavePairingRetefnz(protetta));
    }

    [Fact]
    public void PolicyOrigineEffettiva_EreditaCopiaTaglia()
    {
        // The network starts without its own policy and inherits the global Taglia. A value set on
        // the network then wins over the global one in both directions.
        Impostazioni.Correntifnz().PolicyOrigineFile = PolicyOrigineFile.Taglia;
        Rete rete = Reti.CreaRetefnz("Policy-" + Guid.NewGuid().ToString("N").Substring(0, 6), false, "", false);
        try
        {
            Assert.Equal(PolicyOrigineFile.Taglia, Impostazioni.PolicyOrigineEffettivafnz(rete.Nome));
            Reti.ImpostaPolicyOrigineFilefnz(rete, PolicyOrigineFileRete.Copia);
            Assert.Equal(PolicyOrigineFile.Copia, Impostazioni.PolicyOrigineEffettivafnz(rete.Nome));
            Impostazioni.Correntifnz().PolicyOrigineFile = PolicyOrigineFile.Copia;
            Reti.ImpostaPolicyOrigineFilefnz(rete, PolicyOrigineFileRete.Taglia);
            Assert.Equal(PolicyOrigineFile.Taglia, Impostazioni.PolicyOrigineEffettivafnz(rete.Nome));
        }
        finally
        {
            Impostazioni.Correntifnz().PolicyOrigineFile = PolicyOrigineFile.Copia;
        }
    }
}
