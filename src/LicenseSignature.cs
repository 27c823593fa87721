using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>
/// Checks the server's ECDSA P-256 signature over the cached licence fields, bound to this PC's
/// fingerprint.
/// </summary>
internal static class LicenseSignature
{
    // 인증키 서명용 ECDSA P-256 공개키
    internal const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEGrhQA8U8Y7lgKQn5XWdYvAbLVVvF2nLNHXp" +
        "+KppAd6YwYBcOTNonjTNB9zpmX3iHV6bOINSgTl9pDWFE3+fvtw==";

    // 테스트 전용 주입점 — 설정하지 않으면 공식 공개키를 쓴다
    internal static string? TestPublicKey { get; set; }

    // 서버가 서명하는 메시지 규격
    internal static string Message(LicenseState s, string fingerprint)
        => string.Join("|", "BJBLIC1", s.Serial, s.Status, s.ExpiresAt,
            s.Seats.ToString(CultureInfo.InvariantCulture), fingerprint, s.ServerTimeRaw);

    // 서명이 있고 PC 지문과 함께 검증될 때만 true
    internal static bool Verify(LicenseState s, string fingerprint, string? publicKey = null)
    {
        // The server time and fingerprint are part of the signed message, so an empty one can
        // never verify.
        if (string.IsNullOrEmpty(s.Sig) || string.IsNullOrEmpty(s.ServerTimeRaw) || string.IsNullOrEmpty(fingerprint))
            return false;
        try
        {
            var sig = Convert.FromBase64String(s.Sig);
            // A P1363 signature is r‖s, 32 bytes each. DER-encoded signatures are rejected before
            // VerifyData, which expects P1363 by default.
            if (sig.Length != 64) return false;  // 우리 서명은 항상 P1363 64바이트
            using var ecdsa = ECDsa.Create();
            // The key is chosen in this order: the explicit argument, then TestPublicKey, then the
            // built-in key.
            ecdsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(publicKey ?? TestPublicKey ?? PublicKey),
                out _);
            var data = Encoding.UTF8.GetBytes(Message(s, fingerprint));
            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            // 잘못된 base64·X.509 형식 — "검증 실패"로 처리(예기치 않은 예외는 그대로 전파)
            return false;
        }
    }
}
