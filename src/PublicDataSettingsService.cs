using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>공공데이터 API 인증키(DPAPI로 암호화 저장)와 발급 안내.</summary>
internal static class PublicDataSettingsService
{
    public const string KeySetting = "publicdata.api_key";
    private const string EncPrefix = "dpapi:";

    /// <summary>
    /// Changing these bytes makes every key saved earlier impossible to unprotect.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BaroJangbu.PublicData.v1");

    /// <summary>인증키 저장. 빈 값이면 제거. DPAPI 실패 시 평문 저장 후 PlaintextFallback.</summary>
    public static SaveResult SaveApiKey(AppDb db, string apiKey)
    {
        apiKey = (apiKey ?? "").Trim();
        if (apiKey.Length == 0)
        {
            ClearApiKey(db);
            return SaveResult.Cleared;
        }

        try
        {
            // CurrentUser scope means only the same Windows user on this machine can decrypt the
            // stored value.
            var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(apiKey), Entropy, DataProtectionScope.CurrentUser);
            db.SaveSetting(KeySetting, EncPrefix + Convert.ToBase64String(cipher));
            return SaveResult.Encrypted;
        }
        catch
        {
            db.SaveSetting(KeySetting, apiKey);
            return SaveResult.PlaintextFallback;
        }
    }

    /// <summary>저장된 인증키. 없으면 빈 문자열.</summary>
    public static string LoadApiKey(AppDb db)
    {
        var raw = db.GetSetting(KeySetting, "");
        if (string.IsNullOrEmpty(raw))
            return "";

        // Values without the prefix come from the plaintext fallback and are returned unchanged.
        if (!raw.StartsWith(EncPrefix, StringComparison.Ordinal))
            return raw; // 평문으로 저장된 경우

        try
        {
            var cipher = Convert.FromBase64String(raw[EncPrefix.Length..]);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // A failed decode or unprotect counts as "no key", so callers see the same result as
            // an empty setting.
            return ""; // 다른 PC·계정으로 옮겨 온 경우 복호화 불가
        }
    }

    public static bool HasApiKey(AppDb db) => LoadApiKey(db).Length > 0;

    /// <summary>
    /// An empty string is stored instead of removing the setting, and LoadApiKey reads it as no
    /// key.
    /// </summary>
    public static void ClearApiKey(AppDb db) => db.SaveSetting(KeySetting, "");

    /// <summary>화면 표시용 앞 2자 + 마스킹 + 뒤 2자.</summary>
    public static string MaskHint(string apiKey)
    {
        apiKey = (apiKey ?? "").Trim();
        if (apiKey.Length == 0)
            return "";
        if (apiKey.Length <= 4)
            return new string('•', apiKey.Length);
        // At most 10 dots are shown. A 10-character key "abcdefghij" becomes "ab" + 6 dots + "ij".
        return apiKey[..2] + new string('•', Math.Min(10, apiKey.Length - 4)) + apiKey[^2..];
    }

    public enum SaveResult
    {
        Encrypted,         // DPAPI 암호화 저장
        PlaintextFallback, // 암호화 실패 → 평문 저장 (안내 필요)
        Cleared,           // 빈 값 → 제거
    }
}
