// Stand-in for NSec.Cryptography, whose served builds do not load on net48 (libsodium, .NET 8 only).
// It holds only the members BriroTia calls - X25519 key creation, raw public key export and import,
// key agreement and HKDF-SHA256 - and hands the work on to BouncyCastle.Cryptography.
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace NSec.Cryptography;

/// <summary>
/// Key agreement and HKDF-SHA256 run on BouncyCastle, and X25519 is the only algorithm handled, so
/// every algorithm and format argument is ignored.
/// </summary>
public enum KeyBlobFormat
{
    RawPublicKey
}

public sealed class KeyAgreementAlgorithm
{
    public static KeyAgreementAlgorithm X25519 { get; } = new();

    private KeyAgreementAlgorithm()
    {
    }

    // Null when the agreement gives the all-zero secret (a low-order public key).
    public SharedSecret? Agree(Key key, PublicKey otherPartyPublicKey)
    {
        byte[] segreto = new byte[32];
        key.Privata.GenerateSecret(otherPartyPublicKey.Pubblica, segreto, 0);
        return segreto.All(b => b == 0) ? null : new SharedSecret(segreto);
    }
}

public sealed class Key : IDisposable
{
    internal X25519PrivateKeyParameters Privata { get; }

    public PublicKey PublicKey { get; }

    private Key(X25519PrivateKeyParameters privata)
    {
        Privata = privata;
        PublicKey = new PublicKey(privata.GeneratePublicKey());
    }

    public static Key Create(KeyAgreementAlgorithm algorithm) => new(new X25519PrivateKeyParameters(new SecureRandom()));

    /// <summary>
    /// Empty here, so the private key is never cleared, unlike NSec, whose Key.Dispose releases the
    /// key's memory.
    /// </summary>
    public void Dispose()
    {
    }
}

public sealed class PublicKey
{
    internal X25519PublicKeyParameters Pubblica { get; }

    internal PublicKey(X25519PublicKeyParameters pubblica)
    {
        Pubblica = pubblica;
    }

    public byte[] Export(KeyBlobFormat format) => Pubblica.GetEncoded();

    public static PublicKey Import(KeyAgreementAlgorithm algorithm, ReadOnlySpan<byte> blob, KeyBlobFormat format)
    {
        if (blob.Length != X25519PublicKeyParameters.KeySize)
        {
            throw new FormatException("chiave pubblica X25519 di lunghezza non valida");
        }
        return new PublicKey(new X25519PublicKeyParameters(blob.ToArray(), 0));
    }
}

public sealed class SharedSecret : IDisposable
{
    internal byte[] Segreto { get; }

    internal SharedSecret(byte[] segreto)
    {
        Segreto = segreto;
    }

    public void Dispose() => Array.Clear(Segreto, 0, Segreto.Length);
}

public sealed class KeyDerivationAlgorithm
{
    public static KeyDerivationAlgorithm HkdfSha256 { get; } = new();

    private KeyDerivationAlgorithm()
    {
    }

    public byte[] DeriveBytes(SharedSecret sharedSecret, ReadOnlySpan<byte> salt, ReadOnlySpan<byte> info, int count)
    {
        HkdfBytesGenerator generatore = new(new Sha256Digest());
        generatore.Init(new HkdfParameters(sharedSecret.Segreto, salt.ToArray(), info.ToArray()));
        byte[] risultato = new byte[count];
        generatore.GenerateBytes(risultato, 0, count);
        return risultato;
    }
}
