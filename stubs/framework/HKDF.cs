// Stand-in for System.Security.Cryptography.HKDF of .NET 5+ (net48 and Mono lack it):
// HKDF of RFC 5869 (extract, then expand) over the framework's own HMAC classes.
namespace System.Security.Cryptography;

internal static class HKDF
{
    public static byte[] DeriveKey(HashAlgorithmName hashAlgorithmName, byte[] ikm, int outputLength,
        byte[]? salt = null, byte[]? info = null)
    {
        using var extract = Hmac(hashAlgorithmName, salt is { Length: > 0 } ? salt : new byte[HashLength(hashAlgorithmName)]);
        var prk = extract.ComputeHash(ikm);
        using var expand = Hmac(hashAlgorithmName, prk);
        var output = new byte[outputLength];
        var block = Array.Empty<byte>();
        info ??= Array.Empty<byte>();
        for (int done = 0, counter = 1; done < outputLength; counter++)
        {
            var input = new byte[block.Length + info.Length + 1];
            Buffer.BlockCopy(block, 0, input, 0, block.Length);
            Buffer.BlockCopy(info, 0, input, block.Length, info.Length);
            input[input.Length - 1] = (byte)counter;
            block = expand.ComputeHash(input);
            var n = Math.Min(block.Length, outputLength - done);
            Buffer.BlockCopy(block, 0, output, done, n);
            done += n;
        }
        return output;
    }

    private static HMAC Hmac(HashAlgorithmName name, byte[] key) =>
        name == HashAlgorithmName.SHA256 ? new HMACSHA256(key)
        : name == HashAlgorithmName.SHA384 ? new HMACSHA384(key)
        : name == HashAlgorithmName.SHA512 ? new HMACSHA512(key)
        : name == HashAlgorithmName.SHA1 ? new HMACSHA1(key)
        : throw new CryptographicException("Unknown hash algorithm: " + name.Name);

    private static int HashLength(HashAlgorithmName name) =>
        name == HashAlgorithmName.SHA384 ? 48 : name == HashAlgorithmName.SHA512 ? 64 : name == HashAlgorithmName.SHA1 ? 20 : 32;
}
