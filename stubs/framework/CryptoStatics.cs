// Stand-ins for static members that .NET 5-7 added to crypto types and net48 lacks:
// HMACSHA256.HashData and Rfc2898DeriveBytes.Pbkdf2, done by the framework's own classes.
namespace System.Security.Cryptography;

internal static class CryptoStatics
{
    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(source);
        }
    }

    extension(Rfc2898DeriveBytes)
    {
        public static byte[] Pbkdf2(byte[] password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
        {
            using var d = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
            return d.GetBytes(outputLength);
        }

        public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength) =>
            Rfc2898DeriveBytes.Pbkdf2(Text.Encoding.UTF8.GetBytes(password), salt, iterations, hashAlgorithm, outputLength);
    }
}
