/*
 * Runs the DDNS update and the self-update paths against a local HTTPS server built by the test.
 * ServerHttpsDiProva accepts connections on a free loopback port, records the path and
 * Authorization header of each request, and answers with whatever its callback returns. Its
 * certificate is made once and added to the user's trust store. The update tests write an
 * auto-update cfg pointing at that server and clear the private cached cfg. They then check that
 * an installer whose SHA-256 doesn't match the manifest is never kept, whether it is downloaded or
 * offered by a peer on the transfer port.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace BriroTia.Tests;

// Un server HTTPS del test su loopback, con certificato autofirmato accettato da questo processo.
internal sealed class ServerHttpsDiProva : IDisposable
{
    /// <summary>
    /// Port 0 on the listener lets the system pick a free port, which is read back after Start.
    /// </summary>
    internal readonly int Porta;
    /// <summary>
    /// Each handled request appends its path and Authorization value; readers lock the list, as the
    /// tests do.
    /// </summary>
    internal readonly List<(string Percorso, string? Autorizzazione)> Richieste = new();
    private readonly TcpListener glolistener = new(IPAddress.Loopback, 0);

    internal ServerHttpsDiProva(Func<string, string?, (int Codice, byte[] Corpo)> rispostafnz)
    {
        X509Certificate2 certificato = glocertificato.Value;
        glolistener.Start();
        Porta = ((IPEndPoint)glolistener.LocalEndpoint).Port;
        // The accept loop runs until Dispose stops the listener, which makes AcceptTcpClient throw
        // and the loop return. Each client is served on its own task.
        _ = Task.Run(() =>
        {
            while (true)
            {
                TcpClient cliente;
                try { cliente = glolistener.AcceptTcpClient(); } catch { return; }
                _ = Task.Run(() =>
                {
                    using (cliente)
                    using (SslStream tls = new(cliente.GetStream()))
                    {
                        try
                        {
                            tls.AuthenticateAsServer(certificato);
                            StreamReader lettore = new(tls, Encoding.ASCII);
                            // The request line is split on spaces, and its second token is the
                            // path with its query, e.g. /nic/update?hostname=casa.esempio.test.
                            string percorso = (lettore.ReadLine() ?? "").Split(' ')[1];
                            string? autorizzazione = null;
                            string? riga;
                            // Headers are read up to the blank line. Substring(14) drops the 14
                            // characters of Authorization: and keeps the value, such as Basic
                            // followed by base64 credentials.
                            while (!string.IsNullOrEmpty(riga = lettore.ReadLine()))
                            {
                                if (riga!.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase)) autorizzazione = riga.Substring(14).Trim();
                            }
                            lock (Richieste) Richieste.Add((percorso, autorizzazione));
                            (int codice, byte[] corpo) = rispostafnz(percorso, autorizzazione);
                            // Content-Length and Connection: close tell the client the exact body
                            // size and that the socket ends after it.
                            byte[] intestazione = Encoding.ASCII.GetBytes($"HTTP/1.1 {codice} X\r\nContent-Length: {corpo.Length}\r\nConnection: close\r\n\r\n");
                            tls.Write(intestazione, 0, intestazione.Length);
                            tls.Write(corpo, 0, corpo.Length);
                        }
                        catch { }
                    }
                });
            }
        });
    }

    public void Dispose() => glolistener.Stop();

    // Uno solo per processo: l'archivio di Mono cerca i certificati fidati per nome del soggetto.
    private static readonly Lazy<X509Certificate2> glocertificato = new(certificatoautofirmatofnz);

    // Mono non ha CertificateRequest: il certificato si costruisce con BouncyCastle.
    private static X509Certificate2 certificatoautofirmatofnz()
    {
        Org.BouncyCastle.Security.SecureRandom casuale = new();
        Org.BouncyCastle.Crypto.Generators.RsaKeyPairGenerator generatore = new();
        generatore.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(casuale, 2048));
        Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair coppia = generatore.GenerateKeyPair();
        Org.BouncyCastle.X509.X509V3CertificateGenerator certificati = new();
        Org.BouncyCastle.Asn1.X509.X509Name nome = new("CN=127.0.0.1");
        certificati.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.One);
        certificati.SetIssuerDN(nome);
        certificati.SetSubjectDN(nome);
        certificati.SetNotBefore(DateTime.UtcNow.AddDays(-1));
        certificati.SetNotAfter(DateTime.UtcNow.AddDays(1));
        certificati.SetPublicKey(coppia.Public);
        certificati.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.BasicConstraints, true, new Org.BouncyCastle.Asn1.X509.BasicConstraints(true));
        certificati.AddExtension(Org.BouncyCastle.Asn1.X509.X509Extensions.SubjectAlternativeName, false,
            new Org.BouncyCastle.Asn1.X509.GeneralNames(new Org.BouncyCastle.Asn1.X509.GeneralName(Org.BouncyCastle.Asn1.X509.GeneralName.IPAddress, "127.0.0.1")));
        Org.BouncyCastle.X509.X509Certificate certificato = certificati.Generate(new Org.BouncyCastle.Crypto.Operators.Asn1SignatureFactory("SHA256WITHRSA", coppia.Private));
        // Key and certificate go through a PKCS#12 blob with password prova, so X509Certificate2
        // loads them with the private key that AuthenticateAsServer needs.
        Org.BouncyCastle.Pkcs.Pkcs12Store archivio = new Org.BouncyCastle.Pkcs.Pkcs12StoreBuilder().Build();
        archivio.SetKeyEntry("prova", new Org.BouncyCastle.Pkcs.AsymmetricKeyEntry(coppia.Private), new[] { new Org.BouncyCastle.Pkcs.X509CertificateEntry(certificato) });
        using MemoryStream pfx = new();
        archivio.Save(pfx, "prova".ToCharArray(), casuale);
        X509Certificate2 risultato = new(pfx.ToArray(), "prova", X509KeyStorageFlags.Exportable);
        // Fiducia nell'archivio Mono dell'utente, che per i test sta nella cartella temporanea.
        string pem = Path.Combine(Ambiente.CartellaNuovafnz("certificato"), "prova.crt");
        // The PEM text is the certificate's DER bytes in base64 between the standard markers.
        File.WriteAllText(pem, "-----BEGIN CERTIFICATE-----\n" + Convert.ToBase64String(risultato.RawData, Base64FormattingOptions.InsertLineBreaks) + "\n-----END CERTIFICATE-----\n");
        using System.Diagnostics.Process sincronizza = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("cert-sync", "--quiet --user " + pem) { UseShellExecute = false })!;
        // cert-sync is awaited, so the certificate is in the user store before the first request.
        sincronizza.WaitForExit();
        return risultato;
    }
}

public class ServiziWebTests
{
    [Fact]
    public void Ddns_AggiornamentoDyndns2SulServerPersonalizzato_PasswordErrataFallisce()
    {
        // The server answers 200 good only when the header equals Basic with the base64 of
        // casa:segreta; other credentials get 401 badauth.
        string attesa = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("casa:segreta"));
        using ServerHttpsDiProva server = new((percorso, autorizzazione) =>
            autorizzazione == attesa ? (200, Encoding.ASCII.GetBytes("good 203.0.113.9")) : (401, Encoding.ASCII.GetBytes("badauth")));
        Ddns.ImpostaCredenzialifnz(true, "casa.esempio.test", "casa", "segreta", "127.0.0.1:" + server.Porta);
        // A good answer makes the update succeed, and the hostname becomes the address to share.
        // The request path is /nic/update with the hostname as its query.
        Assert.True(Ddns.AggiornaOrafnz().Result);
        Assert.Equal("casa.esempio.test", Ddns.IndirizzoDaCondividerefnz());
        lock (server.Richieste) Assert.Equal("/nic/update?hostname=casa.esempio.test", server.Richieste.Last().Percorso);

        Ddns.ImpostaCredenzialifnz(true, "casa.esempio.test", "casa", "sbagliata", "127.0.0.1:" + server.Porta);
        // With the wrong password the update fails and no address is offered. The last call turns
        // DDNS off for the other tests.
        Assert.False(Ddns.AggiornaOrafnz().Result);
        Assert.Null(Ddns.IndirizzoDaCondividerefnz());
        Ddns.ImpostaCredenzialifnz(false, "", "", "", "");
    }

    // Manifest e installer sullo stesso host; l'installer servito puo' essere manomesso.
    private static ServerHttpsDiProva hostaggiornamentifnz(byte[] installer, bool manomesso)
    {
        // The manifest carries the installer's SHA-256 as lowercase hex without separators.
        string sha = BitConverter.ToString(SHA256.Create().ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
        // server is assigned only after construction, but the callback reads server.Porta when a
        // request arrives, and by then the variable holds the running server.
        ServerHttpsDiProva server = null!;
        server = new ServerHttpsDiProva((percorso, _) => percorso == "/manifest.json"
            ? (200, Encoding.UTF8.GetBytes($"{{\"versione\":\"99.0\",\"versioneminima\":\"\",\"sha256installer\":\"{sha}\",\"urlinstaller\":\"https://127.0.0.1:{server!.Porta}/installer/BriroTia.exe\"}}"))
            : (200, manomesso ? installer.Concat(new byte[] { 1 }).ToArray() : installer));
        return server;
    }

    private static void manifestfnz(ServerHttpsDiProva server)
    {
        string percorso = Path.Combine(Comuni.CartellaDatifnz(), "cfg", "cfg_autoaggiornamento_BriroTia.json");
        Directory.CreateDirectory(Path.GetDirectoryName(percorso)!);
        File.WriteAllText(percorso, $"{{\"attivo\":true,\"urlmanifest\":\"https://127.0.0.1:{server.Porta}/manifest.json\",\"portaaggiornamento\":47901,\"dimensionemassimamb\":10}}");
        // glocfg is the private cached cfg of AutoAggiornamento; clearing it makes the newly
        // written file take effect.
        typeof(AutoAggiornamento).GetField("glocfg", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.SetValue(null, null);
        // Any copy left from an earlier run is deleted, so the existence checks start from no
        // file.
        string copia = Path.Combine(AppContext.BaseDirectory, "aggiornamento", "BriroTia.exe");
        if (File.Exists(copia)) File.Delete(copia);
    }

    [Fact]
    public void CercaAggiornamenti_InstallerManomessoRifiutato()
    {
        using ServerHttpsDiProva server = hostaggiornamentifnz(Encoding.UTF8.GetBytes("installer vero"), true);
        manifestfnz(server);
        FormPrincipale finestra = Finestra.Principalefnz();
        // The check starts on the UI thread through BeginInvoke, and its dialogs are answered from
        // the test thread.
        finestra.BeginInvoke(new Action(async () => await AutoAggiornamento.CercaEAvviaAggiornamentofnz(finestra)));
        // The offer of version 99.0 is accepted and the installer is fetched, but the hash
        // mismatch must end in a failure message with no saved copy.
        Assert.Contains("versione 99.0", Finestra.Rispondifnz("E' disponibile", "Si'"));
        Assert.Contains("verifica di sicurezza fallita", Finestra.Rispondifnz("Aggiornamento non riuscito", "OK"));
        lock (server.Richieste) Assert.Contains(server.Richieste, r => r.Percorso == "/installer/BriroTia.exe");
        Assert.False(File.Exists(Path.Combine(AppContext.BaseDirectory, "aggiornamento", "BriroTia.exe")));
    }

    [Fact]
    public void OffertaDaUnPeer_VerificataSulManifestEProposta_ManomessaScartata()
    {
        byte[] installer = Encoding.UTF8.GetBytes("installer dal peer");
        using ServerHttpsDiProva server = hostaggiornamentifnz(installer, false);
        manifestfnz(server);
        Finestra.Principalefnz();
        // Trasferimento is started so that the update offer can be sent to it on port 47900.
        Trasferimento.Avviafnz(null!, null);
        void offrifnz(byte[] dati)
        {
            using TcpClient cliente = new("127.0.0.1", 47900);
            Stream flusso = cliente.GetStream();
            // The offer is a JSON line, then an 8-byte length in this machine's byte order, then
            // the raw bytes. Shutting the send side and reading one byte waits for the receiver to
            // finish.
            ProtocolloTrasferimento.scrivijsonfnz(flusso, new OffertaAggiornamento { Versione = "99.0", HaiByte = true });
            flusso.Write(BitConverter.GetBytes((long)dati.Length), 0, 8);
            flusso.Write(dati, 0, dati.Length);
            cliente.Client.Shutdown(SocketShutdown.Send);
            flusso.ReadByte();
        }
        string copia = Path.Combine(AppContext.BaseDirectory, "aggiornamento", "BriroTia.exe");
        // An installer with one extra byte fails the manifest hash and leaves no copy. The genuine
        // one is saved byte for byte and then proposed, and the test declines it.
        offrifnz(installer.Concat(new byte[] { 7 }).ToArray());
        Assert.False(File.Exists(copia));
        offrifnz(installer);
        Assert.Equal(installer, File.ReadAllBytes(copia));
        Assert.Contains("versione 99.0", Finestra.Rispondifnz("ha reso disponibile l'aggiornamento", "No"));
    }
}
