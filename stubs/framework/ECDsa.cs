// Stand-in for System.Security.Cryptography.ECDsa as .NET 5+ has it (SubjectPublicKeyInfo
// import; Mono's ECDsa.Create() throws NotImplementedException). Verification only, of
// IEEE P1363 (r||s) signatures, done by BouncyCastle.Cryptography.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace System.Security.Cryptography;

internal sealed class ECDsa : IDisposable
{
    private ECPublicKeyParameters? _key;

    public static ECDsa Create() => new();

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        (_key, bytesRead) = ECDiffieHellman.ReadSubjectPublicKeyInfo(source);
    }

    public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm)
    {
        if (_key is null) throw new CryptographicException("No key was imported.");
        var name = hashAlgorithm.Name switch
        {
            "SHA256" => "SHA-256", "SHA384" => "SHA-384", "SHA512" => "SHA-512",
            _ => throw new CryptographicException("Unknown hash algorithm " + hashAlgorithm.Name),
        };
        var signer = SignerUtilities.GetSigner(name + "withPLAIN-ECDSA");
        signer.Init(false, _key);
        signer.BlockUpdate(data, 0, data.Length);
        try { return signer.VerifySignature(signature); }
        catch (ArgumentException) { return false; }
    }

    public void Dispose() => _key = null;
}
