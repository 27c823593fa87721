// Stand-in for System.Security.Cryptography.ECDiffieHellman as .NET 5+ has it (SubjectPublicKeyInfo
// import/export, raw secret agreement; Mono's ECDiffieHellman.Create() throws
// NotImplementedException). The key work is done by BouncyCastle.Cryptography.
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;

namespace System.Security.Cryptography;

internal sealed class ECDiffieHellman : IDisposable
{
    private ECPublicKeyParameters? _public;
    private ECPrivateKeyParameters? _private;

    public static ECDiffieHellman Create() => new();

    public static ECDiffieHellman Create(ECCurve curve)
    {
        var oid = new DerObjectIdentifier(curve.Oid?.Value ?? throw new PlatformNotSupportedException("Only named curves are supported."));
        var gen = new ECKeyPairGenerator();
        gen.Init(new ECKeyGenerationParameters(oid, new SecureRandom()));
        var pair = gen.GenerateKeyPair();
        return new ECDiffieHellman { _public = (ECPublicKeyParameters)pair.Public, _private = (ECPrivateKeyParameters)pair.Private };
    }

    public int KeySize => Key.Parameters.Curve.FieldSize;

    public ECDiffieHellmanPublicKey PublicKey => new PublicKeyOf(Key);

    public byte[] ExportSubjectPublicKeyInfo() =>
        SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(Key).GetDerEncoded();

    public void ImportSubjectPublicKeyInfo(ReadOnlySpan<byte> source, out int bytesRead)
    {
        (_public, bytesRead) = ReadSubjectPublicKeyInfo(source);
        _private = null;
    }

    // The x coordinate of the shared point, big-endian, as long as the field.
    public byte[] DeriveRawSecretAgreement(ECDiffieHellmanPublicKey otherPartyPublicKey)
    {
        if (_private is null) throw new CryptographicException("This key has no private part.");
        if (otherPartyPublicKey is not PublicKeyOf other) throw new ArgumentException("Unknown public key.", nameof(otherPartyPublicKey));
        var agreement = new ECDHBasicAgreement();
        agreement.Init(_private);
        var secret = agreement.CalculateAgreement(other.Key);
        return BigIntegers.AsUnsignedByteArray((_private.Parameters.Curve.FieldSize + 7) / 8, secret);
    }

    public void Dispose() { _public = null; _private = null; }

    private ECPublicKeyParameters Key => _public ?? throw new CryptographicException("No key.");

    internal static (ECPublicKeyParameters Key, int BytesRead) ReadSubjectPublicKeyInfo(ReadOnlySpan<byte> source)
    {
        try
        {
            var asn = new Asn1InputStream(source.ToArray());
            var obj = asn.ReadObject() ?? throw new CryptographicException("Empty key.");
            var info = SubjectPublicKeyInfo.GetInstance(obj);
            if (PublicKeyFactory.CreateKey(info) is not ECPublicKeyParameters key)
                throw new CryptographicException("Not an EC public key.");
            return (key, obj.GetDerEncoded().Length);
        }
        catch (Exception e) when (e is not CryptographicException)
        {
            throw new CryptographicException("ASN1 corrupted data.", e);
        }
    }

    private sealed class PublicKeyOf(ECPublicKeyParameters key)
        : ECDiffieHellmanPublicKey(SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(key).GetDerEncoded())
    {
        public ECPublicKeyParameters Key { get; } = key;
        public override string ToXmlString() => throw new PlatformNotSupportedException();
    }
}
