// Stand-in for System.Security.Cryptography.AesGcm of .NET Core (net48 and Mono lack it):
// AES in GCM mode done by BouncyCastle.Cryptography. A failed tag check throws
// CryptographicException, as the framework's class does.
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace System.Security.Cryptography;

internal sealed class AesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSize;

    public static KeySizes NonceByteSizes { get; } = new(12, 12, 1);
    public static KeySizes TagByteSizes { get; } = new(12, 16, 1);

    public AesGcm(byte[] key, int tagSizeInBytes)
    {
        if (key is not { Length: 16 or 24 or 32 }) throw new CryptographicException("AES key must be 128, 192 or 256 bits.");
        if (tagSizeInBytes < 12 || tagSizeInBytes > 16) throw new ArgumentException("Tag size must be 12 to 16 bytes.", nameof(tagSizeInBytes));
        _key = (byte[])key.Clone();
        _tagSize = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (ciphertext.Length != plaintext.Length) throw new ArgumentException("Ciphertext and plaintext lengths differ.");
        if (tag.Length != _tagSize) throw new ArgumentException("Tag length does not match the tag size.");
        var gcm = Cipher(true, nonce, associatedData);
        var output = new byte[gcm.GetOutputSize(plaintext.Length)];
        int n = gcm.ProcessBytes(plaintext.ToArray(), 0, plaintext.Length, output, 0);
        n += gcm.DoFinal(output, n);
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length, _tagSize).CopyTo(tag);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext,
        ReadOnlySpan<byte> associatedData = default)
    {
        if (ciphertext.Length != plaintext.Length) throw new ArgumentException("Ciphertext and plaintext lengths differ.");
        if (tag.Length != _tagSize) throw new ArgumentException("Tag length does not match the tag size.");
        var gcm = Cipher(false, nonce, associatedData);
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[gcm.GetOutputSize(input.Length)];
        try
        {
            int n = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, n);
        }
        catch (InvalidCipherTextException e)
        {
            plaintext.Clear();
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", e);
        }
        output.AsSpan(0, plaintext.Length).CopyTo(plaintext);
    }

    private GcmBlockCipher Cipher(bool encrypt, ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> associatedData)
    {
        if (nonce.Length != 12) throw new ArgumentException("Nonce must be 12 bytes.", nameof(nonce));
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(encrypt, new AeadParameters(new KeyParameter(_key), _tagSize * 8, nonce.ToArray(), associatedData.ToArray()));
        return gcm;
    }

    public void Dispose() => Array.Clear(_key, 0, _key.Length);
}
