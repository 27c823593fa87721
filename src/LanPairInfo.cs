/*
 * Pairs a sub PC with a main PC over the LAN: the sub sends a nonce, a fresh P-256 public key and
 * an HMAC proof keyed from the six-digit code. On "ok" the main answers with its own fresh public
 * key and an AES-GCM box holding the connection details as JSON. Both sides build the box key with
 * BoxKey from the ECDH secret plus the code key, with HKDF info carrying both public keys in
 * sub-then-main order. ParseResponse must therefore get the same code, nonce and sub key that went
 * into BuildRequest. An old-format probe lets the sub detect a main that only speaks the earlier
 * protocol.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace JalvaTec;

// 페어링에서 전달되는 메인 컴 접속 정보.
internal sealed record LanPairInfo(string MainName, string Host, string UncPath,
    string User, string Password, string AppVersion)
{
    /// <summary>
    /// These default to empty, and S also yields empty for missing payload fields, so a main that
    /// sends no compatibility fields reaches the legacy branch of LanCompatibility.Evaluate.
    /// </summary>
    public string Address { get; init; } = "";
    public string CompatibilityProtocol { get; init; } = "";
    public string MinimumSubVersion { get; init; } = "";
    public string LicenseSerial { get; init; } = "";
    public string MainFingerprint { get; init; } = "";
    public string MainPcName { get; init; } = "";
}

// 페어링은 6자리 번호로 요청을 증명하고, 메인 컴 접속 정보는
// ECDH 공유 비밀과 번호에서 유도한 키로 암호화해 보낸다.
internal static class LanPairProtocol
{
    public const int Port = 48655;
    public const string RequestType = "bjb-pair-2";
    public const string ResponseType = "bjb-pair-2r";
    public const string OldRequestType = "bjb-pair-1";
    public const string OldResponseType = "bjb-pair-1r";
    public const string BothUpdateMessage = "메인 컴 프로그램이 옛 판입니다 — 두 PC를 모두 최신으로 업데이트하세요.";

    /// <summary>
    /// char.IsAsciiDigit rejects non-ASCII digits such as full-width ones.
    /// </summary>
    public static bool IsValidCode(string code) =>
        code != null && code.Length == 6 && code.All(char.IsAsciiDigit);

    /// <summary>
    /// The upper bound is exclusive, so codes run from 0 to 999999; "D6" pads them, so 42 becomes
    /// "000042".
    /// </summary>
    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000)
        .ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// 16 random bytes encode to 24 Base64 characters.
    /// </summary>
    public static string NewNonce() =>
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
    public static ECDiffieHellman NewKey() =>
        ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
    public static string PublicKey(ECDiffieHellman key) =>
        Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The HMAC is keyed by the code's PBKDF2 key and covers the sub's public key, which ties that
    /// key to the code; a captured proof costs each guess the same 20,000 rounds. Its 32 bytes give
    /// 64 uppercase hex characters.
    /// </summary>
    public static string Proof(string code, string nonce, string subPublicKey) =>
        Convert.ToHexString(HMACSHA256.HashData(CodeKey(code, nonce),
            Encoding.UTF8.GetBytes(nonce + "|" + subPublicKey)));

    public static string BuildRequest(string code, string nonce, ECDiffieHellman subKey)
    {
        // The key is encoded once so the "epk" field and the proof cover the same string.
        var epk = PublicKey(subKey);
        return new JsonObject
        {
            ["t"] = RequestType, ["nonce"] = nonce, ["epk"] = epk,
            ["proof"] = Proof(code, nonce, epk)
        }.ToJsonString();
    }

    // 옛 판 메인이 응답하는지 확인하는 요청. proof 자리는 0으로 채운 64자다.
    public static string BuildOldProbe(string nonce) =>
        new JsonObject
        {
            ["t"] = OldRequestType, ["nonce"] = nonce, ["proof"] = new string('0', 64)
        }.ToJsonString();

    /// <summary>
    /// The nonce in the salt makes the 32-byte key differ per request; it keys the proof and is
    /// appended to the ECDH secret in BoxKey.
    /// </summary>
    private static byte[] CodeKey(string code, string nonce) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(code),
            Encoding.UTF8.GetBytes("bjb-pair-key|" + nonce), 20_000,
            HashAlgorithmName.SHA256, 32);

    // 감싸는 키는 DH 공유 비밀과 번호에서 유도한 키로 만든다. HKDF info에는 sub/main 공개키를 모두 넣는다.
    internal static byte[]? BoxKey(ECDiffieHellman mine, string otherPublic, string code,
        string nonce, string subPublic, string mainPublic)
    {
        byte[] shared;
        try
        {
            using var other = ECDiffieHellman.Create();
            other.ImportSubjectPublicKeyInfo(Convert.FromBase64String(otherPublic), out _);
            // Keys that are not 256 bits are refused; any decode, import or derivation failure in
            // this block also returns null.
            if (other.KeySize != 256) return null;
            using var key = other.PublicKey;
            shared = mine.DeriveRawSecretAgreement(key);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return null;
        }
        // For P-256 the shared secret is 32 bytes, so the input key material is 64 bytes: the
        // secret followed by the code key. The nonce serves as the HKDF salt.
        var ikm = new byte[shared.Length + 32];
        shared.CopyTo(ikm, 0);
        CodeKey(code, nonce).CopyTo(ikm, shared.Length);
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32,
            Encoding.UTF8.GetBytes(nonce),
            Encoding.UTF8.GetBytes("bjb-pair-2|" + subPublic + "|" + mainPublic));
    }

    /// <summary>
    /// Each call draws a fresh 12-byte nonce; the box is nonce, tag, ciphertext, so a 5-byte
    /// plaintext gives 33 bytes, or 44 Base64 characters.
    /// </summary>
    public static string Seal(byte[] key, string plain)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var data = Encoding.UTF8.GetBytes(plain);
        var cipher = new byte[data.Length];
        var tag = new byte[16];
        using var aes = new AesGcm(key, 16);
        aes.Encrypt(nonce, data, cipher, tag);
        return Convert.ToBase64String([.. nonce, .. tag, .. cipher]);
    }

    // 변조된 상자는 복호되지 않는다.
    public static string? Unseal(byte[] key, string box)
    {
        try
        {
            var b = Convert.FromBase64String(box);
            // Fewer than 28 bytes cannot hold nonce and tag; exactly 28 decrypts to an empty
            // string.
            if (b.Length < 12 + 16) return null;
            var data = new byte[b.Length - 28];
            using var aes = new AesGcm(key, 16);
            // A tag mismatch from a wrong key or altered bytes throws CryptographicException,
            // which becomes null.
            aes.Decrypt(b.AsSpan(0, 12), b.AsSpan(28), b.AsSpan(12, 16), data);
            return Encoding.UTF8.GetString(data);
        }
        catch (Exception ex) when (ex is FormatException or System.Security.Cryptography.CryptographicException or ArgumentException)
        {
            return null;
        }
    }

    // 결과는 ok/locked/wrong만 알리고, 성공 시 box/epk를 추가한다.
    public static string BuildResponse(string nonce, LanPairOutcome outcome,
        string? box = null, string? mainPublic = null)
    {
        // Every outcome other than Ok and Locked is sent as "wrong".
        var r = new JsonObject
        {
            ["t"] = ResponseType, ["nonce"] = nonce,
            ["result"] = outcome switch
            {
                LanPairOutcome.Ok => "ok",
                LanPairOutcome.Locked => "locked",
                _ => "wrong"
            }
        };
        if (box != null) r["box"] = box;
        if (mainPublic != null) r["epk"] = mainPublic;
        return r.ToJsonString();
    }

    /// <summary>
    /// A fresh main key is made per response and disposed here; the sub's key is passed both as the
    /// peer key and as the sub key in the info. The result is null when that key cannot be used.
    /// </summary>
    public static string? BuildOkResponse(string code, string nonce, string subPublic, LanPairInfo info)
    {
        using var key = NewKey();
        var mainPublic = PublicKey(key);
        var boxKey = BoxKey(key, subPublic, code, nonce, subPublic, mainPublic);
        return boxKey == null ? null : BuildResponse(nonce, LanPairOutcome.Ok,
            Seal(boxKey, PayloadJson(info)), mainPublic);
    }

    /// <summary>
    /// Field names must match those read in ParseOk.
    /// </summary>
    public static string PayloadJson(LanPairInfo info) => new JsonObject
    {
        ["mainName"] = info.MainName, ["host"] = info.Host, ["unc"] = info.UncPath,
        ["user"] = info.User, ["pass"] = info.Password, ["appVersion"] = info.AppVersion,
        ["lanProtocol"] = info.CompatibilityProtocol, ["minimumSub"] = info.MinimumSubVersion,
        ["serial"] = info.LicenseSerial, ["mainFp"] = info.MainFingerprint,
        ["mainPc"] = info.MainPcName
    }.ToJsonString();

    // 잘못된 JSON·필드 누락은 Silent. 옛 응답은 probe nonce가 일치할 때만 OldVersion.
    public static (LanPairOutcome Outcome, LanPairInfo? Info) ParseResponse(string json,
        string code, string nonce, ECDiffieHellman subKey, string probeNonce = "")
    {
        JsonObject? o;
        try
        {
            o = JsonNode.Parse(json) as JsonObject;
            if (o == null) return (LanPairOutcome.Silent, null);
            // Old-format replies count as OldVersion only when they echo this probe's nonce; any
            // other is ignored as Silent.
            if (S(o, "t") == OldResponseType)
                return probeNonce.Length > 0 && S(o, "nonce") == probeNonce
                    ? (LanPairOutcome.OldVersion, null) : (LanPairOutcome.Silent, null);
            // Replies to a different request nonce are ignored.
            if (S(o, "t") != ResponseType || S(o, "nonce") != nonce) return (LanPairOutcome.Silent, null);
            return S(o, "result") switch
            {
                "wrong" => (LanPairOutcome.Wrong, null),
                "locked" => (LanPairOutcome.Locked, null),
                "ok" => ParseOk(o, code, nonce, subKey),
                _ => (LanPairOutcome.Silent, null)
            };
        }
        catch (JsonException) { return (LanPairOutcome.Silent, null); }
    }

    private static (LanPairOutcome, LanPairInfo?) ParseOk(JsonObject o, string code, string nonce, ECDiffieHellman subKey)
    {
        var subPublic = PublicKey(subKey);
        var mainPublic = S(o, "epk");
        var boxKey = BoxKey(subKey, mainPublic, code, nonce, subPublic, mainPublic);
        var plain = boxKey == null ? null : Unseal(boxKey, S(o, "box"));
        // If the main used a different code, its box key differs and unsealing fails, so a wrong
        // code seen here yields Silent rather than Wrong.
        if (plain == null) return (LanPairOutcome.Silent, null);
        // Malformed plaintext throws JsonException, which the caller's catch turns into Silent.
        var p = JsonNode.Parse(plain) as JsonObject;
        if (p == null) return (LanPairOutcome.Silent, null);
        var info = new LanPairInfo(S(p, "mainName"), S(p, "host"), S(p, "unc"),
            S(p, "user"), S(p, "pass"), S(p, "appVersion"))
        {
            LicenseSerial = S(p, "serial"), MainFingerprint = S(p, "mainFp"),
            MainPcName = S(p, "mainPc"), CompatibilityProtocol = S(p, "lanProtocol"),
            MinimumSubVersion = S(p, "minimumSub")
        };
        // Host and UNC path are required; other fields may be empty.
        return string.IsNullOrEmpty(info.Host) || string.IsNullOrEmpty(info.UncPath)
            ? (LanPairOutcome.Silent, null) : (LanPairOutcome.Ok, info);
    }

    /// <summary>
    /// Missing, null or non-string values all read as an empty string.
    /// </summary>
    internal static string S(JsonObject obj, string name) =>
        obj[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
}
