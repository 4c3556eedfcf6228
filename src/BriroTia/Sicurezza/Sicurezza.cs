using System.Security.Cryptography;
using System.Text;
using NSec.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace BriroTia;

// Cifratura dei messaggi e dei blocchi dei trasferimenti: AES-256-GCM con nonce nuovo di 12 byte a ogni
// chiamata, portato in testa al frame insieme al tag di 16 byte in coda; chiave di sessione dall'accordo
// X25519 con chiavi effimere, derivata con HKDF-SHA256.
internal static class Sicurezza
{
    private const int glodimensionenonce = 12;
    private const int glodimensionetagbit = 128;
    private const int glodimensionechiave = 32;

    internal static byte[] Cifrafnz(byte[] chiaveaes, byte[] chiaro)
    {
        byte[] nonce = RandomNumberGenerator.GetBytes(glodimensionenonce);
        GcmBlockCipher cifrario = new(new AesEngine());
        cifrario.Init(true, new AeadParameters(new KeyParameter(chiaveaes), glodimensionetagbit, nonce));
        byte[] uscita = new byte[glodimensionenonce + cifrario.GetOutputSize(chiaro.Length)];
        Buffer.BlockCopy(nonce, 0, uscita, 0, glodimensionenonce);
        int scritti = cifrario.ProcessBytes(chiaro, 0, chiaro.Length, uscita, glodimensionenonce);
        cifrario.DoFinal(uscita, glodimensionenonce + scritti);
        return uscita;
    }

    // null per qualunque frame non valido (corto, tag errato, chiave sbagliata): non lancia mai.
    internal static byte[]? Decifrafnz(byte[] chiaveaes, byte[] cifrato)
    {
        try
        {
            if (cifrato == null || cifrato.Length < glodimensionenonce + glodimensionetagbit / 8)
            {
                return null;
            }
            GcmBlockCipher cifrario = new(new AesEngine());
            cifrario.Init(false, new AeadParameters(new KeyParameter(chiaveaes), glodimensionetagbit, cifrato.AsSpan(0, glodimensionenonce).ToArray()));
            int lunghezza = cifrato.Length - glodimensionenonce;
            byte[] chiaro = new byte[cifrario.GetOutputSize(lunghezza)];
            int scritti = cifrario.ProcessBytes(cifrato, glodimensionenonce, lunghezza, chiaro, 0);
            cifrario.DoFinal(chiaro, scritti);
            return chiaro;
        }
        catch (Exception)
        {
            return null;
        }
    }

    // Chiave effimera X25519 per una sessione.
    internal static Key CreaChiaveEffimerafnz() => Key.Create(KeyAgreementAlgorithm.X25519);

    internal static string EsportaChiavePubblicafnz(Key chiave) => Convert.ToBase64String(chiave.PublicKey.Export(KeyBlobFormat.RawPublicKey));

    // Chiave AES di sessione dall'accordo con la chiave pubblica (base64) della controparte; il contesto
    // separa gli usi (trasferimento, ponte). null se la chiave della controparte non e' valida.
    internal static byte[]? DerivaChiaveSessionefnz(Key chiave, string chiavepubblicaremota, string contesto)
    {
        try
        {
            PublicKey remota = PublicKey.Import(KeyAgreementAlgorithm.X25519, Convert.FromBase64String(chiavepubblicaremota), KeyBlobFormat.RawPublicKey);
            using SharedSecret? segreto = KeyAgreementAlgorithm.X25519.Agree(chiave, remota);
            if (segreto == null)
            {
                return null;
            }
            return KeyDerivationAlgorithm.HkdfSha256.DeriveBytes(segreto, ReadOnlySpan<byte>.Empty, Encoding.UTF8.GetBytes(contesto), glodimensionechiave);
        }
        catch (Exception eccezione)
        {
            LogDiagnostico.Scrivifnz("Sicurezza", "derivazione chiave", "WARN", eccezione.Message);
            return null;
        }
    }
}
